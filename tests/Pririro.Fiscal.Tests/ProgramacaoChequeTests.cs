/*
 * Checks the programming calls of Inicia and the cheque calls of Cheque against the simulator.
 * Most tests program a value, compare the exact command line sent, and then read the value back
 * through Informacao or Status to show the simulator's tables changed. The refusal tests pass
 * out-of-range arguments and find the fita empty, so the checks run before anything is sent.
 * LinhaCheque builds the shared part of an expected cheque line.
 */
using System;
using System.IO;
using Pririro.Fiscal.ECF;
using Pririro.Fiscal.ECF.Informacoes;
using Pririro.Fiscal.ECF.Inicializacao;
using Xunit;

namespace Pririro.Fiscal.Tests
{
	/// <summary>
	/// Programação da impressora (Inicia) e cheques (Cheque), pelo ImpressoraFiscal.
	/// </summary>
	public class ProgramacaoChequeTests : IDisposable
	{
		private readonly Simulador simulador = new Simulador();

		public void Dispose()
		{
			simulador.Dispose();
		}

		[Theory]
		[InlineData(Aliquota.TipoAliquota.ICMS, "07 07000")]
		[InlineData(Aliquota.TipoAliquota.ISS, "07 07001")]
		public void ProgramarAliquota(Aliquota.TipoAliquota tipo, string linha)
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI);
			Assert.Equal(3, impressora.Informacao.Aliquotas.Count);

			// The new rate goes to the end of the table, so three rates become four and it reads
			// back at position 3 with the type given; ICMS and ISS differ only in the last digit
			// of the command.
			impressora.Inicia.ProgramarAliquota(7m, tipo);

			Assert.Contains(linha, simulador.Fita());
			Aliquotas aliquotas = impressora.Informacao.Aliquotas;
			Assert.Equal(4, aliquotas.Count);
			Assert.Equal(7m, aliquotas[3].Valor);
			Assert.Equal(tipo, aliquotas[3].Tipo);
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI, "0", "1", false)]
		[InlineData(ModeloImpressora.MP20, "", "", true)]
		public void ProgramarFormaPagamento(ModeloImpressora modelo, string semTef, string comTef, bool valeFazTef)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);
			Assert.Equal("Cartao", impressora.Informacao.FormasPagamento[2].Descricao.Trim());

			// The return value is the 1-based index, so the fourth and fifth payments sit at list
			// positions 3 and 4.
			Assert.Equal(4, impressora.Inicia.ProgramarFormaPagamento("Vale"));
			Assert.Equal(5, impressora.Inicia.ProgramarFormaPagamento("Debito", true));

			// Names are padded to 16 characters; only the first model adds the TEF digit, and the
			// other reports FazTEF true even for Vale, which was programmed without it.
			Assert.Contains("47 Vale            " + semTef, simulador.Fita());
			Assert.Contains("47 Debito          " + comTef, simulador.Fita());
			FormasPagamento formas = impressora.Informacao.FormasPagamento;
			Assert.Equal("Vale", formas[3].Descricao.Trim());
			Assert.Equal("Debito", formas[4].Descricao.Trim());
			Assert.Equal(valeFazTef, formas[3].FazTEF);
			Assert.True(formas[4].FazTEF);
		}

		[Fact]
		public void ProgramarNomes()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI);
			Assert.Equal(3, impressora.Informacao.TotalizadoresNaoSujeitosICMS.Count);
			simulador.LimparFita();
			// Index 4 lands at list position 3 and index 2 at position 1, and each name is padded
			// to a fixed width in the command.
			impressora.Inicia.ProgramarTotalizadorNaoFiscal(4, "Vale Gas");
			impressora.Inicia.ProgramarRelatorioGerencial(2, "Caixa");
			Assert.Equal(new string[] { "28 04Vale Gas           ", "53 02Caixa            " }, simulador.Fita());
			Assert.Equal("Vale Gas", impressora.Informacao.TotalizadoresNaoSujeitosICMS[3].Descricao.Trim());
			Assert.Equal("Caixa", impressora.Informacao.RelatoriosGerenciais[1].Descricao.Trim());

			// A department programmed through one model is read back through another Abrir on the
			// same simulator, so the simulator's tables outlive each ImpressoraFiscal.
			simulador.Abrir(ModeloImpressora.Ecf5200).Inicia.ProgramarDepartamento(2, "Bebidas");
			Assert.Equal(new string[] { "41 02Bebidas   " }, simulador.Fita());
			Assert.Equal("Bebidas", simulador.Abrir(ModeloImpressora.MP20).Informacao.Departamentos[1].Descricao.Trim());
		}

		[Fact]
		public void SimboloMoedaEHorarioVerao()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI);
			impressora.Inicia.ProgramarSimboloMoeda("$");
			impressora.Inicia.AjustarHorarioVerao();
			Assert.Equal(new string[] { "01  $", "12" }, simulador.Fita());
			Assert.Equal("$", impressora.Informacao.SimboloMoeda.Trim());
			// AjustarHorarioVerao sends a bare command, and the status then reports
			// daylight-saving time.
			Assert.True(impressora.Status.EmHorarioDeVerao);
		}

		[Fact]
		public void OpcoesDeImpressao()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Ecf5200);
			Inicia inicia = impressora.Inicia;
			inicia.HabilitarTruncamento();
			Assert.True(impressora.Informacao.Truncamento);
			inicia.HabilitarArredondamento();
			Assert.False(impressora.Informacao.Truncamento);
			inicia.ProgramarLinhasEntreCupons(5);
			inicia.ProgramarEspacoEntreLinhas(0);
			inicia.ProgramarImpactoAgulhas(Inicia.TipoImpacto.ImpactoForte);
			// The 23 1C lines come from the Truncamento reads in between, not from the setters;
			// line counts and impact go out as single raw bytes, and a spacing of 0 is accepted.
			Assert.Equal(new string[] { "27 <02>", "23 1C", "27 <01>", "23 1C", "3C <05>", "3D <00>", "40 <03>" }, simulador.Fita());
		}

		[Fact]
		public void OpcoesDeVerificacao()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI);
			Inicia inicia = impressora.Inicia;
			inicia.HabilitarCorteParcialAposCupomFiscal(true);
			inicia.HabilitarTratamentoOnLineOffLine(false);
			inicia.HabilitarDesabilitarCorteProximoDocumento();
			inicia.HabilitarAlinhamentoItemEsquerda(true);
			inicia.HabilitarVendaItemUmaLinha(false);
			inicia.DesabilitarCancelamentoAutomaticoCupomDuasHoras(true);
			inicia.HabilitarSensorPoucoPapel(true);
			// The expected list fixes the exact digit each setter sends, which is not a plain copy
			// of the bool argument; HabilitarDesabilitarCorteProximoDocumento takes no argument
			// and sends no digit.
			Assert.Equal(new string[] { "79 0", "3E 39 1", "3E 3A", "3E 3B 0", "3E 3C viul20041", "3E 46 1", "3E 3D 0" }, simulador.Fita());
			Assert.True(impressora.Informacao.CorteProximoDocumento);
			Assert.True(impressora.Informacao.AlinhamentoItemEsquerda);
			Assert.False(impressora.Informacao.CancelamentoAutomaticoCupom2Horas);
			inicia.DesabilitarCancelamentoAutomaticoCupomDuasHoras(false);
			Assert.True(impressora.Informacao.ReducaoZAutomaticaHabilitada);
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI, "O valor para o indice é de 1 à 28")]
		[InlineData(ModeloImpressora.MP20, "O valor para o indice é de 1 à 50")]
		public void ProgramacaoRecusaSemEnviar(ModeloImpressora modelo, string mensagem)
		{
			Inicia inicia = simulador.Abrir(modelo).Inicia;
			// Each call fails in the library's own checks: rates 0 and 150, a 17-character payment
			// name, totalizer index 0 (whose message states the model's range), a three-character
			// currency symbol and 0 lines; both models also refuse rounding with ComandoInvalido,
			// and the empty fita shows nothing reached the printer.
			Assert.Throws<ParametroInvalidoException>(delegate { inicia.ProgramarAliquota(0m, Aliquota.TipoAliquota.ICMS); });
			Assert.Throws<ParametroInvalidoException>(delegate { inicia.ProgramarAliquota(150m, Aliquota.TipoAliquota.ICMS); });
			Assert.Throws<ParametroInvalidoException>(delegate { inicia.ProgramarFormaPagamento(new string('A', 17)); });
			Assert.Equal(mensagem, Assert.Throws<ParametroInvalidoException>(delegate { inicia.ProgramarTotalizadorNaoFiscal(0, "Sangria"); }).Message);
			Assert.Throws<ParametroInvalidoException>(delegate { inicia.ProgramarSimboloMoeda("R$$"); });
			Assert.Throws<ParametroInvalidoException>(delegate { inicia.ProgramarLinhasEntreCupons(0); });
			Assert.Equal(PririroException.CodigoErro.ComandoInvalido, Assert.Throws<FiscalException>(delegate { inicia.HabilitarArredondamento(); }).Codigo);
			Assert.Empty(simulador.Fita());
		}

		/// <summary>
		/// A linha da fita de um cheque do banco 001 (posições de bancos.xml) depois do código.
		/// </summary>
		private static string LinhaCheque(string mensagem)
		{
			// The value is in cents as 14 digits, the payee is padded right to 45, the city is
			// padded left to 27, and the date is day, month and four-digit year; then come the
			// control bytes and the message, closed by <00>.
			return "00000000015050" + "Fulano de Tal".PadRight(45) + "Sao Paulo".PadLeft(27) + "15012026"
				+ "7<0C><02><06><1A>7=K" + "<01><04><06><08><0A>" + mensagem + "<00>";
		}

		[Fact]
		public void ImprimirChequeFrenteEVerso()
		{
			Cheque cheque = simulador.Abrir(ModeloImpressora.MP40Th).Cheque;
			// The second Imprimir has no arguments and reuses the bank, value, names and date of
			// the first; with ImpressaoVerso set it switches to the verso command, which carries
			// the offset 5 and the message.
			cheque.Imprimir(1, 150.50m, "Fulano de Tal", "Sao Paulo", new DateTime(2026, 1, 15), "");
			cheque.ImpressaoVerso = true;
			cheque.LinhasOffset = 5;
			cheque.Mensagem = "Obrigado";
			cheque.Imprimir();
			Assert.Equal(new string[] { "39 " + LinhaCheque(""), "5E <01><05>" + LinhaCheque("Obrigado") }, simulador.Fita());
		}

		/// <summary>
		/// bancos.xml só de leitura (aberto por outro leitor que não deixa escrever), com o banco
		/// 104 só no modelo seguinte: as posições ficam as de antes (zero), não as do MP6000.
		/// </summary>
		[Fact]
		public void ChequeDeBancoSoDeOutroModelo()
		{
			Cheque cheque = simulador.Abrir(ModeloImpressora.MP40Th).Cheque;
			string cheques = "\t\t<Cheque banco=\"{0}\">\n\t\t\t<Colunas valor=\"{1}\" extenso1=\"{1}\" extenso2=\"{1}\" favorecido=\"{1}\" cidade=\"{1}\" dia=\"{1}\" mes=\"{1}\" ano=\"{1}\"></Colunas>\n"
				+ "\t\t\t<Linhas valor=\"{1}\" extenso1=\"{1}\" extenso2=\"{1}\" favorecido=\"{1}\" cidadeData=\"{1}\"/>\n\t\t</Cheque>\n";
			string arquivo = Path.Combine(simulador.Diretorio, "bancos.xml");
			File.WriteAllText(arquivo, "<Bancos>\n\t<ModeloImpressora nome=\"MP40Th\">\n" + string.Format(cheques, "001", 5)
				+ "\t</ModeloImpressora>\n\t<ModeloImpressora nome=\"MP6000\">\n" + string.Format(cheques, "104", 9) + "\t</ModeloImpressora>\n</Bancos>\n");
			string diretorio = Environment.CurrentDirectory;
			// The current directory is switched to where bancos.xml was written and restored in
			// finally, so later tests do not run from the simulator's directory.
			Environment.CurrentDirectory = simulador.Diretorio;
			try
			{
				// The read-only share keeps the file open without write access for as long as
				// Imprimir runs, and the cheque still prints.
				using (new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read))
					cheque.Imprimir(104, 150.50m, "Fulano de Tal", "Sao Paulo", new DateTime(2026, 1, 15), "");
			}
			finally
			{
				Environment.CurrentDirectory = diretorio;
			}
			Assert.Equal(new string[] { "39 00000000015050" + "Fulano de Tal".PadRight(45) + "Sao Paulo".PadLeft(27) + "15012026"
				+ new string('#', 14).Replace("#", "<00>") }, simulador.Fita());
		}

		[Fact]
		public void UtilitariosDoCheque()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.MP40Th);
			Cheque cheque = impressora.Cheque;
			// The expected fita pins one line per call, in call order: the CMC7 read, the status
			// query, the cancel, the extra info line, and the two currency names, each whole line
			// padded to 22 characters.
			Assert.Equal("341912340010000015800000012345678901", cheque.LerCMC7());
			Assert.Equal(Cheque.StatusCheque.ImpressoraOK, cheque.Status);
			cheque.CancelarImpressao();
			cheque.ImprimirInfoAdicional(true, 3, "OK");
			cheque.ProgramarMoedaSingular("Real");
			cheque.ProgramarMoedaPlural("Reais");
			Assert.Equal(new string[] { "4C", "3E 30", "3E 31", "78 13OK", "3A Real".PadRight(22), "3B Reais".PadRight(22) }, simulador.Fita());

			// Uma falha na consulta do status não cala os eventos seguintes.
			int avisos = 0;
			impressora.PoucoPapel += delegate(object o, EventArgs e) { avisos++; };
			// The NAK fails only the status query; afterwards the injected status still raises
			// PoucoPapel once, on the next command.
			simulador.Gancho("nak");
			Assert.Throws<ComunicacaoException>(delegate { Console.WriteLine(cheque.Status); });
			simulador.Gancho("st1 40");
			cheque.CancelarImpressao();
			Assert.Equal(1, avisos);
		}

		[Fact]
		public void ChequeRecusaSemEnviar()
		{
			Assert.Throws<FiscalException>(delegate { simulador.Abrir(ModeloImpressora.MP20).Cheque.CancelarImpressao(); });
			Cheque cheque = simulador.Abrir(ModeloImpressora.MP40Th).Cheque;
			Assert.Throws<ParametroInvalidoException>(delegate { cheque.Imprimir(1, 0m, "Fulano", "Sao Paulo", DateTime.Today, ""); });
			Assert.Throws<ParametroInvalidoException>(delegate { cheque.Imprimir(1, 10m, new string('F', 46), "Sao Paulo", DateTime.Today, ""); });
			Assert.Throws<ParametroInvalidoException>(delegate { cheque.Imprimir(1, 10m, "Fulano", new string('C', 28), DateTime.Today, ""); });
			Assert.Throws<ParametroInvalidoException>(delegate { cheque.LinhasOffset = 0; });
			Assert.Throws<ParametroInvalidoException>(delegate { cheque.ImprimirInfoAdicional(true, 11, "OK"); });
			Assert.Throws<ParametroInvalidoException>(delegate { cheque.ProgramarMoedaPlural(new string('A', 20)); });
			Assert.Empty(simulador.Fita());
		}
	}
}
