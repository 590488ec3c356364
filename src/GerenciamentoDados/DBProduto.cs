using System;
using System.Data;

namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Armazena as informações do produto e métodos para os
  /// demais objetos desse pacote armazenarem essas informações
  /// no banco de dados.
  /// </summary>
  [Serializable]
  internal class DBProduto
  {
    [NonSerialized]
    private GerenciadorDados gerenciador = null;
    /// <summary>
    /// After deserialization this field is 0, not -1. IDProduto treats both as unknown and looks
    /// the product up again.
    /// </summary>
    [NonSerialized]
    private int idProduto = -1;
    private string descricao = "";
    /// <summary>
    /// The three-argument constructor keeps this default unit of "UN".
    /// </summary>
    private string unidadeMedida = "UN";
    private string codigoBarras = "";

    /// <summary>
    /// Instancia um objeto <see cref="DBProduto"/>.
    /// </summary>
    /// <param name="gerenciador">Objeto <see cref="GerenciadorDados"/> de armazenamento.</param>
    /// <param name="descricao">Descrição do Produto</param>
    /// <param name="codigoBarras">Código do Produto</param>
    /// <param name="unidadeMedida">Unidade de Medida do Produto</param>
    public DBProduto(GerenciadorDados gerenciador, string descricao, string  codigoBarras, string unidadeMedida)
    {
      this.gerenciador = gerenciador;
      this.descricao = descricao;
      this.unidadeMedida = unidadeMedida;
      this.codigoBarras = codigoBarras;
    }

    /// <summary>
    /// Instancia um objeto <see cref="DBProduto"/>.
    /// </summary>
    /// <param name="gerenciador">Objeto <see cref="GerenciadorDados"/> de armazenamento.</param>
    /// <param name="descricao">Descrição do Produto</param>
    /// <param name="codigoBarras">Código do Produto</param>
    public DBProduto(GerenciadorDados gerenciador, string descricao, string codigoBarras)
    {
      this.gerenciador = gerenciador;
      this.descricao = descricao;
      this.codigoBarras = codigoBarras;
    }

    /// <summary>
    /// Obtém o codigo do <see cref="DBProduto"/>.<br></br>
    /// O método primeiro tenta buscar o Produto na Base de dados.
    /// Caso o mesmo não exista ele é criado e inserido na Base de dados.
    /// </summary>
    public int IDProduto 
    {
      get 
      {
        // -1 means the id was never read, and 0 means the last lookup found nothing. Both trigger
        // a database lookup.
        if (this.idProduto == -1 || this.idProduto == 0)
        {
          this.LerCodigoProduto();
          // ExecuteScalar returns null when no row matches, and Convert.ToInt32(null) is 0. So 0
          // here means the product is not in the table.
          if (this.idProduto == 0)
          {
            // The product is inserted and then read again to get the generated code. If the second
            // read still finds nothing, 0 is returned.
            this.InsertProduto();
            this.LerCodigoProduto();
          }
        }

        return this.idProduto; 
      } 
    }

    /// <summary>
    /// Necessário para quando a class que estiver utilizando este objeto tiver que atualizar o gerenciador.
    /// </summary>
    /// <remarks>Quando o gerenciador é atualizado o método SetarGerenciador deve ser 
    /// chamado logo em seguida.</remarks>
    public GerenciadorDados SetarGerenciador
    {
      get { return this.gerenciador; }
      set 
      {
        // Clears the cached id so the next IDProduto reads it from the database of the new
        // manager.
        this.idProduto = -1;
        this.gerenciador = value; 
      }
    }

    /// <summary>
    /// Método responsável por verificar se um Produto já existe no Banco de dados.
    /// </summary>
    private void LerCodigoProduto()
    {
      if (this.gerenciador.ProdutoCommand == null)
      {
        IDbCommand cmd = gerenciador.Conexao.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // The product is found by description only. Barcode and unit are not compared, and when
        // several rows match the first one returned is used.
        cmd.CommandText = "Select cod_produto from produto where descricao = '" + GerenciadorDados.EscaparTexto(descricao) + "'";
        cmd.Transaction = this.gerenciador.DataManager.Transaction;
        this.idProduto = Convert.ToInt32(cmd.ExecuteScalar());
        cmd.Dispose();
      }
      else
      {
        ((IDataParameter)this.gerenciador.ProdutoCommand.SelectCommand.Parameters[0]).Value = this.descricao;
        this.gerenciador.ProdutoCommand.SelectCommand.Transaction = this.gerenciador.DataManager.Transaction;
        this.idProduto = Convert.ToInt32(this.gerenciador.ProdutoCommand.SelectCommand.ExecuteScalar());
      }
    }

    /// <summary>
    /// Método responsável por inserir um produto no Banco de dados.
    /// </summary>
    private void InsertProduto()
    {
      // A supplied insert takes description, unit and barcode as parameters 0, 1 and 2, and a
      // supplied select takes the description as parameter 0.
      if (this.gerenciador.ProdutoCommand == null)
      {
        IDbCommand cmd = this.gerenciador.Conexao.CreateCommand();
        cmd.CommandType = CommandType.Text;
        cmd.CommandText = "INSERT INTO produto (descricao, unidade_medida,cod_barras) "
          + string.Format("VALUES('{0}','{1}','{2}')",
            GerenciadorDados.EscaparTexto(this.descricao),
            GerenciadorDados.EscaparTexto(this.unidadeMedida),
            GerenciadorDados.EscaparTexto(this.codigoBarras));
        cmd.Transaction = this.gerenciador.DataManager.Transaction;
        cmd.ExecuteNonQuery();
        cmd.Dispose();
      }
      else
      {
        ((IDataParameter)this.gerenciador.ProdutoCommand.InsertCommand.Parameters[0]).Value = this.descricao;
        ((IDataParameter)this.gerenciador.ProdutoCommand.InsertCommand.Parameters[1]).Value = this.unidadeMedida;
        ((IDataParameter)this.gerenciador.ProdutoCommand.InsertCommand.Parameters[2]).Value = this.codigoBarras;
        this.gerenciador.ProdutoCommand.InsertCommand.Transaction = this.gerenciador.DataManager.Transaction;
        this.gerenciador.ProdutoCommand.InsertCommand.ExecuteNonQuery();
      }
    }
  }
}
