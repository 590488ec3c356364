namespace Pririro.Fiscal.ECF
{
	#region Enums
	/// <summary>
	/// Tipo de operação
	/// </summary>
	public enum TipoOperacao : byte
	{
		Acrescimo = 0,
		Desconto = 1
	}

	/// <summary>
	/// Tipo de acréscimo/desconto
	/// </summary>
	public enum TipoAcrescimoDesconto : byte
	{
		Percentual = 0,
		Valor = 1
	}


	/// <summary>
	/// Tipo de quantidade
	/// </summary>
	public enum TipoQuantidade : int
	{
		Inteira = 0,
		Fracionaria = 1
	}

	/// <summary>
	/// Tipo de Bilhete de Passagem.
	/// </summary>
	public enum TipoBilhete : byte
	{
		RodoviarioIntermunicipal	= 0,
		FerroviarioIntermunicipal	= 1,
		AquaviarioIntermunicipal	= 2,

		RodoviarioInterestadual	= 3,
		FerroviarioInterestadual	= 4,
		AquaviarioInterestadual	= 5,

		RodoviarioInternacional	= 6,
		FerroviarioInternacional	= 7,
		AquaviarioInternacional	= 8
	}
	#endregion
}
