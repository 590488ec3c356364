/*
 * Holds no state; Save writes nothing to the given stream, and ToString returns the default object
 * text.
 */
namespace Pririro.Fiscal.ECF.RelatoriosFiscais
{
	internal class RegistrosTipo60
	{
		
		internal RegistrosTipo60()
		{
		}

		public void Save(System.IO.FileStream stream)
		{
		}

		public override string ToString()
		{
			return base.ToString();
		}
	}
}
