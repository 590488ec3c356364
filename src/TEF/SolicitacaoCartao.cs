using System;

namespace Pririro.Fiscal.TEF
{
    /// <summary>
    /// Classe que representa uma solicitação de Cartão.
    /// </summary>
    /// <example>
    /// Para exemplo ver a classe Transacao.
    /// </example>
    public class SolicitacaoCartao : Solicitacao
    {
        #region .: Campos :.
        /// <summary>
        /// Campo com o número do cupom vinculado da transação.
        /// </summary>
        private const string CODIGO_CAMPO_CUPOMVINCULADO = "002-000";

        /// <summary>
        /// Campo com o valor da transação.
        /// </summary>
        private const string CODIGO_CAMPO_VALOR = "003-000";

        /// <summary>
        /// Campo com o tipo da moeda da transação.
        /// </summary>
        private const string CODIGO_CAMPO_MOEDA = "004-000";

        /// <summary>
        /// Guarda a propriedade que indica o campo Moeda.
        /// </summary>
        private string moeda = "";

        /// <summary>
        /// Guarda a propriedade que indica o campo Valor.
        /// </summary>
        private decimal valor = 0;

        /// <summary>
        /// Guarda a propriedade que indica o campo CupomVinculado.
        /// </summary>
        private int cupomVinculado = 0;
        #endregion

        #region .: Construtores :.

        /// <summary>
        /// The receipt number and amount are required when the object is built, so a card request
        /// never exists without them; the setters throw if either is zero or less.
        /// </summary>
        internal SolicitacaoCartao(int cupomVinculado, decimal valor)
            : base("CRT")
        {
            MontarBuffer(cupomVinculado, valor);
        }

        #endregion

        #region .: Propriedades :.

        /// <summary>
        /// Propriedade que indica o campo Moeda.
        /// </summary>
        public string Moeda
        {
            get { return moeda; }
            set
            {
                // No check on the currency value; whatever is given, empty included, is passed to
                // the buffer.
                AtualizarBuffer(CODIGO_CAMPO_MOEDA, moeda, value);
                moeda = value;
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Valor.
        /// </summary>
        /// <exception cref="ArgumentException">Valor menor ou igual a zero.</exception>
        public decimal Valor
        {
            get { return valor; }
            set
            {
                if (value <= 0)
                {
                    throw new ArgumentException("Valor inválido para a propriedade", "Valor");
                }
                else
                {
                    AtualizarBuffer(CODIGO_CAMPO_VALOR, valor, value);
                    valor = value;
                }
            }
        }

        /// <summary>
        /// Propriedade que indica o campo CupomVinculado.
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

        /// <summary>
        /// Goes through the setters rather than the fields so the checks apply and both fields
        /// reach the buffer.
        /// </summary>
        private void MontarBuffer(int cupomVinculado, decimal valor)
        {
            CupomVinculado = cupomVinculado;
            Valor = valor;
        }

        #endregion
    }
}
