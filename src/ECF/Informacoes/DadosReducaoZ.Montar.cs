using System;
using System.Text;
using System.Globalization;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Parte da classe DadosReducaoZ que interpreta o retorno do ECF com os dados da última REDUÇÃO Z.
	/// </summary>
	public partial class DadosReducaoZ
	{
		/// <summary>
		/// Tamanho do retorno do comando 62 55 (convênio antigo).
		/// </summary>
		internal const int TAMANHO_RETORNO_CONVENIO_156 = 308;

		/// <summary>
		/// Preenche os campos a partir do retorno do comando 88 (621 bytes, Convênio 85) ou do
		/// comando 62 55 (308 bytes, convênio antigo). Retorno nulo ou de tamanho diferente deixa
		/// tudo zerado e as coleções nulas.
		/// </summary>
		/// <remarks>
		/// Deslocamento e tamanho em bytes; números em BCD (2 dígitos por byte), valores com 2
		/// casas decimais, data DDMMAA.
		/// <code>
		/// 621 bytes (comando 88)                     308 bytes (comando 62 55)
		///   0   1 RZ automática (00 = por comando)     0   1 RZ automática (00 = por comando)
		///   1   2 CRO                                  1   9 GT
		///   3   2 CRZ                                 10   7 cancelamentos
		///   5   3 COO                                 17   7 descontos
		///   8   3 GNF (operações não fiscais)         24  32 alíquotas 16 x 2 (percentual)
		///  11   3 CCF (cupons fiscais)                56 112 tributados 16 x 7
		///  14   3 GRG (relatórios gerenciais)        168   7 isenção
		///  17   3 CFD (fita detalhe)                 175   7 não incidência
		///  20   2 NFC (não fiscais cancelados)       182   7 substituição
		///  22   2 CFC (cupons cancelados)            189   7 sangria
		///  24  60 CON 30 x 2 (não sujeitos ICMS)     196   7 suprimento
		///  84  60 CER 30 x 2 (relatórios)            203  63 não sujeitos ICMS 9 x 7
		/// 144   2 CDC                                266  18 contadores não sujeitos 9 x 2
		/// 146   2 NCN                                284   3 COO
		/// 148   2 CCDC                               287   3 CNS (operações não fiscais)
		/// 150   9 GT                                 290   1 quantidade de alíquotas
		/// 159 112 tributados 16 x 7                  291   3 data do movimento
		/// 271   7 x 6: isenção, não incidência,      294   7 acréscimos
		///         substituição ICMS e ISSQN          301   7 acréscimo financeiro (não usado)
		/// 313   7 x 6: desconto ICMS, desconto ISSQN, acréscimo ICMS, acréscimo ISSQN,
		///         cancelamento ICMS, cancelamento ISSQN
		/// 355 196 não sujeitos ICMS 28 x 7
		/// 551   7 x 5: sangria, suprimento, descontos, acréscimos, cancelamentos não fiscais
		/// 586  32 alíquotas 16 x 2 (percentual)
		/// 618   3 data do movimento
		/// </code>
		/// Fora do retorno: venda bruta = tributados + isenção + não incidência + substituição +
		/// descontos + cancelamentos; GT final = GT; GT inicial = GT - venda bruta. COO inicial e
		/// final vêm do XML (seção DadosReducao).
		/// </remarks>
		private void Montar(byte[] dadosReducao, int tamanhoDados)
		{
			if (dadosReducao == null || dadosReducao.Length != tamanhoDados ||
				(tamanhoDados != TAMANHO_RETORNO_CONVENIO_85 && tamanhoDados != TAMANHO_RETORNO_CONVENIO_156))
			{
				return;
			}

			TipoReducaoZ tipo = TipoReducaoZ.Automatica;
			if (dadosReducao[0] == 0)
			{
				tipo = TipoReducaoZ.PorComando;
			}
			this.reducaoAutomatica = (tipo == TipoReducaoZ.Automatica);

			// posições que mudam de um layout para o outro
			int inicioTributados, inicioPercentuais, inicioNaoSujeitos, inicioContadoresNaoSujeitos, numeroNaoSujeitos, inicioData;
			int quantidadeAliquotas = 0;
			this.contadoresRelatoriosGerenciais = new int[30];

			if (tamanhoDados == TAMANHO_RETORNO_CONVENIO_85)
			{
				contadorReinicioOperacao = LerContador(dadosReducao, 1, 2);
				numeroReducoes = LerContador(dadosReducao, 3, 2);
				numeroCupomReducao = LerContador(dadosReducao, 5, 3);
				numeroOperacoesNaoFiscais = LerContador(dadosReducao, 8, 3);
				numeroCuponsEmitidos = LerContador(dadosReducao, 11, 3);
				numeroRelatoriosGerenciais = LerContador(dadosReducao, 14, 3);
				numeroImpressoesFitaDetalhe = LerContador(dadosReducao, 17, 3);
				numeroOperacaoesNaoFiscaisCanceladas = LerContador(dadosReducao, 20, 2);
				numeroCuponsCancelados = LerContador(dadosReducao, 22, 2);
				for (int i = 0; i < 30; i++)
				{
					contadoresRelatoriosGerenciais[i] = LerContador(dadosReducao, 84 + i * 2, 2);
				}
				numeroComprovantesCreditoDebito = LerContador(dadosReducao, 144, 2);
				numeroComprovantesCreditoDebitoNaoEmitidos = LerContador(dadosReducao, 146, 2);
				numeroComprovantesCreditoDebitoCancelados = LerContador(dadosReducao, 148, 2);

				grandeTotal = LerValor(dadosReducao, 150, 9);

				isencaoICMS = LerValor(dadosReducao, 271, 7);
				naoIncidenciaICMS = LerValor(dadosReducao, 278, 7);
				substituicaoICMS = LerValor(dadosReducao, 285, 7);
				isencaoISSQN = LerValor(dadosReducao, 292, 7);
				naoIncidenciaISSQN = LerValor(dadosReducao, 299, 7);
				substituicaoISSQN = LerValor(dadosReducao, 306, 7);
				descontoICMS = LerValor(dadosReducao, 313, 7);
				descontoISSQN = LerValor(dadosReducao, 320, 7);
				acrescimoICMS = LerValor(dadosReducao, 327, 7);
				acrescimoISSQN = LerValor(dadosReducao, 334, 7);
				cancelamentoICMS = LerValor(dadosReducao, 341, 7);
				cancelamentoISSQN = LerValor(dadosReducao, 348, 7);

				// Os totais não vêm no retorno: são a soma das partes ICMS e ISSQN.
				isencaoTotal = isencaoICMS + isencaoISSQN;
				naoIncidenciaTotal = naoIncidenciaICMS + naoIncidenciaISSQN;
				substituicaoTotal = substituicaoICMS + substituicaoISSQN;
				descontoTotal = descontoICMS + descontoISSQN;
				acrescimoTotal = acrescimoICMS + acrescimoISSQN;
				cancelamentoTotal = cancelamentoICMS + cancelamentoISSQN;

				sangria = LerValor(dadosReducao, 551, 7);
				suprimento = LerValor(dadosReducao, 558, 7);
				descontosNaoFiscais = LerValor(dadosReducao, 565, 7);
				acrescimosNaoFiscais = LerValor(dadosReducao, 572, 7);
				cancelamentosNaoFiscais = LerValor(dadosReducao, 579, 7);

				inicioTributados = 159;
				inicioPercentuais = 586;
				inicioNaoSujeitos = 355;
				inicioContadoresNaoSujeitos = 24;
				numeroNaoSujeitos = 28;
				inicioData = 618;

				// Este retorno não traz a quantidade de alíquotas: conta até a última posição
				// com percentual programado.
				for (int i = 0; i < 16; i++)
				{
					if (dadosReducao[inicioPercentuais + i * 2] != 0 || dadosReducao[inicioPercentuais + i * 2 + 1] != 0)
					{
						quantidadeAliquotas = i + 1;
					}
				}
			}
			else
			{
				// O convênio antigo só tem totais; as partes ICMS e ISSQN ficam zeradas.
				grandeTotal = LerValor(dadosReducao, 1, 9);
				cancelamentoTotal = LerValor(dadosReducao, 10, 7);
				descontoTotal = LerValor(dadosReducao, 17, 7);
				isencaoTotal = LerValor(dadosReducao, 168, 7);
				naoIncidenciaTotal = LerValor(dadosReducao, 175, 7);
				substituicaoTotal = LerValor(dadosReducao, 182, 7);
				sangria = LerValor(dadosReducao, 189, 7);
				suprimento = LerValor(dadosReducao, 196, 7);
				numeroCupomReducao = LerContador(dadosReducao, 284, 3);
				numeroOperacoesNaoFiscais = LerContador(dadosReducao, 287, 3);
				acrescimoTotal = LerValor(dadosReducao, 294, 7);

				inicioTributados = 56;
				inicioPercentuais = 24;
				inicioNaoSujeitos = 203;
				inicioContadoresNaoSujeitos = 266;
				numeroNaoSujeitos = 9;
				inicioData = 291;

				quantidadeAliquotas = Math.Min(LerContador(dadosReducao, 290, 1), 16);
			}

			// Monta a tabela no formato do comando 1A (quantidade + 16 percentuais), com os
			// valores acumulados da redução e as flags de ISS atuais do ECF.
			byte[] tabelaAliquotas = new byte[Aliquotas.TAMANHO_RESPOSTA_IMPRESSORA];
			tabelaAliquotas[0] = (byte)quantidadeAliquotas;
			Array.Copy(dadosReducao, inicioPercentuais, tabelaAliquotas, 1, 32);
			byte[] valoresTributados = new byte[16 * 7];
			Array.Copy(dadosReducao, inicioTributados, valoresTributados, 0, 16 * 7);
			this.aliquotas = new Aliquotas(tabelaAliquotas, valoresTributados, informacao.BuscarFlagAliquotasISS());

			// Descrições atuais do ECF; valores e contadores (BCD, convertidos para o binário
			// little-endian que TotalizadoresNaoSujeitosICMS espera) da redução.
			byte[] valoresNaoSujeitos = new byte[numeroNaoSujeitos * 7];
			Array.Copy(dadosReducao, inicioNaoSujeitos, valoresNaoSujeitos, 0, numeroNaoSujeitos * 7);
			byte[] contadoresNaoSujeitos = new byte[numeroNaoSujeitos * 2];
			for (int i = 0; i < numeroNaoSujeitos; i++)
			{
				int contador = LerContador(dadosReducao, inicioContadoresNaoSujeitos + i * 2, 2);
				contadoresNaoSujeitos[i * 2] = (byte)(contador % 256);
				contadoresNaoSujeitos[i * 2 + 1] = (byte)(contador / 256);
			}
			this.totalizadores = new TotalizadoresNaoSujeitosICMS(informacao.BuscarDescricaoTotalizadoresNaoSujeitosICMS(), valoresNaoSujeitos, contadoresNaoSujeitos, numeroNaoSujeitos);

			// Data zerada (ainda sem redução) ou inválida fica DateTime.MinValue.
			string data = LerBCD(dadosReducao, inicioData, 3);
			if (data.CompareTo("000000") != 0)
			{
				try
				{
					dataMovimento = new DateTime(int.Parse("20" + data.Substring(4, 2)), int.Parse(data.Substring(2, 2)), int.Parse(data.Substring(0, 2)));
				}
				catch {}
			}

			// O GT não diminui com descontos e cancelamentos, e os totalizadores guardam o valor
			// líquido: a venda bruta do dia é a soma deles mais descontos e cancelamentos.
			vendaBruta = isencaoTotal + naoIncidenciaTotal + substituicaoTotal + descontoTotal + cancelamentoTotal;
			for (int i = 0; i < 16; i++)
			{
				vendaBruta += LerValor(dadosReducao, inicioTributados + i * 7, 7);
			}
			GTFinal = grandeTotal;
			GTInicial = grandeTotal - vendaBruta;

			// A faixa de COOs do dia não está no retorno; CupomFiscal e RelatorioFiscal a gravam
			// no XML, seção DadosReducao.
			if (printer != null)
			{
				try
				{
					COOInicial = int.Parse(printer.ReadXmlField("DadosReducao", "COOInicial"));
					COOFinal = int.Parse(printer.ReadXmlField("DadosReducao", "COOFinal"));
				}
				catch {}
			}
		}

		/// <summary>
		/// Lê um valor monetário em BCD com duas casas decimais.
		/// </summary>
		private static decimal LerValor(byte[] dados, int inicio, int tamanho)
		{
			return decimal.Parse(LerBCD(dados, inicio, tamanho)) / 100;
		}

		/// <summary>
		/// Lê um contador em BCD.
		/// </summary>
		private static int LerContador(byte[] dados, int inicio, int tamanho)
		{
			return int.Parse(LerBCD(dados, inicio, tamanho));
		}

		/// <summary>
		/// Converte um trecho do retorno em dígitos.
		/// </summary>
		private static string LerBCD(byte[] dados, int inicio, int tamanho)
		{
			byte[] valor = new byte[tamanho];
			Array.Copy(dados, inicio, valor, 0, tamanho);
			return ParametroRetorno.BCDtoString(valor);
		}
	}
}
