/*
 * Error type for the data-management classes, carrying an origin and an error code in base-class
 * fields, plus an optional extended integer code. Every constructor logs the new instance through
 * ImpressoraFiscal.Logger, so building one records it even if it is never thrown.
 */
using System;

namespace Pririro.Fiscal.GerenciamentoDados
{
  /// <summary>
  /// Exceptions lançadas pelas classes desse namespace.
  /// </summary>
  public class GerenciadorDadosException : PririroException
  {
    /// <summary>
    /// This stays 0 unless the five-argument constructor is used.
    /// </summary>
    internal int codigoEstendido = 0;

    /// <summary>
    /// This overload passes an empty message to the base class.
    /// </summary>
    internal GerenciadorDadosException(OrigemException origem, CodigoErro codigo) : base("")
    {
      this.m_origem = origem;
      this.m_codigo = codigo;
      Pririro.Fiscal.ECF.ImpressoraFiscal.Logger.LogException(this);
    }

    internal GerenciadorDadosException(OrigemException origem, CodigoErro codigo, string mensagem) : base(mensagem)
    {
      this.m_origem = origem;
      this.m_codigo = codigo;
      Pririro.Fiscal.ECF.ImpressoraFiscal.Logger.LogException(this);
    }

    internal GerenciadorDadosException(OrigemException origem, CodigoErro codigo, string mensagem, Exception inner) : base(mensagem, inner)
    {
      this.m_origem = origem;
      this.m_codigo = codigo;
      Pririro.Fiscal.ECF.ImpressoraFiscal.Logger.LogException(this);
    }

    internal GerenciadorDadosException(OrigemException origem, CodigoErro codigo, string mensagem, Exception inner, int codigoEstendido) : base(mensagem, inner)
    {
      this.m_origem = origem;
      this.m_codigo = codigo;
      // This is the only constructor that sets the extended code.
      this.codigoEstendido = codigoEstendido;
      Pririro.Fiscal.ECF.ImpressoraFiscal.Logger.LogException(this);
    }

    public int CodigoEstendido
    {
      get { return this.codigoEstendido; }
    }
  }
}
