// GpSimulador: substituto simples do Gerenciador Padrão (GP) do TEF Discado, usado por testes e
// ensaios da biblioteca sob Mono. NÃO faz parte da biblioteca Pririro.Fiscal.
//
// Uso: mono GpSimulador.exe [DIR [PATH_SOLICITACAO PATH_RESPOSTA]]
//   DIR: diretório de trabalho do usuário da biblioteca (padrão: o diretório atual).
//   PATH_SOLICITACAO / PATH_RESPOSTA: os mesmos valores dados a TEFDiscado.PathSolicitacao e
//   TEFDiscado.PathResposta (padrão: C:\tef_dial\req e C:\tef_dial\resp).
//
// Os caminhos são montados como em TEFDiscado.cs: PATH + "\" + nome do arquivo. No Linux a barra
// invertida é um caractere comum de nome de arquivo, então com os caminhos padrão os dois programas
// usam, no mesmo diretório de trabalho, arquivos com nomes literais como "C:\tef_dial\req\intpos.001".
// Não usar MONO_IOMAP.
//
// Para cada solicitação: lê os campos, apaga a solicitação, escreve uma linha em stdout
// ("CRT 001-000=315140509 002-000=12 003-000=1500 999-999=0"), escreve o arquivo de status e, para
// ADM/CRT/CHQ/CNC, o arquivo de resposta (aprovada, com comprovante). ATV/CNF/NCN: só o status.
// Os arquivos de status e de resposta são escritos com nome temporário e renomeados.
// Pelo stdin, a linha "linha em branco" faz a próxima resposta terminar com uma linha em branco, e
// "nsu X" dá à próxima resposta o NSU X.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Pririro.Fiscal.GpSimulador
{
	internal static class Programa
	{
		// Nome da rede devolvido no campo 010 quando a solicitação não traz um (CNC traz o original).
		private const string REDE = "GPSIMULADO";

		// Campos da solicitação copiados na resposta: cupom, valor, moeda, dados do cheque e rede.
		// O cancelamento posterior precisa de 002 (> 0), 003 (> 0) e 010 na transação aprovada.
		private static readonly string[] CAMPOS_ECOADOS = { "002", "003", "004", "005", "006", "007", "008",
			"010", "033", "034", "035", "036", "037", "038", "039" };

		private static string arquivoSolicitacao;
		private static string arquivoStatus;
		private static string arquivoResposta;
		private static string arquivoTemporario;
		private static int contadorNsu = 0;
		private static volatile bool linhaEmBranco = false;
		private static volatile string proximoNsu = null;
		private static TextWriter saida;

		private static int Main(string[] args)
		{
			string diretorio = args.Length > 0 ? args[0] : ".";
			// Mesmo tratamento das propriedades PathSolicitacao/PathResposta: barras finais removidas.
			string pathSolicitacao = args.Length > 1 ? args[1].TrimEnd('\\') : @"C:\tef_dial\req";
			string pathResposta = args.Length > 2 ? args[2].TrimEnd('\\') : @"C:\tef_dial\resp";

			Directory.SetCurrentDirectory(diretorio);

			// TEFDiscado.EnviarSolicitacao e GerenciadorAtivo: solicitação na pasta de solicitação,
			// status e resposta na pasta de resposta. A biblioteca escreve antes
			// pathSolicitacao\intpos.tmp e o move para intpos.001; esse temporário não é observado.
			arquivoSolicitacao = pathSolicitacao + @"\" + "intpos.001";
			arquivoStatus = pathResposta + @"\" + "intpos.sts";
			arquivoResposta = pathResposta + @"\" + "intpos.001";
			// Nome próprio, para não colidir com o intpos.tmp da biblioteca se as pastas forem iguais.
			arquivoTemporario = pathResposta + @"\" + "gpsimulador.tmp";

			saida = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
			((StreamWriter)saida).AutoFlush = true;

			Console.Error.WriteLine("GpSimulador: em " + Directory.GetCurrentDirectory() + ", observando '" +
				arquivoSolicitacao + "'; status '" + arquivoStatus + "', resposta '" + arquivoResposta + "'");

			Thread entrada = new Thread(delegate()
			{
				string linha;
				while ((linha = Console.In.ReadLine()) != null)
					if (linha == "linha em branco")
						linhaEmBranco = true;
					else if (linha.StartsWith("nsu "))
						proximoNsu = linha.Substring(4);
			});
			entrada.IsBackground = true;
			entrada.Start();

			DateTime vistoEm = DateTime.MinValue;
			while (true)
			{
				Thread.Sleep(50);
				if (!File.Exists(arquivoSolicitacao))
				{
					vistoEm = DateTime.MinValue;
					continue;
				}
				if (vistoEm == DateTime.MinValue)
					vistoEm = DateTime.Now;

				try
				{
					List<KeyValuePair<string, string>> campos = LerSolicitacao(arquivoSolicitacao);
					// A biblioteca move o arquivo já completo; um arquivo sem o trailer 999-999 (escrito
					// por outro programa) ganha até 1 s para terminar.
					if (Valor(campos, "999-999") == null && (DateTime.Now - vistoEm).TotalSeconds < 1)
						continue;
					vistoEm = DateTime.MinValue;
					Atender(campos);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("GpSimulador: erro: " + e.Message);
				}
			}
		}

		// Lê as linhas "NNN-NNN = valor", na ordem do arquivo. O valor é o texto após o primeiro "=", aparado.
		private static List<KeyValuePair<string, string>> LerSolicitacao(string arquivo)
		{
			List<KeyValuePair<string, string>> campos = new List<KeyValuePair<string, string>>();
			foreach (string linha in File.ReadAllLines(arquivo, Encoding.UTF8))
			{
				int posicao = linha.IndexOf('=');
				if (posicao < 0)
					continue;
				campos.Add(new KeyValuePair<string, string>(linha.Substring(0, posicao).Trim(), linha.Substring(posicao + 1).Trim()));
			}
			return campos;
		}

		// Valor do campo pelo código completo ("001-000") ou null se ausente.
		private static string Valor(List<KeyValuePair<string, string>> campos, string codigo)
		{
			foreach (KeyValuePair<string, string> campo in campos)
			{
				if (campo.Key == codigo)
					return campo.Value;
			}
			return null;
		}

		private static void Atender(List<KeyValuePair<string, string>> campos)
		{
			string header = Valor(campos, "000-000") ?? "";
			string identificacao = Valor(campos, "001-000") ?? "";

			// Apaga a solicitação antes do status: depois de ATV/CNF/NCN a biblioteca já começa a
			// próxima troca e o apagamento poderia atingir a nova solicitação.
			File.Delete(arquivoSolicitacao);

			// Registro da solicitação recebida, antes do status, para já estar na saída quando a
			// biblioteca prosseguir.
			StringBuilder registro = new StringBuilder(header.Length > 0 ? header : "-");
			foreach (KeyValuePair<string, string> campo in campos)
			{
				if (campo.Key != "000-000")
					registro.Append(' ').Append(campo.Key).Append('=').Append(campo.Value);
			}
			saida.WriteLine(registro.ToString());

			// O conteúdo do status não é lido pela biblioteca, só a existência do arquivo.
			EscreverArquivo(arquivoStatus, "000-000 = " + header + "\r\n001-000 = " + identificacao + "\r\n999-999 = 0\r\n");

			if (header == "ADM" || header == "CRT" || header == "CHQ" || header == "CNC")
				EscreverArquivo(arquivoResposta, MontarResposta(header, identificacao, campos));
		}

		// Resposta aprovada. As chaves "NNN-NNN" em ordem ordinal dão a ordem numérica dos campos.
		private static string MontarResposta(string header, string identificacao, List<KeyValuePair<string, string>> campos)
		{
			SortedDictionary<string, string> resposta = new SortedDictionary<string, string>(StringComparer.Ordinal);
			foreach (KeyValuePair<string, string> campo in campos)
			{
				if (campo.Key.Length >= 3 && Array.IndexOf(CAMPOS_ECOADOS, campo.Key.Substring(0, 3)) >= 0)
					resposta[campo.Key] = campo.Value;
			}

			// NSU com largura fixa, ou o dado pelo stdin ("nsu X").
			contadorNsu++;
			string nsu = proximoNsu ?? contadorNsu.ToString("000000", CultureInfo.InvariantCulture);
			proximoNsu = null;
			DateTime agora = DateTime.Now;

			resposta["000-000"] = header;
			resposta["001-000"] = identificacao;
			resposta["009-000"] = "0";
			if (!resposta.ContainsKey("010-000"))
				resposta["010-000"] = REDE;
			resposta["012-000"] = nsu;
			resposta["022-000"] = agora.ToString("ddMMyyyy", CultureInfo.InvariantCulture);
			resposta["023-000"] = agora.ToString("HHmmss", CultureInfo.InvariantCulture);
			string nsuCancelado = Valor(campos, "012-000");
			if (header == "CNC" && nsuCancelado != null)
				resposta["025-000"] = nsuCancelado;

			string mensagem = header == "CNC" ? "CANCELAMENTO APROVADO" : header == "ADM" ? "OPERACAO CONCLUIDA" : "TRANSACAO APROVADA";
			List<string> linhas = new List<string>();
			linhas.Add("COMPROVANTE TEF SIMULADO - " + (header == "CRT" ? "CARTAO" : header == "CHQ" ? "CHEQUE" : header == "CNC" ? "CANCELAMENTO" : "ADMINISTRATIVO"));
			linhas.Add("REDE: " + resposta["010-000"]);
			linhas.Add("NSU: " + nsu);
			if (resposta.ContainsKey("025-000"))
				linhas.Add("NSU CANCELADO: " + resposta["025-000"]);
			if (resposta.ContainsKey("002-000"))
				linhas.Add("CUPOM: " + resposta["002-000"]);
			linhas.Add("DATA: " + agora.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "  HORA: " + agora.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
			if (resposta.ContainsKey("003-000"))
				linhas.Add("VALOR: R$ " + FormatarValor(resposta["003-000"]));
			linhas.Add(mensagem);

			resposta["028-000"] = linhas.Count.ToString(CultureInfo.InvariantCulture);
			for (int i = 0; i < linhas.Count; i++)
				resposta["029-" + (i + 1).ToString("000", CultureInfo.InvariantCulture)] = "\"" + linhas[i] + "\"";
			resposta["030-000"] = mensagem;
			resposta["999-999"] = "0";

			StringBuilder texto = new StringBuilder();
			foreach (KeyValuePair<string, string> campo in resposta)
				texto.Append(campo.Key).Append(" = ").Append(Texto7Bits(campo.Value)).Append("\r\n");
			if (linhaEmBranco)
			{
				texto.Append("\r\n");
				linhaEmBranco = false;
			}
			return texto.ToString();
		}

		// Valor em centavos ("1500") para "15,00"; texto não numérico fica como veio.
		private static string FormatarValor(string centavos)
		{
			long valor;
			if (!long.TryParse(centavos, NumberStyles.None, CultureInfo.InvariantCulture, out valor))
				return centavos;
			return (valor / 100).ToString(CultureInfo.InvariantCulture) + "," + (valor % 100).ToString("00", CultureInfo.InvariantCulture);
		}

		// A biblioteca lê a resposta como UTF-7: só ASCII imprimível, e "+" vira "+-" (o "+" literal do UTF-7).
		private static string Texto7Bits(string texto)
		{
			StringBuilder retorno = new StringBuilder(texto.Length);
			foreach (char c in texto)
			{
				if (c == '+')
					retorno.Append("+-");
				else if (c < ' ' || c > '~')
					retorno.Append('?');
				else
					retorno.Append(c);
			}
			return retorno.ToString();
		}

		// Escreve com nome temporário na pasta de resposta e renomeia, para a biblioteca nunca ver um
		// arquivo pela metade.
		private static void EscreverArquivo(string destino, string texto)
		{
			File.WriteAllText(arquivoTemporario, texto, Encoding.ASCII);
			if (File.Exists(destino))
				File.Delete(destino);
			File.Move(arquivoTemporario, destino);
		}
	}
}
