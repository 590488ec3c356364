/*
 * Declares a PririroException subclass whose constructors store the origin and error code and then
 * log the new exception through ImpressoraFiscal.Logger, so logging happens on construction,
 * before any throw.
 */
namespace Pririro.Fiscal.ECF
{
	using System;

	/// <summary>
	/// Summary description for ParametroInvalidoException.
	/// </summary>
	public class ParametroInvalidoException : PririroException
	{
		/// <summary>
		/// With no message given, the origin's enum name is passed to the base constructor.
		/// </summary>
		internal ParametroInvalidoException(PririroException.OrigemException origem, CodigoErro codigo): base(origem.ToString())
		{
			this.m_origem = origem;
			this.m_codigo = codigo;

			ImpressoraFiscal.Logger.LogException(this);
		}
		internal ParametroInvalidoException(PririroException.OrigemException origem, CodigoErro codigo, string mensagem): base(mensagem) 
		{
			this.m_origem = origem;
			this.m_codigo = codigo;

			ImpressoraFiscal.Logger.LogException(this);
		}
		
		internal ParametroInvalidoException(PririroException.OrigemException origem, CodigoErro codigo, string mensagem, System.Exception inner): base(mensagem, inner) 
		{
			this.m_origem = origem;
			this.m_codigo = codigo;

			ImpressoraFiscal.Logger.LogException(this);
		}
	}
}
