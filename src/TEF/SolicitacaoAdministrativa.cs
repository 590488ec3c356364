namespace Pririro.Fiscal.TEF
{
  /// <summary>
  /// Define a estrutura da requisição administrativa a ser
  /// enviada ao gerenciador.
  /// </summary>
  public class SolicitacaoAdministrativa : Solicitacao
  {
    /// <summary>
    /// The "ADM" header marks an administrative request.
    /// </summary>
    internal SolicitacaoAdministrativa() : base("ADM")
    {
    }
  }
}
