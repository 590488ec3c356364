using System;

namespace Pririro.Fiscal.TEF
{
    /// <summary>
    /// Representa uma solicitação de cancelamento de uma transação realizada (débito, crédito, cheque ou consulta de cheque).
    /// </summary>
    public class SolicitacaoCancelamento : Solicitacao
    {
        #region .: Campos :.

        /// <summary>
        /// Campo com a data de cancelamento
        /// </summary>
        private const string CODIGO_CAMPO_DATA = "022-000";

        /// <summary>
        /// Campo com a hora de cancelamento
        /// </summary>
        private const string CODIGO_CAMPO_HORA = "023-000";

        /// <summary>
        /// Campo com o número do cupom vinculado ao cancelamento
        /// </summary>
        private const string CODIGO_CAMPO_CUPOM_VINCULADO = "002-000";

        /// <summary>
        /// Campo com o valor do cancelamento
        /// </summary>
        private const string CODIGO_CAMPO_VALOR = "003-000";

        /// <summary>
        /// Campo com o código da rede
        /// </summary>
        private const string CODIGO_CAMPO_REDE = "010-000";

        /// <summary>
        /// Campo com o NSU do cancelamento
        /// </summary>
        private const string CODIGO_CAMPO_NSU = "012-000";

        /// <summary>
        /// Campo do CMC-7 do cheque que esta sendo cancelado
        /// </summary>
        private const string CODIGO_CAMPO_CMC7 = "005-000";

        /// <summary>
        /// Campo com o tipo da pessoa (física ou jurídica)
        /// </summary>
        private const string CODIGO_CAMPO_TIPO_PESSOA = "006-000";

        /// <summary>
        /// Campo com o CPF/CNPJ do titular que solicitou o cancelamento
        /// </summary>
        private const string CODIGO_CAMPO_CPF_CNPJ = "007-000";

        /// <summary>
        /// Campo com a data de vencimento/apresentação do cheque
        /// </summary>
        private const string CODIGO_CAMPO_DATA_CHEQUE = "008-000";

        /// <summary>
        /// Campo com o código do banco de onde o cheque foi emitido
        /// </summary>
        private const string CODIGO_CAMPO_BANCO = "033-000";

        /// <summary>
        /// Campo com o número da agência na qual a conta foi aberta
        /// </summary>
        private const string CODIGO_CAMPO_AGENCIA = "034-000";

        /// <summary>
        /// Campo com o dígito verificador da agência na qual a conta foi aberta
        /// </summary>
        private const string CODIGO_CAMPO_DIGITO_AGENCIA = "035-000";

        /// <summary>
        /// Campo com o número da conta corrente de onde o cheque foi emitido
        /// </summary>
        private const string CODIGO_CAMPO_CONTA_CORRENTE = "036-000";

        /// <summary>
        /// Campo com o dígito verificador da conta na qual foi feito o pagamento
        /// </summary>
        private const string CODIGO_CAMPO_DIGITO_CONTA = "037-000";

        /// <summary>
        /// Campo com o número do cheque
        /// </summary>
        private const string CODIGO_CAMPO_NUMERO_CHEQUE = "038-000";

        /// <summary>
        /// Campo com o dígito verificador do cheque
        /// </summary>
        private const string CODIGO_CAMPO_DIGITO_CHEQUE = "039-000";

        /// <summary>
        /// Propriedade que indica o campo Data do pedido de cancelamento.
        /// </summary>
        private DateTime data;
        private TimeSpan hora;
        private DateTime dataCheque;

        /// <summary>
        /// Guarda o nome do arquivo principal para transações TEF
        /// </summary>
        private string arquivoSolicitacao = "";

        /// <summary>
        /// Guarda o nome do arquivo de retorno para transações TEF
        /// </summary>
        private string arquivoResposta = "";

        /// <summary>
        /// Guarda o nome do arquivo de status para transações TEF
        /// </summary>
        private string arquivoStatus = "";

        /// <summary>
        /// Propriedade que indica o campo Rede da transação.
        /// </summary>
        private string rede = "";

        /// <summary>
        /// Propriedade que indica o campo NSU da transação.
        /// </summary>
        private string nsu = "";

        /// <summary>
        /// Valor da transação. Deve ser maior que zero.
        /// </summary>
        private decimal valor = 0;

        /// <summary>
        /// Número do cupom vinculado da transação.
        /// Maior que zero.
        /// </summary>
        private int cupomVinculado = 0;

        /// <summary>
        /// Instância de Transacao.
        /// </summary>
        Transacao transacao = null;

        /// <summary>
        /// Guarda o CMC7 do cheque que esta sendo cancelado
        /// </summary>
        private string cmc7 = "";

        /// <summary>
        /// Tipo da pessoa (física ou jurídica) que está cancelando o cheque.
        /// </summary>
        private string tipoPessoa = "";

        /// <summary>Variavel que armazena o CPF/CNPJ de quem esta cancelando o cheque</summary>
        private string cpf_cnpj = "";

        /// <summary>Variavel que armazena o código do banco de onde o cheque foi emitido</summary>
        private string banco = "";

        /// <summary>Variavel que armazena o número da agência na qual a conta foi aberta</summary>
        private string agencia = "";

        /// <summary>Variavel que armazena o dígito verificador da agência na qual a conta foi aberta</summary>
        private string digitoAgencia = "";

        /// <summary>Variavel que armazena o número da conta corrente de onde o cheque foi emitido</summary>
        private string contaCorrente = "";

        /// <summary>Variavel que armazena o dígito verificador da conta na qual foi feito o pagamento</summary>
        private string digitoContaCorrente = "";

        /// <summary>Variavel que armazena o número do cheque</summary>
        /// <remarks>Caso o CMC-7 tenha sido informado nao devem ser informados os parâmetros banco, agência, conta e número.</remarks>
        private string numeroCheque = "";

        /// <summary>Variavel que armazena o dígito verificador do cheque</summary>
        private string digitoCheque = "";
        #endregion

        #region .: Construtores :.

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="transacao">
        /// Instância de Transacao que identifica a transacao que será cancelada.
        /// </param>
        public SolicitacaoCancelamento(Transacao transacao)
            : base("CNC")
        {
            // The transaction must not be null; its file names and fields are read right away and
            // a null here throws before any field is set.
            this.transacao = transacao;

            // The three exchange file names are copied from the transaction being cancelled, so
            // this request is written to the same files as the original.
            arquivoResposta = transacao.ArquivoResposta;
            arquivoSolicitacao = transacao.ArquivoSolicitacao;
            arquivoStatus = transacao.ArquivoStatus;

            // Runs last, after the file names are stored, and fills every field through the
            // property setters so each value passes the same checks and reaches the buffer.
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
                    // The old value goes to AtualizarBuffer together with the new one, so it must
                    // be called before the field is overwritten.
                    AtualizarBuffer(CODIGO_CAMPO_REDE, rede, value);
                    rede = value;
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
        /// Valor da transação.
        /// </summary>
        /// <exception cref="ArgumentException">Valor menor ou igual a zero.</exception>
        public decimal Valor
        {
            get { return valor; }
            set
            {
                // Zero and negative amounts are rejected; a cancellation with no value is never
                // written to the buffer.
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
        /// Número do cupom vinculado da transação.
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
        /// Propriedade que indica o campo Data do pedido de cancelamento.
        /// </summary>
        /// <exception cref="ArgumentException">Data mínima.</exception>
        public DateTime Data
        {
            get { return data; }
            set
            {
                // Only DateTime.MinValue can fail this test, so this rejects just the default,
                // never-set date.
                if (value <= DateTime.MinValue)
                {
                    throw new ArgumentException("Valor inválido para a propriedade", "Data");
                }
                else
                {
                    AtualizarBuffer(CODIGO_CAMPO_DATA, data, value);
                    data = value;
                }
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Hora do pedido de cancelamento.
        /// </summary>
        /// <exception cref="ArgumentException">Hora mínima.</exception>
        public TimeSpan Hora
        {
            get { return hora; }
            set
            {
                // Only TimeSpan.MinValue fails here; zero and negative spans pass the check.
                if (value <= TimeSpan.MinValue)
                {
                    throw new ArgumentException("Valor inválido para a propriedade", "Hora");
                }
                else
                {
                    AtualizarBuffer(CODIGO_CAMPO_HORA, hora, value);
                    hora = value;
                }
            }
        }

        /// <summary>
        /// Propriedade que indica o campo CMC7 do cheque que está sendo cancelado.
        /// </summary>
        public string CMC7
        {
            get { return cmc7; }
            set
            {
                // No check on this value: null or empty is passed straight to the buffer.
                AtualizarBuffer(CODIGO_CAMPO_CMC7, cmc7, value);
                cmc7 = value;
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Tipo de Pessoa que está cancelando o cheque.
        /// </summary>
        /// <remarks>
		/// Quando o campo 005-000 (CMC7) do cheque que esta sendo cancelado nao está presente ou está com todos os caracteres zerados esse campo torna-se OBRIGATÓRIO
        /// PF - pessoa física e PJ - pessoa jurídica
		/// </remarks>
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
        /// Propriedade que indica o campo CPF/CNPJ de quem está cancelando o cheque.
        /// </summary>
        /// <remarks>
        /// Caso o tipo de transação na qual venha ser cancelado o "cupom vinculado", o cpf/cnpj poderá ser informado nulo, pois a transação não foi realizada no ecf e, mesmo assim será cancelada no PDV
        /// Caso a transação sendo cancelada tenha sido realizada no ECF o preanchimento correto será obrigatório.
        /// Caso não se tenha esta informação, utilizar os parâmetros CMC7 ou banco, agência, conta e número do cheque
        /// </remarks>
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
        /// Propriedade que indica o campo Data do Cheque do cheque que esta sendo cancelado.
        /// </summary>
        /// <remarks>
        /// Quando o campo 005-000 (CMC7) do cheque que esta sendo cancelado nao está presente ou está com todos os caracteres zerados esse campo torna-se OBRIGATÓRIO
		/// Este campo importante caso tenha se utilizado um cheque pré (cheque com data futura) para pagamento.
        /// </remarks>
        public DateTime DataCheque
        {
            get { return dataCheque; }
            set
            {
                AtualizarBuffer(CODIGO_CAMPO_DATA_CHEQUE, dataCheque, value);
                dataCheque = value;
            }
        }

        /// <summary>
        /// Propriedade que indica o campo Banco do cheque que está sendo cancelado.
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
        /// Propriedade que indica o campo Agência do cheque que está sendo cancelado.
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
        /// Propriedade que indica o campo Dígito da Agência do cheque que está sendo cancelado.
        /// </summary>
        /// <remarks>Opcional para TEF</remarks>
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
        /// Propriedade que indica o campo Conta-Corrente do cheque que está sendo cancelado.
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
        /// Propriedade que indica o campo Dígito da Conta-Corrente do cheque que está sendo cancelado.
        /// </summary>
        /// <remarks>Opcional para TEF</remarks>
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
        /// Propriedade que indica o campo Número do Cheque do cheque que está sendo cancelado.
        /// </summary>
        /// <remarks>Quando o campo 005-000 (CMC7) nao está presente ou está com todos os caracteres zerados, esse campo torna-se OBRIGATÓRIO</remarks>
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
        /// Propriedade que indica o campo Dígito do Cheque do cheque que está sendo cancelado.
        /// </summary>
        /// <remarks>Opcional para TEF</remarks>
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

        #region .: Métodos :.

        /// <summary>
        /// Order matters: Rede, NSU, Data, Hora, Valor and CupomVinculado always run and throw on
        /// bad input, while cheque fields are copied only when the transaction has them.
        /// </summary>
        private void MontarBuffer()
        {
            // An empty network or NSU on the transaction throws ArgumentException, so a
            // transaction without them cannot be cancelled.
            Rede = transacao.Rede;
            NSU = transacao.NSU;
            // The date string is read as DDMMYYYY: day at 0-1, month at 2-3, year at 4-7. For
            // example "25122023" becomes 25 Dec 2023. A shorter string or non-digits throw.
            Data = new DateTime(Int32.Parse(transacao.Data.Substring(4, 4)),
                                    Int32.Parse(transacao.Data.Substring(2, 2)),
                                    Int32.Parse((transacao.Data.Substring(0, 2)))
                                    );
            // The time string is read as HHMMSS, so "143005" becomes 14:30:05. A string shorter
            // than six characters throws.
            Hora = new TimeSpan(Int32.Parse((transacao.Hora.Substring(0, 2))),
                                    Int32.Parse((transacao.Hora.Substring(2, 2))),
                                    Int32.Parse((transacao.Hora.Substring(4, 2))));
            // The text amount is turned into a decimal; a result of zero or less is rejected by
            // the Valor setter.
            Valor = Pririro.Util.Conversoes.StringNumericToDecimal(transacao.Valor);
            // Int32.Parse throws on empty or non-numeric text, and a value of zero or less is
            // rejected by the setter.
            CupomVinculado = Int32.Parse(transacao.CupomVinculado);
            // Each cheque field is copied only when non-empty, so a card transaction leaves these
            // fields out of the buffer. Each check reads Length, so these transaction values are
            // expected to be non-null.
            if (transacao.CMC7.Length > 0)
            {
                CMC7 = transacao.CMC7;
            }
            if (transacao.TipoPessoa.Length > 0)
            {
                TipoPessoa = transacao.TipoPessoa;
            }
            if (transacao.CPF_CNPJ.Length > 0)
            {
                CPF_CNPJ = transacao.CPF_CNPJ;
            }
            if (transacao.DataCheque.Length > 0)
            {
                // Uses the same DDMMYYYY layout as the transaction date above.
                DataCheque = new DateTime(Int32.Parse(transacao.DataCheque.Substring(4, 4)),
                                        Int32.Parse(transacao.DataCheque.Substring(2, 2)),
                                        Int32.Parse((transacao.DataCheque.Substring(0, 2)))
                                        );
            }
            if (transacao.Banco.Length > 0)
            {
                Banco = transacao.Banco;
            }
            if (transacao.Agencia.Length > 0)
            {
                Agencia = transacao.Agencia;
            }
            if (transacao.DigitoAgencia.Length > 0)
            {
                DigitoAgencia = transacao.DigitoAgencia;
            }
            if (transacao.ContaCarrente.Length > 0)
            {
                ContaCorrente = transacao.ContaCarrente;
            }
            if (transacao.DigitoContaCorrente.Length > 0)
            {
                DigitoContaCorrente = transacao.DigitoContaCorrente;
            }
            if (transacao.NumeroCheque.Length > 0)
            {
                NumeroCheque = transacao.NumeroCheque;
            }
            if (transacao.DigitoCheque.Length > 0)
            {
                DigitoCheque = transacao.DigitoCheque;
            }
        }

        #endregion

    }
}
