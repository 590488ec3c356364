namespace Pririro.Fiscal.TEF
{
    /// <summary>
    /// Utilizado para determinar se uma transação NÃO foi concluída corretamente
    /// O mesmo parâmetros usados para confirmar, são usados para cancelar uma transação.
    /// Todos os comandos de sucesso de pagamento, recebimento, cancelamento e outros devem
    /// ser confirmados ou não confirmados. 
    /// Caso a transação não seja confirmada, a rede é responsável por efetuar a correção 
    /// junto à empresa credenciadora. 
    /// Quando uma não-confirmação é enviada, a rede beneficiadora pode disponibilizar mais 
    /// de um documento não-fiscal. Caso existam mais de dois, deve-se criar uma nova 
    /// transação (utilizando o comando CRT) para que todos os documentos não-fiscais 
    /// sejam obtidos. A resposta de uma NCN é exatamente igual à resposta de uma CRT, 
    /// consulte a CRT para maiores informações sobre a resposta
    /// </summary>
    public class SolicitacaoNaoConfirmacao : SolicitacaoConfirmacao
    {
        #region .: Construtores :.

        /// <summary>
        /// Passes only a different header; the fields and their checks are the same as in a
        /// confirmation.
        /// </summary>
        internal SolicitacaoNaoConfirmacao(Transacao transacao) : base(transacao, "NCN")
        {
        }

        #endregion
    }
}
