/*
 * Looks up the database key of the ECF identified by the manager's serial number, and inserts an
 * ecf row with its caixa number the first time the key is needed. IDECF reads lazily: it looks the
 * key up, inserts when nothing is found, then reads again. SetarGerenciador forgets the cached
 * key. EscaparTexto is the quote escaping used by the literal SQL in DBCliente, DBCupom and this
 * class.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Data.OleDb;

namespace Pririro.Fiscal.GerenciamentoDados
{
	[Serializable()]
	internal class DBECF
	{
		[NonSerialized()]
		private GerenciadorDados gerenciador = null;
		/// <summary>
		/// -1 means not read yet. A deserialized object holds 0 because the field is not stored,
		/// and IDECF treats both values as unknown.
		/// </summary>
		[NonSerialized()]
		private int idECF = -1;
		private string numeroSerie = "";
		private int numeroCaixa = 0;

		public DBECF(GerenciadorDados gerenciador)
		{
			this.gerenciador = gerenciador;
			// Serial and caixa number are copied once here, so reassigning them on the manager
			// later does not change this instance.
			this.numeroSerie = gerenciador.NumeroSerie;
			this.numeroCaixa = gerenciador.NumeroCaixa;
		}

		public string NumeroSerie
		{
			get
			{
				return numeroSerie;
			}
		}

		public int IDECF
		{
			get
			{
				if(idECF == -1 || idECF == 0)
				{
					LerCodigoECF();
					if(idECF == 0)
					{
						InsertECF();
						LerCodigoECF();
					}
				}
				return idECF;
			}
		}

		public GerenciadorDados SetarGerenciador
		{
			get
			{
				return gerenciador;
			}
			set
			{
				idECF = -1;
				gerenciador = value;
			}
		}

		/// <summary>
		/// Duplica as aspas simples de um texto usado em comandos SQL.
		/// </summary>
		internal static string EscaparTexto(string texto)
		{
			if(texto == null) return null;
			// Example: it's becomes it''s, which SQL reads back as the original text inside a
			// quoted literal. Null is returned unchanged.
			return texto.Replace("'", "''");
		}

		#region TOKEN - LERECF
		private void LerCodigoECF()
		{
			if(gerenciador.ECFCommand == null)
			{
				IDbCommand cmd = gerenciador.Conexao.CreateCommand();
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = "SELECT cod_ecf FROM ecf WHERE numero_serie = '" + EscaparTexto(numeroSerie) + "'";
				cmd.Transaction = gerenciador.DataManager.Transaction;
				idECF = Convert.ToInt32(cmd.ExecuteScalar());
				cmd.Dispose();
			}
			else
			{
				((IDataParameter)(gerenciador.ECFCommand.SelectCommand.Parameters[0])).Value = this.NumeroSerie;
				gerenciador.ECFCommand.SelectCommand.Transaction = gerenciador.DataManager.Transaction;
				idECF = Convert.ToInt32(gerenciador.ECFCommand.SelectCommand.ExecuteScalar());
			}
		}
		#endregion

		#region TOKEN - INSERTECF
		private void InsertECF()
		{
			if(gerenciador.ECFCommand == null)
			{
				IDbCommand cmd = gerenciador.Conexao.CreateCommand();
				cmd.CommandType = CommandType.Text;
				// numero_caixa is written unquoted as an integer. cod_ecf is not in the column
				// list, so the database fills it, and LerCodigoECF reads it afterwards.
				cmd.CommandText = "INSERT INTO ecf (numero_serie, numero_caixa) " 
					+ String.Format("VALUES('{0}',{1})",EscaparTexto(numeroSerie),numeroCaixa);
				cmd.Transaction = gerenciador.DataManager.Transaction;
				cmd.ExecuteNonQuery();
				cmd.Dispose();
			}
			else
			{
				((IDataParameter)(gerenciador.ECFCommand.InsertCommand.Parameters[0])).Value = this.numeroSerie;
				((IDataParameter)(gerenciador.ECFCommand.InsertCommand.Parameters[1])).Value = this.numeroCaixa;
				gerenciador.ECFCommand.InsertCommand.Transaction = gerenciador.DataManager.Transaction;
				gerenciador.ECFCommand.InsertCommand.ExecuteNonQuery();
			}
		}
		#endregion
	}
}
