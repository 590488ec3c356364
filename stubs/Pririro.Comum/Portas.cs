using System;
using System.Runtime.InteropServices;

namespace Pririro.Comunicacao
{
	/// <summary>
	/// Resultado da abertura de uma porta.
	/// </summary>
	public enum ErroPorta
	{
		Ok,
		NaoEncontrada,
		ErroAbertura
	}

	/// <summary>
	/// Substituto da porta serial da biblioteca de comunicação do fabricante (que não se obtém):
	/// lê e escreve o arquivo do dispositivo (no Linux, p. ex. um pseudo-terminal do socat) sem
	/// bloquear. Um pseudo-terminal não tem linhas de modem, então a linha está sempre livre (CTS).
	/// </summary>
	public class PortaSerial
	{
		private const int O_RDWR = 2;
		private const int O_NOCTTY = 0x100;
		private const int O_NONBLOCK = 0x800;
		private const int TCIOFLUSH = 2;

		[DllImport("libc", SetLastError = true)]
		private static extern int open(string caminho, int flags);
		[DllImport("libc")]
		private static extern int close(int fd);
		[DllImport("libc")]
		private static extern int read(int fd, byte[] buffer, IntPtr tamanho);
		[DllImport("libc")]
		private static extern int write(int fd, byte[] buffer, IntPtr tamanho);
		[DllImport("libc")]
		private static extern int tcflush(int fd, int fila);

		private int fd = -1;

		public bool IsOpen
		{
			get { return fd >= 0; }
		}

		/// <summary>
		/// Sempre livre: o dispositivo não tem linhas de modem.
		/// </summary>
		public bool IsCTSOn
		{
			get { return IsOpen; }
		}

		/// <summary>
		/// Abre o dispositivo; o ':' final do nome (como em "COM1:") é descartado.
		/// </summary>
		public ErroPorta Open(string nome)
		{
			if (nome == null || nome.Length == 0)
				return ErroPorta.NaoEncontrada;
			if (nome.EndsWith(":"))
				nome = nome.Substring(0, nome.Length - 1);
			if (!System.IO.File.Exists(nome))
				return ErroPorta.NaoEncontrada;

			Close();
			fd = open(nome, O_RDWR | O_NOCTTY | O_NONBLOCK);
			return fd >= 0 ? ErroPorta.Ok : ErroPorta.ErroAbertura;
		}

		public bool Close()
		{
			if (fd >= 0)
				close(fd);
			fd = -1;
			return true;
		}

		/// <summary>
		/// Descarta o que estiver pendente na entrada e na saída.
		/// </summary>
		public void Purge()
		{
			if (fd < 0)
				return;
			tcflush(fd, TCIOFLUSH);
			byte[] descarte = new byte[256];
			while (read(fd, descarte, (IntPtr)descarte.Length) > 0)
			{
			}
		}

		/// <summary>
		/// Lê um byte, se houver; lidos é 0 quando nada chegou.
		/// </summary>
		public bool Read(out byte dado, out int lidos)
		{
			dado = 0;
			lidos = 0;
			if (fd < 0)
				return false;

			byte[] buffer = new byte[1];
			if (read(fd, buffer, (IntPtr)1) == 1)
			{
				dado = buffer[0];
				lidos = 1;
			}
			return true;
		}

		public bool Write(byte[] buffer)
		{
			if (fd < 0)
				return false;

			int escritos = 0;
			while (escritos < buffer.Length)
			{
				byte[] resto = new byte[buffer.Length - escritos];
				Array.Copy(buffer, escritos, resto, 0, resto.Length);
				int n = write(fd, resto, (IntPtr)resto.Length);
				if (n < 0)
				{
					if (Marshal.GetLastWin32Error() != 11)
						return false;
					System.Threading.Thread.Sleep(1);
					continue;
				}
				escritos += n;
			}
			return true;
		}
	}

	/// <summary>
	/// Substituto da porta USB da biblioteca de comunicação do fabricante: o mesmo acesso ao
	/// dispositivo, no caminho que a variável de ambiente PRIRIRO_PORTA_USB indica.
	/// </summary>
	public class PortaUSB : PortaSerial
	{
		public PortaUSB()
		{
		}

		public bool Open()
		{
			return Open(Environment.GetEnvironmentVariable("PRIRIRO_PORTA_USB")) == ErroPorta.Ok;
		}

		/// <summary>
		/// Lê até tamanho bytes, esperando no máximo timeOut milissegundos.
		/// </summary>
		public bool Read(byte[] buffer, int tamanho, out int lidos, int timeOut)
		{
			lidos = 0;
			DateTime limite = DateTime.Now.AddMilliseconds(timeOut);
			while (lidos < tamanho)
			{
				byte b;
				int n;
				if (!Read(out b, out n))
					return false;
				if (n == 1)
					buffer[lidos++] = b;
				else if (DateTime.Now > limite)
					return false;
				else
					System.Threading.Thread.Sleep(1);
			}
			return true;
		}
	}
}
