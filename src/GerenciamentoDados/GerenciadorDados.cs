using System;
using System.Data;
using System.Globalization;
using Pririro.Fiscal.ECF;

/// <summary>
/// Namespace que engloba todos os métodos/classes responsáveis por acessar/gerenciar os dados da Impressora,
/// no Microcomputador.
/// </summary>
namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Guarda o banco de dados do ECF, <see cref="ImpressoraFiscal"/> e os demais
  /// atributos necessários para a execução dos métodos de <see cref="DBECF"/> no microcomputador.
  /// </summary>
  public class GerenciadorDados : IDisposable
  {
    /// <summary>
    /// Relatorio can only be on while Sintegra is on. The two setters keep that rule.
    /// </summary>
    private bool gerenciaSintegra = true;
    private bool gerenciaRelatorio = false;
    /// <summary>
    /// True only when the connection was closed at construction. The connection state is not
    /// checked again later.
    /// </summary>
    private bool controlaConexao = false;
    private bool assincrono = false;
    private IDbConnection conexao = null;
    private CultureInfo cultura = null;
    private ImpressoraFiscal printer = null;
    private DataManager dataManager = null;
    //Guarda os parametros para busca e inserção do ECF
    private ComandoECF ecfCommand = null; 
    //Guarda os parametros para busca e inserção do produto.
    private ComandoProduto produtoCommand = null;
    //Guarda os comandos de busca, insert e update do Cupom.
    private ComandoCupom cupomCommand = null;
    //Guarda os comandos de Insert do Item.
    private ComandoItem itemCommand = null;
    //Guarda os comandos de busca e Insert de Info Diária.
    private ComandoInfoDiaria infoDiariaCommand = null;
    //Guarda os comandos de busca e Insert de Cliente.
    private ComandoCliente clienteCommand = null;
    //Número de Série do ECF - guarda o mesmo para evitar chamadas ao devideo toda vez 
    //que criar um objeto DBECF.
    private string numeroSerie = null;
    //Número do Caixa do ECF - guarda o mesmo para evitar chamadas ao devideo toda vez 
    //que criar um objeto DBECF.
    private int numeroCaixa = 0;
    //Data Movimento do ECF - guarda o mesmo para evitar chamadas ao devideo toda vez 
    //que criar um objeto DBECF.
    private DateTime dataMovimento = DateTime.MinValue;

    /// <summary>
    /// Instancia um objeto <see cref="GerenciadorDados"/>.
    /// </summary>
    /// <param name="conexao">A conexão que será utilizada para inserção dos dados.</param>
    public GerenciadorDados(IDbConnection conexao)
    {
      //Verifica se o ao parametro conexao é nulo
      if (conexao == null)
        throw new ArgumentNullException("conexao");

      this.conexao = conexao;

      if (this.conexao.State == ConnectionState.Closed)
        this.controlaConexao = true;
      else
        this.controlaConexao = false;
    }

    /// <summary>
    /// Destrutor da classe. 
    /// </summary>
    /// <remarks>
    ///   Garante a chamada ao Dispose caso o método Dispose() não seja 
    /// chamado explicitamente e o GerenciadorDados saia fora de escopo.
    /// </remarks>
    ~GerenciadorDados()
    {
      // The finalizer only releases the DataManager. It never touches the connection.
      Dispose();
    }

    /// <summary>
    /// Encerra o GerenciadorDados e os recursos que o mesmo encapsula.
    /// </summary>
    public void Dispose()
    {
      // The connection passed in is not closed or disposed here.
      if (dataManager != null)
        dataManager.Dispose();
    }

    /// <summary>
    /// Diz se a conexão com o banco estava fechada quando o gerenciador foi criado
    /// e, portanto, deve ser controlada por ele.
    /// </summary>
    internal bool ControlaConexaoBanco
    {
      get { return this.controlaConexao; }
    }

    /// <summary>
    /// Propriedade responsável por controlar transações nos comandos de
    /// inserção do banco de dados. Esse objeto é passado como parametro
    /// para os métodos Insert(),Update(),Delete() dos comandos do 
    /// banco de dados.
    /// <seealso cref="DataManager"/>
    /// </summary>
    internal DataManager DataManager
    {
      get
      {
        // Created on first use and then reused. Every insert takes its Transaction from this one
        // object.
        if (this.dataManager == null)
        {
          this.dataManager = new DataManager(this);
        }
        return this.dataManager;
      }
    }

    /// <summary>
    /// Guarda o numero de serie utilizado pelo ECF.
    /// </summary>
    internal string NumeroSerie 
    { 
      get 
      {
        // null means not read yet. SetPrinter must have been called before the first read, and
        // ToUpdate clears the cached value.
        if (this.numeroSerie == null)
          this.numeroSerie = this.printer.Informacao.NumeroSerie;

        return this.numeroSerie; 
      }
    }

    /// <summary>
    /// Guarda o número do caixa do ECF.
    /// </summary>
    internal int NumeroCaixa 
    { 
      get 
      {
        // 0 means not read yet, so a till number of 0 is asked from the printer on every call.
        if (numeroCaixa == 0)
          this.numeroCaixa = printer.Informacao.NumeroCaixa;

        return this.numeroCaixa; 
      } 
    }

    /// <summary>
    /// Guarda a data movimento do ECF.
    /// </summary>
    internal DateTime DataMovimento 
    { 
      get 
      {
        if (this.dataMovimento == DateTime.MinValue)
          this.dataMovimento = printer.Informacao.DataMovimento;

        return printer.Informacao.DataMovimento; 
      } 
    }

    public bool Assincrono 
    {
      get { return this.assincrono; }
      set { assincrono = value; }
    }

    /// <summary>
    /// Obtém a string de conexão para o banco de dados.
    /// </summary>
    public string StringConexao
    {
      get { return this.conexao.ConnectionString; }
    }

    /// <summary>
    /// Obtém ou atualiza os dados do Cupom Fiscal, Item, Produtos.
    /// </summary>
    /// <remarks>Ao setar esse atributo como false, <see cref="GerenciaRelatorio"/> também é setado como false.</remarks>
    public bool GerenciaSintegra
    {
      get { return this.gerenciaSintegra; }
      set
      {
        // Turning Sintegra off first turns Relatorio off. Relatorio=false never touches Sintegra,
        // so the two setters do not call each other in a loop.
        if (value == false)
          this.GerenciaRelatorio = false;

        this.gerenciaSintegra = value;
      }
    }

    /// <summary>
    /// Obtém ou atualiza os dados para uso do <see cref="EmitirRelatorioGerencial"/>
    /// </summary>
    public bool GerenciaRelatorio
    {
      get { return this.gerenciaRelatorio; }
      set 
      {
        // Turning Relatorio on also turns Sintegra on. Sintegra=true never touches Relatorio.
        if (value == true)
          this.GerenciaSintegra = true;

        this.gerenciaRelatorio = value; 
      }
    }

    /// <summary>
    /// Obtém a conexão atual com o banco.
    /// </summary>
    public IDbConnection Conexao
    {
      get { return this.conexao; }
    }

    /// <summary>
    /// Obtém ou atualiza os comandos de insert e busca do ECF.
    /// </summary>
    public ComandoECF ECFCommand
    {
      get { return ecfCommand; }
      set { ecfCommand = value; }
    }

    /// <summary>
    /// Obtém ou atualiza os comandos Insert e Busca de Cliente.
    /// </summary>
    public ComandoCliente ClienteCommand
    {
      get { return this.clienteCommand; }
      set { this.clienteCommand = value; }
    }

    /// <summary>
    /// Obtém de atualiza os comandos de insert e busca do produto.
    /// </summary>
    public ComandoProduto ProdutoCommand
    {
      get { return produtoCommand; }
      set { produtoCommand = value; }
    }

    /// <summary>
    /// Obtém ou atualiza os comandos de insert referente ao item
    /// de cupom fiscal.
    /// </summary>
    public ComandoItem ItemCommand
    {
      get { return this.itemCommand; }
      set { this.itemCommand = value; }
    }

    /// <summary>
    /// Obtém ou atualiza os comandos de search, insert e update referente ao Cupom
    /// Fiscal.
    /// </summary>
    public ComandoCupom CupomCommand
    {
      get { return this.cupomCommand; }
      set { this.cupomCommand = value; }
    }

    /// <summary>
    /// Obtém ou atualiza os comandos que buscam e inserem as informações diárias referentes ao dia.
    /// </summary>
    public ComandoInfoDiaria InfoDiariaCommand { get { return infoDiariaCommand; } set { infoDiariaCommand = value; } }

    /// <summary>
    /// Obtém ou atualiza o objeto <see cref="CultureInfo"/> com as definições de formatação
    /// do .NET para que os mesmos sejam utilizados na formatação das datas e números enviados
    /// para o banco de dados.
    /// </summary>
    public CultureInfo CulturaInfo 
    { 
      get
      {
        // Built once from the current culture without user overrides. The decimal separator is
        // forced to '.', so 12,5 is written as 12.5.
        if (cultura == null)
        {
          //Cria a Info cultural com base nos parametros do PC.
          cultura = new CultureInfo(CultureInfo.CurrentCulture.LCID, false);
          //Atualiza as informações necessárias.
          cultura.NumberFormat.NumberDecimalSeparator = ".";
          //Essa formatação delimita a data com '$', que é substituído por aspas ao montar o comando.
          cultura.DateTimeFormat.ShortDatePattern = "$MM/dd/yyyy$";
          // With an empty time pattern, the general DateTime format gives just the delimited date
          // followed by a space.
          cultura.DateTimeFormat.LongTimePattern = "";
        }

        return cultura; 
      }
      // A culture set here is used as given. The date delimiting in DBInfoDiaria depends on its
      // pattern using '$'.
      set { cultura = value; }
    }
    #region Métodos Internos de Impressora/GerenciadorDados

    /// <summary>
    /// Método de SetarImpressora
    /// </summary>
    internal void SetPrinter(ImpressoraFiscal printer)
    {
      // Must be called before NumeroSerie, NumeroCaixa or DataMovimento are read, since they read
      // from the printer.
      this.printer = printer;
    }

    /// <summary>
    /// Seta as variáveis que guardam informações do aplicativo como null e para
    /// indicar que alguma configuração houve e que as mesmas devem ser atualizadas.
    /// </summary>
    internal void ToUpdate()
    {
      //Inicializa as variáveis para mostrar que algum atributo foi atualizado.
      numeroSerie = null;
      // Puts back the "not read" markers (null, 0, MinValue), so the next read goes back to the
      // printer.
      numeroCaixa = 0;
      dataMovimento = DateTime.MinValue;
    }

    /// <summary>
    /// Cria um parametro.
    /// </summary>
    /// <param name="command">Objeto <see cref="IDbCommand"/> que será utilizado para criar o parametro.</param>
    /// <param name="name">O nome do parametro.</param>
    /// <param name="dataType">O tipo do parametro.</param>
    /// <param name="size">O tamanho do parametro.</param>
    /// <param name="srcColumn">A coluna que o parametro representa.</param>
    /// <returns>Um objeto <see cref="IDbDataParameter"/> criado de acordo com os parametros.</returns>
    internal IDbDataParameter CreateParameter(IDbCommand command, string name, DbType dataType, int size, string srcColumn)
    {
      IDbDataParameter param = command.CreateParameter();
      param.ParameterName = name;
      param.DbType = dataType;
      // Size is always set, so callers pass 0 when the type has no length.
      param.Size = size;
      param.SourceColumn = srcColumn;
      return param;
    }

    /// <summary>
    /// Duplica as aspas simples de um texto para que o mesmo possa ser
    /// colocado entre aspas em um comando SQL.
    /// </summary>
    /// <param name="valor">O texto a ser tratado.</param>
    /// <returns>O texto com as aspas simples duplicadas.</returns>
    internal static string EscaparTexto(string valor)
    {
      // null is returned unchanged. "copo d'agua" becomes "copo d''agua", which can be placed
      // between single quotes in SQL.
      if (valor == null)
        return valor;

      return valor.Replace("'", "''");
    }
    #endregion
  }
}
