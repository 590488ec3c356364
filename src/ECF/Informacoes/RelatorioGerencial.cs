using System.Text;
using System.Globalization;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Classe encapsula um RelatorioGerencial.
	/// </summary>
	public sealed class RelatorioGerencial
	{
		/// <summary>
		/// Set only by RelatoriosGerenciais while it parses the printer reply. Holds the 1-based
		/// slot number, so it keeps its value even when earlier slots are empty.
		/// </summary>
		internal int indice = 0;
		internal string descricao = null;
		internal int contador = 0;
		
		/// <summary>
		/// Internal so that instances come only from the parser or from Clone, which keeps the
		/// public surface read-only.
		/// </summary>
		internal RelatorioGerencial()
		{}

		/// <summary>
		/// Retorna o índice do relatorio gerencial.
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
		/// Retorna a descrição do relatorio gerencial.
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
		/// Retorna o contador do relatorio gerencial.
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
		/// Retorna um clone do object RelatorioGerencial.
		/// </summary>
		/// <returns>Clone do object RelatorioGerencial</returns>
		public object Clone()
		{
			RelatorioGerencial relatorioGerencial = new RelatorioGerencial();
			
			relatorioGerencial.indice = this.indice;
			relatorioGerencial.descricao = this.descricao;
			relatorioGerencial.contador = this.contador;

			return relatorioGerencial;
		}

		/// <summary>
		/// Retorna uma representação dos valores do object RelatorioGerencial em forma de string.
		/// </summary>
		/// <returns>
		/// Valores do RelatorioGerencial. Formato da string:
		/// 
		/// NN NNNN AAAAAAAAAAAAAAAAAA, onde:
		/// 
		///		NN:			Índice do Componente
		///		NNNN:		Contador do Componente
		///		AAAAAAAAAA:	Descrição do Componente
		/// </returns>
		public override string ToString()
		{
			Validacao validacao = new Validacao();
			// The capacity of 25 is 2 (index) + 4 (counter) + 19 (padded description).
			StringBuilder relatorioGerencial = new StringBuilder(25);
			
			relatorioGerencial.AppendFormat(CultureInfo.CurrentCulture, "{0:00}", indice);
			relatorioGerencial.Append(validacao.FormataValor(contador,4));
			// Pads a description to 19 characters, left-aligned. A longer one is not cut, so that
			// record comes out wider than 25.
			relatorioGerencial.AppendFormat(CultureInfo.CurrentCulture, "{0,-19:G}", descricao);

			return 	relatorioGerencial.ToString();
		}
	}
}
