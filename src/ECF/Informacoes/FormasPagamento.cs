/*
 * Turns a raw payment-method reply from the fiscal printer into an ordered collection of
 * FormaPagamento objects. The constructor passes the bytes and their expected length to Montar,
 * and the length chooses the layout. A 620-byte reply is read as 20 slots with 7-byte BCD values
 * in cents and a TEF flag byte per slot. Any other length is read as 52 slots with 10-byte BCD
 * values in ten-thousandths. Parsed items sit in a queue, and the indexer reads them through an
 * array cache that AdicionarForma clears on each insert.
 */
using System;
using System.Text;
using System.Collections;
using Pririro.Util;
using Pririro.Fiscal.ECF;

namespace Pririro.Fiscal.ECF.Informacoes{
	public sealed class FormasPagamento : IEnumerable, ICloneable{
		#region Constantes

		private const int TAMANHO_RETORNO_CONVENIO_85 = 620;
		private const int OFFSET_ACUMULADO_CONVENIO_85 = 320;
		private const int OFFSET_ULTIMO_CUPOM_CONVENIO_85 = 460;
		private const int OFFSET_ACUMULADO_CONVENIO_156 = 833;
		private const int OFFSET_ULTIMO_CUPOM_CONVENIO_156 = 1353;
		private const int OFFSET_FLAGTEF_CONVENIO_85 = 600;
		private const int NUMERO_FORMAS_CONVENIO_85 = 20;
		private const int NUMERO_FORMAS_CONVENIO_156 = 52;
		private const byte FLAG_TEF = 85;
		#endregion

		#region Membros de dados
			internal Queue formasPagamento = new Queue(5);
		#endregion
		#region (Construtores)

		/// <summary>
		/// Construtor primário.
		/// </summary>
		internal FormasPagamento(byte[] dados, int tamanhoDados){
			Montar(dados, tamanhoDados);
		}

		internal FormasPagamento(){}
		#endregion
		#region (Métodos)

		/// <summary>
		/// Realiza a montagem dos dados recebidos da impressora em um array de Formas de Pagamento.
		/// </summary>
		private void Montar(byte[] dados, int tamanhoDados)
		{	
			// A null array or a length other than the one the caller expects returns early,
			// leaving the collection empty instead of throwing.
			if(dados == null || dados.Length != tamanhoDados)
				return;

			int indice = 0;	
			int indicadorFPG = 0;  // Indica o posicionamento do campo descrição da Forma de Pagamento no vetor

			if(tamanhoDados == TAMANHO_RETORNO_CONVENIO_85){
				for(; indice < NUMERO_FORMAS_CONVENIO_85; indice++)
				{
					byte[] descricao;
					descricao = new byte[16];
					// Descriptions are read from consecutive 16-byte blocks counted by
					// indicadorFPG, which advances only when a form is added, while the TEF flag
					// and both values are located by the slot number indice; once a block yields
					// an empty string, every later slot rereads that same block and is skipped.
					Array.Copy(dados, indicadorFPG * 16, descricao, 0, 16);

					string descricaoFormaPagamento = Pririro.Util.Conversoes.ArrayToString(descricao);

					if(descricaoFormaPagamento.Length > 0){
						FormaPagamento formaPagamento = new FormaPagamento();
						formaPagamento.indice = indice + 1;
						// The TEF flag is the single byte at 600 plus the slot, so slot 2 checks
						// dados[602] against 85.
						formaPagamento.flagTEF = (dados[OFFSET_FLAGTEF_CONVENIO_85 + indice] == FLAG_TEF ? true : false);
						formaPagamento.descricao = descricaoFormaPagamento;

						byte[] outrosParametros = new byte[7];
						// Each 7-byte BCD field holds cents, so for slot 2 the accumulated total
						// comes from bytes 334–340 and the last-receipt value from 474–480, and
						// "00000000012345" becomes 123.45.
						Array.Copy(dados, OFFSET_ACUMULADO_CONVENIO_85 + indice * 7, outrosParametros, 0, outrosParametros.Length);
						formaPagamento.valorAcumulado = decimal.Parse(ParametroRetorno.BCDtoString(outrosParametros)) / 100;
						
						Array.Copy(dados, OFFSET_ULTIMO_CUPOM_CONVENIO_85 + indice * 7, outrosParametros, 0, outrosParametros.Length);
						formaPagamento.valorUltimoCupom = decimal.Parse(ParametroRetorno.BCDtoString(outrosParametros)) / 100;
						
						AdicionarForma(formaPagamento);
						indicadorFPG++;
					}
				}
			}else{
				for(; indice < NUMERO_FORMAS_CONVENIO_156; indice++)
				{
					byte[] descricao;
					descricao = new byte[16];
					Array.Copy(dados, 1 + indicadorFPG * 16, descricao, 0, 16);

					string descricaoFormaPagamento = Pririro.Util.Conversoes.ArrayToString(descricao);

					if(descricaoFormaPagamento.Length > 0){
						FormaPagamento formaPagamento = new FormaPagamento();
						formaPagamento.indice = indice + 1;
						formaPagamento.flagTEF = (indice == 0 ? false : true);// A primeira é dinheiro => Não TEF. Todas as outras fazem TEF
						formaPagamento.descricao = descricaoFormaPagamento;

						byte[] outrosParametros = new byte[10];
						// Ten-byte BCD fields with four implied decimals: slot 3 reads the total
						// at 863–872 and the last-receipt value at 1383–1392, and
						// "00000000000001234500" becomes 1.2345.
						Array.Copy(dados, OFFSET_ACUMULADO_CONVENIO_156 + indice * 10, outrosParametros, 0, outrosParametros.Length);
						formaPagamento.valorAcumulado = decimal.Parse(ParametroRetorno.BCDtoString(outrosParametros)) / 10000;
						
						Array.Copy(dados, OFFSET_ULTIMO_CUPOM_CONVENIO_156 + indice * 10, outrosParametros, 0, outrosParametros.Length);
						formaPagamento.valorUltimoCupom = decimal.Parse(ParametroRetorno.BCDtoString(outrosParametros)) / 10000;
						
						AdicionarForma(formaPagamento);
						indicadorFPG++;
					}
				}
			}
		}
		
		/// <summary>/// Adiciona uma forma de pagamento na coleção.
		/// </summary>
		internal void AdicionarForma(FormaPagamento forma)
		{
			// The queue keeps its own copy, so later changes to the argument don't reach the
			// collection, and the cached array is dropped so the indexer rebuilds it to include
			// the new item.
			formasPagamento.Enqueue(forma.Clone());
			arrayFormasPagamento = null;
		}
		
		#endregion
		#region (Implementação de IEnumerable)

		/// <summary>
		/// Retorna um enumerador.
		/// </summary>
		/// <returns>Enumerador para a coleção.</returns>
		public IEnumerator GetEnumerator()
		{
			return this.formasPagamento.GetEnumerator();
		}

		#endregion
		#region (Implementação de ICloneable)

		/// <summary>
		/// Cria um novo objeto FormasPagamento com os mesmos dados desse objeto.
		/// </summary>
		/// <returns>Objeto FormasPagamento clonado.</returns>
		public object Clone(){
			FormasPagamento formasClonadas = new FormasPagamento();
			foreach(FormaPagamento forma in this)
				formasClonadas.AdicionarForma((FormaPagamento) forma.Clone());
            return formasClonadas;
		}

		#endregion
		
		#region (Override de Object)
		/// <summary>
		/// Retorna uma representação em string desse objeto.
		/// </summary>
		/// <returns>Dados do objeto como string.</returns>
		public override string ToString(){
			// 2444 is 52 forms times the 47 characters each FormaPagamento.ToString writes (2 + 16
			// + 14 + 14 + 1).
			StringBuilder retorno = new StringBuilder(2444);

			foreach(FormaPagamento forma in this)
				retorno.Append(forma.ToString());

			return retorno.ToString();
		}
		#endregion Override de Object
        
		#region (Propriedades)

		/// <summary>
		/// Retorna o número de formas retornadas.
		/// </summary>
		public int Count{
			get{
				return this.formasPagamento.Count;
			}
		}

		/// <summary>
		/// Indexador.
		/// </summary>
		public FormaPagamento this[int indice]{
			get{
				FormaPagamento forma = null;
				try{
					// The array is built from the queue on first indexed access and reused until
					// AdicionarForma clears it.
					if (arrayFormasPagamento == null)
					{
						arrayFormasPagamento = formasPagamento.ToArray();
					}
					// An index outside 0..Count-1, negative included, throws here and is caught,
					// so the indexer returns null instead of failing.
					forma = (FormaPagamento) arrayFormasPagamento[indice];
				}
				catch(System.IndexOutOfRangeException){
				}
				ImpressoraFiscal.Logger.LogProperty(this, "FormaPagamento", forma);

				return forma;									
			}
		}

		#endregion
		#region variáveis

		private object [] arrayFormasPagamento = null;

		#endregion Variaveis
	}
}
