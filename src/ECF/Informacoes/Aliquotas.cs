using System;
using System.Collections;
using System.Text;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Classe que encapsula a lista de Aliquota. Esta classe pode ser iterada
	/// </summary>
	public sealed class Aliquotas : IEnumerable
	{
        /// <summary>
        /// Size of the printer's rate response: one count byte followed by 16 two-byte BCD values.
        /// </summary>
        internal const int TAMANHO_RESPOSTA_IMPRESSORA = 33;

		/// <summary>
		/// A Queue keeps the order in which the printer reported the registers. The indexer reads
		/// it through a cached array.
		/// </summary>
		internal Queue aliquotas = new Queue(5);
        private object[] arrayAliquotas = null;

        internal Aliquotas(byte[] aliquotas, decimal[] valorAcumuladoAliquotas, byte[] flagIss)
        {
            Montar (aliquotas, valorAcumuladoAliquotas, flagIss);
        }

        internal Aliquotas(byte[] aliquotas, byte[] valorAcumuladoAliquotas, byte[] flagIss)
        {
            Montar(aliquotas, ValorAcumuladoAliquotas(valorAcumuladoAliquotas), flagIss);
        }

        internal Aliquotas() {}
		
		/// <value>
		///	Retorna a quantidade de objetos Aliquota contidos na coleção
		/// </value>
		public int Count
		{
			get { return this.aliquotas.Count; }
		}

		/// <value>
		///	Retorna o objeto de acordo com o índice passado
		/// </value>
		public Aliquota this[int indice]
		{
			get 
			{
                Aliquota aliquota = null;
				try
				{
                    if (this.arrayAliquotas == null)
                    {
                        // The array snapshot is rebuilt lazily. AdicionarAliquota clears it, so
                        // the indexer never returns a stale list.
                        this.arrayAliquotas = this.aliquotas.ToArray();
                    }
                    aliquota = (Aliquota)this.arrayAliquotas[indice];
				}
				catch(IndexOutOfRangeException) {}

                ImpressoraFiscal.Logger.LogProperty(this, "Aliquota", aliquota); 

				return aliquota;
			}
		}

        private void Montar(byte[] aliquotas, decimal[] valorAcumuladoAliquotas, byte[] flagIss)
        {
			//verificar parametros nulos			
			if(aliquotas == null || aliquotas.Length != TAMANHO_RESPOSTA_IMPRESSORA)
			{
				return;
			}

			// The first byte holds the register count, and the BCD rate pairs start at offset 1.
			// For example, with a count of 3, the bytes at 1-2, 3-4 and 5-6 are read.
			int quantidadeAliquotas = aliquotas[0];
			int indiceAliquotas = 0;
			int flagISSIndice = 0, flagISSBit = 0;
			// Pos inicial do primeiro indice de contador imprimidas
			int contadorIndice = 0;

			for(int i = 0;i < quantidadeAliquotas;i++)
			{
				Aliquota aliquota = new Aliquota();

				aliquota.indice = contadorIndice + 1;

				byte[] valorAliquota = new byte[2];
				Array.Copy(aliquotas, indiceAliquotas * 2 + 1, valorAliquota, 0, 2);
				// The two BCD bytes hold hundredths, so "1800" parses to 18.00.
				aliquota.valor = Decimal.Parse(ParametroRetorno.BCDtoString(valorAliquota)) / 100;

				aliquota.valorAcumulado = valorAcumuladoAliquotas[indiceAliquotas];

                // Se for a aliquota ISS a flag está localizada no outro byte
                if(i == 8)
                {
                    flagISSIndice = 1;
                    flagISSBit = 0;
                }

                if((flagIss[flagISSIndice] & (0x80 >> flagISSBit++)) != 0x00)
                {
                    aliquota.tipo = Aliquota.TipoAliquota.ISS;
                }
                else
                {
                    aliquota.tipo = Aliquota.TipoAliquota.ICMS;
                }

				this.AdicionarAliquota(aliquota);
                indiceAliquotas++;
                contadorIndice++;
			}
        }
	
        private decimal[] ValorAcumuladoAliquotas(byte[] valorAcumuladoAliquotas)
        {
            // transformando os valores acumulados das aliquotas de bcd para decimal.
			// para isso separa o campo valorAcumuladoAliquotas em intervalos de 7 posicoes
			// e transforma todo o valor de 7 posicoes.
            decimal[] acumulado = new decimal[16];
			// Each accumulated total takes 7 BCD bytes, which is 14 digits in hundredths. 16
			// registers therefore need 112 input bytes.
			byte[] tmpAcumulado = new byte[7];
			for (int i = 0; i < 16; i++)
			{
				Array.Copy(valorAcumuladoAliquotas, i*7, tmpAcumulado, 0, 7);
				acumulado[i] = Decimal.Parse(ParametroRetorno.BCDtoString(tmpAcumulado)) / 100;
			}

            return acumulado;
        }
	
		/// <summary>
		/// Inclui um objeto Aliquota na coleção
		/// </summary>
		/// <param name="aliquota">O objeto Aliquota que será incluído</param>
		internal void AdicionarAliquota(Aliquota aliquota)
		{
			// A clone is stored, so later changes to the caller's object do not reach the
			// collection.
			this.aliquotas.Enqueue(aliquota.Clone());
            this.arrayAliquotas = null;
		}

		/// <summary>
		/// Retorna um Enumerator que pode ser usado para iterar pela coleção
		/// </summary>
		/// <returns>Enumerator da coleção </returns>
		public IEnumerator GetEnumerator()
		{
			return this.aliquotas.GetEnumerator();
		}

		/// <summary>
		/// Retorna um objeto igual do tipo Aliquotas
		/// </summary>
		public object Clone()
		{
			Aliquotas aliquotas = new Aliquotas();
			foreach(Aliquota aliquota in this)
			{
				aliquotas.AdicionarAliquota((Aliquota)aliquota.Clone());
			}

			return aliquotas;
		}

		/// <summary>
		/// Serializa o objeto conforme resposta da impressora fiscal
		/// </summary>
		/// <returns>Objeto serializado</returns>
		public override string ToString()
		{
			// The capacity allows for up to 16 records of 24 characters each, as produced by
			// Aliquota.ToString.
			StringBuilder aliquota = new StringBuilder(16 * 24);

			foreach(Aliquota obj in this)
			{
				aliquota.Append(obj.ToString());
			}

			return aliquota.ToString();
		}
	}
}
