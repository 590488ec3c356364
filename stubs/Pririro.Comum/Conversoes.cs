using System;
using System.Collections;
using System.Text;

namespace Pririro.Util
{
	/// <summary>
	/// Substituto das conversões comuns do fabricante (a biblioteca compartilhada não se obtém):
	/// texto e vetores de bytes com um byte por caractere, e textos numéricos.
	/// </summary>
	public sealed class Conversoes
	{
		private Conversoes()
		{
		}

		/// <summary>
		/// Um byte por caractere (Latin-1); null dá null.
		/// </summary>
		public static byte[] StringToArray(string texto)
		{
			if (texto == null)
				return null;

			byte[] retorno = new byte[texto.Length];
			for (int i = 0; i < texto.Length; i++)
				retorno[i] = (byte)texto[i];
			return retorno;
		}

		/// <summary>
		/// Um caractere por byte, parando no primeiro byte nulo.
		/// </summary>
		public static string ArrayToString(byte[] dados)
		{
			if (dados == null)
				return "";

			StringBuilder retorno = new StringBuilder(dados.Length);
			foreach (byte b in dados)
			{
				if (b == 0)
					break;
				retorno.Append((char)b);
			}
			return retorno.ToString();
		}

		/// <summary>
		/// Junta os itens da lista, na ordem, sem separador.
		/// </summary>
		public static string ArrayListToString(ArrayList lista)
		{
			StringBuilder retorno = new StringBuilder();
			foreach (object o in lista)
				retorno.Append(o);
			return retorno.ToString();
		}

		/// <summary>
		/// Mantém só os dígitos do texto: "1.234,56" dá "123456".
		/// </summary>
		public static string StringAlphanumericToNumeric(string texto)
		{
			StringBuilder retorno = new StringBuilder();
			if (texto != null)
			{
				foreach (char c in texto)
				{
					if (c >= '0' && c <= '9')
						retorno.Append(c);
				}
			}
			return retorno.ToString();
		}

		/// <summary>
		/// Texto numérico em centavos para decimal: "1050" dá 10,50; sem dígitos dá 0.
		/// </summary>
		public static decimal StringNumericToDecimal(string texto)
		{
			string digitos = StringAlphanumericToNumeric(texto);
			if (digitos.Length == 0)
				return 0;
			return Decimal.Parse(digitos) / 100;
		}
	}
}
