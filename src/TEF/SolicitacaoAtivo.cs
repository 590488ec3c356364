namespace Pririro.Fiscal.TEF
{
  /// <summary>
  /// Solicitação pra verificar se o gerenciador está inicializado.
  /// </summary>
  public class SolicitacaoAtivo : Solicitacao
  {
    /// <summary>
    /// The "ATV" header asks whether the manager is active.
    /// </summary>
    internal SolicitacaoAtivo() : base("ATV")
    {
    }
  }
}
