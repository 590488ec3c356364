namespace Pririro.Fiscal.ECF.Inicializacao
{
	/// <summary>
	/// Códigos dos comandos de programação da impressora enviados por <see cref="Inicia"/>.
	/// </summary>
	internal enum Comandos : byte
	{
		SimboloMoeda					= 0x01,
		ProgramarAliquota				= 0x07,
		AjustarHorarioVerao				= 0x12,
		Arredondamento					= 0x27,
		ProgramarNomeTotalizador		= 0x28,
		ProgramarLinhasEntreCupons		= 0x3C,
		ProgramarEspacoEntreLinhas		= 0x3D,
		/// <summary>
		/// Primeiro byte dos comandos de verificação; o segundo escolhe a opção.
		/// </summary>
		Comandos_Verificacao			= 0x3E,
		ProgramarImpactoAgulhas			= 0x40,
		ProgramarNomeDepartamento		= 0x41,
		ProgramarNomeRelatorioGerencial	= 0x53
	}
}
