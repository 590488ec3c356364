namespace Pririro.Fiscal.ECF
{
	using System;
	

	/// <summary>
	/// Esceção levantada pela ImpressoraFiscal.
	/// </summary>
	public class FiscalException : PririroException
	{
		/// <summary>
		/// Stays 0 unless set inside the assembly.
		/// </summary>
		internal short codigoExtendido = 0;

		/// <summary>
		/// Construtor para ECExceptions.
		/// </summary>
		/// <param name="origem">Origem da excessão.</param>
		/// <param name="codigo">Código da excessão.</param>
		internal FiscalException(OrigemException origem, CodigoErro codigo) : base("") 
		{
			m_origem = origem;
			m_codigo = codigo;
			ImpressoraFiscal.Logger.LogException(this);
		} 

		/// <summary>
		/// Construtor para ECExceptions.
		/// </summary>
		/// <param name="origem">Origem da excessão.</param>
		/// <param name="codigo">Código da excessão.</param>
		/// <param name="mensagem">Mensagem da excessão.</param>
		internal FiscalException(OrigemException origem, CodigoErro codigo, string mensagem) : base(mensagem) 
		{
			m_origem = origem;
			m_codigo = codigo;
			ImpressoraFiscal.Logger.LogException(this);
		}

		/// <summary>
		/// Construtor para ECExceptions.
		/// </summary>
		/// <param name="origem">Origem da excessão.</param>
		/// <param name="codigo">Código da excessão.</param>
		/// <param name="mensagem">Mensagem da excessão.</param>
		/// <param name="inner">Excessão interna.</param>
		internal FiscalException(OrigemException origem, CodigoErro codigo, string mensagem, Exception inner) : base(mensagem, inner) 
		{
			m_origem = origem;
			m_codigo = codigo;
			ImpressoraFiscal.Logger.LogException(this);
		}

		/// <summary>
		/// Código extendido da excessão
		/// </summary>
		public short CodigoExtendido
		{
			get { return codigoExtendido; }
		}
	}

	/// <summary>
	/// Esceção levantada pela ImpressoraFiscal.
	/// </summary>
	public class ComunicacaoException : FiscalException
	{
		/// <summary>
		/// Construtor para ECExceptions.
		/// </summary>
		/// <param name="origem">Origem da excessão.</param>
		/// <param name="codigo">Código da excessão.</param>
		internal ComunicacaoException(OrigemException origem, CodigoErro codigo) : base(origem, codigo) 
		{
		} 

		/// <summary>
		/// Construtor para ECExceptions.
		/// </summary>
		/// <param name="origem">Origem da excessão.</param>
		/// <param name="codigo">Código da excessão.</param>
		/// <param name="mensagem">Mensagem da excessão.</param>
		internal ComunicacaoException(OrigemException origem, CodigoErro codigo, string mensagem) : base(origem, codigo, mensagem) 
		{
		}

		/// <summary>
		/// Construtor para ECExceptions.
		/// </summary>
		/// <param name="origem">Origem da excessão.</param>
		/// <param name="codigo">Código da excessão.</param>
		/// <param name="mensagem">Mensagem da excessão.</param>
		/// <param name="inner">Excessão interna.</param>
		internal ComunicacaoException(OrigemException origem, CodigoErro codigo, string mensagem, Exception inner) : base(origem, codigo, mensagem, inner) 
		{
		}
	}
}
