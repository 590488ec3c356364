/*
 * Holds a member name, a target object, whether that member is a property or a method, and method
 * arguments; the fields are set only by the constructors and exposed through getters.
 */
using System;

namespace Pririro.Fiscal.ECF
{
	class LogField
	{
		internal enum FieldType {Property, Method}
		
		internal FieldType Type
		{
			get
			{
				return this.fieldType;
			}
		}

		internal object Instance
		{
			get
			{
				return this.instance;
			}
		}

		internal string FieldName
		{
			get
			{
				return this.fieldName;
			}
		}

		internal object[] Parameters
		{
			get
			{
				return this.parameters;
			}
		}

		private string fieldName = null;
		private object instance = null;
		private object[] parameters = null;
		FieldType fieldType = FieldType.Property;

		/// <summary>
		/// Kind defaults to Property, with no arguments.
		/// </summary>
		public LogField(string fieldName, object instance)
		{
			this.fieldName = fieldName;
			this.instance = instance;
		}

		public LogField(string fieldName, object instance, FieldType fieldType) : this(fieldName, instance)
		{
			this.fieldType = fieldType;
		}

		/// <summary>
		/// Supplying arguments always makes the kind Method.
		/// </summary>
		public LogField(string fieldName, object instance, object [] parameters) : this(fieldName, instance)
		{
			this.fieldType = FieldType.Method;
			this.parameters = parameters;
		}
	}
}
