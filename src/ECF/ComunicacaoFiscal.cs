/*
 * Frames a command for a fiscal printer, writes it to a serial or USB port, waits for an ACK byte,
 * reads the reply, and turns its status bytes into a StatusImpressora. Envia keeps the command and
 * the reply in fields, so Recebe and RecebeBinario read the outcome of the most recent Envia and
 * only make sense after it. The printer model decides, through ConvenioNovo, both the frame's
 * separator byte and whether the status holds two or four bytes. If the port is closed, Envia
 * opens it for that one exchange and closes it again.
 */
namespace Pririro.Fiscal.ECF 
{ 
	using System;
    using Pririro.Comunicacao;

	/// <summary>
	/// Summary description for Comunicacao.
	/// </summary>
	internal class ComunicacaoFiscal
	{
        /// <summary>
        /// Members take ASCII codes by position: NULL is 0, STX 2, ETX 3, ACK 6, NAK 21, ESC 27, FS
        /// 28, SP 32, and DEL is set to 127.
        /// </summary>
        public enum TabelaASC : byte
        {
            NULL,
            SOH,
            STX,
            ETX,
            EOT,
            ENQ,
            ACK,
            BELL,
            BS,
            HT,
            LF,
            VT,
            FF,
            CR,
            SO,
            SI,
            DLE,
            DC1,
            DC2,
            DC3,
            DC4,
            NAK,
            SYN,
            ETB,
            CAN,
            EM,
            SUB,
            ESC,
            FS,
            GS,
            RS,
            US,
            SP,
            DEL = 127
        }

		/// <summary>
		/// Bytes added around code and parameters: STX, two length bytes, the FS or ESC separator,
		/// and two checksum bytes.
		/// </summary>
		private const int TAMANHO_PROTOCOLO = 6;
		
		/// <summary>
		/// Last command passed to Envia; the Recebe methods and MontaStatusImpressora read its
		/// output parameters and status position from here.
		/// </summary>
		private Comando comando = null;

		private ModeloImpressora modelo;

        private IPortaFiscal porta = null;
        
		private string nomePorta = "COM1";

		/// <summary>
		/// Reply bytes of the last exchange, status bytes included; replaced on each Envia.
		/// </summary>
		private byte[] bufferLeitura = null;
		
		//Guarda referência da impressora chamadora
		ImpressoraFiscal printer = null;

		/// <summary>
		/// Milliseconds allowed for each single byte read while waiting for ACK.
		/// </summary>
		const int timeOutACK = 15000;
		
		/// <summary>
		/// The port object is chosen from the name here but not opened; AbrePorta or Envia opens
		/// it.
		/// </summary>
		internal ComunicacaoFiscal(string nomePorta, ModeloImpressora modelo, ImpressoraFiscal printer)
		{
			this.nomePorta = nomePorta;
            porta = CreatePort(nomePorta);
			
            this.modelo = modelo;
			this.printer = printer;
		}

		#region Propriedades
		public ModeloImpressora ModeloImpressora
		{
			get 
			{
				return this.modelo;
			}
			set
			{
				this.modelo = value;
			}
		}

		/// <summary>
		/// True for the seven listed models; they get an FS separator and four status bytes, all
		/// other models an ESC separator and two.
		/// </summary>
		internal bool ConvenioNovo
		{
			get
			{
				if ((this.ModeloImpressora == ModeloImpressora.Pririro_MP20_FI)||
					(this.ModeloImpressora == ModeloImpressora.Pririro_MP25_FI)||
					(this.ModeloImpressora == ModeloImpressora.Pririro_MP2000_FI)||
					(this.ModeloImpressora == ModeloImpressora.Sweda_SI_100_FI)||
					(this.ModeloImpressora == ModeloImpressora.Sweda_SI_150_FI)||
					(this.ModeloImpressora == ModeloImpressora.Pririro_MP6000_Plus_FI)||
					(this.ModeloImpressora == ModeloImpressora.Pririro_MP6000_Performance_FI)
						)
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

        public string NomePorta
        {
            get
            {
				return this.nomePorta;
            }
            set
            {
				// The port object is rebuilt only when the name changes, so setting the same name
				// keeps the current port and its open state; a new name closes the old port first.
				if (value != this.nomePorta)
				{
					porta.Close();
					porta = CreatePort(value);
				}

                this.nomePorta = value;
            }
        }

        /// <summary>
        /// A name equal to "USB" in any letter case gives a USB port; every other name gives a
        /// serial port.
        /// </summary>
        private IPortaFiscal CreatePort(string nomePorta)
        {
            if (String.Compare(nomePorta, "USB", true) == 0)
            {
				return new PortaFiscalUSB();
            }

            return new PortaFiscalSerial();
        }

		/// <summary>
		/// Bit 0x40 of ST1 selects the event. While the logger's SkipClosing is set, it is only
		/// marked on the logger through FireEventOnClosing; otherwise it is raised on the owning
		/// printer, if there is one.
		/// </summary>
		private void FireLowPaper(StatusImpressora statusImp)
		{
			if (ImpressoraFiscal.Logger.SkipClosing)
			{
				if ((statusImp.ST1 & 0x40) != 0) //pouco papel
				{
					ImpressoraFiscal.Logger.FireEventOnClosing = true;
				}
			}
			else
			{
				if (this.printer != null)
				{
					if ((statusImp.ST1 & 0x40) != 0) //pouco papel
					{
						printer.OnPoucoPapel(EventArgs.Empty);
					}
				}
			}
		}

		#endregion
		
		/// <summary>
		/// Lays out STX, length low and high, separator, code, parameters, checksum low and high.
		/// Returns null when the command has no code.
		/// </summary>
		private byte[] MontaBufferEnvio()
		{
			if(this.comando.Codigo == null)
				return null;

            int tamanhoBuffer = 0;
            
			tamanhoBuffer += this.comando.Codigo.Length;
            
            if (this.comando.ParametrosEntrada != null)
            {
				tamanhoBuffer += this.comando.ParametrosEntrada.Length;
            }
				
			tamanhoBuffer += TAMANHO_PROTOCOLO;
			
			byte[] buffer = new Byte[tamanhoBuffer];
		
			// Length counts every byte after STX and the two length bytes. Example: a 1-byte code
			// with no parameters gives a 7-byte buffer and len 4, sent as 4 then 0.
			ushort len = (ushort)(buffer.Length - 3);
            
			buffer[0] = (byte)TabelaASC.STX;
			buffer[1] = (byte)((len)  & 0x00FF);
			buffer[2] = (byte)((len >> 8) & 0x00FF);
			
			if (this.ConvenioNovo)
                buffer[3] = (byte)TabelaASC.FS;
			else
				buffer[3] = (byte)TabelaASC.ESC;

            // len is reused as the checksum, the 16-bit sum of the separator, code and parameter
            // bytes. Example: FS (28) plus a single code byte 10 gives 38, sent as 38 then 0.
            len = buffer[3];
			
			int i = 4;
            
			foreach(byte c in this.comando.Codigo)
			{
                buffer[i++] = c;
                len += c;
			}

			if (this.comando.ParametrosEntrada != null)
			{
				foreach(byte p in this.comando.ParametrosEntrada)
				{
					buffer[i++] = p;
					len += p;
				}
			}

			buffer[i++] = (byte)((len) & 0x00FF);
			buffer[i]   = (byte)((len >> 8) & 0x00FF);

			return buffer;
		}

		/// <summary>
		/// The status sits at the start of the reply or at its last bytes, as the command's
		/// PosicaoStatus says. In the four-byte form the last two are a little-endian 16-bit value:
		/// ending bytes 0x80, 0x00, 0x05, 0x01 give ST1 0x80, ST2 0 and 5 + 256 * 1 = 261.
		/// </summary>
		private StatusImpressora MontaStatusImpressora(byte ack)
		{
			StatusImpressora st = null;

			if (this.comando.PosicaoStatus == Comando.PosicaoST1.Inicio)
			{
		
				if (this.ConvenioNovo)
				{
					st = new StatusImpressora(ack, this.bufferLeitura[0], this.bufferLeitura[1], (short)(this.bufferLeitura[2] + 256*this.bufferLeitura[3]), this.comando.Origem);
				}
				else
				{
					st = new StatusImpressora(ack, this.bufferLeitura[0], this.bufferLeitura[1], this.comando.Origem);
				}

			}
			else 
			{
				if (this.ConvenioNovo)
				{
					st = new StatusImpressora(ack, this.bufferLeitura[bufferLeitura.Length - 4], this.bufferLeitura[bufferLeitura.Length - 3], (short)(this.bufferLeitura[bufferLeitura.Length - 2] + 256*this.bufferLeitura[bufferLeitura.Length - 1]), this.comando.Origem);
				}
				else
				{
					st = new StatusImpressora(ack, this.bufferLeitura[bufferLeitura.Length - 2], this.bufferLeitura[bufferLeitura.Length - 1], this.comando.Origem);
				}

			}

			return st;
		}

		#region Métodos
		/// <summary>
		/// Returns null for a null command; otherwise the reply's status, or a ComunicacaoException
		/// when writing fails, when ACK does not come or NAK comes, or when the reply is not read
		/// in time.
		/// </summary>
		internal StatusImpressora Envia(Comando comando)
		{
			if(comando == null)
				return null;
			
			this.comando = comando;
			byte[] envio = this.MontaBufferEnvio();
			
			bool fecha = false;

			if (!this.porta.IsOpen) 
			{
				this.AbrePorta();
				fecha = true;
			}

			// Stale input is discarded before writing so the bytes read next belong to this
			// command's reply.
			this.porta.Purge();

			byte ack = 0;

			// While a command carries a log entry, logger output is turned off; the catch below
			// turns it back on and logs the entry with the exception when the exchange fails with
			// a FiscalException.
			if (comando.Log != null) 
			{
				ImpressoraFiscal.Logger.Loga = false;		
			}

			try 
			{
				if (!this.porta.Write(envio)) 
				{
					throw new ComunicacaoException(comando.Origem, PririroException.CodigoErro.ErroComunicacao);
				}

				// espera pelo byte de status
				while(ack != (byte)TabelaASC.ACK) 
				{
					// Bytes other than ACK and NAK are skipped; each single read may wait up to
					// timeOutACK milliseconds.
					if(!this.porta.ReadByte(ref ack, timeOutACK) || (ack == (byte)TabelaASC.NAK)) 
					{
						throw new ComunicacaoException(comando.Origem, PririroException.CodigoErro.ErroComunicacao);
					}
				}

				// Se não for um GT fazer a leitura do status.
				if (comando.NumeroBytesRetornoSerial == -1) 
				{
					// A value of -1 means the reply length is unknown, so bytes are read until ETX
					// within TimeOut seconds.
					if(!this.porta.ReadUntilEtx(ref this.bufferLeitura, comando.TimeOut * 1000)) 
					{
						throw new ComunicacaoException(comando.Origem, PririroException.CodigoErro.ErroComunicacao);
					}
                
				}
				else 
				{
					// A fixed-size reply is read as its data bytes plus two status bytes, or four
					// under ConvenioNovo.
					int tamanhoStatus = 2;

                    if (ConvenioNovo)
                        tamanhoStatus += 2;

                    this.bufferLeitura = new Byte[comando.NumeroBytesRetornoSerial + tamanhoStatus];

                    if (!this.porta.Read(this.bufferLeitura, comando.TimeOut * 1000))
                    {
						throw new ComunicacaoException(comando.Origem, PririroException.CodigoErro.ErroComunicacao);
                    }
				}
			} 
			catch (FiscalException e)
			{
				if (comando.Log != null) 
				{
					ImpressoraFiscal.Logger.Loga = true;
					ImpressoraFiscal.Logger.LogaField(comando.Log);
					ImpressoraFiscal.Logger.LogException(e);
				}

				throw;
			}
			finally 
			{
				// The port is closed only if this call opened it, also when the exchange throws.
				if (fecha)
					this.FechaPorta();
			}

			// Status is built only after a complete read, and the low-paper check then runs on it.
			StatusImpressora stimp = this.MontaStatusImpressora(ack);
			
			this.FireLowPaper(stimp);

			return stimp;
		}
        
		/// <summary>
		/// Concatenates the text of the output parameters in order, stopping at the first one that
		/// yields null, so an empty string comes back if the first does. Null when there is no
		/// command or no output parameters.
		/// </summary>
		internal string Recebe()
		{
			if(this.comando == null)
				return null; 
			
			if(this.comando.ParametrosSaida == null)
				return null;
			
			string sRetorno = "";
			string str;
			
			foreach(ParametroRetorno p in comando.ParametrosSaida)
			{
				str = p.BuscaValor(this.bufferLeitura);
				
				if(str == null) break;
				
				sRetorno += str;
			}

			return sRetorno;
		}

		/// <summary>
		/// Text of one output parameter, or null when the index is past the end.
		/// </summary>
		internal string Recebe(int indice)
		{
			if(this.comando == null)
				return null;

			if(this.comando.ParametrosSaida == null)
				return null;

			if (indice >= this.comando.ParametrosSaida.Length)
				return null;

			return this.comando.ParametrosSaida[indice].BuscaValor(this.bufferLeitura);
		}

		/// <summary>
		/// Joins the bytes of every output parameter, skipping ones that yield null instead of
		/// stopping as Recebe does; returns null when the total is zero bytes.
		/// </summary>
		internal byte[] RecebeBinario()
		{
			if (this.comando == null)
				return null;

			if (this.comando.ParametrosSaida == null)
				return null;

			System.Collections.Queue bytes = new System.Collections.Queue(20);
			int len = 0;
			byte[] buffer;
			
			foreach (ParametroRetorno p in this.comando.ParametrosSaida)
			{
				buffer = p.BuscaValorBinario(this.bufferLeitura);

				if (buffer != null)
				{
					foreach (byte b in buffer)
						bytes.Enqueue(b);

					len += buffer.Length;
				}
			}

			byte[] retorno = null;

			if (len > 0)
			{
				retorno = new byte[len];
				bytes.CopyTo(retorno, 0);
			}
			
			return retorno;
		}
		
		internal byte[] RecebeBinario(int indice)
		{
			if (this.comando == null)
				return null;

			if (this.comando.ParametrosSaida == null)
				return null;
			
			if (indice >= this.comando.ParametrosSaida.Length)
				return null;

			return this.comando.ParametrosSaida[indice].BuscaValorBinario(this.bufferLeitura);
		}

		/// <summary>
		/// Appends a colon to the name, so "COM1" is opened as "COM1:"; a failed open throws
		/// ComunicacaoException.
		/// </summary>
		internal void AbrePorta()
		{
			if (!(this.porta.Open(this.nomePorta + ":")))
			{
				throw new ComunicacaoException(PririroException.OrigemException.AbreSerial, PririroException.CodigoErro.ErroAbrirPorta);
			}
		}
		
		internal void FechaPorta()
		{
			this.porta.Close();
		}

		#endregion
	}
}
