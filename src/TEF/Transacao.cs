/*
 * Builds a read-only record of one transaction from a key-value answer file, then lets the calling
 * code attach payment data and make copies. The file-reading constructor stores the three file
 * names and the encoding and immediately calls MontarTransacao, which fills the private fields
 * from the answer file. The public properties only return those fields. After construction, state
 * changes only through ValorFormaPagamento, NumeroCupom and SetarFormaPagamento. Clone copies the
 * fields into an instance made with the parameterless constructor, so no file is read again, and
 * the three parcel lists and the receipt lines list end up shared with the original.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Pririro.Fiscal.TEF
{
	/// <summary>
	/// Representa os campos da transação.
	/// </summary>
	[Serializable]
	public class Transacao : ICloneable
	{
		#region Variáveis

		/// <summary>
		/// The three file names are only returned by the internal properties and copied by Clone;
		/// of them, only arquivoResposta is read, by MontarTransacao.
		/// </summary>
		private string arquivoResposta = "";
		private string arquivoSolicitacao = "";
		private string arquivoStatus = "";

		/// <summary>
		/// Payment data are not read from the answer file; they keep these values until the
		/// internal setters or SetarFormaPagamento change them.
		/// </summary>
		private string formaPagamento = "";
		private decimal valorFormaPagamento = 0;
		private int numeroCupom = 0;
		/// <summary>
		/// Encoding used to read the answer file; it stays null for instances built by the
		/// parameterless constructor until Clone copies it in.
		/// </summary>
		private Encoding encoding = null;		

		/// <summary>
		/// Each string field below holds the trimmed text after the first '=' of the answer-file
		/// line whose first three characters match its key, and stays empty when no such line
		/// appears.
		/// </summary>
		private string header = "";
		private string identificacao = "";
		private string cupomVinculado = "";
		private string valor = "";
		private string moeda = "";
		private string cmc7 = "";
		private string tipoPessoa = "";
		private string cpfCnpj = "";
		private string dataCheque = "";

		private string status = "";
		private string rede = "";
		private string tipo = "";
		private string nsu = "";
		private string codigoAutorizacao = "";
		private string numeroLote = "";
		private string timeStampHost = "";
		private string timeStampLocal = "";

		private string tipoParcelamento = "";
		private string quantidadeParcelas = "";
		/// <summary>
		/// The parcel lists grow by one entry per 019, 020 and 021 line, in file order; nothing
		/// checks their counts against each other or against quantidadeParcelas.
		/// </summary>
		private System.Collections.ArrayList dataVencimentoParcela = new System.Collections.ArrayList();
		private System.Collections.ArrayList valorParcela = new System.Collections.ArrayList();
		private System.Collections.ArrayList nsuParcela = new System.Collections.ArrayList();

		private string data = "";
		private string hora = "";
		private string dataPreDatado = "";

		private string nsuTransacaoCancelada = "";
		private string timeStampCancelamento = "";
		private string finalizacao = "";
		/// <summary>
		/// Kept as text; the file-reading constructor starts it at "0", and MontarTransacao resets
		/// it to "0" if a 028 line left it empty.
		/// </summary>
		private string quantidadeLinhas = "";

		/// <summary>
		/// Each 029 line adds one receipt line with its surrounding double quotes removed and
		/// "\r\n" appended, so the entries can be joined directly into multi-line text.
		/// </summary>
		private System.Collections.ArrayList linhasComprovante = new System.Collections.ArrayList();

		private string textoOperador = "";
		private string textoCliente = "";

		private string autenticacao = "";
		private string banco = "";
		private string agencia = "";
		private string digitoAgencia = "";
		private string contaCorrente = "";
		private string digitoContaCorrente = "";
		private string numeroCheque = "";
		private string digitoCheque = "";
		private string administradora = "";
		private string trailer = "";
		#endregion

		#region Construtor

		/// <summary>
		/// Construtor da classe Transacao.
		/// </summary>
		internal Transacao()
		{

		}

		#region LerArquivoTexto
		/// <summary>
		/// Construtor da classe Transacao.
		/// </summary>
		/// <param name="encoding">Encoding depende do SO.</param>
		/// <param name="arquivoSolicitacao">Nome do arquivo de solicitação da transação.</param>
		/// <param name="arquivoResposta">Nome do arquivo de resposta da transação.</param>
		/// <param name="arquivoStatus">Nome do arquivo de status da transação.</param>
		internal Transacao( System.Text.Encoding encoding, string arquivoSolicitacao, string arquivoResposta, string arquivoStatus )		
		{
			// Set to null rather than the empty default, so FormaPagamento reports null until
			// SetarFormaPagamento is called.
			this.formaPagamento= null;
			this.arquivoSolicitacao = arquivoSolicitacao;
			this.arquivoResposta = arquivoResposta;
			this.arquivoStatus = arquivoStatus;
			this.encoding = encoding;
			// Start value for the line count; a 028 line in the file replaces it.
			this.quantidadeLinhas = "0";
			// Reads the answer file synchronously; any exception from opening or reading it
			// propagates out of this constructor, so no instance is returned.
			this.MontarTransacao();

		}
		#endregion

		#endregion

		#region Propriedades

		internal string ArquivoResposta
		{
			get
			{
				return this.arquivoResposta;
			}
		}

		internal string ArquivoSolicitacao
		{
			get
			{
				return this.arquivoSolicitacao;
			}
		}

		internal string ArquivoStatus
		{
			get
			{
				return this.arquivoStatus;
			}
		}

		/// <summary>
		/// Set by calling code after construction; the answer file never fills it, and Clone copies
		/// it.
		/// </summary>
		internal decimal ValorFormaPagamento
		{
			set
			{
				this.valorFormaPagamento = value;
			}
			get
			{
				return this.valorFormaPagamento;
			}
		}

		internal int NumeroCupom
		{
			set
			{
				this.numeroCupom = value;
			}
			get
			{
				return this.numeroCupom;
			}
		}

		/// <summary>
		/// Null after the file-reading constructor until SetarFormaPagamento sets it; empty after
		/// the parameterless one.
		/// </summary>
		public string FormaPagamento
		{
			get
			{
				return this.formaPagamento;
			}
		}

		public string Header
		{
			get
			{
				return this.header;
			}
		}

		public string Identificacao
		{
			get 
			{ 
				return this.identificacao; 
			}
		}

		public string CupomVinculado
		{
			get 
			{ 
				return this.cupomVinculado; 
			}
		}

		/// <summary>
		/// Returned exactly as read, with no parsing into a number, so callers must convert it
		/// themselves.
		/// </summary>
		public string Valor
		{
			get 
			{ 
				return this.valor; 
			}
		}

		public string Moeda
		{
			get 
			{ 
				return this.moeda; 
			}
		}

		public string CMC7
		{
			get 
			{ 
				return this.cmc7; 
			}
		}

		public string TipoPessoa
		{
			get 
			{ 
				return this.tipoPessoa; 
			}
		}

		public string CPF_CNPJ
		{
			get 
			{ 
				return this.cpfCnpj; 
			}
		}

		public string DataCheque
		{
			get 
			{ 
				return this.dataCheque; 
			}
		}

		public string Status
		{
			get 
			{ 
				return this.status; 
			}
		}

		public string Rede
		{
			get 
			{ 
				return this.rede; 
			}
		}

		public string Tipo
		{
			get 
			{ 
				return this.tipo; 
			}
		}

		public string NSU
		{
			get 
			{ 
				return this.nsu; 
			}
		}

		public string CodigoAutorizacao
		{
			get 
			{ 
				return this.codigoAutorizacao; 
			}
		}

		public string NumeroLote
		{
			get 
			{ 
				return this.numeroLote; 
			}
		}

		public string TimeStampHost
		{
			get 
			{ 
				return timeStampHost; 
			}
		}

		public string TimeStampLocal
		{
			get 
			{ 
				return this.timeStampLocal; 
			}
		}

		public string TipoParcelamento
		{
			get 
			{ 
				return this.tipoParcelamento; 
			}
		}

		public string QuantidadeParcelas
		{
			get 
			{ 
				return this.quantidadeParcelas; 
			}
		}
		
		/// <summary>
		/// Returns the live list, not a copy, so changes made by callers alter this transaction and
		/// any clone sharing the list.
		/// </summary>
		public System.Collections.ArrayList DataVencimentoParcela
		{
			get 
			{ 
				return this.dataVencimentoParcela; 
			}
		}

		public System.Collections.ArrayList ValorParcela
		{
			get 
			{ 
				return this.valorParcela; 
			}
		}

		public System.Collections.ArrayList NSUParcela
		{
			get 
			{ 
				return this.nsuParcela; 
			}
		}

		public string Data
		{
			get 
			{ 
				return this.data; 
			}
		}

		public string Hora
		{
			get 
			{ 
				return this.hora; 
			}
		}

		public string DataPreDatado
		{
			get 
			{ 
				return this.dataPreDatado; 
			}
		}

		public string NSUTransacaoCancelada
		{
			get 
			{ 
				return this.nsuTransacaoCancelada; 
			}
		}

		public string TimeStampCancelamento
		{
			get 
			{ 
				return this.timeStampCancelamento; 
			}
		}

		public string Finalizacao
		{
			get 
			{ 
				return this.finalizacao; 
			}
		}

		/// <summary>
		/// Never empty after the file-reading constructor, since MontarTransacao resets an empty
		/// value to "0"; it is still text and is not compared with the size of LinhasComprovante.
		/// </summary>
		public string QuantidadeLinhas
		{
			get 
			{ 
				return this.quantidadeLinhas; 
			}
		}

		public System.Collections.ArrayList LinhasComprovante
		{
			get 
			{ 
				return this.linhasComprovante; 
			}
		}

		/// <summary>
		/// Never empty after the file-reading constructor, because MontarTransacao supplies a
		/// default message when no 030 line gave text.
		/// </summary>
		public string TextoOperador
		{
			get 
			{ 
				return this.textoOperador; 
			}
		}

		public string TextoCliente
		{
			get 
			{ 
				return this.textoCliente; 
			}
		}

		public string Autenticacao
		{
			get 
			{ 
				return this.autenticacao; 
			}
		}

		public string Banco
		{
			get 
			{ 
				return this.banco; 
			}
		}

		public string Agencia
		{
			get 
			{ 
				return this.agencia; 
			}
		}

		public string DigitoAgencia
		{
			get 
			{ 
				return this.digitoAgencia; 
			}
		}

		/// <summary>
		/// Returns the value of the 036 line from the answer file.
		/// </summary>
		public string ContaCarrente
		{
			get 
			{ 
				return this.contaCorrente; 
			}
		}

		public string DigitoContaCorrente
		{
			get 
			{ 
				return this.digitoContaCorrente; 
			}
		}

		public string NumeroCheque
		{
			get 
			{ 
				return this.numeroCheque; 
			}
		}

		public string DigitoCheque
		{
			get 
			{ 
				return this.digitoCheque; 
			}
		}

		public string Administradora
		{
			get 
			{ 
				return this.administradora; 
			}
		}
		
		public string Trailer
		{
			get 
			{ 
				return this.trailer; 
			}
		}

		#endregion

		#region Métodos

		#region LerArquivoTexto

		/// <summary>
		/// Monta as parcelas e o comprovante da transação.
		/// </summary>
		private void MontarTransacao()
		{
			// Declared outside the try so the finally block can close it even when a later step
			// throws.
			StreamReader sr = null;
			try
			{
				sr = new StreamReader(arquivoResposta, encoding);

				string linha = "";
				linha = sr.ReadLine();

				while (linha != null)
				{
					// IndexOf returns -1 when a line has no '=', giving 0 here, so the whole
					// trimmed line becomes the value; for "012-000 = 123456" the '=' is at 8,
					// Substring(9) gives " 123456" and Trim leaves "123456".
					int posicao = linha.IndexOf("=") + 1;
					string valorPropriedade = linha.Substring(posicao).Trim();
					// A line shorter than three characters, such as a blank one, matches no field
					// and is ignored.
					string campo = linha.Length < 3 ? linha : linha.Substring(0, 3);

					// Keys are matched on the first three characters only, so anything after them
					// is ignored. For most keys, a repeated line overwrites the earlier value,
					// while 019, 020, 021 and 029 append instead. Unknown keys fall to default and
					// are skipped.
					switch (campo)
					{ 
						case "000":
							this.header = valorPropriedade;
							break;
						case "001":
							this.identificacao = valorPropriedade;
							break;
						case "002":
							this.cupomVinculado = valorPropriedade;
							break;
						case "003":
							this.valor = valorPropriedade;
							break;
						case "004":
							this.moeda = valorPropriedade;
							break;
						case "005":
							this.cmc7 = valorPropriedade;
							break;
						case "006":
							this.tipoPessoa = valorPropriedade;
							break;
						case "007":
							this.cpfCnpj = valorPropriedade;
							break;
						case "008":
							this.dataCheque = valorPropriedade;
							break;
						case "009":
							this.status = valorPropriedade;
							break;
						case "010":
							this.rede = valorPropriedade;
							break;
						case "011":
							this.tipo = valorPropriedade;
							break;
						case "012":
							this.nsu = valorPropriedade;
							break;
						case "013":
							this.codigoAutorizacao = valorPropriedade;
							break;
						case "014":
							this.numeroLote = valorPropriedade;
							break;
						case "015":
							this.timeStampHost = valorPropriedade;
							break;
						case "016":
							this.timeStampLocal = valorPropriedade;
							break;
						case "017":
							this.tipoParcelamento = valorPropriedade;
							break;
						case "018":
							this.quantidadeParcelas = valorPropriedade;
							break;
						case "019":
							this.dataVencimentoParcela.Add(valorPropriedade);
							break;
						case "020":
							this.valorParcela.Add(valorPropriedade);
							break;
						case "021":
							this.nsuParcela.Add(valorPropriedade);
							break;
						case "022":
							this.data = valorPropriedade;
							break;
						case "023":
							this.hora = valorPropriedade;
							break;
						case "024":
							this.dataPreDatado = valorPropriedade;
							break;
						case "025":
							this.nsuTransacaoCancelada = valorPropriedade;
							break;
						case "026":
							this.timeStampCancelamento = valorPropriedade;
							break;
						case "027":
							this.finalizacao = valorPropriedade;
							break;
						case "028":
							this.quantidadeLinhas = valorPropriedade;
							break;
						case "029":
							// Trim('"') strips double quotes only at the ends, after the outer
							// Trim removed spaces; for "029-001 = \"TOTAL\"" the stored line is
							// TOTAL followed by "\r\n". An empty value still adds a line holding
							// just "\r\n".
							this.linhasComprovante.Add(valorPropriedade.Trim('"') + "\r\n");
							break;
						case "030":
							this.textoOperador = valorPropriedade;
							break;
						case "031":
							this.textoCliente = valorPropriedade;
							break;
						case "032":
							this.autenticacao = valorPropriedade;
							break;
						case "033":
							this.banco = valorPropriedade;
							break;
						case "034":
							this.agencia = valorPropriedade;
							break;
						case "035":
							this.digitoAgencia = valorPropriedade;
							break;
						case "036":
							this.contaCorrente = valorPropriedade;
							break;
						case "037":
							this.digitoContaCorrente = valorPropriedade;
							break;
						case "038":
							this.numeroCheque = valorPropriedade;
							break;
						case "039":
							this.digitoCheque = valorPropriedade;
							break;
						case "040":
							this.administradora = valorPropriedade;
							break;
						case "999":
							this.trailer = valorPropriedade;
							break;
						default:
							break;				
					}
				
					// Reading continues to the end of the file, so lines after a 999 trailer are
					// still parsed.
					linha = sr.ReadLine();

				}
			
				// These defaults run after the whole file is read, so they only fill values the
				// file left empty.
				if (this.textoOperador == "")
					this.textoOperador = "AGUARDE IMPRESSÃO";
				if (this.quantidadeLinhas == "")
					this.quantidadeLinhas = "0";
			}
			finally
			{
				// The reader is closed on every path, so the answer file is never left open.
				if (sr != null)
					sr.Close();
			}
        }

		private void LerXmlTEF()
		{
		}
		#endregion
		#endregion

		#region Métodos Internos

		/// <summary>
		/// Informa a forma de pagamento.
		/// </summary>
		/// <param name="formaPagamento">Forma de pagamento.</param>
		internal void SetarFormaPagamento(string formaPagamento)
		{
			// Overwrites any earlier value with no check, so null or empty text is accepted as is.
			this.formaPagamento = formaPagamento;
		}

		#endregion
		
		#region ICloneable Members

		
		/// <summary>
		/// Método padrão ICloneable.
		/// </summary>
		/// <returns>Retorna uma cópia desta classe.</returns>
		public object Clone()
		{
			// The parameterless constructor reads no file, so the copy's contents come entirely
			// from the assignments below.
			Transacao copia = new Transacao();
			copia.administradora = this.administradora;
			copia.agencia = this.agencia;
			copia.arquivoResposta = this.arquivoResposta;
			copia.arquivoSolicitacao = this.arquivoSolicitacao;
			copia.arquivoStatus = this.arquivoStatus;
			copia.autenticacao = this.autenticacao;
			copia.banco = this.banco;
			copia.cmc7 = this.cmc7;
			copia.codigoAutorizacao = this.codigoAutorizacao;
			copia.contaCorrente = this.contaCorrente;
			copia.cpfCnpj = this.cpfCnpj;
			copia.cupomVinculado = this.cupomVinculado;
			copia.data = this.data;
			copia.dataCheque = this.dataCheque;
			copia.dataPreDatado = this.dataPreDatado;
			// List references are assigned, not duplicated, so the clone and the original share
			// the same parcel and receipt lists; adding to one shows in the other.
			copia.dataVencimentoParcela = this.dataVencimentoParcela;
			copia.digitoAgencia = this.digitoAgencia;
			copia.digitoCheque = this.digitoCheque;
			copia.digitoContaCorrente = this.digitoContaCorrente;
			copia.encoding = this.encoding;
			copia.finalizacao = this.finalizacao;
			copia.formaPagamento = this.formaPagamento;
			copia.header = this.header;
			copia.hora = this.hora;
			copia.identificacao = this.identificacao;
			copia.linhasComprovante = this.linhasComprovante;
			copia.moeda = this.moeda;
			copia.nsu = this.nsu;
			copia.nsuParcela = this.nsuParcela;
			copia.nsuTransacaoCancelada = this.nsuTransacaoCancelada;
			copia.numeroCheque = this.numeroCheque;
			copia.numeroCupom = this.numeroCupom;
			copia.numeroLote = this.numeroLote;
			copia.quantidadeLinhas = this.quantidadeLinhas;
			copia.quantidadeParcelas = this.quantidadeParcelas;
			copia.rede = this.rede;
			copia.status = this.status;
			copia.textoCliente = this.textoCliente;
			copia.textoOperador = this.textoOperador;
			copia.timeStampCancelamento = this.timeStampCancelamento;
			copia.timeStampHost = this.timeStampHost;
			copia.timeStampLocal = this.timeStampLocal;
			copia.tipo = this.tipo;
			copia.tipoParcelamento = this.tipoParcelamento;
			copia.tipoPessoa = this.tipoPessoa;
			copia.trailer = this.trailer;
			copia.valor = this.valor;
			// Values set by calling code are copied too, so a clone keeps the payment amount and
			// coupon number set on the original.
			copia.valorFormaPagamento = this.valorFormaPagamento;
			copia.valorParcela = this.valorParcela;

			return copia;
		}

		#endregion
	}
}
