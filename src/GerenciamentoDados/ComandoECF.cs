using System.Data;

namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Armazena os comandos de inserção e busca do ECF.
  /// </summary>
  public class ComandoECF
  {
    /// <summary>
    /// Either command may be null. Nothing is checked here, and both are read-only after
    /// construction.
    /// </summary>
    private IDbCommand insertCommand = null;
    private IDbCommand selectCommand = null;

    /// <summary>
    /// Instancia uma classe <see cref="ComandoECF"/>.
    /// </summary>
    /// <param name="insertCommand">Comando de inserção do ECF.</param>
    /// <param name="selectCommand">Comando de busca do ECF.</param>
    public ComandoECF(IDbCommand insertCommand, IDbCommand selectCommand)
    {
      this.insertCommand = insertCommand;
      this.selectCommand = selectCommand;
    }

    /// <summary>
    /// Obtém o comando de inserção do ECF.
    /// </summary>
    public IDbCommand InsertCommand
    {
      get { return this.insertCommand; }
    }

    /// <summary>
    /// Obtém o comando de busca do ECF.
    /// </summary>
    public IDbCommand SelectCommand
    {
      get { return this.selectCommand; }
    }
  }
}
