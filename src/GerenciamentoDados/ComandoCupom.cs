using System.Data;

namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Armazena os comandos de inserção, busca e atualização do Cupom.
  /// </summary>
  public class ComandoCupom
  {
    /// <summary>
    /// All three commands are fixed at construction and never checked for null, so any getter may
    /// return null.
    /// </summary>
    private IDbCommand insertCommand = null;
    private IDbCommand selectCommand = null;
    private IDbCommand updateCommand = null;

    /// <summary>
    /// Instancia uma classe <see cref="ComandoCupom"/>.
    /// </summary>
    /// <param name="insert">Comando de inserção do Cupom.</param>
    /// <param name="select">Comando de busca do Cupom.</param>
    /// <param name="update">Comando de atualização do Cupom.</param>
    public ComandoCupom(IDbCommand insert, IDbCommand select, IDbCommand update)
    {
      this.insertCommand = insert;
      this.selectCommand = select;
      this.updateCommand = update;
    }

    /// <summary>
    /// Obtém o comando de inserção do Cupom.
    /// </summary>
    public IDbCommand InsertCommand
    {
      get { return this.insertCommand; }
    }

    /// <summary>
    /// Obtém o comando de busca do Cupom.
    /// </summary>
    public IDbCommand SelectCommand
    {
      get { return this.selectCommand; }
    }

    /// <summary>
    /// Obtém o comando de atualização do Cupom.
    /// </summary>
    public IDbCommand UpdateCommand
    {
      get { return this.updateCommand; }
    }
  }
}
