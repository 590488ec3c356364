// Program.cs: substituto (stand-in) do DISPOSITIVO impressora fiscal (ECF), usado pelos testes e
// pelo exemplo; não faz parte da biblioteca Pririro.Fiscal.
//
// Uso: mono EcfSimulador.exe DISPOSITIVO [--modelo "TEXTO"] [--marca "TEXTO"]
//   DISPOSITIVO  a ponta do par de pseudo-terminais do socat que é da impressora, por exemplo
//                socat pty,raw,echo=0,link=DIR/ecf pty,raw,echo=0,link=DIR/ecf-impressora
//                (a biblioteca abre DIR/ecf; este programa abre DIR/ecf-impressora).
//   --modelo     resposta de 15 caracteres ao 23 00 (padrão "4008", um MP20).
//   --marca      caracteres 15..34 da resposta ao 23 3C (padrão "MP-2000 TH FI").
//
// stdout ("fita impressa"): uma linha por quadro recebido: o código em hexa maiúsculo (dois bytes
// nas famílias 23 e 3E, como "23 11"), e, havendo parâmetros, um espaço e os parâmetros como
// texto, com os bytes fora de 20..7E escritos como <XX>. Um quadro respondido com NAK imprime "NAK".
// stdin (gancho de teste): "st1 XX", "st2 XX" (hexa), "st3 N" (decimal) fixam os bytes de status
// das respostas seguintes; "nak" faz o próximo quadro receber NAK; "semetx" tira o ETX da próxima
// resposta até ETX. Diagnósticos vão para stderr.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Pririro.EcfSimulador
{
	internal class Programa
	{
		const byte STX = 0x02;
		const byte ACK = 0x06;
		const byte NAK = 0x15;

		static Ecf ecf;
		static Stream entrada;		// leitura do dispositivo
		static Stream saida;		// escrita no dispositivo
		static TextWriter fita;		// stdout

		static int Main(string[] args)
		{
			string dispositivo = null;
			string modelo = "4008";
			string marca = "MP-2000 TH FI";
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--modelo" && i + 1 < args.Length)
					modelo = args[++i];
				else if (args[i] == "--marca" && i + 1 < args.Length)
					marca = args[++i];
				else if (dispositivo == null && !args[i].StartsWith("--"))
					dispositivo = args[i];
				else
				{
					Console.Error.WriteLine("EcfSimulador: argumento desconhecido: " + args[i]);
					return 2;
				}
			}
			if (dispositivo == null)
			{
				Console.Error.WriteLine("uso: EcfSimulador.exe DISPOSITIVO [--modelo \"TEXTO\"] [--marca \"TEXTO\"]");
				return 2;
			}

			ecf = new Ecf(modelo.PadRight(15).Substring(0, 15), marca.PadRight(20).Substring(0, 20));
			StreamWriter escritor = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
			escritor.NewLine = "\n";
			escritor.AutoFlush = true;
			fita = escritor;

			try
			{
				// O socat já deixa o pseudo-terminal em modo raw; SerialPort do Mono não abre pty.
				entrada = new FileStream(dispositivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
				saida = new FileStream(dispositivo, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("EcfSimulador: não abriu " + dispositivo + ": " + e.Message);
				return 1;
			}

			Thread gancho = new Thread(new ThreadStart(LerGancho));
			gancho.IsBackground = true;
			gancho.Start();

			Console.Error.WriteLine("EcfSimulador: pronto em " + dispositivo);
			try
			{
				while (true)
				{
					byte[] corpo = LerQuadro();
					if (corpo == null)
						break;
					Atender(corpo);
				}
			}
			catch (IOException e)
			{
				Console.Error.WriteLine("EcfSimulador: fim da porta: " + e.Message);
			}
			Console.Error.WriteLine("EcfSimulador: encerrado");
			return 0;
		}

		/// <summary>
		/// Lê um quadro: pula até STX, lê LEN (2 bytes, little-endian) e os LEN bytes seguintes
		/// (convênio + código + parâmetros + CHK). Null no fim da porta.
		/// </summary>
		static byte[] LerQuadro()
		{
			int b;
			while ((b = LerByte()) != STX)
			{
				if (b < 0)
					return null;
				Console.Error.WriteLine("EcfSimulador: byte ignorado fora de quadro: " + b.ToString("X2"));
			}
			int baixo = LerByte();
			int alto = LerByte();
			if (baixo < 0 || alto < 0)
				return null;
			byte[] corpo = new byte[baixo | (alto << 8)];
			for (int i = 0; i < corpo.Length; i++)
			{
				b = LerByte();
				if (b < 0)
					return null;
				corpo[i] = (byte)b;
			}
			return corpo;
		}

		static int LerByte()
		{
			return entrada.ReadByte();
		}

		/// <summary>Confere o CHK, imprime a linha da fita e responde.</summary>
		static void Atender(byte[] corpo)
		{
			// Pelo menos convênio + código + CHK.
			bool valido = corpo.Length >= 4;
			if (valido)
			{
				int soma = 0;
				for (int i = 0; i < corpo.Length - 2; i++)
					soma += corpo[i];
				int chk = corpo[corpo.Length - 2] | (corpo[corpo.Length - 1] << 8);
				valido = (soma & 0xFFFF) == chk;
			}
			if (!valido || ecf.ConsumirNak())
			{
				fita.WriteLine("NAK");
				Escrever(new byte[] { NAK });
				return;
			}

			byte[] comando = new byte[corpo.Length - 3];
			Array.Copy(corpo, 1, comando, 0, comando.Length);
			bool novo = corpo[0] == 0x1C;
			if (corpo[0] != 0x1B && corpo[0] != 0x1C)
				Console.Error.WriteLine("EcfSimulador: byte de convênio " + corpo[0].ToString("X2") + " tratado como antigo");

			// A linha sai antes da resposta: quando a biblioteca recebe a resposta, a fita já a tem.
			byte[] resposta = ecf.Responder(novo, comando);
			fita.WriteLine(Linha(comando));
			Escrever(resposta);
		}

		/// <summary>"CC" ou "23 SS" / "3E SS", e os parâmetros como texto (&lt;XX&gt; fora de 20..7E).</summary>
		static string Linha(byte[] comando)
		{
			StringBuilder linha = new StringBuilder(comando[0].ToString("X2"));
			int inicio = 1;
			if ((comando[0] == 0x23 || comando[0] == 0x3E) && comando.Length > 1)
			{
				linha.Append(' ').Append(comando[1].ToString("X2"));
				inicio = 2;
			}
			if (comando.Length > inicio)
			{
				linha.Append(' ');
				for (int i = inicio; i < comando.Length; i++)
				{
					if (comando[i] >= 0x20 && comando[i] <= 0x7E)
						linha.Append((char)comando[i]);
					else
						linha.Append('<').Append(comando[i].ToString("X2")).Append('>');
				}
			}
			return linha.ToString();
		}

		static void Escrever(byte[] dados)
		{
			saida.Write(dados, 0, dados.Length);
			saida.Flush();
		}

		/// <summary>Linhas do stdin para o gancho de teste; o fim do stdin é ignorado.</summary>
		static void LerGancho()
		{
			try
			{
				string linha;
				while ((linha = Console.In.ReadLine()) != null)
					ecf.AjustarTeste(linha);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("EcfSimulador: stdin: " + e.Message);
			}
		}
	}
}
