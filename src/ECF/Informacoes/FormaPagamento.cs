using System;
using System.Text;
using Pririro.Util;

namespace Pririro.Fiscal.ECF.Informacoes{
	public sealed class FormaPagamento : ICloneable{
		#region Os dados dos campos do objeto
		internal int indice = 0;
		internal string descricao = null;
		internal decimal valorAcumulado = 0;
		internal decimal valorUltimoCupom = 0;
		internal bool flagTEF = false;
		
		#endregion
		
		#region (Construtores)

		/// <summary>
		/// Construtor primário.
		/// </summary>
		internal FormaPagamento(){}
		
		#endregion
		#region (Propriedades)

		/// <summary>
		/// Indica o índice da Forma de Pagamento.
		/// </summary>
		public int Indice
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Indice", this.indice);
			
				return this.indice;
			}
		}

		/// <summary>
		/// Indica a descrição da Forma de Pagamento.
		/// </summary>
		public string Descricao
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Descricao", this.descricao);
			
				return this.descricao;
			}
		}

		/// <summary>
		/// Indica o valor acumulado dessa Forma de Pagamento.
		/// </summary>
		public decimal ValorAcumulado
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "ValorAcumulado", this.valorAcumulado);
			
				return this.valorAcumulado;
			}
		}

		/// <summary>
		/// Indica o valor dessa Forma de Pagamento no último cupom fiscal emitido.
		/// </summary>
		public decimal ValorUltimoCupom
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "ValorUltimoCupom", this.valorUltimoCupom);
			
				return this.valorUltimoCupom;
			}
		}

		/// <summary>
		/// Indica se essa Forma de Pagamento realiza transação TEF.
		/// </summary>
		public bool FazTEF
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "FazTEF", this.flagTEF);
			
				return this.flagTEF;
			}
		}
		#endregion
		#region (Implementação de ICloneable)

		/// <summary>
		/// Cria um novo objeto FormaPagamento com os mesmos dados desse objeto.
		/// </summary>
		/// <returns>Objeto FormaPagamento clonado.</returns>
		public object Clone(){
			// Every field is copied. The description string is shared, which is harmless because
			// strings are immutable.
			FormaPagamento clone = new FormaPagamento();
			clone.indice = this.indice;
			clone.descricao = this.descricao;
			clone.flagTEF = this.flagTEF;
			clone.valorAcumulado = this.valorAcumulado;
			clone.valorUltimoCupom = this.valorUltimoCupom;
            return clone;
		}

		#endregion
		#region (Override de Object)
		/// <summary>
		/// Retorna uma representação em string desse objeto.
		/// </summary>
		/// <returns>Dados do objeto como string.</returns>
		public override string ToString(){
			Validacao validacao = new Validacao();
			
			// The string has a fixed width of 47 characters: a 2-digit index, a 16-character
			// description, two 14-character values and a 1-character TEF flag.
			StringBuilder retorno = new StringBuilder(2 + 16 + 14 + 14 + 1);
			// The index is padded with zeros to two digits. For example, 3 becomes "03".
			retorno.AppendFormat(System.Globalization.CultureInfo.CurrentCulture, "{0:00}", this.indice);
			// The description is left-aligned and padded to 16 characters. Longer text is not cut,
			// so the total width grows.
			retorno.AppendFormat(System.Globalization.CultureInfo.CurrentCulture, "{0,-16:G}", this.descricao);
			retorno.Append(validacao.FormataValor(this.valorAcumulado, 14));
			retorno.Append(validacao.FormataValor(this.valorUltimoCupom, 14));

			if(this.flagTEF)
				retorno.Append("1");
			else
				retorno.Append("0");
			return retorno.ToString();
		}
		#endregion Override de Object
	}
}
