/*
 * Reads status, counters, totals, configuration and identity data from a fiscal printer by
 * building a Comando for each query, sending it over the ComunicacaoFiscal link and decoding the
 * reply with Recebe or RecebeBinario. Most properties follow one pattern: raise
 * ImpressoraFiscal.SkipEvent, choose the command bytes and reply size (often by
 * comunicacao.ConvenioNovo), send, parse, log and lower SkipEvent. Larger tables (aliquotas,
 * payment forms, departments, partial and non-ICMS totalizers, last Z data) are cached in static
 * fields shared by every instance until ToUpdate clears them. Model and firmware checks gate
 * several queries, and each read of VersaoFirmware or ModeloImpressora on this class sends its own
 * command to the printer.
 */
using System;
using Pririro.Fiscal;
using Pririro.Util;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Descrição resumida de Informacao.
	/// </summary>
	public sealed class Informacao
	{
		/// <summary>
		/// Compared for exact equality with the single reply byte of EpromConectada; any other byte
		/// value makes that property return false.
		/// </summary>
		private const byte EPROM_CONECTADA                = 0x55;
		/// <summary>
		/// Compared for exact equality with the single reply byte of IntervencaoTecnica; any other
		/// value means false.
		/// </summary>
		private const byte MODO_INTERVENCAO               = 0xAA;
		/// <summary>
		/// Truncamento reports true when the reply byte equals this value (zero) and false for
		/// every other byte.
		/// </summary>
		private const byte TRUNCAMENTO                    = 0;
		/// <summary>
		/// Whole-byte match for CorteProximoDocumento, not a bit test; it shares its value with
		/// ALINHAMENTO_ITEM_ESQUERDA but each is read from a different command.
		/// </summary>
		private const byte CORTE_PROXIMO_DOCUMENTO_HABILITADO = 0x30;
		/// <summary>
		/// Whole-byte match for AlinhamentoItemEsquerda's reply; any other value, including values
		/// with extra bits set, gives false.
		/// </summary>
		private const byte ALINHAMENTO_ITEM_ESQUERDA          = 0x30;
		/// <summary>
		/// Bit of the configuration byte returned by command {35, 0x4C}; it is declared here but no
		/// property in this class tests it.
		/// </summary>
		private const byte SENSOR_POUCO_PAPEL_HABILITADO      = 0x02;
		/// <summary>
		/// Bit tested with a mask in CancelamentoAutomaticoCupom2Horas; for a status byte of 0x06
		/// the mask gives 0x04, so the property reports true.
		/// </summary>
		private const byte CANCELAMENTO_CUPOM_2HORAS_HABILITADO = 0x04;
		/// <summary>
		/// Bit tested with a mask in DescontoISSQNHabilitado, read from the same {35, 0x4C} reply
		/// that the cancel and Z reduction properties use.
		/// </summary>
		private const byte DESCONTO_ISSQN_HABILITADO          = 0x08;
		/// <summary>
		/// Bit of the configuration byte apart from the cancel (0x04) and sensor (0x02) bits;
		/// ReducaoZAutomaticaHabilitada reports true only when it is clear.
		/// </summary>
		private const byte REDUCAOZ_AUTOMATICA_HABILITADA       = 0x10;
		/// <summary>
		/// Reply length in bytes used for the partial totalizers when comunicacao.ConvenioNovo is
		/// true, both in BuscarTotalizadoresParciais and when building TotalizadoresParciais.
		/// </summary>
		private const int TAMANHO_TOTALIZADORES_PARCIAIS_CONVENIO_85 = 436;
		/// <summary>
		/// Reply length used for the partial totalizers when ConvenioNovo is false; the same choice
		/// of constant must be made in both places so the parser gets the buffer size it expects.
		/// </summary>
		private const int TAMANHO_TOTALIZADORES_PARCIAIS_CONVENIO_156 = 219;

		/// <summary>
		/// Static caches are shared by every Informacao instance in the process: each is filled
		/// lazily on first read and stays until ToUpdate sets them all back to null.
		/// </summary>
		private static Aliquotas            aliquotas             = null;
		private static DadosReducaoZ        dadosReducao          = null;
		private static FormasPagamento      formas                = null;
		private static Departamentos        departamentos         = null;
		private static RelatoriosGerenciais relatoriosGerenciais  = null;
		private static TotalizadoresParciais totalizadoresParciais = null;
		private static TotalizadoresNaoSujeitosICMS totalizadoresNaoSujeitosICMS = null;
		/// <summary>
		/// Holds the non-ICMS totalizer table rearranged into three contiguous blocks (counters,
		/// descriptions, values); the three BuscarXxxTotalizadoresNaoSujeitosICMS methods slice it
		/// by offset.
		/// </summary>
		private static byte[]                totalizadoresNaoFiscais = null;
		/// <summary>
		/// Raw reply of the partial totalizers command, reused by both TotalizadoresParciais and
		/// BuscarValorTotalizadoresTributados so the printer is queried once per cache cycle.
		/// </summary>
		private static byte[]				 buscaTotalizadoresParciais = null;


		/// <summary>
		/// Printer facade used to reach printer.Informacao for firmware checks and for calling
		/// ToUpdate; set once by the constructor.
		/// </summary>
		ImpressoraFiscal printer = null;
		/// <summary>
		/// Link that sends every Comando and yields the reply; its ConvenioNovo flag picks command
		/// codes and reply sizes across the class.
		/// </summary>
		ComunicacaoFiscal comunicacao = null;

		/// <summary>
		/// Only stores the two references; no printer traffic happens until a property is read.
		/// </summary>
		internal Informacao(ComunicacaoFiscal comunicacao, ImpressoraFiscal printer)
		{
			this.comunicacao = comunicacao;
			this.printer = printer;
		}

		#region Status

		/// <summary>
		/// Retorna o estado atual da impressora. Ela é utilizada no tratamento de erros:
		/// - IMPRESSORA OFFLINE;
		/// - SEM RESPOSTA DA IMPRESSORA;
		/// - IMPRESSORA COM FALTA DE PAPEL;
		/// - IMPRESSORA COM ERRO NO CORTADOR;
		/// - IMPRESSORA COM TAMPA ABERTA;
		/// </summary>
		internal StatusImpressora CurrentStatus
		{
			// Sends the one-byte command 19 with no output parameters, so the result is just the
			// status that Envia decodes from the printer's answer.
			get 
			{
				// SkipEvent is raised before sending and lowered after logging, around every query
				// in this class, so the status read happens with events suppressed.
				ImpressoraFiscal.SkipEvent = true;
				Comando comando = new Comando((byte)19);
				comando.Origem = PririroException.OrigemException.Informacao;
				comando.Log = new LogField("CurrentStatus", this);
				StatusImpressora retorno = comunicacao.Envia(comando);
				ImpressoraFiscal.Logger.LogProperty(this, "CurrentStatus", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}
		
		#endregion

		#region Informacoes

		/// <summary>
		/// Retorna o estado atual da impressora e informa outras condições.
		/// Ela é utilizada no tratamento de erros:
		/// - IMPRESSORA OFFLINE;
		/// - SEM RESPOSTA DA IMPRESSORA;
		/// - IMPRESSORA COM FALTA DE PAPEL;
		/// - IMPRESSORA COM ERRO NO CORTADOR;
		/// - IMPRESSORA COM TAMPA ABERTA;
		/// 
		/// Aviso de pouco papel;
		/// Cupom Fiscal Aberto;
		/// Em Horario de Verão;
		/// Já houve redução Z;
		/// Memória fiscal lotada;
		/// </summary>
		internal StatusImpressora EstadoAtual
		{
			// Builds on the status returned by Envia and adds extra flags decoded from one reply
			// byte of command {35, 17}.
			get 
			{
				ImpressoraFiscal.SkipEvent = true;
				Comando comando = new Comando((byte)35, (byte)17);
				comando.Origem = PririroException.OrigemException.Informacao;
				// The reply is one raw byte read as a bit field, so it is requested in ASC form
				// and taken with RecebeBinario rather than parsed as a number.
				comando.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
				comando.Log = new LogField("EstadoAtual", this);

				StatusImpressora retorno = comunicacao.Envia(comando);
				byte[] stringRetorno = comunicacao.RecebeBinario(0);
				// Only bits 1, 4, 8 and 128 are mapped; for a byte of 0x09 the status gains
				// CupomFiscalAberto and JaHouveReducaoZ, and bits 2, 16, 32 and 64 are ignored.
				if ((stringRetorno[0] & 1) != 0)
				{
					retorno.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
				}

				if ((stringRetorno[0] & 4) != 0)
				{
					retorno.AdicionaStatus(StatusImpressora.InfoStatus.EmHorarioDeVerao);
				}

				if ((stringRetorno[0] & 8) != 0)
				{
					retorno.AdicionaStatus(StatusImpressora.InfoStatus.JaHouveReducaoZ);
				}

				if ((stringRetorno[0] & 128) != 0)
				{
					retorno.AdicionaStatus(StatusImpressora.InfoStatus.MemoriaFiscalLotada);
				}
				
				ImpressoraFiscal.Logger.LogProperty(this, "EstadoAtual", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o tipo da impressora em uso.
		/// </summary>
		internal ImpressoraFiscal.TipoDeImpressora TipoImpressora
		{
			// Computes a number from three reply bytes and casts it to TipoDeImpressora, so the
			// enum values must line up with the numbers built below.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				Comando comando = new Comando((byte)35, (byte)0xFD);
				comando.Origem = PririroException.OrigemException.Informacao;
				comando.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 3, ParametroRetorno.TipoFormato.ASC)};
				comando.Log = new LogField("TipoImpressora", this);

				comunicacao.Envia(comando);
				byte[] tipo = comunicacao.RecebeBinario(0);
				// Starts at 1 and is reset to 5 when the first byte is zero, then adds 2 and 1 for
				// zero second and third bytes: {0,0,0} gives 8, {1,0,1} gives 3, all non-zero
				// gives 1, so the range is 1 to 8.
				int valorRetorno = 1;
				if(tipo[0] == 0)
					valorRetorno = 5;
				if(tipo[1] == 0)
					valorRetorno += 2;
				if(tipo[2] == 0)
					valorRetorno += 1;
				ImpressoraFiscal.Logger.LogProperty(this, "TipoImpressora", valorRetorno);
				ImpressoraFiscal.SkipEvent = false;
				return (ImpressoraFiscal.TipoDeImpressora)valorRetorno;
			}
		}

		/// <summary>
		/// Retiorna o estado da impressora em relação à papel/tampa/erro cortador.
		/// </summary>
		internal short StatusExtendido
		{
			// Returns the first raw reply byte of command {35, 65} widened to short, so the caller
			// receives the whole byte and must test its bits itself.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 65};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("StatusExtendido", this);

				comunicacao.Envia(comandoExtendido);
				// Uses the parameterless RecebeBinario, unlike most single-byte queries here that
				// pass index 0; only retorno[0] is used either way.
				byte[] retorno = comunicacao.RecebeBinario();
				ImpressoraFiscal.Logger.LogProperty(this, "StatusExtendido", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return Convert.ToInt16(retorno[0]);
			}
		}

		/// <summary>
		/// Retorna o subtotal do Cupom Fiscal atualmente aberto.
		/// </summary>
		public decimal SubTotal
		{
			// Reads the open coupon subtotal from command 29 as a 7-byte BCD value and scales it
			// by 100, so a received "12345" becomes 123.45.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				Comando comando = new Comando((byte)29);
				comando.Origem = PririroException.OrigemException.Informacao;
				comando.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 7, ParametroRetorno.TipoFormato.BCD)};
				comando.Log = new LogField("SubTotal", this);

				comunicacao.Envia(comando);
				string retorno = comunicacao.Recebe(0);
				ImpressoraFiscal.Logger.LogProperty(this, "SubTotal", retorno);
				ImpressoraFiscal.SkipEvent = false;
				// decimal.Parse is not wrapped in try/catch here, so a malformed reply throws to
				// the caller and SkipEvent is not lowered.
				return decimal.Parse(retorno)/100;
			}
		}

		/// <summary>
		/// Retornas as Aliquotas.
		/// </summary>
		public Aliquotas Aliquotas
		{
			// Lazily builds the Aliquotas object from three separate reads: the rate table, the
			// taxed totalizer values and the ISS flags.
			get
			{
				if (aliquotas == null)
				{
					// Opening log entry and SkipClosing are only set on a cache miss, while LogGet
					// and the flag resets below run on every read.
					ImpressoraFiscal.Logger.LogProperty(this, "Aliquotas", null);
					ImpressoraFiscal.Logger.SkipClosing = true;
					ImpressoraFiscal.SkipEvent = true;
					byte[] tabelaAliquotas = BuscarAliquotas();
					// This call reuses the cached partial totalizers buffer, so reading Aliquotas
					// also fills buscaTotalizadoresParciais for TotalizadoresParciais.
					decimal[] valorTotalizadoresTributados = BuscarValorTotalizadoresTributados();
                    byte[] flagAliquotasISS = BuscarFlagAliquotasISS();
					aliquotas = new Aliquotas(tabelaAliquotas, valorTotalizadoresTributados, flagAliquotasISS);
				}

				ImpressoraFiscal.Logger.LogGet(aliquotas);
				ImpressoraFiscal.Logger.SkipClosing = false;
				ImpressoraFiscal.SkipEvent = false;
				return aliquotas;
			}
		}

		/// <summary>
		/// Retorna os Totalizadores Parciais.
		/// </summary>
		public TotalizadoresParciais TotalizadoresParciais
		{
			// Lazily builds TotalizadoresParciais from the raw reply of
			// BuscarTotalizadoresParciais, passing the reply size for the active protocol so the
			// parser knows its layout.
			get
			{
				if (totalizadoresParciais == null)
				{
					ImpressoraFiscal.Logger.LogProperty(this, "TotalizadoresParciais", null);
					ImpressoraFiscal.Logger.SkipClosing = true;
					ImpressoraFiscal.SkipEvent = true;
					byte[] busca = BuscarTotalizadoresParciais();
					
					// The size constant chosen here must match the one BuscarTotalizadoresParciais
					// used to request the data, which depends on the same ConvenioNovo flag.
					if (comunicacao.ConvenioNovo)
					{
						totalizadoresParciais = new TotalizadoresParciais(this, busca, TAMANHO_TOTALIZADORES_PARCIAIS_CONVENIO_85);
					}
					else
						totalizadoresParciais = new TotalizadoresParciais(this, busca, TAMANHO_TOTALIZADORES_PARCIAIS_CONVENIO_156);
				}

				ImpressoraFiscal.Logger.LogGet(totalizadoresParciais);
				ImpressoraFiscal.Logger.SkipClosing = false;
				ImpressoraFiscal.SkipEvent = false;
				return totalizadoresParciais;
			}
		}
				
		/// <summary>
		/// Retorna os dados da Redução Z.
		/// </summary>
		public DadosReducaoZ DadosUltimaReducao
		{
			// Fetches and caches the last Z reduction record; the command and reply length differ
			// between the two protocol modes, and some printers raise an execution error that is
			// tolerated.
			get
			{
				if (dadosReducao == null)
				{
					ImpressoraFiscal.SkipEvent = true;

					byte[] comando;
					int tamanhoRetorno;
					// With ConvenioNovo the request is the single byte 88 with
					// DadosReducaoZ.TAMANHO_RETORNO_CONVENIO_85; otherwise it is {62, 55} with the
					// _156 length, and DadosReducaoZ receives that same length.
					if (comunicacao.ConvenioNovo)
					{
						comando = new byte[] {88};
						tamanhoRetorno = DadosReducaoZ.TAMANHO_RETORNO_CONVENIO_85;
					}
					else
					{
						comando = new byte[] {62, 55};
						tamanhoRetorno = DadosReducaoZ.TAMANHO_RETORNO_CONVENIO_156;
					}
					Comando comandoExtendido = new Comando(comando);
					// PosicaoST1.Fim is set on most extended queries here; it tells Comando where
					// the status byte sits relative to the data in the reply.
					comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, tamanhoRetorno, ParametroRetorno.TipoFormato.ASC)};
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;
					comandoExtendido.Log = new LogField("DadosUltimaReducao", this);

					byte[] retorno = null;
					try
					{

						comunicacao.Envia(comandoExtendido);
						retorno = comunicacao.RecebeBinario();
					}
					catch (Pririro.Fiscal.ECF.FiscalException e)
					{
						// Any FiscalException other than ErroExecucao is rethrown at once; for
						// ErroExecucao the reply is still read, and the error is swallowed only
						// for firmware "0100"/"010000" or MP25 and MP25FI models.
						if (e.Codigo != PririroException.CodigoErro.ErroExecucao)
						{
							throw;
						}
						// The reply is read before deciding whether to rethrow, so a successful
						// fallback leaves retorno filled with whatever data came back with the
						// error.
						retorno = comunicacao.RecebeBinario();
						// Each VersaoFirmware and ModeloImpressora access here sends its own
						// command; VersaoFirmware pads to six digits, so a four-digit "0100" reply
						// is compared as "010000".
						if (this.VersaoFirmware.CompareTo("0100") != 0 && this.VersaoFirmware.CompareTo("010000") != 0 && ModeloImpressora != ModeloImpressora.MP25 && ModeloImpressora != ModeloImpressora.MP25FI)
						{
							throw;
						}
					}
				
					// A rethrown exception skips this line, so the cache stays null and the next
					// read queries the printer again.
					dadosReducao = new DadosReducaoZ(this, printer, retorno, tamanhoRetorno);
				}

				ImpressoraFiscal.Logger.LogProperty(this, "DadosUltimaReducao", dadosReducao);
				ImpressoraFiscal.SkipEvent = false;
				return dadosReducao;
			}
		}

		/// <summary>
		/// Retorna o numero de serie da impressora.
		/// </summary>
		public string NumeroSerie
		{
			// Reads the serial number; ConvenioNovo uses {35, 0x28} with 20 characters, otherwise
			// {35, 0} with 15, and the result is padded to 20 spaces in both cases.
			get
			{
				ImpressoraFiscal.SkipEvent = true;

				byte[] comando;
				int tamanhoRetorno;
				if (comunicacao.ConvenioNovo)
				{
					comando = new byte[] {35, 0x28};
					tamanhoRetorno = 20;
				}
				else
				{
					comando = new byte[] {35, 0};
					tamanhoRetorno = 15;
				}
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, tamanhoRetorno, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroSerie", this);

				comunicacao.Envia(comandoExtendido);
				string retorno = null;
				retorno = comunicacao.Recebe();
				try
				{
					// Padding gives callers a fixed 20-character string regardless of protocol; a
					// null reply throws inside the try and is returned as null.
					retorno = retorno.PadRight(20, ' ');
				}
				catch{}

				ImpressoraFiscal.Logger.LogProperty(this, "NumeroSerie", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna a versão de/ Firmware da impressora.
		/// </summary>
		public string VersaoFirmware
		{
			// Returns the firmware version as a six-digit string; the new protocol asks for 3 BCD
			// bytes and the old one for 2, giving six or four digits before padding.
			get
			{
				ImpressoraFiscal.SkipEvent = true;

				byte[] comando;
				int tamanhoRetorno;
				if (comunicacao.ConvenioNovo)
				{
					comando = new byte[] {35, 0x29};
					tamanhoRetorno = 3;
				}
				else 
				{
					comando = new byte[] {35, 0x01};
					tamanhoRetorno = 2;
				}
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, tamanhoRetorno, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("VersaoFirmware", this);

				comunicacao.Envia(comandoExtendido);
				string retorno = null;
				retorno = comunicacao.Recebe();
				try
				{
					// Right-padding with '0' lets the many CompareTo checks against six-digit
					// strings such as "010002" work for both reply sizes, e.g. a reply "0102"
					// becomes "010200".
					retorno = retorno.PadRight(6, '0');
				}
				catch{}
				ImpressoraFiscal.Logger.LogProperty(this, "VersaoFirmware", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o Grande Total.
		/// </summary>
		public decimal GrandeTotal
		{
			// Reads the grand total as a 9-byte BCD value from {35, 3} and divides it by 100; a
			// parse failure leaves 0.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 3};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 9, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("GrandeTotal", this);

				comunicacao.Envia(comandoExtendido);
				decimal retorno = 0;
				try
				{
					// Division by 100 turns the integer count of cents into currency, so "150000"
					// gives 1500.00.
					retorno = decimal.Parse(comunicacao.Recebe());
					retorno /= 100;
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "GrandeTotal", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o valor total de cancelamentos realizados.
		/// </summary>
		public decimal Cancelamentos
		{
			// Same fetch-and-scale pattern as GrandeTotal but with 7 BCD bytes from {35, 4}; a
			// reply that fails to parse yields 0 instead of an exception.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 4};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 7, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("Cancelamentos", this);

				comunicacao.Envia(comandoExtendido);
				decimal retorno = 0;
				try
				{
					retorno = decimal.Parse(comunicacao.Recebe());
					retorno /= 100;
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "Cancelamentos", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o valor total de descontos realizados.
		/// </summary>
		public decimal Descontos
		{
			// Reads the discounts total from {35, 5} as 7 BCD bytes divided by 100, returning 0
			// when the text cannot be parsed.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 5};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 7, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("Descontos", this);

				comunicacao.Envia(comandoExtendido);
				decimal retorno = 0;
				try
				{
					retorno = decimal.Parse(comunicacao.Recebe());
					retorno /= 100;
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "Descontos", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o numero de cupom atual.
		/// </summary>
		public int NumeroCupom
		{
			// Uses the plain command 30 with a 3-byte BCD reply; the digits are parsed as an int,
			// and a parse failure returns 0.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				Comando comando = new Comando((byte)30);
				comando.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 3, ParametroRetorno.TipoFormato.BCD)};
				comando.Origem = PririroException.OrigemException.Informacao;
				comando.Log = new LogField("NumeroCupom", this);

				comunicacao.Envia(comando);
				int retorno = 0;
				try
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroCupom", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o número de operações não fiscais obtidas até o momento.
		/// </summary>
		public int NumeroOperacoesNaoFiscais
		{
			// Counter read from {35, 7}, 3 BCD bytes parsed as int; unparsable text yields 0.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 7};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 3, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroOperacoesNaoFiscais", this);

				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroOperacoesNaoFiscais", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o número de cupons cancelados até o momento.
		/// </summary>
		public int NumeroCuponsCancelados
		{
			// Counter read from {35, 8}, 2 BCD bytes, so at most four digits; unparsable text
			// yields 0.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 8};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroCuponsCancelados", this);

				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroCuponsCancelados", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o número de Reduções Z já realizadas.
		/// </summary>
		public int NumeroReducoes
		{
			// Counter from {35, 9}, 2 BCD bytes parsed as int, with 0 on a parse failure.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 9};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroReducoes", this);

				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try 
				{ 
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroReducoes", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o número de Intervenções Técnicas já realizadas.
		/// </summary>
		public int NumeroIntervencoes
		{
			// Counter from {35, 10}, 2 BCD bytes parsed as int, with 0 on a parse failure.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 10};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroIntervencoes", this);

				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try 
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroIntervencoes", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o número de Substituições de Proprietário já realizadas.
		/// </summary>
		public int NumeroSubstituicoesProprietario
		{
			// Counter from {35, 11}, 2 BCD bytes parsed as int, with 0 on a parse failure.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 11};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroSubstituicoesProprietario", this);

				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try 
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroSubstituicoesProprietario", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o número do último item vendido.
		/// </summary>
		public int NumeroUltimoItemVendido
		{
			// Counter from {35, 12}, 2 BCD bytes parsed as int, with 0 on a parse failure.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 12};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroUltimoItemVendido", this);

				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try 
				{ 
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroUltimoItemVendido", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna as 6 linhas do cabeçalho do ECF.
		/// </summary>
		public string ClicheProprietario
		{
			// Reads the 186-byte header (six lines of 31 columns), strips escape sequences and
			// bytes equal to 1, and converts the rest to a string.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 13};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 6 * 31, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("ClicheProprietario", this);

				comunicacao.Envia(comandoExtendido);
				// The buffer is edited in place below, so the escape removal changes bytes the
				// loop has not reached yet.
				byte[] cabecalho = comunicacao.RecebeBinario();

				// The output buffer keeps the fixed 186-byte size; slots left unfilled after
				// removed bytes stay zero at the end.
				byte[] retorno = new byte[186]; // 6 linhas x 31 colunas
				int i = 0, cont = 0;
				// Scanning stops at the first NUL or the end of the reply, so text after a NUL is
				// dropped.
				for (; i < cabecalho.Length && cabecalho[i] != (byte)'\0'; i++)
				{
					// An ESC byte and the byte after it become spaces; when that next byte is 'W'
					// or '-', the byte after that also becomes a space, so ESC 'W' '1' 'A' turns
					// into three spaces followed by 'A'.
					if (cabecalho[i] == (byte)ComunicacaoFiscal.TabelaASC.ESC) // limpeza de formatacoes que nao fazem mais sentido
					{
						if (i + 1 < cabecalho.Length && (cabecalho[i + 1] == (byte)'W' || cabecalho[i + 1] == (byte)'-') && i + 2 < cabecalho.Length)
							cabecalho[i + 2] = (byte)' ';
						if (i + 1 < cabecalho.Length)
							cabecalho[i + 1] = (byte)' ';
						cabecalho[i] = (byte)' ';
					}
					// Bytes equal to 1 are left out and the write index does not advance, so the
					// remaining text shifts left by one per skipped byte.
					if (cabecalho[i] != (byte)1)
						retorno[cont++] = cabecalho[i];					
				}

				string resultado = Conversoes.ArrayToString(retorno);
				ImpressoraFiscal.Logger.LogProperty(this, "ClicheProprietario", resultado);
				ImpressoraFiscal.SkipEvent = false;
				return resultado;
			}
		}

		/// <summary>
		/// Retorna o Número do Caixa (PDV).
		/// </summary>
		public int NumeroCaixa
		{
			// Counter from {35, 14}, 2 BCD bytes parsed as int, with 0 on a parse failure.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 14};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroCaixa", this);

				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try 
				{ 
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroCaixa", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o Número da Loja (pat PDV).
		/// </summary>
		public int NumeroLoja
		{
			// Counter from {35, 15}, 2 BCD bytes parsed as int, with 0 on a parse failure.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 15};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroLoja", this);

				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try 
				{ 
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroLoja", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o Símbolo de moeda atual.
		/// </summary>
		public string SimboloMoeda
		{
			// Reads two ASC characters from {35, 16} and returns them without trimming or parsing.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 16};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("SimboloMoeda", this);

				comunicacao.Envia(comandoExtendido);
				string retorno = null;
				retorno = comunicacao.Recebe();
				ImpressoraFiscal.Logger.LogProperty(this, "SimboloMoeda", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna a venda bruta do ECF.
		/// </summary>
		public decimal VendaBruta
		{
			// Derives the gross sale from two other reads instead of a dedicated command: the
			// current grand total minus the grand total stored in the last Z reduction.
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "VendaBruta", null);
				ImpressoraFiscal.Logger.SkipClosing = true;
				ImpressoraFiscal.SkipEvent = true;
				
				// Reading GrandeTotal sends a command; if it yields 0 (including a parse failure)
				// the Z data is not fetched and the result is 0.
				decimal grandeTotal = GrandeTotal;
				decimal  vendaBruta = 0;
				if(grandeTotal != 0)
				{
					// Uses the cached DadosUltimaReducao, so a stale cache gives a stale
					// subtraction until ToUpdate runs.
					decimal vendaBruta1 = DadosUltimaReducao.GrandeTotal;
					vendaBruta = grandeTotal - vendaBruta1;
					// The difference equals the grand total only when the last Z grand total is
					// zero; that case is reported as 0, e.g. 1500.00 minus 1200.00 gives 300.00,
					// but 1500.00 minus 0 gives 0.
					if(vendaBruta == grandeTotal)
					{
						vendaBruta = 0;
					}
				}
				ImpressoraFiscal.SkipEvent = false;
					
				ImpressoraFiscal.Logger.LogGet(vendaBruta);
				ImpressoraFiscal.Logger.SkipClosing = false;
				return vendaBruta;
			}
		}

		/// <summary>
		/// Retorna o tempo que a impressora esta ligada.
		/// </summary>
		public TimeSpan TempoLigada
		{
			// Reads a 2-byte BCD count of minutes from {35, 18} and splits it into hours and
			// minutes.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 18};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("TempoLigada", this);
				
				comunicacao.Envia(comandoExtendido);
				TimeSpan retorno = new TimeSpan(0, 0, 0);
				try
				{
					string resultado = comunicacao.Recebe();
					// The count is parsed twice and split with / and % 60: 135 becomes 2 hours 15
					// minutes; a parse failure leaves a zero TimeSpan.
					retorno = new TimeSpan((int.Parse(resultado))/60, (int.Parse(resultado))%60, 0);
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "TempoLigada", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o tempo em que a impressora esta imprimindo.
		/// </summary>
		public TimeSpan TempoImprimindo
		{
			// Same minute-count decoding as TempoLigada but from {35, 19}; 61 gives 1 hour 1
			// minute.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 19};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("TempoImprimindo", this);
				
				comunicacao.Envia(comandoExtendido);
				TimeSpan retorno = new TimeSpan(0, 0, 0);
				try
				{
					string resultado = comunicacao.Recebe();
					retorno = new TimeSpan((int.Parse(resultado))/60, (int.Parse(resultado))%60, 0);
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "TempoImprimindo", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}	
		}

		/// <summary>
		/// Retorna verdadeiro se existe intervenção técnica.
		/// </summary>
		public bool IntervencaoTecnica
		{	
			// True only when the single reply byte of {35, 20} equals MODO_INTERVENCAO exactly.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 20};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("IntervencaoTecnica", this);

				comunicacao.Envia(comandoExtendido);
				byte[] status = comunicacao.RecebeBinario(0);
				bool retorno;
				if (status[0] == Informacao.MODO_INTERVENCAO)
				{
					retorno = true;
				}
				else
				{
					retorno = false;
				}
				
				ImpressoraFiscal.Logger.LogProperty(this, "IntervencaoTecnica", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}
	
		/// <summary>
		/// Retorna verdadeiro se existe eprom conectada na impressora.
		/// </summary>
		public bool EpromConectada
		{
			// True only when the single reply byte of {35, 21} equals EPROM_CONECTADA exactly.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 21};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("EpromConectada", this);

				comunicacao.Envia(comandoExtendido);
				byte[] status = comunicacao.RecebeBinario(0);
				bool retorno;
				if (status[0] == Informacao.EPROM_CONECTADA)
				{
					retorno = true;
				}
				else
				{
					retorno = false;
				}
				
				ImpressoraFiscal.Logger.LogProperty(this, "EpromConectada", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
			
		}
		
		/// <summary>
		/// Retorna a data e a hora atual da impressora.
		/// </summary>
		public DateTime DataHoraAtual
		{
			// Reads 6 BCD bytes from {35, 23} as a 12-digit DDMMYYhhmmss string and builds a
			// DateTime with the year prefixed by "20".
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 23};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 6, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("DataHoraAtual", this);
				
				comunicacao.Envia(comandoExtendido);
				// Default returned when the reply cannot be parsed or forms an invalid date, since
				// the try below swallows every exception.
				DateTime dataHoraConvertida = new DateTime(1,1,1,0,0,0);
				try
				{
					string dataHora = null;
					dataHora = comunicacao.Recebe();
				
					// Fields are taken in reply order: day at 0, month at 2, two-digit year at 4
					// prefixed with "20", then hour at 6, minute at 8 and second at 10.
					dataHoraConvertida = new DateTime(int.Parse("20" + dataHora.Substring(4,2)),
						int.Parse(dataHora.Substring(2,2)),
						int.Parse(dataHora.Substring(0,2)),
						int.Parse(dataHora.Substring(6,2)),
						int.Parse(dataHora.Substring(8,2)),
						int.Parse(dataHora.Substring(10,2)));
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "DataHoraAtual", dataHoraConvertida);
				ImpressoraFiscal.SkipEvent = false;
				return dataHoraConvertida;
			}
		}

		/// <summary>
		/// Retorna os valores dos Totalizadores Não Sujeitos ICMS (Fiscais Não Tributados e Outros).
		/// </summary>
		public TotalizadoresNaoSujeitosICMS TotalizadoresNaoSujeitosICMS
		{
			// Lazily builds the non-ICMS totalizers from three slices of one cached table, passing
			// the number of records per block for the active protocol.
			get
			{
				if (totalizadoresNaoSujeitosICMS == null)
				{
					ImpressoraFiscal.Logger.LogProperty(this, "TotalizadoresNaoSujeitosICMS", null);
					ImpressoraFiscal.Logger.SkipClosing = true;
					ImpressoraFiscal.SkipEvent = true;
					
					// 50 records in the old protocol and 30 in the new one; the same counts size
					// the counter, description and value slices in the Buscar methods.
					int tamanhoPorBloco = 50;
					if (comunicacao.ConvenioNovo)
					{
						tamanhoPorBloco = 30;
					}

					// Arguments evaluate left to right, so the description call fills the shared
					// static table and the value and counter calls reuse it without new printer
					// traffic.
					totalizadoresNaoSujeitosICMS = new TotalizadoresNaoSujeitosICMS(BuscarDescricaoTotalizadoresNaoSujeitosICMS(), BuscarValorTotalizadoresNaoSujeitosICMS(), BuscarContadoresTotalizadoresNaoSujeitosICMS(), tamanhoPorBloco);
				}

				ImpressoraFiscal.Logger.LogGet(totalizadoresNaoSujeitosICMS);
				ImpressoraFiscal.Logger.SkipClosing = false;
				ImpressoraFiscal.SkipEvent = false;
				return totalizadoresNaoSujeitosICMS;
			}
		}

		/// <summary>
		/// Retorna Data e hora da última redução Z
		/// </summary>
		public DateTime DataHoraUltimaReducao
		{
			// Same 12-digit DDMMYYhhmmss decoding as DataHoraAtual, applied to the reply of {35,
			// 26}.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 26};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 6, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("DataHoraUltimaReducao", this);
				
				comunicacao.Envia(comandoExtendido);
				// Returned unchanged when the reply cannot be turned into a valid date.
				DateTime dataHoraConvertida = new DateTime(1,1,1,0,0,0);
				try
				{
					string dataHora = null;
					dataHora = comunicacao.Recebe();
				
					dataHoraConvertida = new DateTime(
						int.Parse("20" + dataHora.Substring(4,2)), 
						int.Parse(dataHora.Substring(2,2)),
						int.Parse(dataHora.Substring(0,2)),
						int.Parse(dataHora.Substring(6,2)),
						int.Parse(dataHora.Substring(8,2)),
						int.Parse(dataHora.Substring(10,2)));
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "DataHoraUltimaReducao", dataHoraConvertida);
				ImpressoraFiscal.SkipEvent = false;
				return dataHoraConvertida;
			}
		}

		/// <summary>
		/// Retorna a Data do Movimento Atual.
		/// </summary>
		public DateTime DataMovimento
		{
			// Reads a 3-byte BCD date DDMMYY from {35, 27}; an all-zero reply "000000" returns the
			// default date without attempting a parse.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 27};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 3, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("DataMovimento", this);
				
				comunicacao.Envia(comandoExtendido);
				DateTime dataRetornar = new DateTime(1,1,1,0,0,0);
				try
				{
					string data = null;
					data = comunicacao.Recebe();
					if(data.CompareTo("000000") != 0)
					{
						// Year is the two digits at position 4 prefixed with "20", month at 2 and
						// day at 0; an impossible date throws and is caught, leaving the default.
						dataRetornar = new DateTime(int.Parse("20" + data.Substring(4,2)),int.Parse(data.Substring(2,2)), int.Parse(data.Substring(0,2)));
					}
				}
				catch {}

				ImpressoraFiscal.Logger.LogProperty(this, "DataMovimento", dataRetornar);
				ImpressoraFiscal.SkipEvent = false;
				return dataRetornar;
			}
		}

		/// <summary>
		/// Retorna verdadeiro caso opção truncamento estiver ativa, falso caso contrario.
		/// </summary>
		public bool Truncamento
		{
			// True when the reply byte of {35, 28} equals TRUNCAMENTO (zero), false for any other
			// byte.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 28};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("Truncamento", this);

				comunicacao.Envia(comandoExtendido);

				byte[] status = comunicacao.RecebeBinario(0);
				bool retorno;
				if (status[0] == Informacao.TRUNCAMENTO)
				{
					retorno = true;
				}
				else
				{
					retorno = false;
				}
				
				
				ImpressoraFiscal.Logger.LogProperty(this, "Truncamento", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o valor total de Acrescimos.
		/// </summary>
		public decimal Acrescimos
		{
			// Reads the surcharge total from {35, 30}, 7 BCD bytes divided by 100; parse failure
			// gives 0.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 30};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 7, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("Acrescimos", this);

				comunicacao.Envia(comandoExtendido);
				decimal retorno = 0;
				try
				{
					retorno = decimal.Parse(comunicacao.Recebe());
					retorno /= 100;
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "Acrescimos", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o numero de bilhetes de passagem emitidos.
		/// </summary>
		public int NumeroBilhetesPassagemEmitidos
		{
			// Counter from {35, 31}, 3 BCD bytes parsed as int, with 0 on a parse failure.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 31};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 3, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroBilhetesPassagemEmitidos", this);

				comunicacao.Envia(comandoExtendido);

				int retorno = 0;
				try 
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroBilhetesPassagemEmitidos", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o as formas de pagamento utilizadas nas operações não fiscais.
		/// </summary>
		public FormasPagamento FormasPagamento
		{
			// Fetches and caches the payment form table; the command and reply size (620 or 1925
			// bytes) depend on ConvenioNovo, and FormasPagamento is told the size to parse it.
			get
			{
				if (formas == null)
				{
					// SkipEvent is raised and lowered only on a cache miss; a cached read just
					// logs and returns.
					ImpressoraFiscal.SkipEvent = true;
					byte[] comando;
					int tamanhoRetorno;
					if (comunicacao.ConvenioNovo)
					{
						comando = new byte[]{35, 0x31};
						tamanhoRetorno = 620;
					}
					else 
					{
						comando = new byte[]{35, 32};
						tamanhoRetorno = 1925;
					}
					Comando comandoExtendido = new Comando(comando);
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;	
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, tamanhoRetorno, ParametroRetorno.TipoFormato.ASC)};
					comandoExtendido.Log = new LogField("FormasPagamento", this);
					
					comunicacao.Envia(comandoExtendido);
					// The raw bytes go straight into FormasPagamento, so the buffer length must
					// match tamanhoRetorno for that class to read it.
					byte[] retorno = comunicacao.RecebeBinario(0);
					
					formas = new FormasPagamento(retorno, tamanhoRetorno);

					ImpressoraFiscal.SkipEvent = false;
				}
				ImpressoraFiscal.Logger.LogProperty(this, "FormasPagamento", formas);
				return formas;
			}
		}

		/// <summary>
		/// Retorna os departamentos programados no ECF.
		/// </summary>
		public Departamentos Departamentos
		{
			get
			{
				// Departments are only supported on MP20 and MP20FI; every other model gets
				// ImpressoraNaoSuportaComando before the cache is checked.
				if (comunicacao.ModeloImpressora != ModeloImpressora.MP20 && comunicacao.ModeloImpressora != ModeloImpressora.MP20FI)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				if (departamentos == null)
				{
					ImpressoraFiscal.SkipEvent = true;
					Comando comandoExtendido = new Comando((byte)35, (byte)34);
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				
					// Reply length comes from Departamentos.TAMANHO_RESPOSTA_IMPRESSORA so the
					// parser and the request agree on size.
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, Departamentos.TAMANHO_RESPOSTA_IMPRESSORA, ParametroRetorno.TipoFormato.ASC)};
					comandoExtendido.Log = new LogField("Departamentos", this);
					
					comunicacao.Envia(comandoExtendido);
					byte[] depRetorno = comunicacao.RecebeBinario(0);

					departamentos = new Departamentos(depRetorno);

					ImpressoraFiscal.SkipEvent = false;
				}
				ImpressoraFiscal.Logger.LogProperty(this, "Departamentos", departamentos);
				return departamentos;
			}
		}

		/// <summary>
		/// Retorna o CNPJ cadastrado na impressora.
		/// </summary>
		public string CNPJ
		{
			// In the new protocol reads 20 characters from {35, 0x2A}; in the old one reads 33
			// characters from {35, 2}, a reply it shares with InscricaoEstadual.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando;
				int tamanhoRetorno;
				if (comunicacao.ConvenioNovo)
				{
					comando = new byte[]{35, 0x2A};
					tamanhoRetorno = 20;
				}
				else
				{
					comando = new byte[]{35, 2};
					tamanhoRetorno = 33;
				}
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, tamanhoRetorno, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("CNPJ", this);

				comunicacao.Envia(comandoExtendido);
				string retorno = null;
				retorno = comunicacao.Recebe();
				// The old 33-character reply holds the CNPJ in its first 18 characters: removing
				// 15 characters from position 18 keeps positions 0 to 17, then padding restores a
				// width of 20.
				if (!comunicacao.ConvenioNovo)
				{
					retorno = retorno.Remove(18, 15);
					retorno = retorno.PadRight(20,' ');
				}
				ImpressoraFiscal.Logger.LogProperty(this, "CNPJ", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna a Inscrição Estadual cadastrada na impressora.
		/// </summary>
		public string InscricaoEstadual
		{
			// Reads the state registration; with the old protocol it sends the same {35, 2}
			// request as CNPJ and keeps the other part of the reply.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando;
				int tamanhoRetorno;
				if (comunicacao.ConvenioNovo)
				{
					comando = new byte[]{35, 0x2B};
					tamanhoRetorno = 20;
				}
				else
				{
					comando = new byte[]{35, 2};
					tamanhoRetorno = 33;
				}
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, tamanhoRetorno, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("InscricaoEstadual", this);

				comunicacao.Envia(comandoExtendido);
				string retorno = null;
				retorno = comunicacao.Recebe();
				try 
				{
					// Removing the first 18 characters leaves the last 15 of the 33, padded to 20;
					// a reply shorter than 18 characters throws and is caught, so the unmodified
					// text is returned.
					if (!comunicacao.ConvenioNovo)
					{
						retorno = retorno.Remove(0, 18);
						retorno = retorno.PadRight(20,' ');
					}
				}
				catch{}
				ImpressoraFiscal.Logger.LogProperty(this, "InscricaoEstadual", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna a Inscrição Municipal cadastrada na impressora.
		/// </summary>
		public string InscricaoMunicipal
		{
			get
			{
				// Only available in the new protocol; the old one gets ImpressoraNaoSuportaComando
				// before any traffic.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x2C};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 20, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("InscricaoMunicipal", this);

				comunicacao.Envia(comandoExtendido);
				// Returned as received, 20 ASC characters with no trimming.
				string retorno = comunicacao.Recebe();
				
				ImpressoraFiscal.Logger.LogProperty(this, "InscricaoMunicipal", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o tempo em que a impressora esta operando na rede.
		/// </summary>
		public TimeSpan TempoOperacional
		{
			get
			{
				// New-protocol only; decodes a 2-byte BCD minute count into hours and minutes as
				// in TempoLigada.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x2D};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("TempoOperacional", this);
				
				comunicacao.Envia(comandoExtendido);
				TimeSpan retorno = new TimeSpan(0, 0, 0);
				try
				{
					string resultado = comunicacao.Recebe();
					retorno = new TimeSpan((int.Parse(resultado))/60, (int.Parse(resultado))%60, 0);
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "TempoOperacional", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o tempo em que a impressora esta imprimindo documentos fiscais.
		/// </summary>
		public TimeSpan TempoImprimindoDocumentosFiscais
		{
			get
			{
				// New-protocol only; same minute decoding, e.g. 250 gives 4 hours 10 minutes.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x2E};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("TempoImprimindoDocumentosFiscais", this);
				
				comunicacao.Envia(comandoExtendido);
				TimeSpan retorno = new TimeSpan(0, 0, 0);
				try
				{
					string resultado = comunicacao.Recebe();
					retorno = new TimeSpan((int.Parse(resultado))/60, (int.Parse(resultado))%60, 0);
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "TempoImprimindoDocumentosFiscais", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna os relatorios gerenciais cadastrados.
		/// </summary>
		public RelatoriosGerenciais RelatoriosGerenciais
		{
			get
			{
				// Management reports are refused on MP20 and MP20FI, the opposite of
				// Departamentos, before the cache is checked.
				if (comunicacao.ModeloImpressora == ModeloImpressora.MP20 || comunicacao.ModeloImpressora == ModeloImpressora.MP20FI)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				if (relatoriosGerenciais == null)
				{
					ImpressoraFiscal.SkipEvent = true;
					Comando comandoExtendido = new Comando((byte)35, (byte)0x33);
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				
					// Reply length comes from RelatoriosGerenciais.TAMANHO_RESPOSTA_IMPRESSORA,
					// matching what the parser expects.
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, RelatoriosGerenciais.TAMANHO_RESPOSTA_IMPRESSORA, ParametroRetorno.TipoFormato.ASC)};
					comandoExtendido.Log = new LogField("RelatoriosGerenciais", this);
					
					comunicacao.Envia(comandoExtendido);
					byte[] retorno = comunicacao.RecebeBinario(0);

					relatoriosGerenciais = new RelatoriosGerenciais(retorno);

					ImpressoraFiscal.SkipEvent = false;
				}
				ImpressoraFiscal.Logger.LogProperty(this, "RelatoriosGerenciais", relatoriosGerenciais);
				return relatoriosGerenciais;
			}
		}

		/// <summary>
		/// Retorna o número de comprovantes de crédito emitidos.
		/// </summary>
		public int NumeroComprovantesCreditoDebito
		{
			get
			{
				// New-protocol only; counter from {35, 0x34}, logged under the name
				// NumeroComprovantesCredito.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x34};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroComprovantesCredito", this);
				
				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroComprovantesCredito", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o número de cupons não fiscais cancelados.
		/// </summary>
		public int NumeroCuponsNaoFiscaisCancelados
		{
			get
			{
				// New-protocol only; counter from {35, 0x35}, 2 BCD bytes, 0 on a parse failure.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x35};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroCuponsNaoFiscaisCancelados", this);
				
				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroCuponsNaoFiscaisCancelados", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}
		
		/// <summary>
		/// Retorna o número de relatórios gerenciais cadastrados em memória.
		/// </summary>
		public int NumeroRelatoriosGerenciais
		{
			get
			{
				// New-protocol only; counter from {35, 0x36}, 3 BCD bytes, logged as
				// NumeroGerenciais.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x36};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 3, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroGerenciais", this);
				
				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}

				ImpressoraFiscal.Logger.LogProperty(this, "NumeroGerenciais", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o número de cupons emitidos em todas as operações desde a última Redução Z.
		/// </summary>
		public int NumeroCuponsEmitidos
		{
			get
			{
				// New-protocol only; counter from {35, 0x37}, 3 BCD bytes, 0 on a parse failure.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x37};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 3, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroCuponsEmitidos", this);
				
				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroCuponsEmitidos", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}
		
		/// <summary>
		/// Retorna o número de impressões realizadas na fita-detalhe.
		/// </summary>
		public int NumeroImpressoesFitaDetalhe
		{
			get
			{
				// New-protocol only; counter from {35, 0x38}, 3 BCD bytes, 0 on a parse failure.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x38};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 3, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroImpressoesFitaDetalhe", this);
				
				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroImpressoesFitaDetalhe", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}
		
		/// <summary>
		/// Retorna o número de Comprovantes de Crédito ou Débito não emitidos após a Redução Z.
		/// </summary>
		public int NumeroComprovantesCreditoDebitoNaoEmitidos
		{
			get
			{
				// New-protocol only; counter from {35, 0x39}, logged as
				// NumeroComprovantesCreditoNaoEmitidos.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x39};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroComprovantesCreditoNaoEmitidos", this);
				
				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}

				ImpressoraFiscal.Logger.LogProperty(this, "NumeroComprovantesCreditoNaoEmitidos", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o número de Série da Memória utilizada na Fita-detalhe.
		/// </summary>
		public string NumeroSerieMemoriaFitaDetalhe
		{
			get
			{
				// New-protocol only; returns the 20 ASC characters of {35, 0x3A} as received.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x3A};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 20, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroSerieMemoriaFitaDetalhe", this);
				
				comunicacao.Envia(comandoExtendido);
				string retorno = comunicacao.Recebe();

				ImpressoraFiscal.Logger.LogProperty(this, "NumeroSerieMemoriaFitaDetalhe", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}
		
		/// <summary>
		/// Retorna o número de reduções Z que podem ser realizadas sem que a memória Fita-detalhe se esgote.
		/// </summary>
		public int NumeroReducoesRestantes
		{
			get
			{
				// New-protocol only; counter from {35, 0x3B}, 2 BCD bytes, 0 on a parse failure.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x3B};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("NumeroReducoesRestantes", this);
				
				comunicacao.Envia(comandoExtendido);
				int retorno = 0;
				try
				{
					retorno = int.Parse(comunicacao.Recebe());
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroReducoesRestantes", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}
		
		/// <summary>
		/// Retorna o nome do fabricante da impressora fiscal.
		/// </summary>
		public string MarcaImpressora
		{	
			get
			{
				// New-protocol only; requests 42 characters from {35, 0x3C} and keeps the first
				// 15.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x3C};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 42, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("MarcaImpressora", this);
				
				comunicacao.Envia(comandoExtendido);
				string retorno = comunicacao.Recebe();
				// Substring(0,15) throws if the reply is shorter than 15 characters; the emulator
				// branch of ModeloImpressora reads the following 20 characters of this same reply.
				retorno = retorno.Substring(0,15);
				ImpressoraFiscal.Logger.LogProperty(this, "MarcaImpressora", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o nome do modelo da impressora fiscal.
		/// </summary>
		public ModeloImpressora ModeloImpressora
		{
			// Identifies the model from the 15-character reply of {35, 0}, using three recognition
			// paths; any unmatched code throws NaoReconhecida.
			get
			{
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 15, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("ModeloImpressora", this);
				
				comunicacao.Envia(comandoExtendido);
				string retorno = comunicacao.Recebe();
				ModeloImpressora modelo;
				string busca = null;
				// Replies starting with "BE" carry a two-character code at positions 2 and 3;
				// several codes map to the same model, e.g. "01" and "25" both give MP25.
				if(retorno.Substring(0,2).CompareTo("BE") == 0)
				{
					busca = retorno.Substring(2, 2);
					switch (busca)
					{//le os dois caracteres a partir da terceira posição 
						case "01":
						case "25":
							modelo = ModeloImpressora.MP25;
							break;
						case "02":
							modelo = ModeloImpressora.MP25FI;
							break;
						case "03":
						case "20":
							modelo = ModeloImpressora.MP2000THFI;
							break;
						case "04":
						case "60":
							modelo = ModeloImpressora.MP4200TH;
							break;
						case "05":
							modelo = ModeloImpressora.MP2100THFI;
							break;
						case "06":
							modelo = ModeloImpressora.MP80;
							break;
						case "07":
							modelo = ModeloImpressora.MP3000THFI;
							break;
						default:
							throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.NaoReconhecida);
					}
				}
				else if (retorno.Substring(0, 8).CompareTo("EMULADOR") == 0)
				{
					comando = new byte[]{35, 60};
					comandoExtendido = new Comando(comando);
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 42, ParametroRetorno.TipoFormato.ASC)};
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;			
					comunicacao.Envia(comandoExtendido);
					retorno = comunicacao.Recebe();
					// Characters 15 to 34 of the 42-character reply are trimmed and matched
					// against three exact model names; any other text throws NaoReconhecida.
					retorno = retorno.Substring(15, 20);
					retorno = retorno.Trim();

					switch (retorno)
					{
						case "MP-2000 TH FI":
							modelo = ModeloImpressora.MP2000THFI;
							break;
						case "MP-2100 TH FI":
							modelo = ModeloImpressora.MP2100THFI;
							break;
						case "MP-3000 TH FI":
							modelo = ModeloImpressora.MP3000THFI;
							break;
						default:
							throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.NaoReconhecida);
					}
				}
				else
				{
					// Otherwise the first four characters are looked up in two fixed lists, one
					// for MP20 and one for MP20FI.
					busca = retorno.Substring(0, 4);					
					switch (busca)
					{//le os 4 caracteres a partir da primeira posição
						case "4008":
						case "4108":
						case "4508":
						case "4518":
						case "4550":
						case "4560":
						case "4608":
						case "4708":
						case "4718":
						case "4728":
						case "4738":
						case "4748":
						case "4760":
						case "4768":
						case "4778":
						case "4788":
						case "4798":
						case "4858":
						case "4868":
						case "4878":
						case "4888":
						case "4898":
						case "5999":
						case "6058":
						case "6152":
						case "6153":
						case "6154":
						case "6165":
						case "6166":
						case "6168":
						case "6169":
						case "6408":
						case "6418":
						case "6708":
						case "7018":
						case "7028":
						case "7130":
						case "7140":
						case "7908":
							modelo = ModeloImpressora.MP20;
							break;
						case "3408":
						case "3708":
						case "3865":
						case "4408":
						case "5058":
						case "5408":
						case "5508":
						case "5518":
						case "5608":
						case "5708":
						case "5738":
						case "5748":
						case "5808":
						case "6177":
						case "6178":
						case "6179":
						case "7170":
						case "7408":
						case "9708":
							modelo = ModeloImpressora.MP20FI;
							break;
						default:
							throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.NaoReconhecida);
					}
				}
				ImpressoraFiscal.Logger.LogProperty(this, "ModeloImpressora", modelo);
				ImpressoraFiscal.SkipEvent = false;
				return modelo;
			}
		}


		/// <summary>
		/// Retorna o percentual de memoria livre da fita-detalhe.
		/// </summary>
		public decimal PercentualLivreMemoriaFitaDetalhe
		{
			get
			{
				// New-protocol only; the 6-character reply is passed through
				// Validacao.RetiraCaracterStringNumerica and divided by 100, so "1234" becomes
				// 12.34.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				decimal retorno = 0;
				byte[] comando = {35, 0x3D};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 6, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("PercentualLivreMemoriaFitaDetalhe", this);
				
				comunicacao.Envia(comandoExtendido);
				string resultado = comunicacao.Recebe();
				Validacao validar = new Validacao();
				// No try/catch here, so text that still fails to parse throws to the caller.
				retorno = decimal.Parse(validar.RetiraCaracterStringNumerica(resultado))/100;
				ImpressoraFiscal.Logger.LogProperty(this, "PercentualLivreMemoriaFitaDetalhe", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}


		/// <summary>
		/// Retorna o total de memoria livre da fita-detalhe.
		/// </summary>
		public int TotalLivreMemoriaFitaDetalhe
		{
			get
			{
				// New-protocol only; parses 10 ASC characters as int with no fallback, so a
				// malformed reply throws.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x3F};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 10, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("TotalLivreMemoriaFitaDetalhe", this);
				
				comunicacao.Envia(comandoExtendido);
				int retorno = int.Parse(comunicacao.Recebe());
				ImpressoraFiscal.Logger.LogProperty(this, "TotalLivreMemoriaFitaDetalhe", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna capacidade da memoria da fita-detalhe em bytes.
		/// </summary>
		public int TamanhoMemoriaFitaDetalhe
		{
			get
			{
				// New-protocol only; logs the raw string before parsing, so the log shows the text
				// even when int.Parse then throws.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x3E};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 10, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("TamanhoMemoriaFitaDetalhe", this);
				
				comunicacao.Envia(comandoExtendido);
				string retorno = comunicacao.Recebe();
				ImpressoraFiscal.Logger.LogProperty(this, "TamanhoMemoriaFitaDetalhe", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return int.Parse(retorno);
			}
		}

		/// <summary>
		/// Retorna data e hora do último documento emitido (cupom fiscal de venda, cupom de operação não-fiscal, comprovante de crédito ou débito).
		/// </summary>
		public DateTime DataHoraUltimoDocumento
		{
			get
			{
				// New-protocol only; decodes the 12-digit DDMMYYhhmmss reply of {35, 0x40} like
				// DataHoraAtual, returning the default date on failure.
				if (!comunicacao.ConvenioNovo)
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				ImpressoraFiscal.SkipEvent = true;
				byte[] comando = {35, 0x40};
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 6, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comandoExtendido.Log = new LogField("DataHoraUltimoDocumento", this);
				
				comunicacao.Envia(comandoExtendido);
				DateTime dataHoraConvertida = new DateTime(1,1,1,0,0,0);
				try
				{
					string dataHora = null;
					dataHora = comunicacao.Recebe();
				
					dataHoraConvertida = new DateTime(int.Parse("20" + dataHora.Substring(4,2)),
						int.Parse(dataHora.Substring(2,2)),
						int.Parse(dataHora.Substring(0,2)),
						int.Parse(dataHora.Substring(6,2)),
						int.Parse(dataHora.Substring(8,2)),
						int.Parse(dataHora.Substring(10,2)));
				}
				catch {}
				ImpressoraFiscal.Logger.LogProperty(this, "DataHoraUltimoDocumento", dataHoraConvertida);
				ImpressoraFiscal.SkipEvent = false;
				return dataHoraConvertida;
			}
		}

		/// <summary>
		/// Retorna a condição de corte automático de papel antes da emissão de um documento fiscal
		/// </summary>
		public bool CorteProximoDocumento
		{
			get
			{

				// Throws ImpressoraNaoSuportaComando for the MP20/MP25 families and for MP2000THFI
				// or MP4200TH with firmware below "010002"; the firmware is only queried when the
				// model matches, thanks to short-circuit &&.
				if ((comunicacao.ModeloImpressora == ModeloImpressora.MP2000THFI && printer.Informacao.VersaoFirmware.CompareTo("010002") < 0) || (comunicacao.ModeloImpressora == ModeloImpressora.MP4200TH && printer.Informacao.VersaoFirmware.CompareTo("010002") < 0) || comunicacao.ModeloImpressora == ModeloImpressora.MP20 || comunicacao.ModeloImpressora == ModeloImpressora.MP20FI || comunicacao.ModeloImpressora == ModeloImpressora.MP25 || comunicacao.ModeloImpressora == ModeloImpressora.MP25FI)
				{
					throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ImpressoraNaoSuportaComando);
				}
				else
				{
					ImpressoraFiscal.SkipEvent = true;
					byte[] comando = {35, 0x4A};
					Comando comandoExtendido = new Comando(comando);
					comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;
					comandoExtendido.Log = new LogField("CorteProximoDocumento", this);
					comunicacao.Envia(comandoExtendido);
					byte[] status = comunicacao.RecebeBinario(0);
					bool retorno;
					// True only for an exact match with CORTE_PROXIMO_DOCUMENTO_HABILITADO.
					if (status[0] == Informacao.CORTE_PROXIMO_DOCUMENTO_HABILITADO)
					{
						retorno = true;
					}
					else
					{
						retorno = false;
					}
					ImpressoraFiscal.Logger.LogProperty(this, "CorteProximoDocumento", retorno);
					ImpressoraFiscal.SkipEvent = false;
					return retorno;
				}
			}
		}

		/// <summary>
		/// Retorna a condição de alinhamento à esquerda habilitado (alinhamento de itens).
		/// </summary>
		public bool AlinhamentoItemEsquerda
		{
			get
			{
				bool retorno;
				// Same model and firmware gate as CorteProximoDocumento, but unsupported printers
				// get false instead of an exception and no command is sent.
				if ((comunicacao.ModeloImpressora == ModeloImpressora.MP2000THFI && printer.Informacao.VersaoFirmware.CompareTo("010002") < 0) || (comunicacao.ModeloImpressora == ModeloImpressora.MP4200TH && printer.Informacao.VersaoFirmware.CompareTo("010002") < 0) || comunicacao.ModeloImpressora == ModeloImpressora.MP20 || comunicacao.ModeloImpressora == ModeloImpressora.MP20FI || comunicacao.ModeloImpressora == ModeloImpressora.MP25 || comunicacao.ModeloImpressora == ModeloImpressora.MP25FI)
				{
					retorno = false;
				}
				else
				{
					ImpressoraFiscal.SkipEvent = true;
					byte[] comando = {35, 0x4B};
					Comando comandoExtendido = new Comando(comando);
					comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;
					comandoExtendido.Log = new LogField("AlinhamentoItemEsquerda", this);
					comunicacao.Envia(comandoExtendido);
					byte[] status = comunicacao.RecebeBinario(0);
					// True only when the reply byte equals ALINHAMENTO_ITEM_ESQUERDA exactly.
					if (status[0] == Informacao.ALINHAMENTO_ITEM_ESQUERDA)
					{
						retorno = true;
					}
					else
					{
						retorno = false;
					}
				}
				ImpressoraFiscal.Logger.LogProperty(this, "AlinhamentoItemEsquerda", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Retorna o cancelamento automatico de documento, cujo iniciado e não concluído em 2 horas.
		/// </summary>
		public bool CancelamentoAutomaticoCupom2Horas
		{
			get
			{
				bool retorno;
				// For MP20/MP25 families and older MP2000THFI, MP4200TH (below "010303") or
				// MP2100THFI (below "010100") the property returns true without asking the
				// printer.
				if((comunicacao.ModeloImpressora == ModeloImpressora.MP2000THFI && printer.Informacao.VersaoFirmware.CompareTo("010303") < 0) || (comunicacao.ModeloImpressora == ModeloImpressora.MP4200TH && printer.Informacao.VersaoFirmware.CompareTo("010303") < 0) ||
					(comunicacao.ModeloImpressora == ModeloImpressora.MP2100THFI && printer.Informacao.VersaoFirmware.CompareTo("010100") < 0) ||
					comunicacao.ModeloImpressora == ModeloImpressora.MP20 || comunicacao.ModeloImpressora == ModeloImpressora.MP20FI || 
					comunicacao.ModeloImpressora == ModeloImpressora.MP25 || comunicacao.ModeloImpressora == ModeloImpressora.MP25FI)
				{
					retorno = true;
				}
				else
				{
					ImpressoraFiscal.SkipEvent = true;
					byte[] comando = {35, 0x4C};
					Comando comandoExtendido = new Comando(comando);
					comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;
					comandoExtendido.Log = new LogField("CancelamentoAutomaticoCupom2Horas", this);
					comunicacao.Envia(comandoExtendido);
					byte[] status = comunicacao.RecebeBinario(0);
					// Reads bit CANCELAMENTO_CUPOM_2HORAS_HABILITADO of the {35, 0x4C}
					// configuration byte; 0x04 or 0x06 give true, 0x08 gives false.
					if ((status[0] & CANCELAMENTO_CUPOM_2HORAS_HABILITADO) != 0)
					{
						retorno = true;
					}
					else
					{
						retorno = false;
					}
				}
				ImpressoraFiscal.Logger.LogProperty(this, "CancelamentoAutomaticoCupom2Horas", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Indica se a impressora recebe os descontos como valor absoluto se FALSE ou como percentual se TRUE
		/// </summary>
		public bool DescontoISSQNHabilitado
		{
			get
			{
				bool retorno;
				// Every listed model, and MP3000THFI below "010001", returns true without a query;
				// other printers read the {35, 0x4C} byte.
				if((comunicacao.ModeloImpressora == ModeloImpressora.MP3000THFI && printer.Informacao.VersaoFirmware.CompareTo("010001") < 0) || 
					comunicacao.ModeloImpressora == ModeloImpressora.MP20 || comunicacao.ModeloImpressora == ModeloImpressora.MP20FI || 
					comunicacao.ModeloImpressora == ModeloImpressora.MP25 || comunicacao.ModeloImpressora == ModeloImpressora.MP25FI ||
					comunicacao.ModeloImpressora == ModeloImpressora.MP2000THFI || comunicacao.ModeloImpressora == ModeloImpressora.MP4200TH ||
					comunicacao.ModeloImpressora == ModeloImpressora.MP2100THFI || comunicacao.ModeloImpressora == ModeloImpressora.MP80)
				{
					retorno = true;
				}
				else
				{
					ImpressoraFiscal.SkipEvent = true;
					byte[] comando = {35, 0x4C};
					Comando comandoExtendido = new Comando(comando);
					comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;
					comandoExtendido.Log = new LogField("DescontoISSQNHabilitado", this);
					comunicacao.Envia(comandoExtendido);
					byte[] status = comunicacao.RecebeBinario(0);
					// Tests bit DESCONTO_ISSQN_HABILITADO of the same byte read by the cancel and
					// Z reduction properties; 0x0C gives true, 0x04 gives false.
					if ((status[0] & DESCONTO_ISSQN_HABILITADO) != 0)
					{
						retorno = true;
					}
					else
					{
						retorno = false;
					}
				}
				ImpressoraFiscal.Logger.LogProperty(this, "DescontoISSQNHabilitado", retorno);
				ImpressoraFiscal.SkipEvent = false;
				return retorno;
			}
		}

		/// <summary>
		/// Indica se ocorre a redução Z de forma automatica, sendo disparada após a impressão do ultimo documento do dia.
		/// </summary>
		public bool ReducaoZAutomaticaHabilitada
		{
			get
			{
				bool bLogica;
				// MP20, MP25 families, MP2000THFI and MP4200TH report true and MP2100THFI reports
				// false without traffic; every other model, including MP80 and MP3000THFI, falls
				// to the default branch.
				switch (comunicacao.ModeloImpressora)
				{

					case ModeloImpressora.MP20:
					case ModeloImpressora.MP20FI:
					case ModeloImpressora.MP25:
					case ModeloImpressora.MP25FI:
					case ModeloImpressora.MP2000THFI:
                    case ModeloImpressora.MP4200TH:
					{
						bLogica = true;
						break;
					}
					case ModeloImpressora.MP2100THFI:
					{
						bLogica = false;
						break;
					}
					default:
					{
						// MP3000THFI below firmware "010001" reports false without a query; newer
						// firmware and other models in this branch read {35, 0x4C}.
						if(comunicacao.ModeloImpressora == ModeloImpressora.MP3000THFI && printer.Informacao.VersaoFirmware.CompareTo("010001") < 0)
						{
							bLogica = false;
						}
						else
						{
							ImpressoraFiscal.SkipEvent = true;
							byte[] comando = {35, 0x4C};
							Comando comandoExtendido = new Comando(comando);
							comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
							comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 1, ParametroRetorno.TipoFormato.ASC)};
							comandoExtendido.Origem = PririroException.OrigemException.Informacao;
							comandoExtendido.Log = new LogField("ReducaoZAutomaticaHabilitada", this);
							comunicacao.Envia(comandoExtendido);
							byte[] status = comunicacao.RecebeBinario(0);
							// A status of 0x04 gives true and 0x14 gives false, since only bit
							// 0x10 decides the result.
							if ((status[0] & REDUCAOZ_AUTOMATICA_HABILITADA) == 0)
							{
								bLogica = true;
							}
							else
							{
								bLogica = false;
							}
						}
						break;
					}				
				}
				ImpressoraFiscal.Logger.LogProperty(this, "ReducaoZAutomaticaHabilitada", bLogica);
				// SkipEvent is lowered here even on paths that never raised it, which leaves it
				// false in every case.
				ImpressoraFiscal.SkipEvent = false;
				return bLogica;
			}
		}
		#endregion

		#region Metodos Privados

		/// <summary>
		/// Busca os totalizadores não sujeitos a ICMS (não tributados), devolve um array de bytes no formato externo (lio)
		/// </summary>
		/// <returns></returns>
		private byte[] BuscarTotalizadoresNaoSujeitosICMS()
		{
			// Builds or returns the cached non-ICMS table as counters, then descriptions, then
			// values, each block holding one entry per record.
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarTotalizadoresNaoSujeitosICMS");
			if (totalizadoresNaoFiscais == null)
			{
				if (comunicacao.ConvenioNovo)
				{
					// New protocol: {35, 47} returns 60 bytes of counters (30 records of 2 bytes)
					// and {35, 0x32} returns 780 bytes holding the 19-byte descriptions and 7-byte
					// values.
					byte[] comando1 = {35, 47};
					Comando comandoExtendido1 = new Comando(comando1);
					comandoExtendido1.Origem = PririroException.OrigemException.Informacao;
					comandoExtendido1.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 30*2, ParametroRetorno.TipoFormato.ASC)};
					comunicacao.Envia(comandoExtendido1);

					byte[] tabela1 = null;
					tabela1 = comunicacao.RecebeBinario();

					byte[] comando2 = {35, 0x32};
					Comando comandoExtendido2 = new Comando(comando2);
					comandoExtendido2.Origem = PririroException.OrigemException.Informacao;
					comandoExtendido2.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 30 * 26, ParametroRetorno.TipoFormato.ASC)};
					comunicacao.Envia(comandoExtendido2);

					byte[] tabela2 = comunicacao.RecebeBinario(0);
					// Total size is 60 + 570 + 210 = 840 bytes; the second reply is copied whole
					// after the counters, so it must already be descriptions first, then values.
					totalizadoresNaoFiscais = new byte[30 * 2 + 30 * 19 + 30 * 7];
					Array.Copy(tabela1, 0, totalizadoresNaoFiscais, 0, 30 * 2);
					Array.Copy(tabela2, 0, totalizadoresNaoFiscais, 30 * 2, 30 * 19 + 30 * 7);
				}
				else
				{
					byte[] comando = {35, 33};
					Comando comandoExtendido = new Comando(comando);
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 50 * 31, ParametroRetorno.TipoFormato.ASC)};
					comunicacao.Envia(comandoExtendido);

					byte[] tabela = comunicacao.RecebeBinario(0);
				
					// Old protocol: 50 records of 31 bytes are rearranged into 100 counter bytes,
					// 950 description bytes and 350 value bytes; the array is 1550 long, so its
					// last 150 bytes stay zero.
					totalizadoresNaoFiscais = new byte[50 * 31];
					for (int i = 0; i < 50; i++)
					{
						// Record i's index bytes sit at i*31 and go to i*2, e.g. record 3 copies
						// bytes 93 and 94 to offsets 6 and 7.
						Array.Copy(tabela, i * 31, totalizadoresNaoFiscais, i * 2, 2); // dois primeiros bytes, indicam o index
					}
					for (int j = 0; j < 50; j++)
					{
						// Descriptions start at byte 12 of each record and fill 19 bytes each
						// after the 100 counter bytes: record 3 copies from 105 to 157.
						Array.Copy(tabela, j * 31 + 12, totalizadoresNaoFiscais, 50 * 2 + j * 19, 19); // descrição dos totalizadores - 19 bytes
					}
					for (int k = 0; k < 50; k++)
					{
						// Values start at byte 5 of each record and fill 7 bytes each after
						// counters and descriptions: record 3 copies bytes 98 to 104 to offset
						// 1071; bytes 2 to 4 of each record are not kept.
						Array.Copy(tabela, k * 31 + 5, totalizadoresNaoFiscais, 50 * 2 + 50 * 19 + k * 7, 7); // Valores dos totalizadores - 7 bytes
					}
				}
			}

			ImpressoraFiscal.Logger.LogReturn(totalizadoresNaoFiscais);
			return totalizadoresNaoFiscais;
		}

		/// <summary>
		/// Busca os totalizadores parciais tributados, devolve o array binario no formato externo (lio)
		/// </summary>
		/// <returns></returns>
		private byte[] BuscarTotalizadoresParciais()
		{
			// Sends command 87 or 27 depending on ConvenioNovo and caches the raw reply, which
			// both TotalizadoresParciais and BuscarValorTotalizadoresTributados read.
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarTotalizadoresParciais");
			if (buscaTotalizadoresParciais == null)
			{
				byte comando;
				int tamanhoRetorno;
				if (comunicacao.ConvenioNovo)
				{
					comando = 87;
					tamanhoRetorno = TAMANHO_TOTALIZADORES_PARCIAIS_CONVENIO_85;
				}
				else
				{
					comando = 27;
					tamanhoRetorno = TAMANHO_TOTALIZADORES_PARCIAIS_CONVENIO_156;
				}
				// The single-byte constructor is used here, so the request is the bare command
				// code rather than the {35, n} form.
				Comando comandoExtendido = new Comando(comando);
				comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, tamanhoRetorno, ParametroRetorno.TipoFormato.ASC)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comunicacao.Envia(comandoExtendido);

				buscaTotalizadoresParciais = comunicacao.RecebeBinario();
			}
			ImpressoraFiscal.Logger.LogReturn(buscaTotalizadoresParciais);
			return buscaTotalizadoresParciais;
		}

		/// <summary>
		/// Verifica a forma de pagamento no ECF.
		/// </summary>
		/// <param name="parametrosFormatado">Aliquota + Carga BIT.</param>
		/// <returns>Indice da forma de pagamento.</returns>
		internal string ProgramaVerificaForma(string parametrosFormatado)
		{
			// Sends command 71 with the formatted description and interprets the 2-byte reply as
			// either "XX" or a two-character index.
			ImpressoraFiscal.Logger.LogMethod(this, "ProgramaVerificaForma", parametrosFormatado);

			Comando comando = new Comando((byte)71, parametrosFormatado);
			comando.Origem = PririroException.OrigemException.Informacao;
			ParametroRetorno[] parametros = new ParametroRetorno[]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.ASC)};
			comando.ParametrosSaida = parametros;
			comunicacao.Envia(comando);

			byte[] indiceRetornado = comunicacao.RecebeBinario(0);
			string indice = null;

			// A first byte of 255 means no index was given and yields "XX"; the second byte is not
			// read in that case.
			if (indiceRetornado[0] == 255)
			{
				indice = "XX";
			}
			else
			{
				// On success all static caches are cleared, so the next read of FormasPagamento
				// and the other cached tables asks the printer again and sees any newly programmed
				// form.
				printer.Informacao.ToUpdate();
				indice = ((char)indiceRetornado[0]).ToString() + ((char)indiceRetornado[1]).ToString();
			}
			
			ImpressoraFiscal.Logger.LogReturn(indice);
			return indice;
		}

		/// <summary>
		/// Preparar para buscar novamente os dados do ECF.
		/// </summary>
		internal void ToUpdate()
		{
			// Clears every static cache at once; since they are static, clearing through any
			// instance affects every Informacao, and the next read of each cached property queries
			// the printer again.
			ImpressoraFiscal.Logger.LogMethod(this, "ToUpdate");
			Informacao.aliquotas = null;
			Informacao.dadosReducao = null;
			Informacao.formas = null;
			Informacao.departamentos = null;
			Informacao.relatoriosGerenciais = null;
			Informacao.totalizadoresParciais = null;
			Informacao.totalizadoresNaoSujeitosICMS = null;
			Informacao.totalizadoresNaoFiscais = null;
			Informacao.buscaTotalizadoresParciais = null;
		}

		/// <summary>
		/// Busca as indicações das aliquotas de ISS.
		/// </summary>
		/// <returns>
		/// Retorna as indicações das alicotas de ISS conforme a tabela:
		/// (Da esquerda para direita)
		/// 25 - Imprime a aliquota após o total
		/// 26 - Nao imprime a aliquota após o total
		/// 27 - Imprime "T" após a aliquota
		/// 28 - Não imprime "T" após a aliquota
		/// </returns>
		internal byte[] BuscarFlagAliquotasISS()
		{
			// Reads 2 ASC bytes from {35, 29}, uncached, returned raw to the Aliquotas
			// constructor.
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarFlagAliquotasISS");
			byte[] comando = {35, 29};
			Comando comandoExtendido = new Comando(comando);
			comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
			comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.ASC)};
			comandoExtendido.Origem = PririroException.OrigemException.Informacao;
			comunicacao.Envia(comandoExtendido);

			byte[] retorno = comunicacao.RecebeBinario();
			ImpressoraFiscal.Logger.LogReturn(retorno);
			return retorno;
		}

		/// <summary>
		/// Busca as aliquotas no ECF.
		/// </summary>
		/// <returns>
		/// Retorna as aliquotas separadas em um array de Bytes.
		/// </returns>	
		internal byte[] BuscarAliquotas()
		{
			// Sends the single-byte command 0x1A and returns the raw rate table sized by
			// Aliquotas.TAMANHO_RESPOSTA_IMPRESSORA, without caching.
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarAliquotas");
			byte[] comando = {0x1A};
			Comando comandoExtendido = new Comando(comando);
			comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
			comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, Aliquotas.TAMANHO_RESPOSTA_IMPRESSORA, ParametroRetorno.TipoFormato.ASC)};
			comandoExtendido.Origem = PririroException.OrigemException.Informacao;
			comunicacao.Envia(comandoExtendido);

			byte[] retorno = comunicacao.RecebeBinario();
			ImpressoraFiscal.Logger.LogReturn(retorno);
			return retorno;
		}

		/// <summary>
		/// Busca os contadores nos totalizadores não sujeitos a ICMS no ECF.
		/// </summary>
		/// <returns>Retorna os contadores em um vetor de bytes</returns>
		internal byte[] BuscarContadoresTotalizadoresNaoSujeitosICMS()
		{
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarContadoresTotalizadoresNaoSujeitosICMS");
			ImpressoraFiscal.Logger.SkipClosing = true;
			// Shares the table built by BuscarTotalizadoresNaoSujeitosICMS; the first block is 2
			// bytes per record, 60 bytes for 30 records or 100 for 50.
			byte[] tabela = BuscarTotalizadoresNaoSujeitosICMS();
			byte[] contadores = null;
			if (comunicacao.ConvenioNovo)
			{
				contadores = new byte[30*2];
				Array.Copy(tabela, 0, contadores, 0, 30*2);
			}
			else
			{
				contadores = new byte[50*2];
				Array.Copy(tabela, 0, contadores, 0, 50*2);
			}
			ImpressoraFiscal.Logger.LogReturn(contadores);
			ImpressoraFiscal.Logger.SkipClosing = false;
			return contadores;
		}

		/// <summary>
		/// Busca a descrição dos totalizadores não sujeitos a ICMS no ECF.
		/// </summary>
		/// <returns>Retorna a descrição em um vetor de bytes</returns>
		internal byte[] BuscarDescricaoTotalizadoresNaoSujeitosICMS()
		{
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarDescricaoTotalizadoresNaoSujeitosICMS");
			ImpressoraFiscal.Logger.SkipClosing = true;
			// Descriptions follow the counters: 570 bytes from offset 60 (30 x 19) in the new
			// protocol, 950 bytes from offset 100 (50 x 19) in the old one.
			byte[] tabela = BuscarTotalizadoresNaoSujeitosICMS();
			byte[] descricao = null;
			if (comunicacao.ConvenioNovo)
			{
				descricao = new byte[570];
				Array.Copy(tabela, 30*2, descricao, 0, 570);
			}
			else
			{
				descricao = new byte[950];
				Array.Copy(tabela, 50*2, descricao, 0, 950);
			}
			ImpressoraFiscal.Logger.LogReturn(descricao);
			ImpressoraFiscal.Logger.SkipClosing = false;
			return descricao;
		}

		/// <summary>
		/// Busca os valores dos totalizadores nao sujeitos a ICMS no ECF.
		/// </summary>
		/// <returns>Retorna os valores em um vetor de bytes</returns>
		internal byte[] BuscarValorTotalizadoresNaoSujeitosICMS()
		{
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarValorTotalizadoresNaoSujeitosICMS");
			ImpressoraFiscal.Logger.SkipClosing = true;
			// Values are the last block: 210 bytes from offset 630 in the new protocol, 350 bytes
			// from offset 1050 in the old one, 7 bytes per record.
			byte[] tabela = BuscarTotalizadoresNaoSujeitosICMS();
			byte[] valor = null;
			if (comunicacao.ConvenioNovo)
			{
				valor = new byte[30 * 7];
				Array.Copy(tabela, 30 * 2 + 30 * 19, valor, 0, 30 * 7);
			}
			else
			{
				valor = new byte[50 * 7];
				Array.Copy(tabela, 50 * 2 + 50 * 19, valor, 0, 50 * 7);
			}
			ImpressoraFiscal.Logger.LogReturn(valor);
			ImpressoraFiscal.Logger.SkipClosing = false;
			return valor;
		}

		/// <summary>
		/// Busca os valores dos totalizadores tributados no ECF.
		/// </summary>
		/// <returns>Retorna os valores em um vetor de decimais</returns>
		internal decimal[] BuscarValorTotalizadoresTributados()
		{
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarValorTotalizadoresTributados");
			ImpressoraFiscal.Logger.SkipClosing = true;
			// Takes the first 16 entries of 7 BCD bytes (112 bytes) from the cached partial
			// totalizers reply and converts each to currency.
			byte[] retornoTotaisParciais = BuscarTotalizadoresParciais();
			decimal[] valores = new decimal[16];
			byte[] aux = new byte[7];
			for (int i = 0; i < 16; i++)
			{
				Array.Copy(retornoTotaisParciais, i * 7, aux, 0, 7);
				// Each 7-byte BCD group becomes a digit string divided by 100, so digits
				// "00000000098765" give 987.65.
				valores[i] = decimal.Parse(ParametroRetorno.BCDtoString(aux))/100;
			}
			ImpressoraFiscal.Logger.LogReturn(valores);
			ImpressoraFiscal.Logger.SkipClosing = false;
			return valores;
		}

		/// <summary>
		/// Returns the initial and final grand totals as a two-element array, or {0, 0} when the
		/// model or firmware does not support the query.
		/// </summary>
		internal decimal[] BuscarGrandeTotalInicialFinal()
		{
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarGrandeTotalInicialFinal");
			ImpressoraFiscal.Logger.SkipClosing = true;
			decimal[] retorno = new decimal[2]{0, 0};
			try
			{
				if (comunicacao.ModeloImpressora == ModeloImpressora.MP20  || comunicacao.ModeloImpressora == ModeloImpressora.MP25 ||
					comunicacao.ModeloImpressora == ModeloImpressora.MP20FI || comunicacao.ModeloImpressora == ModeloImpressora.MP25FI)
				{
					// Early returns still pass through the finally block, so the log closing and
					// SkipClosing reset happen on every path.
					return retorno;
				}
				// Firmware is checked only for MP2000THFI; the lexical compare works because
				// VersaoFirmware is padded to six digits.
				if (comunicacao.ModeloImpressora == ModeloImpressora.MP2000THFI && printer.Informacao.VersaoFirmware.CompareTo("010002") < 0)
				{
					return retorno;
				}
				byte[] comando = {35, 73};
				Comando comandoExtendido = new Comando(comando);
				// The reply is 18 BCD bytes read as two 9-byte values: bytes 0 to 8 become
				// retorno[0] and bytes 9 to 17 become retorno[1], each divided by 100.
				comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 9*2, ParametroRetorno.TipoFormato.BCD)};
				comandoExtendido.Origem = PririroException.OrigemException.Informacao;
				comunicacao.Envia(comandoExtendido);
				byte[] grandeTotal = comunicacao.RecebeBinario();
				byte[] aux = new byte[9];
				for (int i = 0; i < 2; i++)
				{
					System.Array.Copy(grandeTotal, i * 9, aux, 0, 9);
					retorno[i] = decimal.Parse(ParametroRetorno.BCDtoString(aux))/100;
				}

			}
			finally
			{
				ImpressoraFiscal.Logger.LogReturn(retorno);
				ImpressoraFiscal.Logger.SkipClosing = false;
			}
			return retorno;
		}

		#endregion

		/// <summary>
		/// Busca a Unidade de Federação programada no ECF
		/// </summary>
		public string UFProprietario
		{
			get
			{
				// MP20/MP25 families and MP2000THFI or MP4200TH below firmware "010002" get two
				// spaces without any query, keeping a two-character result.
				if (comunicacao.ModeloImpressora == ModeloImpressora.MP20 || comunicacao.ModeloImpressora == ModeloImpressora.MP20FI ||
					comunicacao.ModeloImpressora == ModeloImpressora.MP25 || comunicacao.ModeloImpressora == ModeloImpressora.MP25FI ||
					((comunicacao.ModeloImpressora == ModeloImpressora.MP2000THFI || comunicacao.ModeloImpressora == ModeloImpressora.MP4200TH) && printer.Informacao.VersaoFirmware.CompareTo("010002") < 0))
				{
					ImpressoraFiscal.Logger.LogProperty(this, "UFProprietario", "  ");
					return "  ";
				}
				else
				{
					ImpressoraFiscal.SkipEvent = true;
					byte[] comando = {35, 70};
					Comando comandoExtendido = new Comando(comando);
					comandoExtendido.PosicaoStatus = Comando.PosicaoST1.Fim;
					comandoExtendido.ParametrosSaida = new ParametroRetorno[1]{new ParametroRetorno(0, 2, ParametroRetorno.TipoFormato.ASC)};
					comandoExtendido.Origem = PririroException.OrigemException.Informacao;
					comandoExtendido.Log = new LogField("UFProprietario", this);

					comunicacao.Envia(comandoExtendido);
					string retorno = null;
					// Supported printers answer {35, 70} with two ASC characters, returned
					// unchanged.
					retorno = comunicacao.Recebe();
					ImpressoraFiscal.Logger.LogProperty(this, "UFProprietario", retorno);
					ImpressoraFiscal.SkipEvent = false;
					return retorno;
				}
			}
		}

		/// <summary>
		/// Busca o índice de um forma de pagamento a partir de sua descrição.
		/// </summary>
		/// <param name="forma">Descrição da forma de pagamento.</param>
		/// <returns>
		/// Indice da forma de pagamento solicitada.
		/// O Indice retornado pode ser:
		/// XX    - Caso a forma de pagamento, ou ECF, não suporte mais formas de pagamento, porém a forma desejada não está contida no ECF;
		/// 00-19 - Caso a impressora não suporte em seu bit-map a quantidade de formas já configuradas;
		/// 00-32 - Caso a impressora suporte mais formas;
		/// </returns>
		public string BuscarIndiceFormaPagamento(string forma)
		{
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarIndiceFormaPagamento", forma);
			// Descriptions must be 1 to 16 characters, then are right-padded with spaces to
			// exactly 16 before being sent.
			if (forma.Length < 1 || forma.Length > 16)
				throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ObrigatorioPreencherCorretamente);
			ImpressoraFiscal.Logger.SkipClosing = true;

			string retorno = ProgramaVerificaForma(forma.PadRight(16));
			ImpressoraFiscal.Logger.LogReturn(retorno);
			ImpressoraFiscal.Logger.SkipClosing = false;
			return retorno;
		}

		/// <summary>
		/// Busca o índice de um forma de pagamento a partir de sua descrição.
		/// </summary>
		/// <param name="forma">Descrição da forma de pagamento.</param>
		/// <param name="fazTEF">
		/// True caso seja forma de pagamento TEF;
		/// Falso caso contrario.
		/// </param>			
		/// <returns>
		/// Indice da forma de pagamento solicitada.
		/// O Indice retornado pode ser:
		/// XX    - Caso a forma de pagamento, ou ECF, não suporte mais formas de pagamento, porém a forma desejada não está contida no ECF;
		/// 00-19 - Caso a impressora não suporte em seu bit-map a quantidade de formas já configuradas;
		/// 00-32 - Caso a impressora suporte mais formas;
		/// </returns>
		public string BuscarIndiceFormaPagamento(string forma, bool fazTEF)
		{
			// Adds a TEF flag character in the new protocol; in the old protocol it delegates to
			// the one-argument overload and fazTEF is ignored.
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarIndiceFormaPagamento", forma, fazTEF);

			if (!comunicacao.ConvenioNovo)
			{
				return BuscarIndiceFormaPagamento(forma);
			}

			if (forma.Length < 1 || forma.Length > 16)
				throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ObrigatorioPreencherCorretamente);
			ImpressoraFiscal.Logger.SkipClosing = true;

			// The parameter is 17 characters: the padded description then "1" for TEF or "0", e.g.
			// "DINHEIRO" gives "DINHEIRO" plus eight spaces and "0".
			string parametrosFormatado = forma.PadRight(16) + (fazTEF ? "1" : "0");
			string retorno = ProgramaVerificaForma(parametrosFormatado);
			ImpressoraFiscal.Logger.LogReturn(retorno);
			ImpressoraFiscal.Logger.SkipClosing = false;
			return retorno;
		}

		/// <summary>
		/// Busca um índice de totalizador não sujeito a icms a partir de sua descrição.
		/// </summary>
		/// <param name="nomeTotalizador">Descrição do totalizador.</param>
		/// <returns>
		/// Indice do totalizador.
		/// 0 caso o indice não seja encontrado
		/// </returns>
		public int BuscarIndiceTotalizadorNaoSujeitoICMS(string nomeTotalizador)
		{
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarIndiceTotalizadorNaoSujeitoICMS", nomeTotalizador);

			// The 19-character limit matches the description width of each record in the non-ICMS
			// table.
			if (nomeTotalizador.Length < 1 || nomeTotalizador.Length > 19)
			{
				throw new FiscalException(PririroException.OrigemException.Informacao, PririroException.CodigoErro.ObrigatorioPreencherCorretamente);
			}
			ImpressoraFiscal.Logger.SkipClosing = true;

			// Uses the cached property, so the lookup needs printer traffic only on the first call
			// after ToUpdate.
			TotalizadoresNaoSujeitosICMS totaisNaoSujeitoICMS = this.TotalizadoresNaoSujeitosICMS;
			int indice = 0;
			foreach(TotalizadorNaoSujeitoICMS totalizador in totaisNaoSujeitoICMS)
			{
				// Both sides are trimmed and upper-cased, so " sangria " matches "SANGRIA"; the
				// first match wins and its indice is returned.
				if (totalizador.Descricao.Trim().ToUpper().CompareTo(nomeTotalizador.Trim().ToUpper()) == 0)
				{
					indice = totalizador.indice;
					break;
				}
			}
			ImpressoraFiscal.Logger.LogReturn(indice);
			ImpressoraFiscal.Logger.SkipClosing = false;
			// Returns 0 when no description matches, so callers cannot tell a missing name from an
			// entry whose index is 0.
			return indice;
		}
	}
}
