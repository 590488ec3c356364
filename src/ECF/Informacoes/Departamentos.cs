using System;
using System.Text;
using System.Collections;
using Pririro.Util;

namespace Pririro.Fiscal.ECF.Informacoes{
	public sealed class Departamentos : IEnumerable{
		#region Constantes

		internal const int TAMANHO_RESPOSTA_IMPRESSORA = 600;
		private const int NUMERO_TOTAL_DEPARTAMENTOS = 20;
		#endregion

		#region Membros de dados
			internal Queue departamentos = new Queue(5);
		#endregion
		
		#region ( Construtores )
		internal Departamentos(byte[] dados){
			Montar(dados);
		}

		internal Departamentos(){}
		
		#endregion
		
		#region (Propriedades)

		/// <summary>
		/// Retorna o número de departamentos retornados.
		/// </summary>
		public int Count{
			get{
				return this.departamentos.Count;
			}
		}

		/// <summary>
		/// Indexador.
		/// </summary>
		public Departamento this[int indice]{
			get{
				Departamento departamento = null;
				try{
					// The array is built on first use and reused until the next add clears it.
					if (arrayDepartamentos == null)
					{
						arrayDepartamentos = departamentos.ToArray();
					}
					// An index outside 0..Count-1 is caught below, so the indexer returns null
					// instead of throwing.
					departamento = (Departamento) arrayDepartamentos[indice];
				}
				catch(System.IndexOutOfRangeException){
				}
				
				ImpressoraFiscal.Logger.LogProperty(this, "Departamento", departamento);

				return departamento;									
			}
		}

		#endregion
		#region (Métodos)

		/// <summary>
		/// Realiza a montagem dos dados recebidos da impressora em um array de departamentos.
		/// </summary>
		private void Montar(byte[] dados)
		{	
			// Any other length leaves the collection empty rather than throwing, so callers see
			// Count == 0.
			if(dados == null || dados.Length != TAMANHO_RESPOSTA_IMPRESSORA)
				return;

			int indice = 0;	

			for(int i = 0; i < NUMERO_TOTAL_DEPARTAMENTOS; i++)
			{
				char[] descricao = new char[10];
				// Each of the 20 slots is 30 bytes: a 10-byte BCD total at i*30, a 10-byte BCD
				// counter at i*30+10, and a 10-byte description at i*30+20. For example, slot 2
				// spans bytes 60..89 and its description starts at 80. 20 slots of 30 bytes fill
				// the 600 bytes required above.
				Array.Copy(dados, i * 30 + 20, descricao, 0, 10);

				string descricaoString = new String(descricao);

				// A slot whose description starts with a zero byte is skipped, but its position
				// still counts toward the next index.
				if(descricaoString[0] != (char)0){
					Departamento departamento = new Departamento();
					byte[] parametroBCD = new byte[10];
					Array.Copy(dados, i * 30, parametroBCD, 0, parametroBCD.Length); 
					departamento.valorAcumulado = decimal.Parse(ParametroRetorno.BCDtoString(parametroBCD));
					// The BCD total carries four decimal places. For example, the digits 1234500
					// become 123.45.
					departamento.valorAcumulado /= 10000;
					// The index follows the slot position, not the number of departments kept. If
					// slot 0 is empty, the first department added has index 2.
					departamento.indice = indice + 1;
					departamento.descricao = descricaoString;
					Array.Copy(dados, i * 30 + 10, parametroBCD, 0, parametroBCD.Length);
					departamento.contador = int.Parse(ParametroRetorno.BCDtoString(parametroBCD));
					// This is integer division, so only the part of the counter above its last
					// four digits is kept. For example, 35000 becomes 3.
					departamento.contador /= 10000;
					AdicionarDepartamento(departamento);
				}

				indice++;
			}
		}
		
		/// <summary>/// Adiciona um departamento na coleção.
		/// </summary>
		internal void AdicionarDepartamento(Departamento departamento)
		{
			// A clone is stored, so later changes to the caller's object do not reach the
			// collection. Clearing the array cache forces the indexer to rebuild it.
			departamentos.Enqueue(departamento.Clone());
			arrayDepartamentos = null;
		}
		#endregion
		#region (Implementação de IEnumerable)

		/// <summary>
		/// Retorna um enumerador.
		/// </summary>
		/// <returns>Enumerador para a coleção.</returns>
		public IEnumerator GetEnumerator()
		{
			return this.departamentos.GetEnumerator();
		}

		#endregion
		#region (Clone)

		/// <summary>
		/// Cria um novo objeto Departamentos com os mesmos dados desse objeto.
		/// </summary>
		/// <returns>Objeto Departamentos clonado.</returns>
		public object Clone(){
			// Each department is cloned here, and AdicionarDepartamento clones it again before
			// storing it.
			Departamentos departamentosClonados = new Departamentos();
			foreach(Departamento departamento in this)
				departamentosClonados.AdicionarDepartamento((Departamento) departamento.Clone());
            return departamentosClonados;
		}

		#endregion
		
		#region (Override de Object)
		/// <summary>
		/// Retorna uma representação em string desse objeto.
		/// </summary>
		/// <returns>Dados do objeto como string.</returns>
		public override string ToString(){
			StringBuilder retorno = new StringBuilder(TAMANHO_RESPOSTA_IMPRESSORA);

			foreach(Departamento departamento in this)
				retorno.Append(departamento.ToString());

			return retorno.ToString();
		}
		#endregion Override de Object
        
		#region variáveis

		private object [] arrayDepartamentos = null;

		#endregion Variaveis
	}
}
