/*
 * Declares a public FiscalException subclass whose three internal constructors only pass origin,
 * error code, optional message and inner exception to the base, so callers can catch it separately
 * but only this assembly creates it.
 */
namespace Pririro.Fiscal.ECF
{
	using System;

	/// <summary>
	/// Summary description for Exceptions.
	/// </summary>
	public class FimPapelException : FiscalException
	{
		internal FimPapelException(PririroException.OrigemException origem, PririroException.CodigoErro codigo) : base(origem, codigo){}
		internal FimPapelException(PririroException.OrigemException origem, PririroException.CodigoErro codigo, string mensagem) : base(origem, codigo, mensagem){}
		internal FimPapelException(PririroException.OrigemException origem, PririroException.CodigoErro codigo, string mensagem, Exception inner) : base(origem, codigo, mensagem, inner){}
	}
}
