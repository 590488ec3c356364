using System;
using System.Data;

namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Armazena os comandos de inserção do Item.
  /// </summary>
  public class ComandoItem
  {
    private IDbCommand insertCommand = null;
    
    /// <summary>
    /// Instancia uma classe <see cref="ComandoItem"/>.
    /// </summary>
    /// <param name="insert">Comando de Inserção do Item.</param>
    public ComandoItem(IDbCommand insert)
    {
      this.insertCommand = insert;
    }

    /// <summary>
    /// Obtem ou atualiza o comando de inserção do Item.
    /// </summary>
    public IDbCommand InsertCommand 
    {
      get { return this.insertCommand; }
      set
      {
        // Only the setter rejects null. The constructor accepts any value, so InsertCommand can
        // still be null when built with one.
        if (value == null)
          throw new ArgumentNullException("value");
        else
          this.insertCommand = value;
      }
    }
  }
}
