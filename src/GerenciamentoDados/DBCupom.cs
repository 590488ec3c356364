/*
 * Turns a CupomFiscal into database writes. It either inserts the cupom row followed by its items,
 * or, for a cancellation, updates the stored row's status to 'CA'. The constructor copies the
 * number, totals and movement date and picks the status. When GerenciaRelatorio is on, it also
 * keeps the seller and a DBCliente for any customer data. Item wrappers are built only for
 * inserts. Rows are matched by ECF serial number, cupom number and date, and the ECF key comes
 * from DBECF.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using Pririro.Fiscal.ECF;
using Pririro.Fiscal.ECF.CupomFiscal;

namespace Pririro.Fiscal.GerenciamentoDados
{
	[Serializable()]
	internal class DBCupom
	{
		[NonSerialized()]
		private GerenciadorDados gerenciador = null;
		/// <summary>
		/// -1 means unknown. A deserialized object holds 0 because this field is not stored, and
		/// IDCupom treats both values the same way.
		/// </summary>
		[NonSerialized()]
		private int idCupom = -1;
		private int numero = 0;
		private decimal desconto = 0.0m;
		private decimal acrescimo = 0.0m;
		private decimal subTotal = 0.0m;
		private DateTime data;
		private string status = null;
		/// <summary>
		/// When true, Execute only updates the existing row, and the constructor creates no DBItem
		/// objects.
		/// </summary>
		private bool isUpdate = false;

		private DBECF ecfManager = null;
		private DBItem[] dbItens = null;

		private DBCliente clienteManager = null;
		/// <summary>
		/// -1 means no seller and is written as NULL. It also stays -1 whenever GerenciaRelatorio
		/// is off.
		/// </summary>
		private int idVendedor = -1;

		internal DBCupom(GerenciadorDados gerenciador, DBECF ecfManager, CupomFiscal cupom, bool isUpdate)
		{
			this.gerenciador = gerenciador;
			this.ecfManager = ecfManager;
			this.numero = cupom.Numero;
			// The date comes from the manager's DataMovimento, not from the cupom, and it is part
			// of the key used to find or cancel the row.
			this.data = gerenciador.DataMovimento;
			this.desconto = cupom.TotalDescontado;
			this.acrescimo = cupom.TotalAcrescido;
			this.subTotal = cupom.SubTotal;
			this.isUpdate = isUpdate;
            
			// A cancelled cupom is stored as 'CA'; every other cupom is stored as 'CO'.
			if(cupom.Status.Cancelado) status = "CA";
			else status = "CO";

			if(this.gerenciador.GerenciaRelatorio)
			{
				if(cupom.Cliente != null)
				{
					// A DBCliente is created only when at least one of nome, CPF/CGC or endereco
					// is non-empty. If all three are empty, cod_cliente stays NULL.
					if(cupom.Cliente.Nome != "" || cupom.Cliente.CpfCgc != "" || cupom.Cliente.Endereco != "")
						clienteManager = new DBCliente(this.gerenciador, cupom.Cliente);
				}
				idVendedor = cupom.CodigoVendedor;
			}


			if(!isUpdate)
			{
				dbItens = new DBItem[cupom.TodosItens.Count];

				int count = 0;
				foreach(Item it in cupom.TodosItens)
				{
					DBProduto produto;
					if(it is ItemExtendido)
						produto = new DBProduto(gerenciador, it.Descricao,it.Codigo,((ItemExtendido)it).UnidadeMedida);
					else
						produto = new DBProduto(gerenciador, it.Descricao,it.Codigo);
					dbItens[count++] = new DBItem(gerenciador, this, produto,it);
				}
			}
		}

		public int IDCupom
		{
			get
			{
				if(idCupom == -1 || idCupom == 0)
				{
					LerCodigoCupom();
					// 0 after the first read means no matching row: the cupom and its items are
					// inserted, then the key is read again.
					if(idCupom == 0)
					{
						InsertCupom();
						LerCodigoCupom();
					}
				}
				return idCupom;
			}
		}

		public GerenciadorDados Gerenciador
		{
			get
			{
				return gerenciador;
			}
			set
			{
				// Ids cached under the old manager may point to rows removed by a rollback, so
				// they are cleared here. The new manager is then passed to the ECF and cliente
				// helpers, and each item is pointed back at this cupom.
				idCupom = -1;
				gerenciador = value;
				ecfManager.SetarGerenciador = gerenciador;
				if(clienteManager != null)
					clienteManager.SetarGerenciador = gerenciador;
				if(dbItens != null)
					foreach(DBItem db in dbItens)
						db.SetarCupom = this;
			}
		}

		#region TOKEN - LERCUPOM
		private void LerCodigoCupom()
		{
			if(gerenciador.CupomCommand == null)
			{
				IDbCommand cmd = gerenciador.Conexao.CreateCommand();
				cmd.CommandType = CommandType.Text;
				// In literal SQL, every '$' in the date formatted with CulturaInfo becomes a
				// single quote. The serial number is escaped, and the cupom number is written as a
				// plain integer.
				cmd.CommandText = "SELECT cod_cupom FROM cupom INNER JOIN ecf ON ecf.cod_ecf = cupom.cod_ecf WHERE ecf.numero_serie = '" 
					+ DBECF.EscaparTexto(ecfManager.NumeroSerie) + "' AND cupom.numero = " +  this.numero + " AND cupom.data = " 
					+ this.data.ToString(gerenciador.CulturaInfo).Replace("$","'");
				cmd.Transaction = gerenciador.DataManager.Transaction;
				idCupom = Convert.ToInt32(cmd.ExecuteScalar());
				cmd.Dispose();
			}
			else
			{
				((IDataParameter)(gerenciador.CupomCommand.SelectCommand.Parameters[0])).Value = ecfManager.NumeroSerie;
				((IDataParameter)(gerenciador.CupomCommand.SelectCommand.Parameters[1])).Value = this.numero;
				((IDataParameter)(gerenciador.CupomCommand.SelectCommand.Parameters[2])).Value = this.data.ToString(gerenciador.CulturaInfo).Replace("$","");
				// The prepared select takes serial, number and date at indexes 0–2. Here the '$'
				// marks are removed, because a parameter value needs no quoting.
				gerenciador.CupomCommand.SelectCommand.Transaction = gerenciador.DataManager.Transaction;
				idCupom = Convert.ToInt32(gerenciador.CupomCommand.SelectCommand.ExecuteScalar());
			}
			
		}
		#endregion

		#region TOKEN - INSERTCUPOM
		private void InsertCupom()
		{
			if(gerenciador.CupomCommand == null)
			{
				IDbCommand cmd = gerenciador.Conexao.CreateCommand();
				cmd.CommandType = CommandType.Text;

				if(this.gerenciador.GerenciaRelatorio)
				{
					// A missing customer or seller is written as the keyword NULL. Reading
					// IDCliente, like IDECF below, may insert that row before this statement is
					// built.
					string sIDCliente = null;
					if(clienteManager == null) sIDCliente = "NULL";
					else sIDCliente = this.clienteManager.IDCliente.ToString();

					string sIDVendedor = null;
					if(idVendedor == -1) sIDVendedor = "NULL";
					else sIDVendedor = this.idVendedor.ToString();

					// Acrescimo, desconto and subtotal are formatted with CulturaInfo, the same
					// culture used for the date.
					cmd.CommandText = "INSERT INTO cupom (cod_ecf, numero, acrescimo, desconto, data, subtotal, status, cod_cliente, cod_vendedor) "
						+ String.Format("VALUES({0},{1},{2},{3},{4},{5},'{6}',{7},{8})",ecfManager.IDECF, this.numero, 
						this.acrescimo.ToString(gerenciador.CulturaInfo), this.desconto.ToString(gerenciador.CulturaInfo), 
						this.data.ToString(gerenciador.CulturaInfo).Replace("$","'"),this.subTotal.ToString(gerenciador.CulturaInfo), 
						this.status, sIDCliente, sIDVendedor);
				}
				else
				{
					cmd.CommandText = "INSERT INTO cupom (cod_ecf, numero, acrescimo, desconto, data, subtotal, status) "
						+ String.Format("VALUES({0},{1},{2},{3},{4},{5},'{6}')",ecfManager.IDECF, this.numero, 
						this.acrescimo.ToString(gerenciador.CulturaInfo), this.desconto.ToString(gerenciador.CulturaInfo), 
						this.data.ToString(gerenciador.CulturaInfo).Replace("$","'"),this.subTotal.ToString(gerenciador.CulturaInfo), 
						this.status);
				}
				cmd.Transaction = gerenciador.DataManager.Transaction;
				cmd.ExecuteNonQuery();
				cmd.Dispose();
			}
			else
			{
				((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[0])).Value = ecfManager.IDECF;
				((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[1])).Value = this.numero;
				((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[2])).Value = this.acrescimo;
				((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[3])).Value = this.desconto;
				((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[4])).Value = this.data.ToString(gerenciador.CulturaInfo).Replace("$","");
				((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[5])).Value = this.subTotal;
				((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[6])).Value = this.status;
				// Parameters 7 and 8 are set only when GerenciaRelatorio is on, with DBNull.Value
				// meaning no customer or seller.
				if(gerenciador.GerenciaRelatorio)
				{
					if(clienteManager != null)				
						((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[7])).Value = this.clienteManager.IDCliente;
					else
						((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[7])).Value = DBNull.Value;
					if(idVendedor != -1)
						((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[8])).Value = this.idVendedor;
					else
						((IDataParameter)(gerenciador.CupomCommand.InsertCommand.Parameters[8])).Value = DBNull.Value;
				}
				gerenciador.CupomCommand.InsertCommand.Transaction = gerenciador.DataManager.Transaction;
				gerenciador.CupomCommand.InsertCommand.ExecuteNonQuery();
			}
			// Items are inserted only after the cupom row, in the order they were added to the
			// cupom.
			foreach(DBItem item in dbItens)
				item.InsertItem();
		}
		#endregion

		#region TOKEN - UPDATECUPOM
		private void UpdateCupom()
		{
			if(gerenciador.CupomCommand == null)
			{
				IDbCommand cmd = gerenciador.Conexao.CreateCommand();
				cmd.CommandType = CommandType.Text;
				// Only the status changes. The row is found by number, date and the ECF whose
				// serial matches, and no items are touched.
				cmd.CommandText = "UPDATE cupom SET cupom.status = 'CA' WHERE cupom.numero = " 
					+ this.numero + " AND cupom.data = " + this.data.ToString(gerenciador.CulturaInfo).Replace("$","'") 
					+ " AND cupom.cod_ecf = (SELECT ecf.cod_ecf FROM ecf WHERE ecf.numero_serie = '" 
					+ DBECF.EscaparTexto(ecfManager.NumeroSerie) + "')";
				cmd.Transaction = gerenciador.DataManager.Transaction;
				cmd.ExecuteNonQuery();
				cmd.Dispose();
			}
			else
			{
				((IDataParameter)(gerenciador.CupomCommand.UpdateCommand.Parameters[0])).Value = this.numero;
				((IDataParameter)(gerenciador.CupomCommand.UpdateCommand.Parameters[1])).Value = this.data.ToString(gerenciador.CulturaInfo).Replace("$","");
				((IDataParameter)(gerenciador.CupomCommand.UpdateCommand.Parameters[2])).Value = ecfManager.NumeroSerie;
				// The prepared update takes number, date ('$' removed) and serial at indexes 0–2,
				// which is a different order from the select.
				gerenciador.CupomCommand.UpdateCommand.Transaction = gerenciador.DataManager.Transaction;
				gerenciador.CupomCommand.UpdateCommand.ExecuteNonQuery();
			}
		}
		#endregion

		public void Execute()
		{
			// Only one of the two statements runs per call.
			if(isUpdate) UpdateCupom();
			else InsertCupom();
		}
	}
}
