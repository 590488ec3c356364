using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Pririro.Texto;
using static PririroException;
using Pririro.Fiscal.ECF.Informacoes;

namespace Pririro.Fiscal.ECF.OperacoesNaoFiscais
{
	/// <summary>
	/// Classe que representa um cupom não fiscal.
	/// </summary>
	[Serializable]
	public sealed class CupomNaoFiscal : ISerializable
	{
		#region Atributos

		private const OrigemException tipoErro = OrigemException.CupomNaoFiscal;

		/// <summary>
		/// Flags combine with bitwise OR; the Status view tests each bit independently.
		/// </summary>
		internal enum StatusCupom
		{
			NaoInicializado			= 0x0001,
			Aberto					= 0x0002,
			Cancelado				= 0x0004,
			RecebimentoEfetuado		= 0x0008,
			PermitidoCancelar		= 0x0010,
			AcrescimoSubTotal		= 0x0020,
			DescontoSubTotal		= 0x0040,
			SubTotalizado			= 0x0080,
			EmPagamento				= 0x0100,
			Totalizado				= 0x0200,
			Fechado					= 0x0400,
		};

		internal const string cupomNaoFiscalFile = "cupomNaoFiscal.bin";

		private ComunicacaoFiscal  comunicacao;
		private Pririro.Fiscal.Validacao       valida = new Pririro.Fiscal.Validacao();
		private ImpressoraFiscal  printer = null;

		internal StatusCupom statusCupom = StatusCupom.NaoInicializado;
		[NonSerialized()]
		private EstadoCupomNaoFiscal statusClass = null;
		private Recebimentos recebeImpAntiga = new Recebimentos();
		private decimal acrescimoSubTotal = 0;
		private decimal descontoSubTotal = 0;
		private TipoAcrescimoDesconto tipoAcrescimoSubTotal = TipoAcrescimoDesconto.Percentual;
		private string formaPagamento = "";
		private string descricao = "";
		private decimal PagamentoEfetuado = 0;

		bool truncamento = true;

		#endregion

		#region Construtor
		internal CupomNaoFiscal(ComunicacaoFiscal comunicacao, ImpressoraFiscal printer)
		{
			this.comunicacao = comunicacao;
			this.printer = printer;
		}

		#endregion

		#region Propriedades

		internal bool Truncamento
		{
			get
			{
				return truncamento;
			}
			set
			{
				truncamento = value;
			}
		}

		internal ComunicacaoFiscal Comunicacao
		{
			get
			{
				return comunicacao;
			}
			set
			{
				comunicacao = value;
			}
		}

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
		}

		/// <summary>
		/// Retorna um objeto do tipo <see cref="Recebimentos"/> com os recebimentos descontados.
		/// </summary>
		public Recebimentos RecebimentosDescontados
		{
			get 
			{
				Recebimentos r = new Recebimentos();
				foreach (Recebimento rec in this.recebeImpAntiga)
				{
					if ((rec.status & Recebimento.RecebimentoStatus.Desconto) != 0)
					{
						r.Adicionar((Recebimento)rec.Clone());
					}
				}
                ImpressoraFiscal.Logger.LogProperty(this, "RecebimentosDescontados", r, null);
				return r;
			}
		}

		/// <summary>
		/// Retorna um objeto do tipo <see cref="Recebimentos"/> com os recebimentos acrescidos.
		/// </summary>
		public Recebimentos RecebimentosAcrescidos
		{
			get 
			{
				Recebimentos r = new Recebimentos();
				foreach (Recebimento rec in this.recebeImpAntiga)
				{
					if ((rec.status & Recebimento.RecebimentoStatus.Acrescimo) != 0)
					{
						r.Adicionar((Recebimento)rec.Clone());
					}
				}
                ImpressoraFiscal.Logger.LogProperty(this, "RecebimentosAcrescidos", r, null);
				return r;
			}
		}

		/// <summary>
		/// Retorna um objeto do tipo <see cref="Recebimentos"/> com os recebimentos cancelados.
		/// </summary>
		public Recebimentos RecebimentosCancelados
		{
			get 
			{
				Recebimentos r = new Recebimentos();
				foreach (Recebimento rec in this.recebeImpAntiga)
				{
					if ((rec.status & Recebimento.RecebimentoStatus.Cancelado) != 0)
					{
						r.Adicionar((Recebimento)rec.Clone());
					}
				}
                ImpressoraFiscal.Logger.LogProperty(this, "RecebimentosCancelados", r, null);
				return r;
			}
		}

		/// <summary>
		/// Retorna um objeto do tipo <see cref="Recebimentos"/> com todos os recebimentos do cupom.
		/// </summary>
		public Recebimentos TodosRecebimentos
		{
			get 
			{
				Recebimentos r = new Recebimentos();
				foreach (Recebimento rec in this.recebeImpAntiga)
				{
					r.Adicionar((Recebimento)rec.Clone());
				}
                ImpressoraFiscal.Logger.LogProperty(this, "RecebimentosCancelados", r, null);
				return r;
			}
		}

		public EstadoCupomNaoFiscal Status
		{
			get 
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Status", statusCupom, null);
				if (statusClass == null)
					this.statusClass = new EstadoCupomNaoFiscal(this);
				return statusClass;
			}
		}

		#endregion

		#region Metodos Privados

		private void ReceberImpressoraAntiga()
		{
			// On printers outside the new convention, receipts are only kept in memory until
			// closing; this sends each registered, unsent one as its own command 25 carrying the
			// payment form.
			ImpressoraFiscal.SkipEvent = true;
			Recebimentos localRecebeImp = new Recebimentos();
			foreach (Recebimento rec in recebeImpAntiga)
			{
				// Only registered receipts not yet sent are replayed; itemVendido keeps a receipt
				// from being printed twice.
				if (rec.Status.Registrado && !rec.itemVendido)
				{
					localRecebeImp.Adicionar(rec);
				}
			}

			decimal valorTotal;
			string indice;
			decimal acrescimo, desconto;
				int cont = 0;
				foreach (Recebimento local in localRecebeImp)
				{

					valorTotal = local.ValorTotal;

					indice = local.IndiceTotalizador.ToString().PadLeft(2, '0');
					if (tipoAcrescimoSubTotal == TipoAcrescimoDesconto.Percentual)
					{
						// Percentual mode applies the surcharge and discount rates to each receipt
						// alone, e.g. 100.00 with 10% surcharge and 5% discount becomes 100 + 10 -
						// 5 = 105.00.
						valorTotal += valorTotal * acrescimoSubTotal / 100 - valorTotal * descontoSubTotal / 100;
					}
					else
					{
						// Monetary mode spreads what is left over the receipts still to send, so
						// the last receipt absorbs rounding: 10.00 over 3 gives 3.33, then 6.67 /
						// 2 = 3.335, then the remainder.
						acrescimo = acrescimoSubTotal / (localRecebeImp.Count - cont);
						desconto = descontoSubTotal / (localRecebeImp.Count - cont);
				
						valorTotal += Validacao.FormataCasasDecimais(acrescimo, true, false) - Validacao.FormataCasasDecimais(desconto, true, false);

						// The stored subtotal surcharge and discount are reduced in place here, so
						// after this loop they no longer hold the amounts the caller set; saving
						// state persists the reduced values.
						acrescimoSubTotal = Validacao.FormataCasasDecimais((acrescimoSubTotal - acrescimo), false, true);
						descontoSubTotal = Validacao.FormataCasasDecimais((descontoSubTotal - desconto), false, true);
					}
					cont++;

					indice += valida.FormataValor(valorTotal) + formaPagamento.PadRight(16, ' ');

					// Events stay suppressed for every command but the last, so listeners see a
					// single notification for the whole batch.
					if (cont == localRecebeImp.Count)
						ImpressoraFiscal.SkipEvent = false;

					Comando com = new Comando(25, indice);
					com.Origem = tipoErro;
					comunicacao.Envia(com);
					local.itemVendido = true;
					// Each sent receipt is marked sold and its total removed from the paid amount
					// before saving, so a retry after a failure skips receipts already sent.
					PagamentoEfetuado -= local.ValorTotal;
					SalvarEstadoCupom();
				}
			// Reset again in case the list was empty or an exception path left the flag set.
			ImpressoraFiscal.SkipEvent = false;
		}

		/// <summary>
		/// Shared body of both EfetuarPagamento overloads; a null description is sent as empty and
		/// one over 80 characters is rejected on new-convention printers.
		/// </summary>
		private void EfetuarPagamentoGeral(string forma, decimal valor, string descricao)
		{
			if (!this.Status.Aberto)
				new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

			// Paying implies totalizing: a subtotalized receipt is totalized, otherwise the whole
			// closing is started with no surcharge or discount.
			if (this.Status.SubTotalizado)
			{
				if (!this.Status.Totalizado)
					this.Totalizar();
			}
			else
				this.IniciarFechamento();

			if (comunicacao.ConvenioNovo)
			{
				if (descricao != null && descricao.Length > 80)
					throw new ParametroInvalidoException(tipoErro, CodigoErro.ParametroInvalido);
				
				string indice = valida.FormataValor(valor);
				string codigo = "01";

				// Cash always uses code "01"; any other form is looked up on the printer, and "XX"
				// means the form is not programmed.
				if (forma.ToUpper().CompareTo("DINHEIRO") != 0)
				{			
					ImpressoraFiscal.SkipEvent = true;
					Informacao info = new Informacao(comunicacao, printer);
                    codigo = info.BuscarIndiceFormaPagamento(forma);
					ImpressoraFiscal.SkipEvent = false;

					if (codigo == "XX")
						throw new FiscalException(tipoErro, CodigoErro.TamanhoCampoErrado);
				}

				// The padded form is kept for ReceberImpressoraAntiga, which appends it as a
				// 16-character field.
				forma = forma.PadRight(16);

				if (descricao == null)
					descricao = "";

				Comando com = new Comando(72, codigo + indice + descricao);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}
			else
			{
				if (this.Status.EmPagamento)
					new StatusImpressora(6, 0, 1, (short)1, tipoErro); // Em pagamento

				// Older printers accept a single payment form, so a first payment below the
				// subtotal is rejected rather than split.
				if (valor < recebeImpAntiga.SubTotal)
					throw new FiscalException(tipoErro, CodigoErro.UsuarioErrado, 
                        "Em impressoras que não fazem parte do convênio novo, somente é permitida uma forma de pagamento");
			}

			this.formaPagamento = forma;
			this.descricao = descricao;
			// Payments accumulate so the summarized close can pay only the remaining balance.
			PagamentoEfetuado += valor;
			this.statusCupom |= StatusCupom.EmPagamento;
			SalvarEstadoCupom();
		}

		/// <summary>
		/// Clears everything tied to one receipt; called when a new receipt opens so nothing
		/// carries over from the previous one.
		/// </summary>
		private void ZerarRecebimento()
		{
			recebeImpAntiga.Clear();
			acrescimoSubTotal = 0;
			descontoSubTotal = 0;
			tipoAcrescimoSubTotal = TipoAcrescimoDesconto.Percentual;
			formaPagamento = "";
			descricao = "";
			PagamentoEfetuado = 0;
		}

		/// <summary>
		/// Resolves a receipt given by name to its totalizer index on the printer and checks the
		/// range, 1 to 28 on new-convention printers and 1 to 50 otherwise.
		/// </summary>
		private void ValidaRecebimento(Recebimento recebimento, int IndiceRecebimento)
		{
			if (recebimento.IndiceTotalizador == -1)
			{
				recebimento.IndiceTotalizador = Convert.ToInt16(printer.Informacao.BuscarIndiceTotalizadorNaoSujeitoICMS(recebimento.NomeTotalizador));
				
				// An index of 0 from the lookup means the named non-fiscal totalizer is not
				// programmed.
				if (recebimento.IndiceTotalizador == 0)
				{
					// IndiceRecebimento is -1 for a single receipt; in a batch it is the position,
					// reported in the message to identify the failing entry.
					if (IndiceRecebimento != -1)
						throw new FiscalException(OrigemException.Recebimento, CodigoErro.EcfSemTotalizadorNaoFiscal, "O Totalizador Não Fiscal do recebimento " + IndiceRecebimento + " não está programado.");

					throw new FiscalException(OrigemException.Recebimento, CodigoErro.EcfSemTotalizadorNaoFiscal, "O Totalizador Não Fiscal do recebimento não está programado.");
				}
			}

			if (this.comunicacao.ConvenioNovo)
			{
				if (!valida.Indice(recebimento.IndiceTotalizador, 1, 28))
				{
					if (IndiceRecebimento != -1)
						throw new ParametroInvalidoException(OrigemException.Recebimento, CodigoErro.ParametroInvalido, "O indice do Recebimento " + IndiceRecebimento + " não existente.");

					throw new ParametroInvalidoException(OrigemException.Recebimento, CodigoErro.ParametroInvalido, "Recebimento com índice inexistente.");
				}
			}
			else
			{
				if (!valida.Indice(recebimento.IndiceTotalizador, 1, 50))
				{
					if (IndiceRecebimento != -1)	
						throw new ParametroInvalidoException(OrigemException.Recebimento, CodigoErro.ParametroInvalido, "O indice do Recebimento " + IndiceRecebimento + " não existente.");

					throw new ParametroInvalidoException(OrigemException.Recebimento, CodigoErro.ParametroInvalido, "Recebimento com índice inexistente.");
				}
			}
		}

		/// <summary>
		/// Starts closing with no surcharge or discount ("A0000") and sets both SubTotalizado and
		/// Totalizado, so payment can follow at once.
		/// </summary>
		private void IniciarFechamento()
		{
            ImpressoraFiscal.Logger.LogMethod(this, "IniciarFechamento");
            
            if (!this.Status.Aberto)
				new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

			if (!this.Status.RecebimentoEfetuado)
                new StatusImpressora(6, 0, 1, (short)35, tipoErro); // Não há itens para cancelar
			
				if (this.comunicacao.ConvenioNovo)
				{
					Comando com = new Comando(79, "A0000");
					com.Origem = tipoErro;
					comunicacao.Envia(com);
				}

			this.statusCupom |= StatusCupom.SubTotalizado;
			this.statusCupom |= StatusCupom.Totalizado;
			SalvarEstadoCupom();
		}

		/// <summary>
		/// On older printers the surcharge or discount is only stored here and applied when the
		/// receipts are replayed at closing.
		/// </summary>
		private void IniciarFechamentoAcrescimoDesconto(TipoOperacao operacao, TipoAcrescimoDesconto tipo, decimal valor)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "IniciarFechamentoAcrescimoDesconto", operacao, tipo, valor);

			if (this.comunicacao.ConvenioNovo)
			{
                string tipoCampo;

                if (tipo == TipoAcrescimoDesconto.Percentual)
				{
                    if (operacao == TipoOperacao.Acrescimo)
                        tipoCampo = "A";
                    else
                        tipoCampo = "D";

                    // Percentages are formatted with 4 digits, monetary values with the default
                    // width.
                    tipoCampo += valida.FormataValor(valor, 4);
				}
				else
				{
                    if (operacao == TipoOperacao.Acrescimo)
                        tipoCampo = "a";
                    else
                        tipoCampo = "d";

                    tipoCampo += valida.FormataValor(valor);
				}


                Comando com = new Comando(79, tipoCampo);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
				SalvarEstadoCupom();
			}
			else
			{
				if ((this.statusCupom & StatusCupom.Aberto) == 0)
					new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

				if ((this.statusCupom & StatusCupom.RecebimentoEfetuado) == 0)
					new StatusImpressora(6, 0, 1, (short)35, tipoErro); // Não há itens para cancelar

				tipoAcrescimoSubTotal = tipo;

				if (operacao == TipoOperacao.Acrescimo)
					acrescimoSubTotal = valor;
				else
					descontoSubTotal = valor;

				SalvarEstadoCupom();
			}
		}

		/// <summary>
		/// Sends surcharge and discount together in one "T" command; on older printers it only
		/// checks state and returns a status without sending anything.
		/// </summary>
		private StatusImpressora IniciarFechamento(TipoAcrescimoDesconto tipo, decimal valorAcrescimo, decimal valorDesconto)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "IniciarFechamento", tipo, valorAcrescimo, valorDesconto);

			if (this.comunicacao.ConvenioNovo)
			{
				string tipoCampo = "T";

				if (tipo == TipoAcrescimoDesconto.Percentual)
					tipoCampo += valida.FormataValor(valorAcrescimo, 4) + valida.FormataValor(valorDesconto, 4);
				else
					tipoCampo += valida.FormataValor(valorAcrescimo) + valida.FormataValor(valorDesconto);


				Comando com = new Comando(79, tipoCampo);
				com.Origem = tipoErro;
				StatusImpressora statusImp = comunicacao.Envia(com);
				SalvarEstadoCupom();
				return statusImp;
			}
			else
			{

				if ((this.statusCupom & StatusCupom.Aberto) == 0)
					return new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

				if ((this.statusCupom & StatusCupom.RecebimentoEfetuado) == 0)
					return new StatusImpressora(6, 0, 1, (short)35, tipoErro); // Não há itens para cancelar
				SalvarEstadoCupom();
				return new StatusImpressora(6, 0, 0, tipoErro);
			}
		}

		/// <summary>
		/// Shared body of the Fechar overloads: totalizes if needed, pays, then closes either with
		/// command 34 or by replaying receipts on older printers.
		/// </summary>
		private void FecharGeral(IMensagem mensagem, string formaPagamento, decimal valor, bool resumido)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", mensagem);

			if (!this.Status.Aberto)
				new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

			if (!this.Status.RecebimentoEfetuado)
				new StatusImpressora(6, 0, 1, (short)35, tipoErro); // Não há itens para cancelar

			if (this.Status.SubTotalizado)
			{
				if (!this.Status.Totalizado)
					this.Totalizar();
			}
			else
				this.IniciarFechamento();
			// Summarized close pays whatever remains of the subtotal in cash; if it is already
			// paid, the amount is zero or less and no payment is made.
			if (resumido)
			{
				valor = recebeImpAntiga.SubTotal - this.PagamentoEfetuado;
				formaPagamento = "Dinheiro";
			}


			// EfetuarPagamento runs before the close command because the printer needs the payment
			// registered first.
			if (valor > 0)
				EfetuarPagamento(formaPagamento, valor);

			if (comunicacao.ConvenioNovo)
			{	
				// Não envia mensagem promocional
				if (mensagem == null)
				{
					Comando com = new Comando(34);
					com.Origem = tipoErro;
					comunicacao.Envia(com);
				}
				// Envia mensagem promocional
				else
				{
					byte[] dados = mensagem.Preparar(comunicacao.ModeloImpressora);

					// Promotional message data larger than 492 bytes is rejected before it is
					// sent.
					if (dados.Length > 492)
						throw new ParametroInvalidoException(tipoErro, CodigoErro.ParametroInvalido);

					Comando com = new Comando(34, dados);
					com.Origem = tipoErro;
					comunicacao.Envia(com);
				}
			}
			else
				ReceberImpressoraAntiga();

			// Assignment, not OR, so every earlier flag is cleared and only Fechado remains.
			statusCupom = StatusCupom.Fechado;
			SalvarEstadoCupom();
			// Refreshes the printer information cache, since closing changes printer counters.
			printer.Informacao.ToUpdate();
		}

		#endregion

		#region Metodos Publicos

		/// <summary>
		/// Abre um cupom não fiscal, associando um cliente a partir de parâmetros.
		/// </summary>
		/// <param name="cliente">Instância de um objeto do tipo <see cref="Cliente"/>.</param>
		public void Abrir(Cliente cliente)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "AbrirCupomNaoFiscal", cliente);
			// Opening an already open receipt only builds the error status and returns without
			// touching the saved state.
			if (this.Status.Aberto)
			{
				new StatusImpressora(6, 0, 1, (short)33, tipoErro); // Cupom Fiscal Encontra-se Aberto
				return;
			}

			if (this.comunicacao.ConvenioNovo)
			{
				Comando com = new Comando(77, cliente.CpfCgcFormatado + cliente.NomeFormatado + cliente.EnderecoFormatado);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}

			// The status is replaced outright, which clears any flags left from a previous closed
			// or cancelled receipt.
			this.statusCupom = StatusCupom.Aberto;
			ZerarRecebimento();
			SalvarEstadoCupom();
		}

		/// <summary>
		/// Abre um cupom não fiscal, por padrão preenche os dados de cliente com valores em branco.
		/// </summary>
		public void Abrir()
		{
            ImpressoraFiscal.Logger.LogMethod(this, "AbrirCupomNaoFiscal");
			this.Abrir(new Cliente());
		}

		/// <summary>
		/// Abre um cupom não fiscal, associando um cliente a partir de parâmetros.
		/// </summary>
		/// <param name="cpf">CPF do cliente (Máximo 20 caracteres).</param>
		/// <param name="nome">Nome do cliente (Máximo 30 caracteres).</param>
		/// <param name="endereco">Endereço do cliente (Máximo 80 caracteres).</param>
		public void Abrir(string cpf, string nome, string endereco)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "AbrirCupomNaoFiscal", cpf, nome, endereco);
			this.Abrir(new Cliente(cpf, nome, endereco));
		}

		/// <summary>
		/// Efetua um recebimento no cupom não fiscal.
		/// </summary>
		/// <param name="recebimento">Instância de um objeto do tipo <see cref="Recebimento"/>.</param>
		/// <returns>Instância de um objeto do tipo <see cref="Recebimento"/>.</returns>
		public Recebimento Receber(Recebimento recebimento)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Receber", recebimento);

			// Validation comes before the automatic open, so an invalid receipt does not open a
			// receipt on the printer.
			ValidaRecebimento(recebimento, -1);
			// Receiving on a closed receipt opens a blank one first, with events suppressed for
			// that inner call.
			if (!this.Status.Aberto)
			{
				ImpressoraFiscal.SkipEvent = true;
				this.Abrir();
				ImpressoraFiscal.SkipEvent = false;
			}
			

			if (this.comunicacao.ConvenioNovo)
			{
				string indice = recebimento.IndiceTotalizador.ToString().PadLeft(2, '0') + valida.FormataValor(recebimento.Valor);
				Comando com = new Comando(78, indice);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}
			
			this.statusCupom |= StatusCupom.RecebimentoEfetuado;
			// A new receipt invalidates a previous subtotal, so SubTotalizado is cleared and must
			// be set again.
			if (this.Status.SubTotalizado)
				this.statusCupom &= ~StatusCupom.SubTotalizado;

			recebimento.status = Recebimento.RecebimentoStatus.Registrado;
			// Sequence numbers are 1-based in insertion order; they are what AcrescerItem and
			// DescontarItem look up.
			recebimento.numeroSeq = (short)(this.recebeImpAntiga.Count + 1);
			// A clone is stored, so later changes the caller makes to its own object do not alter
			// the saved receipt.
			this.recebeImpAntiga.Adicionar((Recebimento)recebimento.Clone());
			SalvarEstadoCupom();

			// Se o convenio for novo, tem acrescimo & algum desconto/acrescimos manda para impressora
			if (this.comunicacao.ConvenioNovo)
			{
				// The item surcharge and discount are sent after the receipt is registered,
				// because the printer needs the sequence number to exist.
				if (recebimento.Acrescimo != 0)
				{
					AcrescerItem(recebimento.NumeroSequencial, recebimento.TipoAcrescimoDesconto, recebimento.Acrescimo);
					recebimento.status		  = recebimento.status | Recebimento.RecebimentoStatus.Acrescimo;
				}
				if (recebimento.Desconto != 0)
				{
					DescontarItem(recebimento.NumeroSequencial, recebimento.TipoAcrescimoDesconto, recebimento.Desconto);
					recebimento.status		  = recebimento.status | Recebimento.RecebimentoStatus.Desconto;
				}
			}
			return recebimento;
		}

		/// <summary>
		/// Efetua um recebimento no cupom não fiscal.
		/// </summary>
		/// <param name="indice">Indice do recebimento (Inteiro).</param>
		/// <param name="valor">Valor do recebimento (Decimal).</param>
		/// <returns>Instância de um objeto do tipo <see cref="Recebimento"/>.</returns>
		public Recebimento Receber(short indice, decimal valor)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Receber", indice, valor);
			return this.Receber(new Recebimento(indice, valor));
		}

		/// <summary>
		/// Efetua um recebimento no cupom não fiscal.
		/// </summary>
		/// <param name="nomeTot">Nome do recebimento (Máximo 16 caracteres).</param>
		/// <param name="valor">Valor do recebimento (Decimal).</param>
		/// <returns>Instância de um objeto do tipo <see cref="Recebimento"/>.</returns>
		public Recebimento Receber(string nomeTot, decimal valor)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Receber", nomeTot, valor);
			return this.Receber(new Recebimento(nomeTot, valor));
		}

		/// <summary>
		/// Efetua um recebimento no cupom não fiscal.
		/// </summary>
		/// <param name="recebe">Instância de um objeto do tipo <see cref="Recebimentos"/>.</param>
		public void Receber(Recebimentos recebe)
		{

            ImpressoraFiscal.Logger.LogMethod(this, "Receber", recebe);
			// Every receipt is validated before any is sent, so a bad entry in the batch fails
			// before anything reaches the printer.
			int count = 0;
			foreach (Recebimento r in recebe)
			{
				ValidaRecebimento(r, count);
				count++;
			}

			ImpressoraFiscal.SkipEvent = true;
			int cont = 1;
			foreach (Recebimento local in recebe)
			{
				// Events are suppressed for all but the last receipt, giving one notification per
				// batch.
				if (cont == recebe.Count)
					ImpressoraFiscal.SkipEvent = false;
				cont++;
				this.Receber(local);
			}
			ImpressoraFiscal.SkipEvent = false;
		}

		/// <summary>
		/// Adiciona um acrescimo a um objeto de Recebimento já lançado.
		/// </summary>
		/// <param name="NumeroSequencial">O numero sequencial do item.</param>
		/// <param name="tipo">O tipo do acrescimo do recebimento a ser lançado.</param>
		/// <param name="valor">O valor do desconto a ser adicionado de acordo com o tipo de acréscimo.</param>
		/// <returns>O recebimento alterado</returns>
		public Recebimento AcrescerItem(short NumeroSequencial, TipoAcrescimoDesconto tipo, decimal valor) 
		{
            ImpressoraFiscal.Logger.LogMethod(this, "AcrescerItem", NumeroSequencial, tipo, valor);

			// Sequence numbers must be within 1 to 999, the three-digit field sent to the printer.
			if (!valida.Indice(NumeroSequencial, 1, 999))
				throw new ParametroInvalidoException(tipoErro, CodigoErro.ParametroInvalido);

			Recebimento r = recebeImpAntiga.BuscarPorNumeroSequencial(NumeroSequencial);
			if (r == null)
				throw new ParametroInvalidoException(tipoErro, CodigoErro.ParametroInvalido, "Numero sequencial não encontrado.");

			// Only a registered receipt without a surcharge already may take one; a second
			// surcharge is refused.
			if (!r.Status.Registrado || r.Status.Acrescimo)
				throw new FiscalException(tipoErro,	CodigoErro.JaExisteUmAcrescimoParaOSubTotal);

			if (comunicacao.ConvenioNovo)
			{
				string dados = NumeroSequencial.ToString().PadLeft(3, '0');

				if (tipo == TipoAcrescimoDesconto.Percentual)
					dados = "A" + dados + valida.FormataValor(valor, 4);
				else
					dados = "A" + dados + valida.FormataValor(valor, 8);


				Comando com = new Comando(117, dados);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}

			r.Acrescimo = valor;
			r.TipoAcrescimoDesconto = tipo;
			r.status = r.status | Recebimento.RecebimentoStatus.Acrescimo;
			SalvarEstadoCupom();
			// A clone is returned so the caller cannot change the stored receipt.
			return (Recebimento)r.Clone();
		}


		/// <summary>
		/// Adiciona um desconto a um objeto de Recebimento já lançado.
		/// </summary>
		/// <param name="NumeroSequencial">O numero sequencial do item.</param>
		/// <param name="tipo">O tipo do desconto do recebimento a ser lançado.</param>
		/// <param name="valor">O valor do desconto a ser adicionado de acordo com o tipo de desconto.</param>
		/// <returns>O recebimento alterado</returns>
		public Recebimento DescontarItem(short NumeroSequencial, TipoAcrescimoDesconto tipo, decimal valor)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "DescontarItem", NumeroSequencial, tipo, valor);
	

			if (!valida.Indice(NumeroSequencial, 1, 999))
				throw new ParametroInvalidoException(tipoErro, CodigoErro.ParametroInvalido);

			Recebimento r = recebeImpAntiga.BuscarPorNumeroSequencial(NumeroSequencial);
			if (r == null)
				throw new ParametroInvalidoException(tipoErro, CodigoErro.ParametroInvalido, "Numero sequencial não encontrado.");

			if (!r.Status.Registrado || r.Status.Desconto)
				throw new FiscalException(tipoErro, CodigoErro.JaExisteUmDescontoParaOSubTotal);

			if (comunicacao.ConvenioNovo)
			{
				string dados = NumeroSequencial.ToString().PadLeft(3, '0');

				if (tipo == TipoAcrescimoDesconto.Percentual)
					dados = "D" + dados + valida.FormataValor(valor, 4);
				else
					dados = "D" + dados + valida.FormataValor(valor, 8);


				Comando com = new Comando(117, dados);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}
			
			r.Desconto = valor;
			r.TipoAcrescimoDesconto = tipo;
			r.status = r.status | Recebimento.RecebimentoStatus.Desconto;
			SalvarEstadoCupom();
			return (Recebimento)r.Clone();
		}

		/// <summary>
		/// Cancela o desconto de um objeto de Recebimento já lançado.
		/// </summary>
		/// <param name="NumeroSequencial">O numero sequencial do item.</param>
		/// <returns>O recebimento alterado</returns>
		public Recebimento CancelarDescontoItem(short NumeroSequencial)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarDescontoItem", NumeroSequencial);
			if (!valida.Indice(NumeroSequencial, 1, 999))
				throw new ParametroInvalidoException(tipoErro, CodigoErro.ParametroInvalido);

			if (this.recebeImpAntiga.Count <= 0)
				new StatusImpressora(6, 0, 1, (short)184, tipoErro); // Não há Desconto para cancelar

			Recebimento r = recebeImpAntiga.BuscarPorNumeroSequencial(NumeroSequencial);
			if (r == null)
				throw new ParametroInvalidoException(tipoErro, CodigoErro.ParametroInvalido, "Numero sequencial não encontrado.");

			if (!r.Status.Registrado || !r.Status.Desconto) 
				new StatusImpressora(6, 0, 1, (short)184, tipoErro); // Não há nada cancelavel para cancelar

			if (comunicacao.ConvenioNovo)
			{
				string dados = NumeroSequencial.ToString().PadLeft(3, '0');
				Comando com = new Comando(118, "D" + dados);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}

			// Only the flag and amount are cleared; the receipt stays registered and may take a
			// new discount.
			r.status = r.status & ~Recebimento.RecebimentoStatus.Desconto;
			r.Desconto = 0;
			SalvarEstadoCupom();
			return (Recebimento)r.Clone();
		}

		/// <summary>
		/// Cancela o acrescimo de um objeto de Recebimento já lançado.
		/// </summary>
		/// <param name="NumeroSequencial">O numero sequencial do item.</param>
		/// <returns>O recebimento alterado</returns>
		public Recebimento CancelarAcrescimoItem(short NumeroSequencial)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarAcrescimoItem", NumeroSequencial);
			if (!valida.Indice(NumeroSequencial, 1, 999))
				throw new ParametroInvalidoException(tipoErro, CodigoErro.ParametroInvalido);

			if (this.recebeImpAntiga.Count <= 0)
				new StatusImpressora(6, 0, 1, (short)184, tipoErro); // Não há Acrescimo para cancelar

			Recebimento r = recebeImpAntiga.BuscarPorNumeroSequencial(NumeroSequencial);
			if (r == null)
				throw new ParametroInvalidoException(tipoErro, CodigoErro.ParametroInvalido, "Numero sequencial não encontrado.");

			if (!r.Status.Registrado || !r.Status.Acrescimo) 
				new StatusImpressora(6, 0, 1, (short)184, tipoErro); // Não há nada cancelavel para cancelar

			if (comunicacao.ConvenioNovo)
			{
				string dados = NumeroSequencial.ToString().PadLeft(3, '0');
				Comando com = new Comando(118, "A" + dados);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}

			r.status = r.status & ~Recebimento.RecebimentoStatus.Acrescimo;
			r.Acrescimo = 0;
			SalvarEstadoCupom();
			return (Recebimento)r.Clone();
		}

		/// <summary>
		/// Efetua o SubTotal do cupom não fiscal.
		/// </summary>
		public void SubTotalizar()
		{
            ImpressoraFiscal.Logger.LogMethod(this, "SubTotalizar");

			if (!this.Status.Aberto)
				new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

			if (!this.Status.RecebimentoEfetuado)
				new StatusImpressora(6, 0, 1, (short)35, tipoErro); // Não há itens para cancelar

			if (this.comunicacao.ConvenioNovo)
			{
				Comando com = new Comando(107);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}

			this.statusCupom |= StatusCupom.SubTotalizado;
			SalvarEstadoCupom();
		}

		/// <summary>
		/// Acrescenta um valor percentual ou monetário no cupom não fiscal.
		/// </summary>
		/// <param name="tipo">Tipo do acrescimo (#TipoAcrescimoDesonto.Monetario# ou #TipoAcrescimoDesonto.Percentual#).</param>
		/// <param name="valor">Valor do acrescimo.</param>
		public void AcrescerSubTotal(TipoAcrescimoDesconto tipo, decimal valor)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "AcrescerSubTotal");

			if (!this.Status.Aberto)
				new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

			if (!this.Status.SubTotalizado)
				new StatusImpressora(6, 0, 1, (short)171, tipoErro); // Sub_Totalize primeiro.

			if (this.Status.AcrescimoSubTotal)
				new StatusImpressora(6, 0, 1, (short)172, tipoErro); // Ja existe um Acrescimo para o Subtotal

			if (comunicacao.ConvenioNovo)
			{
				string tipoCampo = "";

				if (tipo == TipoAcrescimoDesconto.Percentual)
					tipoCampo = "A" + valida.FormataValor(valor, 4);
				else
					tipoCampo = "a" + valida.FormataValor(valor);

				Comando com = new Comando(108, tipoCampo);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}

			this.statusCupom |= StatusCupom.AcrescimoSubTotal;
			this.acrescimoSubTotal = valor;
			this.tipoAcrescimoSubTotal = tipo;
			SalvarEstadoCupom();
		}

		/// <summary>
		/// Descontar um valor percentual ou monetário no cupom não fiscal.
		/// </summary>
		/// <param name="tipo">Tipo do desconto (#TipoAcrescimoDesonto.Monetario# ou #TipoAcrescimoDesonto.Percentual#).</param>
		/// <param name="valor">Valor do desconto.</param>
		public void DescontarSubTotal(TipoAcrescimoDesconto tipo, decimal valor)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "DescontarSubTotal", tipo, valor);

			if (!this.Status.Aberto)
				new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

			if (!this.Status.SubTotalizado)
				new StatusImpressora(6, 0, 1, (short)171, tipoErro); // Sub_Totalize primeiro.

			if (this.Status.DescontoSubTotal)
				new StatusImpressora(6, 0, 1, (short)173, tipoErro); // Ja existe um Desconto para o Subtotal

			if (comunicacao.ConvenioNovo)
			{
				string tipoCampo = "";

				if (tipo == TipoAcrescimoDesconto.Percentual)
					tipoCampo = "D" + valida.FormataValor(valor, 4);
				else
					tipoCampo = "d" + valida.FormataValor(valor);

				
				Comando com = new Comando(108, tipoCampo);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}

			this.statusCupom |= StatusCupom.DescontoSubTotal;
			this.descontoSubTotal = valor;
			this.tipoAcrescimoSubTotal = tipo;
			SalvarEstadoCupom();
		}
        
		/// <summary>
		/// Cancela o acrescimo do subtotal do cupom não fiscal.
		/// </summary>
		public void CancelarAcrescimoSubTotal()
		{
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarAcrescimoSubTotal");

			if (!this.Status.Aberto)
				new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

			if (!this.Status.SubTotalizado)
				new StatusImpressora(6, 0, 1, (short)171, tipoErro); // Sub_Totalize primeiro.

			if (!this.Status.AcrescimoSubTotal)
				new StatusImpressora(6, 0, 1, (short)176, tipoErro); // Não há Acrescimo para cancelar

			if (comunicacao.ConvenioNovo)
			{
				// 'A' selects the surcharge for cancellation, 'D' the discount.
				Comando com = new Comando(109, (byte)'A');
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}

			this.statusCupom &= ~StatusCupom.AcrescimoSubTotal;
			this.acrescimoSubTotal = 0;
			SalvarEstadoCupom();
		}

		/// <summary>
		/// Cancela o desconto do subtotal do cupom não fiscal.
		/// </summary>
		public void CancelarDescontoSubTotal()
		{
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarDescontoSubTotal");

			if (!this.Status.Aberto)
				new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

			if (!this.Status.SubTotalizado)
				new StatusImpressora(6, 0, 1, (short)171, tipoErro); // Sub_Totalize primeiro.

			if (!this.Status.DescontoSubTotal)
				new StatusImpressora(6, 0, 1, (short)176, tipoErro); // Não há Desconto para cancelar

			if (comunicacao.ConvenioNovo)
			{
				Comando com = new Comando(109, (byte)'D');
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}

			this.statusCupom &= ~StatusCupom.DescontoSubTotal;
			this.descontoSubTotal = 0;
			SalvarEstadoCupom();
		}

		/// <summary>
		/// Efetua a totalização do cupom não fiscal.
		/// </summary>
		public void Totalizar()
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Totalizar");

			if (!this.Status.Aberto)
				new StatusImpressora(6, 0, 1, (short)96, tipoErro); //Cupom Fiscal Fechado

			if (!this.Status.SubTotalizado)
				new StatusImpressora(6, 0, 1, (short)171, tipoErro); // Sub_Totalize primeiro.

			if (this.comunicacao.ConvenioNovo)
			{
				Comando com = new Comando(110);
				com.Origem = tipoErro;
				comunicacao.Envia(com);
			}

			this.statusCupom |= StatusCupom.Totalizado;
			SalvarEstadoCupom();
		}

		/// <summary>
		/// Efetua o pagamento do cupom não fiscal.
		/// </summary>
		/// <param name="forma">Nome da forma de pagamento (Máximo 16 caracteres).</param>
		/// <param name="valor">Valor do pagamento.</param>
		/// <param name="descricao">Descrição do pagamento (Máximo 80 caracteres).</param>
		public void EfetuarPagamento(string forma, decimal valor, string descricao)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "EfetuarPagamento", forma, valor, descricao);

			EfetuarPagamentoGeral(forma, valor, descricao);
		}

		/// <summary>
		/// Efetua o pagamento do cupom não fiscal.
		/// </summary>
		/// <param name="forma">Nome da forma de pagamento (Máximo 16 caracteres).</param>
		/// <param name="valor">Valor do pagamento.</param>
		public void EfetuarPagamento(string forma, decimal valor)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "EfetuarPagamento", forma, valor);

			EfetuarPagamentoGeral(forma, valor, null);
		}

		/// <summary>
		/// Fecha o cupom não fiscal.
		/// </summary>
		public void Fechar()
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar");

			FecharGeral(null, null, 0, true);
		}

		/// <summary>
		/// Fecha o cupom não fiscal, efetuando o pagamento com os dados informados.
		/// </summary>
		/// <param name="formaPagamento">Forma de pagamento (Máximo 16 caracteres).</param>
		/// <param name="valor">valor do pagamento.</param>
		public void Fechar(string formaPagamento, decimal valor)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar");
			this.FecharGeral(null, formaPagamento, valor, false);
		}


		/// <summary>
		/// Fecha o cupom não fiscal, imprimindo a mensagem promocional.
		/// </summary>
		/// <param name="mensagem">Instância de um objeto do tipo <see cref="IMensagem"/>.</param>
		public void Fechar(IMensagem mensagem)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar");

			this.FecharGeral(mensagem, null, 0, true);
		}

		/// <summary>
		/// Fecha o cupom não fiscal, efetuando o pagamento com os dados informados, e imprimindo uma mensagem promocional.
		/// </summary>
		/// <param name="mensagem">Instância de um objeto do tipo <see cref="IMensagem"/>.</param>
		/// <param name="formaPagamento">Forma de pagamento (Máximo 16 caracteres).</param>
		/// <param name="valor">valor do pagamento.</param>
		public void Fechar(IMensagem mensagem, string formaPagamento, decimal valor)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", mensagem, formaPagamento, valor);

			this.FecharGeral(mensagem, formaPagamento, valor, false);
		}

		/// <summary>
		/// Cancela o cupom não fiscal.
		/// </summary>
		public void Cancelar()
		{
			this.Cancelar((Cliente)null);
		}

		/// <summary>
		/// Cancela o cupom não fiscal.
		/// </summary>
		/// <param name="cliente">Cliente vinculado ao cupom.</param>
		public void Cancelar(Cliente cliente)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Cancelar");

			if (this.Status.NaoInicializado)
				new StatusImpressora(6, 0, 1, (short)26, tipoErro); // Nenhum cupom fiscal aberto/fechado para cancelar

			if (comunicacao.ConvenioNovo)
			{
				if (cliente == null)
				{
					Comando com = new Comando(81);
					com.Origem = tipoErro;
					comunicacao.Envia(com);
				}
				else
				{
					Comando com = new Comando(81, cliente.CpfCgcFormatado + cliente.NomeFormatado + cliente.EnderecoFormatado);
					com.Origem = tipoErro;
					comunicacao.Envia(com);
				}
			}
			
			// Cancelling replaces every flag with Cancelado, whatever stage the receipt reached.
			this.statusCupom = StatusCupom.Cancelado;
			SalvarEstadoCupom();
			printer.Informacao.ToUpdate();
		}

		/// <summary>
		/// Cancela o cupom não fiscal.
		/// </summary>
		/// <param name="cpf">CPF do cliente para preencher no cancelamento (Máximo 20 caracteres).</param>
		/// <param name="nome">Nome do cliente para preencher no cancelamento (Máximo 30 caracteres).</param>
		/// <param name="endereco">Endereço do cliente para preencher no cancelamento (Máximo 80 caracteres).</param>
		public void Cancelar(string cpf, string nome, string endereco)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Cancelar", cpf, nome, endereco);

			this.Cancelar(new Cliente(cpf, nome, endereco));
		}
		#endregion

		#region ISerializable Members

		/// <summary>
		/// Construtor utilizado pelo mecanismo de seriação, não deve ser utilizado pelo usuário
		/// </summary>
		/// <param name="info">Um objeto do tipo SerializationInfo que contém os dados a serem deseserializados</param>
		/// <param name="context">Um objeto do tipo StreamingContext que contém informações sobre a origem</param>
		public CupomNaoFiscal (SerializationInfo info, StreamingContext context)
		{
			// Restores only the receipt state; the printer, communication and status view are not
			// serialized and must be set again after loading.
			statusCupom = (StatusCupom)info.GetUInt32("status");
			acrescimoSubTotal = info.GetDecimal("acrescimoSubTotal");
			descontoSubTotal = info.GetDecimal("descontoSubTotal");
			tipoAcrescimoSubTotal = (TipoAcrescimoDesconto)info.GetValue("tipoAcrescimoSubTotal", tipoAcrescimoSubTotal.GetType());
			formaPagamento = info.GetString("formaPagamento");
			descricao = info.GetString("descricao");
			PagamentoEfetuado = info.GetDecimal("PagamentoEfetuado");	

			recebeImpAntiga = (Recebimentos)info.GetValue("recebeImpAntiga", recebeImpAntiga.GetType());
		}

		/// <summary>
		/// Método responsável por retornar os dados de um objeto para serem serializados.
		/// </summary>
		/// <param name="info">Um objeto do tipo SerializationInfo que contém os dados a serem serializados</param>
		/// <param name="context">Um objeto do tipo StreamingContext que contém informações sobre o destino</param>
		public void GetObjectData (SerializationInfo info, StreamingContext context)
		{
			info.AddValue("status", (UInt32)statusCupom);
			info.AddValue("acrescimoSubTotal", acrescimoSubTotal);
			info.AddValue("descontoSubTotal", descontoSubTotal);
			info.AddValue("tipoAcrescimoSubTotal", this.tipoAcrescimoSubTotal, this.tipoAcrescimoSubTotal.GetType());
			info.AddValue("formaPagamento", formaPagamento);
			info.AddValue("descricao", descricao);
			info.AddValue("PagamentoEfetuado", PagamentoEfetuado);

			info.AddValue("recebeImpAntiga", recebeImpAntiga, recebeImpAntiga.GetType());
		}		
		#endregion


		#region Estado Cupom Nao Fiscal
		
		/// <summary>
		/// Representa o estado do cupom não fiscal.
		/// </summary>
		public class EstadoCupomNaoFiscal
		{
			private CupomNaoFiscal cupomNaoFiscal = null;
			/// <summary>
			/// The view reads the owner's flags live, so one instance stays current for the
			/// receipt's whole life.
			/// </summary>
			internal EstadoCupomNaoFiscal(CupomNaoFiscal cupomNaoFiscal)
			{
				this.cupomNaoFiscal = cupomNaoFiscal;
			}
			internal EstadoCupomNaoFiscal()
			{
			}

			/// <summary>
			/// Cupom não fiscal não inicializado.
			/// </summary>
			public bool NaoInicializado
			{
				get 
				{
					return (cupomNaoFiscal.statusCupom & StatusCupom.NaoInicializado) != 0;
				}
			}

			/// <summary>
			/// Cupom não fiscal aberto.
			/// </summary>
			public bool Aberto
			{
				get 
				{
					return (cupomNaoFiscal.statusCupom & StatusCupom.Aberto) != 0;
				}
			}

			/// <summary>
			/// Cupom não fiscal com recebimentos efetuados.
			/// </summary>
			public bool RecebimentoEfetuado
			{
				get 
				{
					return (cupomNaoFiscal.statusCupom & StatusCupom.RecebimentoEfetuado) != 0;
				}
			}

			/// <summary>
			/// Cupom não fiscal SubTotalizado.
			/// </summary>
			public bool SubTotalizado
			{
				get 
				{
					return (cupomNaoFiscal.statusCupom & StatusCupom.SubTotalizado) != 0;
				}
			}

			/// <summary>
			/// Cupom não fiscal com acrescimo efetuado.
			/// </summary>
			public bool AcrescimoSubTotal
			{
				get 
				{
					return (cupomNaoFiscal.statusCupom & StatusCupom.AcrescimoSubTotal) != 0;
				}
			}

			/// <summary>
			/// Cupom não fiscal com desconto efetuado.
			/// </summary>
			public bool DescontoSubTotal
			{
				get 
				{
					return (cupomNaoFiscal.statusCupom & StatusCupom.DescontoSubTotal) != 0;
				}
			}

			/// <summary>
			/// Cupom não fiscal totalizado.
			/// </summary>
			public bool Totalizado
			{
				get 
				{
					return (cupomNaoFiscal.statusCupom & StatusCupom.Totalizado) != 0;
				}
			}

			/// <summary>
			/// Cupom não fiscal em pagamento.
			/// </summary>
			public bool EmPagamento
			{
				get 
				{
					return (cupomNaoFiscal.statusCupom & StatusCupom.EmPagamento) != 0;
				}
			}

			/// <summary>
			/// Cupom não fiscal fechado.
			/// </summary>
			public bool Fechado
			{
				get 
				{
					return (cupomNaoFiscal.statusCupom & StatusCupom.Fechado) != 0;
				}
			}

			/// <summary>
			/// Cupom não fiscal cancelado.
			/// </summary>
			public bool Cancelado
			{
				get 
				{
					return (cupomNaoFiscal.statusCupom & StatusCupom.Cancelado) != 0;
				}
			}
		}
		#endregion

		#region Serialização dos Dados

		/// <summary>
		/// Overwrites the file in the working directory after each step, so the last saved state
		/// reflects the last completed command.
		/// </summary>
		private void SalvarEstadoCupom()
		{
			IFormatter formatter = new BinaryFormatter();
			Stream stream = new FileStream(cupomNaoFiscalFile,
				FileMode.Create, FileAccess.Write, 
				FileShare.None);
			formatter.Serialize(stream, this);

			stream.Close();
		}
		#endregion

		/// <summary>
		/// Returns to NaoInicializado with empty receipts and writes that state to disk without
		/// sending anything to the printer.
		/// </summary>
		public void Reset()
		{
            ImpressoraFiscal.Logger.LogMethod(this, "Reset");

			this.statusCupom = StatusCupom.NaoInicializado;
			this.recebeImpAntiga = new Recebimentos();
			this.acrescimoSubTotal = 0;
			this.descontoSubTotal = 0;
			this.tipoAcrescimoSubTotal = TipoAcrescimoDesconto.Percentual;
			this.formaPagamento = "";
			this.descricao = "";
			this.PagamentoEfetuado = 0;

			SalvarEstadoCupom();
		}
	}
}
