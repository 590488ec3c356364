/*
 * Runs one queued database write as a single transaction. DataManager peeks a CommandManager from
 * its saved queue, calls ExecuteCommand, and dequeues it only when no exception escapes. Each
 * instance wraps either a DBCupom or a DBInfoDiaria, depending on which constructor was used. The
 * manager reference is not serialized, so it must be restored through Gerenciador, which also
 * passes it on to the wrapped object.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.Odbc;
using System.Data.OleDb;

namespace Pririro.Fiscal.GerenciamentoDados
{
	[Serializable()]
	internal class CommandManager
	{
		/// <summary>
		/// Objeto do Gerenciador de Dados.
		/// </summary>
		[NonSerialized()]
		private GerenciadorDados gerenciador = null;
		/// <summary>
		/// Objeto para manipular os dados do cupom na base de dados.
		/// </summary>
		private DBCupom cupom = null;
		/// <summary>
		/// Objeto para manipular os dados da informação diária na base de dados.
		/// </summary>
		private DBInfoDiaria infoDiaria = null;

		public CommandManager(GerenciadorDados gerenciador, DBCupom cupom)
		{
			this.gerenciador = gerenciador;
			this.cupom = cupom;
		}

		public CommandManager(GerenciadorDados gerenciador, DBInfoDiaria infoDiaria)
		{
			this.gerenciador = gerenciador;
			this.infoDiaria = infoDiaria;
		}

		public void ExecuteCommand()
		{
			IDbTransaction tr = null;
			try
			{
				if(gerenciador.Conexao.State == ConnectionState.Closed) gerenciador.Conexao.Open();
				tr =  gerenciador.Conexao.BeginTransaction();
				// DBCupom, DBCliente and DBECF attach DataManager.Transaction to every command
				// they run, so this has to be set before the wrapped object executes.
				gerenciador.DataManager.Transaction = tr;  
				if(cupom != null)
				{
					cupom.Execute();
				}
				else
				{
					infoDiaria.InsertInfoDiaria();
				}
				tr.Commit();
			}
			catch(GerenciadorDadosException)
			{
				// This handler comes first so that an exception already of this type is rethrown
				// as is, and not wrapped again by the general handler below.
				if(tr != null)
				{
					tr.Rollback();
					// The rollback undoes any rows inserted in this attempt, so the manager is
					// reassigned to clear the cached ids, and the next try reads them again.
					this.Gerenciador = gerenciador;
				}
				throw;
			}
			catch(SqlException sqlEx)
			{
				if(tr != null)
				{
					tr.Rollback();
					this.Gerenciador = gerenciador;
				}
				// Starts null, and concatenating to null gives just the right operand, so errors
				// "A" and "B" build "A\nB\n".
				string sErr = null;
				for(int i = 0; i< sqlEx.Errors.Count; i++)
					sErr+= sqlEx.Errors[i].Message + "\n";
				throw new GerenciadorDadosException(PririroException.OrigemException.BANCO_DADOS,PririroException.CodigoErro.FALHA_INSERIR_DADOS,sErr, sqlEx, sqlEx.Number);
			}
			catch(OleDbException oleEx)
			{
				if(tr != null)
				{
					tr.Rollback();
					this.Gerenciador = gerenciador;
				}
				string sErr = null;
				for(int i = 0; i< oleEx.Errors.Count; i++)
					sErr+= oleEx.Errors[i].Message + "\n";
				throw new GerenciadorDadosException(PririroException.OrigemException.BANCO_DADOS,PririroException.CodigoErro.FALHA_INSERIR_DADOS,sErr, oleEx, oleEx.ErrorCode);
			}
			catch(OdbcException odbcEx)
			{
				if(tr != null)
				{
					tr.Rollback();
					this.Gerenciador = gerenciador;
				}
				string sErr = null;
				for(int i = 0; i< odbcEx.Errors.Count; i++)
					sErr+= odbcEx.Errors[i].Message + "\n";
				throw new GerenciadorDadosException(PririroException.OrigemException.BANCO_DADOS,PririroException.CodigoErro.FALHA_INSERIR_DADOS,sErr,odbcEx,odbcEx.Errors[0].NativeError);
			}
			catch(Exception ex)
			{
				if(tr != null)
				{
					tr.Rollback();
					this.Gerenciador = gerenciador;
				}
				string sErr = null;
				// Walks the InnerException chain and adds one message per line, starting with the
				// outermost.
				Exception innerEx = ex;
				while(innerEx != null)
				{
					sErr+= innerEx.Message + "\n";
					innerEx = innerEx.InnerException;
				}
				throw new GerenciadorDadosException(PririroException.OrigemException.BANCO_DADOS,PririroException.CodigoErro.FALHA_INSERIR_DADOS,sErr, ex);
			}
			finally
			{
				// The connection is closed here only when ControlaConexaoBanco is set; otherwise
				// the caller keeps it open.
				if(gerenciador.ControlaConexaoBanco && gerenciador.Conexao != null) gerenciador.Conexao.Close();
			}
		}

		public GerenciadorDados Gerenciador
		{
			set
			{
				gerenciador= value;
				if(this.cupom != null) cupom.Gerenciador = gerenciador;
				if(this.infoDiaria != null) infoDiaria.Gerenciador = gerenciador;
			}
			get{return gerenciador;}
		}
	}
}
