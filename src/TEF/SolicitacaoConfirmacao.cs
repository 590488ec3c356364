using System;

namespace Pririro.Fiscal.TEF
{
    /// <summary>
    /// Classe que representa uma solicitação de confirmação de uma transação.
    /// 
    /// Utilizado para determinar se uma transação foi concluída com sucesso ou não.
    /// Este comando deve ser utilizado apenas quando a transação foi criada
    /// com o parâmetro 900-131 = 1 (NecessitaConfirmacao=True).
    /// Quando uma transação necessita confirmação, a mesma só estará devidamente
    /// concluida após o recebimento deste comando.
    /// A rede beneficiadora pode disponibilizar mais de um documento não-fiscal.
    /// Caso existam mais de dois, deve-se criar uma nova transação (utilizando o comando CRT)
    /// para que todos os documentos não-fiscais sejam obtidos.
    /// 
    /// A resposta ao comando CNF é exatamente igual à resposta do comando CRT,
    /// portanto, consulte o comando CRT para maiores informações sobre a resposta.
    /// </summary>
    public class SolicitacaoConfirmacao : Solicitacao
    {
        #region .: Campos :.

        /// <summary>
        /// These are the protocol field codes for the receipt number, network, NSU and
        /// finalization, the only fields a confirmation carries.
        /// </summary>
        private const string CODIGO_CAMPO_CUPOMVINCULADO = "002-000";
        private const string CODIGO_CAMPO_REDE = "010-000";
        private const string CODIGO_CAMPO_NSU = "012-000";
        private const string CODIGO_CAMPO_FINALIZACAO = "027-000";

        private string arquivoSolicitacao = "";
       /// <summary>
        /// Guarda o nome do arquivo de retorno para transações TEF
        /// </summary>
        private string arquivoResposta = "";  
      /// <summary>
        /// Guarda o nome do arquivo de status para transações TEF
        /// </summary>
        private string arquivoStatus = "";

        private string rede = "";
        private string nsu = "";
        private string finalizacao = "";
        private int cupomVinculado = 0;
        /// <summary>
        /// Instância de Transacao.
        /// </summary>
        Transacao transacao = null;

        #endregion
        #region .: Construtores :.

        /// <summary>
        /// The transaction must not be null. The exchange file names are copied from it so the
        /// confirmation uses the same files.
        /// </summary>
        internal SolicitacaoConfirmacao(Transacao transacao)
            : base("CNF")
        {
            this.transacao = transacao;

            this.arquivoResposta = transacao.ArquivoResposta;
            this.arquivoSolicitacao = transacao.ArquivoSolicitacao;
            this.arquivoStatus = transacao.ArquivoStatus;
            MontarBuffer();
        }

        /// <summary>
        /// Usado na classe SolicitacaoNaoConfirmacao, que herda esta classe mas passa o próprio
        /// Header.
        /// </summary>
        internal SolicitacaoConfirmacao(Transacao transacao, string header)
            : base(header)
        {
            this.transacao = transacao;

            this.arquivoResposta = transacao.ArquivoResposta;
            this.arquivoSolicitacao = transacao.ArquivoSolicitacao;
            this.arquivoStatus = transacao.ArquivoStatus;
            MontarBuffer();
        }
        #endregion

        #region .: Propriedades :.

        /// <summary>
        /// Propriedade que indica o arquivo de retorno para troca de dados TEF
        /// </summary>
        internal string ArquivoResposta
        {
            get { return arquivoResposta; }
        }

        /// <summary>
        /// Propriedade que indica o arquivo principal para troca de dados TEF
        /// </summary>
        internal string ArquivoSolicitacao
        {
            get { return arquivoSolicitacao; }
        }

        /// <summary>
        /// Propriedade que indica o arquivo de status para troca de dados TEF
        /// </summary>
        internal string ArquivoStatus
        {
            get { return arquivoStatus; }
        }
        /// <summary>
        /// Propriedade que indica o campo Rede da transação.
        /// </summary>
        /// <exception cref="ArgumentException">Valor nulo ou vazio.</exception>
        public string Rede
        {
            get { return rede; }
            set
            {
                if (value == null || value.Length == 0)
                {
                    throw new ArgumentException("Valor inválido para a propriedade", "Rede");
                }
                else
                {
                    AtualizarBuffer(CODIGO_CAMPO_REDE, rede, value);
                    rede = value;
                }
            }

        }

        /// <summary>
        /// Propriedade que indica o campo Finalização da transação.
        /// </summary>
        /// <exception cref="ArgumentException">Valor nulo ou vazio.</exception>
        public string Finalizacao
        {
            get { return finalizacao; }
            set
            {
                if (value == null || value.Length == 0)
                {
                    throw new ArgumentException("Valor inválido para a propriedade", "Finalizacao");
                }
                else
                {
                    AtualizarBuffer(CODIGO_CAMPO_FINALIZACAO, finalizacao, value);
                    finalizacao = value;
                }
            }

        }

        /// <summary>
        /// Propriedade que indica o campo NSU da transação.
        /// </summary>
        /// <exception cref="ArgumentException">Valor nulo ou vazio.</exception>
        public string NSU
        {
            get { return nsu; }
            set
            {
                if (value == null || value.Length == 0)
                {
                    throw new ArgumentException("Valor inválido para a propriedade", "NSU");
                }
                else
                {
                    AtualizarBuffer(CODIGO_CAMPO_NSU, nsu, value);
                    nsu = value;
                }
            }

        }

        /// <summary>
        /// Propriedade que indica o campo número do cupom vinculado.
        /// </summary>
        /// <exception cref="ArgumentException">Valor menor ou igual a zero.</exception>
        public int CupomVinculado
        {
            get { return cupomVinculado; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("Valor inválido para a propriedade", "CupomVinculado");
                }
                else
                {
                    AtualizarBuffer(CODIGO_CAMPO_CUPOMVINCULADO, cupomVinculado, value);
                    cupomVinculado = value;
                }
            }
        }
        #endregion
        #region .: Métodos :.

        private void MontarBuffer()
        {
            // Network is always required: an empty value on the transaction throws. The other
            // fields are optional and skipped when empty.
            Rede = transacao.Rede;
            // Comparing with "" lets null through to the setter, which then throws
            // ArgumentException.
            if (transacao.Finalizacao != "")
            {
                Finalizacao = transacao.Finalizacao;
            }
            if (transacao.NSU != "")
            {
                NSU = transacao.NSU;
            }
            if (transacao.CupomVinculado != "")
            {
                // A non-empty but non-numeric receipt number throws from Int32.Parse.
                CupomVinculado = Int32.Parse(transacao.CupomVinculado);
            }
        }
        #endregion
    }
}
