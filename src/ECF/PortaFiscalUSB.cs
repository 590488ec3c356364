/*
 * Adapts PortaUSB to IPortaFiscal. Unlike the serial wrapper it uses no CTS check or timer:
 * fixed-size reads go to the base read with its timeout, and ReadUntilEtx polls against a
 * wall-clock deadline. Open ignores the port name.
 */
using System;
using System.Collections;
using Pririro.Comunicacao;

namespace Pririro.Fiscal.ECF
{
	/// <summary>
	/// Summary description for PortaFiscalUSB.
	/// </summary>
	internal class PortaFiscalUSB : PortaUSB, IPortaFiscal
	{
        /// <summary>
        /// One reused buffer for ReadByte, so each call allocates nothing.
        /// </summary>
        byte[] singleByteBuffer = new byte[1];

		public PortaFiscalUSB() : base()
		{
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
            base.Purge();
		}

		public bool ReadByte(ref byte bytelido, int timeOut)
		{
            // On failure bytelido is set to 0.
            if (this.Read(singleByteBuffer, timeOut))
            {
                bytelido = singleByteBuffer[0];
                return true;
            }
            else
            {
                bytelido = 0;
                return false;
            }
		}

		/// <summary>
		/// The loop ends on ETX, on a failed base read or when timeOut milliseconds pass with no
		/// ETX.
		/// </summary>
		public bool ReadUntilEtx(ref byte[] retorno, int timeOut)
		{
			int read = 0;
			byte b = 0;
			
			retorno = null;

			ArrayList array = new ArrayList(1200);
			DateTime limite = DateTime.Now.AddMilliseconds(timeOut);

            while (b != (byte)ComunicacaoFiscal.TabelaASC.ETX)
			{
                if (!base.Read(out b, out read))
				{
					return false;
				}
                // The deadline is checked only when no byte arrived, so bytes that keep coming
                // without ETX extend the read past timeOut; the returned bytes end with ETX.
                if (read != 0)
                {
                    array.Add(b);
                    read = 0;
                }
                else if (DateTime.Now > limite)
                {
                    return false;
                }
                else
                {
                    System.Threading.Thread.Sleep(1);
                }
			}

			retorno = new byte[array.Count];

			array.CopyTo(retorno, 0);

			return true;
		}

		public bool Read(byte[] buffer, int timeOut)
		{
			int read;

            bool res = base.Read(buffer, buffer.Length, out read, timeOut);

            // A short read turns a true base result into false.
            if (read < buffer.Length) // Só retorna se tiver lido todos os bytes!
            {
                res = false;
            }

			return res;
		}

		public bool Open(string nome)
		{
			// The name is ignored; the base opens its device without it.
			return base.Open();
		}

		public bool Write(byte[] buffer)
		{
			return base.Write(buffer);
		}

		#endregion
	}
}
