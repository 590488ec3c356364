namespace Pririro.Fiscal.ECF
{
	/// <summary>
	/// Modelos de impressora fiscal suportados. Os nomes valem também no arquivo de
	/// configuração dos bancos (bancos.xml), onde o modelo é procurado pelo nome.
	/// <para>
	/// Os modelos Pririro_* e Sweda_* usam o convênio novo (comando com FS e status de quatro
	/// bytes); os demais usam ESC e status de dois bytes.
	/// </para>
	/// </summary>
	public enum ModeloImpressora
	{
		MP20,
		MP20FI,
		MP20MI,
		MP25,
		MP25FI,
		MP2000THFI,
		MP2100,
		MP2100THFI,
		MP3000THFI,
		MP4200TH,
		MP40Th,
		MP6000,
		MP80,
		Ecf5200,
		Ecf5200mfd,
		Emulador,
		FS600,
		MADEIRA,
		YANCO_IFS7000,
		YANCO_IFS7000KL,
		Pririro_MP20_FI,
		Pririro_MP25_FI,
		Pririro_MP2000_FI,
		Pririro_MP2100TH_ES,
		Pririro_MP2100TH_FI,
		Pririro_MP3000TH_FI,
		Pririro_MP6000_Plus_FI,
		Pririro_MP6000_Performance_FI,
		Sweda_SI_100_FI,
		Sweda_SI_150_FI
	}
}
