/*
 * Interprets the status bytes that come back with a fiscal printer reply and turns them either
 * into a set of InfoStatus flags or into a thrown FiscalException. Each constructor first rejects
 * a NAK acknowledgment. It then stores ack, st1, st2 and optionally st3 and calls Valida, so any
 * instance that exists has passed validation. Valida sets PoucoPapel and CupomFiscalAberto from
 * st1 and raises an exception for the first error bit it finds in st1 or st2. When the generic st2
 * error bit is set, it maps the extended st3 code through VerificaExtendido. On success it closes
 * pending logger nodes; other flags reach the object only through AdicionaStatus, and the boolean
 * properties just test bits of the accumulated status.
 */
using System;

namespace Pririro.Fiscal.ECF
{
	/// <summary>
	/// Encapsula informações sobre o status da impressora fiscal.
	/// </summary>
	public sealed class StatusImpressora
	{
		/// <summary>
		/// Enumerador de todos os tipos de status possíveis da impressora.
		/// </summary>
		[Flags]
		public enum InfoStatus
		{
			/// <summary>
			/// Each member is a distinct power of two, so flags combine with bitwise OR; for
			/// example CupomFiscalAberto | PoucoPapel gives 66, and adding OK gives 67.
			/// </summary>
			OK								=	1,
			CupomFiscalAberto				=	2,
			CupomNaoFiscalAberto			=	4,
			GerencialAberto					=	8,
			VinculadoAberto					=	16,
			TampaAberta						=	32,
			PoucoPapel						=	64,
			FimDePapel						=	128,
			EmHorarioDeVerao				=	256,
			JaHouveReducaoZ					=	512,
			MemoriaFiscalLotada				=	1024
		}

		/// <summary>
		/// Starts with the OK bit and is only ever ORed afterwards, so OK stays set in every
		/// instance: a reply with no flagged bits yields Status 1, and one with st1 = 0x40 yields
		/// 65.
		/// </summary>
		private InfoStatus status		=	InfoStatus.OK;
		/// <summary>
		/// Both constructors overwrite this default with the received byte.
		/// </summary>
		private byte ack			=	(byte)ComunicacaoFiscal.TabelaASC.ACK;
		private byte st1			=	0x00;
		private byte st2			=	0x00;
		/// <summary>
		/// Stays 0 when the four-argument constructor is used, which keeps Valida from ever
		/// reaching VerificaExtendido.
		/// </summary>
		private short st3			=	0;
		// Indica a origem de erro.
		private PririroException.OrigemException origem = PririroException.OrigemException.UNKNOWN;

		/// <summary>
		/// Construtor chamado para status estendido desativado.
		/// </summary>
		internal StatusImpressora(byte ack, byte st1, byte st2, PririroException.OrigemException origem)
		{
			// The NAK check runs before any field is assigned, so a rejected reply throws
			// ECF_COMANDO without st1 or st2 being evaluated at all.
			if(ack == (byte)ComunicacaoFiscal.TabelaASC.NAK)
				throw new FiscalException(origem, PririroException.CodigoErro.ECF_COMANDO);
			this.ack = ack;
			this.st1 = st1;
			this.st2 = st2;
			this.origem = origem;
			// Valida may throw, so the constructor either completes with a validated status or
			// produces no object.
			this.Valida();
		}

		/// <summary>
		/// Construtor com status estendido
		/// </summary>
		/// <param name="ack"></param>
		/// <param name="st1"></param>
		/// <param name="st2"></param>
		/// <param name="st3"></param>
		/// <param name="origem"></param>
		internal StatusImpressora(byte ack, byte st1, byte st2, short st3, PririroException.OrigemException origem)
		{
			// Same NAK rejection as the shorter constructor; here st3 is also kept so that Valida
			// can translate it.
			if(ack == (byte)ComunicacaoFiscal.TabelaASC.NAK)
				throw new FiscalException(origem, PririroException.CodigoErro.ECF_COMANDO);
			this.ack = ack;
			this.st1 = st1;
			this.st2 = st2;
			this.st3 = st3;
			this.origem = origem;
			// Runs after st3 is stored, because the generic-error branch of Valida reads st3.
			this.Valida();
		}

		/// <summary>
		/// Testa determinado status; retorna true quando o status não está ativo.
		/// </summary>
		internal bool StatusAtivo(InfoStatus TipoComparar)
		{
			// Returns true only when none of the bits in TipoComparar are present. Example: status
			// = 65 (OK | PoucoPapel) and TipoComparar = PoucoPapel gives 65 & 64 = 64, so the
			// result is false. With a mask of several flags, any single one being set makes it
			// false, and passing OK always gives false.
			if ((this.status & TipoComparar) == 0)
				return true;
			return false;
		}

		/// <summary>
		/// Indica o status.
		/// </summary>
		public InfoStatus Status 
		{
			// Holds the OK bit plus whatever Valida and AdicionaStatus ORed in.
			get{return this.status;}
		}

		/// <summary>
		/// Indica se o cupom fiscal está aberto.
		/// </summary>
		public bool CupomFiscalAberto
		{
			get
			{
				// Set by Valida from st1 bit 0x02, unless st1 bit 0x80 is also present, or added
				// later by AdicionaStatus.
				return (this.status&InfoStatus.CupomFiscalAberto)!=0;
			}
		}

		/// <summary>
		/// Indica se o cupom não fiscal está aberto.
		/// </summary>
		public bool CupomNaoFiscalAberto
		{
			get 
			{
				// Valida never sets this bit; it is true only if AdicionaStatus added it.
				return (this.status&InfoStatus.CupomNaoFiscalAberto)!=0;
			}
		}

		/// <summary>
		/// Indica se o cupom gerencial está aberto.
		/// </summary>
		public bool GerencialAberto
		{
			get
			{
				// Valida never sets this bit; it is true only if AdicionaStatus added it.
				return (this.status&InfoStatus.GerencialAberto)!=0;
			}
		}

		/// <summary>
		/// Indica se o cupom vinculado está aberto.
		/// </summary>
		public bool VinculadoAberto
		{
			get 
			{
				// Valida never sets this bit; it is true only if AdicionaStatus added it.
				return (this.status&InfoStatus.VinculadoAberto)!=0;
			} 
		}

		/// <summary>
		/// Indica se a tampada da impressora está aberta. ATENÇÃO: Somente se o status estendido está ligado.
		/// </summary>
		public bool TampaAberta
		{
			get 
			{
				// No status byte is mapped to this flag in Valida, so it depends entirely on
				// AdicionaStatus.
				return (this.status&InfoStatus.TampaAberta)!=0;
			} 
		}

		/// <summary>
		/// Indica se existe pouco papel na impressora. ATENÇÃO: Somente se o status estendido está ligado.
		/// </summary>
		public bool PoucoPapel
		{
			get 
			{
				// Set from st1 bit 0x40 only when bit 0x80 is clear; with bit 0x80 the constructor
				// throws instead.
				return (this.status&InfoStatus.PoucoPapel)!=0;
			} 
		}

		/// <summary>
		/// Indica que a impressora está sem papel. Na ocorrência desta condição uma exceção também será disparada.
		/// </summary>
		public bool FimDePapel
		{
			get 
			{
				// Valida never sets this flag. Bit 0x80 of st1 makes construction throw
				// FimPapelException instead.
				return (this.status&InfoStatus.FimDePapel)!=0;
			} 
		}

		/// <summary>
		/// Indica se a impressora está em horário de verão.
		/// </summary>
		public bool EmHorarioDeVerao
		{
			get 
			{
				// No status byte is mapped to this flag in Valida, so it depends entirely on
				// AdicionaStatus.
				return (this.status&InfoStatus.EmHorarioDeVerao)!=0;
			} 
		}

		/// <summary>
		/// Indica que já houve uma Z (Redução) da Impressora.
		/// </summary>
		public bool JaHouveReducaoZ
		{
			get 
			{
				// No status byte is mapped to this flag in Valida, so it depends entirely on
				// AdicionaStatus.
				return (this.status&InfoStatus.JaHouveReducaoZ)!=0;
			} 
		}

		/// <summary>
		/// Indica que a memoria fiscal está lotada. Nesta situação uma exceção é disparada. ATENÇÃO: Somente se o status estendido está ligado.
		/// </summary>
		public bool MemoriaFiscalLotada
		{
			get 
			{
				// Valida never sets this bit, because st2 bit 0x40 produces an exception with
				// ECF_MEMORIA_FISCAL_CHEIA instead, so only AdicionaStatus can make this true.
				return (this.status&InfoStatus.MemoriaFiscalLotada)!=0;
			} 
		}

		/// <summary>
		/// Expõem o primeiro byte do status. 
		/// NÃO USE ESTE BYTE!
		/// APENAS PARA DESENVOLVIMENTO!
		/// </summary>
		public byte ACK  
		{
            // Never NAK on an existing instance, since both constructors throw for it.
            get {return ack;}
		}

		/// <summary>
		/// Expõem o segundo byte do status. 
		/// NÃO USE ESTE BYTE!
		/// APENAS PARA DESENVOLVIMENTO!
		/// </summary>
		public byte ST1  
		{
            // Raw byte whose bits Valida checks for end of paper, little paper, an open receipt
            // and several error conditions.
            get {return st1;}
		}

		/// <summary>
		/// Expõem o terceiro byte do status. 
		/// NÃO USE ESTE BYTE!
		/// APENAS PARA DESENVOLVIMENTO!
		/// </summary>
		public byte ST2  
		{
			// Raw byte whose bits Valida checks only after every st1 error bit has been found
			// clear.
			get {return st2;}
		}

		/// <summary>
		/// Expõem o quarto byte do status. 
		/// NÃO USE ESTE BYTE!
		/// APENAS PARA DESENVOLVIMENTO!
		/// </summary>
		public short ST3  
		{
			// Zero whenever the instance came from the constructor without st3.
			get {return st3;}
		}
		/// <summary>
		/// Parse do código de retorno estendido para código de retorno do TipoStatus
		/// </summary>
		/// <returns></returns>
		private PririroException.CodigoErro VerificaExtendido()
		{
			// Stays NONE for any st3 outside 1 to 208, including 0 and negative values, so the
			// caller's exception then carries no specific error.
			PririroException.CodigoErro res = PririroException.CodigoErro.NONE;

			// The mapping is many-to-one: several codes share a target, such as 52, 53 and 177 all
			// giving ECF_TOTAL_DIFERENTE_VALORVENDIDO. A CodigoErro therefore cannot be turned
			// back into a unique st3; Valida keeps the raw value separately in codigoExtendido.
			switch (st3)
			{
				// Codes 1 to 4, 6 to 10, 12 and 13 map to RS232_ communication errors; every other
				// handled code maps to an ECF_ error.
				case 1:
					res = PririroException.CodigoErro.RS232_ERROR_HAL01;
					break;
				case 2:
					res = PririroException.CodigoErro.RS232_ERROR_HAL02;
					break;
				case 3:
					res = PririroException.CodigoErro.RS232_ERROR_HAL03;
					break;
				case 4:
					res = PririroException.CodigoErro.RS232_ERROR_HAL04;
					break;
				case 5:
					res = PririroException.CodigoErro.ECF_DATA;
					break;
				case 6:
					res = PririroException.CodigoErro.RS232_STATUS_TIMEOUT_SOLICITACAO;
					break;
				case 7:
					res = PririroException.CodigoErro.RS232_STATUS_TIMEOUT_TRANSFERENCIA;
					break;
				case 8:
					res = PririroException.CodigoErro.RS232_STATUS_CONEXAO_CANCELADA;
					break;
				case 9:
					res = PririroException.CodigoErro.RS232_STATUS_PARAMETROS_INVALIDOS;
					break;
				case 10:
					res = PririroException.CodigoErro.RS232_STATUS_ERRO_SOLICITACAO;
					break;
				// Although this result names end of paper, it is thrown as a plain
				// FiscalException; FimPapelException is built only from st1 bit 0x80.
				case 11:
					res = PririroException.CodigoErro.ECF_FIM_PAPEL;
					break;
				case 12:
					res = PririroException.CodigoErro.RS232_STATUS_TIPO_INVALIDO;
					break;
				case 13:
					res = PririroException.CodigoErro.RS232_STATUS_VERSAO_INVALIDA;
					break;
				case 14:
					res = PririroException.CodigoErro.ECF_NAO_ACIONADA;
					break;
				case 15:
					res = PririroException.CodigoErro.ECF_PARAMETROS_NAO_EXECUTADAS;
					break;
				case 16:
					res = PririroException.CodigoErro.ECF_COMANDO_INVALIDO;
					break;
				case 17:
					res = PririroException.CodigoErro.ECF_NAO_PERMITIDO;
					break;
				case 18:
					res = PririroException.CodigoErro.ECF_PARAMETRO_INVALIDO;
					break;
				case 19:
					res = PririroException.CodigoErro.ECF_ALIQUOTAS_CHEIAS;
					break;
				case 20:
					res = PririroException.CodigoErro.ECF_SEM_PAPEL_CONDICOES;
					break;
				case 21:
					res = PririroException.CodigoErro.ECF_TIPO_CORRENTE_INVALIDO;
					break;
				case 22:
					res = PririroException.CodigoErro.ECF_PAGAMENTO_NAO_EFETUADO;
					break;
				case 23:
					res = PririroException.CodigoErro.ECF_CONTEUDO_VAZIO;
					break;
				case 24:
					res = PririroException.CodigoErro.ECF_ABERTURA_DIA_NAO_EFETUADA;
					break;
				case 25:
					res = PririroException.CodigoErro.ECF_CANCELAMENTO_NAO_PERMITIDO;
					break;
				case 26:
					res = PririroException.CodigoErro.ECF_ERRO_GAVETA;
					break;
				case 27:
					res = PririroException.CodigoErro.ECF_ERRO_NCMS;
					break;
				case 28:
					res = PririroException.CodigoErro.ECF_HORA_NAO_INICIALIZADA;
					break;
				case 29:
					res = PririroException.CodigoErro.ECF_DATA_INVALIDA;
					break;
				case 30:
					res = PririroException.CodigoErro.ECF_DATA_INICIALIZADA;
					break;
				case 31:
					res = PririroException.CodigoErro.ECF_ARQUIVO_CONFIGURACAO;
					break;
				case 32:
					res = PririroException.CodigoErro.ECF_NCMS_INVALIDOS;
					break;
				case 33:
					res = PririroException.CodigoErro.ECF_ECF_NAO_TERMINADO;
					break;
				case 34:
					res = PririroException.CodigoErro.ECF_PEDINDO_REDUCAOZ;
					break;
				case 35:
					res = PririroException.CodigoErro.ECF_CUPOM_ABERTO;
					break;
				case 36:
					res = PririroException.CodigoErro.ECF_CODIGO_INVALIDO;
					break;
				case 37:
					res = PririroException.CodigoErro.ECF_UF_INVALIDA;
					break;
				case 38:
					res = PririroException.CodigoErro.ECF_MEIO_INVALIDO;
					break;
				case 39:
					res = PririroException.CodigoErro.ECF_INDICE_INVALIDO;
					break;
				case 40:
					res = PririroException.CodigoErro.ECF_INFORMACOES_DIFERENTES;
					break;
				case 41:
					res = PririroException.CodigoErro.ECF_POUCO_PAPEL;
					break;
				case 42:
					res = PririroException.CodigoErro.ECF_SEM_PAPEL;
					break;
				case 43:
					res = PririroException.CodigoErro.ECF_DATA_HORA_INVALIDA;
					break;
				case 44:
					res = PririroException.CodigoErro.ECF_NAO_ECF;
					break;
				case 45:
					res = PririroException.CodigoErro.ECF_INDICE_TOTALIZADOR_INVALIDO;
					break;
				case 46:
					res = PririroException.CodigoErro.ECF_SINTEGRA;
					break;
				case 47:
					res = PririroException.CodigoErro.ECF_TOTALIZADOR_NAO_FISCAL;
					break;
				case 48:
					// Same target as code 33.
					res = PririroException.CodigoErro.ECF_ECF_NAO_TERMINADO;
					break;
				case 49:
					res = PririroException.CodigoErro.ECF_ALTERACAO_NAO_EFETUADA;
					break;
				case 50:
					res = PririroException.CodigoErro.ECF_COMANDO_CANCELADO;
					break;
				case 51:
					res = PririroException.CodigoErro.ECF_SEM_CUPOM;
					break;
				case 52:
					res = PririroException.CodigoErro.ECF_TOTAL_DIFERENTE_VALORVENDIDO;
					break;
				case 53:
					res = PririroException.CodigoErro.ECF_TOTAL_DIFERENTE_VALORVENDIDO;
					break;
				case 54:
					res = PririroException.CodigoErro.ECF_FORMA_PAGAMENTO_INVALIDA;
					break;
				case 55:
					res = PririroException.CodigoErro.ECF_FORMA_PAGAMENTO_NAO_PROGRAMADA;
					break;
				case 56:
					res = PririroException.CodigoErro.ECF_VINCULADO_REDUCAO_INVALIDO;
					break;
				case 57:
					res = PririroException.CodigoErro.ECF_CODIGO_OPERADOR_INVALIDO;
					break;
				case 58:
					res = PririroException.CodigoErro.ECF_PEDIU_SINTEGRA;
					break;
				case 59:
					res = PririroException.CodigoErro.ECF_LIMITE_REDUCAO;
					break;
				case 60:
					res = PririroException.CodigoErro.ECF_COMUNICACAO_IMPRESSORA;
					break;
				case 61:
					res = PririroException.CodigoErro.ECF_INFORMACAO_INVALIDA;
					break;
				case 62:
					res = PririroException.CodigoErro.ECF_CARACTER_INVALIDO;
					break;
				case 63:
					res = PririroException.CodigoErro.ECF_SERIAL_INVALIDO;
					break;
				case 64:
					res = PririroException.CodigoErro.ECF_SERIAL_NAO_COMPATIVEL;
					break;
				case 65:
					res = PririroException.CodigoErro.ECF_FLAG_FISCAL_INVALIDO;
					break;
				case 66:
					res = PririroException.CodigoErro.ECF_MODELO_INVALIDO;
					break;
				case 67:
					res = PririroException.CodigoErro.ECF_MD5_INVALIDO;
					break;
				case 68:
					res = PririroException.CodigoErro.ECF_PERMISSAO;
					break;
				case 69:
					res = PririroException.CodigoErro.ECF_RELACIONAMENTO;
					break;
				case 70:
					res = PririroException.CodigoErro.ECF_MODIFICACAO_IGNORADA;
					break;
				case 71:
					res = PririroException.CodigoErro.ECF_PARTIDA_MODO;
					break;
				case 72:
					res = PririroException.CodigoErro.ECF_EMPRESA_INVALIDA;
					break;
				case 73:
					res = PririroException.CodigoErro.ECF_HORA_INVALIDA;
					break;
				case 74:
					res = PririroException.CodigoErro.ECF_TOTALIZADOR_NAO_CADASTRADO;
					break;
				case 75:
					res = PririroException.CodigoErro.ECF_MENSAGEM_PROMOCIONAL;
					break;
				case 76:
					res = PririroException.CodigoErro.ECF_CMC7;
					break;
				case 77:
					res = PririroException.CodigoErro.ECF_MODELO;
					break;
				case 78:
					res = PririroException.CodigoErro.ECF_MEMORIA;
					break;
				case 79:
					res = PririroException.CodigoErro.ECF_LOGOTIPO;
					break;
				case 80:
					res = PririroException.CodigoErro.ECF_CUPOM_FISCAL;
					break;
				case 81:
					res = PririroException.CodigoErro.ECF_CAIXA;
					break;
				case 82:
					// Same target as code 31.
					res = PririroException.CodigoErro.ECF_ARQUIVO_CONFIGURACAO;
					break;
				case 83:
					res = PririroException.CodigoErro.ECF_GERENCIAL_ABERTO;
					break;
				case 84:
					res = PririroException.CodigoErro.ECF_NAO_FISCAL_ABERTO;
					break;
				case 85:
					res = PririroException.CodigoErro.ECF_RELATORIO_GERENCIAL;
					break;
				case 86:
					res = PririroException.CodigoErro.ECF_UNIDADE_MEDIDA;
					break;
				case 87:
					res = PririroException.CodigoErro.ECF_TAXA_ARREDONDAMENTO;
					break;
				case 88:
					res = PririroException.CodigoErro.ECF_MEMORIA_FISCAL;
					break;
				case 89:
					res = PririroException.CodigoErro.ECF_MEMORIA_FISCAL_LOTADA;
					break;
				case 90:
					res = PririroException.CodigoErro.ECF_ARQUIVO_AUTORIZACAO;
					break;
				case 91:
					res = PririroException.CodigoErro.ECF_CHAVE_MD5;
					break;
				case 92:
					res = PririroException.CodigoErro.ECF_INTERVENCAO_TECNICA;
					break;
				case 93:
					res = PririroException.CodigoErro.ECF_RECEBIMENTOS;
					break;
				case 94:
					res = PririroException.CodigoErro.ECF_HORARIO_VERAO;
					break;
				case 95:
					res = PririroException.CodigoErro.ECF_BLOQUEIO_MFD;
					break;
				case 96:
					// Same target as code 30.
					res = PririroException.CodigoErro.ECF_DATA_INICIALIZADA;
					break;
				case 97:
					res = PririroException.CodigoErro.ECF_INIALIZADO;
					break;
				case 98:
					res = PririroException.CodigoErro.ECF_INDICE_NCMS;
					break;
				case 99:
					res = PririroException.CodigoErro.ECF_DESCONTO_INVALIDO;
					break;
				case 100:
					res = PririroException.CodigoErro.ECF_TOKEN_INVALIDO;
					break;
				case 101:
					res = PririroException.CodigoErro.ECF_REDUCAO_DIA;
					break;
				case 102:
					res = PririroException.CodigoErro.ECF_REDUCAO_MES;
					break;
				case 103:
					res = PririroException.CodigoErro.ECF_MFD_ZERO;
					break;
				case 104:
					res = PririroException.CodigoErro.ECF_MEMORIA_FISCAL_VAZIA;
					break;
				case 105:
					res = PririroException.CodigoErro.ECF_JOURNAL;
					break;
				case 106:
					res = PririroException.CodigoErro.ECF_BOLETO;
					break;
				case 107:
					res = PririroException.CodigoErro.ECF_SEM_CONDICOES;
					break;
				case 108:
					res = PririroException.CodigoErro.ECF_RELATORIO_GERENCIAL_OPERADOR;
					break;
				case 109:
					res = PririroException.CodigoErro.ECF_CNPJ_INVALIDO;
					break;
				case 110:
					res = PririroException.CodigoErro.ECF_NAO_DEVE;
					break;
				case 111:
					res = PririroException.CodigoErro.ECF_NAO_PODE_LER_GT;
					break;
				case 112:
					// Same target as code 58.
					res = PririroException.CodigoErro.ECF_PEDIU_SINTEGRA;
					break;
				case 113:
					// Same target as code 103.
					res = PririroException.CodigoErro.ECF_MFD_ZERO;
					break;
				case 114:
					res = PririroException.CodigoErro.ECF_MFD_LOTADO;
					break;
				case 115:
					res = PririroException.CodigoErro.ECF_PAF_JAESTAATIVO;
					break;
				case 116:
					res = PririroException.CodigoErro.ECF_PAF_JAESTADESATIVADO;
					break;
				case 117:
					res = PririroException.CodigoErro.ECF_PAF_PAFNAOATIVO;
					break;
				case 118:
					res = PririroException.CodigoErro.ECF_PAF_TOTALPAGAMENTON_ALTERADO;
					break;
				case 119:
					res = PririroException.CodigoErro.ECF_PAF_CIFRAO_TOTALIZADOR;
					break;
				case 120:
					// Second of three codes, with 104 and 186, that map to
					// ECF_MEMORIA_FISCAL_VAZIA.
					res = PririroException.CodigoErro.ECF_MEMORIA_FISCAL_VAZIA;
					break;
				case 121:
					res = PririroException.CodigoErro.ECF_ESCRITA_NAO_RECOMENDADA;
					break;
				case 122:
					res = PririroException.CodigoErro.ECF_NUMERO_CAIXA_INVALIDO;
					break;
				case 123:
					res = PririroException.CodigoErro.ECF_CPF_INVALIDO;
					break;
				case 124:
					res = PririroException.CodigoErro.ECF_INSCRICAO_INVALIDA;
					break;
				case 125:
					res = PririroException.CodigoErro.ECF_FUNCAO_NAO_SUPORTADA;
					break;
				case 126:
					res = PririroException.CodigoErro.ECF_TOKEN_JA_SOLICITADO;
					break;
				case 127:
					res = PririroException.CodigoErro.ECF_SEM_LOGOTIPO;
					break;
				case 128:
					res = PririroException.CodigoErro.ECF_TOKEN_SOLICITADO;
					break;
				case 129:
					res = PririroException.CodigoErro.ECF_COD_BAR_MANY;
					break;
				case 130:
					res = PririroException.CodigoErro.ECF_ALIQUOTAS_VAZIAS;
					break;
				case 131:
					res = PririroException.CodigoErro.ECF_NCM_MANY;
					break;
				case 132:
					res = PririroException.CodigoErro.ECF_EST_MANY;
					break;
				case 133:
					res = PririroException.CodigoErro.ECF_INFORMACAO_REDUCAO;
					break;
				case 134:
					res = PririroException.CodigoErro.ECF_PAF_TOTAL_OPERADOR;
					break;
				case 135:
					res = PririroException.CodigoErro.ECF_INDICE_COD_BARRAS_INVALIDO;
					break;
				case 136:
					res = PririroException.CodigoErro.ECF_INDICE_COD_BARRAS_VAZIO;
					break;
				case 137:
					res = PririroException.CodigoErro.ECF_COD_BARRAS_INEXISTENTE;
					break;
				case 138:
					res = PririroException.CodigoErro.ECF_DESCRICAO_INVALIDA;
					break;
				case 139:
					res = PririroException.CodigoErro.ECF_IDENTIFICADOR_INVALIDO;
					break;
				case 140:
					res = PririroException.CodigoErro.ECF_TIPO_CODIGO_BARRAS_INEXISTENTE;
					break;
				case 141:
					res = PririroException.CodigoErro.ECF_ALTURA_INVALIDA;
					break;
				case 142:
					res = PririroException.CodigoErro.ECF_CODIGO_BARRAS_INVALIDO;
					break;
				case 143:
					res = PririroException.CodigoErro.ECF_IDENTIFICADOR_INEXISTENTE;
					break;
				case 144:
					res = PririroException.CodigoErro.ECF_TIPO_COD_BARRAS_INEXISTENTE;
					break;
				case 145:
					res = PririroException.CodigoErro.ECF_ALTURA_COD_BARRAS_INVALIDA;
					break;
				case 146:
					res = PririroException.CodigoErro.ECF_VALOR_DESTINO_INVALIDO;
					break;
				case 147:
					res = PririroException.CodigoErro.ECF_INDEXADOR_INVALIDO;
					break;
				case 148:
					res = PririroException.CodigoErro.ECF_CODIGO_CLIENTE_EXISTENTE;
					break;
				case 149:
					res = PririroException.CodigoErro.ECF_INFORMACAO_CLIENTE_VAZIA;
					break;
				case 150:
					res = PririroException.CodigoErro.ECF_TIPOFORMATACLIENTEINVALIDO;
					break;
				case 151:
					res = PririroException.CodigoErro.ECF_NUMERO_CLIENTE_INVALIDO;
					break;
				case 152:
					res = PririroException.CodigoErro.ECF_NOMECLIENTEINVALIDO;
					break;
				case 153:
					res = PririroException.CodigoErro.ECF_ENDERECO_INVALIDO;
					break;
				case 154:
					res = PririroException.CodigoErro.ECF_TELEFONE_INVALIDO;
					break;
				case 155:
					res = PririroException.CodigoErro.ECF_REGISTRADO;
					break;
				case 156:
					res = PririroException.CodigoErro.ECF_CPFCNPJ_JAREGISTRADO;
					break;
				case 157:
					res = PririroException.CodigoErro.ECF_CONTA_CLIENTE_INVALIDA;
					break;
				case 158:
					res = PririroException.CodigoErro.ECF_ERROAO_IMPRIMIR_CHEQUE;
					break;
				case 159:
					res = PririroException.CodigoErro.ECF_REIMPRIMIR_USUARIO;
					break;
				case 160:
					res = PririroException.CodigoErro.ECF_MICR_INVALIDO;
					break;
				case 161:
					res = PririroException.CodigoErro.ECF_VALORCOMPLEMENTAR_INVALIDO;
					break;
				case 162:
					res = PririroException.CodigoErro.ECF_CIDADE_INVALIDA;
					break;
				case 163:
					res = PririroException.CodigoErro.ECF_PLANO_INVALIDO;
					break;
				case 164:
					res = PririroException.CodigoErro.ECF_MENSAGEM_DUPLICADA;
					break;
				case 165:
					res = PririroException.CodigoErro.ECF_REIMPRESSAO_GERENCIAL;
					break;
				case 166:
					res = PririroException.CodigoErro.ECF_MENSAGEM_EMPTY;
					break;
				case 167:
					res = PririroException.CodigoErro.ECF_BLOCKTAMPER;
					break;
				case 168:
					res = PririroException.CodigoErro.ECF_BLOCKCAIXA;
					break;
				case 169:
					res = PririroException.CodigoErro.ECF_DATAHORAINVALIDA;
					break;
				case 170:
					res = PririroException.CodigoErro.ECF_INSTRUCAO;
					break;
				case 171:
					res = PririroException.CodigoErro.ECF_SUBTOTALIZADOR_INEXISTENTE;
					break;
				case 172:
					res = PririroException.CodigoErro.ECF_ONLINE;
					break;
				case 173:
					res = PririroException.CodigoErro.ECF_TOTALIZADORCONFIGURADO;
					break;
				case 174:
					res = PririroException.CodigoErro.ECF_ALIQUOTA_INVALIDA;
					break;
				case 175:
					res = PririroException.CodigoErro.ECF_JAREGISTRADO;
					break;
				case 176:
					res = PririroException.CodigoErro.ECF_FORMA_PAGAMENTO_DUPLICADA;
					break;
				case 177:
					res = PririroException.CodigoErro.ECF_TOTAL_DIFERENTE_VALORVENDIDO;
					break;
				case 178:
					res = PririroException.CodigoErro.ECF_PLU_CADASTRADO;
					break;
				case 179:
					res = PririroException.CodigoErro.ECF_PLUINVALIDO;
					break;
				case 180:
					res = PririroException.CodigoErro.ECF_NOME_TRANSPORTADORA_INVALIDO;
					break;
				case 181:
					res = PririroException.CodigoErro.ECF_TIPO_TRANSPORTE_INVALIDO;
					break;
				case 182:
					res = PririroException.CodigoErro.ECF_CODIGO_TRANSPORTADORA_INVALIDO;
					break;
				case 183:
					res = PririroException.CodigoErro.ECF_COD_AGRUPAMENTO_VAZIO;
					break;
				case 184:
					res = PririroException.CodigoErro.ECF_INDICE_TRANSPORTADORA_INVALIDO;
					break;
				case 185:
					res = PririroException.CodigoErro.ECF_PIS_INEXISTENTE;
					break;
				case 186:
					res = PririroException.CodigoErro.ECF_MEMORIA_FISCAL_VAZIA;
					break;
				case 187:
					res = PririroException.CodigoErro.ECF_SERVIDOR_DESCONECTADO;
					break;
				case 188:
					res = PririroException.CodigoErro.ECF_DLL_SERVIDOR_NAO_ENCONTRADA;
					break;
				case 189:
					res = PririroException.CodigoErro.ECF_EXE_SERVIDOR_NAO_ENCONTRADO;
					break;
				case 190:
					res = PririroException.CodigoErro.ECF_LOOPBACK_NAO_RESPONDE;
					break;
				case 191:
					res = PririroException.CodigoErro.ECF_IMPRESSORA_NAO_RESPONDE;
					break;
				case 192:
					res = PririroException.CodigoErro.ECF_VALOR_LOCAL_EMBARQUE_INVALIDO;
					break;
				case 193:
					res = PririroException.CodigoErro.ECF_VALOR_LOCAL_DESTINO_INVALIDO;
					break;
				case 194:
					res = PririroException.CodigoErro.ECF_ETAPA_INVALIDA;
					break;
				case 195:
					res = PririroException.CodigoErro.ECF_ACAO_NAO_EXECUTADA;
					break;
				case 196:
					res = PririroException.CodigoErro.ECF_CODIGO_COMPRADOR_INVALIDO;
					break;
				case 197:
					res = PririroException.CodigoErro.ECF_CODIGO_COMPRADOR_NAO_CADASTRADO;
					break;
				case 198:
					res = PririroException.CodigoErro.ECF_CODIGO_DE_MUNICIPIO_INVALIDO;
					break;
				case 199:
					res = PririroException.CodigoErro.ECF_DATA_SAIDA_NAO_CADASTRADA;
					break;
				case 200:
					res = PririroException.CodigoErro.ECF_INSCRICAO_ESTADUAL_INVALIDA;
					break;
				case 201:
					res = PririroException.CodigoErro.ECF_QTD_USUARIOS_INVALIDA;
					break;
				case 202:
					res = PririroException.CodigoErro.ECF_INFORMACOES_COMPRADOR_INVALIDA;
					break;
				case 203:
					res = PririroException.CodigoErro.ECF_VALOR_PASSAGEM_INVALIDO;
					break;
				case 204:
					res = PririroException.CodigoErro.ECF_INFORMACOES_DESTINO_INVALIDA;
					break;
				case 205:
					res = PririroException.CodigoErro.ECF_ACENTO_INVALIDO;
					break;
				case 206:
					res = PririroException.CodigoErro.ECF_INFORMACOES_BILHETE_INVALIDA;
					break;
				case 207:
					res = PririroException.CodigoErro.ECF_MOEDAS_DIFERENTES;
					break;
				case 208:
					// 208 is the highest handled value; anything above it leaves res at NONE.
					res = PririroException.CodigoErro.ECF_INDICE_FASE_INVALIDO;
					break;
			}
			// Called only from the st2 bit 0x01 branch of Valida, when no fiscal receipt is open
			// and st3 is non-zero.
			return res;
		}
		
		private void Valida()
		{
			// Runs before any check, so CheckOverload is cleared even when Valida goes on to
			// throw.
			ImpressoraFiscal.Logger.CheckOverload = false;
			// Most conditions only build the exception here, so that it can receive
			// codigoExtendido before being thrown once at the end.
			FiscalException exception = null;
			// End of paper outranks every other bit, and when it is set neither PoucoPapel nor
			// CupomFiscalAberto is recorded.
			if ((st1 & 0x80) != 0x00)
				exception = new FimPapelException(origem,PririroException.CodigoErro.ECF_FIM_PAPEL);
			else
			{
				// These flags are set before the error chain so that the st2 bit 0x01 branch can
				// see CupomFiscalAberto. Example: st1 = 0x42 adds PoucoPapel and
				// CupomFiscalAberto, giving status 67. No error is raised, because 0x40 and 0x02
				// are not among the bits the chain tests.
				if ((st1 & 0x40) != 0x00)
					this.status |= InfoStatus.PoucoPapel;
				// Only the fiscal receipt kind is derived from the bytes; the other open-receipt
				// flags never come from st1 or st2.
				if ((st1 & 0x02) != 0x00)
					this.status |= InfoStatus.CupomFiscalAberto;
			}
			// This chain runs only when end of paper is not pending, so st1 = 0x88 still yields
			// end of paper. Only the first matching bit counts, in this order.
			if (exception != null)
			{
			}
			else if ((st1 & 0x20) != 0x00)
				exception = new FiscalException(origem,PririroException.CodigoErro.ECF_ERRO_RELOGIO);
			else if ((st1 & 0x10) != 0x00)
				exception = new FiscalException(origem,PririroException.CodigoErro.RS232_STATUS_ERRO_SOLICITACAO);
			else if ((st1 & 0x08) != 0x00)
				exception = new FiscalException(origem,PririroException.CodigoErro.ECF_ERRO_COMANDO);
			else if ((st1 & 0x04) != 0x00)
				exception = new FiscalException(origem,PririroException.CodigoErro.ECF_COMANDO_INEXISTENTE);
			else if ((st1 & 0x01) != 0x00)
				exception = new FiscalException(origem,PririroException.CodigoErro.ECF_ERRO_COMANDO);
			else if ((st2 & 0x80) != 0x00)
				exception = new FiscalException(origem,PririroException.CodigoErro.ECF_TIPO_PARAMETRO_INVALIDO);
			else if ((st2 & 0x40) != 0x00)
				exception = new FiscalException(origem,PririroException.CodigoErro.ECF_MEMORIA_FISCAL_CHEIA);
			else if ((st2 & 0x20) != 0x00)
				throw new FiscalException(origem,PririroException.CodigoErro.ECF_ERRO_MEMORIA);
			else if ((st2 & 0x10) != 0x00)
				exception = new FiscalException(origem,PririroException.CodigoErro.ECF_NAO_ACIONADA);
			else if ((st2 & 0x08) != 0x00)
				exception = new FiscalException(origem,PririroException.CodigoErro.ECF_DATA);
			else if ((st2 & 0x04) != 0x00)
				throw new FiscalException(origem,PririroException.CodigoErro.ECF_DATA_NAO_INICIALIZADA);
			else if ((st2 & 0x02) != 0x00)
				exception = new FiscalException(origem,PririroException.CodigoErro.ECF_NOME);
			else if ((st2 & 0x01) != 0x00)
			{
				// Stays NONE when no receipt is open and st3 is 0, which is always the case with
				// the constructor that takes no st3.
				PririroException.CodigoErro erro = PririroException.CodigoErro.NONE;
				// An open fiscal receipt takes precedence over st3. Example: st1 = 0x02, st2 =
				// 0x01, st3 = 17 gives RS232_STATUS_TIMEOUT_TRANSFERENCIA. With st1 = 0x00 and the
				// same st2 and st3, VerificaExtendido gives ECF_NAO_PERMITIDO.
				if ((this.status & InfoStatus.CupomFiscalAberto) != 0x00)
					erro = PririroException.CodigoErro.RS232_STATUS_TIMEOUT_TRANSFERENCIA;
				else if (st3 != 0)
					erro = this.VerificaExtendido();
				// The exception is built even when erro is NONE, so a set st2 bit 0x01 always ends
				// construction with a throw.
				exception = new FiscalException(origem, erro);
			}
			// Reached by every error except st2 bits 0x20 and 0x04, which throw directly in the
			// chain and so never pass through this assignment.
			if (exception != null)
			{
				// Attaches the raw st3 to any exception that gets here, including end of paper and
				// errors unrelated to st3; it is 0 from the shorter constructor.
				exception.codigoExtendido = st3;
				throw exception;
			}

			// Pending logger nodes are closed only on this success path, and only when SkipClosing
			// is false; any throw above leaves them open.
			if (!ImpressoraFiscal.Logger.SkipClosing)
			{
				// Only the node names Metodo and Propriedade are passed for closing.
				ImpressoraFiscal.Logger.ClosePendingNodes(new string[] {"Metodo","Propriedade"});
			}
		}

		/// <summary>
		/// Converte a classe StatusImpressora para seu primitivo Status.
		/// </summary>
		public static implicit operator InfoStatus (StatusImpressora m)
		{  
			// Returns the accumulated flags, OK bit included; a null argument throws
			// NullReferenceException when its status field is read.
			return m.status;
		}

		/// <summary>
		/// Adiciona um status ao objeto.
		/// </summary>
		internal void AdicionaStatus(InfoStatus status)
		{
			// Bits can only be added, never removed, and adding a flag that is already present
			// changes nothing. This is the only way flags such as TampaAberta or JaHouveReducaoZ
			// reach the object.
			this.status |= status;
		}
	}
}
