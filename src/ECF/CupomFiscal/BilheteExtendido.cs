using System.Text;

namespace Pririro.Fiscal.ECF.CupomFiscal {
    /// <summary>
    /// Classe responsável por representar um Bilhete Extendido
    /// </summary>
    [System.Serializable]
    public class BilheteExtendido : Bilhete {
        /// <summary>
        /// Tamanho máximo do campo ufDestino
        /// </summary>
        internal const short UF_MAX_SIZE = 2;
        /// <summary>
        /// Tamanho máximo do campo rgPassageiro
        /// </summary>
        internal const short RG_MAX_SIZE = 29;
        /// <summary>
        /// Tamanho máximo do campo nomePassageiro
        /// </summary>
        internal const short NOME_MAX_SIZE = 30;
        /// <summary>
        /// Tamanho máximo do campo enderecoPassageiro
        /// </summary>
        internal const short ENDERECO_MAX_SIZE = 80;

        /// <summary>
        /// Tipo de bilhete.
        /// </summary>
        private TipoBilhete tipoBihete = TipoBilhete.RodoviarioIntermunicipal;
        /// <summary>
        /// Unidade da federacao de destino do bilhete.
        /// </summary>
        private string ufDestino = null;
        /// <summary>
        /// RG do passageiro
        /// </summary>
        private string rgPassageiro = null;
        /// <summary>
        /// Nome do passageiro
        /// </summary>
        private string nomePassageiro = null;
        /// <summary>
        /// Endereco do passageiro.
        /// </summary>
        private string enderecoPassageiro = null;

        /// <summary>
        /// Construtor padrao.
        /// </summary>
        /// <param name="origem">Origem do percurso.</param>
        /// <param name="destino">Destino do percurso.</param>
        /// <param name="embarque">Data e hora de embarque.</param>
        /// <param name="poltrona">Poltrona que o passageiro viajara.</param>
        /// <param name="plataforma">Plataforma de embarque.</param>
        public BilheteExtendido(string origem, string destino, System.DateTime embarque, string poltrona, string plataforma) : 
            base(origem, destino, embarque, poltrona, plataforma) {
        }

        /// <summary>
        /// Propriedade que retorna ou configura o tipo de bilhete.
        /// </summary>
        public TipoBilhete Tipo {
            get {
                return tipoBihete;
            }
            // Any TipoBilhete value is accepted; until this is set, the ticket keeps
            // RodoviarioIntermunicipal.
            set {
                tipoBihete = value;
            }
        }

        /// <summary>
        /// Propriedade que retorna ou configura a unidade da federacao de destino.
        /// </summary>
        public string UFDestino {
            get {
                return ufDestino;
            }
            // The value is stored as given; its length is not compared with UF_MAX_SIZE (2) here.
            set {
                ufDestino = value;
            }
        }

        /// <summary>
        /// Propriedade que retorna ou configura o RG do passageiro.
        /// </summary>
        public string RGPassageiro {
            get {
                return rgPassageiro;
            }
            // The value is stored as given; its length is not compared with RG_MAX_SIZE (29) here.
            set {
                rgPassageiro = value;
            }
        }

        /// <summary>
        /// Propriedade que retorna ou configura o nome do passageiro.
        /// </summary>
        public string NomePassageiro {
            get {
                return nomePassageiro;
            }
            // The value is stored as given; its length is not compared with NOME_MAX_SIZE (30)
            // here.
            set {
                nomePassageiro = value;
            }
        }

        /// <summary>
        /// Propriedade que retorna ou configura o endereco do passageiro.
        /// </summary>
        public string EnderecoPassageiro {
            get {
                return enderecoPassageiro;
            }
            // The value is stored as given; its length is not compared with ENDERECO_MAX_SIZE (80)
            // here.
            set {
                enderecoPassageiro = value;
            }
        }

        /// <summary>
        /// Retorna os atributos de recibo formatados em String.
        /// </summary>
        /// <returns>Atributos de Recibo na forma de uma String.</returns>
        public override string ToString() {
            // StringBuilder com tamanho inicial 700 definido para serializar dos dados dos recibos
            StringBuilder result = new StringBuilder(700);

            // The base ticket fields come first, so the output lists origin, destination and
            // boarding data before the extended fields.
            result.Append(base.ToString());
            // The enum is written by its member name, so with the default type this prints
            // Tipo="RodoviarioIntermunicipal".
            result.AppendFormat(
                System.Globalization.CultureInfo.CurrentCulture,
                "Tipo=\"{0}\", ", new object[] { this.tipoBihete });
            // A null field is formatted as empty text, giving UFDestino="" rather than an
            // exception.
            result.AppendFormat(
                System.Globalization.CultureInfo.CurrentCulture,
                "UFDestino=\"{0}\", ", new object[] { this.ufDestino });
            // The string[] is passed directly as the object[] argument list through array
            // covariance, so {0} receives the RG string itself.
            result.AppendFormat(
                System.Globalization.CultureInfo.CurrentCulture,
                "RGPassageiro=\"{0}\", ", new string[] { this.rgPassageiro });
            result.AppendFormat(
                System.Globalization.CultureInfo.CurrentCulture,
                "NomePassageiro=\"{0}\", ", new string[] { this.nomePassageiro });
            // Every entry, this last one included, ends with ", ", so the result always carries a
            // trailing separator.
            result.AppendFormat(
                System.Globalization.CultureInfo.CurrentCulture,
                "EnderecoPassageiro=\"{0}\", ", new string[] { this.enderecoPassageiro });
            
            // The initial capacity of 700 only presizes the buffer; longer output still grows it.
            return result.ToString();
        }
    }
}
