using System;

namespace Pririro.Fiscal.ECF
{
	/// <summary>
	/// Evento Pouco Papel
	/// </summary>
	public delegate void PoucoPapelHandler ( object sender, EventArgs e ) ;
}
