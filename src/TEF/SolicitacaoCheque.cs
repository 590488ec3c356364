using System;

namespace Pririro.Fiscal.TEF
{
    /// <summary>
    /// Classe que representa uma solicitação de Cheque.
    /// </summary>
    /// <example>
    /// Para exemplo ver a classe Transacao.
    /// </example>
    public class SolicitacaoCheque : Solicitacao
    {
        #region .: Campos :.

        /// <summary>
        /// Campo com o número do cupom vinculado da transação.
        /// </summary>
        private const string CODIGO_CAMPO_CUPOM_VINCULADO = "002-000";

        /// <summary>
        /// Campo com o valor da transação.
        /// </summary>
        private const string CODIGO_CAMPO_VALOR = "003-000";

        /// <summary>
        /// Campo com o CMC7 do cheque
        /// </summary>
        private const string CODIGO_CAMPO_CMC7 = "005-000";

        /// <summary>
        /// Campo com o Tipo da Pessoa
        /// </summary>
        private const string CODIGO_CAMPO_TIPO_PESSOA = "006-000";

        /// <summary>
        /// Campo com o CPF/CNPJ
        /// </summary>
        private const string CODIGO_CAMPO_CPF_CNPJ = "007-000";
        #region .: Dados do cheque :.

        /// <summary>
        /// Campo com a data do cheque
        /// </summary>
        private const string CODIGO_CAMPO_DATA = "008-000";


        /// <summary>
        /// Campo com o banco
        /// </summary>
        private const string CODIGO_CAMPO_BANCO = "033-000";

        /// <summary>
        /// Campo com a agência
        /// </summary>
        private const string CODIGO_CAMPO_AGENCIA = "034-000";

        /// <summary>
        /// Campo com o dígito da agência
        /// </summary>
        private const string CODIGO_CAMPO_DIGITO_AGENCIA = "035-000";

        /// <summary>
        /// Campo com a conta-corrente
        /// </summary>
        private const string CODIGO_CAMPO_CONTA_CORRENTE = "036-000";

        /// <summary>
        /// Campo com o digito da conta-corrente
        /// </summary>
        private const string CODIGO_CAMPO_DIGITO_CONTA = "037-000";

        /// <summary>
        /// Campo com o número do cheque
        /// </summary>
        private const string CODIGO_CAMPO_NUMERO_CHEQUE = "038-000";

        /// <summary>
        /// Campo com o dígito do cheque
        /// </summary>
        private const string CODIGO_CAMPO_DIGITO_CHEQUE = "039-000";

        #endregion

        /// <summary>
        /// Guarda a data do cheque.
        /// </summary>
        private DateTime data;

        /// <summary>
        /// Guarda a propriedade que armazena o CMC7 do cheque.
        /// </summary>
        private string cmc7 = "";

        /// <summary>
        /// Guarda a propriedade que armazena o Tipo da pessoa.
        /// </summary>
        private string tipoPessoa = "";

        /// <summary>
        /// Guarda a propriedade que armazena o CPF/CNPJ da pessoa.
        /// </summary>
        private string cpf_cnpj = "";

        /// <summary>
        /// Guarda a propriedade que indica o campo Banco.
        /// </summary>
        private string banco = "";

        /// <summary>
        /// Guarda a propriedade que indica o campo Agência.
        /// </summary> 
        private string agencia = "";

        /// <summary>
        /// Guarda a propriedade que indica o campo ContaCorrente.
        /// </summary>
        private string contaCorrente = "";

        /// <summary>
        /// Guarda a propriedade que indica o campo Dígito da Agência.
        /// </summary>
        private string digitoAgencia = "";

        /// <summary>
        /// Guarda a propriedade que indica o campo Dígito da ContaCorrente.
        /// </summary>
        private string digitoContaCorrente = "";

        /// <summary>
        /// Guarda a propriedade que indica o campo Número do Cheque.
        /// </summary>
        private string numeroCheque = "";

        /// <summary>
        /// Guarda a propriedade que indica o campo Dígito do Cheque.
        /// </summary>
        private string digitoCheque = "";

        /// <summary>
        /// Guarda a propriedade que indica o campo CupomVinculado.
        /// </summary>
        private int cupomVinculado = 0;

        /// <summary>
        /// Guarda a propriedade que indica o campo Valor.
        /// </summary>
        private decimal valor = 0;
        #endregion

        #region .: Construtores :.

        /// <summary>
        /// Only the receipt number and amount are set here; the cheque data fields are filled later
        /// through their properties and are left out of the buffer until set.
        /// </summary>
        internal SolicitacaoCheque(int cupomVinculado, decimal valor)
            : base("CHQ")
        {
            MontarBuffer(cupomVinculado, valor);
        }

        #endregion

        #region .: Propriedades :.

        #region .: Comuns :.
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
                    AtualizarBuffer(CODIGO_CAMPO_CUPOM_VINCULADO, cupomVinculado, value);
                    cupomVinculado = value;
                }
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
        /// Propriedade que indica o campo CMC7 do cheque.
        /// </summary>
        public string CMC7
        {
            get { return cmc7; }
            set
            {
                // No check on the cheque fields: values are written as given, and the old value is
                // passed first so the buffer entry can be replaced.
                AtualizarBuffer(CODIGO_CAMPO_CMC7, cmc7, value);
                cmc7 = value;
            }
        }

        /// <summary>
        /// Tipo de pessoa do emitente do cheque; gravado sem validação no campo 006-000.
        /// </summary>
        public string TipoPessoa
        {
            get { return tipoPessoa; }
            set
            {
                AtualizarBuffer(CODIGO_CAMPO_TIPO_PESSOA, tipoPessoa, value);
                tipoPessoa = value;
            }
        }

        /// <summary>
        /// CPF/CNPJ do emitente; gravado sem validação no campo 007-000.
        /// </summary>
        public string CPF_CNPJ
        {
            get { return cpf_cnpj; }
            set
            {
                AtualizarBuffer(CODIGO_CAMPO_CPF_CNPJ, cpf_cnpj, value);
                cpf_cnpj = value;
            }
        }


        /// <summary>
        /// Propriedade que indica o campo Data do Cheque.
        /// </summary>
        public DateTime Data
        {
            get { return data; }
            set
            {
                // Unlike the cancellation date, this date is not checked, so the default DateTime
                // is accepted.
                AtualizarBuffer(CODIGO_CAMPO_DATA, data, value);
                data = value;
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Banco do cheque.
        /// </summary>
        public string Banco
        {
            get { return banco; }
            set
            {
                AtualizarBuffer(CODIGO_CAMPO_BANCO, banco, value);
                banco = value;
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Agência do cheque.
        /// </summary>
        public string Agencia
        {
            get { return agencia; }
            set
            {
                AtualizarBuffer(CODIGO_CAMPO_AGENCIA, agencia, value);
                agencia = value;
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Dígito da Agência do cheque.
        /// </summary>
        public string DigitoAgencia
        {
            get { return digitoAgencia; }
            set
            {
                AtualizarBuffer(CODIGO_CAMPO_DIGITO_AGENCIA, digitoAgencia, value);
                digitoAgencia = value;
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Conta-Corrente do cheque.
        /// </summary>
        public string ContaCorrente
        {
            get { return contaCorrente; }
            set
            {
                AtualizarBuffer(CODIGO_CAMPO_CONTA_CORRENTE, contaCorrente, value);
                contaCorrente = value;
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Dígito da Conta-Corrente do cheque.
        /// </summary>
        public string DigitoContaCorrente
        {
            get { return digitoContaCorrente; }
            set
            {
                AtualizarBuffer(CODIGO_CAMPO_DIGITO_CONTA, digitoContaCorrente, value);
                digitoContaCorrente = value;
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Número do Cheque.
        /// </summary>
        public string NumeroCheque
        {
            get { return numeroCheque; }
            set
            {
                AtualizarBuffer(CODIGO_CAMPO_NUMERO_CHEQUE, numeroCheque, value);
                numeroCheque = value;
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Dígito do Cheque.
        /// </summary>
        public string DigitoCheque
        {
            get { return digitoCheque; }
            set
            {
                AtualizarBuffer(CODIGO_CAMPO_DIGITO_CHEQUE, digitoCheque, value);
                digitoCheque = value;
            }
        }
        #endregion
        #endregion

        #region .: Métodos :.

        /// <summary>
        /// Sets the receipt number and amount through the setters so a zero or negative value
        /// throws while the object is being built.
        /// </summary>
        private void MontarBuffer(int cupomVinculado, decimal valor)
        {
            CupomVinculado = cupomVinculado;
            Valor = valor;
        }

        #endregion
    }
}
