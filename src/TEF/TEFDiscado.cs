using System;
using System.Collections;
using System.Data;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using Pririro.Fiscal;
using Pririro.Fiscal.ECF;
using Pririro.Fiscal.ECF.OperacoesNaoFiscais;
using Pririro.Util;

namespace Pririro.Fiscal.TEF
{
	/// <summary>
	/// Serialized through ISerializable so that approved but unconfirmed transactions survive a
	/// restart, through the file in the working directory.
	/// </summary>
	[Serializable]
	public sealed class TEFDiscado : ISerializable
	{
        /// <summary>
        /// BlockInput is called only through TravarTeclado, with the flag passed straight through.
        /// </summary>
        [DllImport ("user32.dll", EntryPoint="BlockInput") ] 
        static extern bool BlockInput (bool fBlockIt);

        

		//Atributos
		private string pathSolicitacao = "";
		private string pathResposta = "";
		private string arquivoStatus = "";
		private string arquivoSolicitacao = "";
		private string arquivoResposta = "";
		private const string TRANSACAO_APROVADA = "0";
		private const string TRANSACAO_CARTAO = "CRT";		
		private const string TRANSACAO_CHEQUE = "CHQ";	
		private const string XML_TEF_FILE = "TransacoesTEF.xml";
		internal const string TRANSACOES_TEF_FILE = "tefdisctmp.bin";
		private string formaPagamento = "";
		private decimal valorFormaPagamento = 0;
		private bool transacaoNaoConfirmada = false;
		private bool corteParcialEntreComprovantes = true;
		private bool geraLogTransacoes = true;
		private int numeroCupom = 0;
		private int timeoutResposta = 0;
		private int timeoutEntreComprovantes = 3;
		private int linhasPorImpressao = 2;
		private int linhasEntreComprovantes = 5;
		private int vias = 2;
		private int timeoutGerencial = 30;
		private long identificacao = 0;
		private ImpressoraFiscal printer = null;
		private System.Text.Encoding encoding = System.Text.Encoding.UTF7;
		private Transacoes transacoesAprovadas = new Transacoes();

		
		
		//construtor interno
		internal TEFDiscado(ImpressoraFiscal printer)
		{
			this.printer = printer;
            this.arquivoSolicitacao = "intpos.001";
            this.arquivoResposta = "intpos.001";
            this.arquivoStatus = "intpos.sts";
            this.pathSolicitacao = "C:\\tef_dial\\req";
            this.pathResposta = "C:\\tef_dial\\resp";
            this.timeoutResposta = 7;
            this.linhasPorImpressao = 2;
            this.vias = 2;
            this.encoding = System.Text.Encoding.UTF7;
            this.geraLogTransacoes = true;
        }//fim TEFDiscado

		//construtor interno serialização de objetos remotos
		internal TEFDiscado(SerializationInfo info, StreamingContext context)
		{
			this.pathSolicitacao = info.GetString ("pathSolicitacao");
			this.pathResposta = info.GetString ("pathResposta");  
			this.arquivoStatus = info.GetString ("arquivoStatus");
			this.arquivoSolicitacao = info.GetString ("arquivoSolicitacao"); 			
			this.arquivoResposta = info.GetString ("arquivoResposta");
			this.timeoutResposta = info.GetInt32 ("timeoutResposta");
			this.identificacao = info.GetInt64 ("identificacao");
			this.linhasPorImpressao = info.GetInt32 ("linhasPorImpressao"); 
			this.vias = info.GetInt32 ("vias");
			this.corteParcialEntreComprovantes = info.GetBoolean ("corteParcialEntreComprovantes");
			this.timeoutEntreComprovantes = info.GetInt32 ("timeoutEntreComprovantes");
			this.linhasEntreComprovantes = info.GetInt32 ("linhasEntreComprovantes");
			this.transacaoNaoConfirmada = info.GetBoolean ("transacaoNaoConfirmada");
			// Field names must match the keys written by GetObjectData. A missing key makes
			// deserialization throw. The printer is not restored, so Printer must be set again
			// after loading.
			this.encoding = (System.Text.Encoding) info.GetValue ("encoding", this.encoding.GetType ());
			this.transacoesAprovadas = (Transacoes) info.GetValue ("transacoesAprovadas", this.transacoesAprovadas.GetType ());
			this.formaPagamento = info.GetString ("formaPagamento");
			this.numeroCupom = info.GetInt32 ("numeroCupom");
			this.valorFormaPagamento = info.GetDecimal ("valorFormaPagamento");
			geraLogTransacoes = info.GetBoolean ("geraLogTransacoes");
		}//fim TEFDiscado

		//MÉTODOS PRIVADOS DA CLASSE
		internal ImpressoraFiscal Printer 
		{
			get
			{
				return printer;
			}
			set
			{
				printer = value;
			}
		}//fim Printer

		//busca o índice de uma transação na coleção de transações aprovadas
		private int IndiceTransacao (string rede, string nsu)
		{
			int indice =  -1;

			for (int i = 0 ; i < transacoesAprovadas.Count; i++)
			{
				// The stored NSU is compared only on its first nsu.Length characters. A shorter
				// NSU, such as the one carried by a cancellation, can therefore match a longer
				// stored one.
				if (transacoesAprovadas[i].Rede == rede && transacoesAprovadas[i].NSU.StartsWith(nsu))
				{
					indice = i;
					break;
				}
			}
			return indice;
		}//fim IndiceTransacao

		//Adiciona uma transação aprovada na coleção
		private void AdicionarTransacaoColecao (Transacao transacao)
		{	
            transacoesAprovadas.Adicionar((Transacao)transacao.Clone());
                                           
		}//fim AdicionarTransacaoColecao
		
		//Remove uma transação aprovada na coleção
		private void RemoverTransacaoColecao (int indice)
		{
			transacoesAprovadas.Remover(transacoesAprovadas.Count - 1);
		}//fim RemoverTransacaoColecao

		//Apaga o Arquivo
		private void ApagarArquivo(string arquivo)
		{
			try
			{
                if (File.Exists(arquivo))
                {
                    File.Delete(arquivo);
                }
			}
			catch
			{
				throw;
			}
		}//fim ApagarArquivo
		
		//Envia a solicitação
		private Transacao EnviarSolicitacao(ArrayList bufferSolicitacao)
		{
			string arquivoSolicitacao = this.pathSolicitacao + @"\" + this.arquivoSolicitacao;
			string arquivoResposta = this.pathResposta + @"\" + this.arquivoResposta;
			string arquivoStatus = this.pathResposta + @"\" + this.arquivoStatus;

			EnviarArquivoSolicitacao(bufferSolicitacao, arquivoSolicitacao, arquivoResposta, arquivoStatus);
			return AguardarResposta (arquivoSolicitacao, arquivoResposta, arquivoStatus);
		}//fim EnviarSolicitacao

		//Envia o arquivo de solicitação para o Gerenciador Padrão
		private void EnviarArquivoSolicitacao(ArrayList buffer, string arquivoSolicitacao, string arquivoResposta, string arquivoStatus)
		{
			EnviarArquivoSolicitacao(Conversoes.ArrayListToString(buffer), arquivoSolicitacao, arquivoResposta, arquivoStatus);
		}//fim EnviarArquivoSolicitacao

		//Envia o arquivo de solicitação para o Gerenciador Padrão
		private void EnviarArquivoSolicitacao(string buffer, string arquivoSolicitacao, string arquivoResposta, string arquivoStatus)
		{
			try
			{
				//apaga os arquivos para inicializar a transação
				ApagarArquivo (arquivoSolicitacao);	
				ApagarArquivo (arquivoStatus);
				ApagarArquivo (arquivoResposta);

                // The temporary file is placed in the same folder as the request, so the move
                // stays within one folder.
                string pastaSolicitacao = arquivoSolicitacao.Substring(0, (arquivoSolicitacao.LastIndexOf(@"\")+1));
				StreamWriter wr = new StreamWriter (pastaSolicitacao + "intpos.tmp");
				wr.Write (buffer);
				wr.Flush ();
				wr.Close ();

				// The request is written under a temporary name and then moved into place, so the
				// payment manager never picks up a half-written request file.
				File.Move(pastaSolicitacao + "intpos.tmp", arquivoSolicitacao);
				Thread.Sleep (0);
				
				TimeSpan tempoDecorrido;
                DateTime inicio = System.DateTime.Now;
				
				//aguarda o timeout para continuar
				//caso a aplicação não receba uma resposta do Gerenciador Padrão, uma exceção será lançada
				do 
				{
					Thread.Sleep (0);

					//se o Gerenciador Padrão estiver ativado, limpa o STS e retorna
					if (File.Exists(arquivoStatus))
					{
						File.Delete(arquivoStatus);
						return;
					}

					tempoDecorrido = System.DateTime.Now - inicio;
				}
				while (tempoDecorrido.TotalSeconds <= timeoutResposta);
				// This is reached only when the status file did not appear in time.
				// GerenciadorAtivo relies on this exception type to report an inactive manager
				// rather than an error.
				throw new GerenciadorInativoException ("O Gerenciador Padrão não está ativo");
				
			}
			catch (TEFException tefEx)
			{
				throw tefEx;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim EnviarArquivoSolicitacao

		//Aguardar Resposta do Appgate
		private Transacao AguardarResposta(string arquivoSolicitacao, string arquivoResposta, string arquivoStatus)
		{			
			try
			{
				bool aguardar = true;

				do
				{
					//aguarda enquanto a Thread não encontrar o arquivo
					while (!File.Exists(arquivoResposta))
					{
						Thread.Sleep (0);
					}
										
					// The short pause gives the manager time to finish writing the response before
					// it is opened.
					Thread.Sleep(100);

					StreamReader sr = null;
					while (true)
					{
						try
						{
							sr = new StreamReader (arquivoResposta);
							break;
						}
						catch (IOException )
						{
							Thread.Sleep (1000);
						}
					}

					string linha = "";
					try
					{
						while (linha != null)
						{
							linha = sr.ReadLine ();
							// Only the line starting with "001" is checked. Its value from position 10
							// onward must equal the identification of the last request created, or the
							// response belongs to another exchange.
							if (linha != null && linha.StartsWith("001"))
							{
								if (linha.Substring(10) == this.identificacao.ToString())
								{
									aguardar = false;
								}
								break;
							}
						}
					}
					finally
					{
						sr.Close();
					}
					if (aguardar)
					{
						// A response that does not match the current identification is discarded,
						// and the loop waits for the next response file.
						ApagarArquivo(arquivoResposta);
					}
				} while (aguardar);


				ApagarArquivo(arquivoSolicitacao);
            
				Transacao transacao = new Transacao(this.encoding, arquivoSolicitacao, arquivoResposta, arquivoStatus);
				// Only a response that reports at least one line is kept as an approved
				// transaction. A response with no lines is returned to the caller but is not
				// stored, persisted or logged.
				if (int.Parse (transacao.QuantidadeLinhas) > 0)
				{
					// The payment method, amount and receipt number come from the last card or
					// cheque request created. They are attached here because the response file
					// does not carry them.
					transacao.SetarFormaPagamento(this.formaPagamento);
					transacao.ValorFormaPagamento = this.valorFormaPagamento;
					transacao.NumeroCupom = numeroCupom;
					// A stored transaction stays unconfirmed until ConfirmarTransacao or
					// NaoConfirmarTransacao runs. It is persisted right away, so the pending state
					// can be recovered after a restart.
					transacaoNaoConfirmada = true;
					AdicionarTransacaoColecao(transacao);
					this.SerializarTransacao();

					if (geraLogTransacoes)
					{
						this.SalvarTransacaoXml(arquivoResposta);
					}
				}
				return transacao;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e);
			}
		}//fim AguardarResposta

		//Apaga o arquivo de LOG de transações TEF
		private void ApagarXmlTEF()
		{
			if (File.Exists(XML_TEF_FILE))
			{
				File.Delete(XML_TEF_FILE);
			}
		}//fim ApagarXmlTEF

		//Salvar o XML com as informações da transação
		private void SalvarTransacaoXml(string arquivoResposta) 
		{			
			XmlDocument doc = new XmlDocument ();
			// With no resolver set, loading the log never fetches external resources.
			doc.XmlResolver = null;
	
			//se o arquivo não existir cria o elemento raiz
			if (!File.Exists(XML_TEF_FILE))
			{
				doc.LoadXml ("<TEF></TEF>");
			}
			else 
			{
				//carrega o xml
				doc.Load (XML_TEF_FILE);
			}

			XmlElement eleTransacao = doc.CreateElement ("Transacao");
			doc.DocumentElement.AppendChild (eleTransacao);

			// LastChild is the Transacao element appended just above, so the fields of this
			// response are nested under it.
			XmlNode nodeTransacao = doc.DocumentElement.LastChild;

			StreamReader file = new StreamReader (arquivoResposta, this.encoding);
			string linha = "";
			linha = file.ReadLine ();
			while (linha != null)
			{
				// Each response line becomes an element named "c" followed by the line's first 7
				// characters, holding the trimmed text after "=". For example, "001-000 = 123"
				// becomes <c001-000>123</c001-000>. A shorter line, such as a blank one, is skipped.
				if (linha.Length >= 7)
				{
					int posicao = linha.IndexOf("=") + 1;
					string nomeTag = "c" + linha.Substring(0, 7);
					string conteudoTag = linha.Substring (posicao).Trim();

					XmlElement eleResposta = doc.CreateElement(nomeTag);
					eleResposta.InnerText = conteudoTag;
					nodeTransacao.AppendChild(eleResposta);
				}

				linha = file.ReadLine ();
			}
			file.Close();
        
			XmlTextWriter escritorXml = new XmlTextWriter (XML_TEF_FILE, null);
			escritorXml.Formatting = Formatting.Indented;
			doc.Save (escritorXml);
			escritorXml.Flush ();
			escritorXml.Close();
		}//fim SalvarTransacaoXml
		
		//Monta a mensagem de não confirmação
		private string MontarMensagemNaoConfirmacao (Transacao transacao)
		{
			StringBuilder str = new StringBuilder(200);

			str.Append ("Cancelada a Transação:\n");

			if (transacao.Rede != "")
			{
				str.Append ("\nRede: ");
				str.Append (transacao.Rede);
			}
			if (transacao.NSU != "")
			{
				str.Append ("\nNSU:  ");
				str.Append (transacao.NSU);
			}
			// The amount line is shown only when the converted value is above zero.
			decimal val = Conversoes.StringNumericToDecimal(transacao.Valor);
			if (val > 0)
			{
				str.Append ("\nValor: ");
				str.Append (val);
			}

			return str.ToString();
		}//fim MontarMensagemNaoConfirmacao

		//--------------------------
		//<summary> SOLICITAÇÕES </summary>
		//--------------------------
		//Criar solicitação Administrativa
		public SolicitacaoAdministrativa CriarSolicitacaoAdministrativa ()
		{
			try
			{
				SolicitacaoAdministrativa solicitacaoAdm = new SolicitacaoAdministrativa ();
				// Every request creator records the new request's identification. AguardarResposta
				// accepts only a response carrying the identification of the last request created.
				this.identificacao = solicitacaoAdm.Identificacao;
				return solicitacaoAdm;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim CriarSolicitacaoAdministrativa
		
		//Criar solicitação de teste do Gerenciador TEF
		public SolicitacaoAtivo CriarSolicitacaoAtivo ()
		{
			try
			{
				SolicitacaoAtivo solicitacaoAtivo = new SolicitacaoAtivo ();
				this.identificacao = solicitacaoAtivo.Identificacao;
				return solicitacaoAtivo;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim CriarSolicitacaoAtivo
		
		//Criar solicitação de pagamento com cheque
		public SolicitacaoCheque CriarSolicitacaoCheque(string formaPagamento, decimal valor)
		{
			if (formaPagamento == null || formaPagamento.Length == 0)
			{
				throw new ArgumentException ("A forma de pagamento deve ser informada.", "formaPagamento");
			}

			if (valor <= 0)
			{
				throw new ArgumentException ("O valor têm que ser maior que zero.", "valor");
			}

			try
			{
				SolicitacaoCheque solicitacaoCH = new SolicitacaoCheque (printer.Cupom.Numero, valor);
				this.identificacao = solicitacaoCH.Identificacao;
				this.formaPagamento = formaPagamento;
				// The receipt number linked to the payment is taken from the request, which
				// received the current fiscal receipt number from the printer.
				this.numeroCupom = solicitacaoCH.CupomVinculado;
				this.valorFormaPagamento = valor;
				return solicitacaoCH;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim CriarSolicitacaoCheque
		
		//Criar solicitação de pagamento com cartão
		public SolicitacaoCartao CriarSolicitacaoCartao(string formaPagamento, decimal valor)
		{
			if (formaPagamento == null || formaPagamento.Length == 0)
			{
				throw new ArgumentException ("A forma de pagamento deve ser informada.", "formaPagamento");
			}

			if (valor <= 0)
			{
				throw new ArgumentException ("O valor têm que ser maior que zero.", "valor");
			}

			try
			{
				SolicitacaoCartao solicitacaoCC = new SolicitacaoCartao (printer.Cupom.Numero, valor);
				this.identificacao = solicitacaoCC.Identificacao;
				this.formaPagamento = formaPagamento;
				this.numeroCupom = solicitacaoCC.CupomVinculado;
				this.valorFormaPagamento = valor;
				return solicitacaoCC;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim CriarSolicitacaoCartao		
		
		//Cria solicitação de cancelamento de uma transação aprovada
		public SolicitacaoCancelamento CriarSolicitacaoCancelamento(Transacao transacao)
		{
			try
			{
				SolicitacaoCancelamento solC = new SolicitacaoCancelamento(transacao);
                this.identificacao = solC.Identificacao;
				return solC;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim CriarSolicitacaoCancelamento

		//Criar solicitação de confirmação
		public SolicitacaoConfirmacao CriarSolicitacaoConfirmacao()
		{
			try
			{
				// Confirmation always targets the most recently approved transaction, which is the
				// last entry added by AguardarResposta.
				SolicitacaoConfirmacao solicitacaoConfirmacao = new SolicitacaoConfirmacao(transacoesAprovadas[transacoesAprovadas.Count - 1]);
                this.identificacao = solicitacaoConfirmacao.Identificacao;
				return solicitacaoConfirmacao;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim CriarSolicitacaoConfirmacao

		//Criar solicitação de não confirmação
		public SolicitacaoNaoConfirmacao CriarSolicitacaoNaoConfirmacao()
		{
			try
			{
				// Non-confirmation also targets the most recently approved transaction.
				// NaoConfirmarTransacao then removes that same last entry.
				SolicitacaoNaoConfirmacao solicitacaoNConfirmacao = new SolicitacaoNaoConfirmacao(transacoesAprovadas[transacoesAprovadas.Count - 1]);
                this.identificacao = solicitacaoNConfirmacao.Identificacao;
				return solicitacaoNConfirmacao;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim CriarSolicitacaoNaoConfirmacao
		//-------------------------
		//<summary> FIM SOLICITAÇÕES </summary>
		//-------------------------

		//Verifica se o Gerenciador TEF retorna uma resposta rapidamente ao receber a solicitação de teste
		public bool GerenciadorAtivo ()
		{
			return GerenciadorAtivo (new SolicitacaoAtivo());
		}
		//Verifica se o Gerenciador TEF retorna uma resposta rapidamente ao receber a solicitação de teste
		public bool GerenciadorAtivo (SolicitacaoAtivo solicitacao)
		{
			string arquivoSolicitacao = this.pathSolicitacao + @"\" + this.arquivoSolicitacao;
			string arquivoResposta = this.pathResposta + @"\" + this.arquivoResposta;
			string arquivoStatus = this.pathResposta + @"\" + this.arquivoStatus;

			try
			{
				this.EnviarArquivoSolicitacao(solicitacao.Buffer, arquivoSolicitacao, arquivoResposta, arquivoStatus);
			}
			catch (GerenciadorInativoException)
			{
				return false;
			}
			catch (Exception e)
			{
				throw e;
			}

			return true;
		}//fim GerenciadorAtivo

		//Imprimi o Comprovante de uma transação
		public void Imprimir (Transacao transacao, bool gerencial) 
		{

			Relatorio comprovante = null;

			try
			{
                //Se existir algum relatório aberto antes de abrir o que será usado no TEF o fecha
                if ((printer.OperacaoNaoFiscal.Status.GerencialAberto) || (printer.OperacaoNaoFiscal.Status.VinculadoAberto))
				{
					printer.OperacaoNaoFiscal.Relatorio.Fechar ();
				}
					
				//decide qual o tipo de relatorio será impresso
				if (gerencial)
				{
					//seta o timeout do relatório gerencial
					printer.OperacaoNaoFiscal.TimeOutGerencial = this.timeoutGerencial;
					comprovante = printer.OperacaoNaoFiscal.AbrirGerencial();
				}
				else
				{
					comprovante = printer.OperacaoNaoFiscal.AbrirVinculado(transacao.FormaPagamento, transacao.ValorFormaPagamento, transacao.NumeroCupom);
				}

				//imprime o cabeçalho para forçar início do cupom
				comprovante.Imprimir("\n\n");
					
				for (int via = 0; via < this.vias; via++)
				{
					//Caso exista mais de uma via a ser impressa
					//imprime a quantidades de linhas necessárias para que nenhum comprovante fique em mais de uma via
					if (via >= 1)
					{
						comprovante.Imprimir("\n".PadLeft(this.linhasEntreComprovantes, '\n'));

						if (this.corteParcialEntreComprovantes)
						{
							// Only these printer models get a partial cut between copies. All
							// other cases pause for timeoutEntreComprovantes seconds instead, for
							// example 3 s.
							if ((printer.Modelo == ModeloImpressora.Pririro_MP2100TH_ES) || 
							    (printer.Modelo == ModeloImpressora.Pririro_MP2100TH_FI) ||
							    (printer.Modelo == ModeloImpressora.Pririro_MP3000TH_FI))
							{
								comprovante.AcionarGuilhotina (Relatorio.CorteGuilhotina.parcial);
							}
							else
							{
								Thread.Sleep (this.timeoutEntreComprovantes * 1000);
							}
						}
						else
						{
							Thread.Sleep (this.timeoutEntreComprovantes * 1000);
						}

					}//fim if (via >= 1)
					
					//Envia os dados por etapas, onde a quantidade de linhas dishponível em cada são de acordo 
					//com a capacidade dos documentos de TEF
					for (int i = 0; i < transacao.LinhasComprovante.Count; i = i + this.linhasPorImpressao)
					{
						string parte = "";

						// Se a quantidade de linhas restantes para o final é menor do que a quantidade de linhas
						// a ser impressa, pega só a quantidade disponível, evitando o erro out range
						if ((i + this.linhasPorImpressao) > transacao.LinhasComprovante.Count)
						{
							int quantidadeFinal = transacao.LinhasComprovante.Count - i;
							parte = Conversoes.ArrayListToString(transacao.LinhasComprovante.GetRange(i, quantidadeFinal));
						}
						else
						{
							parte = Conversoes.ArrayListToString(transacao.LinhasComprovante.GetRange(i, this.linhasPorImpressao));
						}

						comprovante.Imprimir(parte);
					}//fim for (i = 0; i < transacao.LinhasComprovante.Count; i = i + this.linhasPorImpressao)

				}//fim for (int via = 0; via < this.vias; via++)
				
				//se o comprovante foi impresso sem exceção, none no cabeçalho poderá ser alterado
				comprovante.Fechar();
			}
			catch (Exception e)
			{
				throw new TEFException ("Erro na impressão do comprovante TEF", e.InnerException);
			}
		} //fim Imprimir
		
		//Envia confirmação para o Gerenciador Padrão
		public void ConfirmarTransacao(SolicitacaoConfirmacao solicitacaoConfirmacao)
		{			
			try
			{
				EnviarArquivoSolicitacao(solicitacaoConfirmacao.Buffer, solicitacaoConfirmacao.ArquivoSolicitacao, solicitacaoConfirmacao.ArquivoResposta, solicitacaoConfirmacao.ArquivoStatus);

				// A confirmed cancellation ("CNC") takes two entries out of the collection: the
				// cancellation itself and the original sale it refers to, found by network and
				// NSU.
				if (this.transacoesAprovadas[this.transacoesAprovadas.Count - 1].Header=="CNC")
				{
					int indice = IndiceTransacao (transacoesAprovadas[transacoesAprovadas.Count - 1].Rede, transacoesAprovadas[transacoesAprovadas.Count - 1].NSUTransacaoCancelada);
					if (indice < 0)
					{
						throw new TEFException ("Transação não encontrada na coleção de transações aprovadas.\nRede: " + solicitacaoConfirmacao.Rede + "\n NSU: " + solicitacaoConfirmacao.NSU);
					}
					
					// The last entry is removed before the looked-up index. Because the index
					// always points earlier in the list, removing the last entry first leaves it
					// unchanged.
					transacoesAprovadas.Remover (transacoesAprovadas.Count -1);
					transacoesAprovadas.Remover (indice);
                }

				this.transacaoNaoConfirmada = false;
				this.SerializarTransacao();

				this.ApagarArquivo(solicitacaoConfirmacao.ArquivoResposta);
				
				// When nothing is left pending, both the XML log and the persisted state file are
				// removed, so no stale transactions are reloaded later.
				if (this.transacoesAprovadas.Count == 0)
				{
					this.ApagarXmlTEF();
					this.ApagarSerializacaoTEF();
				}
			}
			catch (TEFException tefEx)
			{
				throw tefEx;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim ConfirmarTransacao
		
		//Envia não confirmação para o Gerenciador Padrão
		public string NaoConfirmarTransacao (SolicitacaoNaoConfirmacao solicitacaoNaoConfirmacao)
		{		
			try
			{
				EnviarArquivoSolicitacao(solicitacaoNaoConfirmacao.Buffer, solicitacaoNaoConfirmacao.ArquivoSolicitacao, solicitacaoNaoConfirmacao.ArquivoResposta, solicitacaoNaoConfirmacao.ArquivoStatus);
			
				string msgNConfirmacao = null;
			
				msgNConfirmacao = MontarMensagemNaoConfirmacao(transacoesAprovadas[transacoesAprovadas.Count - 1]);

				// The message is built before the removal because it reads the entry being
				// removed.
				this.transacoesAprovadas.Remover (transacoesAprovadas.Count - 1);

				this.transacaoNaoConfirmada = false;
				this.SerializarTransacao();

				this.ApagarArquivo (solicitacaoNaoConfirmacao.ArquivoResposta);

				return msgNConfirmacao;
			}
			catch (TEFException tefEx)
			{
				throw tefEx;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim NaoConfirmarTransacao

		//Cancela uma transação já confirmada
		public Transacao CancelarTransacao(SolicitacaoCancelamento solicitacaoCancelamento)
		{
			try
			{
				EnviarArquivoSolicitacao(solicitacaoCancelamento.Buffer, solicitacaoCancelamento.ArquivoSolicitacao, solicitacaoCancelamento.ArquivoResposta, solicitacaoCancelamento.ArquivoStatus);
				return AguardarResposta ( solicitacaoCancelamento.ArquivoSolicitacao, solicitacaoCancelamento.ArquivoResposta, solicitacaoCancelamento.ArquivoStatus);
			}
			catch (GerenciadorInativoException)
			{
				throw;
			}
			catch (TEFException)
			{
				throw;
			}
			catch (Exception e)
			{
				throw new TEFException (e.Message, e.InnerException);
			}
		}//fim CancelarTransacao
		
		//Envia solicitação do tipo administrativa
		public Transacao EnviarSolicitacao (SolicitacaoAdministrativa solicitacao)
		{
			return EnviarSolicitacao (solicitacao.Buffer);			
		}//fim EnviarSolicitacao
		
		//Envia solicitação do tipo cartão
		public Transacao EnviarSolicitacao (SolicitacaoCartao solicitacao)
		{
			return EnviarSolicitacao (solicitacao.Buffer);			
		}//fim EnviarSolicitacao

		//Envia solicitação do tipo cheque
		public Transacao EnviarSolicitacao (SolicitacaoCheque solicitacao)
		{
			return EnviarSolicitacao (solicitacao.Buffer);			
		}//fim EnviarSolicitacao
		
		//Apaga as transações aprovadas da memória e apaga o arquivo de log de transações TEF
		public void ClearTransacoes ()
		{
			this.transacoesAprovadas.Clear ();

			this.ApagarXmlTEF();
			this.ApagarSerializacaoTEF();
		}//fim ClearTransacoes

        /// <summary>
        /// Passing true blocks keyboard and mouse input, and passing false releases it. Callers
        /// must release what they block.
        /// </summary>
        public void TravarTeclado(bool flag)
        {
            BlockInput(flag);
        }//fim TravarTeclado 

		internal void SerializarTransacao()
		{
            System.IO.Stream stream = null;
			try
			{
				IFormatter formatter = new BinaryFormatter();
                // The whole object, including pending transactions, is written to the working
                // directory. FileMode.Create replaces the previous state on each save.
                stream = new FileStream(TRANSACOES_TEF_FILE, FileMode.Create, FileAccess.Write, FileShare.None);
                formatter.Serialize(stream, this);
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
				}
			}
		}//fim SerializarTransacao

		
		internal void ApagarSerializacaoTEF()
		{
            if (File.Exists(TRANSACOES_TEF_FILE))
            {
                File.Delete(TRANSACOES_TEF_FILE);
            }
        }//fim ApagarSerializacaoTEF

		//MÉTODOS PROPRIEDADES DA CLASSE
		//caminho completo do arquivo de resposta
		public string PathResposta
		{
			get { return this.pathResposta;}
			set
			{
				if (value == null || value.Length == 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "PathResposta");
				}

				// Trailing backslashes are removed because the file paths are built by adding a
				// single backslash.
				this.pathResposta = value.TrimEnd ('\\');
			}
		}//fim PathResposta
		//caminho completo do arquivo de solicitação
		public string PathSolicitacao
		{
			get {return this.pathSolicitacao;}
			set
			{
				if (value == null || value.Length == 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "PathSolicitacao");
				}

				// Trailing backslashes are removed because the file paths are built by adding a
				// single backslash.
				this.pathSolicitacao = value.TrimEnd ('\\');
			}
		}//fim PathSolicitacao
		//timeout para aguardar resposta do appGateTest
		public int TimeoutResposta
		{
			get {return this.timeoutResposta;}
			set 
			{
				if (value < 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "TimeoutResposta");
				}
				this.timeoutResposta = value;
			}
		}//fim TimeoutResposta
		//retorna true se existir uma transação que não foi confirmada na sua última solicitação
		public bool TransacaoNaoConfirmada
		{
			get {return this.transacaoNaoConfirmada;}
		}//fim TransacaoNaoConfirmada
		//nome do arquivo de solicitação
		public string ArquivoSolicitacao
		{
			get {return this.arquivoSolicitacao;}
			set 
			{
				if (value == null || value.Length == 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "ArquivoSolicitacao");
				}
			
				this.arquivoSolicitacao = value;
			}
		}//fim ArquivoSolicitacao
		//nome do arquivo de resposta
		public string ArquivoResposta
		{
			get {return this.arquivoResposta;}
			set 
			{
				if (value == null || value.Length == 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "ArquivoResposta");
				}

				this.arquivoResposta = value;
			}
		}//fim ArquivoResposta
		//nome do arquivo de status
		public string ArquivoStatus
		{
			get {return this.arquivoStatus;}
			set 
			{
				if (value == null || value.Length == 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "ArquivoStatus");
				}
			
				this.arquivoStatus = value;
			}
		}//fim ArquivoStatus
		//coleção de transações aprovadas
		public Transacoes Transacoes
		{
			// Callers receive a clone, so they cannot change the internal collection that
			// confirmation and cancellation rely on.
			get	{return (Transacoes) this.transacoesAprovadas.Clone();}
		}//fim Transacoes
		//Número máximo de linhas por impressão
		public int LinhasPorImpressao
		{
			get {return this.linhasPorImpressao;}
			set 
			{
				if (value <= 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "LinhasPorImpressao");
				}
				this.linhasPorImpressao = value;
			}
		}//fim LinhasPorImpressao
		//Número de vias que serão impressas
		public int Vias
		{
			get {return this.vias;}
			set 
			{
				if (value <= 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "Vias");
				}
				this.vias = value;
			}
		}//fim Vias
		//Flag indicando se deverá ser executado o corte parcial papel entre as vias
		public bool CorteParcialEntreComprovantes
		{
			get {return this.corteParcialEntreComprovantes;}
			set {this.corteParcialEntreComprovantes = value;}
		}//fim CorteParcialEntreComprovantes
		//Número de linhas entre comprovantes
		public int LinhasEntreComprovantes
		{
			get {return this.linhasEntreComprovantes;}
			set 
			{
				if (value <= 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "LinhasEntreComprovantes");
				}
				this.linhasEntreComprovantes = value;
			}
		}//fim LinhasEntreComprovantes
		//Timeout entre comprovantes caso não exista corte parcial
		public int TimeoutEntreComprovantes
		{
			get {return this.timeoutEntreComprovantes;}
			set 
			{
				if (value <= 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "TimeoutEntreComprovantes");
				}
				this.timeoutEntreComprovantes = value;
			}
		}//fim TimeoutEntreComprovantes
		//Encoding utilizado pelo TEF Discado
		public Encoding Encoding 
		{
			get {return encoding;}
			set {encoding = value;}
		}//fim Encoding setada na inicialização
		//Flag indicando se gerará XML com log de transações
		public bool GeraLogTransacoes 
		{
			get {return geraLogTransacoes;}
			set {geraLogTransacoes = value;}
		}//fim geraLogTransacoes
		//Tempo em segundos que o relatório gerencial de TEF ficará aguardando por uma resposta do Gerenciador Padrão
		public int TimeoutGerencial
		{
			get {return timeoutGerencial;}
			set 
			{
				if (value < 0)
				{
					throw new ArgumentException ("Valor inválido para a propriedade", "TimeoutGerencial");
				}
				timeoutGerencial = value;
			}
		}//fim timeout relatório gerencial
		
		#region ISerializable Members
		/// <summary>
		/// Every key written here must be read back by the serialization constructor under the same
		/// name. Adding a field means updating both places.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("pathSolicitacao", pathSolicitacao, pathSolicitacao.GetType());    
			info.AddValue("pathResposta", pathResposta, pathResposta.GetType());
			info.AddValue("arquivoStatus", arquivoStatus, this.arquivoStatus.GetType());
			info.AddValue("arquivoSolicitacao", arquivoSolicitacao, this.arquivoSolicitacao.GetType());
			info.AddValue("arquivoResposta", arquivoResposta, this.arquivoResposta.GetType());
			info.AddValue("timeoutResposta", timeoutResposta);
			info.AddValue("identificacao", identificacao);
			info.AddValue("linhasPorImpressao", linhasPorImpressao);
			info.AddValue("vias", vias);
			info.AddValue("corteParcialEntreComprovantes", corteParcialEntreComprovantes);
			info.AddValue("timeoutEntreComprovantes", timeoutEntreComprovantes);
			info.AddValue("linhasEntreComprovantes", linhasEntreComprovantes);
			info.AddValue("transacoesAprovadas", this.transacoesAprovadas, this.transacoesAprovadas.GetType());
			info.AddValue("encoding", this.encoding, this.encoding.GetType());
			info.AddValue("transacaoNaoConfirmada", transacaoNaoConfirmada);
			info.AddValue("formaPagamento", formaPagamento, this.formaPagamento.GetType());
			info.AddValue("numeroCupom", numeroCupom);
			info.AddValue("valorFormaPagamento", valorFormaPagamento);
			info.AddValue("geraLogTransacoes", this.geraLogTransacoes);
		}
		#endregion
	}//fim TEFDiscado
}//fim namespace
