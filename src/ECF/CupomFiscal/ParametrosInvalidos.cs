using System;
using System.Collections;


namespace Pririro.Fiscal.ECF.CupomFiscal
{
	/// <summary>
	/// Classe que encapsula a lista de ParametroInvalido. Esta classe pode ser iterada
	/// </summary>
	public sealed class ParametrosInvalidos : IEnumerable
	{
        internal ArrayList parametrosInvalidos = new ArrayList(2);

        internal ParametrosInvalidos() { }

		/// <value>
		///	Retorna o objeto de acordo com o índice passado
		/// </value>
		public ParametroInvalido this[int index]
		{
			get 
			{
				try
				{
					// An out-of-range index returns null instead of throwing.
					return (ParametroInvalido)parametrosInvalidos[index];
				}
				catch(ArgumentOutOfRangeException) {}

				return null;
			}
		}

        /// <value>
        ///	Retorna a quantidade de parametros invalidos na lista
        /// </value>
		public int Count
		{
			get { return parametrosInvalidos.Count; }
		}

        /// <summary>
        /// Duplicates are kept and the order of insertion is preserved.
        /// </summary>
        internal void Adiciona(ParametroInvalido parametro)
        {
            parametrosInvalidos.Add(parametro);
        }

        /// <summary>
        /// Retorna um Enumerator que pode ser usado para iterar pela coleção
        /// </summary>
        /// <returns>Enumerator da coleção </returns>
        public IEnumerator GetEnumerator()
        {
            return parametrosInvalidos.GetEnumerator();
        }
	}
}
