using System;
using System.Text;
using System.Collections;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Classe encapsula uma coleção de objects TotalizadorNaoSujeitoICMS.
	/// </summary>
	public sealed class TotalizadoresNaoSujeitosICMS : IEnumerable
	{
		/// <summary>
		/// The slot count tells the formats apart. The 50-slot layout stores values with four
		/// decimal places, and the 30-slot layout stores them with two.
		/// </summary>
		private const int NUMERO_TOTALIZADORES_CONVENIO_85 = 30;
		private const int NUMERO_TOTALIZADORES_CONVENIO_156 = 50;	
		internal Queue totalizadores = new Queue(5);
		/// <summary>
		/// Cached snapshot for the indexer. It is reset to null by AdicionarTotalizador.
		/// </summary>
		private object[] arrayTotalizadores = null;
		internal TotalizadoresNaoSujeitosICMS(byte[] descricaoTotalizadores, byte[] valorAcumulado, byte[] contadoresTotalizadores, int numeroTotalizadores)
		{
			Montar(descricaoTotalizadores, valorAcumulado, contadoresTotalizadores, numeroTotalizadores);
		}	

		internal TotalizadoresNaoSujeitosICMS()
		{}
		
		/// <summary>
		/// Retorna o número de TotalizadorNaoSujeitoICMS na coleção.
		/// </summary>
		public int Count
		{
			get
			{
				return totalizadores.Count;
			}
		}

		/// <summary>
		/// Retorna o TotalizadorNaoSujeitoICMS na posição indicada.
		/// </summary>
		/// <param name="indice">Posição no objeto TotalizadorNaoSujeitoICMS</param>
		/// <returns>TotalizadorNaoSujeitoICMS de acordo com o índice indicado</returns>
		public TotalizadorNaoSujeitoICMS this[int indice]
		{
			get
			{
				TotalizadorNaoSujeitoICMS totalizador = null;

				try
				{
					if(arrayTotalizadores == null)
					{
						arrayTotalizadores = totalizadores.ToArray();
					}

					// An out-of-range position is caught, so the indexer returns null instead of
					// throwing.
					totalizador = (TotalizadorNaoSujeitoICMS) arrayTotalizadores[indice];
				}
				catch(IndexOutOfRangeException){}

				ImpressoraFiscal.Logger.LogProperty(this, "TotalizadorNaoSujeitoICMS", totalizador); 
				return totalizador;
			}
		}		

		/// <summary>
		/// Layout of 50 records, 31 bytes each. At j*31 there is a 2-byte BCD counter, at +2 a
		/// 10-byte BCD value, and at +12 a 19-byte description.
		/// </summary>
		private void Montar(byte[] totalizadores)
		{		
			int indice = 0;			
			for(int j=0; j<NUMERO_TOTALIZADORES_CONVENIO_156; j++)
			{
				byte[] descricaoConvert = new byte[19];
				Array.Copy(totalizadores, j*31+12, descricaoConvert, 0, 19);
				string descricao = Pririro.Util.Conversoes.ArrayToString(descricaoConvert);

				if(descricao.Length > 0)
				{
					TotalizadorNaoSujeitoICMS totalizador = new TotalizadorNaoSujeitoICMS();
					totalizador.indice = indice+1;
					totalizador.descricao = descricao;

					byte[] valorAcumulado = new byte[10];
					Array.Copy(totalizadores, j*31 + 2, valorAcumulado, 0, 10);
					// Ten BCD bytes give 20 digits, read as four decimal places. For example,
					// ...0012345 becomes 1.2345.
					totalizador.valorAcumulado = decimal.Parse(ParametroRetorno.BCDtoString(valorAcumulado));
					totalizador.valorAcumulado /= 10000;

					byte[] contador = new byte[2];
					Array.Copy(totalizadores, j*31, contador, 0, contador.Length);
					totalizador.contador = int.Parse(ParametroRetorno.BCDtoString(contador));
					
					AdicionarTotalizador(totalizador);
				}
				indice++;
			}
		}

		/// <summary>
		/// Layout with 30 descriptions of 19 bytes, filling 570 bytes. Next come 30 values of 7 BCD
		/// bytes starting at offset 570. Counters come from a separate array with 2 BCD bytes per
		/// slot.
		/// </summary>
		private void Montar(byte[] totalizadores, byte[] qtdUsada)
		{		
			int indice = 0;			
			for(int j=0; j<NUMERO_TOTALIZADORES_CONVENIO_85; j++)
			{
				byte[] descricaoConvert = new byte[19];
				Array.Copy(totalizadores, j*19, descricaoConvert, 0, 19);
				string descricao = Pririro.Util.Conversoes.ArrayToString(descricaoConvert);
				if(descricao.Length > 0)
				{
					TotalizadorNaoSujeitoICMS totalizador = new TotalizadorNaoSujeitoICMS();
					totalizador.indice = indice+1;
					totalizador.descricao = descricao;

					byte[] valorAcumulado = new byte[7];
					// Values start right after the 30 * 19 = 570 description bytes, 7 bytes
					// apiece.
					Array.Copy(totalizadores, j*7 + 570, valorAcumulado, 0, 7);
					totalizador.valorAcumulado = decimal.Parse(ParametroRetorno.BCDtoString(valorAcumulado));
					// Fourteen BCD digits with two decimal places. For example, 00000000012345
					// becomes 123.45.
					totalizador.valorAcumulado /= 100;

					byte[] contador = new byte[2];
					Array.Copy(qtdUsada, j*2, contador, 0, contador.Length);
					totalizador.contador = int.Parse(ParametroRetorno.BCDtoString(contador));
					
					AdicionarTotalizador(totalizador);
				}
				indice++;
			}
		}	

		/// <summary>
		/// Same layout as the 30-slot variant, but the caller sets the slot count. The value block
		/// still starts at 570, the end of 30 descriptions.
		/// </summary>
		private void Montar(byte[] totalizadores, byte[] qtdUsada, int numeroTotalizadores)
		{		
			int indice = 0;			
			for(int j=0; j<numeroTotalizadores; j++)
			{
				byte[] descricaoConvert = new byte[19];
				Array.Copy(totalizadores, j*19, descricaoConvert, 0, 19);
				string descricao = Pririro.Util.Conversoes.ArrayToString(descricaoConvert);
				if(descricao.Length > 0)
				{
					TotalizadorNaoSujeitoICMS totalizador = new TotalizadorNaoSujeitoICMS();
					totalizador.indice = indice+1;
					totalizador.descricao = descricao;

					byte[] valorAcumulado = new byte[7];
					Array.Copy(totalizadores, j*7 + 570, valorAcumulado, 0, 7);
					totalizador.valorAcumulado = decimal.Parse(ParametroRetorno.BCDtoString(valorAcumulado));
					totalizador.valorAcumulado /= 100;

					byte[] contador = new byte[2];
					Array.Copy(qtdUsada, j*2, contador, 0, contador.Length);
					totalizador.contador = int.Parse(ParametroRetorno.BCDtoString(contador));
					
					AdicionarTotalizador(totalizador);
				}
				indice++;
			}
		}		

		/// <summary>
		/// Used by the constructor. Descriptions, values and counters come in three separate
		/// arrays, indexed by slot: 19, 7 and 2 bytes per slot.
		/// </summary>
		private void Montar(byte[] descricaoTotalizadores, byte[] valorAcumulado, byte[] contadoresTotalizadores, int numeroTotalizadores)
		{		
			int indice = 0;			
			for(int j=0; j<numeroTotalizadores; j++)
			{
				byte[] descricaoConvert = new byte[19];
				Array.Copy(descricaoTotalizadores, j*19, descricaoConvert, 0, 19);
				string descricao = Pririro.Util.Conversoes.ArrayToString(descricaoConvert);
				// Blank slots are skipped, but indice still advances, so Indice matches the
				// printer's slot number.
				if(descricao.Length > 0)
				{
					TotalizadorNaoSujeitoICMS totalizador = new TotalizadorNaoSujeitoICMS();
					totalizador.indice = indice+1;
					totalizador.descricao = descricao;

					byte[] valor = new byte[7];
					Array.Copy(valorAcumulado, j*7, valor, 0, 7);
					totalizador.valorAcumulado = decimal.Parse(ParametroRetorno.BCDtoString(valor));
					// The scale depends on the slot count. With 50 slots the 14 digits carry four
					// decimals, so 00000000012345 becomes 1.2345. Otherwise they carry two, giving
					// 123.45.
					if(numeroTotalizadores == NUMERO_TOTALIZADORES_CONVENIO_156)
					{
						totalizador.valorAcumulado /= 10000;
					}
					else
					{
						totalizador.valorAcumulado /= 100;
					}

					byte[] contador = new byte[2];
					Array.Copy(contadoresTotalizadores, j*2, contador, 0, contador.Length);
					// This counter is little-endian binary, not BCD. For example, bytes 0x34, 0x12
					// give 52 + 18 * 256 = 4660.
					totalizador.contador = contador[0] + (contador[1] * 256);					
					
					AdicionarTotalizador(totalizador);
				}
				indice++;
			}
		}				

		internal void AdicionarTotalizador(TotalizadorNaoSujeitoICMS totalizador)
		{
			// Stores a clone and drops the cached array, so the indexer sees the new item.
			totalizadores.Enqueue(totalizador.Clone());
			arrayTotalizadores = null;
		}


		/// <summary>
		/// Retorna um IEnumerator para coleção de objects TotalizadorNaoSujeitoICMS.
		/// </summary>
		/// <returns>Enumerator da coleção de objects TotalizadorNaoSujeitoICMS</returns>
		public IEnumerator GetEnumerator()
		{
			return totalizadores.GetEnumerator();
		}

		/// <summary>
		/// Retorna um clone do object TotalizadoresNaoSujeitosICMS.
		/// </summary>
		/// <returns>Clone do object TotalizadoresNaoSujeitosICMS</returns>
		public object Clone()
		{
			TotalizadoresNaoSujeitosICMS totalizadores = new TotalizadoresNaoSujeitosICMS();
			
			foreach(TotalizadorNaoSujeitoICMS tot in this)
			{
				totalizadores.AdicionarTotalizador((TotalizadorNaoSujeitoICMS) tot.Clone());
			}

			return totalizadores;
		}


		
		/// <summary>
		/// Retorna uma representação dos valores do object TotalizadoresNaoSujeitosICMS em forma de string.
		/// </summary>
		/// <returns>
		/// Valores do TotalizadoresNaoSujeitosICMS. Formato da string:
		/// 
		/// NN NNNN AAAAAAAAAAAAAAAAAA NNNNNNNNNNNNNN, onde:
		/// 
		///		NN:					Índice do Componente
		///		NNNN:				Numero de processamentos
		///		AAAAAAAAAA:			Descrição do Componente
		///		NNNNNNNNNNNNNN:		Valor acumulado
		///		
		///		Os parâmetros acima apresentam-se na string dessa forma (sem as vírgulas):
		///		
		///		NN NNNN AAAAAAAAAAAAAAAAAA NNNNNNNNNNNNNN, NN NNNN AAAAAAAAAAAAAAAAAA NNNNNNNNNNNNNN, NN NNNN AAAAAAAAAAAAAAAAAA NNNNNNNNNNNNNN, NN NNNN AAAAAAAAAAAAAAAAAA NNNNNNNNNNNNNN
		///		NN NNNN AAAAAAAAAAAAAAAAAA NNNNNNNNNNNNNN, NN NNNN AAAAAAAAAAAAAAAAAA NNNNNNNNNNNNNN, NN NNNN AAAAAAAAAAAAAAAAAA NNNNNNNNNNNNNN, NN NNNN AAAAAAAAAAAAAAAAAA NNNNNNNNNNNNNN
		/// </returns>
		public override string ToString()
		{
			// The capacity of 1950 is 50 records of 39 characters each.
			StringBuilder totalizadores = new StringBuilder(1950);
			foreach(TotalizadorNaoSujeitoICMS tot in this)
			{
				totalizadores.Append(tot.ToString());
			}

			return 	totalizadores.ToString();
		}
	}
}
