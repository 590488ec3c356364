using System;
using System.Text;
using System.Collections;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Classe encapsula uma coleção de objects RelatorioGerencial.
	/// </summary>
	public sealed class RelatoriosGerenciais : IEnumerable
	{
		/// <summary>
		/// 30 slots of 19 bytes each: 30 * 19 = 570. Any other reply length leaves the collection
		/// empty.
		/// </summary>
		internal const int TAMANHO_RESPOSTA_IMPRESSORA = 570;
		private const int NUMERO_RELATORIOS_GERENCIAIS = 30;
		/// <summary>
		/// Items are kept in parse order. A Queue has no indexer, so positional access goes through
		/// the cached array below.
		/// </summary>
		internal Queue relatoriosGerenciais = new Queue(5);
		/// <summary>
		/// Cached snapshot for the indexer. It is rebuilt lazily and set back to null by
		/// AdicionarGerencial whenever the queue grows.
		/// </summary>
		private object[] arrayRelatoriosGerenciais = null;
		
		internal RelatoriosGerenciais(byte[] dados)
		{
			Montar(dados);
		}

		internal RelatoriosGerenciais()
		{}

		/// <summary>
		/// Retorna o número de RelatorioGerencial na coleção.
		/// </summary>
		public int Count
		{
			get
			{
				return relatoriosGerenciais.Count;
			}
		}

		/// <summary>
		/// Retorna o RelatorioGerencial na posição indicada.
		/// </summary>
		/// <param name="indice">Posição no objeto RelatorioGerencial</param>
		/// <returns>RelatorioGerencial de acordo com o índice indicado</returns>
		public Informacoes.RelatorioGerencial this[int indice]
		{
			get
			{
				Informacoes.RelatorioGerencial relatorioGerencial = null;

				try
				{
					if(arrayRelatoriosGerenciais == null)
					{
						arrayRelatoriosGerenciais = relatoriosGerenciais.ToArray();
					}

					// A negative or too-large position throws IndexOutOfRangeException, which is
					// caught so the indexer returns null instead.
					relatorioGerencial = (Informacoes.RelatorioGerencial) arrayRelatoriosGerenciais[indice];
				}
				catch(IndexOutOfRangeException){}

				ImpressoraFiscal.Logger.LogProperty(this, "RelatorioGerencial", relatorioGerencial); 
				return relatorioGerencial;
			}
		}

		private void Montar(byte[] dados)
		{
			// A null or wrongly sized reply is ignored without an error, which gives an empty
			// collection rather than a partial one.
			if(dados == null || dados.Length != TAMANHO_RESPOSTA_IMPRESSORA)
			{
				return;
			}

			int indice = 0;			
			// Each 19-byte record holds a 2-byte BCD counter at j*19, followed by a 17-byte
			// description at j*19+2.
			for(int j=0; j<NUMERO_RELATORIOS_GERENCIAIS; j++)
			{
				byte[] descricaoConvert = new byte[17];
				Array.Copy(dados, j*19+2, descricaoConvert, 0, 17);
				string descricao = Pririro.Util.Conversoes.ArrayToString(descricaoConvert);
				
				// An empty description marks an unused slot, which is skipped. The indice variable
				// still advances, so Indice stays the slot number. For example, if slot 2 is
				// empty, slot 3 is still reported as 3.
				if(descricao.Length > 0)
				{
					Informacoes.RelatorioGerencial relatorioGerencial = new Informacoes.RelatorioGerencial();
					relatorioGerencial.indice = indice+1;
					relatorioGerencial.descricao = descricao;

					byte[] contador = new byte[2];
					Array.Copy(dados, j*19, contador, 0, contador.Length);
					// BCDtoString yields four digits from the two bytes. int.Parse throws if the
					// bytes are not valid decimal digits.
					relatorioGerencial.contador = int.Parse(ParametroRetorno.BCDtoString(contador));
					
					AdicionarGerencial(relatorioGerencial);
				}
				indice++;
			}		
		}		

		internal void AdicionarGerencial(Informacoes.RelatorioGerencial relatorioGerencial)
		{
			// Stores a clone so that the caller's instance cannot change what the collection
			// holds.
			relatoriosGerenciais.Enqueue(relatorioGerencial.Clone());
			// Invalidates the indexer snapshot, which would otherwise miss the new item.
			arrayRelatoriosGerenciais = null; 
		}

		/// <summary>
		/// Retorna um IEnumerator para coleção de objects RelatorioGerencial.
		/// </summary>
		/// <returns>Enumerator da coleção de objects RelatorioGerencial</returns>
		public IEnumerator GetEnumerator()
		{
			return relatoriosGerenciais.GetEnumerator();
		}

		/// <summary>
		/// Retorna um clone do object RelatoriosGerenciais.
		/// </summary>
		/// <returns>Clone do object RelatoriosGerenciais</returns>
		public object Clone()
		{
			// Deep copy: each element is cloned again, both here and inside AdicionarGerencial.
			RelatoriosGerenciais relatoriosGerenciais = new RelatoriosGerenciais();
			
			foreach(Informacoes.RelatorioGerencial rel in this)
			{
				relatoriosGerenciais.AdicionarGerencial((Informacoes.RelatorioGerencial) rel.Clone());
			}

			return relatoriosGerenciais;
		}

		/// <summary>
		/// Retorna uma representação dos valores do object RelatoriosGerenciais em forma de string.
		/// </summary>
		/// <returns>
		/// Valores do RelatoriosGerenciais. Formato da string:
		/// 
		/// NN NNNN AAAAAAAAAAAAAAAAAA, onde:
		/// 
		///		NN:			Índice do Componente
		///		NNNN:		Contador do Componente
		///		AAAAAAAAAA:	Descrição do Componente
		///		
		///		Os parâmetros acima apresentam-se na string dessa forma (sem as vírgulas):
		///		
		///		NN NNNN AAAAAAAAAAAAAAAAAA, NN NNNN AAAAAAAAAAAAAAAAAA, NN NNNN AAAAAAAAAAAAAAAAAA, NN NNNN AAAAAAAAAAAAAAAAAA
		/// </returns>
		public override string ToString()
		{
			// Records are concatenated without separators, so each one is found by position, 25
			// characters apiece, when descriptions fit.
			StringBuilder relatoriosGerenciais = new StringBuilder(750);
			foreach(Informacoes.RelatorioGerencial relGerencial in this)
			{
				relatoriosGerenciais.Append(relGerencial.ToString());
			}

			return 	relatoriosGerenciais.ToString();
		}
	}
}
