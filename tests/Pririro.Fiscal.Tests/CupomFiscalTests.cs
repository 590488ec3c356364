/*
 * Tests the fiscal receipt flow of ImpressoraFiscal.Cupom against a Simulador. Each test checks
 * both the values the cupom object reports and the exact command strings the simulator records on
 * its tape. Most theories run once with FS and once with ESC, and the expected tapes branch
 * wherever the two conventions encode a command differently or reject it before sending. The
 * impressora field is shared between the helper Vendido and each test: Vendido opens a printer
 * only if none is open yet, sells two items and clears the tape, so assertions see only the
 * commands under test. xUnit builds a new instance for every test, and Dispose releases its
 * simulator.
 */
using System;
using System.Text;
using Pririro.Fiscal.ECF;
using Pririro.Fiscal.ECF.CupomFiscal;
using Pririro.Fiscal.ECF.OperacoesNaoFiscais;
using Pririro.Texto;
using Xunit;
using Erro = PririroException.CodigoErro;

namespace Pririro.Fiscal.Tests
{
	/// <summary>
	/// Cupom fiscal pelo ImpressoraFiscal.Cupom, no convênio novo (FS) e no antigo (ESC).
	/// </summary>
	public class CupomFiscalTests : IDisposable
	{
		/// <summary>
		/// Both models are constants so they can serve as InlineData arguments. Expected tapes and
		/// values then branch on modelo == FS.
		/// </summary>
		private const ModeloImpressora FS = ModeloImpressora.Pririro_MP20_FI;
		private const ModeloImpressora ESC = ModeloImpressora.MP20;
		/// <summary>
		/// Valid client document, used both as input and, padded by Cliente, inside the expected
		/// command. A copy with a letter in the check digits is the invalid case.
		/// </summary>
		private const string CPF = "123.456.789-09";

		private readonly Simulador simulador = new Simulador();
		/// <summary>
		/// Stays null until a test or Vendido opens a printer. FecharNumaChamada calls Vendido
		/// twice, and the second call reuses this printer, so the second cupom continues on the
		/// same device.
		/// </summary>
		private ImpressoraFiscal impressora;

		public void Dispose()
		{
			simulador.Dispose();
		}

		/// <summary>Mensagem promocional do chamador: o texto em ASCII.</summary>
		private class Mensagem : IMensagem
		{
			private readonly string texto;
			public Mensagem(string texto) { this.texto = texto; }
			/// <summary>
			/// Ignores the model and sends the text as ASCII bytes. The "\n" in one message
			/// therefore shows on the tape as &lt;0A&gt;.
			/// </summary>
			public byte[] Preparar(ModeloImpressora modelo) { return Encoding.ASCII.GetBytes(texto); }
		}

		/// <summary>Abre um cupom com A (2 x 10,00, alíquota 01) e B (1 x 5,00, 02): 25,00.</summary>
		private CupomFiscal Vendido(ModeloImpressora modelo)
		{
			if (impressora == null)
				impressora = simulador.Abrir(modelo);
			CupomFiscal cupom = impressora.Cupom;
			cupom.Abrir();
			cupom.Vender("1", "A", "01", 2, 10m);
			cupom.Vender("2", "B", "02", 1, 5m);
			// Clears the commands from opening and selling, so every later Fita() comparison
			// starts right after the two sales (subtotal 20 + 5 = 25).
			simulador.LimparFita();
			return cupom;
		}

		private static string Cliente(ModeloImpressora modelo)
		{
			// For ESC only the CPF field is expected, 29 characters. FS also appends the name (30)
			// and the address (80), 139 characters in all.
			return CPF.PadRight(29) + (modelo == FS ? "FULANO".PadRight(30) + "RUA A".PadRight(80) : "");
		}

		private static FiscalException Falha(Action acao)
		{
			// Returns the thrown exception so callers can check Codigo or CodigoExtendido.
			return Assert.Throws<FiscalException>(delegate { acao(); });
		}

		[Theory]
		[InlineData(FS)]
		[InlineData(ESC)]
		public void AbrirComClienteEVendedor(ModeloImpressora modelo)
		{
			impressora = simulador.Abrir(modelo);
			CupomFiscal cupom = impressora.Cupom;

			// The malformed CPF is refused before anything is sent, which is why the tape below
			// starts with the opening commands. The valid call returns 2, the number later read
			// back as Numero.
			Assert.Throws<ParametroInvalidoException>(delegate { cupom.Abrir("123.456.789-0X"); });
			Assert.Equal(2, cupom.Abrir(7, new Cliente(CPF, "FULANO", "RUA A")));

			Assert.True(cupom.Status.Aberto);
			Assert.Equal(7, cupom.CodigoVendedor);
			Assert.Equal("FULANO", cupom.Cliente.Nome);
			Assert.Equal(new string[] { "23 03", "00 " + Cliente(modelo), "1E" }, simulador.Fita());
		}

		[Fact]
		public void VenderItens()
		{
			impressora = simulador.Abrir(FS);
			CupomFiscal cupom = impressora.Cupom;
			cupom.Abrir();
			Item a = cupom.Vender("1", "ARROZ", "01", 2, 10.5m);
			// The rate is passed as "1200" and comes back as the index "02" with 12 %. The cupom
			// resolves a rate value to its table position, and the tape carries "02" as well.
			Item b = cupom.Vender("2", "FEIJAO", "1200", TipoQuantidade.Fracionaria, 1.5m, 3, 2.345m, TipoAcrescimoDesconto.Percentual, 10m);
			ItemExtendido c = new ItemExtendido();
			c.Codigo = "3";
			c.Descricao = "CAFE";
			c.Aliquota = "03";
			c.Quantidade = 2;
			c.ValorUnitario = 3m;
			c.ValorDesconto = 1m;
			c.UnidadeMedida = "KG";
			// ValorTotal is 2 x 3,00 - 1,00 = 5,00. It receives sequence number 3 because it
			// follows ARROZ and FEIJAO.
			cupom.Vender(c);
			cupom.Vender("4", "SAL", "01", 1, 1.999m);		// 3 casas: 38
			// A 30-character description is refused locally, and no fifth item line reaches the
			// tape.
			Assert.Throws<ParametroInvalidoException>(delegate { cupom.Vender("4", new string('X', 30), "01", 1, 1m); });

			Assert.Equal(21m, a.ValorTotal);
			Assert.Equal("02", b.Aliquota);
			Assert.Equal(12m, b.PercentualAliquota);
			Assert.Equal(3.17m, b.ValorTotal);		// 1,5 x 2,345 = 3,52 (arredondado, como a impressora) - 10 %
			Assert.Equal(3, c.NumeroSequencial);
			Assert.Equal(5m, c.ValorTotal);
			Assert.Equal(31.17m, cupom.SubTotal);		// 21 + 3,17 + 5 + 2,00
			// Item lines use fixed-width zero-padded fields taken from the arguments. ARROZ has
			// quantity 2 as "0002", price 10,50 as "00001050" and no discount as "0000". FEIJAO
			// has quantity 1,5 with three decimals as "0001500" and 10 % as "1000".
			Assert.Equal(new string[] {
				"23 03", "00", "1E", "1A", "57", "23 1D",
				"09 1            ARROZ                        01" + "0002" + "00001050" + "0000",
				"38 2            FEIJAO                       02" + "0001500" + "00002345" + "1000",
				"3F 03" + "000003000" + "0002000" + "0000000100" + "0000000000" + "11" + new string('0', 20)
					+ "KG3<00>CAFE<00>" + new StringBuilder().Insert(0, "<00>", 23),
				"38 4            SAL                          01" + "0001" + "00001999" + "0000" },
				simulador.Fita());
			// The subtotal kept by the cupom must match the one the printer reports.
			Assert.Equal(cupom.SubTotal, impressora.Informacao.SubTotal);
		}

		[Fact]
		public void ArredondaComoAImpressora()
		{
			impressora = simulador.Abrir(FS);
			impressora.Cupom.Abrir();
			impressora.Cupom.Vender("1", "A", "03", 1, 4.995m);
			simulador.LimparFita();

			Assert.Equal(5m, impressora.Cupom.SubTotal);
			impressora.Cupom.Fechar();
			// In FS the 4,995 price rounds to 5,00, so closing pays "500" in the payment command,
			// the third line on the tape.
			Assert.Equal("48 0100000000000500", simulador.Fita()[2]);
		}

		[Fact]
		public void TruncaComoAImpressora()
		{
			// A first ImpressoraFiscal only enables truncation. The second one, opened on the same
			// simulator, inherits the setting, and 4,995 becomes 4,99 both locally and on the
			// printer.
			simulador.Abrir(ModeloImpressora.Ecf5200).Inicia.HabilitarTruncamento();
			impressora = simulador.Abrir(ModeloImpressora.Ecf5200);
			impressora.Cupom.Abrir();
			impressora.Cupom.Vender("1", "A", "01", 1, 4.995m);

			Assert.Equal(4.99m, impressora.Cupom.SubTotal);
			Assert.Equal(4.99m, impressora.Informacao.SubTotal);
		}

		[Fact]
		public void CancelarItens()
		{
			CupomFiscal cupom = Vendido(FS);

			// The numbered call cancels A, and the call with no argument cancels the last item, B.
			// The tape shows one command for each: one by number, one without.
			Item a = cupom.CancelarItem(1);
			Item b = cupom.CancelarItem();

			Assert.Equal("A", a.Descricao);
			Assert.Equal("B", b.Descricao);
			Assert.Equal("B", cupom.UltimoItemCancelado.Descricao);
			Assert.Equal(0, cupom.ItensVendidos.Count);
			Assert.False(cupom.Status.ItensVendidos);
			Assert.Equal(0m, cupom.SubTotal);
			Assert.Equal(new string[] { "1F 0001", "0D" }, simulador.Fita());
		}

		[Fact]
		public void EstadoDoItemValidadoEVendido()
		{
			impressora = simulador.Abrir(FS);
			impressora.Cupom.Abrir();
			Item item = new Item();
			item.Codigo = "1";
			item.Descricao = "A";
			item.Aliquota = "01";
			item.Quantidade = 1;
			item.ValorUnitario = 1m;

			// Validar returns an empty list for a complete item, and Registrado turns true only
			// after the sale.
			Assert.Equal(0, item.Validar().Count);
			Assert.False(item.Status.Registrado);
			impressora.Cupom.Vender(item);
			Assert.True(item.Status.Registrado);
			Assert.False(item.Status.ParametroIncorreto);
		}

		[Fact]
		public void AcrescimoEDescontoNoItem()
		{
			CupomFiscal cupom = Vendido(FS);

			// Trace: A is 2 x 10,00 = 20,00. Minus 10 % gives 18,00, plus 1,00 gives 19,00, so the
			// subtotal is 19 + 5 = 24. Cancelling the discount leaves 20 + 1 = 21, and cancelling
			// the surcharge leaves 20, a subtotal of 25. B minus 1,00 brings the subtotal back to
			// 24.
			Assert.Equal(18m, cupom.DescontarItem(1, TipoAcrescimoDesconto.Percentual, 10m).ValorTotal);
			Assert.Equal(19m, cupom.AcrescerItem(1, TipoAcrescimoDesconto.Valor, 1m).ValorTotal);
			Assert.Equal(24m, cupom.SubTotal);
			Assert.Equal(21m, cupom.CancelarDescontoItem(1).ValorTotal);
			Assert.Equal(20m, cupom.CancelarAcrescimoItem("1").ValorTotal);
			Assert.Equal(25m, cupom.SubTotal);
			cupom.DescontarItem(2, TipoAcrescimoDesconto.Valor, 1m);
			cupom.DescontarSubTotal(TipoAcrescimoDesconto.Percentual, 10m);
			Assert.Equal(2.4m, cupom.TotalDescontado);		// 10 % de 24,00
			Assert.Equal(21.6m, cupom.SubTotal);
			Assert.Equal(new string[] { "5D D0011000", "5D A00100000100", "72 D001", "72 A001", "5D D00200000100", "68 D1000" },
				simulador.Fita());
		}

		[Fact]
		public void AcrescimoEDescontoNoItemQueOCupomNaoTem()
		{
			Vendido(FS);
			// The call returns null because this instance has no item list. The discount still
			// reaches the printer, as the SubTotal read back drops from 25 to 24.
			CupomFiscal semEstado = simulador.Abrir(FS).Cupom;		// o cupom aberto, sem o estado salvo

			Assert.Null(semEstado.DescontarItem(1, TipoAcrescimoDesconto.Valor, 1m));
			Assert.Equal(24m, semEstado.SubTotal);		// lido da impressora
			Assert.Null(semEstado.CancelarDescontoItem(1));
			Assert.Equal(25m, semEstado.SubTotal);
		}

		[Theory]
		[InlineData(FS)]
		[InlineData(ESC)]
		public void AcrescimoEDescontoNoSubTotalETotalizar(ModeloImpressora modelo)
		{
			CupomFiscal cupom = Vendido(modelo);
			// Removes B, leaving 20,00. The 10 % surcharge on that gives 22,00. In ESC,
			// subtotalizing, the subtotal discount and its cancellation add nothing to the tape:
			// only the single command sent at totalization appears.
			cupom.CancelarItem(2);

			cupom.SubTotalizar();
			cupom.DescontarSubTotal(TipoAcrescimoDesconto.Valor, 1m);
			Assert.Equal(modelo == FS ? 19m : 20m, cupom.SubTotal);	// no antigo, só na totalização
			cupom.CancelarDescontoSubTotal();
			cupom.AcrescerSubTotal(TipoAcrescimoDesconto.Percentual, 10m);
			cupom.Totalizar();

			Assert.True(cupom.Status.Totalizado);
			Assert.Equal(22m, cupom.SubTotal);
			Assert.Equal(2m, cupom.TotalAcrescido);		// 10 % de 20,00, sem o item cancelado
			Assert.Equal(modelo == FS
				? new string[] { "1F 0002", "67", "68 d00000000000100", "69 D", "68 A1000", "6A" }
				: new string[] { "1F 0002", "20 A1000" }, simulador.Fita());
		}

		[Theory]
		[InlineData(FS)]
		[InlineData(ESC)]
		public void PagarEmVariasFormasETerminar(ModeloImpressora modelo)
		{
			CupomFiscal cupom = Vendido(modelo);
			// ESC is given 0 parcels and reports 1. RegrasLocaisDoConvenioAntigo shows that ESC
			// refuses more than one.
			int parcelas = modelo == FS ? 3 : 0;
			Mensagens mensagens = new Mensagens();
			mensagens.Adicionar(new Mensagem("OBRIGADO\n"));
			mensagens.Adicionar(new Mensagem("VOLTE SEMPRE"));

			// Trace: 25 - 1 = 24 to pay. After 5 there are 19 left, after 6 there are 13, and 20
			// overpays, leaving 0. The change is 5 + 6 + 20 - 24 = 7.
			cupom.IniciarFechamento(TipoOperacao.Desconto, TipoAcrescimoDesconto.Valor, 1m);
			Assert.Equal(19m, cupom.EfetuarPagamento(2, 5m, "CHQ 1"));
			Assert.Equal(13m, cupom.EfetuarPagamento("Cartao", 6m, parcelas));
			Assert.Equal(0m, cupom.EfetuarPagamento("Dinheiro", 20m));
			Assert.Equal(7m, cupom.TerminarFechamento(mensagens));

			Assert.True(cupom.Status.Encerrado);
			Assert.Equal(31m, cupom.ValorPago);
			Assert.Equal(3, cupom.PagamentosEfetuados.Count);
			Assert.Equal("Cartao", cupom.PagamentosEfetuados[1].Descricao);
			Assert.Equal(modelo == FS ? 3 : 1, cupom.PagamentosEfetuados[1].Parcelas);
			// The card payment with parcels uses its own command in FS. ESC sends it like any
			// other payment.
			Assert.Equal(new string[] {
				"20 d00000000000100", modelo == FS ? "23 31" : "23 20", "48 0200000000000500CHQ 1",
				modelo == FS ? "5A 030000000000060003" : "48 0300000000000600",
				"48 0100000000002000", "22 OBRIGADO<0A>VOLTE SEMPRE" }, simulador.Fita());
		}

		[Theory]
		[InlineData(FS)]
		[InlineData(ESC)]
		public void FecharNumaChamada(ModeloImpressora modelo)
		{
			CupomFiscal cupom = Vendido(modelo);
			// One call pays the whole 25,00 with the first form and prints the message, so there
			// is no change. FS sends separate subtotal and totalization commands, while ESC sends
			// a single one.
			Assert.Equal(0m, cupom.Fechar(new Mensagem("OBRIGADO")));
			Assert.Equal(modelo == FS
				? new string[] { "67", "6A", "48 0100000000002500", "23 31", "22 OBRIGADO" }
				: new string[] { "20 A0000", "48 0100000000002500", "23 20", "22 OBRIGADO" }, simulador.Fita());

			cupom = Vendido(modelo);
			// 10 % off 25,00 leaves 22,50, and 50,00 paid gives 27,50 change. The discount is
			// spread over the items: B 5,00 - 0,50 = 4,50.
			Assert.Equal(27.5m, cupom.Fechar("Dinheiro", TipoOperacao.Desconto, TipoAcrescimoDesconto.Percentual, 10m, 50m, "VOLTE"));
			Assert.Equal(new string[] { "20 D1000", "48 0100000000005000", "22 VOLTE" }, simulador.Fita());
			Assert.Equal(18m, cupom.TodosItens[0].TotalRateio);		// os 10 % rateados: 20,00 - 2,00
			Assert.Equal(4.5m, cupom.TodosItens[1].TotalRateio);
		}

		[Theory]
		[InlineData(FS)]
		[InlineData(ESC)]
		public void CancelarCupom(ModeloImpressora modelo)
		{
			CupomFiscal cupom = Vendido(modelo);

			cupom.Cancelar(CPF, "FULANO", "RUA A");

			Assert.True(cupom.Status.Cancelado);
			// FS appends the client field to the cancel command. ESC sends the command alone.
			Assert.Equal(new string[] { modelo == FS ? "0E " + Cliente(modelo) : "0E" }, simulador.Fita());
		}

		[Theory]
		[InlineData(FS)]
		[InlineData(ESC)]
		public void BilheteDePassagem(ModeloImpressora modelo)
		{
			impressora = simulador.Abrir(modelo);
			BilheteExtendido bilhete = new BilheteExtendido("SAO PAULO", "SANTOS", new DateTime(2024, 1, 2, 3, 4, 5), "123", "3");
			bilhete.Linha = "101";
			bilhete.Agente = "JOAO";
			bilhete.Agencia = "CENTRAL";
			bilhete.ValorPagoFinalCupom = true;
			bilhete.Tipo = TipoBilhete.FerroviarioInterestadual;
			bilhete.UFDestino = "SP";
			bilhete.NomePassageiro = "FULANO";

			// Poltrona is still empty, so the ticket is refused locally.
			Assert.Throws<ParametroInvalidoException>(delegate { impressora.Cupom.AbrirBilhetePassagem(bilhete); });
			bilhete.Poltrona = "7";
			Assert.Equal(2, impressora.Cupom.AbrirBilhetePassagem(bilhete));

			string trecho = "SAO PAULO".PadRight(40) + "SANTOS".PadRight(40) + "101".PadRight(40);
			// Texts are padded to 40. The date 2024-01-02 03:04:05 is rendered as day, month,
			// two-digit year, hour, minute and second, and the seat "7" is zero-padded to "07".
			string fim = "CENTRAL".PadRight(40) + "020124030405" + "07" + "3  ";
			string esperado = modelo == FS
				? "000" + trecho + new string(' ', 80) + fim + "4" + "SP" + "FULANO".PadRight(30)
				: "010" + trecho + new string(' ', 40) + "JOAO".PadRight(40) + fim;
			Assert.Equal(new string[] { "23 03", "25 " + esperado, "1E" }, simulador.Fita());
			// The FS layout has an 80-space block where ESC has 40 spaces plus the agent. Only FS
			// appends the type, destination state and passenger name.
			Assert.Equal(1, impressora.Informacao.NumeroBilhetesPassagemEmitidos);
		}

		[Theory]
		[InlineData(FS)]
		[InlineData(ESC)]
		public void DescricaoExtraECupomAdicional(ModeloImpressora modelo)
		{
			CupomFiscal cupom = Vendido(modelo);
			cupom.AumentarDescricaoItem("GRAOS SELECIONADOS");
			// The extra description is sent immediately, before closing.
			Assert.Equal(new string[] { "3E 34 GRAOS SELECIONADOS" }, simulador.Fita());
			cupom.Fechar();
			simulador.LimparFita();

			if (modelo == FS)
				cupom.EmitirCupomAdicional();
			else
				Assert.Equal(Erro.ERR_FNC_INC_COMP_PDV, Falha(delegate { cupom.EmitirCupomAdicional(); }).Codigo);
			// ESC refuses the additional receipt locally, so its tape stays empty.
			Assert.Equal(modelo == FS ? new string[] { "55" } : new string[0], simulador.Fita());
		}

		[Theory]
		[InlineData(FS)]
		[InlineData(ESC)]
		public void VinculadoDoPagamentoComCartao(ModeloImpressora modelo)
		{
			CupomFiscal cupom = Vendido(modelo);
			// There is no card payment yet, so the linked report is refused before sending.
			Assert.Equal(Erro.ERR_RELATORIO_VINC_INVALIDO, Falha(delegate { cupom.AbrirVinculado(); }).Codigo);
			cupom.SubTotalizar();
			cupom.Totalizar();
			cupom.EfetuarPagamento("Cartao", 25m);
			cupom.TerminarFechamento();
			simulador.Gancho("st1 08");
			// With the simulator hooked to "st1 08", the same call is expected to fail with
			// ECF_ERRO_COMANDO. "st1 00" returns to normal replies.
			Assert.Equal(Erro.ECF_ERRO_COMANDO, Falha(delegate { cupom.AbrirVinculado(); }).Codigo);
			simulador.Gancho("st1 00");
			simulador.LimparFita();

			Relatorio relatorio = cupom.AbrirVinculado();

			Assert.Same(impressora.OperacaoNaoFiscal.Relatorio, relatorio);
			// The returned report is the printer's shared Relatorio. The payment form is padded to
			// 16, and only FS adds the amount 25,00 and a six-digit field.
			Assert.Equal(new string[] { "42 Cartao          " + (modelo == FS ? "00000000002500" + "000002" : "") }, simulador.Fita());
		}

		[Fact]
		public void EstadoSalvoERecuperado()
		{
			CupomFiscal cupom = Vendido(FS);
			cupom.CancelarItem(2);
			cupom.SubTotalizar();
			cupom.Totalizar();
			Assert.Equal(15m, cupom.EfetuarPagamento("Dinheiro", 5m));
			simulador.LimparFita();

			// A new ImpressoraFiscal on the same port rebuilds the open cupom from saved state
			// with a single query on the tape. It recovers the number, subtotal 20 (B cancelled),
			// 5 already paid, one item left and B as the last cancelled item.
			CupomFiscal recuperado = new ImpressoraFiscal(simulador.Porta, FS).Cupom;

			Assert.Equal(cupom.Status.Estado, recuperado.Status.Estado);
			Assert.Equal(2, recuperado.Numero);
			Assert.Equal(20m, recuperado.SubTotal);
			Assert.Equal(5m, recuperado.ValorPago);
			Assert.Equal(1, recuperado.ItensVendidos.Count);
			Assert.Equal("B", recuperado.UltimoItemCancelado.Descricao);
			Assert.Equal(new string[] { "23 1C" }, simulador.Fita());
			simulador.LimparFita();
			// Closing pays the remaining 15,00 with the first form.
			Assert.Equal(0m, recuperado.Fechar());
			Assert.Equal(new string[] { "48 0100000000001500", "22" }, simulador.Fita());

			// Reset clears only the local state, leaving the cupom uninitialized with no items,
			// payments or subtotal.
			recuperado.Reset();
			Assert.True(recuperado.Status.NaoInicializado);
			Assert.Equal(0, recuperado.TodosItens.Count + recuperado.PagamentosEfetuados.Count);
			Assert.Equal(0m, recuperado.SubTotal);

			// COOInicial keeps the first number of the range when cupom 3 is opened, while
			// COOFinal follows the newest one.
			Assert.Equal("2", impressora.ReadXmlField("Informacoes", "COOInicial"));
			Assert.Equal(3, impressora.Cupom.Abrir());
			Assert.Equal("2", impressora.ReadXmlField("Informacoes", "COOInicial"));
			Assert.Equal("3", impressora.ReadXmlField("Informacoes", "COOFinal"));
		}

		[Fact]
		public void RecuperadoComVendedorEDescontoNoSubTotal()
		{
			impressora = simulador.Abrir(FS);
			impressora.Cupom.Abrir(12);
			impressora.Cupom.Vender("1", "A", "01", 2, 10m);
			impressora.Cupom.DescontarSubTotal(TipoAcrescimoDesconto.Valor, 2.4m);

			// The seller code and the subtotal discount type and value also survive recovery.
			CupomFiscal recuperado = new ImpressoraFiscal(simulador.Porta, FS).Cupom;

			Assert.Equal(12, recuperado.CodigoVendedor);
			Assert.Equal(TipoAcrescimoDesconto.Valor, recuperado.TipoDescontoSubTotal);
			Assert.Equal(2.4m, recuperado.TotalDescontado);
		}

		[Fact]
		public void DiaComVendasDepoisDeReiniciar()
		{
			Vendido(FS).Fechar();
			// After the Z, the day's range begins at the next cupom, "primeiro".
			impressora.RelatoriosFiscais.ImprimirReducaoZ();
			int primeiro = impressora.Cupom.Abrir();
			impressora.Cupom.Vender("1", "A", "01", 1, 10m);
			impressora.Cupom.Fechar();

			// The restarted instance continues that range, and the next Z reports it from primeiro
			// to segundo.
			ImpressoraFiscal reiniciada = new ImpressoraFiscal(simulador.Porta, FS);
			int segundo = reiniciada.Cupom.Abrir();

			Assert.Equal(primeiro.ToString(), reiniciada.ReadXmlField("Informacoes", "COOInicial"));
			Assert.Equal(segundo.ToString(), reiniciada.ReadXmlField("Informacoes", "COOFinal"));
			reiniciada.Cupom.Vender("1", "A", "01", 1, 10m);
			reiniciada.Cupom.Fechar();
			reiniciada.RelatoriosFiscais.ImprimirReducaoZ();
			Assert.Equal(primeiro, reiniciada.Informacao.DadosUltimaReducao.CupomInicial);
			Assert.Equal(segundo, reiniciada.Informacao.DadosUltimaReducao.CupomFinal);
		}

		[Fact]
		public void RegrasLocaisDoConvenioAntigo()
		{
			impressora = simulador.Abrir(ESC);
			CupomFiscal cupom = impressora.Cupom;

			// In ESC these refusals are raised locally with CodigoExtendido, before anything is
			// sent. The final tape has only the opening commands, the one item and the
			// totalization.
			Assert.Equal(0x08, Falha(delegate { cupom.Vender("1", "A", "01", 1, 1m); }).CodigoExtendido);
			cupom.Abrir();
			Assert.Equal(0x11, Falha(delegate { cupom.SubTotalizar(); }).CodigoExtendido);
			Assert.Equal(0xAB, Falha(delegate { cupom.DescontarSubTotal(TipoAcrescimoDesconto.Valor, 1m); }).CodigoExtendido);
			Assert.Equal(0x17, Falha(delegate { cupom.EfetuarPagamento("Dinheiro", 1m); }).CodigoExtendido);
			Assert.Equal(Erro.ERR_FNC_INC_COMP_PDV, Falha(delegate { cupom.DescontarItem(1, TipoAcrescimoDesconto.Valor, 1m); }).Codigo);
			Assert.Equal(Erro.ERR_FNC_INC_COMP_PDV, Falha(delegate { cupom.IniciarFechamento(TipoAcrescimoDesconto.Valor, 1m, 1m); }).Codigo);
			cupom.Vender("1", "A", "01", 1, 1m);
			cupom.SubTotalizar();
			Assert.Equal(0xAA, Falha(delegate { cupom.SubTotalizar(); }).CodigoExtendido);
			cupom.Totalizar();
			Assert.Equal(0x40, Falha(delegate { cupom.Vender("1", "A", "01", 1, 1m); }).CodigoExtendido);
			Assert.Equal(Erro.ERR_FNC_INC_COMP_PDV, Falha(delegate { cupom.EfetuarPagamento("Cartao", 1m, 2); }).Codigo);

			Assert.Equal(new string[] { "1A", "1B", "23 1D", "23 03", "00", "1E",
				"09 1            A                            010001000001000000", "20 A0000" }, simulador.Fita());
		}

		[Fact]
		public void RecusasSemEnviar()
		{
			// Every refusal below happens before sending, which the empty tape at the end checks.
			// They cover an out-of-range item, a non-numeric item, a 150 % item discount, a 100 %
			// subtotal discount, a negative payment, an empty form, form index 21 and 100 parcels.
			CupomFiscal cupom = Vendido(FS);

			Assert.Throws<ParametroInvalidoException>(delegate { cupom.CancelarItem(1000); });
			Assert.Equal(Erro.ERR_TAMANHO_INCOMPATIVEL, Falha(delegate { cupom.CancelarItem("X"); }).Codigo);
			Assert.Throws<ParametroInvalidoException>(delegate { cupom.DescontarItem(1, TipoAcrescimoDesconto.Percentual, 150m); });
			Assert.Throws<ParametroInvalidoException>(delegate { cupom.DescontarSubTotal(TipoAcrescimoDesconto.Percentual, 100m); });
			Assert.Throws<ParametroInvalidoException>(delegate { cupom.EfetuarPagamento("Dinheiro", -10m); });
			Assert.Throws<ParametroInvalidoException>(delegate { cupom.EfetuarPagamento("", 10m); });
			Assert.Throws<ParametroInvalidoException>(delegate { cupom.EfetuarPagamento(21, 10m); });
			Assert.Throws<ParametroInvalidoException>(delegate { cupom.EfetuarPagamento("Dinheiro", 10m, 100); });
			Assert.Empty(simulador.Fita());
		}

		[Fact]
		public void LimitesDoItem()
		{
			Item item = new Item();
			item.Codigo = "1";
			item.Descricao = "A";
			item.Aliquota = "01";
			item.Quantidade = 2;
			item.ValorUnitario = 10m;
			item.TipoDesconto = TipoAcrescimoDesconto.Percentual;

			// A percentage discount must stay below 100 % (99,99 passes). A value discount may
			// reach the gross amount, 2 x 10,00 = 20,00, but not exceed it.
			item.ValorDesconto = 100m;
			Assert.Equal(ParametroInvalido.MotivoErro.DescontoIncorreto, item.Validar()[0].Motivo);
			item.ValorDesconto = 99.99m;
			Assert.Equal(0, item.Validar().Count);
			item.TipoDesconto = TipoAcrescimoDesconto.Valor;
			item.ValorDesconto = 20.01m;		// acima do bruto, 2 x 10,00
			Assert.Equal(ParametroInvalido.MotivoErro.DescontoIncorreto, item.Validar()[0].Motivo);
			item.ValorDesconto = 20m;
			Assert.Equal(0, item.Validar().Count);
		}
	}
}
