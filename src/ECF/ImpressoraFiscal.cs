using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using Pririro.Fiscal.ECF.CupomFiscal;
using Pririro.Fiscal.ECF.Informacoes;
using Pririro.Fiscal.ECF.Inicializacao;
using Pririro.Fiscal.ECF.OperacoesNaoFiscais;
using Pririro.Fiscal.ECF.RelatoriosFiscais;
using Pririro.Fiscal.GerenciamentoDados;
using Pririro.Fiscal.TEF;

namespace Pririro.Fiscal.ECF
{
	/// <summary>
	/// A impressora fiscal ligada a uma porta. Cria a comunicação e as partes que o programa de
	/// venda usa (cupom fiscal, cupom não fiscal, relatórios, informações, programação, cheque
	/// e TEF) e as entrega nas suas propriedades.
	/// <para>
	/// O estado salvo pelas partes no diretório de trabalho (cupomFiscal.bin,
	/// cupomNaoFiscal.bin, tefdisctmp.bin) é recuperado na criação.
	/// </para>
	/// </summary>
	public class ImpressoraFiscal
	{
		/// <summary>
		/// Tipo da impressora, numerado de 1 a 8 como Informacao.TipoImpressora o calcula.
		/// </summary>
		public enum TipoDeImpressora
		{
			Tipo1 = 1,
			Tipo2,
			Tipo3,
			Tipo4,
			Tipo5,
			Tipo6,
			Tipo7,
			Tipo8
		}

		/// <summary>
		/// Arquivo onde ficam os COOs inicial e final (seções Informacoes e DadosReducao).
		/// </summary>
		internal const string XML_FILE = "ImpressoraFiscal.xml";

		private static Logger logger = new Logger();
		private static bool skipEvent = false;

		private ComunicacaoFiscal comunicacao;
		private Informacao informacao;
		private CupomFiscal.CupomFiscal cupom;
		private CupomNaoFiscal cupomNaoFiscal;
		private OperacaoNaoFiscal operacaoNaoFiscal;
		private RelatorioFiscal relatoriosFiscais;
		private Inicia inicia;
		private Cheque cheque;
		private TEFDiscado tefDiscado;
		private GerenciadorDados gerenciamentoDados = null;

		/// <summary>
		/// Disparado quando a impressora avisa que o papel está acabando.
		/// </summary>
		public event PoucoPapelHandler PoucoPapel;

		/// <summary>
		/// Abre a impressora do modelo dado na porta dada ("COM1", um caminho de dispositivo,
		/// ou "USB").
		/// </summary>
		public ImpressoraFiscal(string porta, ModeloImpressora modelo)
		{
			logger.Impressora = this;
			// O registro é estático: uma chamada recusada de outra impressora pode tê-lo deixado
			// adiando o evento de pouco papel.
			logger.SkipClosing = false;
			comunicacao = new ComunicacaoFiscal(porta, modelo, this);
			informacao = new Informacao(comunicacao, this);
			operacaoNaoFiscal = new OperacaoNaoFiscal(comunicacao);
			relatoriosFiscais = new RelatorioFiscal(comunicacao, this);
			inicia = new Inicia(comunicacao, this);
			cheque = new Cheque(comunicacao);

			cupom = (CupomFiscal.CupomFiscal)Restaurar(CupomFiscal.CupomFiscal.CUPOM_FISCAL_FILE);
			if (cupom == null)
				cupom = new CupomFiscal.CupomFiscal(comunicacao, this);
			cupom.Comunicacao = comunicacao;
			cupom.Printer = this;

			cupomNaoFiscal = (CupomNaoFiscal)Restaurar(CupomNaoFiscal.cupomNaoFiscalFile);
			if (cupomNaoFiscal == null)
				cupomNaoFiscal = new CupomNaoFiscal(comunicacao, this);
			cupomNaoFiscal.Comunicacao = comunicacao;
			cupomNaoFiscal.Printer = this;

			// Os cupons arredondam ou truncam como a impressora.
			cupom.Truncamento = informacao.Truncamento;
			if (!cupom.Truncamento)
				cupomNaoFiscal.Truncamento = false;

			tefDiscado = (TEFDiscado)Restaurar(TEFDiscado.TRANSACOES_TEF_FILE);
			if (tefDiscado == null)
				tefDiscado = new TEFDiscado(this);
			tefDiscado.Printer = this;
		}

		private static object Restaurar(string arquivo)
		{
			if (!File.Exists(arquivo))
				return null;
			Stream stream = new FileStream(arquivo, FileMode.Open, FileAccess.Read);
			try
			{
				return new BinaryFormatter().Deserialize(stream);
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
				stream.Close();
			}
		}

		#region Propriedades

		internal static Logger Logger
		{
			get { return logger; }
		}

		/// <summary>
		/// Verdadeiro enquanto o evento de pouco papel não deve ser disparado.
		/// </summary>
		internal static bool SkipEvent
		{
			get { return skipEvent; }
			set { skipEvent = value; }
		}

		public ModeloImpressora Modelo
		{
			get { return comunicacao.ModeloImpressora; }
		}

		/// <summary>
		/// O status atual da impressora.
		/// </summary>
		public StatusImpressora Status
		{
			get { return informacao.EstadoAtual; }
		}

		public Informacao Informacao
		{
			get { return informacao; }
		}

		public CupomFiscal.CupomFiscal Cupom
		{
			get { return cupom; }
		}

		public CupomNaoFiscal CupomNaoFiscal
		{
			get { return cupomNaoFiscal; }
		}

		public OperacaoNaoFiscal OperacaoNaoFiscal
		{
			get { return operacaoNaoFiscal; }
		}

		public RelatorioFiscal RelatoriosFiscais
		{
			get { return relatoriosFiscais; }
		}

		public Inicia Inicia
		{
			get { return inicia; }
		}

		public Cheque Cheque
		{
			get { return cheque; }
		}

		public TEFDiscado TEFDiscado
		{
			get { return tefDiscado; }
		}

		/// <summary>
		/// O gerenciador de dados que guarda os cupons; null não guarda nada.
		/// </summary>
		public GerenciadorDados GerenciamentoDados
		{
			get { return gerenciamentoDados; }
			set
			{
				gerenciamentoDados = value;
				if (value != null)
					value.SetPrinter(this);
			}
		}

		#endregion

		#region Métodos

		internal void OnPoucoPapel(EventArgs e)
		{
			if (!skipEvent && PoucoPapel != null)
				PoucoPapel(this, e);
		}

		/// <summary>
		/// Lê um campo do arquivo XML; dispara exceção se o campo não existe.
		/// </summary>
		internal string ReadXmlField(string secao, string campo)
		{
			XmlNode no = AbrirXml().SelectSingleNode("/ImpressoraFiscal/" + secao + "/" + campo);
			if (no == null)
				throw new ArgumentException("Campo " + secao + "/" + campo + " não encontrado");
			return no.InnerText;
		}

		/// <summary>
		/// Grava um campo no arquivo XML, criando a seção e o campo se preciso.
		/// </summary>
		internal void WriteXmlField(string secao, string campo, string valor)
		{
			XmlDocument documento = AbrirXml();
			XmlNode raiz = documento.DocumentElement;
			XmlNode noSecao = raiz.SelectSingleNode(secao);
			if (noSecao == null)
				noSecao = raiz.AppendChild(documento.CreateElement(secao));
			XmlNode noCampo = noSecao.SelectSingleNode(campo);
			if (noCampo == null)
				noCampo = noSecao.AppendChild(documento.CreateElement(campo));
			noCampo.InnerText = valor;
			documento.Save(XML_FILE);
		}

		private static XmlDocument AbrirXml()
		{
			XmlDocument documento = new XmlDocument();
			if (File.Exists(XML_FILE))
				documento.Load(XML_FILE);
			else
				documento.AppendChild(documento.CreateElement("ImpressoraFiscal"));
			return documento;
		}

		#endregion
	}
}
