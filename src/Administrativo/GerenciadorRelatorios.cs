/*
 * Declares an internal class that has nothing in it but an empty parameterless constructor.
 */
namespace Pririro.Fiscal.Administrativo
{
	internal class GerenciadorRelatorios 
	{
		public GerenciadorRelatorios()
		{
		}	
	}
}
