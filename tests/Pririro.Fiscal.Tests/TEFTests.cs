/*
 * Tests the dial-up TEF component against a simulated standard manager process and a simulated
 * fiscal printer, checking two outputs: the request lines the manager receives and the tape the
 * printer receives. Gp starts the simulator process, collects each line it prints under a lock,
 * and can send hook lines to its input. Each TEFTests instance deletes leftover log and exchange
 * files before starting its own Gp, then disposes both simulators afterwards. A test opens the
 * printer with Abrir and drives requests, printing and confirmation. It then compares gp.Linhas()
 * with lines built by Linha and simulador.Fita() with tapes built by Comprovante. Timing between
 * the processes rests on fixed sleeps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Pririro.Fiscal.ECF;
using Pririro.Fiscal.TEF;
using Xunit;

namespace Pririro.Fiscal.Tests
{
	/// <summary>
	/// Substituto do Gerenciador Padrão rodando no diretório de trabalho dos testes, onde a
	/// biblioteca escreve os arquivos "C:\tef_dial\..."; cada solicitação recebida é uma linha.
	/// </summary>
	public class Gp : IDisposable
	{
		private readonly Process gp;
		/// <summary>
		/// Filled from the output event on another thread, so every access locks the list itself.
		/// </summary>
		private readonly List<string> linhas = new List<string>();

		public Gp()
		{
			// The working directory is quoted so a path with spaces reaches the simulator as one
			// argument.
			gp = Simulador.Iniciar("mono", Simulador.Exe("GpSimulador") + " \"" + Environment.CurrentDirectory + "\"");
			gp.OutputDataReceived += delegate(object o, DataReceivedEventArgs e)
			{
				// A null Data marks the end of the stream and is not a request line.
				if (e.Data != null)
					lock (linhas) linhas.Add(e.Data);
			};
			// The handler is attached before reading starts so no early line is lost; the 300 ms
			// sleep gives the process time to start before the first request.
			gp.BeginOutputReadLine();
			Thread.Sleep(300);
		}

		/// <summary>
		/// As solicitações recebidas: "CRT 001-000=... 002-000=12 003-000=1500 999-999=0".
		/// </summary>
		public string[] Linhas()
		{
			// Waits briefly so a line printed just before is collected, then returns a copy that
			// callers can compare outside the lock.
			Thread.Sleep(100);
			lock (linhas) return linhas.ToArray();
		}

		/// <summary>
		/// Manda uma linha ao gancho do substituto ("linha em branco").
		/// </summary>
		public void Gancho(string linha)
		{
			// The 200 ms wait lets the simulator apply the hook before the next request is sent.
			gp.StandardInput.WriteLine(linha);
			Thread.Sleep(200);
		}

		public void Dispose()
		{
			// Kill throws when the process is already gone, as after GerenciadorAtivoEInativo
			// disposes Gp itself; the catch makes a second Dispose harmless.
			try { gp.Kill(); gp.WaitForExit(); } catch (Exception) { }
		}
	}

	/// <summary>
	/// TEF discado com os substitutos do Gerenciador Padrão e da impressora.
	/// </summary>
	public class TEFTests : IDisposable
	{
		private const string ESTADO = TEFDiscado.TRANSACOES_TEF_FILE;
		private const string LOG = "TransacoesTEF.xml";
		private readonly Simulador simulador = new Simulador();
		private readonly Gp gp;
		private ImpressoraFiscal impressora;
		private TEFDiscado tef;

		public TEFTests()
		{
			// Deleting a file that does not exist does not throw, so a clean directory is fine.
			foreach (string arquivo in new string[] { LOG, @"C:\tef_dial\req\intpos.001", @"C:\tef_dial\resp\intpos.sts", @"C:\tef_dial\resp\intpos.001" })
				File.Delete(arquivo);
			gp = new Gp();
		}

		public void Dispose()
		{
			gp.Dispose();
			simulador.Dispose();
		}

		private void Abrir(ModeloImpressora modelo)
		{
			impressora = simulador.Abrir(modelo);
			tef = impressora.TEFDiscado;
			// With one copy the expected tapes need a single via unless a test changes Vias.
			tef.Vias = 1;
		}

		private static string Linha(Solicitacao s, string campos)
		{
			// Example: header "CRT", identification 5 and campos " 002-000=12" give "CRT 001-000=5
			// 002-000=12 999-999=0".
			return s.Header + " 001-000=" + s.Identificacao + campos + " 999-999=0";
		}

		/// <summary>
		/// O comprovante como a impressora o recebe: dois avanços, e em cada via as linhas 029 em
		/// partes de porImpressao, as vias separadas por cinco avanços; por fim o fechamento.
		/// </summary>
		private static List<string> Comprovante(string codigo, Transacao t, int vias, int porImpressao)
		{
			List<string> fita = new List<string>();
			fita.Add(codigo + " <0A><0A>");
			for (int v = 0; v < vias; v++)
			{
				// The five-advance separator goes only before the second and later copies.
				if (v > 0)
					fita.Add(codigo + " <0A><0A><0A><0A><0A>");
				for (int i = 0; i < t.LinhasComprovante.Count; i += porImpressao)
				{
					string parte = "";
					for (int j = i; j < i + porImpressao && j < t.LinhasComprovante.Count; j++)
						parte += t.LinhasComprovante[j];
					// Example: three receipt lines, one copy and porImpressao 2 give "43
					// <0A><0A>", "43 L1L2", "43 L3", "15".
					fita.Add(codigo + " " + parte.Replace("\r\n", "<0D><0A>"));
				}
			}
			fita.Add("15");
			return fita;
		}

		[Fact]
		public void GerenciadorAtivoEInativo()
		{
			Abrir(ModeloImpressora.Pririro_MP20_FI);
			SolicitacaoAtivo atv = tef.CriarSolicitacaoAtivo();
			Assert.True(tef.GerenciadorAtivo(atv));
			Assert.Equal(new string[] { Linha(atv, "") }, gp.Linhas());

			// Um tempo de resposta de um minuto ou mais também se esgota.
			gp.Dispose();
			// With the manager killed nobody answers; the call runs on a background thread so a
			// hang cannot keep the test host alive, and the 75 s join leaves margin over the
			// one-minute timeout.
			tef.TimeoutResposta = 59;
			bool ativo = true;
			Thread espera = new Thread(delegate() { ativo = tef.GerenciadorAtivo(); });
			espera.IsBackground = true;
			espera.Start();
			Assert.True(espera.Join(75000));
			Assert.False(ativo);
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI, "00000000001500")]
		[InlineData(ModeloImpressora.MP20, null)]
		public void PagamentoComCartaoNoCupom(ModeloImpressora modelo, string valorVinculado)
		{
			Abrir(modelo);
			int coo = impressora.Cupom.Abrir();
			impressora.Cupom.Vender("1", "ITEM", "01", 1, 15m);
			// An empty payment form is rejected before any request is built.
			Assert.Throws<ArgumentException>(delegate { tef.CriarSolicitacaoCartao("", 15m); });
			SolicitacaoCartao crt = tef.CriarSolicitacaoCartao("Cartao", 15m);
			Transacao t = tef.EnviarSolicitacao(crt);
			Assert.True(tef.TransacaoNaoConfirmada);
			Assert.Equal("Cartao", t.FormaPagamento);
			Assert.Equal(coo, t.NumeroCupom);
			Assert.Equal("COMPROVANTE TEF SIMULADO - CARTAO\r\n", t.LinhasComprovante[0]);

			impressora.Cupom.Fechar("Cartao");
			// Clearing here leaves on the tape only what Imprimir sends after the coupon is
			// closed.
			simulador.LimparFita();
			tef.Imprimir(t, false);
			SolicitacaoConfirmacao cnf = tef.CriarSolicitacaoConfirmacao();
			tef.ConfirmarTransacao(cnf);

			// The 15 sale appears as 003-000=1500, the value in cents.
			Assert.Equal(new string[] { Linha(crt, " 002-000=" + coo + " 003-000=1500"),
				Linha(cnf, " 002-000=" + coo + " 010-000=GPSIMULADO 012-000=" + t.NSU) }, gp.Linhas());
			List<string> fita = Comprovante("43", t, 1, 2);
			// Example for the first model: coo 12 gives "42 Cartao          00000000001500000012";
			// the MP20 case ends after the padded form name.
			fita.Insert(0, "42 Cartao          " + (valorVinculado == null ? "" : valorVinculado + coo.ToString("000000")));
			Assert.Equal(fita.ToArray(), simulador.Fita());
			// Confirmada, a transação continua guardada até ser cancelada ou limpa.
			Assert.False(tef.TransacaoNaoConfirmada);
			Assert.Equal(1, tef.Transacoes.Count);
		}

		[Fact]
		public void ConsultaDeChequeNaoConfirmada()
		{
			Abrir(ModeloImpressora.Pririro_MP20_FI);
			int coo = impressora.Informacao.NumeroCupom;
			// No coupon is opened, so the number comes from Informacao; 20 becomes 2000 and the
			// bank goes in 033-000.
			SolicitacaoCheque chq = tef.CriarSolicitacaoCheque("Cheque", 20m);
			chq.Banco = "001";
			Transacao t = tef.EnviarSolicitacao(chq);
			Assert.Equal("001", t.Banco);
			SolicitacaoNaoConfirmacao ncn = tef.CriarSolicitacaoNaoConfirmacao();
			string texto = tef.NaoConfirmarTransacao(ncn);

			Assert.Equal(new string[] { Linha(chq, " 002-000=" + coo + " 003-000=2000 033-000=001"),
				Linha(ncn, " 002-000=" + coo + " 010-000=GPSIMULADO 012-000=" + t.NSU) }, gp.Linhas());
			Assert.StartsWith("Cancelada a Transação:\n\nRede: GPSIMULADO\nNSU:  " + t.NSU + "\nValor: 20", texto);
			Assert.Equal(0, tef.Transacoes.Count);
			Assert.False(tef.TransacaoNaoConfirmada);
		}

		[Fact]
		public void TransacaoAdministrativa()
		{
			Abrir(ModeloImpressora.Pririro_MP20_FI);
			// A resposta ainda aberta pelo gerenciador é lida quando ele a solta.
			Thread trava = new Thread(delegate()
			{
				while (!File.Exists(@"C:\tef_dial\resp\intpos.001"))
					Thread.Sleep(1);
				using (new FileStream(@"C:\tef_dial\resp\intpos.001", FileMode.Open, FileAccess.Read, FileShare.None))
					Thread.Sleep(1500);
			});
			trava.IsBackground = true;
			trava.Start();
			SolicitacaoAdministrativa adm = tef.CriarSolicitacaoAdministrativa();
			Transacao t = tef.EnviarSolicitacao(adm);
			impressora.OperacaoNaoFiscal.AbrirGerencial();
			tef.Imprimir(t, true);
			SolicitacaoConfirmacao cnf = tef.CriarSolicitacaoConfirmacao();
			tef.ConfirmarTransacao(cnf);

			Assert.Equal(new string[] { Linha(adm, ""), Linha(cnf, " 010-000=GPSIMULADO 012-000=" + t.NSU) }, gp.Linhas());
			// O gerencial já aberto é fechado antes do comprovante.
			List<string> fita = Comprovante("14", t, 1, 2);
			// The tape starts with the gerencial opened by this test, its closing "15", and a new
			// "14" for the receipt.
			fita.InsertRange(0, new string[] { "14", "15", "14" });
			Assert.Equal(fita.ToArray(), simulador.Fita());
		}

		[Fact]
		public void CancelamentoDeTransacaoAprovada()
		{
			Abrir(ModeloImpressora.Pririro_MP20_FI);
			Transacao t = tef.EnviarSolicitacao(tef.CriarSolicitacaoCartao("Cartao", 15m));
			tef.ConfirmarTransacao(tef.CriarSolicitacaoConfirmacao());
			Assert.True(File.Exists(ESTADO));

			// Outra execução do programa: a transação aprovada volta do arquivo de estado.
			impressora = new ImpressoraFiscal(simulador.Porta, ModeloImpressora.Pririro_MP20_FI);
			tef = impressora.TEFDiscado;
			Assert.Equal(t.NSU, tef.Transacoes[0].NSU);
			SolicitacaoCancelamento cnc = tef.CriarSolicitacaoCancelamento(tef.Transacoes[0]);
			Transacao c = tef.CancelarTransacao(cnc);
			Assert.Equal(t.NSU, c.NSUTransacaoCancelada);
			Assert.Equal(2, tef.Transacoes.Count);
			simulador.LimparFita();
			tef.Imprimir(c, true);
			SolicitacaoConfirmacao cnf = tef.CriarSolicitacaoConfirmacao();
			tef.ConfirmarTransacao(cnf);

			string[] linhas = gp.Linhas();
			// Only the third and fourth lines are compared, since the first two are the sale and
			// its confirmation.
			Assert.Equal(new string[] { Linha(cnc, " 002-000=" + t.CupomVinculado + " 003-000=1500 010-000=GPSIMULADO 012-000=" + t.NSU +
				" 022-000=" + t.Data + " 023-000=" + t.Hora), Linha(cnf, " 002-000=" + t.CupomVinculado + " 010-000=GPSIMULADO 012-000=" + c.NSU) },
				new string[] { linhas[2], linhas[3] });
			Assert.Equal("14", simulador.Fita()[0]);
			// Confirmado o cancelamento, saem ele e a venda, e com eles o estado e o registro.
			Assert.Equal(0, tef.Transacoes.Count);
			Assert.False(File.Exists(ESTADO));
			Assert.False(File.Exists(LOG));

			// Com NSUs de tamanhos diferentes na mesma rede, o cancelamento confirmado tira a venda certa.
			gp.Gancho("nsu 999");
			tef.EnviarSolicitacao(tef.CriarSolicitacaoCartao("Cartao", 15m));
			tef.ConfirmarTransacao(tef.CriarSolicitacaoConfirmacao());
			gp.Gancho("nsu 1000");
			Transacao venda = tef.EnviarSolicitacao(tef.CriarSolicitacaoCartao("Cartao", 15m));
			tef.ConfirmarTransacao(tef.CriarSolicitacaoConfirmacao());
			tef.CancelarTransacao(tef.CriarSolicitacaoCancelamento(venda));
			tef.ConfirmarTransacao(tef.CriarSolicitacaoConfirmacao());
			Assert.Equal(1, tef.Transacoes.Count);
			Assert.Equal("999", tef.Transacoes[0].NSU);
		}

		[Fact]
		public void AjustesEArrumacao()
		{
			Abrir(ModeloImpressora.Pririro_MP20_FI);
			// Zero copies is rejected with ArgumentException.
			Assert.Throws<ArgumentException>(delegate { tef.Vias = 0; });
			tef.Vias = 2;
			tef.LinhasPorImpressao = 4;
			tef.TimeoutEntreComprovantes = 1;
			// Uma linha em branco no fim da resposta é ignorada, na transação e no registro.
			gp.Gancho("linha em branco");
			Transacao t = tef.EnviarSolicitacao(tef.CriarSolicitacaoAdministrativa());
			Assert.True(File.Exists(LOG));
			tef.Imprimir(t, true);
			tef.TravarTeclado(true);
			tef.TravarTeclado(false);
			tef.ClearTransacoes();

			// One "14" opens the gerencial, then two copies of the receipt in chunks of four
			// lines.
			List<string> fita = Comprovante("14", t, 2, 4);
			fita.Insert(0, "14");
			Assert.Equal(fita.ToArray(), simulador.Fita());
			Assert.Equal(0, tef.Transacoes.Count);
			Assert.False(File.Exists(ESTADO));
			Assert.False(File.Exists(LOG));
		}

		[Fact]
		public void FormatoDaSolicitacaoELeituraDaResposta()
		{
			Abrir(ModeloImpressora.Pririro_MP20_FI);
			SolicitacaoCartao crt = tef.CriarSolicitacaoCartao("Cartao", 1234.5m);
			crt.Moeda = "0";
			// 1234.5 is sent as 123450 cents and Moeda "0" as field 004-000.
			Assert.Equal("000-000 = CRT\r\n001-000 = " + crt.Identificacao + "\r\n002-000 = " + impressora.Cupom.Numero +
				"\r\n003-000 = 123450\r\n004-000 = 0\r\n999-999 = 0", string.Concat(crt.Buffer.ToArray()));
			crt.Trailer = 5;
			// Trailer sets the value of the closing 999-999 field.
			Assert.EndsWith("\r\n004-000 = 0\r\n999-999 = 5", string.Concat(crt.Buffer.ToArray()));

			// Resposta lida em UTF-7 ("+-" é "+"), campo escolhido pelos três primeiros dígitos.
			File.WriteAllText("resposta", "000-000 = CRT\r\n019-000 = 01012030\r\n019-001 = 01022030\r\n029-001 = \"A+-B\"\r\n");
			// Both 019-000 and 019-001 start with 019, so each adds a due date, giving two.
			Transacao t = new Transacao(tef.Encoding, "", "resposta", "");
			File.Delete("resposta");
			Assert.Equal(2, t.DataVencimentoParcela.Count);
			Assert.Equal("A+B\r\n", t.LinhasComprovante[0]);
			// The file has no field for these two values, so the asserted ones come from Transacao
			// itself.
			Assert.Equal("0", t.QuantidadeLinhas);
			Assert.Equal("AGUARDE IMPRESSÃO", t.TextoOperador);
		}
	}
}
