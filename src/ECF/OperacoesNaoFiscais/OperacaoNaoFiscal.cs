using System;

namespace Pririro.Fiscal.ECF.OperacoesNaoFiscais
{
	/// <summary>
	/// Operações não fiscais: abre os relatórios gerencial e vinculado e guarda qual está aberto.
	/// <para>
	/// Objetos desta classe devem ser obtidos pela propriedade OperacaoNaoFiscal da classe
	/// ImpressoraFiscal.
	/// </para>
	/// </summary>
	public class OperacaoNaoFiscal
	{
		/// <summary>
		/// O que está aberto na impressora fora do cupom fiscal.
		/// </summary>
		internal enum StatusNaoFiscal
		{
			Fechado,
			EmRelatorioFiscal,
			Gerencial,
			Vinculado
		}

		internal StatusNaoFiscal status = StatusNaoFiscal.Fechado;

		private ComunicacaoFiscal comunicacao;
		private Validacao valida = new Validacao();
		private Relatorio relatorio = null;
		private int timeOutGerencial = Comando.TIMEOUT_DEFAULT;

		internal OperacaoNaoFiscal(ComunicacaoFiscal comunicacao)
		{
			this.comunicacao = comunicacao;
		}

		/// <summary>
		/// Status com GerencialAberto ou VinculadoAberto conforme o relatório aberto.
		/// </summary>
		public StatusImpressora Status
		{
			get
			{
				StatusImpressora retorno = new StatusImpressora((byte)ComunicacaoFiscal.TabelaASC.ACK, 0, 0, PririroException.OrigemException.UNKNOWN);
				if (status == StatusNaoFiscal.Gerencial)
					retorno.AdicionaStatus(StatusImpressora.InfoStatus.GerencialAberto);
				else if (status == StatusNaoFiscal.Vinculado)
					retorno.AdicionaStatus(StatusImpressora.InfoStatus.VinculadoAberto);
				return retorno;
			}
		}

		/// <summary>
		/// O relatório aberto, ou null.
		/// </summary>
		public Relatorio Relatorio
		{
			get { return relatorio; }
		}

		/// <summary>
		/// Tempo máximo, em segundos, para a impressora responder à abertura do relatório gerencial.
		/// </summary>
		public int TimeOutGerencial
		{
			set { timeOutGerencial = value; }
		}

		/// <summary>
		/// Abre o relatório gerencial.
		/// </summary>
		public Relatorio AbrirGerencial()
		{
			ImpressoraFiscal.Logger.LogMethod(this, "AbrirGerencial");
			Comando comando = new Comando((byte)0x14, "");
			comando.Origem = PririroException.OrigemException.OconcomandogerencialconNaoFiscal;
			comando.TimeOut = timeOutGerencial;
			comunicacao.Envia(comando);

			status = StatusNaoFiscal.Gerencial;
			relatorio = new Relatorio(comunicacao, Relatorio.TipoRelatorio.gerencial, this);
			return relatorio;
		}

		/// <summary>
		/// Abre o relatório vinculado ao último pagamento feito na forma dada.
		/// </summary>
		public Relatorio AbrirVinculado(string formaPagamento)
		{
			return AbrirVinculado(formaPagamento, 0, 0);
		}

		/// <summary>
		/// Abre o relatório vinculado ao pagamento de valor dado, no cupom dado. Valor e cupom
		/// seguem a forma só no convênio novo e no FS600; os demais modelos levam só a forma.
		/// </summary>
		public Relatorio AbrirVinculado(string formaPagamento, decimal valor, int numeroCupom)
		{
			ImpressoraFiscal.Logger.LogMethod(this, "AbrirVinculado", formaPagamento, valor, numeroCupom);
			string parametros = formaPagamento.PadRight(16, ' ');
			if (comunicacao.ConvenioNovo || comunicacao.ModeloImpressora == ModeloImpressora.FS600)
				parametros += valida.FormataValor(valor) + numeroCupom.ToString().PadLeft(6, '0');

			Comando comando = new Comando((byte)0x42, parametros);
			comando.Origem = PririroException.OrigemException.OconcomandovinculaconNaoFiscal;
			comunicacao.Envia(comando);

			status = StatusNaoFiscal.Vinculado;
			relatorio = new Relatorio(comunicacao, Relatorio.TipoRelatorio.vinculado, this);
			return relatorio;
		}

		/// <summary>
		/// Marca que nenhum relatório está aberto.
		/// </summary>
		public void FecharStatusRelatorio()
		{
			status = StatusNaoFiscal.Fechado;
			relatorio = null;
		}
	}
}
