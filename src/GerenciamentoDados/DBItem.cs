using System;
using System.Data;

using Pririro.Fiscal.ECF.CupomFiscal;

namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Armazena as informações do item e métodos para que a classe
  /// <see cref="DBCupom"/> armazene essas informações no banco de dados.
  /// </summary>
  [Serializable]
  internal class DBItem
  {
    /// <summary>
    /// Neither the manager nor the cupom is serialized. After deserialization both come back
    /// through SetarCupom.
    /// </summary>
    [NonSerialized]
    private GerenciadorDados gerenciador = null;
    [NonSerialized]
    private DBCupom cupomManager = null;
    /// <summary>
    /// The product is serialized with the item and only needs its manager set again.
    /// </summary>
    private DBProduto produtoManager = null;
    private int numeroSequencial = 0;
    private string codigoBarras = null;
    private string status = null;
    private string tipoAliquota = null;
    private decimal quantidade = 0;
    private decimal aliquota = 0;
    private decimal valorUnitario = 0;
    private decimal desconto = 0;
    private decimal acrescimo = 0;
    private decimal totalRateio = 0;

    /// <summary>
    /// Instancia um objeto <see cref="DBItem"/>.
    /// </summary>
    /// <param name="gerenciador">Objeto <see cref="GerenciadorDados"/> de armazenamento.</param>
    /// <param name="cupomManager">Objeto <see cref="DBCupom"/> referente ao item carregado.</param>
    /// <param name="produtoManager">Objeto <see cref="DBProduto"/> referente ao item carregado.</param>
    /// <param name="item">Item a ser armazenado.</param>
    internal DBItem(GerenciadorDados gerenciador, DBCupom cupomManager, DBProduto produtoManager, Item item)
    {
      this.gerenciador = gerenciador;
      this.cupomManager = cupomManager;
      this.produtoManager = produtoManager;

      // Values are copied from the item here, so changes made to the item later are not stored.
      this.codigoBarras = item.Codigo;
      this.quantidade = item.Quantidade;
      this.numeroSequencial = item.NumeroSequencial;
      this.valorUnitario = item.ValorUnitario;
      this.desconto = item.TotalDescontado;
      this.acrescimo = item.TotalAcrescido;
      this.totalRateio = item.TotalRateio;
      this.aliquota = item.PercentualAliquota;
      this.tipoAliquota = item.TipoAliquota;

      // Only "CO" (registered) or "CA" is ever stored in status. The generated SQL therefore
      // quotes status without escaping it.
      if (item.Status.Registrado == true)
        this.status = "CO";
      else
        this.status = "CA";
    }

    /// <summary>
    /// Obtém e atualiza o atributo que indentifica o objeto <see cref="DBCupom"/>
    /// referente ao Item.
    /// </summary>
    /// <remarks>
    /// Quando a variável membro <i>cupomManager</i> for atualizada,
    /// as chamadas ao método <see cref="IDProduto"/> vai lançar uma exceção
    /// do tipo <see cref="NullReferenceException"/>, isso porque a variável membro
    /// <i>produtoManager</i> será atualizada apenas quando uma chamada ao
    /// método <see cref="IDProduto"/> for efetuada.<br></br>
    /// Para evitar essa exceção esse método atualiza a variável membro
    /// <i>produtoManager</i>.
    /// </remarks>
    public DBCupom SetarCupom
    {
      get { return this.cupomManager; }
      set 
      {
        this.cupomManager = value;
        // The manager always comes from the new cupom. Handing it to the product also clears the
        // product's cached id, so the id is read again from the new database.
        this.gerenciador = this.cupomManager.Gerenciador;
        this.produtoManager.SetarGerenciador = this.gerenciador;
      }
    }

    /// <summary>
    /// Insere o Item na Base de dados.
    /// </summary>
    public void InsertItem()
    {
      // Without a supplied ItemCommand the SQL is built as text. Numbers use CulturaInfo, so a
      // quantity of 2,5 is written as 2.5. Only tipoAliquota is escaped, because it is the only
      // free text.
      if (this.gerenciador.ItemCommand == null)
      {
        IDbCommand cmd = gerenciador.Conexao.CreateCommand();
        cmd.CommandType = CommandType.Text;
        // With GerenciaRelatorio on, total_rateio is written as an 11th value. Otherwise the
        // column is left out.
        if (gerenciador.GerenciaRelatorio)
        {
          cmd.CommandText = "INSERT INTO item(cod_cupom, cod_produto, numero_sequencial, quantidade, valor_unitario, acrescimo, desconto, valor_aliquota, tipo_aliquota, status,total_rateio) "
            + string.Format(@"VALUES({0},{1},{2},{3},{4},{5},{6},{7},'{8}','{9}',{10})",
              this.cupomManager.IDCupom, 
              this.produtoManager.IDProduto,
              this.numeroSequencial,
              this.quantidade.ToString(gerenciador.CulturaInfo), 
              this.valorUnitario.ToString(gerenciador.CulturaInfo), 
              this.acrescimo.ToString(gerenciador.CulturaInfo), 
              this.desconto.ToString(gerenciador.CulturaInfo), 
              this.aliquota.ToString(gerenciador.CulturaInfo),
              GerenciadorDados.EscaparTexto(this.tipoAliquota), 
              this.status,
              this.totalRateio.ToString(gerenciador.CulturaInfo));
        }
        else
        {
          cmd.CommandText = "INSERT INTO item(cod_cupom, cod_produto, numero_sequencial, quantidade, valor_unitario, acrescimo, desconto, valor_aliquota, tipo_aliquota, status) "
            + string.Format(@"VALUES({0},{1},{2},{3},{4},{5},{6},{7},'{8}','{9}')",
              this.cupomManager.IDCupom, 
              this.produtoManager.IDProduto,
              this.numeroSequencial,
              this.quantidade.ToString(gerenciador.CulturaInfo), 
              this.valorUnitario.ToString(gerenciador.CulturaInfo), 
              this.acrescimo.ToString(gerenciador.CulturaInfo), 
              this.desconto.ToString(gerenciador.CulturaInfo), 
              this.aliquota.ToString(gerenciador.CulturaInfo),
              GerenciadorDados.EscaparTexto(this.tipoAliquota), 
              this.status);
        }

        // Must use the same transaction as the product insert, so the product and its item commit
        // or roll back together.
        cmd.Transaction = this.gerenciador.DataManager.Transaction;
        cmd.ExecuteNonQuery();
        cmd.Dispose();
      }
      else
      {
        ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[0]).Value = this.cupomManager.IDCupom;
        ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[1]).Value = this.produtoManager.IDProduto;
        ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[2]).Value = this.numeroSequencial;
        ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[3]).Value = this.quantidade; 
        ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[4]).Value = this.valorUnitario; 
        ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[5]).Value = this.acrescimo; 
        ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[6]).Value = this.desconto;
        ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[7]).Value = this.aliquota;
        ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[8]).Value = this.tipoAliquota;
        ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[9]).Value = this.status;
        // Parameter 10 is filled only when GerenciaRelatorio is on, so a supplied insert needs the
        // total_rateio parameter only in that mode. Parameters 0 to 9 follow the column order of
        // the generated insert.
        if (gerenciador.GerenciaRelatorio)
        {
          ((IDataParameter)this.gerenciador.ItemCommand.InsertCommand.Parameters[10]).Value = this.totalRateio;
        }

        this.gerenciador.ItemCommand.InsertCommand.Transaction = this.gerenciador.DataManager.Transaction;
        this.gerenciador.ItemCommand.InsertCommand.ExecuteNonQuery();
      }
    }
  }
}
