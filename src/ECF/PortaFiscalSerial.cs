/*
 * Adapts PortaSerial to IPortaFiscal. Each read polls the base Read while CTS is on and ends when
 * it has what it needs, when the base read fails, or when the shared timer fires and clears
 * timerEnable after the given milliseconds. Every read arms the timer with HabilitaTimer before
 * its loop and disarms it with DesabilitaTimer after.
 */
namespace Pririro.Fiscal.ECF
{
	using System;
	using System.Threading;
	using Pririro.Comunicacao;
	using System.Collections;

	/// <summary>
	/// Summary description for PortaFiscalSerial.
	/// </summary>
	internal class PortaFiscalSerial : PortaSerial, IPortaFiscal
	{
		/// <summary>
		/// The timer and its flag are static, so every serial port instance shares one timeout;
		/// the first instance creates the timer.
		/// </summary>
		private static volatile bool timerEnable = false;
		private Mutex mutex = new Mutex(true);
		private static Timer timer;

		public PortaFiscalSerial()
		{
			TimerCallback timerDelegate = new TimerCallback(OnTimeOutEvent);
			// The timer is created with an infinite due time, so it stays idle until HabilitaTimer
			// arms it.
			if (timer == null)
				timer  = new Timer(timerDelegate, timer, Timeout.Infinite, 10000);
		}

		private static void HabilitaTimer(long timeOut)
		{
			timerEnable = true;
			// The first tick comes after timeOut milliseconds; its callback disarms the timer, so
			// it fires once per arming.
			timer.Change(timeOut, 5000);
		}

		private static void DesabilitaTimer()
		{
			timer.Change(Timeout.Infinite, 5000);
			timerEnable = false;
		}

		static private void OnTimeOutEvent(Object source)
		{
			DesabilitaTimer();
		}

		#region IPortaFiscal Members

		bool IPortaFiscal.IsOpen
		{
			get
			{
				return this.IsOpen;
			}
		}


		bool IPortaFiscal.Close()
		{
			return this.Close();
		}

		public void Purge()
		{
			base.Purge ();
		}

		public bool ReadByte(ref byte bytelido, int timeOut)
		{
			int read = 0;

			HabilitaTimer(timeOut);
			

			// Polls every 10 ms; a failed base read returns false at once.
			while (read == 0 && timerEnable)
			{
				if (this.IsCTSOn)
				{
					if (!this.Read(out bytelido, out read))
					{
						return false;
					}
					
					if (read >= 1) 
					{
						break;
					}
				}
				
				//Espera um tempo para conseguir pegar o byte
				Thread.Sleep(10);
			}

			// A byte read counts even when the timer fired just after it; only no byte is a
			// timeout.
			DesabilitaTimer();
			if (read == 0)
				return false;

			return true;
		}

		public bool ReadUntilEtx(ref byte[] retorno, int timeOut)
		{
			int read = 0;
			byte b = 0;
			
			retorno = null;

			ArrayList array = new ArrayList(1200);

			HabilitaTimer(timeOut);
			
			// The ETX byte is added before the loop sees it, so the returned bytes end with ETX.
			// On timeout retorno stays null.
			while (timerEnable && b != (byte)ComunicacaoFiscal.TabelaASC.ETX) 
			{
				if(this.IsCTSOn)
				{
					if(!this.Read(out b, out read))
					{
						return false;
					}
					if(read != 0)
					{
						array.Add(b);
						read = 0;
					}
					else
					{
						System.Threading.Thread.Sleep(3);
					}
				}
				else
				{
					Thread.Sleep(1);
				}
			}

			DesabilitaTimer();

			if (b != (byte)ComunicacaoFiscal.TabelaASC.ETX)
			{
				return false;
			}

			retorno = new byte[array.Count];

			array.CopyTo(retorno, 0);
			return true;
		}

		public bool Read(byte[] buffer, int timeOut)
		{
			int read = 0;
			byte b = 0;
			int tam = 0;

			HabilitaTimer(timeOut);
			
			// Success needs every slot of buffer filled; the caller's buffer size sets how many
			// bytes are awaited.
			while (!(tam >= buffer.Length) && timerEnable) 
			{
				if(this.IsCTSOn)
				{
					if(!this.Read(out b, out read))
					{
						return false;
					}
					if(read != 0)
					{
						buffer[tam] = b;
						read = 0;
						tam++;
					}
					else
					{
						Thread.Sleep(3);
					}
				}
				else
				{
					Thread.Sleep(0);
				}
			}

			DesabilitaTimer();
			if (tam < buffer.Length)
				return false;

			return true;
		}

		/// <summary>
		/// Maps the base ErroPorta result to true only for ErroPorta.Ok.
		/// </summary>
		public bool Open(string nome)
		{
			ErroPorta erro = base.Open(nome);
			
			if (erro != ErroPorta.Ok)
			{
				return false;
			}
			
			return true;
		}

		public bool Write(byte[] buffer)
		{
			return base.Write(buffer);
		}

		#endregion
	}
}
