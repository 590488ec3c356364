/*
 * Looks up the database key of a sale's customer by its CPF/CGC, and inserts the cliente row the
 * first time the key is needed. IDCliente reads lazily: it looks the key up, inserts when nothing
 * matches, then looks it up again. Each statement uses the prepared commands in ClienteCommand
 * when present, or else literal SQL quoted with DBECF.EscaparTexto. Both paths run inside the
 * transaction held by DataManager.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Data.OleDb;
using Pririro.Util;
using Pririro.Fiscal.ECF;

namespace Pririro.Fiscal.GerenciamentoDados
{
	[Serializable()]
	internal class DBCliente
	{
		[NonSerialized()]
		private GerenciadorDados gerenciador = null;
		/// <summary>
		/// -1 means not read yet. The field is not serialized, so a deserialized object holds 0,
		/// and IDCliente treats both values as unknown.
		/// </summary>
		[NonSerialized()]
		private int idCliente = -1;
		private string CPF = null;
		private string nome = null;
		private string endereco = null;

		public DBCliente(GerenciadorDados gerenciador, Cliente cliente)
		{
			this.gerenciador = gerenciador;
			this.CPF = Conversoes.StringAlphanumericToNumeric(cliente.CpfCgc);
			this.endereco = cliente.Endereco.Trim();
			this.nome = cliente.Nome.Trim();
		}

		public int IDCliente
		{
			get
			{
				// Example: a new CPF reads 0, because ExecuteScalar returns null when no row
				// matches and Convert.ToInt32(null) is 0. The row is then inserted, and the second
				// read returns the code the database assigned.
				if(idCliente == -1 || idCliente == 0)
				{
					LerCodigoCliente();
					if(idCliente == 0)
					{
						InsertCliente();
						LerCodigoCliente();
					}
				}
				return idCliente;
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
				// The cached key is cleared because a key read under the earlier manager may
				// belong to a transaction that was rolled back.
				idCliente = -1;
				gerenciador = value;
			}
		}

		#region TOKEN - LERCLIENTE
		private void LerCodigoCliente()
		{
			if(gerenciador.ClienteCommand == null)
			{
				IDbCommand cmd = gerenciador.Conexao.CreateCommand();
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = "SELECT cod_cliente FROM cliente WHERE cpf_cgc = '" + DBECF.EscaparTexto(CPF) + "'";
				cmd.Transaction = gerenciador.DataManager.Transaction;
				idCliente = Convert.ToInt32(cmd.ExecuteScalar());
				cmd.Dispose();
			}
			else
			{
				((IDataParameter)(gerenciador.ClienteCommand.SelectCommand.Parameters[0])).Value = this.CPF;
				gerenciador.ClienteCommand.SelectCommand.Transaction = gerenciador.DataManager.Transaction;
				idCliente = Convert.ToInt32(gerenciador.ClienteCommand.SelectCommand.ExecuteScalar());
			}
		}
		#endregion

		#region TOKEN - INSERCLIENTE
		private void InsertCliente()
		{
			if(gerenciador.ClienteCommand == null)
			{
				IDbCommand cmd = gerenciador.Conexao.CreateCommand();
				cmd.CommandType = CommandType.Text;
				cmd.CommandText = "INSERT INTO cliente(cpf_cgc, nome, endereco) "
					+ String.Format("VALUES('{0}','{1}','{2}')",DBECF.EscaparTexto(this.CPF),DBECF.EscaparTexto(this.nome),DBECF.EscaparTexto(this.endereco));
				cmd.Transaction = gerenciador.DataManager.Transaction;
				cmd.ExecuteNonQuery();
				cmd.Dispose();
			}
			else
			{
				((IDataParameter)(gerenciador.ClienteCommand.InsertCommand.Parameters[0])).Value = this.CPF;
				((IDataParameter)(gerenciador.ClienteCommand.InsertCommand.Parameters[1])).Value = this.nome;
				((IDataParameter)(gerenciador.ClienteCommand.InsertCommand.Parameters[2])).Value = this.endereco;
				// Indexes 0–2 above must follow the prepared insert's parameter order: CPF, nome,
				// endereco.
				gerenciador.ClienteCommand.InsertCommand.Transaction = gerenciador.DataManager.Transaction;
				gerenciador.ClienteCommand.InsertCommand.ExecuteNonQuery();
			}
		}
		#endregion
	}
}
