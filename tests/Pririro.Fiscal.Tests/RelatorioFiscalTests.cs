/*
 * Checks RelatoriosFiscais against the simulator: reading X, reduction Z and the fiscal memory
 * reading, each either printed or received as CRLF text. It also checks how DadosReducaoZ decodes
 * the raw reduction data of both formats. The printing calls leave the non-fiscal status Fechado.
 */
using System;
using Pririro.Fiscal.ECF;
using Pririro.Fiscal.ECF.CupomFiscal;
using Pririro.Fiscal.ECF.Informacoes;
using Pririro.Fiscal.ECF.OperacoesNaoFiscais;
using Pririro.Fiscal.ECF.RelatoriosFiscais;
using Xunit;

namespace Pririro.Fiscal.Tests
{
	/// <summary>
	/// Leitura X, redução Z e leitura da memória fiscal pelo ImpressoraFiscal.RelatoriosFiscais.
	/// </summary>
	public class RelatorioFiscalTests : IDisposable
	{
		private readonly Simulador simulador = new Simulador();

		public void Dispose()
		{
			simulador.Dispose();
		}

		[Fact]
		public void ImprimirLeituraXEsperaAImpressora()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.Pririro_MP20_FI);

			impressora.RelatoriosFiscais.ImprimirLeituraX();

			// Printing records a second command after the report command; with EsperaDesocupar
			// false, as in LeituraMemoriaFiscal, no such line appears.
			Assert.Equal(new string[] { "06", "13" }, simulador.Fita());
			Assert.Equal(OperacaoNaoFiscal.StatusNaoFiscal.Fechado, impressora.OperacaoNaoFiscal.status);
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI)]
		[InlineData(ModeloImpressora.MP20)]
		public void ReceberLeituraX(ModeloImpressora modelo)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);

			string leitura = impressora.RelatoriosFiscais.ReceberLeituraX();

			Assert.Equal(new string[] { "45" }, simulador.Fita());
			Assert.StartsWith("LEITURA X\r\nCOO: 000001\r\nREDUCOES Z: 0000\r\n", leitura);
			Assert.Contains("GT: 0,00\r\n", leitura);
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI, "58")]
		[InlineData(ModeloImpressora.MP20, "3E 37")]
		public void ImprimirReducaoZ(ModeloImpressora modelo, string dadosReducao)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);
			// COOInicial and COOFinal are written to the library's XML store beforehand; the
			// reduction reports them as CupomInicial 2 and CupomFinal 5 and copies COOFinal into
			// the DadosReducao section.
			impressora.WriteXmlField("Informacoes", "COOInicial", "2");
			impressora.WriteXmlField("Informacoes", "COOFinal", "5");
			// Before any reduction, the last-reduction date is DateTime.MinValue.
			Assert.Equal(DateTime.MinValue, impressora.Informacao.DadosUltimaReducao.DataMovimento);
			simulador.LimparFita();

			impressora.RelatoriosFiscais.ImprimirReducaoZ();

			Assert.Equal(new string[] { "05", "13" }, simulador.Fita());
			Assert.Equal(OperacaoNaoFiscal.StatusNaoFiscal.Fechado, impressora.OperacaoNaoFiscal.status);
			Assert.Equal("5", impressora.ReadXmlField("DadosReducao", "COOFinal"));
			DadosReducaoZ z = impressora.Informacao.DadosUltimaReducao;
			// Reading DadosUltimaReducao sends one more command, which differs by model, so that
			// command is the third line of the fita.
			Assert.Equal(dadosReducao, simulador.Fita()[2]);
			Assert.Equal(DateTime.Today, z.DataMovimento);
			Assert.Equal(2, z.NumeroCupomReducao);
			// NumeroReducoes is 1 only in the first model, because the second model's data carries
			// no count; the 308-byte case in MontarLeOsCamposDoRetorno shows the same.
			Assert.Equal(modelo == ModeloImpressora.MP20 ? 0 : 1, z.NumeroReducoes);
			Assert.Equal(2, z.CupomInicial);
			Assert.Equal(5, z.CupomFinal);
			Assert.Equal(3, z.TotalizadoresTributados.Count);
			Assert.Equal(12m, z.TotalizadoresTributados[1].Valor);
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI)]
		[InlineData(ModeloImpressora.MP20)]
		public void TotaisDasVendasNaReducaoZ(ModeloImpressora modelo)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);
			Informacao info = impressora.Informacao;
			CupomFiscal cupom = impressora.Cupom;
			cupom.Abrir();
			cupom.Vender("1", "A", "01", 2, 10m);
			cupom.Vender("2", "B", "02", 1, 5m);
			cupom.CancelarItem(2);
			cupom.Fechar();
			cupom.Abrir();
			cupom.Vender("1", "A", "01", 1, 10m);
			cupom.SubTotalizar();
			cupom.DescontarSubTotal(TipoAcrescimoDesconto.Valor, 1m);
			cupom.Fechar();

			Assert.Equal(35m, info.GrandeTotal);		// 20 + 5 (cancelado) + 10
			Assert.Equal(5m, info.Cancelamentos);
			Assert.Equal(1m, info.Descontos);
			// The first rate holds 20 + 10 less the discount of 1, which is 29; the cancelled 5
			// counts in the grand total but not here.
			Assert.Equal(29m, info.Aliquotas[0].ValorAcumulado);
			Assert.Contains("GT: 35,00\r\n", impressora.RelatoriosFiscais.ReceberLeituraX());

			impressora.RelatoriosFiscais.ImprimirReducaoZ();

			DadosReducaoZ z = info.DadosUltimaReducao;
			Assert.Equal(35m, z.GrandeTotal);
			Assert.Equal(35m, z.VendaBruta);
			Assert.Equal(29m, z.TotalizadoresTributados[0].ValorAcumulado);
			// The second model reports no issued-receipt count, so it reads 0.
			Assert.Equal(modelo == ModeloImpressora.MP20 ? 0 : 2, z.NumeroCuponsEmitidos);
			// The reduction clears the rate's accumulated value to 0, while the grand total stays
			// at 35.
			Assert.Equal(0m, info.Aliquotas[0].ValorAcumulado);
			Assert.Equal(35m, info.GrandeTotal);
		}

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI, "i", "r")]
		[InlineData(ModeloImpressora.MP20, "I", "R")]
		public void LeituraMemoriaFiscal(ModeloImpressora modelo, string imprime, string recebe)
		{
			ImpressoraFiscal impressora = simulador.Abrir(modelo);
			RelatorioFiscal relatorios = impressora.RelatoriosFiscais;
			// With EsperaDesocupar false, no waiting command follows, so the fita holds exactly
			// the four report lines.
			relatorios.EsperaDesocupar = false;
			// The lower-case letters pick the simplified reading, which only the first model
			// accepts.
			bool simplificada = imprime == "i";
			DateTime inicio = new DateTime(2024, 1, 1), fim = new DateTime(2024, 1, 31);

			relatorios.ImprimirLeituraMemoriaFiscal(inicio, fim, simplificada);
			relatorios.ImprimirLeituraMemoriaFiscal(1, 12, simplificada);
			string porData = relatorios.ReceberLeituraMemoriaFiscal(inicio, fim, simplificada);
			string porReducao = relatorios.ReceberLeituraMemoriaFiscal(1, 12, simplificada);

			// Dates go as day, month and two-digit year for start and end, reduction numbers as
			// six digits each, and the final letter chooses print or receive.
			Assert.Equal(new string[] { "08 010124310124" + imprime, "08 000001000012" + imprime,
				"08 010124310124" + recebe, "08 000001000012" + recebe }, simulador.Fita());
			Assert.StartsWith("LEITURA DA MEMORIA FISCAL\r\nINTERVALO: 010124310124\r\n", porData);
			Assert.StartsWith("LEITURA DA MEMORIA FISCAL\r\nINTERVALO: 000001000012\r\n", porReducao);
		}

		[Fact]
		public void LeituraMemoriaFiscalRecusaIntervaloInvalido()
		{
			ImpressoraFiscal impressora = simulador.Abrir(ModeloImpressora.MP20);
			RelatorioFiscal r = impressora.RelatoriosFiscais;
			DateTime jan = new DateTime(2024, 1, 1), fev = new DateTime(2024, 2, 1);

			// Each case breaks one range rule: start after end, reduction 0, reductions in
			// reverse, or an end of 10000.
			foreach (Action errado in new Action[] {
				delegate { r.ImprimirLeituraMemoriaFiscal(fev, jan, false); },
				delegate { r.ReceberLeituraMemoriaFiscal(fev, jan, false); },
				delegate { r.ImprimirLeituraMemoriaFiscal(0, 5, false); },
				delegate { r.ImprimirLeituraMemoriaFiscal(5, 4, false); },
				delegate { r.ImprimirLeituraMemoriaFiscal(1, 10000, false); },
				delegate { r.ReceberLeituraMemoriaFiscal(0, 5, false); },
				delegate { r.ReceberLeituraMemoriaFiscal(5, 4, false); } })
				Assert.Equal(PririroException.CodigoErro.Oparametrocontemvalorinvlido, Assert.Throws<ParametroInvalidoException>(errado).Codigo);
			// This model refuses the simplified reading with the convênio error, for print and
			// receive alike, and none of these cases sends anything.
			FiscalException e = Assert.Throws<FiscalException>(delegate { r.ImprimirLeituraMemoriaFiscal(jan, fev, true); });
			Assert.Equal(PririroException.CodigoErro.OFuncaonodisponivelnoConvenio085, e.Codigo);
			e = Assert.Throws<FiscalException>(delegate { r.ReceberLeituraMemoriaFiscal(1, 2, true); });
			Assert.Equal(PririroException.CodigoErro.OFuncaonodisponivelnoConvenio085, e.Codigo);
			Assert.Empty(simulador.Fita());
		}

		/// <summary>
		/// Campos comuns aos dois formatos: GT, tributado 1, isenção, desconto, cancelamento,
		/// sangria, suprimento, COO, percentual 1 e data; e o tamanho de cada um.
		/// </summary>
		private static readonly int[] TAMANHOS = { 9, 7, 7, 7, 7, 7, 7, 3, 2, 3 };
		/// <summary>
		/// Decimal digits in cents or plain counts, in the same order as TAMANHOS.
		/// </summary>
		private static readonly long[] VALORES = { 100000, 15000, 1500, 200, 100, 700, 800, 345, 1800, 150324 };

		[Theory]
		[InlineData(ModeloImpressora.Pririro_MP20_FI, 621, new int[] { 150, 159, 271, 313, 341, 551, 558, 5, 586, 618 })]
		[InlineData(ModeloImpressora.MP20, 308, new int[] { 1, 56, 168, 17, 10, 189, 196, 284, 24, 291 })]
		public void MontarLeOsCamposDoRetorno(ModeloImpressora modelo, int tamanho, int[] posicoes)
		{
			Informacao info = simulador.Abrir(modelo).Informacao;
			byte[] dados = new byte[tamanho];
			dados[0] = 1;
			for (int i = 0; i < posicoes.Length; i++)
			{
				// Each value is written as packed BCD: its decimal digits are padded to two per
				// byte and each pair is read as hex, so 15000 in 7 bytes becomes 00 00 00 00 01 50
				// 00.
				string digitos = VALORES[i].ToString().PadLeft(TAMANHOS[i] * 2, '0');
				for (int j = 0; j < TAMANHOS[i]; j++)
					dados[posicoes[i] + j] = Convert.ToByte(digitos.Substring(j * 2, 2), 16);
			}
			// dados[0] set to 1 is what ReducaoAutomatica reports as true; the 621-byte format
			// takes the reduction count from byte 4 (0x12, read as 12), and the 308-byte one needs
			// the rate count at byte 290.
			if (tamanho == 621)
				dados[4] = 0x12;	// CRZ
			else
				dados[290] = 1;	// quantidade de alíquotas

			DadosReducaoZ z = new DadosReducaoZ(info, null, dados, tamanho);

			Assert.True(z.ReducaoAutomatica);
			Assert.Equal(tamanho == 621 ? 12 : 0, z.NumeroReducoes);
			Assert.Equal(345, z.NumeroCupomReducao);
			// Amounts are the cents divided by 100, so 100000 gives 1000 and the rate 1800 gives
			// 18; VendaBruta is 150 + 15 + 2 + 1 = 168, and GrandeTotalInicial is 1000 - 168 =
			// 832.
			Assert.Equal(1000m, z.GrandeTotal);
			Assert.Equal(15m, z.IsencaoTotal);
			Assert.Equal(2m, z.DescontoTotal);
			Assert.Equal(1m, z.CancelamentoTotal);
			Assert.Equal(7m, z.Sangria);
			Assert.Equal(8m, z.Suprimento);
			Assert.Equal(1, z.TotalizadoresTributados.Count);
			Assert.Equal(18m, z.TotalizadoresTributados[0].Valor);
			Assert.Equal(150m, z.TotalizadoresTributados[0].ValorAcumulado);
			Assert.Equal(168m, z.VendaBruta);
			Assert.Equal(832m, z.GrandeTotalInicial);
			// The six date digits are read as day, month and two-digit year.
			Assert.Equal(new DateTime(2024, 3, 15), z.DataMovimento);
		}
	}
}
