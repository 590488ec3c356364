using System.Text;
using System.Globalization;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Classe encapsula um TotalizadorNaoSujeitoICMS.
	/// </summary>
	public sealed class TotalizadorNaoSujeitoICMS
	{
		internal int indice = 0;
		internal string descricao = null;
		/// <summary>
		/// The scale depends on the source layout: four decimals for 50 slots, two otherwise.
		/// </summary>
		internal decimal valorAcumulado = 0;
		/// <summary>
		/// Parsed from BCD or from little-endian binary, depending on which Montar variant built
		/// the item.
		/// </summary>
		internal int contador = 0;
		
		internal TotalizadorNaoSujeitoICMS()
		{}


		/// <summary>
		/// Retorna o índice do totalizador não sujeito ICMS.
		/// </summary>
		public int Indice
		{
			get 
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Indice", indice); 
				return indice;
			}
		}

		/// <summary>
		/// Retorna a descrição do totalizador não sujeito ao ICMS.
		/// </summary>
		public string Descricao
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Descricao", descricao); 
				return descricao;
			}
		}


		/// <summary>
		/// Retorna o valor acumulado do totalizador não sujeito ao ICMS.
		/// </summary>
		public decimal ValorAcumulado
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "ValorAcumulado", valorAcumulado); 
				return valorAcumulado;
			}
		}				

		/// <summary>
		/// Retorna o contador do totalizador não sujeito ao ICMS.
		/// </summary>
		public int Contador
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Contador", contador); 
				return contador;
			}
		}				

		/// <summary>
		/// Retorna um clone do object TotalizadorNaoSujeitoICMS.
		/// </summary>
		/// <returns>Clone do object TotalizadorNaoSujeitoICMS</returns>
		public object Clone()
		{
			TotalizadorNaoSujeitoICMS totalNaoSujICMS = new TotalizadorNaoSujeitoICMS();
			
			totalNaoSujICMS.indice = this.indice;
			totalNaoSujICMS.contador = this.contador;
			totalNaoSujICMS.descricao = this.descricao;
			totalNaoSujICMS.valorAcumulado = this.valorAcumulado;

			return totalNaoSujICMS;
		}

		/// <summary>
		/// Retorna uma representação dos valores do object TotalizadorNaoSujeitoICMS em forma de string.
		/// </summary>
		/// <returns>
		/// Valores do TotalizadorNaoSujeitoICMS. Formato da string:
		/// 
		/// NN NNNN AAAAAAAAAAAAAAAAAA NNNNNNNNNNNNNN, onde:
		/// 
		///		NN:			Índice do Componente
		///		NNNN:		Numero de processamentos
		///		AAAAAAAAAA:	Descrição do Componente
		///		NNNNNNNN:	Valor acumulado
		///		
		///		O valor acima ficará dessa forma (exemplo pegando os parâmetros acima como referência e sem as vírgulas):
		///		
		///		00 0000 NAOSUJEITOICMS 000000001234
		/// </returns>
		public override string ToString()
		{
			Validacao validacao = new Validacao();
			// The capacity of 39 is 2 (index) + 4 (counter) + 19 (description) + 14 (value).
			StringBuilder totalizadorNaoSujeitoICMS = new StringBuilder(39);
			totalizadorNaoSujeitoICMS.AppendFormat(CultureInfo.CurrentCulture, "{0:00}", indice);
			totalizadorNaoSujeitoICMS.Append(validacao.FormataValor(contador,4));
			// A description longer than 19 characters is not cut, which shifts the value and
			// breaks the fixed width.
			totalizadorNaoSujeitoICMS.AppendFormat(CultureInfo.CurrentCulture, "{0,-19:G}", descricao);
			totalizadorNaoSujeitoICMS.Append(validacao.FormataValor(valorAcumulado,14));
		
			return 	totalizadorNaoSujeitoICMS.ToString();
		}
	}
}
