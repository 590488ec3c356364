using System;
namespace Pririro.Fiscal.ECF.RelatoriosFiscais
{
    public class RelatorioFiscal
    {

        #region TipoLeitura
        public enum TipoLeitura
        {
            LeituraSimplificada,
            LeituraCompleta
        }
        #endregion
        /// <summary>
        /// DEFAULT_TIMEOUT, in seconds, is used by the print methods; DEFAULT_TIMEOUT_SERIAL is
        /// used by the methods that read data back.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 60; //60 seconds
        private const int DEFAULT_TIMEOUT_SERIAL = 20; //20 seconds

        private ComunicacaoFiscal comunicacao;
        private ImpressoraFiscal printer;

        /// <summary>
        /// Indica se, no inicio da funcao de impressao de qualquer relatorio cuja funcao
        /// mexe com status da impressora, vai checar o status novamente. Esta
        /// variavel esta ativa por padrao.
        /// <para>Para desativa-la: Impressora.RelatoriosFiscais.EsperaDesocupar = false</para>
        /// </summary>
        private bool esperaDesocupar = true;
        /// <summary>
        /// When this is false, AguardarImpressao returns at once and commands are sent with
        /// WaitTillFree off.
        /// </summary>
        public bool EsperaDesocupar
        {
            get
            {
                return esperaDesocupar;
            }
            set
            {
                esperaDesocupar = value;
            }
        }

        internal RelatorioFiscal(ComunicacaoFiscal comunicacao, ImpressoraFiscal printer)
        {
            this.comunicacao = comunicacao;
            this.printer = printer;
        }

        /// <summary>
        /// Espera ate que a impressora desocupe, ou ate o tempo estourar.
        /// </summary>
        /// <param name="timeout">Tempo maximo para esperar ate que a impressora desocupe.</param>
        private void AguardarImpressao(int timeout)
        {
            // The status is polled every 2 seconds until ST3 is no longer 9 or the deadline
            // passes. With a 60-second timeout that is about 30 polls.
            if (esperaDesocupar)
            {
                DateTime timeOut = DateTime.Now.Add(TimeSpan.FromSeconds(timeout));
                Pririro.Fiscal.ECF.StatusImpressora status;
                bool ocupada = true;
                while (DateTime.Now <= timeOut && ocupada)
                {
                    // Status read errors are swallowed so polling continues until the deadline;
                    // the method never throws on timeout.
                    try
                    {
                        System.Threading.Thread.Sleep(2000);
                        status = printer.Informacao.CurrentStatus;
                        if (status.ST3 != 9)
                            break;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Imprimi uma Leitura X de 60 segundos.
        /// </summary>
        public void ImprimirLeituraX()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ImprimirLeituraX");
            ImprimirLeituraX(DEFAULT_TIMEOUT);
        }

        /// <summary>
        /// Imprimi uma Leitura X.
        /// </summary>
        /// <param name="timeOut">Tempo limite desta funcao.</param>
        public void ImprimirLeituraX(int timeOut)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ImprimirLeituraX", timeOut);
            //Resetando estado da impressora
            printer.OperacaoNaoFiscal.status = Pririro.Fiscal.ECF.OperacoesNaoFiscais.OperacaoNaoFiscal.StatusNaoFiscal.EmRelatorioFiscal;

            Comando comando = new Comando((byte)6);
            comando.Origem = PririroException.OrigemException.LeituraXdaimpressora;
            //Settado com o tempo especificado pelo usuario.
            comando.TimeOut = timeOut;
            comando.WaitTillFree = esperaDesocupar;

            comunicacao.Envia(comando);
            // The status is closed only after the wait, whether or not the printer has become free
            // by then.
            AguardarImpressao(timeOut);
            printer.OperacaoNaoFiscal.FecharStatusRelatorio();
        }

        /// <summary>
        /// Utilizado para se receber os dados da Leitura X da impressora.
        /// </summary>
        public string ReceberLeituraX()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ReceberLeituraX");
            return ReceberLeituraX(DEFAULT_TIMEOUT_SERIAL);
        }

		
        /// <summary>
        /// Utilizado para receber os dados da Leitura X da impressora.
        /// </summary>
        public string ReceberLeituraX(int timeOut)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ReceberLeituraX", timeOut);

            // The return parameter position is 4 under the new convention and 3 otherwise; -1
            // leaves the length unbounded.
            Comando comando = new Comando(
                (byte)69,
                "",
                new ParametroRetorno[] {
                    new ParametroRetorno(
                        (comunicacao.ConvenioNovo ? 4 : 3),
                        -1,
                        ParametroRetorno.TipoFormato.ASC) },
                Comando.PosicaoST1.InicioAteEtx);
            comando.Origem = PririroException.OrigemException.LeituraXdaimpressora;
            comando.TimeOut = timeOut;

            comunicacao.Envia(comando);
            // The text comes from Recebe after Envia, so the two calls must stay in this order.
            return comunicacao.Recebe();
        }

        /// <summary>
        /// Imprimi uma leitura de memoria fiscal dentro do periodo determinado de 60 segundos.
        /// </summary>
        /// <param name="inicio">Data de inicio do periodo de leitura.</param>
        /// <param name="final">Data de final do periodo de leitura.</param>
        /// <param name="simplificada">Indica se a leitura será simplificada ou nao.</param>
        public void ImprimirLeituraMemoriaFiscal(DateTime inicio, DateTime final, bool simplificada)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ImprimirLeituraMemoriaFiscal", inicio, final, simplificada);
            ImprimirLeituraMemoriaFiscal(inicio, final, simplificada, DEFAULT_TIMEOUT);
        }

        /// <summary>
        /// Imprimi uma leitura de memoria fiscal dentro do periodo determinado.
        /// </summary>
        /// <param name="inicio">Data de inicio do periodo de leitura.</param>
        /// <param name="final">Data de final do periodo de leitura.</param>
        /// <param name="simplificada">Indica se a leitura será simplificada ou nao.</param>
        /// <param name="timeOut">Tempo limite desta funcao.</param>
        public void ImprimirLeituraMemoriaFiscal(DateTime inicio, DateTime final, bool simplificada, int timeOut)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ImprimirLeituraMemoriaFiscal", inicio, final, simplificada, timeOut);

            // A range with equal start and end dates is allowed; only a reversed range is
            // rejected.
            if (inicio > final)
                throw new ParametroInvalidoException(PririroException.OrigemException.Leituradamemoriafiscal,
                    PririroException.CodigoErro.Oparametrocontemvalorinvlido);

            string nomeComando;        
            // A lowercase 'i' selects the simplified reading and an uppercase 'I' the complete
            // one. Simplified is rejected outright under the old convention.
            if (simplificada) //Caso a Leitura seja simplificada
            {
                //Convenio 085 nao tem suporte aa Leitura simplificada.
                if (!this.comunicacao.ConvenioNovo) throw
                    new Pririro.Fiscal.ECF.FiscalException(
                        PririroException.OrigemException.Leituradamemoriafiscal,
                        PririroException.CodigoErro.OFuncaonodisponivelnoConvenio085);

                //O formato do comando eh (data1,data2,tipo leitura)
                nomeComando = inicio.ToString("ddMMyy") + final.ToString("ddMMyy") + "i";
            }
            else
                nomeComando = inicio.ToString("ddMMyy") + final.ToString("ddMMyy") + "I";

            //Resetando estado da impressora
            printer.OperacaoNaoFiscal.status = Pririro.Fiscal.ECF.OperacoesNaoFiscais.OperacaoNaoFiscal.StatusNaoFiscal.EmRelatorioFiscal;

            // Command 8 receives two six-digit dates followed by the type letter, 13 characters in
            // all.
            Comando comando = new Comando((byte)8, nomeComando);
            comando.Origem = PririroException.OrigemException.Leituradamemoriafiscal;
            comando.TimeOut = timeOut;
            comando.WaitTillFree = esperaDesocupar;

            comunicacao.Envia(comando);

            // Unlike the X reading, these readings leave the non-fiscal status as
            // EmRelatorioFiscal afterwards.
            AguardarImpressao(timeOut);
        }

        /// <summary>
        /// Imprimi uma leitura de memoria fiscal dentro do periodo de reducoes z determinado.
        /// </summary>
        /// <param name="reducaoInicial">Reducao Z inicial do periodo de leitura.</param>
        /// <param name="reducaoFinal">Reducao Z final do periodo de leitura.</param>
        /// <param name="simplificada">Indica se a leitura será simplificada ou nao.</param>
        public void ImprimirLeituraMemoriaFiscal(int reducaoInicial, int reducaoFinal, bool simplificada)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ImprimirLeituraMemoriaFiscal", reducaoInicial, reducaoFinal, simplificada);
            ImprimirLeituraMemoriaFiscal(reducaoInicial, reducaoFinal, simplificada, DEFAULT_TIMEOUT);
        }

        /// <summary>
        /// Imprimi uma leitura de memoria fiscal dentro do periodo de reducoes z determinado.
        /// </summary>
        /// <param name="reducaoInicial">Reducao Z inicial do periodo de leitura.</param>
        /// <param name="reducaoFinal">Reducao Z final do periodo de leitura.</param>
        /// <param name="simplificada">Indica se a leitura será simplificada ou nao.</param>
        /// <param name="timeOut">Tempo limite desta funcao.</param>
        public void ImprimirLeituraMemoriaFiscal(int reducaoInicial, int reducaoFinal, bool simplificada, int timeOut)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ImprimirLeituraMemoriaFiscal", reducaoInicial, reducaoFinal, simplificada, timeOut);
            // Reductions must lie in 1..9999 with start not after end; each number is sent
            // zero-padded to 6 digits.
            if (reducaoInicial < 1 || reducaoInicial > reducaoFinal || reducaoFinal > 9999 || reducaoInicial > 9999)
                throw new ParametroInvalidoException(PririroException.OrigemException.Leituradamemoriafiscal,
                    PririroException.CodigoErro.Oparametrocontemvalorinvlido);

            string nomeComando;
            //Igual ao caso de data.
            if (simplificada)
            {
                if (!this.comunicacao.ConvenioNovo) throw
                    new Pririro.Fiscal.ECF.FiscalException(
                    PririroException.OrigemException.Leituradamemoriafiscal,
                    PririroException.CodigoErro.OFuncaonodisponivelnoConvenio085);

                // For example, 12 and 340 give "000012000340i".
                nomeComando = reducaoInicial.ToString().PadLeft(6, '0') + reducaoFinal.ToString().PadLeft(6, '0') + "i";
            }
            else
                nomeComando = reducaoInicial.ToString().PadLeft(6, '0') + reducaoFinal.ToString().PadLeft(6, '0') + "I";

            //Resetando estado da impressora (caso tenha ocorrido erro na instalacao de relatorio gerencial.
            printer.OperacaoNaoFiscal.status = Pririro.Fiscal.ECF.OperacoesNaoFiscais.OperacaoNaoFiscal.StatusNaoFiscal.EmRelatorioFiscal;

            Comando comando = new Comando((byte)8, nomeComando);
            comando.Origem = PririroException.OrigemException.Leituradamemoriafiscal;
            comando.TimeOut = timeOut;
            comando.WaitTillFree = esperaDesocupar;

            comunicacao.Envia(comando);
            AguardarImpressao(timeOut);
        }



        /// <summary>
        /// Utilizado para receber os dados da Memoria Fiscal da impressora.
        /// </summary>
        /// <param name="inicio">Data de inicio do periodo de leitura.</param>
        /// <param name="final">Data de final do periodo de leitura.</param>
        /// <param name="simplificada">Indica se a leitura será simplificada ou nao.</param>
        public string ReceberLeituraMemoriaFiscal(DateTime inicio, DateTime final, bool simplificada)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ReceberLeituraMemoriaFiscal", inicio, final);
            return ReceberLeituraMemoriaFiscal(inicio, final, simplificada, DEFAULT_TIMEOUT_SERIAL);
        }

        /// <summary>
        /// Utilizado para receber os dados da Memoria Fiscal da impressora.
        /// </summary>
        /// <param name="inicio">Data de inicio do periodo de leitura.</param>
        /// <param name="final">Data de final do periodo de leitura.</param>
        /// <param name="simplificada">Indica se a leitura será simplificada ou nao.</param>
        /// <param name="timeOut">Tempo limite desta funcao.</param>
        public string ReceberLeituraMemoriaFiscal(DateTime inicio, DateTime final, bool simplificada, int timeOut)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ReceberLeituraMemoriaFiscal", inicio, final, timeOut);

            if (inicio > final)
                throw new ParametroInvalidoException(PririroException.OrigemException.Leituradamemoriafiscal,
                    PririroException.CodigoErro.Oparametrocontemvalorinvlido);

            // Same command 8 as the printed reading, but 'r' or 'R' makes the printer return the
            // data instead of printing it.
            string parametros;
            //A Leitura simplificada tem uma letra minuscula 'r' no final.
            //A Leitura complexa tem uma letra maiucula 'R'.
            if (simplificada)
            {
                //Convenio 085 nao tem suporte a Leitura simplificada
                if (!this.comunicacao.ConvenioNovo) throw
                    new Pririro.Fiscal.ECF.FiscalException(
                    PririroException.OrigemException.Leituradamemoriafiscal,
                    PririroException.CodigoErro.OFuncaonodisponivelnoConvenio085);

                parametros = inicio.ToString("ddMMyy") + final.ToString("ddMMyy") + "r";
            }
            else
                parametros = inicio.ToString("ddMMyy") + final.ToString("ddMMyy") + "R";

            Comando comando = new Comando(
                (byte)8, parametros,
                    new ParametroRetorno[] {
                        new ParametroRetorno(
                            (comunicacao.ConvenioNovo ? 4 : 3),
                            -1,
                            ParametroRetorno.TipoFormato.ASC) },
                    Comando.PosicaoST1.InicioAteEtx);

            comando.Origem = PririroException.OrigemException.Leituradamemoriafiscal;
            comando.TimeOut = timeOut;

            comunicacao.Envia(comando);
            return comunicacao.Recebe();
        }

        /// <summary>
        /// Utilizado para receber os dados da Memoria Fiscal da impressora.
        /// </summary>
        /// <param name="reducaoInicial">Reducao Z inicial do periodo de leitura.</param>
        /// <param name="reducaoFinal">Reducao Z final do periodo de leitura.</param>
        /// <param name="simplificada">Indica se a leitura será simplificada ou nao.</param>
        public string ReceberLeituraMemoriaFiscal(int reducaoInicial, int reducaoFinal, bool simplificada)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ReceberLeituraMemoriaFiscal", reducaoInicial, reducaoFinal);
            return ReceberLeituraMemoriaFiscal(reducaoInicial, reducaoFinal, simplificada, DEFAULT_TIMEOUT_SERIAL);
        }

        /// <summary>
        /// Utilizado para receber os dados da Memoria Fiscal da impressora.
        /// </summary>
        /// <param name="reducaoInicial">Reducao Z inicial do periodo de leitura.</param>
        /// <param name="reducaoFinal">Reducao Z final do periodo de leitura.</param>
        /// <param name="simplificada">Indica se a leitura será simplificada ou nao.</param>
        /// <param name="timeOut">Tempo limite desta funcao.</param>
        public string ReceberLeituraMemoriaFiscal(int reducaoInicial, int reducaoFinal, bool simplificada, int timeOut)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ReceberLeituraMemoriaFiscal", reducaoInicial, reducaoFinal, timeOut);
            // Only the lower bound and the order are checked here; there is no 9999 limit on this
            // path.
            if (reducaoInicial < 1 || reducaoFinal < reducaoInicial)
                throw new ParametroInvalidoException(PririroException.OrigemException.Leituradamemoriafiscal,
                    PririroException.CodigoErro.Oparametrocontemvalorinvlido);

            //O padrao para simplificada: letra minuscula 'r'.
            string parametros;
            if (simplificada)
            {
                if (!this.comunicacao.ConvenioNovo) throw
                    new Pririro.Fiscal.ECF.FiscalException(
                    PririroException.OrigemException.Leituradamemoriafiscal,
                    PririroException.CodigoErro.OFuncaonodisponivelnoConvenio085);

                // For example, 12 and 340 give "000012000340r".
                parametros = reducaoInicial.ToString().PadLeft(6, '0') + reducaoFinal.ToString().PadLeft(6, '0') + "r";
            }
            else
                parametros = reducaoInicial.ToString().PadLeft(6, '0') + reducaoFinal.ToString().PadLeft(6, '0') + "R";

            Comando comando = new Comando(
                (byte)8, parametros,
                    new ParametroRetorno[] {
                        new ParametroRetorno(
                            (comunicacao.ConvenioNovo ? 4 : 3),
                            -1,
                            ParametroRetorno.TipoFormato.ASC) },
                    Comando.PosicaoST1.InicioAteEtx);

            comando.Origem = PririroException.OrigemException.Leituradamemoriafiscal;
            comando.TimeOut = timeOut;

            comunicacao.Envia(comando);
            return comunicacao.Recebe();
        }

        /// <summary>
        /// Imprimi uma Reducao Z de 60 segundos.
        /// </summary>
        public void ImprimirReducaoZ()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "ReducaoZ");
            ImprimirReducaoZ(DEFAULT_TIMEOUT);
        }

        /// <summary>
        /// Imprimi a reducao Z, fechando o dia fiscal.
        /// </summary>
        public void ImprimirReducaoZ(int timeOut)
        {
            // Records whether async upload was switched off here, so it can be switched back on
            // after the Z.
            bool desativaUpload = false;
            // Caso esteja configurado para fazer upload assincrono, muda para sincrono
            try
            {
                // Failures while preparing the upload are ignored so they never block the
                // reduction itself.
                if (printer.GerenciamentoDados != null &&
                    printer.GerenciamentoDados.GerenciaSintegra)
                {
                    if (printer.GerenciamentoDados.Assincrono)
                    {
                        printer.GerenciamentoDados.Assincrono = false;
                        desativaUpload = true;
                    }
                    // Se tem os dados de reducao, adiciona-os
                    if (printer.Informacao.DadosUltimaReducao.DataMovimento != DateTime.MinValue)
                        printer.GerenciamentoDados.DataManager.SaveInformacaoDiaria(
                        printer.Informacao.DadosUltimaReducao);
                }
            }
            catch { }

            // Whatever fails from here on, async upload switched off above is switched back on.
            try
            {
                //Resetando estado da impressora (caso tenha ocorrido erro na instalacao de relatorio gerencial.
                printer.OperacaoNaoFiscal.status = Pririro.Fiscal.ECF.OperacoesNaoFiscais.OperacaoNaoFiscal.StatusNaoFiscal.EmRelatorioFiscal;

                Comando comando = new Comando((byte)5);
                comando.Origem = PririroException.OrigemException.ReducaoZdaimpressora;
                comando.TimeOut = timeOut;
                comando.WaitTillFree = esperaDesocupar;

                comunicacao.Envia(comando);
                // The XML is updated and Informacao is refreshed only after the Z command and the wait
                // have finished.
                AguardarImpressao(timeOut);
                printer.OperacaoNaoFiscal.FecharStatusRelatorio();

                // Atualiza os COOs Iniciais e Finais no xml
                string COOIni = "0";
                // If COOInicial cannot be read, both COO fields are reset to "0" and "0" is copied.
                try
                {
                    COOIni = this.printer.ReadXmlField("Informacoes", "COOInicial");
                }
                catch
                {
                    this.printer.WriteXmlField("Informacoes", "COOInicial", "0");
                    this.printer.WriteXmlField("Informacoes", "COOFinal", "0");
                }

                // Copies the COO range from Informacoes into DadosReducao; COOFinal is read without a
                // fallback.
                this.printer.WriteXmlField("DadosReducao", "COOInicial", COOIni);
                string COOFinal = this.printer.ReadXmlField("Informacoes", "COOFinal");
                this.printer.WriteXmlField("DadosReducao", "COOFinal", COOFinal);
                // O próximo cupom é o primeiro do novo dia e guarda o seu COO inicial.
                printer.Cupom.cooInicialJaSalvo = false;

                // The refresh must happen before the save below, so that DadosUltimaReducao holds the
                // reduction just made.
                printer.Informacao.ToUpdate();
                if (printer.GerenciamentoDados != null &&
                    printer.GerenciamentoDados.GerenciaSintegra)
                {
                    // Salva a Informacao Diaria
                    printer.GerenciamentoDados.DataManager.SaveInformacaoDiaria(
                        printer.Informacao.DadosUltimaReducao);
                    // Dependendo da configuracao em que está, após fechar o dia, passa 
                    // a executar o upload assincronamente ou nao
                    if (desativaUpload)
                    {
                        // Async upload is restored before any DataManager error is thrown, so a
                        // failure never leaves it stuck in sync mode.
                        printer.GerenciamentoDados.Assincrono = true;
                        desativaUpload = false;
                    }
                    // CASO TENHA ALGUM ERRO NO UPLOAD FAZ
                    if (printer.GerenciamentoDados.DataManager.OnError)
                        throw printer.GerenciamentoDados.DataManager.Excecao;
                }
            }
            finally
            {
                if (desativaUpload)
                    printer.GerenciamentoDados.Assincrono = true;
            }
        }
    }
}
