using System;
using System.Collections;

namespace Pririro.Fiscal.TEF
{
	/// <summary>
	/// Representa a coleção de transações.
	/// </summary>
	[Serializable]
	public class Transacoes : IEnumerable, ICloneable
	{

		#region Variáveis
		
		/// <summary>
		/// Transacoes keeps its transactions as a FIFO queue. The 10 is only the initial capacity.
		/// </summary>
		private Queue transacoes = new Queue(10);
		/// <summary>
		/// This cached snapshot of the queue supports indexed access. Every method that changes the
		/// queue must set it to null, or the indexer will return stale items.
		/// </summary>
		private object[] transacoesArray = null;

		#endregion
		
		#region Construtor
		
		/// <summary>
		/// Construtor da classe Transacoes.
		/// </summary>
		internal Transacoes()
		{
		}

		#endregion

		#region Propriedades

		/// <summary>
		/// Obtém o item da fila na posição informada.
		/// </summary>
		public Transacao this[int indice]
		{
			get
			{
				try
				{
					if (transacoesArray == null)
					{
						transacoesArray = transacoes.ToArray();
					}
					// An index outside 0..Count-1 throws IndexOutOfRangeException from the array.
					return (Transacao)transacoesArray[indice];
				}
				catch
				{
					throw;
				}
			}
		}
		
		/// <summary>
		/// Obtém o número da transações que estão na fila.
		/// </summary>
		public int Count
		{
			get
			{
				return this.transacoes.Count;
			}
		}

		
		#endregion

		#region Métodos

		/// <summary>
		/// Retorna um enumerador da fila.
		/// </summary>
		/// <returns>Enumerador da fila.</returns>
		public IEnumerator GetEnumerator()
		{	
			return this.transacoes.GetEnumerator();
		}

		#endregion

		#region Métodos Internos
		
		/// <summary>
		/// Adiciona uma transação à coleção.
		/// </summary>
		/// <param name="transacao">Informações da transação.</param>
		internal void Adicionar(Transacao transacao)
		{
			// Resets the snapshot so the next index read sees the new item.
			this.transacoes.Enqueue(transacao);
			this.transacoesArray = null;
		}		
				
		/// <summary>
		/// Remove um item da coleção.
		/// </summary>
		internal void Remover()
		{
			// Throws InvalidOperationException when the queue is empty.
			this.transacoes.Dequeue();
			this.transacoesArray = null;
		}

		/// <summary>
		/// Remove um item da coleção em uma determinada posição da fila.
		/// </summary>
		/// <param name="indice">Posição do item.</param>
		internal void Remover(int indice)
		{
			if (transacoesArray == null)
			{
				transacoesArray = transacoes.ToArray();
			}
			transacoes.Clear();
			for(int i = 0; i < transacoesArray.Length; i++)
			{
				if(i != indice)
				{
					transacoes.Enqueue(transacoesArray[i]);
				}
			}
			if (transacoes.Count == 0)
				transacoes.Clear();
			transacoesArray = null;
		}

		/// <summary>
		/// Obtém o último item adicionado sem removê-lo.
		/// </summary>
		/// <returns>Informações da transação.</returns>
		internal Transacao Peek()
		{
			// The newest item sits at index Count-1 of the snapshot. On an empty collection this
			// becomes index -1 and throws.
			return this[transacoes.Count - 1];
		}

		/// <summary>
		/// Remove todas os itens de uma coleção.
		/// </summary>
		internal void Clear()
		{
			transacoes.Clear();
			transacoesArray = null;
		}

		#endregion

		#region ICloneable Members

		/// <summary>
		/// Retorna uma cópia dessa classe.
		/// </summary>
		/// <returns>Cópia desta classe.</returns>
		public object Clone()
		{
			Transacoes copia = new Transacoes();
			// Each transaction is cloned, but the lists inside each clone are still shared with
			// the original.
			foreach (Transacao transacao in this)
			{
				copia.Adicionar((Transacao)transacao.Clone());
			}
			return copia;
		}
		#endregion
	}
}
