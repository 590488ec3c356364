/*
 * Integration tests in which ImpressoraFiscal, driven by the Simulador, passes receipts and
 * Z-reduction data to a GerenciadorDados backed by a MySqlConnection. The tests then read the rows
 * back over separate connections. The constructor deletes the CommandManagers.bin queue file and
 * empties the tables, so each test starts with no pending writes and no rows. Abrir keeps the
 * gerenciador in a field that Dispose closes, and tests that switch gerenciadores dispose the old
 * one first. Rows come back as '|'-joined invariant-culture strings, so expected values use '.'
 * decimals and empty text for null.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Threading;
using MySqlConnector;
using Pririro.Fiscal.ECF;
using Pririro.Fiscal.GerenciamentoDados;
using Xunit;

namespace Pririro.Fiscal.Tests
{
	/// <summary>
	/// GerenciadorDados no MariaDB que o .ci/run deixa rodando (PRIRIRO_CONEXAO): cupons e dados
	/// da redução Z gravados pelo ImpressoraFiscal e lidos de volta das tabelas.
	/// </summary>
	public class GerenciadorDadosTests : IDisposable
	{
		/// <summary>
		/// Taken from PRIRIRO_CONEXAO when it is set, otherwise the local default.
		/// </summary>
		public static readonly string Conexao = Environment.GetEnvironmentVariable("PRIRIRO_CONEXAO")
			?? "Server=127.0.0.1;Database=pririro;User ID=pririro;Password=pririro";
		/// <summary>
		/// cupom.data and info_diaria.data are compared with this text date rather than with a date
		/// value.
		/// </summary>
		private static readonly string Hoje = DateTime.Today.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
		private readonly Simulador simulador = new Simulador();
		private GerenciadorDados gerenciador;

		public GerenciadorDadosTests()
		{
			File.Delete("CommandManagers.bin");
			// Rows that others point to by the join keys below (cupom, produto, cliente, ecf) are
			// deleted after the rows that refer to them.
			Linhas("DELETE FROM item; DELETE FROM cupom; DELETE FROM produto; DELETE FROM cliente; DELETE FROM info_diaria; DELETE FROM ecf");
		}

		public void Dispose()
		{
			if (gerenciador != null)
				gerenciador.Dispose();
			simulador.Dispose();
		}

		private ImpressoraFiscal Abrir(ModeloImpressora modelo, string conexao)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);
			// Each call gets a new gerenciador and connection and overwrites the field. Dispose
			// therefore closes only the last one.
			gerenciador = new GerenciadorDados(new MySqlConnection(conexao));
			impressora.GerenciamentoDados = gerenciador;
			return impressora;
		}

		/// <summary>Abre um cupom e vende ARROZ 2 x 3,50 (alíquota 01, 18%) e FEIJAO 1 x 7,25 (02, 12%).</summary>
		private static int Vender(ImpressoraFiscal impressora)
		{
			// Returns the cupom number. The subtotal is 2 x 3,50 + 7,25 = 14,25.
			int coo = impressora.Cupom.Abrir();
			impressora.Cupom.Vender("789", "ARROZ", "01", 2, 3.50m);
			impressora.Cupom.Vender("123", "FEIJAO", "02", 1, 7.25m);
			return coo;
		}

		/// <summary>As linhas de uma consulta, cada uma com os campos separados por '|'.</summary>
		private static string[] Linhas(string sql)
		{
			ArrayList linhas = new ArrayList();
			using (MySqlConnection c = new MySqlConnection(Conexao))
			{
				c.Open();
				using (MySqlDataReader r = new MySqlCommand(sql, c).ExecuteReader())
				{
					while (r.Read())
					{
						string[] campos = new string[r.FieldCount];
						for (int i = 0; i < campos.Length; i++)
							campos[i] = Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
						linhas.Add(string.Join("|", campos));
					}
				}
			}
			return (string[])linhas.ToArray(typeof(string));
		}

		/// <summary>Um comando do chamador com os parâmetros @p0..@pN-1, que a biblioteca preenche por índice.</summary>
		private static IDbCommand Comando(IDbConnection conexao, string sql, int parametros)
		{
			IDbCommand cmd = conexao.CreateCommand();
			cmd.CommandText = sql;
			for (int i = 0; i < parametros; i++)
				cmd.Parameters.Add(new MySqlParameter("@p" + i, null));
			return cmd;
		}

		/// <summary>
		/// The column order here fixes the field order of every expected cupom string below.
		/// </summary>
		private const string Cupons = "SELECT numero, acrescimo, desconto, data, subtotal, status, cod_cliente, cod_vendedor FROM cupom ORDER BY numero";
		private const string Itens = "SELECT c.numero, p.descricao, p.unidade_medida, p.cod_barras, i.numero_sequencial, i.quantidade, i.valor_unitario, i.valor_aliquota, i.tipo_aliquota, i.status, i.total_rateio"
			+ " FROM item i JOIN cupom c ON c.cod_cupom = i.cod_cupom JOIN produto p ON p.cod_produto = i.cod_produto ORDER BY c.numero, i.numero_sequencial";

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI, "23 28", "ECF0001")]
		[InlineData(ModeloImpressora.MP20, "23 00", "4008")]
		public void CupomFechadoGravaEcfCupomItensEProdutos(ModeloImpressora modelo, string leituraSerie, string serie)
		{
			ImpressoraFiscal impressora = Abrir(modelo, Conexao);
			int coo = Vender(impressora);

			Assert.Equal(0m, impressora.Cupom.Fechar());

			string[] fita = simulador.Fita();
			Assert.Contains("22", fita);
			// The ECF row is written only after closing: the serial read follows the closing
			// command on the tape. The serial column is fixed width, hence TRIM.
			Assert.True(Array.IndexOf(fita, leituraSerie) > Array.IndexOf(fita, "22"));
			Assert.Equal(new string[] { serie + "|1" }, Linhas("SELECT TRIM(numero_serie), numero_caixa FROM ecf"));
			Assert.Equal(new string[] { coo + "|0.00|0.00|" + Hoje + "|14.25|CO||" }, Linhas(Cupons));
			// Without GerenciaRelatorio, total_rateio stays empty. Products default to unit UN,
			// and the rates 18 and 12 come from aliquotas 01 and 02.
			Assert.Equal(new string[] {
				coo + "|ARROZ|UN|789|1|2.000|3.500|18.00|ICMS|CO|",
				coo + "|FEIJAO|UN|123|2|1.000|7.250|12.00|ICMS|CO|" }, Linhas(Itens));
		}

		[Fact]
		public void GerenciaRelatorioGravaClienteVendedorERateio()
		{
			ImpressoraFiscal impressora = Abrir(ModeloImpressora.Pririro_MP20_FI, Conexao);
			gerenciador.GerenciaRelatorio = true;
			int coo = impressora.Cupom.Abrir(7, new Cliente("", "MARIA"));
			impressora.Cupom.Vender("789", "ARROZ", "01", 2, 3.50m);
			impressora.Cupom.Vender("123", "FEIJAO", "02", 1, 7.25m);

			// 14,25 - 1,00 = 13,25, and 20,00 paid gives 6,75 change. The discount is shared in
			// proportion: 7,00 - 7/14,25 = 6,51 and 7,25 - 7,25/14,25 = 6,74. An empty CPF stores
			// an empty cpf_cgc and a null address.
			Assert.Equal(6.75m, impressora.Cupom.Fechar("Dinheiro", TipoAcrescimoDesconto.Valor, 0m, 1.00m, 20m, ""));

			Assert.Equal(new string[] { "|MARIA|" }, Linhas("SELECT cpf_cgc, nome, endereco FROM cliente"));
			Assert.Equal(new string[] { coo + "|0.00|1.00|" + Hoje + "|13.25|CO|" + Linhas("SELECT cod_cliente FROM cliente")[0] + "|7" }, Linhas(Cupons));
			Assert.Equal(new string[] { "6.51", "6.74" }, Linhas("SELECT total_rateio FROM item ORDER BY numero_sequencial"));
		}

		[Fact]
		public void CupomCanceladoFicaCA()
		{
			ImpressoraFiscal impressora = Abrir(ModeloImpressora.Pririro_MP20_FI, Conexao);
			int fechado = Vender(impressora);
			impressora.Cupom.Fechar();
			// Cancelling after closing marks the closed cupom CA. The second cancel, on an open
			// cupom, sends the cancel command, and all four items stay in the table.
			impressora.Cupom.Cancelar();
			int aberto = Vender(impressora);
			simulador.LimparFita();
			impressora.Cupom.Cancelar();

			Assert.Contains("0E", simulador.Fita());
			Assert.Equal(new string[] {
				fechado + "|0.00|0.00|" + Hoje + "|14.25|CA||",
				aberto + "|0.00|0.00|" + Hoje + "|14.25|CA||" }, Linhas(Cupons));
			Assert.Equal(4, Linhas(Itens).Length);
		}

		[Fact]
		public void ReducaoZGravaInfoDiariaUmaVezPorDia()
		{
			ImpressoraFiscal impressora = Abrir(ModeloImpressora.Pririro_MP20_FI, Conexao);
			Vender(impressora);
			impressora.Cupom.Fechar();

			impressora.RelatoriosFiscais.ImprimirReducaoZ();
			impressora.RelatoriosFiscais.ImprimirReducaoZ();

			// Both Z calls reach the printer, but only one info_diaria row is written for the day.
			Assert.Equal(2, Array.FindAll(simulador.Fita(), delegate(string l) { return l == "05"; }).Length);
			Assert.Equal(new string[] { "ECF0001|1|1|14.25|14.25|" + Hoje },
				Linhas("SELECT TRIM(e.numero_serie), cont_reducao_z, cont_reinicio_operacao, venda_bruta, grande_total, data FROM info_diaria i JOIN ecf e ON e.cod_ecf = i.cod_ecf"));
		}

		[Fact]
		public void AssincronoGravaNaThreadDoGerenciador()
		{
			ImpressoraFiscal impressora = Abrir(ModeloImpressora.Pririro_MP20_FI, Conexao);
			gerenciador.Assincrono = true;
			int coo = Vender(impressora);

			impressora.Cupom.Fechar();

			string[] cupons = new string[0];
			// With Assincrono the rows appear later, so the test polls for up to 100 x 100 ms.
			for (int i = 0; i < 100 && cupons.Length == 0; i++, Thread.Sleep(100))
				cupons = Linhas(Cupons);
			Assert.Equal(new string[] { coo + "|0.00|0.00|" + Hoje + "|14.25|CO||" }, cupons);
			Assert.Equal(2, Linhas(Itens).Length);

			// Um segundo gerenciador grava na sua própria thread.
			gerenciador.Dispose();
			gerenciador = new GerenciadorDados(new MySqlConnection(Conexao));
			gerenciador.Assincrono = true;
			impressora.GerenciamentoDados = gerenciador;
			Vender(impressora);
			impressora.Cupom.Fechar();
			for (int i = 0; i < 100 && cupons.Length == 1; i++, Thread.Sleep(100))
				cupons = Linhas(Cupons);
			Assert.Equal(2, cupons.Length);

			// A redução Z grava na thread de quem a chama enquanto a do gerenciador ainda grava um
			// cupom (a tabela travada por outra conexão a segura): cada comando roda uma vez só, e
			// depois da Z a gravação volta para a thread do gerenciador.
			MySqlConnection trava = new MySqlConnection(Conexao);
			// The lock belongs to this connection's session, so the helper thread both unlocks
			// through it and closes it.
			trava.Open();
			new MySqlCommand("LOCK TABLES cupom WRITE", trava).ExecuteNonQuery();
			Vender(impressora);
			impressora.Cupom.Fechar();
			// Gives the gerenciador's thread time to reach the locked table before the Z starts.
			Thread.Sleep(300);
			new Thread(delegate() { Thread.Sleep(4000); new MySqlCommand("UNLOCK TABLES", trava).ExecuteNonQuery(); trava.Close(); }).Start();
			impressora.RelatoriosFiscais.ImprimirReducaoZ();
			Vender(impressora);
			impressora.Cupom.Fechar();
			for (int i = 0; i < 100 && cupons.Length < 4; i++, Thread.Sleep(100))
				cupons = Linhas(Cupons);
			Assert.Equal(4, cupons.Length);
			Assert.Equal(8, Linhas(Itens).Length);
			// Four cupons and eight items show that no write was lost or repeated, and there is
			// still a single info_diaria row.
			Assert.Single(Linhas("SELECT * FROM info_diaria"));
		}

		[Fact]
		public void ComandosDoChamadorNoLugarDoSqlPadrao()
		{
			ImpressoraFiscal impressora = Abrir(ModeloImpressora.Pririro_MP20_FI, Conexao);
			IDbConnection c = gerenciador.Conexao;
			gerenciador.GerenciaRelatorio = true;
			// Caller commands replace the default SQL, each with as many positional parameters as
			// the gerenciador fills.
			gerenciador.ECFCommand = new ComandoECF(Comando(c, "INSERT INTO ecf (numero_serie, numero_caixa) VALUES (@p0, @p1)", 2),
				Comando(c, "SELECT cod_ecf FROM ecf WHERE numero_serie = @p0", 1));
			gerenciador.ClienteCommand = new ComandoCliente(Comando(c, "INSERT INTO cliente (cpf_cgc, nome, endereco) VALUES (@p0, @p1, @p2)", 3),
				Comando(c, "SELECT cod_cliente FROM cliente WHERE cpf_cgc = @p0", 1));
			gerenciador.ProdutoCommand = new ComandoProduto(Comando(c, "INSERT INTO produto (descricao, unidade_medida, cod_barras) VALUES (@p0, @p1, @p2)", 3),
				Comando(c, "SELECT cod_produto FROM produto WHERE descricao = @p0", 1));
			gerenciador.CupomCommand = new ComandoCupom(
				Comando(c, "INSERT INTO cupom (cod_ecf, numero, acrescimo, desconto, data, subtotal, status, cod_cliente, cod_vendedor) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)", 9),
				Comando(c, "SELECT cod_cupom FROM cupom JOIN ecf ON ecf.cod_ecf = cupom.cod_ecf WHERE numero_serie = @p0 AND numero = @p1 AND data = @p2", 3),
				Comando(c, "UPDATE cupom SET status = 'CA' WHERE numero = @p0 AND data = @p1 AND cod_ecf = (SELECT cod_ecf FROM ecf WHERE numero_serie = @p2)", 3));
			gerenciador.ItemCommand = new ComandoItem(Comando(c, "INSERT INTO item (cod_cupom, cod_produto, numero_sequencial, quantidade, valor_unitario, acrescimo, desconto, valor_aliquota, tipo_aliquota, status, total_rateio) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)", 11));
			gerenciador.InfoDiariaCommand = new ComandoInfoDiaria(
				Comando(c, "INSERT INTO info_diaria (cod_ecf, cont_reducao_z, cont_reinicio_operacao, venda_bruta, grande_total, data) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", 6),
				Comando(c, "SELECT COUNT(*) FROM info_diaria JOIN ecf ON ecf.cod_ecf = info_diaria.cod_ecf WHERE numero_serie = @p0 AND data = DATE_FORMAT(@p1, '%m/%d/%Y')", 2));

			int coo = impressora.Cupom.Abrir(7, new Cliente("123.456.789-09", "MARIA", "RUA A"));
			impressora.Cupom.Vender("789", "ARROZ", "01", 2, 3.50m);
			impressora.Cupom.Fechar();
			impressora.Cupom.Cancelar();
			impressora.RelatoriosFiscais.ImprimirReducaoZ();
			impressora.RelatoriosFiscais.ImprimirReducaoZ();

			// The cupom insert receives the date as text with a trailing space, while the
			// info_diaria query receives a DateTime.
			Assert.Equal(Hoje + " ", ((IDataParameter)gerenciador.CupomCommand.InsertCommand.Parameters[4]).Value);
			Assert.Equal(DateTime.Today, ((IDataParameter)gerenciador.InfoDiariaCommand.SelectCommand.Parameters[1]).Value);
			Assert.Equal(new string[] { "ECF0001|1" }, Linhas("SELECT TRIM(numero_serie), numero_caixa FROM ecf"));
			// The CPF is stored as digits only.
			Assert.Equal(new string[] { "12345678909|MARIA|RUA A" }, Linhas("SELECT cpf_cgc, nome, endereco FROM cliente"));
			// The cancel goes through the caller's UPDATE, leaving the row CA. With
			// GerenciaRelatorio on, the item gets total_rateio 7,00.
			Assert.Equal(new string[] { coo + "|0.00|0.00|" + Hoje + "|7.00|CA|" + Linhas("SELECT cod_cliente FROM cliente")[0] + "|7" }, Linhas(Cupons));
			Assert.Equal(new string[] { coo + "|ARROZ|UN|789|1|2.000|3.500|18.00|ICMS|CO|7.00" }, Linhas(Itens));
			Assert.Equal(new string[] { "1|" + Hoje }, Linhas("SELECT cont_reducao_z, data FROM info_diaria"));
		}

		[Fact]
		public void ErroDoBancoVemComoExcecaoEFilaGravadaVaiNoProximoCupom()
		{
			MySqlConnectionStringBuilder errada = new MySqlConnectionStringBuilder(Conexao);
			errada.Password = "errada";
			ImpressoraFiscal impressora = Abrir(ModeloImpressora.Pririro_MP20_FI, errada.ConnectionString);
			int primeiro = Vender(impressora);

			// The cupom is still closed on the printer, and the closing command is on the tape.
			// The failed write raises FALHA_INSERIR_DADOS, and the pending commands are saved to
			// CommandManagers.bin.
			GerenciadorDadosException e = Assert.Throws<GerenciadorDadosException>(delegate { impressora.Cupom.Fechar(); });
			Assert.Equal(PririroException.CodigoErro.FALHA_INSERIR_DADOS, e.Codigo);
			Assert.Contains("22", simulador.Fita());
			Assert.True(File.Exists("CommandManagers.bin"));
			Assert.Empty(Linhas(Cupons));

			impressora.GerenciamentoDados = gerenciador = new GerenciadorDados(new MySqlConnection(Conexao));
			int segundo = Vender(impressora);
			// A gerenciador with the right password writes the queued cupom along with the new
			// one. Products and the ECF are not duplicated.
			impressora.Cupom.Fechar();

			Assert.Equal(new string[] { primeiro + "|CO", segundo + "|CO" }, Linhas("SELECT numero, status FROM cupom ORDER BY numero"));
			Assert.Equal(4, Linhas(Itens).Length);
			Assert.Equal(new string[] { "ARROZ", "FEIJAO" }, Linhas("SELECT descricao FROM produto ORDER BY descricao"));
			Assert.Single(Linhas("SELECT * FROM ecf"));
		}

		[Theory]
		[InlineData("pt-BR", "MM/dd/yyyy")]
		[InlineData("de-DE", "MM.dd.yyyy")]
		public void DataEValoresNoTextoDaCultura(string cultura, string formatoData)
		{
			CultureInfo antes = Thread.CurrentThread.CurrentCulture;
			try
			{
				ImpressoraFiscal impressora = Abrir(ModeloImpressora.Pririro_MP20_FI, Conexao);
				// Only the sale runs under the test culture, and finally restores the previous
				// one.
				Thread.CurrentThread.CurrentCulture = new CultureInfo(cultura);
				Vender(impressora);
				impressora.Cupom.Fechar();
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = antes;
			}

			// The date text follows the format MM/dd/yyyy, where '/' takes the current culture's
			// date separator: pt-BR keeps '/', de-DE gives '.'. Numeric columns are unaffected by
			// the culture.
			Assert.Equal(new string[] { DateTime.Today.ToString(formatoData, CultureInfo.InvariantCulture) + "|14.25" }, Linhas("SELECT data, subtotal FROM cupom"));
			Assert.Equal(new string[] { "2.000|3.500", "1.000|7.250" }, Linhas("SELECT quantidade, valor_unitario FROM item ORDER BY numero_sequencial"));
		}
	}
}
