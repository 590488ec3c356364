/*
 * Exercises the non-fiscal receipt, management reports and payment-linked reports through
 * ImpressoraFiscal against the simulator, mostly running the same calls on both command sets and
 * comparing the recorded lines. One model sends each step as it happens. The other sends nothing
 * until the receipt closes and then sends one line per receipt, which is also why a receipt left
 * open there can be picked up by a new ImpressoraFiscal. Mensagem supplies caller text for closing
 * messages and reports.
 */
using System;
using System.Text;
using Pririro.Fiscal.ECF;
using Pririro.Fiscal.ECF.Informacoes;
using Pririro.Fiscal.ECF.OperacoesNaoFiscais;
using Pririro.Texto;
using Xunit;

namespace Pririro.Fiscal.Tests
{
	/// <summary>
	/// Cupom não fiscal, relatórios gerencial e vinculado, pelo ImpressoraFiscal, nos dois convênios.
	/// </summary>
	public class NaoFiscalTests : IDisposable
	{
		private readonly Simulador simulador = new Simulador();

		public void Dispose()
		{
			simulador.Dispose();
		}

		/// <summary>A mensagem do chamador: o texto em ASCII.</summary>
		private class Mensagem : IMensagem
		{
			private readonly string texto;

			public Mensagem(string texto)
			{
				this.texto = texto;
			}

			/// <summary>
			/// Ignores the model and returns the text as ASCII bytes, so the simulator records it
			/// unchanged in the fita.
			/// </summary>
			public byte[] Preparar(ModeloImpressora modelo)
			{
				return Encoding.ASCII.GetBytes(texto);
			}
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI)]
		[InlineData(ModeloImpressora.MP20)]
		public void CupomNaoFiscal(ModeloImpressora modelo)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);
			CupomNaoFiscal cnf = impressora.CupomNaoFiscal;

			// Trace: totalizer 3 receives 100, and the Suprimento receipt gets 50 on totalizer 2;
			// the 10 % discount on item 1 is cancelled, leaving 100; item 2 gains 5 to 55; the
			// subtotal discount of 2 is cancelled and a 10 % surcharge applied.
			cnf.Abrir("123.456.789-09", "FULANO", "RUA A, 1");
			Assert.Equal(1, cnf.Receber((short)3, 100m).NumeroSequencial);
			Recebimento suprimento = cnf.Receber("Suprimento", 50m);
			Assert.Equal(2, suprimento.IndiceTotalizador);
			cnf.DescontarItem(1, TipoAcrescimoDesconto.Percentual, 10m);
			Assert.Equal(100m, cnf.CancelarDescontoItem(1).ValorTotal);
			Assert.Equal(55m, cnf.AcrescerItem(2, TipoAcrescimoDesconto.Valor, 5m).ValorTotal);
			cnf.SubTotalizar();
			cnf.DescontarSubTotal(TipoAcrescimoDesconto.Valor, 2m);
			cnf.CancelarDescontoSubTotal();
			cnf.AcrescerSubTotal(TipoAcrescimoDesconto.Percentual, 10m);
			cnf.Totalizar();
			cnf.EfetuarPagamento("Cheque", 200m, "CHEQUE 1");
			cnf.Fechar(new Mensagem("VOLTE SEMPRE"));

			Assert.True(cnf.Status.Fechado);
			Assert.Equal(2, cnf.TodosRecebimentos.Count);
			// In the model that sends at the end, the subtotal surcharge is folded into each
			// receipt line, so 100 becomes 110.00 and 55 becomes 60.50, each followed by the
			// payment name padded to 16 characters.
			if (modelo == ModeloImpressora.MP20)
				Assert.Equal(new string[] { "23 21",
					"19 0300000000011000Cheque          ", "19 0200000000006050Cheque          " }, simulador.Fita());
			else
				Assert.Equal(new string[] {
					"4D " + "123.456.789-09".PadRight(29) + "FULANO".PadRight(30) + "RUA A, 1".PadRight(80),
					"4E 0300000000010000", "23 2F", "23 32", "4E 0200000000005000",
					"75 D0011000", "76 D001", "75 A00200000500", "6B", "6C d00000000000200", "6D D", "6C A1000",
					"6E", "47 Cheque          ", "48 0200000000020000CHEQUE 1", "22 VOLTE SEMPRE" }, simulador.Fita());
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI)]
		[InlineData(ModeloImpressora.MP20)]
		public void FecharSemMensagemECancelar(ModeloImpressora modelo)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);
			CupomNaoFiscal cnf = impressora.CupomNaoFiscal;

			// Receber opens the receipt implicitly, and Fechar with no payment settles the full 10
			// in Dinheiro; Cancelar still works after closing, and the empty address is not padded
			// into the cancel line.
			cnf.Receber((short)1, 10m);
			cnf.Fechar();
			cnf.Cancelar("123", "FULANO", "");

			Assert.True(cnf.Status.Cancelado);
			if (modelo == ModeloImpressora.MP20)
				Assert.Equal(new string[] { "19 0100000000001000Dinheiro        " }, simulador.Fita());
			else
				Assert.Equal(new string[] { "4D", "4E 0100000000001000", "4F A0000", "48 0100000000001000", "22",
					"51 " + "123".PadRight(29) + "FULANO".PadRight(30) }, simulador.Fita());
		}

		[Fact]
		public void EstadoSalvoVoltaNumaNovaImpressora()
		{
			// The first printer leaves a receipt open with 30 received; a new ImpressoraFiscal on
			// the same port sees it open with the same subtotal, and closing it sends just the
			// single receipt line.
			simulador.Abrir(ModeloImpressora.MP20).CupomNaoFiscal.Receber((short)2, 30m);

			CupomNaoFiscal cnf = new ImpressoraFiscal(simulador.Porta, ModeloImpressora.MP20).CupomNaoFiscal;
			Assert.True(cnf.Status.Aberto);
			Assert.Equal(30m, cnf.TodosRecebimentos.SubTotal);
			simulador.LimparFita();
			cnf.Fechar("Dinheiro", 30m);

			Assert.Equal(new string[] { "19 0200000000003000Dinheiro        " }, simulador.Fita());
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI, 29)]
		[InlineData(ModeloImpressora.MP20, 51)]
		public void RegrasDoCupomNaoFiscal(ModeloImpressora modelo, short semTotalizador)
		{
			CupomNaoFiscal cnf = simulador.Abrir(modelo).CupomNaoFiscal;

			// Every rejected call leaves the receipt closed: cancelling with nothing open fails in
			// the printer with extended code 26, index 29 or 51 exceeds the model's table and is
			// refused before sending, and Troco has no totalizer.
			Assert.Equal(26, Assert.Throws<FiscalException>(delegate { cnf.Cancelar(); }).CodigoExtendido);
			Assert.Throws<ParametroInvalidoException>(delegate { cnf.Receber(semTotalizador, 10m); });
			FiscalException e = Assert.Throws<FiscalException>(delegate { cnf.Receber("Troco", 10m); });
			Assert.Equal(PririroException.CodigoErro.EcfSemTotalizadorNaoFiscal, e.Codigo);
			Assert.False(cnf.Status.Aberto);

			cnf.Receber((short)1, 10m);
			cnf.DescontarItem(1, TipoAcrescimoDesconto.Percentual, 5m);
			// A second discount on the same item is refused and the first one stays, so 10 less 5
			// % is 9.5.
			e = Assert.Throws<FiscalException>(delegate { cnf.DescontarItem(1, TipoAcrescimoDesconto.Valor, 1m); });
			Assert.Equal(PririroException.CodigoErro.JaExisteUmDescontoParaOSubTotal, e.Codigo);
			Assert.Equal(9.5m, cnf.TodosRecebimentos.SubTotal);
		}

		[Fact]
		public void ContadoresNaoFiscaisNaReducaoZ()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI);
			Informacao info = impressora.Informacao;
			// Trace: the card payment and its linked report count one credit/debit voucher; the
			// cancelled receipt of 30 counts one cancellation and adds 30; then come a discount of
			// 1, a surcharge of 2 and one management report, read before the reduction from
			// Informacao and after it from DadosUltimaReducao.
			impressora.Cupom.Abrir();
			impressora.Cupom.Vender("1", "ITEM", "01", 1, 10m);
			impressora.Cupom.Fechar("Cartao");
			impressora.Cupom.AbrirVinculado().Fechar();
			CupomNaoFiscal cnf = impressora.CupomNaoFiscal;
			cnf.Receber((short)3, 30m);
			cnf.Cancelar();
			cnf.Receber((short)1, 10m);
			cnf.DescontarItem(1, TipoAcrescimoDesconto.Valor, 1m);
			cnf.SubTotalizar();
			cnf.AcrescerSubTotal(TipoAcrescimoDesconto.Valor, 2m);
			cnf.Fechar();
			impressora.OperacaoNaoFiscal.AbrirGerencial().Fechar();

			Assert.Equal(1, info.NumeroComprovantesCreditoDebito);
			Assert.Equal(1, info.NumeroCuponsNaoFiscaisCancelados);
			impressora.RelatoriosFiscais.ImprimirReducaoZ();
			DadosReducaoZ z = info.DadosUltimaReducao;
			Assert.Equal(1, z.NumeroComprovantesCreditoDebito);
			Assert.Equal(1, z.NumeroOperacaoesNaoFiscaisCanceladas);
			Assert.Equal(1, z.ContadoresRelatoriosGerenciais[0]);
			Assert.Equal(1m, z.DescontosNaoFiscais);
			Assert.Equal(2m, z.AcrescimosNaoFiscais);
			Assert.Equal(30m, z.CancelamentosNaoFiscais);
			Assert.Equal(0m, z.TotalizadoresNaoSujeitosICMS[2].ValorAcumulado);
		}

		[Fact]
		public void RelatorioGerencial()
		{
			OperacaoNaoFiscal operacao = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI).OperacaoNaoFiscal;
			Mensagens mensagens = new Mensagens();
			mensagens.Adicionar(new Mensagem("A"));
			mensagens.Adicionar(new Mensagem("B"));

			operacao.TimeOutGerencial = 30;
			Relatorio relatorio = operacao.AbrirGerencial();
			// While the report is open it is exposed as operacao.Relatorio, and Fechar sets that
			// back to null.
			Assert.Same(relatorio, operacao.Relatorio);
			Assert.True(operacao.Status.GerencialAberto);
			// Each Imprimir call becomes one line; control bytes show in angle brackets in the
			// fita, and a Mensagens collection is joined into a single line.
			relatorio.Imprimir("TEXTO\n");
			relatorio.Imprimir(new byte[] { 0x1B, (byte)'E' });
			relatorio.Imprimir(new Mensagem("MSG"));
			relatorio.Imprimir(mensagens);
			relatorio.Fechar();

			Assert.False(operacao.Status.GerencialAberto);
			Assert.Null(operacao.Relatorio);
			Assert.Equal(new string[] { "14", "14 TEXTO<0A>", "14 <1B>E", "14 MSG", "14 AB", "15" }, simulador.Fita());
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI)]
		[InlineData(ModeloImpressora.MP20)]
		public void RelatorioVinculadoAoPagamentoDoCupom(ModeloImpressora modelo)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);
			int coo = impressora.Cupom.Abrir();
			impressora.Cupom.Vender("1", "ITEM", "01", 1, 10m);
			impressora.Cupom.Fechar("Cartao");
			simulador.LimparFita();

			Relatorio relatorio = impressora.Cupom.AbrirVinculado();
			Assert.Same(relatorio, impressora.OperacaoNaoFiscal.Relatorio);
			Assert.True(impressora.OperacaoNaoFiscal.Status.VinculadoAberto);
			relatorio.Imprimir("VIA CLIENTE");
			relatorio.Fechar();

			Assert.False(impressora.OperacaoNaoFiscal.Status.VinculadoAberto);
			// The opening line pads the payment name to 16 characters; only the first model
			// appends the value 10.00 as 14 digits and the receipt's COO as 6.
			string abertura = "42 Cartao          ";
			if (modelo != ModeloImpressora.MP20)
				abertura += "00000000001000" + coo.ToString("000000");
			Assert.Equal(new string[] { abertura, "43 VIA CLIENTE", "15" }, simulador.Fita());
		}

		[Fact]
		public void TextoLongoSaiEmQuadrosDe620Bytes()
		{
			Relatorio relatorio = simulador.Abrir(ModeloImpressora.MP20).OperacaoNaoFiscal.AbrirGerencial();
			simulador.LimparFita();

			// The 1500 characters come out as 260, 620 and 620: the remainder of 1500 divided by
			// 620 goes into the first frame, and the rest fill whole frames.
			relatorio.Imprimir(new string('A', 260) + new string('B', 620) + new string('C', 620));

			Assert.Equal(new string[] { "14 " + new string('A', 260), "14 " + new string('B', 620),
				"14 " + new string('C', 620) }, simulador.Fita());
		}

		[Theory]
		[InlineData(ModeloImpressora.YANCO_IFS7000, Relatorio.CorteGuilhotina.total, "43 <1B>i")]
		[InlineData(ModeloImpressora.YANCO_IFS7000KL, Relatorio.CorteGuilhotina.parcial, "43 <1B>m")]
		[InlineData(ModeloImpressora.MADEIRA, Relatorio.CorteGuilhotina.total, "43 <1B>i")]
		[InlineData(ModeloImpressora.MP20, Relatorio.CorteGuilhotina.total, null)]
		public void Guilhotina(ModeloImpressora modelo, Relatorio.CorteGuilhotina corte, string linha)
		{
			OperacaoNaoFiscal operacao = simulador.Abrir(modelo).OperacaoNaoFiscal;
			Relatorio relatorio = operacao.AbrirGerencial();
			simulador.LimparFita();

			// A null expected line marks the model without a guillotine, where the call fails with
			// the convênio error and sends nothing.
			if (linha == null)
			{
				FiscalException e = Assert.Throws<FiscalException>(delegate { relatorio.AcionarGuilhotina(corte); });
				Assert.Equal(PririroException.CodigoErro.OFuncaonodisponivelnoConvenio085, e.Codigo);
				Assert.Empty(simulador.Fita());
				return;
			}
			relatorio.AcionarGuilhotina(corte);
			Assert.Equal(new string[] { linha }, simulador.Fita());

			// FecharStatusRelatorio detaches the report, and after that the old object refuses to
			// cut with its own error code.
			operacao.FecharStatusRelatorio();
			Assert.Null(operacao.Relatorio);
			FiscalException fechado = Assert.Throws<FiscalException>(delegate { relatorio.AcionarGuilhotina(corte); });
			Assert.Equal(PririroException.CodigoErro.OrelatronogerencialnestfechadoparaacionardaguilhotinaN, fechado.Codigo);
		}
	}
}
