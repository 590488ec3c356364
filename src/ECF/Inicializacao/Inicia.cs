/*
 * Programs a fiscal printer's setup: currency symbol, tax rates, names of non-fiscal totalizers,
 * departments and management reports, line spacing, print head impact, rounding mode and a set of
 * on/off behaviour flags. Each public method logs its call through the shared logger and checks
 * its arguments. Many methods also check the printer model or the ConvenioNovo flag of the
 * connection. The method then builds one Comando, marks the printer as the error origin and passes
 * it to the shared ComunicacaoFiscal to send. Text arguments are padded to fixed widths first.
 * Payment method lookup sends no command and instead reads the owning ImpressoraFiscal's
 * Informacao object.
 */
using System;

using static Pririro.Fiscal.ECF.Informacoes.Aliquota;

using static PririroException;

namespace Pririro.Fiscal.ECF.Inicializacao
{
	/// <summary>
	/// Holds no settings of its own: every method works through the connection and printer handed
	/// to the constructor, so the class has no call order to respect beyond the printer's own
	/// state.
	/// </summary>
	public sealed class Inicia
	{
		/// <summary>
		/// Sends every Comando built here and supplies the model and ConvenioNovo flags that gate
		/// several methods.
		/// </summary>
		private ComunicacaoFiscal comunicacao;//para uso na classe
		/// <summary>
		/// Index range checks and numeric formatting for the tax rate are delegated to this object.
		/// </summary>
		private Validacao valida;//validacao dos dados
		
		/// <summary>
		/// Back reference to the owning printer, used to reset its non-fiscal operation status, to
		/// call ToUpdate on its information object and to look up payment method indices.
		/// </summary>
		private ImpressoraFiscal printer = null;// para uso nas propriedades

		#region Construtores
		/// <summary>
		/// Internal, so only code in this assembly can create an instance. The instance shares the
		/// caller's connection and printer instead of opening its own.
		/// </summary>
		internal Inicia(ComunicacaoFiscal comunicacao, ImpressoraFiscal printer)
		{
			this.comunicacao = comunicacao;
			this.printer = printer;
			// A fresh validator is created for each Inicia instance; it takes no state from the
			// connection.
			valida = new Validacao();
		}
		#endregion

		#region Métodos

		#region Simbolo da Moeda
		public void ProgramarSimboloMoeda(string simbolo)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "ProgramarSimboloMoeda", simbolo);

			// Accepts one or two characters. A null symbol fails here on Length before anything is
			// sent.
			if ((simbolo.Length > 2) || (simbolo.Length < 1))
			{
				throw new ParametroInvalidoException(OrigemException.Impressora,CodigoErro.ParametroInvalido);
			}

			//realiza o envio do comando -> o tamanho da string deve ser sempre 2, por isto -> PadLeft
			Comando comando = new Comando((byte) Comandos.SimboloMoeda, simbolo.PadLeft(2,' '));
			// Origin marks the printer as the source of any FiscalException raised while sending.
			comando.Origem = OrigemException.Impressora;

            // A FiscalException whose code is Codigo_0000 is swallowed, so that reply counts as
            // success. Any other code is rethrown to the caller.
            try
            {
                comunicacao.Envia(comando);
            }
            catch (FiscalException excessaoImpressora)
            {
                if (excessaoImpressora.Codigo != CodigoErro.Codigo_0000)
                {
                    throw excessaoImpressora;
                }
            }
		}
		#endregion

		#region Aliquotas
		/// <summary>
		/// The tax rate is sent as its formatted digits followed by one flag character, '1' for ISS
		/// and '0' for any other TipoAliquota.
		/// </summary>
		public void ProgramarAliquota(decimal aliquota, TipoAliquota tipo)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "ProgramarAliquota", aliquota , tipo);

			// a aliquota eh qualquer numero de 4 digitos e no caso 
			// do ISS leio ainda um '1' no final, independente se for normal
			// ou substituicao tributaria.
			string valA = valida.FormataValor(aliquota, 4);

			// FormataValor gives four digits, or "" for a rate too wide, so a rate formatted to more
			// than four characters or to none is rejected, as is a zero rate ("0000"). Example: a
			// rate formatted as "1800" is sent as "18000", or "18001" for ISS.
			if ((valA.Length > 4) || (valA.Length == 0) || (valA.CompareTo("0000") == 0))
			{
				// Thrown before the non-fiscal status is changed, so a rejected rate leaves the
				// printer object untouched.
				throw new ParametroInvalidoException(OrigemException.Impressora,CodigoErro.ParametroInvalido);
			}

			//pois logo depois eh emitido comando de LX
			printer.OperacaoNaoFiscal.status = OperacoesNaoFiscais.OperacaoNaoFiscal.StatusNaoFiscal.Fechado;

            // Both branches assign the command, so it is never null when Origin is set below.
            Comando comando=null;
            if (tipo == TipoAliquota.ISS)
            {              
                comando = new Comando((byte)Comandos.ProgramarAliquota, valA + "1");      
			}
			else
			{
                comando = new Comando((byte)Comandos.ProgramarAliquota, valA + "0"); 
			}

            comando.Origem = PririroException.OrigemException.Impressora;
            // Here ToUpdate is called on the printer information before the send. The totalizer,
            // department and report methods call it after their send.
            printer.Informacao.ToUpdate();
            comunicacao.Envia(comando);
		}
		#endregion

        #region AjustarHorarioVerao
        /// <summary>
        /// Takes no arguments and sends the command with no payload. Unlike most methods here, it
        /// has no model or ConvenioNovo check.
        /// </summary>
        public void AjustarHorarioVerao()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "AjustarHorarioVerao");

            Comando comando = new Comando((byte)Comandos.AjustarHorarioVerao);
            comando.Origem = OrigemException.Impressora;
            comunicacao.Envia(comando);
        }
        #endregion        

		#region Totalizador Nao Fiscal
		public void ProgramarTotalizadorNaoFiscal(short indice, string nome)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "ProgramarTotalizadorNaoFiscal", indice, nome);

            // The allowed index range depends on the connection: 1 to 28 when ConvenioNovo is set,
            // 1 to 50 otherwise. The name rules are the same in both cases.
            if (comunicacao.ConvenioNovo)
            {
                if (!valida.Indice(indice, 1, 28))
                {
                    throw new ParametroInvalidoException(OrigemException.Impressora, CodigoErro.ParametroInvalido, "O valor para o indice é de 1 à 28");
                }
            }
            else
            {
                if (!valida.Indice(indice, 1, 50))
                {
                    throw new ParametroInvalidoException(OrigemException.Impressora, CodigoErro.ParametroInvalido, "O valor para o indice é de 1 à 50");
                }
            }
	
			// Names must be 1 to 19 characters. Longer names are rejected instead of being
			// truncated.
			if ((nome.Length == 0) || (nome.Length > 19))
			{
				throw new ParametroInvalidoException(OrigemException.Impressora,CodigoErro.ParametroInvalido);
			}

			string strIndice = indice.ToString().PadLeft(2,'0');//sempre 2 digitos
			nome = nome.PadRight(19, ' ');//sempre 19 caracteres
			
			// Example: index 7 and name "ABC" give the payload "07" followed by "ABC" and 16
			// spaces, which is 21 characters.
			Comando comando = new Comando((byte)Comandos.ProgramarNomeTotalizador, strIndice + nome);
            comando.Origem = PririroException.OrigemException.Impressora;
			comunicacao.Envia(comando);
            printer.Informacao.ToUpdate();
		}
		#endregion
        
        #region Arredondamento
        /// <summary>
        /// Rounding and truncation share one command code. The single data byte selects the mode: 1
        /// for rounding, 2 for truncation (see HabilitarTruncamento).
        /// </summary>
        public void HabilitarArredondamento()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "HabilitarArredondamento");

            // Only the Ecf5200 and Ecf5200mfd models accept this. Any other model gets
            // ComandoInvalido before anything is sent.
            if (comunicacao.ModeloImpressora != ModeloImpressora.Ecf5200 && comunicacao.ModeloImpressora != ModeloImpressora.Ecf5200mfd)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

            Comando comando = new Comando((byte)Comandos.Arredondamento, (byte)1);
            comando.Origem = OrigemException.Impressora;
            comunicacao.Envia(comando);
        }

        public void HabilitarTruncamento()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "HabilitarTruncamento");

            if (comunicacao.ModeloImpressora != ModeloImpressora.Ecf5200 && comunicacao.ModeloImpressora != ModeloImpressora.Ecf5200mfd)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

            Comando comando = new Comando((byte)Comandos.Arredondamento, (byte)2);
            comando.Origem = OrigemException.Impressora;
            comunicacao.Envia(comando);
        }
        #endregion

		#region Departamentos
		public void ProgramarDepartamento(short indice, string nome)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "ProgramarDepartamento", indice, nome);

            // Like rounding, departments are limited to the Ecf5200 and Ecf5200mfd models.
            if (comunicacao.ModeloImpressora != ModeloImpressora.Ecf5200 && comunicacao.ModeloImpressora != ModeloImpressora.Ecf5200mfd)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

            // Index must pass the 1 to 20 check and the name must be 1 to 10 characters. Example:
            // index 3 and "ABC" give the payload "03ABC" plus 7 spaces.
            if (( ! valida.Indice(indice, 1, 20)) || (nome.Length == 0) || (nome.Length > 10))
			{
				throw new FiscalException(OrigemException.Impressora,CodigoErro.ParametroInvalido);
			}

			string strIndice = indice.ToString().PadLeft(2, '0');//sempre 2 digitos
			nome = nome.PadRight(10, ' ');//sempre 10 caracteres
			
			Comando comando = new Comando((byte)Comandos.ProgramarNomeDepartamento, strIndice + nome);
            comando.Origem = PririroException.OrigemException.Impressora;
			comunicacao.Envia(comando);
            printer.Informacao.ToUpdate();
		}
		#endregion

		#region Linhas entre Cupons
		public void ProgramarLinhasEntreCupons(short linhas)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "ProgramarLinhasEntreCupons", linhas);

			// The 1 to 255 check keeps Convert.ToByte below from overflowing. A count of 0 is
			// rejected here.
			if (!valida.Indice(linhas, 1, 255))
			{
				throw new ParametroInvalidoException(OrigemException.Impressora,CodigoErro.ParametroInvalido);
			}

			//pois logo depois eh emitido comando de LX
			printer.OperacaoNaoFiscal.status = OperacoesNaoFiscais.OperacaoNaoFiscal.StatusNaoFiscal.Fechado;
            // The line count goes out as one raw byte, not as digits. For example, 10 becomes the
            // byte 10.
            Comando comando = new Comando((byte)Comandos.ProgramarLinhasEntreCupons, Convert.ToByte(linhas));
            comando.Origem = PririroException.OrigemException.Impressora;
            comunicacao.Envia(comando);
		}
		#endregion

		#region Espaco entre Linhas
		public void ProgramarEspacoEntreLinhas(short espaco)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "ProgramarEspacoEntreLinhas", espaco);

            // Unlike the line count, a spacing of 0 is accepted. The upper limit of 255 still fits
            // the single byte sent below.
            if (!valida.Indice(espaco, 0, 255))
			{
				throw new ParametroInvalidoException(OrigemException.Impressora,CodigoErro.ParametroInvalido);
			}

			//pois logo depois eh emitido comando de LX
			printer.OperacaoNaoFiscal.status = OperacoesNaoFiscais.OperacaoNaoFiscal.StatusNaoFiscal.Fechado;
            Comando comando = new Comando((byte)Comandos.ProgramarEspacoEntreLinhas, Convert.ToByte(espaco));
            comando.Origem = PririroException.OrigemException.Impressora;
            comunicacao.Envia(comando);
		}
		#endregion

		#region Impacto
		public void ProgramarImpactoAgulhas(TipoImpacto tipo)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "ProgramarImpactoAgulhas", tipo);

            // The same two-model restriction as rounding and departments applies. The status reset
            // below only runs after this check passes.
            if (comunicacao.ModeloImpressora != ModeloImpressora.Ecf5200 && comunicacao.ModeloImpressora != ModeloImpressora.Ecf5200mfd)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

			//pois logo depois eh emitido comando de LX
			printer.OperacaoNaoFiscal.status = OperacoesNaoFiscais.OperacaoNaoFiscal.StatusNaoFiscal.Fechado;

			// The enum value is sent as a raw byte, so ImpactoFraco, ImpactoNormal and
			// ImpactoForte go out as 1, 2 and 3.
			Comando comando = new Comando((byte)Comandos.ProgramarImpactoAgulhas, (byte)tipo);
            comando.Origem = PririroException.OrigemException.Impressora;
			comunicacao.Envia(comando);
		}
		#endregion
        		
		#region Relatorio Gerencial
		public void ProgramarRelatorioGerencial(short indice, string nome)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "ProgramarRelatorioGerencial", indice, nome);
            
            // Available only when ConvenioNovo is set on the connection.
            if( ! comunicacao.ConvenioNovo )
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

			// Indices start at 2 here, not 1, and run to 30. Names are 1 to 17 characters, padded
			// below to exactly 17.
			if (( ! valida.Indice(indice, 2, 30)) || (nome.Length == 0) || (nome.Length > 17))
			{
				throw new ParametroInvalidoException(OrigemException.Impressora,CodigoErro.ParametroInvalido);
			}

            string strIndice = indice.ToString().PadLeft(2, '0');//sempre 2 digitos
			nome = nome.PadRight(17, ' ');//sempre 17 caracteres
			
			Comando comando = new Comando((byte)Comandos.ProgramarNomeRelatorioGerencial, strIndice + nome);
            comando.Origem = PririroException.OrigemException.Impressora;
			comunicacao.Envia(comando);
            printer.Informacao.ToUpdate();
		}
		#endregion

		#region Forma de Pagamento
		/// <summary>
		/// Delegates with fazTEF set to false, so one call writes two method entries to the log.
		/// </summary>
		public int ProgramarFormaPagamento(string forma)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ProgramarFormaPagamento", forma);

			return this.ProgramarFormaPagamento(forma, false);
		}
		//O parâmetro faz TEF determina se essa forma de pagamento deve emitir comprovante de TEF
		public int ProgramarFormaPagamento(string forma, bool fazTEF)
		{
            ImpressoraFiscal.Logger.LogMethod(this, "ProgramarFormaPagamento", forma, fazTEF);

			// Payment method names must be 1 to 16 characters. Nothing is sent to the printer: the
			// index is only looked up.
			if ((forma.Length < 1) || (forma.Length > 16))
			{
				throw new ParametroInvalidoException(OrigemException.Impressora,CodigoErro.ParametroInvalido);
			}
			
            // Closing log entries are held back while the lookup runs, so its return value is
            // logged under this call; they are released even when the lookup throws.
            ImpressoraFiscal.Logger.SkipClosing = true;
			string indice;
			try
			{
				// The lookup returns the index as text. The return value is logged before the
				// finally block re-enables closing entries.
				indice = printer.Informacao.BuscarIndiceFormaPagamento(forma, fazTEF);
				ImpressoraFiscal.Logger.LogReturn(indice);
			}
			finally
			{
				ImpressoraFiscal.Logger.SkipClosing = false;
			}

			// retorna o valor "XX" se nao encontrou o indice na base de dados
			if (indice == "XX")
			{
				// Codigo_0914 is raised only for the "XX" sentinel. Any other text goes on to be
				// parsed as a number.
				throw new FiscalException(OrigemException.Impressora,CodigoErro.Codigo_0914);
			}
			
    		// Example: a lookup result of "03" returns 3. A non-numeric result other than "XX"
    		// makes Convert.ToInt32 throw FormatException.
    		return Convert.ToInt32(indice);
		}
		#endregion

        #region Corte parcial do papel após emissão de CF
        /// <summary>
        /// Requires ConvenioNovo. The command byte 121 is written literally rather than taken from
        /// Comandos.
        /// </summary>
        public void HabilitarCorteParcialAposCupomFiscal(bool corteParcial)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "HabilitarCorteParcialAposCupomFiscal", corteParcial);

            if(!comunicacao.ConvenioNovo)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

            byte[] comandos;
            // true sends the character '0' and false sends '1'.
            if(corteParcial)
            {
                comandos = new byte[] { (byte)121, (byte)'0' };                   
            }
            else
            {
                comandos = new byte[] { (byte)121, (byte)'1' };
            }

            Comando cmd = new Comando(comandos);
            cmd.Origem = OrigemException.Impressora;
            comunicacao.Envia(cmd);
        }
        #endregion

        #region Tratamento ON-Line/OFF-Line
        public void HabilitarTratamentoOnLineOffLine(bool tratamentoOnLineOffLine)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "HabilitarTratamentoOnLineOffLine", tratamentoOnLineOffLine);

            if(!comunicacao.ConvenioNovo)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

            byte[] comandos;
            // Enabling sends '9','0' after the verification command byte, and disabling sends
            // '9','1'.
            if(tratamentoOnLineOffLine)
            {
                comandos = new byte[] {(byte) Comandos.Comandos_Verificacao, (byte) '9', (byte) '0' };             
            }
            else
            {
                comandos = new byte[] { (byte)Comandos.Comandos_Verificacao, (byte)'9', (byte)'1' };
            }

            Comando cmd = new Comando(comandos);
            cmd.Origem = OrigemException.Impressora;
            comunicacao.Envia(cmd);
        }
        #endregion

        #region Corte do cupom fiscal e comprovante não fiscal
        /// <summary>
        /// Takes no argument and sends the same two bytes on every call, so the caller does not
        /// choose a state.
        /// </summary>
        public void HabilitarDesabilitarCorteProximoDocumento()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "HabilitarDesabilitarCorteProximoDocumento");

            if (!comunicacao.ConvenioNovo)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

            byte[] comandos = new byte[] { (byte)Comandos.Comandos_Verificacao, (byte)':' };
            Comando cmd = new Comando(comandos);
            cmd.Origem = OrigemException.Impressora;
            comunicacao.Envia(cmd);            
        }
        #endregion

        #region Alinhamento a esquerda do nome das mercadorias
        public void HabilitarAlinhamentoItemEsquerda(bool alinhamentoEsquerda)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "HabilitarAlinhamentoItemEsquerda", alinhamentoEsquerda);

            if(!comunicacao.ConvenioNovo)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

            byte[] comandos;
            // As with the on-line handling flag, true maps to the character '0' and false to '1'.
            if (alinhamentoEsquerda)
            {
                comandos = new byte[] { (byte)Comandos.Comandos_Verificacao, (byte)';', (byte)'0' };
            }
            else
            {
                comandos = new byte[] { (byte)Comandos.Comandos_Verificacao, (byte)';', (byte)'1' };
            }

            Comando cmd = new Comando(comandos);
            cmd.Origem = OrigemException.Impressora;
            comunicacao.Envia(cmd);
        }
        #endregion

        #region Habilitar/Desabilitar Venda Item em Uma Linha

        /// <summary>        
        /// Habilita ou desabilita a venda por item em uma linha do cupom fiscal
        /// </summary>
        /// <param name="vendaItemUmaLinha">true - habilita a venda item em uma linha
        /// false - desabilita a venda por item em uma linha</param>
        public void HabilitarVendaItemUmaLinha(bool vendaItemUmaLinha)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "HabilitarVendaItemUmaLinha", vendaItemUmaLinha);

            if (!comunicacao.ConvenioNovo)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

            // The same two command bytes are used for both states. Only the string payload passed
            // to Comando changes.
            byte[] comandos = new byte[] { (byte)Comandos.Comandos_Verificacao, (byte)'<' };
            
            Comando cmd;
            // The two payloads differ only in their final character: '0' when enabling and '1'
            // when disabling.
            if (vendaItemUmaLinha)
            {
                cmd = new Comando(comandos, "viul20040");
            }
            else
            {
                cmd = new Comando(comandos, "viul20041");
            }

            cmd.Origem = OrigemException.Impressora;
            comunicacao.Envia(cmd);
            
        }

        /// <summary>
        /// Habilita ou visualiza o a parametrização para Desabilitar Cancelamento Automático de Cupom
        /// Aberto há mais de 2 horas!
        /// </summary>
        /// <param name="desabilitaCancelamento">
        /// TRUE: Habilita a parametrização para Desabilitar o cancelamento automático
        /// FALSE: Desabilita a parametrização para Desabilitar o cancelamento automático 
        /// </param>
        public void DesabilitarCancelamentoAutomaticoCupomDuasHoras(bool desabilitaCancelamento)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "DesabilitarCancelamentoAutomaticoCupomDuasHoras", desabilitaCancelamento);

            if (!comunicacao.ConvenioNovo)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

            byte[] comandos;
            // This flag maps the other way round from its neighbours: true sends 'F','1' and false
            // sends 'F','0'.
            if (desabilitaCancelamento)
            {
                comandos = new byte[] { (byte)Comandos.Comandos_Verificacao, (byte)'F', (byte)'1' };
            }
            else
            {
                comandos = new byte[] { (byte)Comandos.Comandos_Verificacao, (byte)'F', (byte)'0' };
            }

            Comando cmd = new Comando(comandos);
            cmd.Origem = OrigemException.Impressora;
            comunicacao.Envia(cmd);
        }

        /// <summary>
        /// Habilita os parâmetros de verificação de pouco papel do cupom fiscal
        /// </summary>
        /// <param name="habilitaSensor">
        /// TRUE: Habilita o sensor de pouco papel
        /// FALSE: Desabilita o sensor de pouco papel
        /// </param>
        public void HabilitarSensorPoucoPapel(bool habilitaSensor)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "HabilitarSensorPoucoPapel", habilitaSensor);

            if (!comunicacao.ConvenioNovo)
            {
                throw new FiscalException(OrigemException.Impressora, CodigoErro.ComandoInvalido);
            }

            byte[] comandos;
            // Enabling the sensor sends '=','0' and disabling it sends '=','1'.
            if (habilitaSensor)
            {
                comandos = new byte[] { (byte)Comandos.Comandos_Verificacao, (byte)'=', (byte)'0' };
            }
            else
            {
                comandos = new byte[] { (byte)Comandos.Comandos_Verificacao, (byte)'=', (byte)'1' };
            }

            Comando cmd = new Comando(comandos);
            cmd.Origem = OrigemException.Impressora;
            comunicacao.Envia(cmd);
        }
        #endregion
		#endregion

		#region Tipos
		/// <summary>
		/// The values are sent unchanged as the single data byte of the impact command, so they
		/// must stay 1, 2 and 3 for the printer to read them the same way.
		/// </summary>
		public enum TipoImpacto : int
		{
			ImpactoFraco = 1,
			ImpactoNormal = 2,
			ImpactoForte = 3,
		}
		#endregion
	
	}
}
