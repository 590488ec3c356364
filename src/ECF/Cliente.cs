/*
 * Holds a customer's document number, name and address for a fiscal receipt, and can be
 * serialized. The property setters ignore null and cut longer text to 29, 30 and 80 characters.
 * The constructors store their arguments directly, without that cut. The internal Formatado
 * getters pad a non-empty value with spaces to its full width and return "" for an empty one.
 */
using System;

namespace Pririro.Fiscal.ECF
{
///
/// Esta classe representa um cliente que pode ser associado a um cupom fiscal
///
	[Serializable]
	public class Cliente
	{
		public const short CPF_MAX_SIZE = 29;
		public const short NOME_MAX_SIZE = 30;
		public const short ENDERECO_MAX_SIZE = 80;

		/// <summary>
		/// The fields start empty, so the Formatado getters return "" for any value a constructor
		/// does not set.
		/// </summary>
		protected string m_cpfcgc = "";
		protected string m_nome = "";
		protected string m_endereco = "";

		public Cliente(string cpfcgc, string nome, string endereco)
		{
			m_cpfcgc = cpfcgc;
			m_nome = nome;
			m_endereco = endereco;
		}

		public Cliente(string cpfcgc, string nome)
		{
			m_cpfcgc = cpfcgc;
			m_nome = nome;
		}

		public Cliente(string cpfcgc)
		{
			m_cpfcgc = cpfcgc;
		}

		public Cliente()
		{
		}

		public virtual string CpfCgc
		{
			get 
			{ 
				return m_cpfcgc; 
			}
			set 
			{ 
				if (value != null) 
				{ 
					// For example, a 35-character value keeps its first 29 characters; a shorter
					// value is stored whole.
					m_cpfcgc = value.Substring(0, (value.Length > CPF_MAX_SIZE) ? CPF_MAX_SIZE : value.Length); 
				} 
			}
		}

		public virtual string Nome
		{
			get 
			{ 
				return m_nome; 
			}
			set 
			{
				if (value != null) 
				{ 
					m_nome = value.Substring(0, (value.Length > NOME_MAX_SIZE) ? NOME_MAX_SIZE : value.Length); 
				} 
			}
		}

		public virtual string Endereco
		{
			get 
			{ 
				return m_endereco; 
			}
			set 
			{ 
				if (value != null) 
				{ 
					m_endereco = value.Substring(0, (value.Length > ENDERECO_MAX_SIZE) ? ENDERECO_MAX_SIZE : value.Length); 
				} 
			}
		}

		internal string NomeFormatado
		{
			get
			{
				if (m_nome.Length > 0) 
				{
					// For example, "Ana" becomes "Ana" followed by 27 spaces.
					return m_nome.PadRight(NOME_MAX_SIZE, ' ');
				}
        
				return "";
			}
		}

		internal string CpfCgcFormatado
		{
			get
			{
				if (m_cpfcgc.Length > 0) 
				{
					return m_cpfcgc.PadRight(CPF_MAX_SIZE, ' ');
				}
        
				return "";
			}
		}

		internal string EnderecoFormatado
		{
			get
			{
				if (m_endereco.Length > 0) 
				{
					return m_endereco.PadRight(ENDERECO_MAX_SIZE, ' ');
				}
        
				return "";
			}
		}

		public override string ToString()
		{
			return string.Format("cpfcgc=\"{0}\", nome=\"{1}\", endereco=\"{2}\"", m_cpfcgc, m_nome, m_endereco);
		}
	}
}
