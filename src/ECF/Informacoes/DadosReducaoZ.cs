using System;
using System.Text;
using System.Globalization;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Classe que encapsula os dados presentes em uma REDUÇÃO Z
	/// </summary>
	public partial class DadosReducaoZ
	{
        internal const int TAMANHO_RETORNO_CONVENIO_85 = 621;

		internal enum TipoReducaoZ : byte
		{
			Automatica, PorComando
		};

		private DateTime dataMovimento;
	
		//dados
		private Informacao informacao = null;
		private ImpressoraFiscal printer = null;

		//aliquotas
		private Aliquotas aliquotas = null;
		private TotalizadoresNaoSujeitosICMS totalizadores = null;

		private bool reducaoAutomatica = false;
		private int contadorReinicioOperacao = 0;
		private int numeroReducoes = 0;
		private int numeroCupomReducao = 0;
		private int numeroOperacoesNaoFiscais = 0;
		private int numeroCuponsEmitidos = 0;
		private int numeroRelatoriosGerenciais = 0;
		private int numeroImpressoesFitaDetalhe = 0;
		private int numeroOperacaoesNaoFiscaisCanceladas = 0;
		private int numeroCuponsCancelados = 0;
		private int numeroComprovantesCreditoDebito = 0;
		private int numeroComprovantesCreditoDebitoNaoEmitidos = 0;
		private int numeroComprovantesCreditoDebitoCancelados = 0;

		private int[] contadoresRelatoriosGerenciais = new int[1];

		private int COOInicial = 0;
		private int COOFinal = 0;

		private decimal sangria = 0M;
		private decimal suprimento= 0M;
		private decimal grandeTotal = 0M;
		private decimal isencaoTotal = 0M;
		private decimal isencaoICMS = 0M;
		private decimal isencaoISSQN = 0M;
		private decimal naoIncidenciaTotal = 0M;
		private decimal naoIncidenciaICMS = 0M;
		private decimal naoIncidenciaISSQN = 0M;
		private decimal substituicaoTotal = 0M;
		private decimal substituicaoICMS = 0M;
		private decimal substituicaoISSQN = 0M;
		private decimal descontoTotal = 0M;
		private decimal descontoICMS = 0M;
		private decimal descontoISSQN = 0M;
		private decimal descontosNaoFiscais = 0M;
		private decimal acrescimoTotal = 0M;
		private decimal acrescimoICMS = 0M;
		private decimal acrescimoISSQN = 0M;
		private decimal acrescimosNaoFiscais = 0M;
		private decimal cancelamentoTotal = 0M;
		private decimal cancelamentoICMS = 0M;
		private decimal cancelamentoISSQN = 0M;
		private decimal cancelamentosNaoFiscais = 0M;
		private decimal vendaBruta = 0M;
		private decimal GTInicial = 0M;
		private decimal GTFinal = 0M;

		internal DadosReducaoZ(Informacao informacao, ImpressoraFiscal printer, byte[] dadosReducao, int tamanhoDados)
		{
			this.informacao = informacao;
			this.printer = printer;
			this.Montar(dadosReducao, tamanhoDados);
		}

        internal DadosReducaoZ(Informacao informacao, ImpressoraFiscal printer)
        {
            this.informacao = informacao;
            this.printer = printer;
		}

		/// <value>
		///	Retorna se a redução foi feita de forma automática
		/// </value>
		public bool ReducaoAutomatica
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "ReducaoAutomatica", reducaoAutomatica);
				return reducaoAutomatica;
			}
		}

		/// <value>
		///	Retorna o número de reinícios de operação efetuadas pelo ECF
		/// </value>
		public int ContadorReinicioOperacao
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "ContadorReinicioOperacao", contadorReinicioOperacao);
				return contadorReinicioOperacao;
			}
		}

		/// <value>
		///	Retorna o número de reduções Z que o ECF já efetuou
		/// </value>
		public int NumeroReducoes
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroReducoes", numeroReducoes);
				return numeroReducoes;
			}
		}

		/// <value>
		///	Retorna o número do último cupom fiscal emitido antes da redução
		/// </value>
		public int NumeroCupomReducao
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroCupomReducao", numeroCupomReducao);
				return numeroCupomReducao;
			}
		}

		/// <value>
		///	Retorna o número de operações feitas que não são fiscais (incluindo não fiscais generico)
		///	incluido sangria e suprimento.
		/// </value>
		public int NumeroOperacoesNaoFiscais
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroOperacoesNaoFiscais", numeroOperacoesNaoFiscais);
				return numeroOperacoesNaoFiscais;
			}
		}

		/// <value>
		///	Retorna o número de cupons fiscais emitidos
		/// </value>
		public int NumeroCuponsEmitidos
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroCuponsEmitidos", numeroCuponsEmitidos);
				return numeroCuponsEmitidos;
			}
		}

		/// <value>
		///	Retorna o número de relatórios gerenciais impressos
		/// </value>
		public int NumeroRelatoriosGerenciais
		{
			get 
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroRelatoriosGerenciais", numeroRelatoriosGerenciais);
				return numeroRelatoriosGerenciais;
			}
		}

		/// <value>
		///	Retorna o número de impressões efetuadas na fita detalhe
		/// </value>
		public int NumeroImpressoesFitaDetalhe
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroImpressoesFitaDetalhe", numeroImpressoesFitaDetalhe);
				return numeroImpressoesFitaDetalhe;
			}
		}

		/// <value>
		///	Retorna o número de operações feitas que não são fiscais (incluindo não fiscais generico)
		///	incluido sangria e suprimento, que foram canceladas
		/// </value>
		public int NumeroOperacaoesNaoFiscaisCanceladas
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroOperacaoesNaoFiscaisCanceladas", numeroOperacaoesNaoFiscaisCanceladas);
				return numeroOperacaoesNaoFiscaisCanceladas;
			}
		}
		
		/// <value>
		///	Retorna o número de cupons fiscais Cancelados
		/// </value>
		public int NumeroCuponsCancelados
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroCuponsCancelados", numeroCuponsCancelados);
				return numeroCuponsCancelados;
			}
		}

		/// <value>
		///	Retorna os contadores dos relatórios.
		/// </value>
		public int[] ContadoresRelatoriosGerenciais
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "ContadoresRelatoriosGerenciais", this.contadoresRelatoriosGerenciais);
				return contadoresRelatoriosGerenciais;
			}
		}

		/// <value>
		///	Retorna o número total de comprovantes de crédito ou débito emitidos.
		/// </value>
		public int NumeroComprovantesCreditoDebito
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroComprovantesCreditoDebito", numeroComprovantesCreditoDebito);
				return numeroComprovantesCreditoDebito;
			}
		}

		/// <value>
		///	Retorna o número de comprovantes de crédito ou débito não emitidos.
		/// </value>
		public int NumeroComprovantesCreditoDebitoNaoEmitidos
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroComprovantesCreditoDebitoNaoEmitidos", numeroComprovantesCreditoDebitoNaoEmitidos);
				return numeroComprovantesCreditoDebitoNaoEmitidos;
			}
		}

		/// <value>
		///	Retorna o número de comprovantes de crédito ou débito cancelados.
		/// </value>
		public int NumeroComprovantesCreditoDebitoCancelados
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NumeroComprovantesCreditoDebitoCancelados", numeroComprovantesCreditoDebitoCancelados);
				return numeroComprovantesCreditoDebitoCancelados;
			}
		}

		/// <value>
		///	Retorna o Grande total
		/// </value>
		public decimal GrandeTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "GrandeTotal", grandeTotal);
				return grandeTotal;
			}
		}

		/// <value>
		///	Retorna o lista de aliquotas
		/// </value>
		public Aliquotas TotalizadoresTributados
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "TotalizadoresTributados", aliquotas);
				return aliquotas;
			}
		}

		/// <value>
		///	Retorna o valor total isento de ICMS e ISSQN
		/// </value>
		public decimal IsencaoTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "IsencaoTotal", isencaoTotal);
				return isencaoTotal;
			}
		}

		/// <value>
		///	Retorna o valor total não tributado de ICMS e ISSQN
		/// </value>
		public decimal NaoIncidenciaTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NaoIncidenciaTotal", naoIncidenciaTotal);
				return naoIncidenciaTotal;
			}
		}
		
		/// <value>
		///	Retorna o valor total substituto ICMS e ISSQN
		/// </value>
		public decimal SubstituicaoTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "SubstituicaoTotal", substituicaoTotal);
				return substituicaoTotal;
			}
		}

		/// <value>
		///	Retorna o valor total isento de ICMS
		/// </value>
		public decimal IsencaoICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "IsencaoICMS", isencaoICMS);
				return isencaoICMS;
			}
		}
		/// <value>
		///	Retorna o valor total não tributado de ICMS
		/// </value>
		
		public decimal NaoIncidenciaICMS
		{
			get 
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NaoIncidenciaICMS", naoIncidenciaICMS);
				return naoIncidenciaICMS;
			}
		}

		/// <value>
		///	Retorna o valor total substituto ICMS 
		/// </value>
		public decimal SubstituicaoICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "SubstituicaoICMS", substituicaoICMS);
				return substituicaoICMS; 
			}
		}

		/// <value>
		///	Retorna o valor total isento de ISSQN
		/// </value>
		public decimal IsencaoISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "IsencaoISSQN", isencaoISSQN);
				return isencaoISSQN; 
			}
		}

		/// <value>
		///	Retorna o valor total não tributado de ISSQN
		/// </value>
		public decimal NaoIncidenciaISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NaoIncidenciaISSQN", naoIncidenciaISSQN);
				return naoIncidenciaISSQN; 
			}
		}

		/// <value>
		///	Retorna o valor total substituto de ISSQN
		/// </value>
		public decimal SubstituicaoISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "SubstituicaoISSQN", substituicaoISSQN);
				return substituicaoISSQN; 
			}
		}


		/// <value>
		///	Retorna o valor do desconto total
		/// </value>
		public decimal DescontoTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "DescontoTotal", descontoTotal);
				return descontoTotal;
			}
		}

		/// <value>
		///	Retorna o valor do desconto de ICMS
		/// </value>
		public decimal DescontoICMS
		{
			get 
			{
				ImpressoraFiscal.Logger.LogProperty(this, "DescontoICMS", descontoICMS);
				return descontoICMS; 
			}
		}

		/// <value>
		///	Retorna o valor do desconto de ISSQN
		/// </value>
		public decimal DescontoISSQN
		{
			get 
			{ 
				ImpressoraFiscal.Logger.LogProperty(this, "DescontoISSQN", descontoISSQN);
				return descontoISSQN; 
			}
		}

		/// <value>
		///	Retorna o valor do acrescimo total
		/// </value>
		public decimal AcrescimoTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "AcrescimoTotal", acrescimoTotal);
				return acrescimoTotal;
			}
		}

		/// <value>
		///	Retorna o valor do acrescimo de ICMS
		/// </value>
		public decimal AcrescimoICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "AcrescimoICMS", acrescimoICMS);
				return acrescimoICMS;
			}
		}

		/// <value>
		///	Retorna o valor do acrescimo de ISSQN
		/// </value>
		public decimal AcrescimoISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "AcrescimoISSQN", acrescimoISSQN);
				return acrescimoISSQN;
			}
		}
	
		/// <value>
		///	Retorna o valor do cancelamento total
		/// </value>
		public decimal CancelamentoTotal
		{
			get 
			{
				ImpressoraFiscal.Logger.LogProperty(this, "CancelamentoTotal", cancelamentoTotal);
				return cancelamentoTotal;
			}
		}

		/// <value>
		///	Retorna o valor do cancelamento de ICMS
		/// </value>
		public decimal CancelamentoICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "CancelamentoICMS", cancelamentoICMS);
				return cancelamentoICMS;
			}
		}

		/// <value>
		///	Retorna o valor do cancelamento de ISSQN
		/// </value>
		public decimal CancelamentoISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "CancelamentoISSQN", cancelamentoISSQN);
				return cancelamentoISSQN;
			}
		}
		
		/// <value>
		///	Retorna os totalizadores nao tributaveis
		/// </value>
		public TotalizadoresNaoSujeitosICMS TotalizadoresNaoSujeitosICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "TotalizadoresNaoSujeitosICMS", totalizadores);
				return totalizadores;
			}
		}
		
		/// <value>
		///	Retorna o valor da Sangria
		/// </value>
		public decimal Sangria
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Sangria", sangria);
				return sangria;
			}
		}

		/// <value>
		///	Retorna o valor do Suprimento
		/// </value>
		public decimal Suprimento
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Suprimento", suprimento);
				return suprimento;
			}
		}

		/// <value>
		///	Retorna o valor dos cancelamentos não fiscais
		/// </value>
		public decimal CancelamentosNaoFiscais
		{
			get 
			{
				ImpressoraFiscal.Logger.LogProperty(this, "CancelamentosNaoFiscais", cancelamentosNaoFiscais);
				return cancelamentosNaoFiscais;
			}
		}

		/// <value>
		///	Retorna o valor dos descontos não fiscais
		/// </value>
		public decimal DescontosNaoFiscais
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "DescontosNaoFiscais", descontosNaoFiscais);
				return descontosNaoFiscais;
			}
		}

		/// <value>
		///	Retorna o valor dos acrescimos não fiscais
		/// </value>
		public decimal AcrescimosNaoFiscais
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "AcrescimosNaoFiscais", acrescimosNaoFiscais);
				return acrescimosNaoFiscais;
			}
		}

		/// <value>
		///	Retorna o valor da venda bruta
		/// </value>
		public decimal VendaBruta
		{
			get 
			{ 
				ImpressoraFiscal.Logger.LogProperty(this, "VendaBruta", vendaBruta);
				return vendaBruta; 
			}
		}

		/// <value>
		///	Retorna a data de operação
		/// </value>
		public DateTime DataMovimento
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "DataMovimento", dataMovimento);
				return dataMovimento;
			}
		}

		/// <value>
		///	Retorna o Número do Cupom Inicial (6 dígitos)
		/// </value>
		public int CupomInicial
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "CupomInicial", COOInicial); 
				return COOInicial; 
			}
		}

		/// <value>
		///	Retorna o Número do Cupom Final (6 dígitos)
		/// </value>
		public int CupomFinal
		{
			get 
			{
				ImpressoraFiscal.Logger.LogProperty(this, "CupomFinal", COOFinal);
				return COOFinal;
			}
		}
		/// <value>
		///	Retorna o Grande Total Inicial (sem máscara)
		/// </value>
		public decimal GrandeTotalInicial
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "GrandeTotalInicial", GTInicial);
				return GTInicial;
			}
		}

		/// <value>
		///	Retorna o Grande Total Final (sem máscara)
		/// </value>
		public decimal GrandeTotalFinal
		{
			get 
			{
				ImpressoraFiscal.Logger.LogProperty(this, "GrandeTotalFinal", GTFinal);
				return GTFinal;
			}
		}

        /// <summary>
        /// Serializa o objeto conforme resposta da impressora fiscal
        /// </summary>
        /// <returns>Objeto serializado</returns>
        public override string ToString()
        {
            Validacao validacao = new Validacao();
            StringBuilder dadosReducao = new StringBuilder(2916);

            // The first character of the record is the automatic-reduction flag, with '1' for
            // automatic.
            if (this.reducaoAutomatica)
            {
                dadosReducao.Append("1");
            }
            else
            {
                dadosReducao.Append("0");
            }

            dadosReducao.Append(validacao.FormataValor(contadorReinicioOperacao, 4));
            dadosReducao.Append(validacao.FormataValor(numeroReducoes, 4));
            dadosReducao.Append(validacao.FormataValor(numeroCupomReducao, 6));
            dadosReducao.Append(validacao.FormataValor(numeroOperacoesNaoFiscais, 6));
            dadosReducao.Append(validacao.FormataValor(numeroCuponsEmitidos, 6));
            dadosReducao.Append(validacao.FormataValor(numeroRelatoriosGerenciais, 6));
            dadosReducao.Append(validacao.FormataValor(numeroImpressoesFitaDetalhe, 6));
            dadosReducao.Append(validacao.FormataValor(numeroOperacaoesNaoFiscaisCanceladas, 4));
            dadosReducao.Append(validacao.FormataValor(numeroCuponsCancelados, 4));
            dadosReducao.Append(validacao.FormataValor(numeroComprovantesCreditoDebito, 4));
            dadosReducao.Append(validacao.FormataValor(numeroComprovantesCreditoDebitoNaoEmitidos, 4));
            dadosReducao.Append(validacao.FormataValor(numeroComprovantesCreditoDebitoCancelados, 4));

            // Exactly 30 counters are written. The array must hold at least 30 entries, or
            // indexing throws.
            for (int i = 0; i < 30; i++)
            {
                dadosReducao.AppendFormat(CultureInfo.CurrentCulture, validacao.FormataValor(contadoresRelatoriosGerenciais[i], 4));
            }
            dadosReducao.Append(validacao.FormataValor(isencaoTotal, 14));
            dadosReducao.Append(validacao.FormataValor(isencaoICMS, 14));
            dadosReducao.Append(validacao.FormataValor(isencaoISSQN, 14));
            dadosReducao.Append(validacao.FormataValor(naoIncidenciaTotal, 14));
            dadosReducao.Append(validacao.FormataValor(naoIncidenciaICMS, 14));
            dadosReducao.Append(validacao.FormataValor(naoIncidenciaISSQN, 14));
            dadosReducao.Append(validacao.FormataValor(substituicaoTotal, 14));
            dadosReducao.Append(validacao.FormataValor(substituicaoICMS, 14));
            dadosReducao.Append(validacao.FormataValor(substituicaoISSQN, 14));
            dadosReducao.Append(validacao.FormataValor(descontoTotal, 14));
            dadosReducao.Append(validacao.FormataValor(descontoICMS, 14));
            dadosReducao.Append(validacao.FormataValor(descontoISSQN, 14));
            dadosReducao.Append(validacao.FormataValor(acrescimoTotal, 14));
            dadosReducao.Append(validacao.FormataValor(acrescimoICMS, 14));
            dadosReducao.Append(validacao.FormataValor(acrescimoISSQN, 14));
            dadosReducao.Append(validacao.FormataValor(cancelamentoTotal, 14));
            dadosReducao.Append(validacao.FormataValor(cancelamentoICMS, 14));
            dadosReducao.Append(validacao.FormataValor(cancelamentoISSQN, 14));
            dadosReducao.Append(validacao.FormataValor(descontosNaoFiscais, 14));
            dadosReducao.Append(validacao.FormataValor(acrescimosNaoFiscais, 14));
            dadosReducao.Append(validacao.FormataValor(cancelamentosNaoFiscais, 14));
            dadosReducao.Append(validacao.FormataValor(sangria, 14));
            dadosReducao.Append(validacao.FormataValor(suprimento, 14));
            dadosReducao.Append(validacao.FormataValor(grandeTotal, 18));

            // The rate area is fixed at 16 slots of 24 characters. Missing registers are padded
            // with blanks, so the fields that follow stay at fixed offsets.
            dadosReducao.Append(aliquotas.ToString());
            // This needs aliquotas and totalizadores to be set. The constructor that takes no data
            // leaves both null, and ToString would throw.
            for (int i = 0; i < 16 - aliquotas.Count; i++)
            {
                dadosReducao.AppendFormat(CultureInfo.CurrentCulture, "{0,-24:G}", " ");
            }

            // The non-ICMS area is fixed at 50 slots of 39 characters, padded with blanks the same
            // way.
            dadosReducao.Append(totalizadores.ToString());
            for (int i = 0; i < 50 - totalizadores.Count; i++)
            {
                dadosReducao.AppendFormat(CultureInfo.CurrentCulture, "{0,-39:G}", " ");
            }

            // The field order and widths make up the printer's record layout. Reordering or
            // resizing any field shifts every field after it.
            dadosReducao.Append(validacao.FormataValor(vendaBruta, 18));
            dadosReducao.Append(validacao.FormataValor(COOInicial, 6));
            dadosReducao.Append(validacao.FormataValor(COOFinal, 6));
            dadosReducao.Append(validacao.FormataValor(GTInicial, 18));
            dadosReducao.Append(validacao.FormataValor(GTFinal, 18));

            return dadosReducao.ToString();
        }
	}
}
