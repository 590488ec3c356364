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
		private GerenciadorDados sintegra = null;
		/// <summary>
		/// Objeto para manipular os dados do cupom na base de dados.
		/// </summary>
		private DBCupom cupom = null;
		/// <summary>
		/// Objeto para manipular os dados da informação diária na base de dados.
		/// </summary>
		private DBInfoDiaria infoDiaria = null;

		public CommandManager(GerenciadorDados sintegra, DBCupom cupom)
		{
			this.sintegra = sintegra;
			this.cupom = cupom;
		}

		public CommandManager(GerenciadorDados sintegra, DBInfoDiaria infoDiaria)
		{
			this.sintegra = sintegra;
			this.infoDiaria = infoDiaria;
		}

		public void ExecuteCommand()
		{
			IDbTransaction tr = null;
			try
			{
				if(sintegra.Conexao.State == ConnectionState.Closed) sintegra.Conexao.Open();
				tr =  sintegra.Conexao.BeginTransaction();
				sintegra.DataManager.Transaction = tr;  
				if(cupom != null)
				{
					cupom.Execute();
				}
				else
				{
					infoDiaria.insertInfoDiaria();
				}
				tr.Commit();
			}
			catch(GerenciadorDadosException)
			{
				if(tr != null)
				{
					tr.Rollback();
					this.Gerenciador = sintegra;
				}
				throw;
			}
			catch(SqlException sqlEx)
			{
				if(tr != null)
				{
					tr.Rollback();
					this.Gerenciador = sintegra;
				}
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
					this.Gerenciador = sintegra;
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
					this.Gerenciador = sintegra;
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
					this.Gerenciador = sintegra;
				}
				string sErr = null;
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
				if(sintegra.ControlaConexaoBanco && sintegra.Conexao != null) sintegra.Conexao.Close();
			}
		}

		public GerenciadorDados Gerenciador
		{
			set
			{
				sintegra= value;
				if(this.cupom != null) cupom.Gerenciador = sintegra;
				if(this.infoDiaria != null) infoDiaria.Gerenciador = sintegra;
			}
			get{return sintegra;}
		}
	}
}
