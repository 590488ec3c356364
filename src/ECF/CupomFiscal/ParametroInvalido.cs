using System;

namespace Pririro.Fiscal.ECF.CupomFiscal
{
	/// <summary>
	/// Classe que encapsula a resposta de um parametro inválido de um cupom fiscal.
	/// </summary>
	public sealed class ParametroInvalido
	{
        private MotivoErro motivo;

		internal ParametroInvalido(MotivoErro motivo)
		{
            this.motivo = motivo;
		}

		/// <value>
		///	Retorna o motivo pelo qual o parametro foi mal validado
		/// </value>
		public MotivoErro Motivo
		{
			get { return motivo; }
		}
        
        /// <value>
		///	Retorna a descrição do motivo pelo qual o parametro foi mal validado
		/// </value>
        public string Descricao
        {
            get
            {
                // The enum name is split before each capital after the first, and those capitals
                // are lowercased. "AliquotaNaoInicializada" becomes "Aliquota nao inicializada".
                string respDescricao = "";
                bool primeiraLetraMaiuscula = true;
                foreach (char caractere in this.motivo.ToString())
                {
                    if (Char.IsUpper(caractere))
                    {
                        if (primeiraLetraMaiuscula)
                        {
                            primeiraLetraMaiuscula = false;
                            respDescricao += caractere;
                        }
                        else
                        {
                            respDescricao += ' ';
                            respDescricao += Char.ToLower(caractere);
                        }
                    }
                    else
                    {
                        respDescricao += caractere;
                    }
                }
                return respDescricao;
            }
        }

        #region Motivos de parametro invalido
        
        /// <summary>
        /// Descricao is built from these names, so renaming a member changes the text shown to the
        /// user.
        /// </summary>
        public enum MotivoErro
        {
            AliquotaNaoInicializada,
            AliquotaFormatoIncorreto,
            AliquotaIndiceIncorreto,
            
            DescricaoNaoInicializada,
            DescricaoIncorreta,

            QuantidadeNaoInicializada,
            QuantidadeIncorreta,

            ValorUnitarioNaoInicializado,
            ValorUnitarioIncorreto,

            CodigoNaoInicializado,
            CodigoIncorreto,

            DescontoIncorreto,
            AcrescimoIncorreto,
            UnidadeMedidaIncorreta
        }
        #endregion
    }
}
