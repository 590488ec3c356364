using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Pririro.Fiscal.ECF;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pririro.Fiscal.Tests
{
	/// <summary>
	/// Inicia o par de pseudo-terminais (socat) e o substituto da impressora na outra ponta; a
	/// "fita" é o que o substituto imprime, uma linha por comando recebido.
	/// </summary>
	public class Simulador : IDisposable
	{
		public static readonly string Raiz = AcharRaiz();
		public readonly string Diretorio;
		public readonly string Porta;
		private readonly Process socat;
		private readonly Process ecf;
		private readonly List<string> fita = new List<string>();

		public Simulador() : this("4008")
		{
		}

		public Simulador(string modelo)
		{
			Diretorio = Path.Combine(Path.GetTempPath(), "ecf-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Diretorio);
			Porta = Path.Combine(Diretorio, "ecf");
			socat = Iniciar("socat", "pty,raw,echo=0,link=" + Porta + " pty,raw,echo=0,link=" + Porta + "-impressora");
			// Polls up to 100 times at 50 ms, about 5 seconds, and carries on even if the link
			// never appears.
			for (int i = 0; i < 100 && !File.Exists(Porta + "-impressora"); i++)
				Thread.Sleep(50);
			ecf = Iniciar("mono", Exe("EcfSimulador") + " " + Porta + "-impressora --modelo \"" + modelo + "\"");
			ecf.OutputDataReceived += delegate(object o, DataReceivedEventArgs e)
			{
				if (e.Data != null)
					lock (fita) fita.Add(e.Data);
			};
			ecf.BeginOutputReadLine();
			Thread.Sleep(300);
		}

		/// <summary>
		/// Uma impressora nova no diretório de trabalho dos testes, sem estado salvo de antes.
		/// </summary>
		public ImpressoraFiscal Abrir(ModeloImpressora modelo)
		{
			// These relative paths point into the working directory, and a missing file is not an
			// error.
			foreach (string arquivo in new string[] { "cupomFiscal.bin", "cupomNaoFiscal.bin", "tefdisctmp.bin", "ImpressoraFiscal.xml" })
				File.Delete(arquivo);
			ImpressoraFiscal impressora = new ImpressoraFiscal(Porta, modelo);
			impressora.Informacao.ToUpdate();
			// Clears the tape after ToUpdate so that its traffic never reaches a test's
			// assertions.
			LimparFita();
			return impressora;
		}

		public static string Exe(string nome)
		{
			return Path.Combine(Raiz, "stubs", nome, "bin", "Debug", "net48", nome + ".exe");
		}

		public static Process Iniciar(string programa, string argumentos)
		{
			ProcessStartInfo info = new ProcessStartInfo(programa, argumentos);
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			return Process.Start(info);
		}

		public string[] Fita()
		{
			// Lets lines still arriving through the output reader land before the snapshot.
			Thread.Sleep(100);
			lock (fita) return fita.ToArray();
		}

		public void LimparFita()
		{
			Thread.Sleep(100);
			lock (fita) fita.Clear();
		}

		/// <summary>
		/// Manda uma linha ao gancho do substituto ("st1 40", "nak"...).
		/// </summary>
		public void Gancho(string linha)
		{
			ecf.StandardInput.WriteLine(linha);
			Thread.Sleep(200);
		}

		public void Dispose()
		{
			foreach (Process p in new Process[] { ecf, socat })
			{
				// Errors from a process that has already exited are swallowed, so the directory is
				// still deleted.
				try { p.Kill(); p.WaitForExit(); } catch (Exception) { }
			}
			Directory.Delete(Diretorio, true);
		}

		private static string AcharRaiz()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(dir, "Pririro.Fiscal.sln")))
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			return dir;
		}
	}
}
