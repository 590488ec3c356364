using System;
using Pririro.Fiscal.ECF;
using System.Text;
using System.Globalization;

namespace Pririro.Fiscal.ECF.CupomFiscal
{
	/// <summary>
	/// Define um bilhete.
	/// </summary>
    [Serializable]
	public class Bilhete
	{
		/// <summary>
		/// These limits are declared for the ticket fields, but neither the constructor nor the
		/// setters apply them. Values are stored exactly as given.
		/// </summary>
		internal const short ORIGEM_MAX_SIZE = 40;
		internal const short DESTINO_MAX_SIZE = 40;
		internal const short LINHA_MAX_SIZE = 40;
		internal const short PREFIXO_MAX_SIZE = 40;
		internal const short AGENTE_MAX_SIZE = 40;
		internal const short AGENCIA_MAX_SIZE = 40;
		internal const short POLTRONA_MAX_SIZE = 2;
		internal const short PLATAFORMA_MAX_SIZE = 3;

		private DateTime embarque;
		private bool valorPagoFinalCupom = false;
		private bool enfatizado = false;
		private string origem = null;
		private string destino = null;
		private string linha = null;
		private string prefixo = null;
		private string agente = null;
		private string agencia = null;
		private string poltrona = null;
		private string plataforma = null;
		
		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="origem">Origem.</param>
		/// <param name="destino">Destino.</param>
		/// <param name="embarque">Embarque.</param>
		/// <param name="poltrona">Número da poltrona.</param>
		/// <param name="plataforma">Número da plataforma.</param>
		public Bilhete(string origem, string destino, DateTime embarque, string poltrona, string plataforma)
		{
			// No argument is checked here: null or over-length strings are kept as they are.
			this.embarque = embarque;
			this.destino = destino;
			this.origem = origem;
			this.plataforma = plataforma;
			this.poltrona = poltrona;
		}
		
		/// <summary>
		/// Indica a agência.
		/// </summary>
		public string Agencia
		{
			get {return this.agencia;}
			set { this.agencia = value; }
		}

		/// <summary>
		/// Indica o colaborador que efetou a venda e emissão do bilhete.
		/// </summary>
		public string Agente
		{
			get {return this.agente;}
			set { this.agente = value; }
		}

		/// <summary>
		/// Indica a data e hora de embarque.
		/// </summary>
		public DateTime Embarque
		{
			get {return this.embarque;}
			set { this.embarque = value; }
		}
		
		/// <summary>
		/// Indica o destino.
		/// </summary>
		public string Destino
		{
			get {return this.destino;}
			set { this.destino = value; }
		}

		/// <summary>
		/// Indica se os dados do bilhete são enfatizados.
		/// </summary>
		public bool Enfatizado
		{
			get {return this.enfatizado;}
			set { this.enfatizado = value; }
		}

		/// <summary>
		/// Indica se o valor pago é informado no final do cupom.
		/// </summary>
		public bool ValorPagoFinalCupom
		{
			get {return this.valorPagoFinalCupom;}
			set { this.valorPagoFinalCupom = value; }
		}
		
		/// <summary>
		/// Indica a linha.
		/// </summary>
		public string Linha
		{
			get {return this.linha;}
			set { this.linha = value; }
		}

		/// <summary>
		/// Indica a origem.
		/// </summary>
		public string Origem
		{
			get {return this.origem;}
			set { this.origem = value; }
		}
		
		/// <summary>
		/// Indica a plataforma.
		/// </summary>
		public string Plataforma
		{
			get {return this.plataforma;}
			set { this.plataforma = value; }
		}

		/// <summary>
		/// Indica a poltrona.
		/// </summary>
		public string Poltrona
		{
			get {return this.poltrona;}
			set { this.poltrona = value; }
		}

		/// <summary>
		/// Indica o prefixo.
		/// </summary>
		public string Prefixo
		{
			get {return this.prefixo;}
			set { this.prefixo = value; }
		}

		/// <summary>
		/// Retorna um string formatada que contém os dados da classe.
		/// </summary>
		/// <returns>A string formatada.</returns>
		public override string ToString()
		{
            // 500 is only an initial capacity; longer content still grows the builder.
            StringBuilder ret = new StringBuilder(500);
            // The booleans and the boarding date are written with the current culture. Null fields
            // appear as empty quotes. Every entry, including the last, ends with ", ".
            ret.AppendFormat(CultureInfo.CurrentCulture, "ValorPagoFinalCupom=\"{0}\", ", valorPagoFinalCupom);
            ret.AppendFormat(CultureInfo.CurrentCulture, "Enfatizado=\"{0}\", ", enfatizado);
            ret.AppendFormat(CultureInfo.CurrentCulture, "Origem=\"{0}\", ", origem);
            ret.AppendFormat(CultureInfo.CurrentCulture, "Destino=\"{0}\", ", destino);
            ret.AppendFormat(CultureInfo.CurrentCulture, "Linha=\"{0}\", ", linha);
            ret.AppendFormat(CultureInfo.CurrentCulture, "Prefixo=\"{0}\", ", prefixo);
            ret.AppendFormat(CultureInfo.CurrentCulture, "Agente=\"{0}\", ", agente);
            ret.AppendFormat(CultureInfo.CurrentCulture, "Agencia=\"{0}\", ", agencia);
            ret.AppendFormat(CultureInfo.CurrentCulture, "Embarque=\"{0}\", ", embarque);
            ret.AppendFormat(CultureInfo.CurrentCulture, "Poltrona=\"{0}\", ", poltrona);
            ret.AppendFormat(CultureInfo.CurrentCulture, "Plataforma=\"{0}\", ", plataforma);
            return ret.ToString();
		}
	}
}
