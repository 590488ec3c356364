using System;
using System.Text.RegularExpressions;
using System.Text;
using System.Globalization;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Classe que encapsula os dados de uma aliquota do ECF
	/// </summary>
	public sealed class Aliquota
	{
		private const int indiceMaximoAliquota = 16;
		private const int indiceMinimoAliquota = 1;
		private const int tamanhoValorAliquota = 4;

		internal TipoAliquota tipo;

		internal int indice = 0;
		internal decimal valor = 0M;
		internal decimal valorAcumulado = 0M;
		
		internal Aliquota() { }

		/// <value>
		///	Retorna o indice cadastrado no ECF
		/// </value>
		public int Indice
		{
			get 
			{ 
				ImpressoraFiscal.Logger.LogProperty(this, "Indice", indice); 
				return indice; 
			}
		}

		/// <value>
		///	Retorna o valor cadastrado no ECF
		/// </value>
		public decimal Valor
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Valor", valor);
				return valor;
			}
		}

		/// <value>
		///	Retorna o acumulado da aliquota
		/// </value>
		public decimal ValorAcumulado
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "ValorAcumulado", valorAcumulado);
				return valorAcumulado;
			}
		}

		/// <value>
		///	Retorna o Tipo de aliquota
		/// </value>
		public TipoAliquota Tipo
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Tipo", tipo);
				return tipo;
			}
		}

		/// <summary>
		///	Verifica se o valor passado é uma aliquota válida
		/// </summary>
		/// <param name="aliquota">Valor da aliquota ou o indice da aliquota. Ex: -> indice = "01", aliquota = "1801"</param>
		/// <param name="formataAliquota">Indica se a aliquota passada deve ser formatada de acordo com esta classe</param>
		/// <param name="convenioNovo">Indica se foi utilizado o convênio 0085</param>
		/// <returns>True caso seja, false caso contrário</returns>
		internal static bool ValidarAliquota(ref string aliquota, bool formataAliquota, bool convenioNovo)
		{
			// Inputs of up to two characters are a code or a register index, and longer inputs are
			// a percentage value. "1" and "16" take the index path, while "1,5" takes the value
			// path.
			if(aliquota.Length <= 2)
			{
				// The letter codes are always accepted, whatever formataAliquota says, and are
				// never rewritten.
				if(aliquota.CompareTo("NN") == 0 || aliquota.CompareTo("II") == 0 || aliquota.CompareTo("FF") == 0)
				{
					return true;
				}

				// The S-prefixed codes are accepted only when convenioNovo is true. The
				// two-argument overload passes true.
				if (convenioNovo)
				{
					if (aliquota.CompareTo("SN") == 0 || aliquota.CompareTo("SI") == 0 || aliquota.CompareTo("SF") == 0)
					{
						return true;
					}
				}

				int indiceAliquota = 0;
				//testar se dados numericos
				try
				{
					// A non-numeric two-character string throws FormatException here, which is
					// caught, so it ends as false. A signed string such as "-1" parses but falls
					// outside 1..16.
					indiceAliquota = Int32.Parse(aliquota);
					if(indiceAliquota >= indiceMinimoAliquota && indiceAliquota <= indiceMaximoAliquota)
					{
						//formatar dados
						if(formataAliquota)
						{
							// "1" becomes "01", so the index always has two digits when formatted.
							aliquota = aliquota.PadLeft(2, '0');
						}
						return true;
					}
				}
				catch(FormatException) { }

				return false;
			}

			// Only digits and commas may appear in a value, so "18.00" is rejected.
			Regex regExValoresAliquotas = new Regex("[^0-9,]");
			if(regExValoresAliquotas.IsMatch(aliquota))
			{
				return false;
			}
			
			string valorCompleto = aliquota;
			//verificar se existem casas decimais
			int indiceDivisao = aliquota.IndexOf(',');
			if(indiceDivisao != -1)
			{
				// A trailing comma gives zero decimals and is rejected. More than two decimals are
				// also rejected.
				int numeroCasasDecimais = aliquota.Substring(indiceDivisao + 1).Length;
				if(numeroCasasDecimais < 1 || numeroCasasDecimais > 2)
				{
					return false;
				}

				if(numeroCasasDecimais == 1)
				{
					// One decimal is padded to two, so the comma can be dropped without moving the
					// value. For example, "1,5" becomes "1,50", then "150", then "0150".
					valorCompleto += '0';
				}
				
				// With two or more commas, every comma is removed. The decimal count only looks at
				// what follows the first one.
				valorCompleto = valorCompleto.Replace(",", "");
			}

			// The value must fit in 4 digits, which is two integer and two decimal places. "18,00"
			// becomes "1800", while "100,00" becomes "10000" and fails the length check.
			valorCompleto = valorCompleto.PadLeft(tamanhoValorAliquota, '0');
			if(valorCompleto.Length != tamanhoValorAliquota)
			{
				return false;
			}

			if(formataAliquota)
			{
				aliquota = valorCompleto;
			}

			return true;
		}

		internal static bool ValidarAliquota(ref string aliquota, bool formataAliquota)
		{
            return ValidarAliquota(ref aliquota, formataAliquota, true);
		}
	
		/// <summary>
		/// Retorna um objeto igual do tipo Aliquota
		/// </summary>
		public object Clone()
		{
			Aliquota aliquota = new Aliquota();
			aliquota.indice = this.indice;
			aliquota.valor = this.valor;
			aliquota.valorAcumulado = this.valorAcumulado;
            aliquota.tipo = this.tipo;

			return aliquota;
		}
	
		/// <summary>
		/// Serializa o objeto conforme resposta da impressora fiscal
		/// </summary>
		/// <returns>Objeto serializado</returns>
		public override string ToString()
		{
			Validacao validacao = new Validacao();
			StringBuilder aliquota = new StringBuilder(24);

			//Incluindo indice
			aliquota.AppendFormat(CultureInfo.CurrentCulture, "{0:00}", this.indice);
			//Incluindo valor
			aliquota.Append(validacao.FormataValor(this.valor, tamanhoValorAliquota));
			//Incluindo valor acumulado
			aliquota.Append(validacao.FormataValor(this.valorAcumulado, 14));
            //Incluindo tipo de aliquota
            aliquota.AppendFormat(CultureInfo.CurrentCulture, "{0,-4:G}", this.tipo);

			return aliquota.ToString();
		}

        /// <summary>
        /// Byte values that match the ISS flag bit decoded in Aliquotas.Montar.
        /// </summary>
        public enum TipoAliquota : byte
        {
            ICMS = 0x00,
            ISS  = 0x01
        }
	}
}
