/*
 * Holds one Z reduction's counters, gross sales, grand total and movement date, copied from
 * DadosReducaoZ, and writes them as an info_diaria row linked to the ECF. The row is written only
 * if none exists yet for that ECF serial number and date. The existence check and the insert each
 * use the GerenciadorDados's configured InfoDiariaCommand when one is set, and otherwise build a
 * literal SQL text command. Both join the DataManager transaction.
 */
using System;
using System.Data;

using Pririro.Fiscal.ECF.Informacoes;

namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Armazena as informações da redução Z e métodos para que a classe
  /// <see cref="DBECF"/> armazene essas informações no banco de dados.
  /// </summary>
  [Serializable]
  internal class DBInfoDiaria
  {
    /// <summary>
    /// This field is not serialized, so after deserialization it is null until the Gerenciador
    /// setter restores it.
    /// </summary>
    [NonSerialized]
    private GerenciadorDados gerenciador = null;
    private int contadorReducao = 0;
    private int contadorReinicioOperacao = 0;
    private decimal vendaBruta = 0;
    private decimal grandeTotal = 0;
    private DateTime dataMovimento = DateTime.MinValue;
    /// <summary>
    /// This is serialized with the object and supplies the ECF serial number for the lookup and
    /// IDECF for the insert.
    /// </summary>
    private DBECF ecfManager = null;

    /// <summary>
    /// Instancia um objeto <see cref="DBInfoDiaria"/>.
    /// </summary>
    /// <param name="gerenciador">Objeto <see cref="GerenciadorDados"/> de armazenamento.</param>
    /// <param name="dadosReducao">Informações referentes a Redução Z.</param>
    public DBInfoDiaria(GerenciadorDados gerenciador, DBECF ecfManager, DadosReducaoZ dadosReducao)
    {
      this.gerenciador = gerenciador;
      this.ecfManager = ecfManager;

      this.contadorReducao = dadosReducao.NumeroReducoes;
      this.contadorReinicioOperacao = dadosReducao.ContadorReinicioOperacao;
      this.vendaBruta = dadosReducao.VendaBruta;
      this.grandeTotal = dadosReducao.GrandeTotal;
      this.dataMovimento = dadosReducao.DataMovimento;
    }

    /// <summary>
    /// Obtém ou atualiza o objeto <see cref="GerenciadorDados"/> responsável pelo
    /// armazenamento dos dados.
    /// </summary>
    public GerenciadorDados Gerenciador
    {
      get { return this.gerenciador; }
      set
      {
        this.gerenciador = value;
        // Passes the same manager to the DBECF so its own queries use this connection and
        // transaction.
        ecfManager.SetarGerenciador = this.gerenciador;
      }
    }

    /// <summary>
    /// Detecta se existe <see cref="InfoDiaria"/> na base de dados.
    /// </summary>
    /// <returns>True se a Informação existir. False caso contrário.</returns>
    private bool ExisteInfoDiaria()
    {
      int existe;
      if (this.gerenciador.InfoDiariaCommand == null)
      {
        IDbCommand cmd = this.gerenciador.Conexao.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // CulturaInfo's short date pattern wraps the date in '$' and drops the time, so Replace
        // turns those marks into quotes. For example, "$MM/dd/yyyy$" becomes 'MM/dd/yyyy'. The
        // serial number has its single quotes doubled by EscaparTexto.
        cmd.CommandText = "SELECT COUNT(*) FROM info_diaria INNER JOIN ecf ON ecf.cod_ecf "
                        + "= info_diaria.cod_ecf where ecf.numero_serie = '" + GerenciadorDados.EscaparTexto(this.ecfManager.NumeroSerie) 
                        + "' and info_diaria.data = " 
                        + this.dataMovimento.ToString(gerenciador.CulturaInfo).Replace("$","'");
        // The count runs in the same transaction as the inserts that follow it.
        cmd.Transaction = gerenciador.DataManager.Transaction;
        // ExecuteScalar returns the row count, and Convert.ToInt32 turns it into an int.
        existe = Convert.ToInt32(cmd.ExecuteScalar());
        cmd.Dispose();
      }
      else
      {
        ((IDataParameter)this.gerenciador.InfoDiariaCommand.SelectCommand.Parameters[0]).Value = this.ecfManager.NumeroSerie;
        ((IDataParameter)this.gerenciador.InfoDiariaCommand.SelectCommand.Parameters[1]).Value = this.dataMovimento;
        // Parameter 0 takes the serial number and parameter 1 the DateTime, so a configured select
        // command must declare them in that order.
        this.gerenciador.InfoDiariaCommand.SelectCommand.Transaction = this.gerenciador.DataManager.Transaction;
        existe = Convert.ToInt32(this.gerenciador.InfoDiariaCommand.SelectCommand.ExecuteScalar());
      }

      // Any count above zero, including duplicate rows, counts as existing.
      if (existe == 0)
        return false;

      return true;
    }

    /// <summary>
    /// Insere a Info Diária na Base de dados.
    /// </summary>
    public void InsertInfoDiaria()
    {
      // Because of this check, repeated calls for the same ECF and date insert at most one row.
      if(this.ExisteInfoDiaria() == false)
      {
        if (this.gerenciador.InfoDiariaCommand == null)
        {
          IDbCommand cmd = this.gerenciador.Conexao.CreateCommand();
          cmd.CommandType = CommandType.Text;
          // The numbers go in unquoted, and the decimals use the '.' separator from CulturaInfo.
          // Only the date is quoted, through the '$' replacement.
          cmd.CommandText = "INSERT INTO info_diaria (cod_ecf, cont_reducao_z, cont_reinicio_operacao, venda_bruta, grande_total, data) "
            + string.Format(@"VALUES({0},{1},{2},{3},{4},{5})",
              this.ecfManager.IDECF,
              this.contadorReducao,
              this.contadorReinicioOperacao,
              this.vendaBruta.ToString(this.gerenciador.CulturaInfo),
              this.grandeTotal.ToString(this.gerenciador.CulturaInfo),
              this.dataMovimento.ToString(gerenciador.CulturaInfo).Replace("$","'"));
          cmd.Transaction = this.gerenciador.DataManager.Transaction;
          cmd.ExecuteNonQuery();
          // Only the command built here is disposed; the configured command is kept for reuse.
          cmd.Dispose();
        }
        else
        {
          ((IDataParameter)this.gerenciador.InfoDiariaCommand.InsertCommand.Parameters[0]).Value = this.ecfManager.IDECF;
          ((IDataParameter)this.gerenciador.InfoDiariaCommand.InsertCommand.Parameters[1]).Value = this.contadorReducao;
          ((IDataParameter)this.gerenciador.InfoDiariaCommand.InsertCommand.Parameters[2]).Value = this.contadorReinicioOperacao;
          ((IDataParameter)this.gerenciador.InfoDiariaCommand.InsertCommand.Parameters[3]).Value = this.vendaBruta;
          ((IDataParameter)this.gerenciador.InfoDiariaCommand.InsertCommand.Parameters[4]).Value = this.grandeTotal;
          ((IDataParameter)this.gerenciador.InfoDiariaCommand.InsertCommand.Parameters[5]).Value = this.dataMovimento.ToString(gerenciador.CulturaInfo).Replace("$","");

          // The insert parameters are expected in the order IDECF, reductions, restarts, gross
          // sales, grand total, date. The date is passed as the formatted string with the '$'
          // marks removed.
          this.gerenciador.InfoDiariaCommand.InsertCommand.Transaction = this.gerenciador.DataManager.Transaction;
          this.gerenciador.InfoDiariaCommand.InsertCommand.ExecuteNonQuery();
        }
      }
    }
  }
}
