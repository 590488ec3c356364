using System.Data;

namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Armazena os comandos de busca e inserção do produto.
  /// </summary>
  public class ComandoProduto
  {
    /// <summary>
    /// DBProduto fills select parameter 0 with the description, and insert parameters 0 to 2 with
    /// description, unit and barcode, in that order.
    /// </summary>
    private IDbCommand insertCommand = null;
    private IDbCommand selectCommand = null;

    /// <summary>
    /// Instancia um objeto <see cref="ComandoProduto"/>.
    /// </summary>
    /// <param name="insert">Comando de inserção do produto.</param>
    /// <param name="select">Comando de busca do produto.</param>
    public ComandoProduto(IDbCommand insert, IDbCommand select)
    {
      this.insertCommand = insert;
      this.selectCommand = select;
    }

    /// <summary>
    /// Obtém o comando de inserção do produto.
    /// </summary>
    public IDbCommand InsertCommand
    {
      get { return this.insertCommand; }
    }

    /// <summary>
    /// Obtém o comando de busca do produto.
    /// </summary>
    public IDbCommand SelectCommand
    {
      get { return this.selectCommand; }
    }
  }
}
