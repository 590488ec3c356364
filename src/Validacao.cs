using System;
using System.Text.RegularExpressions;

namespace Pririro.Fiscal
{
	/// <summary>
	/// Realiza processos de validação e formatação de dados.
	/// </summary>
	internal class Validacao
	{
		private  PririroException.OrigemException origem = PririroException.OrigemException.UNKNOWN;
		private bool truncamento = false;
		private bool tresCasasDecimais = false;
		private static string decimalSeparator = null;

		static Validacao()
		{
			// Read once, from the culture of the thread that first touches the class. Later
			// culture changes are not picked up.
			Validacao.decimalSeparator = System.Globalization.NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator;
		}

		/// <summary>
		/// Construtor.
		/// </summary>
		public Validacao(){}

		/// <summary>
		/// Construtor que permite informar a origem da execução.
		/// </summary>
		/// <param name="origem">origem do erro.</param>
		public Validacao(PririroException.OrigemException origem)
		{ 
			this.origem = origem; 
		}
		
		/// <summary>
		/// Construtor que permite informar se será feito truncamento e número de casas decimais.
		/// </summary>
		/// <param name="truncamento">Indica se é para truncar.</param>
		/// <param name="tresCasasDecimais">Indica se deve trabalhar com três casas decimais.</param>
		/// <param name="origem">origem do erro.</param>
		public Validacao(bool truncamento, bool tresCasasDecimais, PririroException.OrigemException origem)
		{ 
			this.tresCasasDecimais = tresCasasDecimais;
			this.truncamento = truncamento;
			this.origem = origem; 
		}

		/// <summary>
		/// Construtor que permite informar se será feito truncamento e número de casas decimais.
		/// </summary>
		/// <param name="truncamento">Indica se é para truncar.</param>
		/// <param name="tresCasasDecimais">Indica se deve trabalhar com três casas decimais.</param>
		public Validacao(bool truncamento, bool tresCasasDecimais)
		{ 
			this.tresCasasDecimais = tresCasasDecimais;
			this.truncamento = truncamento;
		}

		/// <summary>
		/// Indica se é para truncar valores ao invés de arredondar.
		/// </summary>
		public bool Truncamento
		{
			get { return truncamento; }
			set { truncamento = value; }
		}

		/// <summary>
		/// Indica se é para trabalhar com três ou duas casas decimais.
		/// </summary>
		public bool TresCasasDecimais
		{
			get { return tresCasasDecimais; }
			set { tresCasasDecimais = value; }
		}

		/// <summary>
		/// Indica se um determinado valor corresponde à expressão regular informada.
		/// </summary>
		/// <param name="valor">Valor a ser verificado.</param>
		/// <param name="regexValues">Expressão regular.</param>
		/// <returns>true = o valor corresponde à expressão.</returns>
		public static bool IsMatch(string valor,string regexValues)
		{
			// A new Regex is built from the caller's pattern on every call. An invalid pattern
			// throws ArgumentException.
			Regex regex = new Regex(regexValues);
			return regex.IsMatch(valor);
		}

		/// <summary>
		/// Indica se um determinado valor é um número inteiro.
		/// </summary>
		/// <param name="valor">Valor a ser verificado.</param>
		/// <returns>true = é um número inteiro.</returns>
		public static bool IsInteger(decimal valor)
		{
			// The cast truncates toward zero: 2.5 gives 2 and a difference of 0.5, so the result
			// is false. Values outside the int range throw OverflowException.
			return valor-(int)valor==0;
		}

		/// <summary>
		/// Indica se um número possui três casas decimais ou somente duas. Caso não exista centavos, um valor sem ponto decimal também é retornado.
		/// </summary>
		/// <param name="valor">Decimal a ser analisado.</param>
		/// <returns>2 pra duas casas decimais e 3 para três casas decimais.</returns>
		public static short CasasDecimais(decimal valor)
		{
			// The value is compared with itself formatted to two decimals. Example: 1.234 formats
			// to "1.23" and 1.999 rounds to "2.00"; either difference is not 0, so the result is 3.
			// Format and parse both use the current culture.
			if(valor-decimal.Parse(valor.ToString("#0.00"))!=0)
				return 3;
			else
				return 2;
		}

		/// <summary>
		/// Testa se uma determinada string é um número inteiro válido.
		/// </summary>
		/// <param name="number">string a ter o conteúdo avaliado.</param>
		/// <returns>true =  string é numérica válida.</returns>
		public static bool IsNumber(string number)
		{
			// An empty string returns true. Char.IsNumber also accepts non-ASCII digits.
			foreach(char c in number)
				if (!Char.IsNumber(c)) return false;
			return true;
		}

		/// <summary>
		/// Trunca um determinado valor e retorna o resultado
		/// </summary>
		/// <param name="valor">valor a ser truncado</param>
		/// <param name="casasDecimais">casas decimais do valor a ser truncado</param>
		/// <returns>valor truncado</returns>
		public static decimal Truncar(decimal valor, int casasDecimais)
		{
			// Example with 2 places: 1.2399 × 100 = 123.99, the cast gives 123, and 123 / 100 =
			// 1.23. The product must fit in an int or the cast throws.
			decimal fator = Convert.ToDecimal(Math.Pow(10, casasDecimais));
			return ((int) (valor * fator)) / fator;
		}

		/// <summary>
		/// Formata de acordo com o indica se é para truncar e duas ou três casas decimais.
		/// </summary>
		/// <param name="valor">Valor a ser formatado.</param>
		/// <param name="truncamento">Indica se é para truncar.</param>
		/// <param name="tresCasasDecimais">Indica se é para trabalhar com três casas decimais.</param>
		/// <returns>Retorna o valor um valor formatado.</returns>
		public static decimal FormataCasasDecimais(decimal valor,bool truncamento,bool tresCasasDecimais)
		{
			// The truncate branch cuts toward zero: 1.2399 becomes 1.239 with three places and
			// 1.23 with two. Math.Round here rounds halves to even: 1.2345 becomes 1.234 and 1.235
			// becomes 1.24.
			if(tresCasasDecimais)
			{
				if(truncamento)
					valor = ((int) (valor * 1000)) / 1000M;
				else
					valor = Math.Round(valor,3);
			}
			else
			{
				if(truncamento)
					valor = ((int) (valor * 100)) / 100M;
				else
					valor = Math.Round(valor,2);
			}
			return valor;
		}
		
		/// <summary>
		/// Testa se os índices passados estão de acordo com o pertendido.
		/// </summary>
		/// <param name="indice"> número para comparar</param>
		/// <param name="inicio"> primeiro número válido</param>
		/// <param name="fim"> último número válido</param>
		/// <returns> true = ok, false = falso </returns>
		public bool Indice(int indice, int inicio, int fim)
		{
			// Both bounds are inclusive: 1 is valid for the range 1 to 5.
			if(indice < inicio || indice > fim)
				return false;
			return true;
		}
				
		/// <summary>
		/// Formata valores de acordo com os parametros da classe.
		/// </summary>
		/// <param name="valor">Valor a ser formatado</param>
		/// <returns>Valor formatado</returns>
		public decimal FormataCasasDecimais(decimal valor)
		{
			// Same rules as the static overload, but driven by the instance fields.
			if(tresCasasDecimais)
			{
				if(truncamento)
					valor = ((int) (valor * 1000)) / 1000M;
				else
					valor = Math.Round(valor,3);
			}
			else
			{
				if(truncamento)
					valor = ((int) (valor * 100)) / 100M;
				else
					valor = Math.Round(valor,2);
			}
			return valor;
		}

		/// <summary>
		/// Formata valores de acordo com os parametros passados.
		/// </summary>
		/// <param name="valor">Valor a ser formatado</param>
		/// <param name="tamanhoSaida">tamanho da string de saída</param>
		/// <param name="tresCasasDecimais">deve usar três casas decimais</param>
		/// <returns>Valor formatado</returns>
		public static string FormataValor(decimal valor, int tamanhoSaida, bool tresCasasDecimais)
		{
			string valorFormatado;

			if(tresCasasDecimais)
			{
				// The separator is dropped by position. Example: 12.5 becomes "12.500", then
				// "12500". This relies on the separator being a single character directly before
				// the decimals.
				valorFormatado = valor.ToString("#0.000");
				valorFormatado	= valorFormatado.Remove(valorFormatado.Length-4,1);
			}
			else
			{
				valorFormatado = valor.ToString("#0.00");
				valorFormatado	= valorFormatado.Remove(valorFormatado.Length-3,1);
			}
            
			// A value too wide for tamanhoSaida gives an empty string rather than a cut one, so
			// callers must check for it. Otherwise the string is left-padded with zeros: "12500"
			// at width 14 becomes "00000000012500".
			if (valorFormatado.Length > tamanhoSaida)
				return string.Empty;
			valorFormatado = valorFormatado.PadLeft(tamanhoSaida,'0');
			return valorFormatado;
		}

		/// <summary>
		/// Formata valores de acordo com os parametros da classe e do tamanho passado.
		/// </summary>
		/// <param name="valor">Valor a ser formatado.</param>
		/// <param name="tamanhoSaida">Tamanho da string de saída.</param>
		/// <returns>Valor formatado.</returns>
		public string FormataValor(decimal valor, int tamanhoSaida)
		{
			//obtenção do número de casas decimais e formatção do decimal para decimal menor
			//ou igual ao informado
			valor = this.FormataCasasDecimais(valor);
			string valorFormatado;

			// valor is already rounded or truncated to the chosen precision, so the format below
			// adds no further rounding.
			if(TresCasasDecimais)
			{
				valorFormatado = valor.ToString("#0.000");
				valorFormatado	= valorFormatado.Remove(valorFormatado.Length-4,1);
			}
			else
			{
				valorFormatado = valor.ToString("#0.00");
				valorFormatado	= valorFormatado.Remove(valorFormatado.Length-3,1);
			}
			// An empty result means the value did not fit; zero-padding keeps the printer field at
			// a fixed width.
			if (valorFormatado.Length > tamanhoSaida)
				return string.Empty;
			valorFormatado = valorFormatado.PadLeft(tamanhoSaida,'0');
			return valorFormatado;
		}

		/// <summary>
		/// Formata valores de acordo com os parametros da classe.
		/// </summary>
		/// <param name="valor">Valor a ser formatado.</param>
		/// <returns>Valor formatado.</returns>
		public string FormataValor(decimal valor)
		{
			// With the default width of 14 and two decimals, 1234.5 gives "00000000123450".
			return this.FormataValor(valor,14);
		}

		/// <summary>
		/// Retira caracteres de uma string deixando somente números.
		/// </summary>
		/// <param name="origem">string a ser trabalhada.</param>
		/// <returns>string numérica.</returns>
		public string RetiraCaracterStringNumerica(string origem)
		{
			//instancia um StringBuilder para montagem da string
			System.Text.StringBuilder stringOut = new System.Text.StringBuilder(origem.Length);

			//válida cada caracter da string e guarda no stringBuilder somente números
			for(int i = 0;i<origem.Length;i++)
				if(Char.IsNumber(origem,i))
					stringOut.Append(origem.Substring(i,1));
			// Only digits are kept, so "12.345-6" becomes "123456". A null origem throws before
			// the loop.
			return stringOut.ToString();
		}
	}
}
