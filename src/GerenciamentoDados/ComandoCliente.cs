using System.Data;

namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Armazena os comandos de inserção e busca do Cliente.
  /// </summary>
  public class ComandoCliente
  {
    /// <summary>
    /// Both commands are kept exactly as passed, with no null check, and cannot be replaced after
    /// construction.
    /// </summary>
    private IDbCommand insertCommand = null;
    private IDbCommand selectCommand = null;

    /// <summary>
    /// Instancia um objeto <see cref="ComandoCliente"/>.
    /// </summary>
    /// <param name="insert">Comando de inserção do Cliente.</param>
    /// <param name="select">Comando de busca do Cliente.</param>
    public ComandoCliente(IDbCommand insert, IDbCommand select)
    {
      this.insertCommand = insert;
      this.selectCommand = select;
    }

    /// <summary>
    /// Obtém o comando de inserção do Cliente.
    /// </summary>
    public IDbCommand InsertCommand
    {
      get { return this.insertCommand; }
    }

    /// <summary>
    /// Obtém o comando de busca do Cliente.
    /// </summary>
    public IDbCommand SelectCommand
    {
      get { return this.selectCommand; }
    }
  }
}
