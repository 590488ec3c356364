using System.Data;

namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Armazena os comandos de busca e inserção da Info Diária.
  /// </summary>
  public class ComandoInfoDiaria
  {
    /// <summary>
    /// DBInfoDiaria fills select parameters with serial number and date. Insert parameters get ECF
    /// id, reduction count, restart count, gross sale, grand total and date, in that order.
    /// </summary>
    private IDbCommand insertCommand = null;
    private IDbCommand selectCommand = null;

    /// <summary>
    /// Instancia um objeto <see cref="ComandoInfoDiaria"/>.
    /// </summary>
    /// <param name="insert">Comando de inserção da Info Diária.</param>
    /// <param name="select">Comando de busca da Info Diária.</param>
    public ComandoInfoDiaria(IDbCommand insert, IDbCommand select)
    {
      this.insertCommand = insert;
      this.selectCommand = select;
    }

    /// <summary>
    /// Obtém o comando de inserção da Info Diária.
    /// </summary>
    public IDbCommand InsertCommand
    {
      get { return this.insertCommand; }
    }

    /// <summary>
    /// Obtém o comando de busca da Info Diária.
    /// </summary>
    public IDbCommand SelectCommand
    {
      get { return this.selectCommand; }
    }
  }
}
