/*
 * Exposes read-only counters and decimal totals for one reading. Every getter returns a constant
 * zero, and the class holds no fields, so all instances report identical values no matter when
 * they are read.
 */
namespace Pririro.Fiscal.ECF.RelatoriosFiscais
{
	/// <summary>
	/// Esta classe tem todos os campos de uma coluna da Leitura Completa.
	/// </summary>
	internal class MapaResumo 
	{

		/// <summary>
		/// The internal constructor means only code in this assembly can create it; it sets nothing
		/// because no property reads stored state.
		/// </summary>
		internal MapaResumo()
		{		
		}

		public int ContadorZ 
		{			
			get
			{
				return 0;
			}		
		}

		public int COO
		{
			get
			{
				return 0;
			}
		}
		
		public decimal VendaBruta
		{
			get
			{
				return 0;
			}
		}

		public decimal VendaLiquida
		{
			get
			{
				return 0;
			}
		}

		public decimal Cancelamentos
		{
			get
			{
				return 0;
			}
		}

		public decimal Acrescimos
		{
			get
			{
				return 0;
			}
		}

		public decimal Descontos
		{
			get
			{
				return 0;
			}
		}

		public decimal ISS
		{
			get
			{
				return 0;
			}
		}

		public decimal Isencao
		{
			get
			{
				return 0;
			}
		}

		public decimal NaoIncidencia
		{
			get
			{
				return 0;
			}
		}

		public decimal Substituicao
		{
			get
			{
				return 0;
			}
		}

		public decimal Aliquota12
		{
			get
			{
				return 0;
			}
		}

		public decimal Aliquota17
		{
			get
			{
				return 0;
			}
		}
	}
}
