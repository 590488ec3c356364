using System;

namespace Pririro.Fiscal.TEF
{
    /// <summary>
    /// Exceções lançadas pelas classes do namespace Pririro.Fiscal.TEF.
    /// </summary>
    public class TEFException : ApplicationException
    {
        /// <summary>
        /// Constructors are internal, so code outside this assembly can only catch these
        /// exceptions.
        /// </summary>
        internal TEFException(string mensagem) : base(mensagem)
        {
        }

        internal TEFException(string mensagem, Exception inner) : base(mensagem, inner)
        {
        }
    }

    /// <summary>
    /// Exceção lançada quando houver erro na inicialização do gerenciador.
    /// </summary>
    public class GerenciadorInativoException : TEFException
    {
        /// <summary>
        /// Derives from TEFException, so catching TEFException also catches this one.
        /// </summary>
        internal GerenciadorInativoException() : base("")
        {
        }

        internal GerenciadorInativoException(string mensagem) : base(mensagem)
        {
        }
    }
}
