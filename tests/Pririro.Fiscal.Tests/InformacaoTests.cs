/*
 * Checks what ImpressoraFiscal reads back from a simulated printer: status flags, the low-paper
 * event, how injected status bytes become exceptions, identification data, counters and lookup
 * tables, for both command sets. Each test opens a printer through the Simulador held in a field.
 * Gancho injects a printer condition ahead of the next command. Fita returns the recorded command
 * lines, which are compared with the expected strings.
 */
using System;
using System.Threading;
using Pririro.Fiscal.ECF;
using Pririro.Fiscal.ECF.Informacoes;
using Xunit;

namespace Pririro.Fiscal.Tests
{
	/// <summary>
	/// Status e informações lidas da impressora pelo ImpressoraFiscal, nos dois convênios.
	/// </summary>
	public class InformacaoTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets its own simulator, and
		/// Dispose releases it when the test ends.
		/// </summary>
		private readonly Simulador simulador = new Simulador();

		public void Dispose()
		{
			simulador.Dispose();
		}

		[Fact]
		public void StatusEEventoPoucoPapel()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI);
			int avisos = 0;
			impressora.PoucoPapel += delegate(object o, EventArgs e) { avisos++; };
			Assert.Throws<FiscalException>(delegate { impressora.Informacao.BuscarIndiceFormaPagamento(""); });
			Assert.False(impressora.Status.PoucoPapel);

			// The injected status sets the flag at once, but the PoucoPapel event fires only when
			// a later command runs, so the count stays 0 until AbrirGerencial and then becomes 1.
			simulador.Gancho("st1 40");
			Assert.True(impressora.Status.PoucoPapel);
			Assert.Equal(0, avisos);
			impressora.OperacaoNaoFiscal.AbrirGerencial();
			Assert.Equal(1, avisos);
		}

		[Fact]
		public void ErrosDeStatus()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI);

			// Injected values 80 and 88 both raise FimPapelException, while 08 alone gives a plain
			// FiscalException with ECF_ERRO_COMANDO.
			simulador.Gancho("st1 80");
			Assert.Throws<FimPapelException>(delegate { Console.WriteLine(impressora.Informacao.NumeroCaixa); });
			simulador.Gancho("st1 88");
			Assert.Throws<FimPapelException>(delegate { Console.WriteLine(impressora.Informacao.NumeroCaixa); });
			simulador.Gancho("st1 08");
			FiscalException e = Assert.Throws<FiscalException>(delegate { Console.WriteLine(impressora.Informacao.NumeroCaixa); });
			Assert.Equal(PririroException.CodigoErro.ECF_ERRO_COMANDO, e.Codigo);
			// st1 and st2 are written back to 00 so that only the byte injected for st3 decides
			// this case, and that byte comes back as CodigoExtendido 74.
			simulador.Gancho("st1 00");
			simulador.Gancho("st2 01");
			simulador.Gancho("st3 74");
			e = Assert.Throws<FiscalException>(delegate { Console.WriteLine(impressora.Informacao.NumeroCaixa); });
			Assert.Equal(PririroException.CodigoErro.ECF_TOTALIZADOR_NAO_CADASTRADO, e.Codigo);
			Assert.Equal(74, e.CodigoExtendido);
			simulador.Gancho("st2 00");
			// A NAK fails only the next read with ComunicacaoException; the read right after it
			// succeeds and returns 1, so one bad answer does not leave the connection unusable.
			simulador.Gancho("nak");
			Assert.Throws<ComunicacaoException>(delegate { Console.WriteLine(impressora.Informacao.NumeroCaixa); });
			Assert.Equal(1, impressora.Informacao.NumeroCaixa);
		}

		[Fact]
		public void PortaUSB()
		{
			// The variable maps the port name usb to the simulator's port, so the second
			// ImpressoraFiscal, built with usb, talks to the same simulator.
			Environment.SetEnvironmentVariable("PRIRIRO_PORTA_USB", simulador.Porta);
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI);
			impressora = new ImpressoraFiscal("usb", ModeloImpressora.Pririro_MP20_FI);

			Assert.Equal(1, impressora.Informacao.NumeroLoja);
			Assert.Contains("23 0F", simulador.Fita());

			// A impressora para sem mandar o ETX: a leitura desiste no tempo pedido.
			simulador.Gancho("semetx");
			Exception erro = null;
			// The read runs on its own thread and keeps its exception in erro, because an
			// exception thrown there would not reach xUnit; Join with 10000 ms fails the test if
			// the read never gives up, and IsBackground stops a stuck thread from holding the
			// process open.
			Thread leitura = new Thread(delegate() { try { impressora.RelatoriosFiscais.ReceberLeituraX(1); } catch (Exception e) { erro = e; } });
			leitura.IsBackground = true;
			leitura.Start();
			Assert.True(leitura.Join(10000));
			Assert.IsType<ComunicacaoException>(erro);
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI, "1C")]
		[InlineData(ModeloImpressora.MP20, "1B")]
		public void Identificacao(ModeloImpressora modelo, string convenio)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);
			Informacao info = impressora.Informacao;

			// Both models report the same ModeloImpressora value, and only the command recorded in
			// the fita tells the two command sets apart.
			Assert.NotEqual("", info.NumeroSerie.Trim());
			Assert.Equal(ModeloImpressora.MP20, info.ModeloImpressora);
			Assert.NotEqual("", info.CNPJ.Trim());
			Assert.NotEqual("", info.InscricaoEstadual.Trim());
			Assert.Equal(1, info.NumeroCaixa);
			Assert.Equal(1, info.NumeroLoja);
			Assert.True(Math.Abs((info.DataHoraAtual - DateTime.Now).TotalMinutes) < 2);
			Assert.Equal(DateTime.Today, info.DataMovimento);
			Assert.Equal(6, info.VersaoFirmware.Length);
			Assert.Contains(convenio == "1C" ? "23 28" : "23 00", simulador.Fita());
		}
	
		[Fact]
		public void ContadoresETotais()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI);
			Informacao info = impressora.Informacao;

			// Each of the six property reads records one command line, and the final assertion
			// fixes their exact order.
			int coo = info.NumeroCupom;
			Assert.True(coo > 0);
			Assert.Equal(0m, info.GrandeTotal);
			Assert.Equal(0m, info.Cancelamentos);
			Assert.Equal(0m, info.Descontos);
			Assert.Equal(0, info.NumeroReducoes);
			Assert.Equal(0m, info.SubTotal);
			Assert.Equal(new string[] { "1E", "23 03", "23 04", "23 05", "23 09", "1D" }, simulador.Fita());
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI, 28)]
		[InlineData(ModeloImpressora.MP20, 50)]
		public void Tabelas(ModeloImpressora modelo, int totalizadores)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);
			Informacao info = impressora.Informacao;

			Assert.Equal(3, info.Aliquotas.Count);
			Assert.Equal(18m, info.Aliquotas[0].Valor);
			Assert.Equal("Dinheiro", info.FormasPagamento[0].Descricao.Trim());
			// The payment index comes back as a two-digit string and the totalizer index as a
			// number; lower-case suprimento still finds its entry, and Troco, which has none,
			// yields 0 instead of an error.
			Assert.Equal("03", info.BuscarIndiceFormaPagamento("Cartao", true));
			Assert.Equal(2, info.BuscarIndiceTotalizadorNaoSujeitoICMS("suprimento"));
			Assert.Equal(0, info.BuscarIndiceTotalizadorNaoSujeitoICMS("Troco"));
			Assert.Equal("Sangria", info.TotalizadoresNaoSujeitosICMS[0].Descricao.Trim());
			// The table bound depends on the model, 28 entries for one command set and 50 for the
			// other; only the second reads departments, and only the first reads management
			// reports.
			Assert.True(info.TotalizadoresNaoSujeitosICMS.Count <= totalizadores);
			if (modelo == ModeloImpressora.MP20)
				Assert.Equal("Geral", info.Departamentos[0].Descricao.Trim());
			else
				Assert.Equal("Relatorio Geral", info.RelatoriosGerenciais[0].Descricao.Trim());
			Assert.Throws<FiscalException>(delegate { info.BuscarIndiceFormaPagamento(""); });
		}
	}
}
