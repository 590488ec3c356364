using System.Text;
using System.Globalization;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Classe que encapsula os dados de um departamento do ECF
	/// </summary>
	public sealed class Departamento
	{
		internal int indice = 0;
		internal string descricao = null;
		internal decimal valorAcumulado = 0M;
		internal int contador = 0;

		internal Departamento() { }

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
		///	Retorna a descrição cadastrada no ECF
		/// </value>
		public string Descricao
		{
			get 
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Descricao", descricao);
				return descricao;
			}
		}

		/// <value>
		///	Retorna o Valor Acumulado no departamento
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
		///	Retorna o Contador de Depto
		/// </value>
		public int Contador
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Contador", contador);
				return contador;
			}
		}

		/// <summary>
		/// Serializa o objeto conforme resposta da impressora fiscal
		/// </summary>
		/// <returns>Objeto serializado</returns>
		public override string ToString()
		{
			Validacao validacao = new Validacao();
			// The layout is 2 index digits, 4 counter digits, a 10-character description and a
			// 14-digit total. That totals 30 characters.
			StringBuilder depto = new StringBuilder(30);

			//Incluindo indice departamento
			depto.AppendFormat(CultureInfo.CurrentCulture, "{0:00}", this.indice);
			//Incluindo contador do departamento
			depto.Append(validacao.FormataValor(this.contador, 4));
			//Incluindo descricao do departamento
			depto.AppendFormat(CultureInfo.CurrentCulture, "{0,-10:G}", this.descricao);
			//Incluindo valor acumulado
			depto.Append(validacao.FormataValor(this.valorAcumulado, 14));

			return depto.ToString();
		}

		/// <summary>
		/// This is a field-by-field copy. Every field is a value type or an immutable string, so
		/// nothing is shared that can change.
		/// </summary>
		public object Clone()
		{
			Departamento departamento = new Departamento();
			departamento.indice = this.indice;
			departamento.descricao = this.descricao;
			departamento.valorAcumulado = this.valorAcumulado;
			departamento.contador = this.contador;

			return departamento;
		}
	}
}
