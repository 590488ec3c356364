/*
 * Drives cheque printing and related printer commands over a ComunicacaoFiscal connection.
 * Imprimir first validates the properties set on the object. It then reads the print positions for
 * the current printer model and bank from bancos.xml into posicoes. Finally it packs value, payee,
 * city, date, positions and message into one byte buffer and sends it as a Comando. LerCMC7 and
 * the Status property send a command and then read fields of the reply through Recebe, so Envia
 * must come before Recebe. Every public operation checks the printer model first and throws
 * FiscalException for an unsupported model before sending anything.
 */
namespace Pririro.Fiscal.ECF
{
	using System;
	using System.Xml;
	using Pririro.Util;
	using System.IO;


	/// <summary>
	/// Documentação para a classe Cheque
	/// </summary>
	public class Cheque
	{
	
		/// <summary>
		/// Connection supplied by the owner. Every command here is sent through its Envia, and
		/// every model check reads its ModeloImpressora.
		/// </summary>
		private ComunicacaoFiscal comunicacao = null;
		private int numeroBanco = 0;
		private int linhasOffset = 0;
		private decimal valor = 0;
		private string cidade = "";
		private string favorecido = "";
		private string mensagem = "";
		/// <summary>
		/// Set to the moment the object is built, so a cheque printed later still carries that date
		/// unless Data is set.
		/// </summary>
		private DateTime data = DateTime.Now;
		private bool impressaoVerso = false;
		/// <summary>
		/// Created in the constructor with the Cheque origin. It formats Valor for printing and
		/// checks the line count in ImprimirInfoAdicional.
		/// </summary>
		private Validacao valida;
		/// <summary>
		/// This is a relative path, so the file is opened from the process's current directory.
		/// </summary>
		private const string configFile = "bancos.xml";

		/// <summary>
		/// Filled by LerArquivoConfiguracoes on each Imprimir call, then copied byte by byte into
		/// the print command.
		/// </summary>
		private Posicoes posicoes;


		/// <summary>
		/// The constructor is internal, so instances are created only inside this assembly, around
		/// an existing connection.
		/// </summary>
		internal Cheque(ComunicacaoFiscal comunicacao)
		{
			this.comunicacao = comunicacao;
			this.valida = new Validacao(PririroException.OrigemException.Cheque);
		}


		/// <summary> 
		/// Define os parametros de posicionamento do cheque no arquivo de configuração baseado
		/// no modelo de impressora em uso e o código do banco.
		/// </summary>
		private void LerArquivoConfiguracoes(int CodigoBanco)
		{
			XmlTextReader codigosbancos;
			FileStream fileCodigosBancos;

			// A failure to open the file, such as a missing file or no read access, is wrapped as
			// FiscalException with MetodoIndisponivel.
			try 
			{
				fileCodigosBancos = new FileStream(configFile, FileMode.Open, FileAccess.Read);
				codigosbancos = new XmlTextReader(fileCodigosBancos);
				// No external resources are resolved while the file is read.
				codigosbancos.XmlResolver = null;
			} 
			catch (Exception ex) 
			{
				throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.MetodoIndisponivel, "Erro ao abrir o arquivo de configuracao dos bancos", ex);
			}    
			
			// The model is looked up in the file by the enum member name as text.
			string stModelo = "";
			
			if (this.comunicacao.ModeloImpressora == ModeloImpressora.MP6000) 
			{
				stModelo = "MP6000";
			} 
			else 
			{
				stModelo = this.comunicacao.ModeloImpressora.ToString();
			}
			
			try 
			{
				// Procura o modelo da impressora na lista
				while (codigosbancos.Read()) 
				{
					// Only the first attribute of a ModeloImpressora element is compared with that
					// name.
					if (codigosbancos.MoveToContent() == XmlNodeType.Element && codigosbancos.Name == "ModeloImpressora" && codigosbancos.GetAttribute(0) == stModelo) 
					{
						// Procura o banco dentro do nó referente ao modelo atual
						while (codigosbancos.Read()) 
						{
							// The scan ends with this model's element, so a bank listed only under a
							// later model is not taken.
							if (codigosbancos.MoveToContent() == XmlNodeType.EndElement && codigosbancos.Name == "ModeloImpressora")
								break;
							// Bank codes are compared as three digits with leading zeros, so bank
							// 1 matches the attribute "001". Only the first attribute is compared.
							if (codigosbancos.MoveToContent() == XmlNodeType.Element && codigosbancos.Name == "Cheque" && codigosbancos.GetAttribute(0) == CodigoBanco.ToString().PadLeft(3, '0')) 
							{
								// Configura os atributos do cheque
								codigosbancos.Read();
								// These two reads move from the Cheque element to the next node.
								// The code expects that node to be the element whose eight
								// attributes hold the column of each field, in this order.
								codigosbancos.Read();
								// Each attribute must parse as a number from 0 to 255. Otherwise
								// Convert.ToByte throws, and the catch below reports it as a read
								// error.
								this.posicoes.colunaValorNumerico = Convert.ToByte(codigosbancos.GetAttribute(0));
								this.posicoes.colunaExtenso1 = Convert.ToByte(codigosbancos.GetAttribute(1));
								this.posicoes.colunaExtenso2 = Convert.ToByte(codigosbancos.GetAttribute(2));
								this.posicoes.colunaFavorecido = Convert.ToByte(codigosbancos.GetAttribute(3));
								this.posicoes.colunaCidade = Convert.ToByte(codigosbancos.GetAttribute(4));
								this.posicoes.colunaDia = Convert.ToByte(codigosbancos.GetAttribute(5));
								this.posicoes.colunaMes = Convert.ToByte(codigosbancos.GetAttribute(6));
								this.posicoes.colunaAno = Convert.ToByte(codigosbancos.GetAttribute(7));

								codigosbancos.Read();
								codigosbancos.Read();
								// Three more reads reach the element holding the five line
								// attributes. This relies on the line element following the column
								// element in the file.
								codigosbancos.Read();

							
								this.posicoes.LinhaValorNumerico = Convert.ToByte(codigosbancos.GetAttribute(0));
								this.posicoes.LinhaExtenso1 = Convert.ToByte(codigosbancos.GetAttribute(1));
								this.posicoes.LinhaExtenso2 = Convert.ToByte(codigosbancos.GetAttribute(2));
								this.posicoes.LinhaFavorecido = Convert.ToByte(codigosbancos.GetAttribute(3));
								this.posicoes.LinhaCidadeData = Convert.ToByte(codigosbancos.GetAttribute(4));
								// Returns as soon as the bank is configured; the finally block
								// still closes the reader.
								return;
							}
						}
						// The bank was not found under this model, so scanning stops. If the model
						// or the bank is absent, the method returns normally and posicoes keeps
						// its earlier values, which are all zero on a new instance.
						break;
					}
				}
			} 
			catch (Exception ex) 
			{
				throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.MetodoIndisponivel, "Erro ao ler o arquivo de configuracao dos bancos", ex);
			}      
			finally 
			{
				// Runs on success, on the early return and on a read failure alike.
				codigosbancos.Close();
			}
		}


		
		/// <summary>
		/// Aguarda o cheque e imprime na sequencia
		/// </summary>
		public void Imprimir()
		{
			ImpressoraFiscal.Logger.LogMethod(this, "Imprimir");
			
			// Only MP20MI, MP40Th and MP6000 are accepted.
			if (this.comunicacao.ModeloImpressora != ModeloImpressora.MP20MI && this.comunicacao.ModeloImpressora != ModeloImpressora.MP40Th && this.comunicacao.ModeloImpressora != ModeloImpressora.MP6000)
				throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido);

			byte[] parametros;
			// Valor, Cidade and NumeroBanco must be set. Favorecido and Mensagem may be empty; the
			// payee fits in 45 characters and the city in 27.
			if(this.Valor ==0 || this.Cidade=="" ||this.NumeroBanco==0 || favorecido.Length > 45 || cidade.Length > 27)	
				throw new ParametroInvalidoException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido, "Algumas propriedades do objeto não foram setadas corretamente.");
			// Positions are read only after validation, so invalid properties throw before the
			// file is opened.
			LerArquivoConfiguracoes(this.NumeroBanco);

			// 0x39 is the normal print command code. It changes to 0x5E when back printing is
			// prepared below.
			byte codigo = 0x39;
			int count = 0;
			bool mensagemProvisoria = false;

			// MP-6000 requires a message to be provided if signature recording is desired!
			if (this.comunicacao.ModeloImpressora == ModeloImpressora.MP6000 && this.Mensagem == "")
			{
				this.Mensagem = " ";
				mensagemProvisoria = true;
			}

			// The two extra bytes hold the back-printing flag and LinhasOffset.
			if (this.ImpressaoVerso && this.comunicacao.ModeloImpressora == ModeloImpressora.MP40Th)
				parametros = new byte[108 + this.Mensagem.Length + 2];
			else
				parametros = new byte[108 + this.Mensagem.Length];

			// Impressão no verso: indicador, linhas de deslocamento e código 0x5E
			if (this.ImpressaoVerso && this.comunicacao.ModeloImpressora == ModeloImpressora.MP40Th && this.Mensagem != "") 
			{
				parametros[0] = 0x1;
				// The LinhasOffset setter keeps the value in 1..34, so the conversion always fits
				// in a byte.
				parametros[1] = Convert.ToByte(this.LinhasOffset);
				count = 2;
				codigo = 0x5E;
			}

			// Valor
			Conversoes.StringToArray(this.valida.FormataValor(this.Valor)).CopyTo(parametros, count);
			count += 14;
			// Favorecido
			Conversoes.StringToArray(favorecido.PadRight(45, ' ')).CopyTo(parametros, count);
			count += 45;
			// Cidade
			Conversoes.StringToArray(cidade.PadLeft(27, ' ')).CopyTo(parametros, count);
			count += 27;
			// Data
			Conversoes.StringToArray(data.ToString("ddMMyyy")).CopyTo(parametros, count);
			count += 8;

			// The column bytes come first, in the order of the Posicoes fields, followed by the
			// line bytes.
			parametros[count++] = this.posicoes.colunaValorNumerico;
			parametros[count++] = this.posicoes.colunaExtenso1;
			parametros[count++] = this.posicoes.colunaExtenso2;
			parametros[count++] = this.posicoes.colunaFavorecido;
			parametros[count++] = this.posicoes.colunaCidade;
			parametros[count++] = this.posicoes.colunaDia;
			parametros[count++] = this.posicoes.colunaMes;
			parametros[count++] = this.posicoes.colunaAno;

			parametros[count++] = this.posicoes.LinhaValorNumerico;
			parametros[count++] = this.posicoes.LinhaExtenso1;
			parametros[count++] = this.posicoes.LinhaExtenso2;
			parametros[count++] = this.posicoes.LinhaFavorecido;
			parametros[count++] = this.posicoes.LinhaCidadeData;

			// The message fills the rest of the buffer.
			Conversoes.StringToArray(Mensagem).CopyTo(parametros, count);

			if (mensagemProvisoria) 
			{
				// Remove the dummy message
				this.Mensagem = "";
			}
			// Send the command
			Comando comando = new Comando(codigo, parametros);
			comando.Origem = PririroException.OrigemException.Cheque;
			comunicacao.Envia(comando);
		}



		/// <summary>
		/// Imprime o cheque.<br></br>
		/// Faz o posicionamento do cheque na SlipAdmin de acordo com as configurações do arquivo de banco cadastrada no diretório corrente.
		/// O comando deste método aguarda o cheque ser impresso para aí sim retornar ao chamador.
		/// Portanto, o tempo de retorno poderá ser maior que o TimeOut definido pelo desenvolvedor.
		/// </summary>
		/// <param name="numeroBanco">Número do banco correspondente no arquivo de configuração</param>
		/// <param name="valorCheque">Valor de impressão do cheque</param>
		/// <param name="favorecido">Nome do favorecido - limite de 45 caracteres</param>
		/// <param name="cidade">Cidade onde o cheque foi impresso - limite de 27 caracteres</param>
		/// <param name="data">Data de impressão do cheque</param>
		/// <param name="Mensagem">Mensagens diversas a serem impressas</param>
		public void Imprimir(int numeroBanco, decimal valorCheque, string favorecido, string cidade, DateTime data, string Mensagem)
		{
			ImpressoraFiscal.Logger.LogMethod(this, "Imprimir", valorCheque, favorecido, cidade, data, Mensagem);
			
			// These values stay on the object after the call and are used again by a later
			// parameterless Imprimir. Validation happens inside that call.
			this.NumeroBanco = numeroBanco;
			this.Valor = valorCheque;
			this.Favorecido = favorecido;
			this.Cidade = cidade;
			this.Data = data;
			this.Mensagem = Mensagem;
			this.Imprimir();
		}


		public string LerCMC7()
		{
			ImpressoraFiscal.Logger.LogMethod(this, "LerCMC7");

			// Only MP40Th and MP6000 are accepted.
			if (this.comunicacao.ModeloImpressora != ModeloImpressora.MP40Th && this.comunicacao.ModeloImpressora != ModeloImpressora.MP6000)
				throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido);

			byte codigo = 0x4C;
	
			// The command has no input. Its reply is read as two text fields, 2 bytes at offset 0
			// and 36 bytes at offset 2, with ST1 at the end and a timeout of 850.
			Comando comando = new Comando(codigo, null, new ParametroRetorno[] { new ParametroRetorno(0,  2, ParametroRetorno.TipoFormato.ASC), new ParametroRetorno(2, 36, ParametroRetorno.TipoFormato.ASC)}, Comando.PosicaoST1.Fim, 850);
			comando.Origem = PririroException.OrigemException.Cheque;
			comunicacao.Envia(comando);
			// The second character of the first reply field is taken as the status byte; if bit
			// 0x20 is set, the read counts as failed.
			byte st1 = Convert.ToByte(comunicacao.Recebe(0)[1]);
			if ((st1 & 32) != 0)
			{
				throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.DadosInseridos, "Não foi possível ler o CMC7 corretamente.");
			}
			
			string mensagem = comunicacao.Recebe(1);
			// A '?' anywhere in the text except its last character is also treated as a failed
			// read.
			if (mensagem.IndexOf("?", 0, mensagem.Length - 1) != -1)
			{
				throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.DadosInseridos, "Não foi possível ler o CMC7 corretamente.");
			}
			return (mensagem);
		}

		/// <summary>
		/// Configura os parametros para a impressao de mensagem no verso do Cheque. <br></br>
		/// Ambiente: Online FullDuplex. <br/> Cheque esta posicionado para impressão.
		/// </summary>
		public void ImprimirInfoAdicional(bool verso, int linhas, string mensagem)
		{
			ImpressoraFiscal.Logger.LogMethod(this, "ImprimirInfoAdicional", verso, linhas, mensagem);

			// Only the MP40Th is accepted.
			if (this.comunicacao.ModeloImpressora != ModeloImpressora.MP40Th)
				throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido);

			
			// The message must have 1 to 240 characters, and linhas must pass valida.Indice with
			// bounds 0 and 10.
			if (mensagem.Length==0 || mensagem.Length > 240 || !this.valida.Indice(linhas,0,10))
				throw new ParametroInvalidoException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido);


			string parametros;
			if (verso)
				parametros="1";
			else
				parametros="0";

			// Sent as text: the flag, then linhas in decimal, then the message. For example, verso
			// true, linhas 3 and "OBS" give "13OBS"; linhas 10 adds two digits instead of one.
			parametros = parametros + linhas.ToString()+ mensagem;

			Comando comando = new Comando((byte)0x78, parametros);
			comando.Origem = PririroException.OrigemException.Cheque;
			comunicacao.Envia(comando);
			
		}

		public void CancelarImpressao()
		{
			ImpressoraFiscal.Logger.LogMethod(this, "CancelarImpressao");

			if (this.comunicacao.ModeloImpressora != ModeloImpressora.MP20MI && this.comunicacao.ModeloImpressora != ModeloImpressora.MP40Th && this.comunicacao.ModeloImpressora != ModeloImpressora.MP6000)
				throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido);
			
			// The printer command to cancel cheque printing
			// is the same for MP-20MI, MP-40TH and MP-6000.
			byte[] parametros = new byte[] {0x3E, 0x31};

			// The two bytes are passed as the command code itself, with no parameters.
			Comando comando = new Comando(parametros);
			comando.Origem = PririroException.OrigemException.Cheque;
			comunicacao.Envia(comando);
		}


		/// <summary>
		/// Propriedade que indica o status do cheque
		/// </summary>
		public Cheque.StatusCheque Status
		{
			get 
			{
				if (this.comunicacao.ModeloImpressora != ModeloImpressora.MP20MI && this.comunicacao.ModeloImpressora != ModeloImpressora.MP40Th && this.comunicacao.ModeloImpressora != ModeloImpressora.MP6000)
					throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido);
				
				// The reply holds one text field of 1 byte.
				ParametroRetorno[] parametros = { new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
				// The reply is a single status byte, awaited for the default timeout.
				Comando comando = new Comando(new byte[] { 0x3E, 0x30 }, null, parametros, Comando.PosicaoST1.Fim, Comando.TIMEOUT_DEFAULT);
				comando.Origem = PririroException.OrigemException.Cheque;
				// Skip event as it shows the base printer status only and not the detailed status of the cheque processor
				ImpressoraFiscal.SkipEvent = true;
				try
				{
					comunicacao.Envia(comando);
				}
				finally
				{
					// Reset in finally so that a failed send does not leave events suppressed.
					ImpressoraFiscal.SkipEvent = false;
				}
				// The first character of the reply is read as a status byte and decoded by bits
				// 0x04, 0x08, 0x20 and 0x40. The 0x48 tests below reduce to 0x40, because 0x08 is
				// already clear at that point.
				byte st1 = Convert.ToByte(comunicacao.Recebe()[0]);
				if ((st1 & 4) == 0x0 && (st1 & 8) == 0x0)
				{
					// Neither 0x04 nor 0x08 is set: the cheque is being printed.
					ImpressoraFiscal.Logger.LogProperty(this, "Status", Cheque.StatusCheque.ChequeEmImpressao, null);
					// Cheque em impressão
					return Cheque.StatusCheque.ChequeEmImpressao;
				}
				else if ((st1 & 4) == 0x0 && (st1 & 8) != 0x0)
				{
					// 0x08 is set and 0x04 is clear: the printer is waiting for a cheque.
					ImpressoraFiscal.Logger.LogProperty(this, "Status", Cheque.StatusCheque.AguardandoCheque, null);
					// Aguardando o cheque
					return Cheque.StatusCheque.AguardandoCheque;
				}
				else if ((st1 & 4) != 0x0 && (st1 & 8) == 0x0 && (st1 & 32) == 0x0 && (st1 & 72) == 0x0)
				{
					// 0x04 is set and 0x08, 0x20 and 0x40 are all clear: the cheque is in
					// position; for example, st1 0x04.
					ImpressoraFiscal.Logger.LogProperty(this, "Status", Cheque.StatusCheque.ChequePosicionado, null);
					// Cheque posicionado
					return Cheque.StatusCheque.ChequePosicionado;
				}
				else if ((st1 & 4) != 0x0 && (st1 & 8) == 0x0 && (st1 & 32) !=0x0 && (st1 & 72) != 0x0)
				{
					// 0x04, 0x20 and 0x40 are set with 0x08 clear: the printer is OK; for example,
					// st1 0x64.
					ImpressoraFiscal.Logger.LogProperty(this, "Status", Cheque.StatusCheque.ImpressoraOK, null);
					// Impressora OK
					return Cheque.StatusCheque.ImpressoraOK;
				}
				else
				{
					// Every other pattern lands here, such as 0x0C (both 0x04 and 0x08 set) or
					// 0x24.
					ImpressoraFiscal.Logger.LogProperty(this, "Status", Cheque.StatusCheque.ChequeNaoOk, null);
					// Não ok
					return Cheque.StatusCheque.ChequeNaoOk;
				}
			}
		}


        /// <summary>
        /// Each property logs the access and stores or returns its field without checks, except
        /// LinhasOffset.
        /// </summary>
        public int NumeroBanco
        {
            get
            {
                ImpressoraFiscal.Logger.LogProperty(this, "NumeroBanco", numeroBanco, null);
                return this.numeroBanco;
            }
            set
            {
                ImpressoraFiscal.Logger.LogProperty(this, "NumeroBanco", null, value);
                this.numeroBanco = value;
            }
        }

        public decimal Valor
        {
            get
            {
                ImpressoraFiscal.Logger.LogProperty(this, "Valor", this.valor, null);
                return this.valor;
            }
            set
            {
                ImpressoraFiscal.Logger.LogProperty(this, "Valor", null, value);
                this.valor = value;
            }
        }


        public string Favorecido
        {
            get
            {
                ImpressoraFiscal.Logger.LogProperty(this, "Favorecido", this.favorecido, null);
                return this.favorecido;
            }
            set
            {
                ImpressoraFiscal.Logger.LogProperty(this, "Favorecido", null, value);
                this.favorecido = value;
            }
        }

        public string Cidade
        {
            get
            {
                ImpressoraFiscal.Logger.LogProperty(this, "Cidade", this.cidade, null);
                return this.cidade;
            }
            set
            {
                ImpressoraFiscal.Logger.LogProperty(this, "Cidade", null, value);
                this.cidade = value;
            }
        }

        public DateTime Data
        {
            get
            {
                ImpressoraFiscal.Logger.LogProperty(this, "Data", this.data, null);
                return this.data;
            }
            set
            {
                ImpressoraFiscal.Logger.LogProperty(this, "Data", null, value);
                this.data = value;
            }
        }

        public string Mensagem
        {
            get
            {
                ImpressoraFiscal.Logger.LogProperty(this, "Mensagem", this.mensagem, null);
                return this.mensagem;
            }
            set
            {
                ImpressoraFiscal.Logger.LogProperty(this, "Mensagem", null, value);
                this.mensagem = value;
            }
        }


        public bool ImpressaoVerso
        {
            get
            {
                ImpressoraFiscal.Logger.LogProperty(this, "ImpressaoVerso", this.impressaoVerso, null);
                return this.impressaoVerso;
            }
            set
            {
                ImpressoraFiscal.Logger.LogProperty(this, "ImpressaoVerso", null, value);
                this.impressaoVerso = value;
            }
        }

        public int LinhasOffset
        {
            get
            {
                ImpressoraFiscal.Logger.LogProperty(this, "LinhasOffset", this.linhasOffset, null);
                return this.linhasOffset;
            }
            set
            {
                ImpressoraFiscal.Logger.LogProperty(this, "LinhasOffset", null, value);
                // Only values from 1 to 34 are accepted. Any other value throws and leaves the
                // previous offset in place.
                if (value > 0 &&  value <35 )
                    this.linhasOffset = value;
                else 
                    throw new ParametroInvalidoException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido, "O valor deve ser maior que 0 e menor que 35!");
            }
        }

		
		/// <summary>
		/// Status referente ao cheque em impressão
		/// </summary>
		public enum StatusCheque: byte
		{
			/// <summary>
			/// The values run from 0 to 4 in declaration order, and the Status getter returns one
			/// of them.
			/// </summary>
			ImpressoraOK,  
			ChequeEmImpressao,
			ChequePosicionado,
			AguardandoCheque,
			ChequeNaoOk
		}


		/// <summary> 
		/// Estrutura de dados referente a posição do cheque no arquivo de configuração
		/// </summary>
		private struct Posicoes
		{
			/// <summary>
			/// The columns come from the first element after a bank's Cheque node and the lines
			/// from the element after it. All are single bytes, sent exactly as read.
			/// </summary>
			public byte colunaValorNumerico;
			public byte colunaExtenso1;
			public byte colunaExtenso2;
			public byte colunaFavorecido;
			public byte colunaCidade;
			public byte colunaDia;
			public byte colunaMes;
			public byte colunaAno;
			public byte LinhaValorNumerico;
			public byte LinhaExtenso1;
			public byte LinhaExtenso2;
			public byte LinhaFavorecido;
			public byte LinhaCidadeData;
		}

		public void ProgramarMoedaSingular(string nome)
		{
			ImpressoraFiscal.Logger.LogMethod(this, "ProgramarMoedaSingular", nome);

			if (this.comunicacao.ModeloImpressora != ModeloImpressora.MP20MI && this.comunicacao.ModeloImpressora != ModeloImpressora.MP40Th && this.comunicacao.ModeloImpressora != ModeloImpressora.MP6000)
				throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido);

			// A name longer than 19 characters throws before anything is sent. A shorter name is
			// padded on the right to 19.
			if (nome.Length>19)
				throw new ParametroInvalidoException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido);

			// Code 0x3A sets the singular currency name.
			Comando comando = new Comando((byte)0x3A,nome.PadRight(19,' '));
			comando.Origem = PririroException.OrigemException.Cheque;
			comunicacao.Envia(comando);
		}
		
		public void ProgramarMoedaPlural(string nome)
		{
			ImpressoraFiscal.Logger.LogMethod(this, "ProgramarMoedaPlural", nome);

			if (this.comunicacao.ModeloImpressora != ModeloImpressora.MP20MI && this.comunicacao.ModeloImpressora != ModeloImpressora.MP40Th && this.comunicacao.ModeloImpressora != ModeloImpressora.MP6000)
				throw new FiscalException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido);

			if (nome.Length>19)
				throw new ParametroInvalidoException(PririroException.OrigemException.Cheque, PririroException.CodigoErro.ParametroInvalido);

			// Same rules as ProgramarMoedaSingular, but with code 0x3B for the plural name.
			Comando comando = new Comando((byte)0x3B,nome.PadRight(19,' '));
			comando.Origem = PririroException.OrigemException.Cheque;
			comunicacao.Envia(comando);
		}
	}
}
