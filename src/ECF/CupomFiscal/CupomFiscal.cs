using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Pririro.Fiscal.ECF.Informacoes;
using Pririro.Fiscal.ECF.OperacoesNaoFiscais;
using Pririro.Texto;
using Pririro.Util;

namespace Pririro.Fiscal.ECF.CupomFiscal
{
    /// <summary>
    /// Classe que encapsula as informações e operações associadas ao Cupom Fiscal. Instancie
    /// essa classe quando desejar processar como cupom fiscal.
    /// </summary>
    [Serializable()]
    public sealed class CupomFiscal : ISerializable
    {
        #region enums e classes auxiliares
        /// <summary>
        /// Armazena os reconhecidos estados que um Cupom Fiscal pode assumir.
        /// </summary>
        [Flags()]
        public enum StatusCupom
        {
            /// <summary>
            /// O cupom fiscal não foi inicializado. Não pode ser utilizado.
            /// </summary>
            NaoInicializado = 1,

            /// <summary>
            /// O cupom fiscal encontra-se aberto, ainda sem itens vendidos.
            /// </summary>
            Aberto = 2,

            /// <summary>
            /// O cupom fiscal foi cancelado.
            /// </summary>
            Cancelado = 4,

            /// <summary>
            /// Houve itens vendidos no cupom fiscal.
            /// </summary>
            ItensVendidos = 8,

            /// <summary>
            /// É permitido cancelar itens.
            /// </summary>
            PermitidoCancelar = 16,

            /// <summary>
            /// O Cupom está em Sub Total.
            /// </summary>
            SubTotalizado = 32,

            /// <summary>
            /// O Cupom está em pagamento.
            /// </summary>
            EmPagamento = 64,

            /// <summary>
            /// O Cupom está totalizado.
            /// </summary>
            Totalizado = 128,

            /// <summary>
            /// Itens cancelados existem nesse cupom.
            /// </summary>
            ItensCancelados = 256,

            /// <summary>
            /// O cupom foi encerrado.
            /// </summary>
            Encerrado = 512
        }

        /// <summary>
        /// Define as propriedades para as classes chamarem suas funcionalidades de acordo
        /// com o estado atual do Cupom Fiscal
        /// </summary>
        public class EstadoCupom
        {
            #region Propriedades

            /// <summary>
            /// Retorna se o cupom fiscal ainda não foi inicializado.
            /// </summary>
            public bool NaoInicializado
            {
                // Each property reads the owning cupom's status at call time, so a single
                // EstadoCupom instance stays current.
                get { return ((cupom.status & StatusCupom.NaoInicializado) != 0); }
            }

            /// <summary>
            /// Retorna se há um cupom fiscal aberto.
            /// </summary>
            public bool Aberto
            {
                get { return ((cupom.status & StatusCupom.Aberto) != 0); }
            }

            /// <summary>
            /// Retorna se o cupom fiscal atual foi cancelado.
            /// </summary>
            public bool Cancelado
            {
                get { return ((cupom.status & StatusCupom.Cancelado) != 0); }
            }

            /// <summary>
            /// Retorna se o cupom fiscal possui itens vendidos.
            /// </summary>
            public bool ItensVendidos
            {
                get { return ((cupom.status & StatusCupom.ItensVendidos) != 0); }
            }

            /// <summary>
            /// Retorna se há itens cancelados.
            /// </summary>
            public bool ItensCancelados
            {
                get { return ((cupom.status & StatusCupom.ItensCancelados) != 0); }
            }

            /// <summary>
            /// Retorna se é permitido cancelar itens.
            /// </summary>
            public bool PermitidoCancelar
            {
                get { return ((cupom.status & StatusCupom.PermitidoCancelar) != 0); }
            }

            /// <summary>
            /// Retorna se o cupom fiscal está em subtotal.
            /// </summary>
            public bool SubTotalizado
            {
                get { return ((cupom.status & StatusCupom.SubTotalizado) != 0); }
            }

            /// <summary>
            /// Retorna se o cupom fiscal está em pagamento.
            /// </summary>
            public bool EmPagamento
            {
                get { return ((cupom.status & StatusCupom.EmPagamento) != 0); }
            }

            /// <summary>
            /// Retorna se o cupom fiscal está totalizado.
            /// </summary>
            public bool Totalizado
            {
                get { return ((cupom.status & StatusCupom.Totalizado) != 0); }
            }

            /// <summary>
            /// Retorna se o cupom fiscal está encerrado.
            /// </summary>
            public bool Encerrado
            {
                get { return ((cupom.status & StatusCupom.Encerrado) != 0); }
            }

            /// <summary>
            /// Retorna o estado atual do cupom fiscal.
            /// </summary>
            public CupomFiscal.StatusCupom Estado
            {
                // The raw flag value; several flags can be set at once.
                get { return (cupom.status); }
            }

            #endregion

            #region auxiliar

            /// <summary>
            /// Armazena a instância do Cupom Fiscal a partir do qual EstadoCupom é encapsulado.
            /// </summary>
            private CupomFiscal cupom = null;

            /// <summary>
            /// Created only through CupomFiscal.Status. The parameterless constructor is private,
            /// so no instance exists without a cupom.
            /// </summary>
            internal EstadoCupom(CupomFiscal cupom)
            {
                this.cupom = cupom;
            }

            private EstadoCupom() { }

            #endregion
        }

        [Flags()]
        private enum RefreshStatus
        {
            Ninguem = 0,
            SubTotal = 1,
            ListaVendidos = 2,
            ListaCancelados = 4,
            ListaAcrescidos = 8,
            ListaDescontados = 16,
            TodoMundo = ushort.MaxValue
        }

        #endregion

        #region Atributos

        /// <summary>
        /// Armazena as informações de uma passagem. Pode instanciar como uma classe derivada que
        /// contenha informações extendidas.
        /// </summary>
        private Bilhete bilhete;

        /// <summary>
        /// Armazena a instância de comunicação utilizada na impressão do cupom fiscal.
        /// </summary>
        private ComunicacaoFiscal comunicacao = null;

        /// <summary>
        /// Contém o valor pago no cupom fiscal.
        /// </summary>
        private decimal valorPago = 0;

        /// <summary>
        /// Contém o valor do subtotal calculado até o momento.
        /// </summary>
        private decimal subTotal = 0;

        /// <summary>
        /// Contém o número do cupom fiscal.
        /// </summary>
        private int numero = 0;

        /// <summary>
        /// Classe que encapsula informações referentes ao estado atual do Cupom Fiscal.
        /// </summary>
        private EstadoCupom statusClass = null;

        /// <summary>
        /// Estado atual do cupom fiscal.
        /// </summary>
        private StatusCupom status = StatusCupom.NaoInicializado;

        /// <summary>
        /// Todos os itens inseridos no cupom fiscal.
        /// </summary>
        private Itens itens = new Itens();

        /// <summary>
        /// Lista temporária de itens vendidos para cálculo.
        /// </summary>
        private Itens listaVendidos = null;

        /// <summary>
        /// Lista temporária de itens cancelados para cálculo.
        /// </summary>
        private Itens listaCancelados = null;

        /// <summary>
        /// Lista com todos os itens acrescidos.
        /// </summary>
        private Itens listaAcrescidos = null;

        /// <summary>
        /// Lista com todos os itens descontados.
        /// </summary>
        private Itens listaDescontados = null;

        /// <summary>
        /// Informações associadas ao cliente deste cupom fiscal.
        /// </summary>
        private Cliente cliente = new Cliente();

        /// <summary>
        /// Alíquotas redundantes do cupom fiscal.
        /// </summary>
        private Pririro.Fiscal.ECF.Informacoes.Aliquotas aliquotas = null;

        /// <summary>
        /// Valor do acréscimo do subtotal.
        /// </summary>
        private decimal acrescimoSubTotal = 0;

        /// <summary>
        /// Tipo de acréscimo utilizado no subtotal (percentual, valor).
        /// </summary>
        private TipoAcrescimoDesconto tipoAcrescimoSubTotal = TipoAcrescimoDesconto.Percentual;

        /// <summary>
        /// Valor do decréscimo do subtotal.
        /// </summary>
        private decimal descontoSubTotal = 0;

        /// <summary>
        /// Tipo de decréscimo do subtotal (percentual, valor).
        /// </summary>
        private TipoAcrescimoDesconto tipoDescontoSubTotal = TipoAcrescimoDesconto.Percentual;

        /// <summary>
        /// Indica que os dados estão desatualizados.
        /// </summary>
        private bool dirtyData = false;

        /// <summary>
        /// Especifica o que deve ser atualizado.
        /// </summary>
        private RefreshStatus countersRefreshed = RefreshStatus.Ninguem;

        /// <summary>
        /// Indica se os valores vendidos devem ser truncados
        /// </summary>
        private bool truncamento = true;

        /// <summary>
        /// Lista de formas de pagamento efetuadas no cupom fiscal atual.
        /// </summary>
        internal PagamentosEfetuados pagamentos = new PagamentosEfetuados();

        /// <summary>
        /// Instância ImpressoraFiscal aberta.
        /// </summary>
        private ImpressoraFiscal printer = null;

        /// <summary>
        /// Informa se o coo inicial já foi salvo
        /// </summary>
        internal bool cooInicialJaSalvo = false;

        /// <summary>
        /// Informações redundantes referentes as formas de pagamento aceitas pela impressora 
        /// fiscal.
        /// </summary>
        private FormasPagamento formasPagamento = null;

        /// <summary>
        /// Contém as informações do último item que foi cancelado.
        /// </summary>
        private Item ultimoItemCancelado = null;

        /// <summary>
        /// Número de itens validos, filtered by status
        /// </summary>
        private int numeroItensValidos = 0;

        /// <summary>
        /// Total de itens vendidos
        /// </summary>
        private decimal totalVendido = 0;

        /// <summary>
        /// Codigo de vendedor
        /// </summary>
        private int codVendedor = -1;

        #endregion

        #region Construtores

        /// <summary>
        /// Construtor particular do Cupom Fiscal. Objetos de Cupom Fiscal devem ser obtidos 
        /// pela propriedade Cupom da classe ImpressoraFiscal.
        /// </summary>
        /// <seealso cref="Comandos.ImpressoraFiscal.Cupom" />
        internal CupomFiscal() { }

        /// <summary>
        /// Construtor a partir das classes de comunicação e impressora
        /// </summary>
        /// <param name="comunicacao"></param>
        /// <param name="printer"></param>
        internal CupomFiscal(ComunicacaoFiscal comunicacao, ImpressoraFiscal printer)
        {
            this.comunicacao = comunicacao;
            this.printer = printer;

            // Runs after both fields are set, because it queries the printer.
            RecuperarStatusInfo();
        }

        #endregion

        #region Propriedades

        /// <summary>
        /// Propriedade que armazena se iremos truncar os números
        /// </summary>
        internal bool Truncamento
        {
            // Passed to Validacao and to each sold item. The default is true.
            get { return truncamento; }
            set { truncamento = value; }
        }

        /// <summary>
        /// Propriedade com a instância de comunicação atual.
        /// </summary>
        internal ComunicacaoFiscal Comunicacao
        {
            get { return comunicacao; }
            set { comunicacao = value; }
        }

        internal ImpressoraFiscal Printer
        {
            get { return printer; }
            set { printer = value; }
        }

        /// <summary>
        /// Retorna a instância de <code>Pririro.Fiscal.ECF.CupomFiscal.Cliente</code> que contém  informações
        /// do cliente deste cupom.
        /// </summary>
        /// <seealso cref="Pririro.Fiscal.ECF.Cliente" />
        public Pririro.Fiscal.ECF.Cliente Cliente
        {
            get { return cliente; }
        }

        /// <summary>
        /// Código do vendedor que efetuou a venda no cupom fiscal.
        /// </summary>
        public int CodigoVendedor
        {
            // Starts at -1. It is kept in the saved state, but this class never sends it to the
            // printer.
            get { return codVendedor; }
            set { codVendedor = value; }
        }

        /// <summary>
        /// Retorna as formas de pagamento efetuados.
        /// </summary>
        /// <seealso cref="Pririro.Fiscal.ECF.CupomFiscal.PagamentoEfetuado" />
        /// <seealso cref="Pririro.Fiscal.ECF.CupomFiscal.PagamentosEfetuados" />
        public PagamentosEfetuados PagamentosEfetuados
        {
            get { return pagamentos; }
        }

        /// <summary>
        /// Retorna o tipo do Acrescimo contido no subtotal (valor ou percentual).
        /// </summary>
        public TipoAcrescimoDesconto TipoAcrescimoSubTotal
        {
            get { return tipoAcrescimoSubTotal; }
        }

        /// <summary>
        /// Retorna o acréscimo total do subtotal em percentual ou em valor dependendo do tipo do acréscimo do subtotal.
        /// </summary>
        public decimal AcrescimoSubTotal
        {
            get
            {
                return this.acrescimoSubTotal;
            }
        }

        /// <summary>
        /// Retorna o total acrescido na tributação
        /// </summary>
        public decimal TotalAcrescido 
        {
            get 
            {
                // A money surcharge is returned as stored. A percentage is applied to totalVendido
                // and passed through FormataCasasDecimais according to truncamento. Example:
                // totalVendido 200.00 at 5 percent gives 10.00.
                if (tipoAcrescimoSubTotal == TipoAcrescimoDesconto.Valor)
                    return acrescimoSubTotal;

                decimal valor = totalVendido;

                valor *= acrescimoSubTotal / 100;
                valor = Validacao.FormataCasasDecimais(valor, truncamento, false);

                return valor;
            }
        }

        /// <summary>
        /// Retorna o tipo do Desconto do subtotal (valor ou percentual).
        /// </summary>
        public TipoAcrescimoDesconto TipoDescontoSubTotal
        {
            get { return tipoDescontoSubTotal; }
        }

        /// <summary>
        /// Retorna o Desconto total do subtotal em percentual ou em valor dependendo do tipo do desconto do subtotal.
        /// </summary>
        public decimal DescontoSubTotal
        {
            get
            {
                return this.descontoSubTotal;
            }
        }

        /// <summary>
        /// Retorna o total descontado na tributação
        /// </summary>
        public decimal TotalDescontado
        {
            get
            {
                // Same rule as TotalAcrescido, applied to the discount.
                if (tipoDescontoSubTotal == TipoAcrescimoDesconto.Valor)
                    return descontoSubTotal;

                decimal valor = totalVendido;

                valor *= descontoSubTotal / 100;
                valor = Validacao.FormataCasasDecimais(valor, truncamento, false);

                return valor;
            }
        }

        /// <summary>
        /// Retorna o valor que já foi pago no cupom fiscal.
        /// </summary>
        public decimal ValorPago
        {
            get { return (this.valorPago); }
        }

        /// <summary>
        /// Retorna o número atual do cupom fiscal.
        /// <seealso cref="Pririro.Fiscal.ECF.ImpressoraFiscal.NumeroCupom" />
        /// </summary>
        public int Numero
        {
            get
            {
                // Zero means the number has not been read yet. The first access queries the
                // printer and caches it, and Abrir zeroes it again for each new cupom.
                if (numero == 0)
                    numero = printer.Informacao.NumeroCupom;

                return (numero);
            }
        }

        /// <summary>
        /// Retorna o subtotal do cupom fiscal.
        /// </summary>
        public decimal SubTotal
        {
            get
            {
                // dirtyData is set when a printer operation had no matching entry in itens. From
                // then on the printer's own subtotal is used, because the local list can no longer
                // be trusted to add up.
                if (dirtyData)
                    subTotal = printer.Informacao.SubTotal;
                else
                {
                    // A set SubTotal bit means the cached value is stale. The bit is cleared after
                    // recomputing, so later reads return the cached figure until a change to an
                    // item or an adjustment sets the bit again.
                    if ((countersRefreshed & RefreshStatus.SubTotal) != 0)
                    {
                        subTotal = 0;
                        // Only Registrado items count. Cancelled items stay in itens but are
                        // skipped here.
                        foreach (Item item in itens)
                        {
                            if (item.Status.Registrado)
                                subTotal += item.ValorTotal;
                        }

                        // Subtotal adjustments are included after totalization, or always under
                        // the new convention. Under the new convention AcrescerDescontarSubTotal
                        // sends them to the printer at once. Under the old one they are only sent
                        // by Totalizar.
                        if (((status & StatusCupom.Totalizado) != 0) || comunicacao.ConvenioNovo)
                        {
                            // Both percentages are taken from the same item sum, so they are not
                            // compounded. Example: items 100.00 with a 10 percent surcharge and a
                            // 5 percent discount give 100.00 + 10.00 − 5.00 = 105.00.
                            decimal ac = subTotal;
                            decimal decr = ac;

                            if (tipoAcrescimoSubTotal == TipoAcrescimoDesconto.Valor)
                                subTotal += acrescimoSubTotal;
                            else
                            {
                                ac *= acrescimoSubTotal / 100;
                                ac = Validacao.FormataCasasDecimais(ac, truncamento, false);
                                subTotal += ac;
                            }

                            if (tipoDescontoSubTotal == TipoAcrescimoDesconto.Valor)
                                subTotal -= descontoSubTotal;
                            else
                            {
                                decr *= descontoSubTotal / 100;
                                decr = Validacao.FormataCasasDecimais(decr, truncamento, false);
                                subTotal -= decr;
                            }
                        }

                        countersRefreshed &= ~RefreshStatus.SubTotal;
                    }

                    // Only the locally computed value is logged. A subtotal read from the printer
                    // is not logged here.
                    ImpressoraFiscal.Logger.LogProperty(this, "SubTotal", subTotal, null);
                }

                return (subTotal);
            }
        }

        /// <summary>
        /// Retorna a classe que encapsula o estado atual do Cupom Fiscal.
        /// </summary>
        public EstadoCupom Status
        {
            get
            {
                // Created on first use and then reused.
                if (statusClass == null)
                    statusClass = new EstadoCupom(this);

                return (statusClass);
            }
        }

        /// <summary>
        /// Retorna todos os itens adicionados, independente do estado.
        /// </summary>
        public Itens TodosItens
        {
            // Returns a new copy on every call.
            get { return (Itens)(itens.Clone()); }
        }

        /// <summary>
        /// Retorna todos os itens vendidos e não cancelados.
        /// </summary>
        public Itens ItensVendidos
        {
            get
            {
                // The returned instance is the cache itself, shared between calls until
                // ListaVendidos is set again. The items in it are copies.
                if ((listaVendidos == null) ||
                    ((countersRefreshed & RefreshStatus.ListaVendidos) != 0))
                {
                    Itens newLista = new Itens();

                    foreach (Item item in itens)
                    {
                        if (item.Status.Registrado)
                            newLista.Adicionar((Item)(item.Clone()));
                    }

                    listaVendidos = (Itens)(newLista.Clone());
                    countersRefreshed &= ~RefreshStatus.ListaVendidos;
                }

                return (listaVendidos);
            }
        }

        /// <summary>
        /// Retorna todos os itens acrescidos.
        /// </summary>
        public Itens ItensAcrescidos 
        { 
            get
            {
                if ((listaAcrescidos == null) ||
                    ((countersRefreshed & RefreshStatus.ListaAcrescidos) != 0))
                {
                    Itens newLista = new Itens();

                    foreach (Item item in itens)
                    {
                        // Selected by a nonzero surcharge alone, so cancelled items are included.
                        if (item.TotalAcrescido != 0)
                        {
                            newLista.Adicionar((Item)(item.Clone()));
                        }
                    }

                    countersRefreshed &= ~RefreshStatus.ListaAcrescidos;
                    listaAcrescidos = (Itens)(newLista.Clone());
                }

                return (listaAcrescidos);
            }
        }

        /// <summary>
        /// Retorna todos os itens descontados.
        /// </summary>
        public Itens ItensDescontados
        {
            get
            {
                if ((listaDescontados == null) ||
                    ((countersRefreshed & RefreshStatus.ListaDescontados) != 0))
                {
                    Itens newLista = new Itens();

                    foreach (Item item in itens)
                    {
                        // Selected by a nonzero discount alone, so cancelled items are included.
                        if (item.TotalDescontado != 0)
                        {
                            newLista.Adicionar((Item)(item.Clone()));
                        }
                    }

                    countersRefreshed &= ~RefreshStatus.ListaDescontados;
                    listaDescontados = (Itens)(newLista.Clone());
                }

                return (listaDescontados);
            }
        }

        /// <summary>
        /// Retorna apenas os itens cancelados.
        /// </summary>
        public Itens ItensCancelados
        {
            get
            {
                if ((listaCancelados == null) ||
                    ((countersRefreshed & RefreshStatus.ListaCancelados) != 0))
                {
                    Itens newLista = new Itens();

                    foreach (Item item in itens)
                    {
                        if (item.Status.Cancelado == true)
                            newLista.Adicionar((Item)(item.Clone()));
                    }

                    listaCancelados = (Itens)(newLista.Clone());
                    countersRefreshed &= ~RefreshStatus.ListaCancelados;
                }

                return (listaCancelados);
            }
        }

        /// <summary>
        /// Retorna o último item que foi cancelado.
        /// </summary>
        public Item UltimoItemCancelado
        {
            get { return (ultimoItemCancelado); }
        }

        #endregion

        #region métodos auxiliares

        /// <summary>
        /// Retorna a alíquota de acordo com a porcentagem.
        /// </summary>
        /// <param name="percentual"></param>
        /// <returns></returns>
        private Pririro.Fiscal.ECF.Informacoes.Aliquota BuscaAliquota(decimal percentual)
        {
            Pririro.Fiscal.ECF.Informacoes.Aliquota aliquota = null;

            // The rate table is read from the printer once and then cached.
            if (aliquotas == null)
                aliquotas = new Pririro.Fiscal.ECF.Informacoes.Informacao(comunicacao, printer).Aliquotas;

            foreach (Pririro.Fiscal.ECF.Informacoes.Aliquota tmp in aliquotas)
            {
                if (percentual == tmp.Valor)
                {
                    aliquota = tmp;
                    break;
                }
            }

            // Under the old convention, and while no item has been sold, the table is re-read on
            // every call and searched again. A hit there replaces the first result; a miss keeps
            // it.
            if (!comunicacao.ConvenioNovo && itens.Count == 0)
            {
                //se for cupom fiscal ou cupom fiscal com mensagens, e nenhum item adicionado, 
                //atualiza após buscar aliquota tipo sintegra

                aliquotas = new Pririro.Fiscal.ECF.Informacoes.Informacao(comunicacao, printer).Aliquotas;

                foreach (Pririro.Fiscal.ECF.Informacoes.Aliquota tmp in aliquotas)
                {
                    if (percentual == tmp.Valor)
                    {
                        aliquota = tmp;
                        break;
                    }
                }
            }

            return aliquota;
        }

        /// <summary>
        /// Retorna a alíquota de acordo com indice.
        /// </summary>
        /// <param name="indice"></param>
        /// <returns></returns>
        private Pririro.Fiscal.ECF.Informacoes.Aliquota BuscaAliquota(int indice)
        {
            Pririro.Fiscal.ECF.Informacoes.Aliquota aliquota = null;

            if (aliquotas == null)
                aliquotas = new Pririro.Fiscal.ECF.Informacoes.Informacao(comunicacao, printer).Aliquotas;

            foreach (Pririro.Fiscal.ECF.Informacoes.Aliquota tmp in aliquotas)
            {
                if (indice == tmp.Indice)
                {
                    aliquota = tmp;
                    break;
                }
            }

            // Same re-read rule as the lookup by percentage.
            if (!comunicacao.ConvenioNovo && itens.Count == 0)
            {
                //se for cupom fiscal ou cupom fiscal com mensagens, e nenhum item adicionado, 
                //atualiza após buscar aliquota tipo sintegra

                aliquotas = new Pririro.Fiscal.ECF.Informacoes.Informacao(comunicacao, printer).Aliquotas;

                foreach (Pririro.Fiscal.ECF.Informacoes.Aliquota tmp in aliquotas)
                {
                    if (indice == tmp.Indice)
                    {
                        aliquota = tmp;
                        break;
                    }
                }
            }

            return aliquota;
        }

        /// <summary>
        /// Retorna o índice a partir da descrição da forma de pagamento.
        /// </summary>
        /// <param name="forma"></param>
        /// <returns></returns>
        private string BuscarIndiceForma(string forma)
        {
            if (formasPagamento == null)
                formasPagamento = printer.Informacao.FormasPagamento;

            string indice;

            foreach (Pririro.Fiscal.ECF.Informacoes.FormaPagamento formaPag in formasPagamento)
            {
                // Descriptions are compared after trimming the printer's padding. The index is
                // returned as 2 digits, e.g. 3 becomes "03".
                if (forma == formaPag.Descricao.Trim())
                {
                    indice = formaPag.indice.ToString().PadLeft(2, '0');
                    return indice;
                }
            }

            // When the form is not in the cached list, the printer is asked directly. "XX" means
            // unknown and raises ERR_FORMA_PAGTO_INVALIDA.
            indice = printer.Informacao.BuscarIndiceFormaPagamento(forma);

            if (indice == "XX")
                throw new FiscalException(PririroException.OrigemException.EfetuarPagamento, PririroException.CodigoErro.ERR_FORMA_PAGTO_INVALIDA);

            // Clearing the cache makes the next lookup reload the list from the printer.
            formasPagamento = null;

            return indice;
        }

        /// <summary>
        /// Recupera o estado do cupom fiscal.
        /// </summary>
        private void RecuperarStatusInfo()
        {
            try
            {
                // Only the open-cupom condition is restored. Any FiscalException is ignored so
                // that construction does not fail on this query, and status then stays
                // NaoInicializado.
                StatusImpressora stat = printer.Informacao.EstadoAtual;

                // se a impressora estiver em cupom fiscal aberto
                if ((stat.Status & StatusImpressora.InfoStatus.CupomFiscalAberto) != 0)
                    status = StatusCupom.Aberto;
            }
            catch (FiscalException) { } // desconsidera se ocorrer algum erro
        }

        /// <summary>
        /// Fills only the basic fields. Vender validates and formats them afterwards.
        /// </summary>
        private Item MontarItemBasico(string codigo, string descricao, string aliquota, 
            TipoQuantidade tipoQuantidade, decimal quantidade, int casasDecimais, 
            decimal valorUnitario, TipoAcrescimoDesconto tipoDesconto, 
            decimal valorDesconto)
        {
            Item item = new Item();
            item.Codigo = codigo;
            item.Descricao = descricao;
            item.Aliquota = aliquota;
            item.TipoQuantidade = tipoQuantidade;
            item.Quantidade = quantidade;
            item.CasasDecimais = casasDecimais;
            item.ValorUnitario = valorUnitario;
            item.TipoDesconto = tipoDesconto;
            item.ValorDesconto = valorDesconto;

            return (item);
        }

        /// <summary>
        /// Stores a copy, so later changes to the caller's instance do not reach itens. Every
        /// cached list and the subtotal are marked for rebuild.
        /// </summary>
        private void AddItemToList(Item item)
        {
            itens.Adicionar((Item)item.Clone());
            countersRefreshed = RefreshStatus.TodoMundo;
        }

        /// <summary>
        /// Records a payment locally. vinculadosPermitidos is set to the installment count only for
        /// a form other than index "01" whose printer entry has flagTEF. AbrirVinculado considers
        /// only payments where this value is above zero.
        /// </summary>
        private void AddFormaToList(string descricao, decimal valor,
            string indice, int parcelas)
        {
            PagamentoEfetuado pagtoEfetuado = new PagamentoEfetuado();
            pagtoEfetuado.valor = valor;
            // Trimming removes the 16-character padding added by EfetuarPagamentoGeral, so the
            // comparison with the trimmed printer description can match.
            pagtoEfetuado.descricao = descricao.TrimEnd();
            pagtoEfetuado.parcelas = parcelas;

            if (formasPagamento == null)
                formasPagamento = printer.Informacao.FormasPagamento;

            bool permiteVinculados = false;

            foreach (Pririro.Fiscal.ECF.Informacoes.FormaPagamento formaPag in formasPagamento)
            {
                if (pagtoEfetuado.descricao == formaPag.Descricao.Trim())
                {
                    permiteVinculados = formaPag.flagTEF;
                    break;
                }
            }

            if (indice != "01")
            {
                if (permiteVinculados)
                    pagtoEfetuado.vinculadosPermitidos = parcelas;
            }

            pagamentos.Adicionar(pagtoEfetuado);
        }

        /// <summary>
        /// With salvaInicial set, the previous initial and final COO are copied to DadosReducao, or
        /// both set to "0" if a read fails, and the current number becomes the new initial COO. The
        /// final COO is updated on every opening.
        /// </summary>
        private void SalvarCOOs(bool salvaInicial)
        {
            if (salvaInicial)
            {
                try
                {
                    string tempCoo = printer.ReadXmlField("Informacoes", "COOInicial");
                    printer.WriteXmlField("DadosReducao", "COOInicial", tempCoo);
                    tempCoo = printer.ReadXmlField("Informacoes", "COOFinal");
                    printer.WriteXmlField("DadosReducao", "COOFinal", tempCoo);
                }
                catch
                {
                    printer.WriteXmlField("DadosReducao", "COOInicial", "0");
                    printer.WriteXmlField("DadosReducao", "COOFinal", "0");
                }

                printer.WriteXmlField("Informacoes", "COOInicial", Numero.ToString());
                cooInicialJaSalvo = true;
            }

            printer.WriteXmlField("Informacoes", "COOFinal", Numero.ToString());
        }

        /// <summary>
        /// An initial COO below the final COO recorded in DadosReducao is treated as outdated and
        /// replaced with the current number. Example: initial 120 and reduction final 150 lead to
        /// the current number being written. Any read or parse failure zeroes both DadosReducao
        /// fields instead.
        /// </summary>
        private void VerificaCOOs()
        {
            try
            {
                string cooInicial = printer.ReadXmlField("Informacoes", "COOInicial");
                string cooFinal = printer.ReadXmlField("DadosReducao", "COOFinal");

                if (Convert.ToInt32(cooInicial) < Convert.ToInt32(cooFinal))
                {
                    printer.WriteXmlField("Informacoes", "COOInicial", Numero.ToString());
                    cooInicialJaSalvo = true;
                }
            }
            catch
            {
                printer.WriteXmlField("DadosReducao", "COOInicial", "0");
                printer.WriteXmlField("DadosReducao", "COOFinal", "0");
            }
        }

        /// <summary>
        /// Rateia os itens de acordo com seus valores totais para tratar o arredondamento dos impostos.
        /// </summary>
        private void RateioItens()
        {
            ModeloImpressora modelo = printer.Modelo;

            Item itemMaiorRateio = null;

            decimal totalRateado = 0;

            // totalCF = SubTotal − TotalAcrescido + TotalDescontado, which undoes the subtotal
            // adjustments. Example: SubTotal 95.00 with a 5.00 discount and no surcharge gives
            // 100.00. Both ratios below are taken against this figure.
            decimal totalCF = this.SubTotal - this.TotalAcrescido + this.TotalDescontado;

            // On Emulador and MP2100 one combined factor is applied to each item's total. Other
            // models compute each item's discount share and surcharge share separately and
            // truncate each one. The two methods can differ by a cent per item, and the final
            // correction absorbs that.
            if (modelo == ModeloImpressora.Emulador || modelo == ModeloImpressora.MP2100)
            {
                decimal percentual = 1;

                // Ratios are truncated to 4 decimal places. Example: a 10.00 discount on a totalCF
                // of 200.00 gives 0.05, so the factor is 0.95 and an item of 30.00 gets 28.50.
                // When both adjustments are set, the factor is 1 − discount ratio + surcharge
                // ratio.
                if (TotalDescontado != 0) percentual = 1 - Validacao.Truncar((TotalDescontado / totalCF), 4);
                if (TotalAcrescido != 0) percentual += Validacao.Truncar((TotalAcrescido / totalCF), 4);

                foreach (Item item in itens)
                {
                    if (!item.Status.Cancelado)
                    {
                        // Truncating to cents can leave the sum of TotalRateio below SubTotal. The
                        // correction after the loop makes up the difference.
                        item.TotalRateio = Validacao.Truncar((item.ValorTotal * percentual), 2);
                        totalRateado += item.TotalRateio;

                        // Tracks the item with the largest apportioned total. Because the
                        // comparison is strict, the earliest of several equal items is kept.
                        if (itemMaiorRateio == null)
                            itemMaiorRateio = item;
                        else
                            if (item.TotalRateio > itemMaiorRateio.TotalRateio)
                                itemMaiorRateio = item;
                    }
                }
            }
            else
            {

                decimal percentualDesconto = 0;
                decimal percentualAcrescimo = 0;

                if (TotalDescontado != 0) percentualDesconto = Validacao.Truncar((TotalDescontado / totalCF), 4);
                if (TotalAcrescido != 0) percentualAcrescimo = Validacao.Truncar((TotalAcrescido / totalCF), 4);

                foreach (Item item in itens)
                {
                    if (!item.Status.Cancelado)
                    {
                        decimal[] calculoRateio = new decimal[2];

                        calculoRateio[0] = Validacao.Truncar((item.ValorTotal * percentualDesconto), 2);
                        calculoRateio[1] = Validacao.Truncar((item.ValorTotal * percentualAcrescimo), 2);
                        // Example: an item of 10.00 with a discount ratio of 0.0333 and no
                        // surcharge gives 10.00 − 0.33 + 0 = 9.67.
                        item.TotalRateio = item.ValorTotal - calculoRateio[0] + calculoRateio[1];
                        totalRateado += item.TotalRateio;

                        if (itemMaiorRateio == null)
                            itemMaiorRateio = item;
                        else
                            if (item.TotalRateio > itemMaiorRateio.TotalRateio)
                                itemMaiorRateio = item;
                    }
                }
            }

            // Whatever truncation left over goes entirely to the largest item, so the apportioned
            // totals add up exactly to SubTotal. Example on the factor path: three items of 10.00
            // with a 1.00 discount and SubTotal 29.00. The factor is 1 − 0.0333 = 0.9667, each
            // item gets 9.66 and the sum is 28.98. The first item then receives the extra 0.02 and
            // ends at 9.68.
            if (totalRateado != SubTotal)
            {
                itemMaiorRateio.TotalRateio += (SubTotal - totalRateado);
            }
        }

        #endregion

        #region métodos de Venda

        /// <summary>
        /// Método para Abrir o Cupom Fiscal.
        /// </summary>
        /// <returns>Número do Cupom Fiscal.</returns>
        public int Abrir()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Abrir");
            return (Abrir(new Cliente()));
        }

        /// <summary>
        /// Método para Abrir o Cupom Fiscal.
        /// </summary>
        /// <param name="cpfCliente">CPF ou CNPJ do Cliente.</param>
        /// <returns>Número do Cupom Fiscal.</returns>
        public int Abrir(string cpfCliente)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Abrir", cpfCliente);
            return (Abrir(new Cliente(cpfCliente)));
        }

        /// <summary>
        /// Método para Abrir o Cupom Fiscal.
        /// </summary>
        /// <param name="cpfCliente">CPF ou CNPJ do Cliente.</param>
        /// <param name="nomeCliente">Nome do Cliente.</param>
        /// <returns>Número do Cupom Fiscal.</returns>
        public int Abrir(string cpfCliente, string nomeCliente)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Abrir", cpfCliente, nomeCliente);
            return (Abrir(new Cliente(cpfCliente, nomeCliente)));
        }

        /// <summary>
        /// Método para Abrir o Cupom Fiscal.
        /// </summary>
        /// <param name="cpfCliente">CPF ou CNPJ do Cliente.</param>
        /// <param name="nomeCliente">Nome do Cliente.</param>
        /// <param name="enderecoCliente">Endereço do Cliente.</param>
        /// <returns>Número do Cupom Fiscal.</returns>
        public int Abrir(string cpfCliente, string nomeCliente, string enderecoCliente)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Abrir", cpfCliente, nomeCliente, enderecoCliente);
            return (Abrir(new Cliente(cpfCliente, nomeCliente, enderecoCliente)));
        }

        /// <summary>
        /// Método para Abrir o Cupom Fiscal.
        /// </summary>
        /// <param name="cliente">Informações do Cliente</param>
        /// <returns>Número do Cupom Fiscal.</returns>
        /// <seealso cref="Pririro.Fiscal.ECF.Cliente" />
        public int Abrir(Cliente cliente)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Abrir", cliente);

            this.cliente = cliente;

            string cpfCliente = "";

            if (cliente.CpfCgc.Length > 0)
            {
                // Only digits, '/', '-' and '.' are allowed, so punctuated CPF and CNPJ values
                // pass.
                Regex regxCpfCnpj = new Regex("[^0-9/\\-.]");

                if (regxCpfCnpj.IsMatch(cliente.CpfCgc) || cliente.CpfCgc.Length > Cliente.CPF_MAX_SIZE)
                    throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

                // The CPF field takes positions 0 to 28.
                cpfCliente = cliente.CpfCgc.PadRight(29, ' ');
            }

            // Under the new convention the name takes positions 29 to 58 and the address positions
            // 59 to 138. PadLeft fills any empty earlier field with spaces and leaves a
            // full-length one unchanged. Example: a name without a CPF gives 29 spaces followed by
            // the name padded to 30.
            if (comunicacao.ConvenioNovo)
            {
                if (cliente.Nome.Length > 0)
                {
                    cpfCliente = cpfCliente.PadLeft(29, ' ');
                    cpfCliente += cliente.Nome.PadRight(30, ' ');
                }

                if (cliente.Endereco.Length > 0)
                {
                    cpfCliente = cpfCliente.PadLeft(59, ' ');
                    cpfCliente += cliente.Endereco.PadRight(80, ' ');
                }
            }

            bool salvaCooInicial = false;

            // SkipClosing stays true across the whole opening sequence and is cleared at the end.
            ImpressoraFiscal.Logger.SkipClosing = true;

            // When VendaBruta is above zero, the initial COO is taken as already saved. At zero,
            // SalvarCOOs stores this cupom's number as the initial COO. On ERR_READ_X_Z the stored
            // COOs are checked instead. Any other FiscalException is ignored, leaving
            // salvaCooInicial false.
            if (!cooInicialJaSalvo)
            {
                try
                {
                    decimal valorAcumulado = printer.Informacao.VendaBruta;

                    if (valorAcumulado > 0)
                        cooInicialJaSalvo = true;
                    else
                        salvaCooInicial = true;
                }
                catch (FiscalException e)
                {
                    if (e.Codigo == PririroException.CodigoErro.ERR_READ_X_Z)
                    {
                        VerificaCOOs();
                        salvaCooInicial = false;
                    }
                }
            }

            Comando comando = new Comando(0x00, cpfCliente);
            comando.Origem = PririroException.OrigemException.Cliente;

            StatusImpressora stat = comunicacao.Envia(comando);

            // The local state is reset only after Envia returns, so the previous cupom's data
            // stays until the printer has accepted the opening.
            status = StatusCupom.Aberto;
            itens = new Itens();
            pagamentos.Clear();

            stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            valorPago = 0;
            acrescimoSubTotal = 0;
            descontoSubTotal = 0;
            numero = 0;
            subTotal = 0;
            numeroItensValidos = 0;
            totalVendido = 0;

            dirtyData = false;

            listaVendidos = listaCancelados = listaAcrescidos = listaDescontados = null;
            countersRefreshed = RefreshStatus.Ninguem;

            // SalvarEstadoCupom reads Numero from the printer through GetObjectData, and
            // SalvarCOOs then writes that number.
            SalvarEstadoCupom();
            SalvarCOOs(salvaCooInicial);

            printer.OperacaoNaoFiscal.FecharStatusRelatorio();
            ImpressoraFiscal.Logger.SkipClosing = false;

            // numero was zeroed above and then filled through the Numero property during the
            // saves. This is why the new cupom's number is returned rather than 0.
            return (numero);
        }

        /// <summary>
        /// Método para Abrir o Cupom Fiscal.
        /// </summary>
        /// <param name="codVendedor">O código de vendedor</param>
        /// <returns>Número do Cupom Fiscal.</returns>
        public int Abrir(int codVendedor)
        {
            return (Abrir(codVendedor, new Cliente()));
        }

        /// <summary>
        /// Método para Abrir o Cupom Fiscal.
        /// </summary>
        /// <param name="codVendedor">O código de vendedor</param>
        /// <param name="cliente">Informações do Cliente</param>
        /// <returns>Número do Cupom Fiscal.</returns>
        public int Abrir(int codVendedor, Cliente cliente)
        {
            // Set before Abrir runs, so the saved state includes the seller code.
            this.codVendedor = codVendedor;
            return (Abrir(cliente));
        }

        /// <summary>
        /// Método para Abrir o Cupom Fiscal de Passagem.
        /// </summary>
        /// <param name="bilhete">Informações da passagem</param>
        /// <returns>Número do Bilhete.</returns>
        /// <seealso cref="Pririro.Fiscal.ECF.Bilhete" />
        /// <seealso cref="Pririro.Fiscal.ECF.BilheteExtendido" />
        public int AbrirBilhetePassagem(Bilhete bilhete)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "AbrirBilhetePassagem", bilhete);

            this.bilhete = bilhete;

            // Origem, Destino, Poltrona and Plataforma are required. Linha, Prefixo, Agente,
            // Agencia and the extended fields may be null but are length-checked.
            if ((this.bilhete.Origem == null) || (this.bilhete.Origem.Length == 0) || (this.bilhete.Origem.Length > Bilhete.ORIGEM_MAX_SIZE))
                throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if ((this.bilhete.Destino == null) || (this.bilhete.Destino.Length == 0) || (this.bilhete.Destino.Length > Bilhete.DESTINO_MAX_SIZE))
                throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if ((bilhete.Poltrona == null) || (bilhete.Poltrona.Length == 0) || (bilhete.Poltrona.Length > Bilhete.POLTRONA_MAX_SIZE))
                throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if ((bilhete.Plataforma == null) || (bilhete.Plataforma.Length == 0) || (bilhete.Plataforma.Length > Bilhete.PLATAFORMA_MAX_SIZE))
                throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if ((bilhete.Linha != null) && (bilhete.Linha.Length > Bilhete.LINHA_MAX_SIZE))
                throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if ((bilhete.Prefixo != null) && (bilhete.Prefixo.Length > Bilhete.PREFIXO_MAX_SIZE))
                throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if ((bilhete.Agente != null) && (bilhete.Agente.Length > Bilhete.AGENTE_MAX_SIZE))
                throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if ((bilhete.Agencia != null) && (bilhete.Agencia.Length > Bilhete.AGENCIA_MAX_SIZE))
                throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if (this.bilhete is BilheteExtendido)
            {
                if ((((BilheteExtendido)this.bilhete).UFDestino != null) && (((BilheteExtendido)this.bilhete).UFDestino.Length > BilheteExtendido.UF_MAX_SIZE))
                    throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

                if ((((BilheteExtendido)this.bilhete).RGPassageiro != null) && (((BilheteExtendido)this.bilhete).RGPassageiro.Length > BilheteExtendido.RG_MAX_SIZE))
                    throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

                if ((((BilheteExtendido)this.bilhete).EnderecoPassageiro != null) && (((BilheteExtendido)this.bilhete).EnderecoPassageiro.Length > BilheteExtendido.ENDERECO_MAX_SIZE))
                    throw new ParametroInvalidoException(PririroException.OrigemException.Cliente, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);
            }

            // bilheteStr starts as null. C# string concatenation treats null as empty, so the
            // first += gives "000" or "0".
            string bilheteStr = null;

            // New-convention layout: "000", then 40-character origin, destination, line, prefix,
            // agent and agency fields, with prefix and agent always left blank. These are followed
            // by the 12-character boarding time, a 2-digit seat, a 3-character platform, a 1-digit
            // ticket type, and the optional UF, RG, name and address.
            if (comunicacao.ConvenioNovo && this.bilhete is BilheteExtendido)
            {
                bilheteStr += "000";
                bilheteStr += this.bilhete.Origem.PadRight(40, ' ');
                bilheteStr += this.bilhete.Destino.PadRight(40, ' ');
                if (this.bilhete.Linha != null)
                    bilheteStr += this.bilhete.Linha.PadRight(40, ' ');
                else
                    bilheteStr = bilheteStr.PadRight(bilheteStr.Length + 40, ' ');
                
                //prefixo deixa como se tivesse vindo
                bilheteStr = bilheteStr.PadRight(bilheteStr.Length + 40, ' ');
                //agente deixa como se tivesse vindo
                bilheteStr = bilheteStr.PadRight(bilheteStr.Length + 40, ' ');
                if (this.bilhete.Agencia != null)
                    bilheteStr += this.bilhete.Agencia.PadRight(40, ' ');
                else
                    bilheteStr = bilheteStr.PadRight(bilheteStr.Length + 40, ' ');

                // The ddMMyyHHmmss format always yields 12 characters.
                bilheteStr += bilhete.Embarque.ToString("ddMMyyHHmmss");
                // Example: seat "7" becomes "07".
                bilheteStr += this.bilhete.Poltrona.PadLeft(2, '0');
                if (this.bilhete.Plataforma != null)
                    bilheteStr += this.bilhete.Plataforma.PadRight(3, ' ');
                else
                    bilheteStr = bilheteStr.PadRight(bilheteStr.Length + 3, ' ');


                // A Tipo outside these nine values appends no digit, which shifts every later
                // field.
                if (((BilheteExtendido)this.bilhete).Tipo == TipoBilhete.RodoviarioIntermunicipal)
                    bilheteStr += "0";
                else if (((BilheteExtendido)this.bilhete).Tipo == TipoBilhete.FerroviarioIntermunicipal)
                    bilheteStr += "1";
                else if (((BilheteExtendido)this.bilhete).Tipo == TipoBilhete.AquaviarioIntermunicipal)
                    bilheteStr += "2";
                else if (((BilheteExtendido)this.bilhete).Tipo == TipoBilhete.RodoviarioInterestadual)
                    bilheteStr += "3";
                else if (((BilheteExtendido)this.bilhete).Tipo == TipoBilhete.FerroviarioInterestadual)
                    bilheteStr += "4";
                else if (((BilheteExtendido)this.bilhete).Tipo == TipoBilhete.AquaviarioInterestadual)
                    bilheteStr += "5";
                else if (((BilheteExtendido)this.bilhete).Tipo == TipoBilhete.RodoviarioInternacional)
                    bilheteStr += "6";
                else if (((BilheteExtendido)this.bilhete).Tipo == TipoBilhete.FerroviarioInternacional)
                    bilheteStr += "7";
                else if (((BilheteExtendido)this.bilhete).Tipo == TipoBilhete.AquaviarioInternacional)
                    bilheteStr += "8";
        
                // The trailing fields are appended only when non-empty, so each field's position
                // depends on which earlier ones were given.
                if (((BilheteExtendido)this.bilhete).UFDestino != null && ((BilheteExtendido)this.bilhete).UFDestino.Length > 0)
                    bilheteStr += ((BilheteExtendido)this.bilhete).UFDestino.PadRight(2, ' ');
                if (((BilheteExtendido)this.bilhete).RGPassageiro != null && ((BilheteExtendido)this.bilhete).RGPassageiro.Length > 0)
                    bilheteStr += ((BilheteExtendido)this.bilhete).RGPassageiro.PadRight(29, ' ');
                if (((BilheteExtendido)this.bilhete).NomePassageiro != null && ((BilheteExtendido)this.bilhete).NomePassageiro.Length > 0)
                    bilheteStr += ((BilheteExtendido)this.bilhete).NomePassageiro.PadRight(30, ' ');
                if (((BilheteExtendido)this.bilhete).EnderecoPassageiro != null && ((BilheteExtendido)this.bilhete).EnderecoPassageiro.Length > 0)
                    bilheteStr += ((BilheteExtendido)this.bilhete).EnderecoPassageiro.PadRight(80, ' ');
            }
            else
            {
                // Legacy layout: '0', then a '1'/'0' flag for ValorPagoFinalCupom and another for
                // Enfatizado. Six 40-character fields follow, with null ones sent as spaces, and
                // then the time, seat and platform.
                bilheteStr += "0";
                if (this.bilhete.ValorPagoFinalCupom)
                    bilheteStr += "1";
                else
                    bilheteStr += "0";
                if (this.bilhete.Enfatizado)
                    bilheteStr += "1";
                else
                    bilheteStr += "0";

                bilheteStr += this.bilhete.Origem.PadRight(40, ' ');
                bilheteStr += this.bilhete.Destino.PadRight(40, ' ');
                if (this.bilhete.Linha != null)
                    bilheteStr += this.bilhete.Linha.PadRight(40, ' ');
                else
                    bilheteStr = bilheteStr.PadRight(bilheteStr.Length + 40, ' ');
                if (this.bilhete.Prefixo != null)
                    bilheteStr += this.bilhete.Prefixo.PadRight(40, ' ');
                else
                    bilheteStr = bilheteStr.PadRight(bilheteStr.Length + 40, ' ');
                if (this.bilhete.Agente != null)
                    bilheteStr += this.bilhete.Agente.PadRight(40, ' ');
                else
                    bilheteStr = bilheteStr.PadRight(bilheteStr.Length + 40, ' ');
                if (this.bilhete.Agencia != null)
                    bilheteStr += this.bilhete.Agencia.PadRight(40, ' ');
                else
                    bilheteStr = bilheteStr.PadRight(bilheteStr.Length + 40, ' ');

                bilheteStr += bilhete.Embarque.ToString("ddMMyyHHmmss");
                bilheteStr += this.bilhete.Poltrona.PadLeft(2, '0');
                if (this.bilhete.Plataforma != null)
                    bilheteStr += this.bilhete.Plataforma.PadRight(3, ' ');
                else
                    bilheteStr = bilheteStr.PadRight(bilheteStr.Length + 3, ' ');
            }

            bool salvaCooInicial = false;

            ImpressoraFiscal.Logger.SkipClosing = true;

            if (!cooInicialJaSalvo)
            {
                try
                {
                    decimal valorAcumulado = printer.Informacao.VendaBruta;

                    if (valorAcumulado > 0)
                        cooInicialJaSalvo = true;
                    else
                        salvaCooInicial = true;
                }
                catch (FiscalException e)
                {
                    if (e.Codigo == PririroException.CodigoErro.ERR_READ_X_Z)
                    {
                        VerificaCOOs();
                        salvaCooInicial = false;
                    }
                }
            }

            // From here on the sequence is the same as in Abrir(Cliente).
            Comando comando = new Comando(0x25, bilheteStr);
            comando.Origem = PririroException.OrigemException.Cliente;

            StatusImpressora stat = comunicacao.Envia(comando);

            status = StatusCupom.Aberto;
            itens = new Itens();
            pagamentos.Clear();

            stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            valorPago = 0;
            acrescimoSubTotal = 0;
            descontoSubTotal = 0;
            numero = 0;
            subTotal = 0;
            numeroItensValidos = 0;
            totalVendido = 0;

            dirtyData = false;

            listaVendidos = listaCancelados = listaAcrescidos = listaDescontados = null;
            countersRefreshed = RefreshStatus.Ninguem;

            SalvarEstadoCupom();
            SalvarCOOs(salvaCooInicial);

            printer.OperacaoNaoFiscal.FecharStatusRelatorio();
            ImpressoraFiscal.Logger.SkipClosing = false;

            return (numero);
        }

        /// <summary>
        /// Registra venda no cupom fiscal dado um objeto da classe <code>Pririro.Fiscal.ECF.Item</code>.
        /// </summary>
        /// <param name="item">
        /// Objeto da classe <code>Pririro.Fiscal.ECF.Item</code>, devidamente preenchido para a
        /// venda.
        /// Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>. Uma
        /// alíquota inválida lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <returns>Objeto da classe <code>Pririro.Fiscal.ECF.CupomFiscal.Item</code> com as informações do item
        /// vendido.</returns>
        /// <seealso cref="Pririro.Fiscal.ECF.Item" />
        /// <seealso cref="Pririro.Fiscal.ECF.ParametroInvalidoException" />
        /// <seealso cref="Pririro.Fiscal.ECF.FiscalException" />
        public Item Vender(Item item)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Vender", item);
            ImpressoraFiscal.Logger.SkipClosing = true;

            // Under the old convention, local status flags guard each step. The StatusImpressora
            // instance is discarded, so only what its constructor does matters here. The same
            // pattern recurs in the checks below and in the other operations.
            if (!comunicacao.ConvenioNovo && (status & StatusCupom.Totalizado) > 0)
            {
                new StatusImpressora(0x6, 0, 1, 0x0040, PririroException.OrigemException.Venda);
            }

            // Validation runs only for items not already marked as validated.
            if (!item.Status.Validado)
            {
                ParametrosInvalidos invalidos = item.Validar();
                if (invalidos.Count > 0)
                {
                    throw new ParametroInvalidoException(PririroException.OrigemException.Venda, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);
                }
            }

            // Truncamento must be set before FormatarValores, so that the formatted strings follow
            // this cupom's truncation setting.
            item.Truncamento = truncamento;
            item.FormatarValores();

            // A 4-character rate is a percentage given in hundredths. Example: "1200" becomes
            // "12,00" or "12.00", depending on the current culture's currency separator, and
            // parses as 12.00. That value is looked up in the printer's table and replaced by its
            // 2-digit index.
            if (item.Aliquota.Length == 4)
            {
                decimal ppc = 0;

                try
                {
                    ppc = decimal.Parse(item.Aliquota.Insert
                        (2, NumberFormatInfo.CurrentInfo.CurrencyDecimalSeparator));
                }
                catch (FormatException)
                {
                    throw new ParametroInvalidoException(PririroException.OrigemException.Venda, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);
                }

                Pririro.Fiscal.ECF.Informacoes.Aliquota aliquota = BuscaAliquota(ppc);

                if (aliquota == null)
                    throw new FiscalException(PririroException.OrigemException.Venda, PririroException.CodigoErro.ERR_VL_FORA_REGRA);

                // Example: index 3 is sent as "03".
                item.Aliquota = aliquota.Indice.ToString().PadLeft(2, '0');
                item.AjustaPercentualAliquota(ppc);
                item.AjustaTipoAliquota(aliquota.Tipo.ToString());
            }
            else
            {
                // Other forms go through ValidarAliquota, which can rewrite the value in place
                // before it is stored back on the item.
                string aliquota = item.Aliquota;

                if (!Pririro.Fiscal.ECF.Informacoes.Aliquota.ValidarAliquota(ref aliquota, false, comunicacao.ConvenioNovo))
                    throw new ParametroInvalidoException(PririroException.OrigemException.Venda, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

                item.Aliquota = aliquota;

                // A code containing any non-digit is taken as a rate type with 0 percent. An
                // all-digit code is an index into the printer's rate table.
                Regex regxNoAliquota = new Regex("[^0-9]");
                if (regxNoAliquota.IsMatch(item.Aliquota))
                {
                    item.AjustaTipoAliquota(item.Aliquota);
                    item.AjustaPercentualAliquota(0);
                }
                else
                {
                    Pririro.Fiscal.ECF.Informacoes.Aliquota aliq = BuscaAliquota(int.Parse(item.Aliquota));

                    if (aliq == null)
                        throw new FiscalException(PririroException.OrigemException.Venda, PririroException.CodigoErro.ERR_VL_FORA_REGRA);

                    item.AjustaPercentualAliquota(aliq.Valor);
                    item.AjustaTipoAliquota(aliq.Tipo.ToString());
                }
            }

            // This open-cupom check runs after the rate lookup, so a rate error is raised before a
            // closed-cupom condition.
            if (!comunicacao.ConvenioNovo && (status & StatusCupom.Aberto) == 0)
                new StatusImpressora(0x6, 0, 1, 0x0008, PririroException.OrigemException.Venda);

            StatusImpressora stat;

            if (item is ItemExtendido)
            {
                Comando comando = new Comando(63);
                comando.Origem = PririroException.OrigemException.Venda;

                // The fixed part is 85 bytes. It holds 2 bytes for the rate, 2 flag bytes, 20 zero
                // bytes, 2 bytes for the unit of measure, and 59 bytes for the formatted unit
                // price, quantity, discount and surcharge together. The variable part is the code
                // and the description, each followed by a zero terminator. The buffer matches what
                // is written only when those four formatted fields total 59 bytes.
                int tamPar = 6 + 56 + 21 + 2 + item.Codigo.Length + 1 + item.Descricao.Length + 1;

                string desconto = "";

                // A zero discount is sent as zeros at the extended field width.
                // ValorDescontoFormatado is used only for nonzero values. The surcharge below
                // follows the same rule.
                if (item.ValorDesconto == 0)
                    desconto = desconto.PadLeft(ItemExtendido.TAMANHO_DESCONTO_VALOR_EXTENDIDO, '0');
                else
                    desconto = item.ValorDescontoFormatado;

                string acrescimo = "";

                if (item.ValorAcrescimo == 0)
                    acrescimo = acrescimo.PadLeft(ItemExtendido.TAMANHO_DESCONTO_VALOR_EXTENDIDO, '0');
                else
                    acrescimo = item.ValorAcrescimoFormatado;

                byte[] parametros = new byte[tamPar];

                int i = 0;

                // Offsets advance by each string's Length. The layout therefore lines up only if
                // StringToArray yields one byte per character.
                Conversoes.StringToArray(item.Aliquota).CopyTo(parametros, i);
                i += 2;
                Conversoes.StringToArray(item.ValorUnitarioFormatado).CopyTo(parametros, i);
                i += item.ValorUnitarioFormatado.Length;
                Conversoes.StringToArray(item.QuantidadeFormatada).CopyTo(parametros, i);
                i += item.QuantidadeFormatada.Length;
                Conversoes.StringToArray(desconto).CopyTo(parametros, i);
                i += desconto.Length;
                Conversoes.StringToArray(acrescimo).CopyTo(parametros, i);
                i += acrescimo.Length;
                // Two '1' characters follow the surcharge, and then 20 '0' bytes fill a fixed
                // block.
                parametros[i++] = (byte)(1 + '0');
                parametros[i++] = (byte)(1 + '0');

                int comp = i;
                for (; i < (comp + 20); i++)
                {
                    parametros[i] = (byte)('0');
                }

                //TAMANHO DE UNIDADE DE MEDIDA É DE 2 CARACTERES SE NÃO FOI ENTREGUE NO MÉTODO VENDER EXTENDIDO
                //ENTÃO ESPAÇO
                if (((ItemExtendido)item).UnidadeMedida == null ||
                    ((ItemExtendido)item).UnidadeMedida.Length < 1)
                {
                    parametros[i++] = (byte)' ';
                    parametros[i++] = (byte)' ';
                }
                else
                {
                    // A one-letter unit is followed by a zero byte rather than a space.
                    parametros[i++] = (byte)(((ItemExtendido)item).UnidadeMedida[0]);
                    if (((ItemExtendido)item).UnidadeMedida.Length > 1)
                        parametros[i++] = (byte)(((ItemExtendido)item).UnidadeMedida[1]);
                    else
                        parametros[i++] = 0;
                }

                Conversoes.StringToArray(item.Codigo).CopyTo(parametros, i);
                i += item.Codigo.Length;
                // The code and the description each end with a zero byte. The two +1 terms in
                // tamPar reserve room for these terminators.
                parametros[i++] = 0;
                Conversoes.StringToArray(item.Descricao).CopyTo(parametros, i);
                i += item.Descricao.Length;
                parametros[i] = 0;
                comando.ParametrosEntrada = parametros;

                stat = comunicacao.Envia(comando);
            }
            else
            {
                Comando comando;

                // Three decimal places in the quantity select command 0x38; any other count uses
                // 0x09. Both commands share the payload built below.
                if (item.CasasDecimais == 3)
                    comando = new Comando(0x38);
                else
                    comando = new Comando(0x09);

                comando.Origem = PririroException.OrigemException.Venda;

                //valor do parametro
                int tamanho = 29 + 13 + 2 + item.QuantidadeFormatada.Length + item.ValorUnitarioFormatado.Length;

                string desconto;

                if (item.ValorDesconto == 0)
                {
                    tamanho += 4;
                    desconto = "0000";
                }
                else
                {
                    tamanho += item.ValorDescontoFormatado.Length;
                    desconto = item.ValorDescontoFormatado;
                }

                // Layout: code padded to 13, description padded to 29, 2-character rate, quantity,
                // unit price, then the discount ("0000" when there is none). PadRight never
                // shortens text, so the code must be at most 13 characters and the description at
                // most 29 to fit tamanho.
                byte[] parametros = new byte[tamanho];

                int i = 0;

                Conversoes.StringToArray(item.Codigo.PadRight(13, ' ')).CopyTo(parametros, i);
                i += 13;
                Conversoes.StringToArray(item.Descricao.PadRight(29, ' ')).CopyTo(parametros, i);
                i += 29;
                Conversoes.StringToArray(item.Aliquota).CopyTo(parametros, i);
                i += 2;
                Conversoes.StringToArray(item.QuantidadeFormatada).CopyTo(parametros, i);
                i += item.QuantidadeFormatada.Length;
                Conversoes.StringToArray(item.ValorUnitarioFormatado).CopyTo(parametros, i);
                i += item.ValorUnitarioFormatado.Length;
                Conversoes.StringToArray(desconto).CopyTo(parametros, i);

                comando.ParametrosEntrada = parametros;

                stat = comunicacao.Envia(comando);
            }

            // Sequence numbers start at 1 and count every item ever added, cancelled ones
            // included, because cancelled items stay in itens. This keeps them aligned with the
            // numbers that CancelarItem and the item adjustments use as 1-based positions in
            // itens.
            item.SetarNumeroSequencial(itens.Count + 1);
            item.SetarStatus(Item.StatusItem.Registrado);
            // Number and status are set before the copy is stored, so the stored clone carries
            // them. The caller's own instance is returned, and later changes to it do not reach
            // itens.
            AddItemToList(item);
            status |= (StatusCupom.ItensVendidos | StatusCupom.PermitidoCancelar);
            // totalVendido follows the sum of live item totals. It is the base of TotalAcrescido
            // and TotalDescontado.
            totalVendido += item.ValorTotal;
            SalvarEstadoCupom();

            stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            ImpressoraFiscal.Logger.SkipClosing = false;

            // Count of non-cancelled items. The CancelarItem overloads decrement it and clear
            // ItensVendidos when it reaches zero.
            numeroItensValidos++;

            return (item);
        }

        /// <summary>
        /// Método para venda de item no cupom fiscal.
        /// </summary>
        /// <param name="codigo">Código do produto, com até 13 caracteres.</param>
        /// <param name="descricao">Descrição do produto, com até 29 caracteres.</param>
        /// <param name="aliquota">Código de alíquota, com até 2 caracteres ou alíquota (Ex.: Somente números - 1200).</param>
        /// <param name="quantidade">Quantidade do produto, com até 7 digitos.</param>
        /// <param name="valorUnitario">Valor unitário do produto, com até 8 casas decimais e 14 dígitos no total. O ponto na separação das casas decimais é opcional (Ex.: 12345678,12345678 ou 12345678).</param>
        /// <returns>Objeto da classe <code>Pririro.Fiscal.ECF.CupomFiscal.Item</code> com as informações do item vendido.</returns>
        public Item Vender(string codigo, string descricao, string aliquota, int quantidade, decimal valorUnitario)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Vender", codigo, descricao, aliquota, quantidade, valorUnitario);
            // Integer quantity, with the decimal places taken from valorUnitario and a money
            // discount of 0.
            Item item = MontarItemBasico(codigo, descricao, aliquota, 
                TipoQuantidade.Inteira, quantidade, Validacao.CasasDecimais(valorUnitario),
                valorUnitario, TipoAcrescimoDesconto.Valor, 0);

            return (Vender(item));
        }

        /// <summary>
        /// Método para venda de item no cupom fiscal.
        /// </summary>
        /// <param name="codigo">Código do produto, com até 13 caracteres.</param>
        /// <param name="descricao">Descrição do produto, com até 29 caracteres.</param>
        /// <param name="aliquota">Alíquota do produto.</param>
        /// <param name="quantidade">Quantidade do produto, com até 7 digitos.</param>
        /// <param name="valorUnitario">Valor unitário do produto, com até 8 casas decimais e 14 dígitos no total. O ponto na separação das casas decimais é opcional (Ex.: 12345678,12345678 ou 12345678).</param>
        /// <returns>Objeto da classe <code>Pririro.Fiscal.ECF.CupomFiscal.Item</code> com as informações do item vendido.</returns>
        public Item Vender(string codigo, string descricao, int aliquota, int quantidade, decimal valorUnitario)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Vender", codigo, descricao, aliquota, quantidade, valorUnitario);
            Item item = MontarItemBasico(codigo, descricao, aliquota.ToString(), 
                TipoQuantidade.Inteira, quantidade, Validacao.CasasDecimais(valorUnitario), 
                valorUnitario, TipoAcrescimoDesconto.Valor, 0);

            return (Vender(item));
        }

        /// <summary>
        /// Método para venda de item no cupom fiscal.
        /// </summary>
        /// <param name="codigo">Código do produto, com até 13 caracteres.</param>
        /// <param name="descricao">Descrição do produto, com até 29 caracteres.</param>
        /// <param name="aliquota">Alíquota do produto.</param>
        /// <param name="quantidade">Quantidade do produto, com até 7 digitos.</param>
        /// <param name="valorUnitario">Valor unitário do produto, com até 8 casas decimais e 14 dígitos no total. O ponto na separação das casas decimais é opcional (Ex.: 12345678,12345678 ou 12345678).</param>
        /// <param name="tipoDesconto">Tipo do desconto (percentual, valor).</param>
        /// <param name="valorDesconto">Valor do desconto.</param>        
        /// <returns>Objeto da classe <code>Pririro.Fiscal.ECF.CupomFiscal.Item</code> com as informações do item vendido.</returns>
        /// <seealso cref="Pririro.Fiscal.ECF.TipoAcrescimoDesconto" />
        public Item Vender(string codigo, string descricao, int aliquota, int quantidade,
                                decimal valorUnitario, TipoAcrescimoDesconto tipoDesconto, decimal valorDesconto)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Vender", codigo, descricao, aliquota,
                quantidade, valorUnitario, tipoDesconto, valorDesconto);

            Item item = MontarItemBasico(codigo, descricao, aliquota.ToString(), 
                TipoQuantidade.Inteira, quantidade, Validacao.CasasDecimais(valorUnitario), 
                valorUnitario, tipoDesconto, valorDesconto);

            return (Vender(item));
        }

        /// <summary>
        /// Registra venda no cupom fiscal atual.
        /// </summary>
        /// <param name="codigo">
        /// Código do produto ou serviço, com até 13 caracteres.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="descricao">
        /// Descrição do produto ou serviço, com até 29 caracteres. 
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="aliquota">
        /// Alíquota desejada.
        /// <br/>Uma alíquota inválida lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="tipoQuantidade">
        /// Tipo da quantidade (Inteiro, Decimal, Kilo).
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="quantidade">
        /// Quantidade. Máximo indicado na quantidade decimal.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="casasDecimais">
        /// Valores até 3 casas decimais para quantidade e até 8 casas decimais para valor unitário.<br/>
        /// Um parãmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="valorUnitario">
        /// Valor unitário do produto/serviço, com até 8 casas decimais e 14 dígitos no total, 
        /// o ponto na separação das casas decimais é opcional.<br/>
        /// Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="tipoDesconto">
        /// Tipo de desconto (Percentual/Valor).
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="valorDesconto">
        /// Valor do desconto.
        /// <br/>Um valor inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// <br/>Um valor fora da regra lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <returns>
        /// Objeto da classe <code>Pririro.Fiscal.ECF.CupomFiscal.Item</code> com as informações do item
        /// vendido.
        /// </returns>
        /// <seealso cref="ParametroInvalidoException" />
        /// <seealso cref="FiscalException" />
        /// <seealso cref="TipoQuantidade" />
        /// <seealso cref="TipoAcrescimoDesconto" />
        public Item Vender(string codigo, string descricao, string aliquota,
                               TipoQuantidade tipoQuantidade, decimal quantidade,
                               int casasDecimais, decimal valorUnitario,
                               TipoAcrescimoDesconto tipoDesconto, decimal valorDesconto)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Vender", codigo, descricao, aliquota,
                                       tipoQuantidade, quantidade, casasDecimais, valorUnitario,
                                       tipoDesconto, valorDesconto);

            Item item = MontarItemBasico(codigo, descricao, aliquota, tipoQuantidade, quantidade,
                                     casasDecimais, valorUnitario, tipoDesconto, valorDesconto);

            return (Vender(item));
        }

        /// <summary>
        /// Registra venda no cupom fiscal atual.
        /// </summary>
        /// <param name="codigo">
        /// Código do produto ou serviço, com até 13 caracteres.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="descricao">
        /// Descrição do produto ou serviço, com até 29 caracteres. 
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="aliquota">
        /// Alíquota desejada.
        /// <br/>Uma alíquota inválida lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="tipoQuantidade">
        /// Tipo da quantidade (Inteiro, Decimal, Kilo).
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="quantidade">
        /// Quantidade. Máximo indicado na quantidade decimal.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="casasDecimais">
        /// Valores até 3 casas decimais para quantidade e até 8 casas decimais para valor unitário.<br/>
        /// Um parãmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="valorUnitario">
        /// Valor unitário do produto/serviço, com até 8 casas decimais e 14 dígitos no total, 
        /// o ponto na separação das casas decimais é opcional.<br/>
        /// Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="tipoDesconto">
        /// Tipo de desconto (Percentual/Valor).
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="valorDesconto">
        /// Valor do desconto.
        /// <br/>Um valor inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// <br/>Um valor fora da regra lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="tipoAcrescimo">
        /// Tipo de Acrescimo (Percentual/Valor).
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="valorAcrescimo">
        /// Valor do Acrescimo.
        /// <br/>Um valor inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// <br/>Um valor fora da regra lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <returns>
        /// Objeto da classe <code>Pririro.Fiscal.ECF.CupomFiscal.Item</code> com as informações do item
        /// vendido.
        /// </returns>
        /// <seealso cref="ParametroInvalidoException" />
        /// <seealso cref="FiscalException" />
        /// <seealso cref="TipoQuantidade" />
        /// <seealso cref="TipoAcrescimoDesconto" />
        public Item Vender(string codigo, string descricao, string aliquota,
                               TipoQuantidade tipoQuantidade, decimal quantidade,
                               int casasDecimais, decimal valorUnitario,
                               TipoAcrescimoDesconto tipoDesconto, decimal valorDesconto,
                               TipoAcrescimoDesconto tipoAcrescimo, decimal valorAcrescimo)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Vender", codigo, descricao, aliquota,
                                       tipoQuantidade, quantidade, casasDecimais, valorUnitario,
                                       tipoDesconto, valorDesconto, tipoAcrescimo, valorAcrescimo);

            // An ItemExtendido makes Vender use the extended command, which also carries the
            // surcharge.
            ItemExtendido item = new ItemExtendido();
            item.Codigo = codigo;
            item.Descricao = descricao;
            item.Aliquota = aliquota;
            item.TipoQuantidade = tipoQuantidade;
            item.Quantidade = quantidade;
            item.CasasDecimais = casasDecimais;
            item.ValorUnitario = valorUnitario;
            item.TipoDesconto = tipoDesconto;
            item.ValorDesconto = valorDesconto;
            item.ValorAcrescimo = valorAcrescimo;
            item.TipoAcrescimo = tipoAcrescimo;

            return (Vender(item));
        }

        #endregion

        #region métodos de cancelamento

        /// <summary>
        /// Cancela o último item inserido. Pode ser chamado mais de uma vez para
        /// cancelar itens sucessivamente.
        /// </summary>
        /// <returns>Objeto da classe <code>Pririro.Fiscal.ECF.CupomFiscal.Item</code> contendo as
        /// informações do item cancelado.</returns>
        /// <seealso cref="Item" />
        /// <seealso cref="IniciarFechamento" />
        /// <seealso cref="Fechar" />
        public Item CancelarItem()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarItem");
            ImpressoraFiscal.Logger.SkipClosing = true;

            if (!comunicacao.ConvenioNovo)
            {
                if ((status & StatusCupom.Aberto) == 0)
                    new StatusImpressora(0x6, 0, 1, 0x0008, PririroException.OrigemException.Cancelamento);
                if ((status & StatusCupom.Totalizado) > 0)
                    new StatusImpressora(0x6, 0, 1, 0x0040, PririroException.OrigemException.Cancelamento);
                if ((status & StatusCupom.SubTotalizado) > 0)
                    new StatusImpressora(0x6, 0, 1, 0x00AA, PririroException.OrigemException.Cancelamento);
            }

            Comando comando = new Comando(0x0D);
            comando.Origem = PririroException.OrigemException.Cancelamento;

            StatusImpressora stat = comunicacao.Envia(comando);

            // The item stays in itens marked as Cancelado, so the sequence numbers of later items
            // do not shift.
            Item item = itens.Peek();

            // When there is no local item, dirtyData makes SubTotal read from the printer from
            // then on.
            if (item != null)
            {
                item.SetarStatus(Item.StatusItem.Cancelado);
                totalVendido -= item.ValorTotal;
                ultimoItemCancelado = (Item)item.Clone();
                countersRefreshed = RefreshStatus.TodoMundo;
            }
            else
                dirtyData = true;

            SalvarEstadoCupom();
            stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            ImpressoraFiscal.Logger.SkipClosing = false;

            status |= StatusCupom.ItensCancelados;

            // Decremented even when no local item was found. ItensVendidos is cleared once no
            // valid item remains, while PermitidoCancelar stays set.
            numeroItensValidos--;

            if (numeroItensValidos <= 0)
                status &= ~StatusCupom.ItensVendidos;

            // Returns a copy of the last cancelled item. If none was found in this call, it is the
            // copy from an earlier cancellation, or null.
            return (ultimoItemCancelado);
        }

        /// <summary>
        /// Cancela o item indicado, pela posição. Após cancelar o último item ou o campo 
        /// parâmetro inválido, é lançada a exceção <code>ParametroInvalidoException</code>.
        /// </summary>
        /// <param name="numeroSeq">
        /// Número do item no cupom fiscal, a contar de 1 (um).
        /// </param>
        /// <returns>Objeto da classe <code>Pririro.Fiscal.ECF.CupomFiscal.Item</code> contendo as
        /// informações do item cancelado.</returns>
        /// <seealso cref="Item" />
        /// <seealso cref="ParametroInvalidoException" />
        public Item CancelarItem(int numeroSeq)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarItem", numeroSeq);
            ImpressoraFiscal.Logger.SkipClosing = true;

            if (!comunicacao.ConvenioNovo && (status & StatusCupom.Aberto) == 0)
                new StatusImpressora(0x6, 0, 1, 0x0008, PririroException.OrigemException.Venda);

            // The accepted range is 0..999, sent as 4 digits, e.g. 7 becomes "0007". The local
            // lookup is 1-based.
            if (numeroSeq < 0 || numeroSeq > 999)
                throw new ParametroInvalidoException(PririroException.OrigemException.Cancelamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            Comando comando = new Comando(0x1F);
            comando.Origem = PririroException.OrigemException.Cancelamento;
            comando.ParametrosEntrada = Conversoes.StringToArray(numeroSeq.ToString().PadLeft(4, '0'));

            StatusImpressora stat = comunicacao.Envia(comando);

            Item item = itens[numeroSeq - 1];

            if (item != null)
            {
                item.SetarStatus(Item.StatusItem.Cancelado);
                totalVendido -= item.ValorTotal;
                ultimoItemCancelado = (Item)item.Clone();
                countersRefreshed = RefreshStatus.TodoMundo;
            }
            else
                dirtyData = true;

            stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            SalvarEstadoCupom();
            ImpressoraFiscal.Logger.SkipClosing = false;

            status |= StatusCupom.ItensCancelados;

            numeroItensValidos--;

            if (numeroItensValidos <= 0)
                status &= ~StatusCupom.ItensVendidos;

            return (ultimoItemCancelado);
        }

        /// <summary>
        /// Cancela o item indicado, pela posição. Após cancelar o último item ou o campo 
        /// parâmetro inválido, é lançada a exceção <code>ParametroInvalidoException</code>.
        /// </summary>
        /// <param name="numeroSeq">
        /// Número do item no cupom fiscal, a contar de 1 (um).
        /// </param>
        /// <returns>Objeto da classe <code>Pririro.Fiscal.ECF.CupomFiscal.Item</code> contendo as
        /// informações do item cancelado.</returns>
        /// <seealso cref="Item" />
        /// <seealso cref="ParametroInvalidoException" />
        public Item CancelarItem(string numeroSeq)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarItem", numeroSeq);

            // A non-numeric or unparsable value raises FiscalException with
            // ERR_TAMANHO_INCOMPATIVEL, not ParametroInvalidoException.
            if (!Validacao.IsNumber(numeroSeq))
                throw new FiscalException(PririroException.OrigemException.Cancelamento, PririroException.CodigoErro.ERR_TAMANHO_INCOMPATIVEL);

            int val = 0;

            try
            {
                val = int.Parse(numeroSeq);
            }
            catch (Exception)
            {
                throw new FiscalException(PririroException.OrigemException.Cancelamento, PririroException.CodigoErro.ERR_TAMANHO_INCOMPATIVEL);
            }

            return (CancelarItem(val));
        }

        /// <summary>
        /// Cancela o item do cupom fiscal indicado.
        /// </summary>
        /// <param name="item">Um objeto Item a ser cancelado.</param>
        /// <returns>Objeto da classe <code>Pririro.Fiscal.ECF.CupomFiscal.Item</code> contendo as
        /// informações do item cancelado.</returns>
        /// <seealso cref="Item" />
        public Item CancelarItem(Item item)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarItem", item);
            return (CancelarItem(item.NumeroSequencial));
        }

        #endregion

        #region métodos de acréscimo / desconto de item

        /// <summary>
        /// Método para aumentar ou descontar.
        /// </summary>
        /// <param name="numeroSequencial">Número sequencial do item</param>
        /// <param name="valorAcresDesc">Valor de Acrescimo/Desconto</param>
        /// <param name="tipoOperacao">Tipo da Operação - Acrescimo/Desconto</param>
        /// <param name="tipo">Tipo do Acrescimo/Desconto</param>
        /// <returns>Item.</returns>
        public Item AcrescerDescontarItem(string numeroSequencial, TipoOperacao tipoOperacao,
                                            TipoAcrescimoDesconto tipo, decimal valorAcresDesc)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "AcrescerDescontarItem",
                        numeroSequencial, tipoOperacao, tipo, valorAcresDesc);

            // New convention only.
            if (!comunicacao.ConvenioNovo)
                throw new FiscalException(PririroException.OrigemException.AcrescimoDescontoItem, PririroException.CodigoErro.ERR_FNC_INC_COMP_PDV);

            // At most 3 digits, padded below, e.g. "5" becomes "005".
            if (numeroSequencial.Length > 3)
                throw new ParametroInvalidoException(PririroException.OrigemException.AcrescimoDescontoItem, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if (!Validacao.IsNumber(numeroSequencial))
                throw new ParametroInvalidoException(PririroException.OrigemException.AcrescimoDescontoItem, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);


            if (valorAcresDesc < 0)
                throw new ParametroInvalidoException(PririroException.OrigemException.AcrescimoDescontoItem, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);
            
            string strAcresDesc = "";

            Validacao val = new Validacao(truncamento, false);
            valorAcresDesc = val.FormataCasasDecimais(valorAcresDesc);

            // Percentages are sent in 4 characters, money values in 8.
            if (tipo == TipoAcrescimoDesconto.Percentual)
            {
                strAcresDesc = val.FormataValor(valorAcresDesc, 4);
            }
            else
            {
                strAcresDesc = val.FormataValor(valorAcresDesc, 8);
            }

            if (strAcresDesc.Length < 1 ||
                strAcresDesc.Length > (tipo == TipoAcrescimoDesconto.Percentual ? 4 : 8))
                throw new ParametroInvalidoException(PririroException.OrigemException.AcrescimoDescontoItem, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            numeroSequencial = numeroSequencial.PadLeft(3, '0');

            Comando comando = new Comando(0x5D);
            comando.Origem = PririroException.OrigemException.AcrescimoDescontoItem;

            // Payload: 'A' or 'D', the 3-digit sequence at offset 1, and the value from offset 4.
            byte[] parametros = new byte[(4 + strAcresDesc.Length)];

            parametros[0] =
                 (byte)((tipoOperacao == TipoOperacao.Acrescimo) ? 'A' : 'D');

            Conversoes.StringToArray(numeroSequencial).CopyTo(parametros, 1);
            Conversoes.StringToArray(strAcresDesc).CopyTo(parametros, 4);
            comando.ParametrosEntrada = parametros;

            StatusImpressora stat = comunicacao.Envia(comando);

            Item item = itens[(Convert.ToInt32(numeroSequencial) - 1)];

            if (item != null)
            {
                // The item's old total is taken out of totalVendido and its new total added back,
                // keeping totalVendido equal to the sum of live items.
                totalVendido -= item.ValorTotal;
                if (tipoOperacao == TipoOperacao.Acrescimo)
                {
                    item.Acrescer(tipo, valorAcresDesc);
                }
                else
                {
                    item.Descontar(tipo, valorAcresDesc);
                }

                totalVendido += item.ValorTotal;
                countersRefreshed = RefreshStatus.TodoMundo;
            }
            else
            {
                dirtyData = true;
            }

            stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            SalvarEstadoCupom();

            // A copy is returned, so callers cannot change the stored item.
            return (item == null ? null : (Item)item.Clone());
        }

        /// <summary>
        /// Método para acrescimo de item.
        /// </summary>
        /// <param name="numeroSequencial">Número sequencial do item</param>
        /// <param name="valor">Valor</param>
        /// <param name="tipo">Tipo</param>
        /// <returns>Item</returns>
        public Item AcrescerItem(int numeroSequencial, TipoAcrescimoDesconto tipo, decimal valor)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "AcrescerItem", numeroSequencial, tipo, valor);
            return (AcrescerDescontarItem(numeroSequencial.ToString(), TipoOperacao.Acrescimo, tipo, valor));
        }

        /// <summary>
        /// Método para acrescimo de item.
        /// </summary>
        /// <param name="item">Item da venda</param>
        /// <param name="tipo">Tipo</param>
        /// <param name="valor">Valor</param>
        /// <returns>Item</returns>
        public Item AcrescerItem(Item item, TipoAcrescimoDesconto tipo, decimal valor)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "AcrescerItem", item, tipo, valor);
            return (AcrescerDescontarItem(item.NumeroSequencial.ToString(), TipoOperacao.Acrescimo, tipo, valor));
        }

        /// <summary>
        /// Método para desconto de item.
        /// </summary>
        /// <param name="numeroSequencial">Número sequencial do item</param>
        /// <param name="valor">Valor</param>
        /// <param name="tipo">Tipo</param>
        /// <returns>Item</returns>
        public Item DescontarItem(int numeroSequencial, TipoAcrescimoDesconto tipo, decimal valor)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "DescontarItem", numeroSequencial, tipo, valor);

            return (AcrescerDescontarItem(numeroSequencial.ToString(), TipoOperacao.Desconto, tipo, valor));
        }


        /// <summary>
        /// Método para desconto de item.
        /// </summary>
        /// <param name="item">Item da venda</param>
        /// <param name="tipo">Tipo</param>
        /// <param name="valor">Valor</param>
        /// <returns>Item</returns>
        public Item DescontarItem(Item item, TipoAcrescimoDesconto tipo, decimal valor)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "DescontarItem", item, tipo, valor);
            return (AcrescerDescontarItem(item.NumeroSequencial.ToString(), TipoOperacao.Desconto, tipo, valor));
        }

        #endregion

        #region métodos de acrescimo / desconto de subtotal

        /// <summary>
        /// Records a subtotal surcharge or discount. Percentages are sent as 4 digits with 'A' or
        /// 'D', money values as 14 digits with 'a' or 'd'. Under the new convention the command is
        /// sent at once. Under the old one only local checks run, and Totalizar sends the value
        /// later. Each call replaces the stored value and type for that operation instead of adding
        /// to them.
        /// </summary>
        public void AcrescerDescontarSubTotal(TipoOperacao tipoOperacao,
                                            TipoAcrescimoDesconto tipo, decimal valorAcresDesc)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "AcrescerDescontarSubTotal",
                                                tipoOperacao, tipo, valorAcresDesc);
            if (valorAcresDesc < 0)
                throw new ParametroInvalidoException(PririroException.OrigemException.AcrescimoDescontoItem, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            Validacao val = new Validacao(truncamento, false);
            valorAcresDesc = val.FormataCasasDecimais(valorAcresDesc);
            string valor = "";

            if (tipo == TipoAcrescimoDesconto.Percentual)
                valor = val.FormataValor(valorAcresDesc, 4);
            else
                valor = val.FormataValor(valorAcresDesc, 14);

            if (valor == null)
                throw new ParametroInvalidoException(PririroException.OrigemException.AcrescimoDescontoItem, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if (valor.Length < 1 ||
                valor.Length >
                    (tipo == TipoAcrescimoDesconto.Percentual ? 4 : 14))
                throw new ParametroInvalidoException(PririroException.OrigemException.AcrescimoDescontoItem, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            byte operacao;

            if (tipo == TipoAcrescimoDesconto.Percentual)
            {
                operacao = (byte)((tipoOperacao == TipoOperacao.Acrescimo) ? 'A' : 'D');
            }
            else
            {
                operacao = (byte)((tipoOperacao == TipoOperacao.Acrescimo) ? 'a' : 'd');
            }

            StatusImpressora stat;
            if (comunicacao.ConvenioNovo)
            {
                Comando comando = new Comando(0x68);
                comando.Origem = PririroException.OrigemException.AcrescimoDescontoSubTotal;

                byte[] parametros = new byte[(1 + valor.Length)];

                parametros[0] = operacao;
                Conversoes.StringToArray(valor).CopyTo(parametros, 1);
                comando.ParametrosEntrada = parametros;

                stat = comunicacao.Envia(comando);

                countersRefreshed = RefreshStatus.TodoMundo;
            }
            else
            {
                if ((status & StatusCupom.Totalizado) != 0)
                    new StatusImpressora(0x6, 0, 1, 0x0040, PririroException.OrigemException.AcrescimoDescontoSubTotal);

                if ((status & StatusCupom.SubTotalizado) == 0)
                    new StatusImpressora(0x6, 0, 1, 0x00AB, PririroException.OrigemException.AcrescimoDescontoSubTotal);

                if (tipoOperacao == TipoOperacao.Acrescimo)
                {
                    // The old convention allows one surcharge and one discount per cupom, and a
                    // zero value is refused.
                    if (acrescimoSubTotal > 0)
                        new StatusImpressora(0x6, 0, 1, 0x00AC, PririroException.OrigemException.AcrescimoDescontoSubTotal);
                    else if (valorAcresDesc == 0)
                        new StatusImpressora(0x6, 0, 1, 0x00AE, PririroException.OrigemException.AcrescimoDescontoSubTotal);
                }
                else
                {
                    if (descontoSubTotal > 0)
                        new StatusImpressora(0x6, 0, 1, 0x00AD, PririroException.OrigemException.AcrescimoDescontoSubTotal);
                    else if (valorAcresDesc == 0)
                        new StatusImpressora(0x6, 0, 1, 0x00AF, PririroException.OrigemException.AcrescimoDescontoSubTotal);
                }

                // No command is sent under the old convention. This status serves only for
                // AdicionaStatus below.
                stat = new StatusImpressora(0x6, 0, 0, PririroException.OrigemException.AcrescimoDescontoSubTotal);
            }

            // Under the old convention the caches are not marked here, because SubTotal ignores
            // the adjustments until Totalizar sets Totalizado and marks them.
            if (tipoOperacao == TipoOperacao.Acrescimo)
            {
                tipoAcrescimoSubTotal = tipo;
                acrescimoSubTotal = valorAcresDesc;
            }
            else
            {
                tipoDescontoSubTotal = tipo;
                descontoSubTotal = valorAcresDesc;
            }


            stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            SalvarEstadoCupom();
        }

        /// <summary>
        /// Acresce valor no subtotal. O método deve ser chamado depois de fechar todos os
        /// itens da venda e antes do fechamento do cupom fiscal. Podem ser chamados
        /// sucessivos acréscimos, o que gera diversos acréscimos em apenas um item da tributação.
        /// Na tributação será acrescentado na descrição do item: "ACRESCIMO SUBTOTAL".
        /// </summary>
        /// <param name="tipo">Tipo do valor do Acrescimo (percentual ou em valor).</param>
        /// <param name="valor">Valor do Acrescimo</param>
        /// <seealso cref="TipoAcrescimoDesconto" />
        public void AcrescerSubTotal(TipoAcrescimoDesconto tipo, decimal valor)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "AcrescerSubTotal", tipo, valor);
            AcrescerDescontarSubTotal(TipoOperacao.Acrescimo, tipo, valor);
        }

        /// <summary>
        /// Desconta valor no subtotal. O método deve ser chamado depois de fechar todos os
        /// itens da venda e antes do fechamento do cupom fiscal. Podem ser chamados
        /// sucessivos descontos, o que gera diversos prejuízos em apenas um item da tributação.
        /// Na tributação será acrescentado na descrição do item: "DESCONTO SUBTOTAL".
        /// </summary>
        /// <param name="tipo">Tipo do valor do desconto (percentual ou em valor).</param>
        /// <param name="valor">Valor do desconto</param>
        /// <seealso cref="TipoAcrescimoDesconto" />
        public void DescontarSubTotal(TipoAcrescimoDesconto tipo, decimal valor)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "DescontarSubTotal", tipo, valor);
            AcrescerDescontarSubTotal(TipoOperacao.Desconto, tipo, valor);
        }

        #endregion

        #region métodos de cancelar de acréscimo / desconto de item

        public Item CancelarAcrescimoDescontoItem(string numeroSequencial, TipoOperacao tipoOperacao)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarAcrescimoDescontoItem",
                                                    numeroSequencial, tipoOperacao);

            if (!comunicacao.ConvenioNovo)
                throw new FiscalException(PririroException.OrigemException.CancelarAcrescimoDescontoItem, PririroException.CodigoErro.ERR_FNC_INC_COMP_PDV);

            if (numeroSequencial.Length > 3)
                throw new ParametroInvalidoException(PririroException.OrigemException.CancelarAcrescimoDescontoItem, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            if (!Validacao.IsNumber(numeroSequencial))
                throw new ParametroInvalidoException(PririroException.OrigemException.CancelarAcrescimoDescontoItem, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            // Example: removing the discount of item 5 sends "D005".
            string parametro =
                tipoOperacao == TipoOperacao.Acrescimo ? "A" : "D";

            parametro += numeroSequencial.PadLeft(3, '0');

            Comando comando = new Comando(0x72, parametro);
            comando.Origem = PririroException.OrigemException.CancelarAcrescimoDescontoItem;

            StatusImpressora stat = comunicacao.Envia(comando);

            Item item = itens[(Convert.ToInt32(numeroSequencial) - 1)];

            if (item != null)
            {
                totalVendido -= item.ValorTotal;
                if (tipoOperacao == TipoOperacao.Acrescimo)
                {
                    item.CancelarAcrescimo();
                }
                else
                {
                    item.CancelarDesconto();
                }

                totalVendido += item.ValorTotal;
                countersRefreshed = RefreshStatus.TodoMundo;
            }
            else
            {
                dirtyData = true;
            }

            stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            SalvarEstadoCupom();

            return (item == null ? null : (Item)item.Clone());
        }

        /// <summary>
        /// Cancela acréscimo para o item do cupom fiscal indicado pelo índice (a partir de 1).
        /// </summary>
        /// <param name="numeroSequencial">Número sequencial do item</param>
        /// <returns>Item.</returns>
        public Item CancelarAcrescimoItem(string numeroSequencial)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarAcrescimoItem", numeroSequencial);

            return (CancelarAcrescimoDescontoItem(numeroSequencial, TipoOperacao.Acrescimo));
        }

        /// <summary>
        /// Cancela acréscimo para o item do cupom fiscal indicado pelo índice (a partir de 1).
        /// </summary>
        /// <param name="numeroSequencial">Número sequencial do item</param>
        /// <returns>Item.</returns>
        public Item CancelarAcrescimoItem(int numeroSequencial)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarAcrescimoItem", numeroSequencial);

            return (CancelarAcrescimoDescontoItem(numeroSequencial.ToString(), TipoOperacao.Acrescimo));
        }

        /// <summary>
        /// Cancela acréscimo para o item do cupom fiscal indicado.
        /// </summary>
        /// <param name="item">Item da venda</param>
        /// <returns>Item.</returns>
        public Item CancelarAcrescimoItem(Item item)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarAcrescimoItem", item);

            return (CancelarAcrescimoDescontoItem(item.NumeroSequencial.ToString(), TipoOperacao.Acrescimo));
        }

        /// <summary>
        /// Cancela desconto para o item do cupom fiscal indicado pelo índice (a partir de 1).
        /// </summary>
        /// <param name="numeroSequencial">Número sequencial do item</param>
        /// <returns>Item.</returns>
        public Item CancelarDescontoItem(string numeroSequencial)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarDescontoItem", numeroSequencial);

            return (CancelarAcrescimoDescontoItem(numeroSequencial, TipoOperacao.Desconto));
        }

        /// <summary>
        /// Cancela desconto para o item do cupom fiscal indicado pelo índice (a partir de 1).
        /// </summary>
        /// <param name="numeroSequencial">Número sequencial do item</param>
        /// <returns>Item.</returns>
        public Item CancelarDescontoItem(int numeroSequencial)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarDescontoItem", numeroSequencial);

            return (CancelarAcrescimoDescontoItem(numeroSequencial.ToString(), TipoOperacao.Desconto));
        }

        /// <summary>
        /// Cancela desconto para o item do cupom fiscal indicado.
        /// </summary>
        /// <param name="item">Item da venda</param>
        /// <returns>Item.</returns>
        public Item CancelarDescontoItem(Item item)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarDescontoItem", item);

            return (CancelarAcrescimoDescontoItem(item.NumeroSequencial.ToString(), TipoOperacao.Desconto));
        }

        #endregion

        #region métodos de cancelar acréscimo / desconto de subtotal

        /// <summary>
        /// Cancela acrécimo ou desconto no subtotal.
        /// </summary>
        /// <param name="tipoOperacao">Tipo da operação (Acrescimo/Desconto)</param>
        public void CancelarAcrescimoDescontoSubTotal(TipoOperacao tipoOperacao)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarAcrescimoDescontoSubTotal", tipoOperacao);

            StatusImpressora stat;
            if (comunicacao.ConvenioNovo)
            {
                Comando comando = new Comando(0x69,
                        (byte)((tipoOperacao == TipoOperacao.Acrescimo) ? 'A' : 'D'));
                comando.Origem = PririroException.OrigemException.CancelarAcrescimoDescontoSubTotal;
                
                stat = comunicacao.Envia(comando);

                countersRefreshed = RefreshStatus.TodoMundo;
            }
            else
            {
                if ((status & StatusCupom.Totalizado) != 0)
                    new StatusImpressora(0x6, 0, 1, 0x0040, PririroException.OrigemException.CancelarAcrescimoDescontoSubTotal);

                if ((status & StatusCupom.SubTotalizado) == 0)
                    new StatusImpressora(0x6, 0, 1, 0x00AB, PririroException.OrigemException.CancelarAcrescimoDescontoSubTotal);

                if (tipoOperacao == TipoOperacao.Acrescimo)
                {
                    // The old convention requires an existing value before it can be cancelled.
                    if (acrescimoSubTotal == 0)
                        new StatusImpressora(0x6, 0, 1, 0x00B0, PririroException.OrigemException.CancelarAcrescimoDescontoSubTotal);
                }
                else
                {
                    if (descontoSubTotal == 0)
                        new StatusImpressora(0x6, 0, 1, 0x00B0, PririroException.OrigemException.CancelarAcrescimoDescontoSubTotal);
                }

                stat = new StatusImpressora(0x6, 0, 0, PririroException.OrigemException.CancelarAcrescimoDescontoSubTotal);
                stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            }

            // Only the value is reset; the type keeps its last setting.
            if (tipoOperacao == TipoOperacao.Acrescimo)
            {
                acrescimoSubTotal = 0;
            }
            else
            {
                descontoSubTotal = 0;
            }

            stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            SalvarEstadoCupom();
        }

        /// <summary>
        /// Cancela acrécimo no subtotal.
        /// </summary>
        public void CancelarAcrescimoSubTotal()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarAcrescimoSubTotal");
            CancelarAcrescimoDescontoSubTotal(TipoOperacao.Acrescimo);
        }

        /// <summary>
        /// Cancela desconto no subtotal.
        /// </summary>
        public void CancelarDescontoSubTotal()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "CancelarDescontoSubTotal");
            CancelarAcrescimoDescontoSubTotal(TipoOperacao.Desconto);
        }

        #endregion

        #region métodos de subtotalização

        /// <summary>
        /// Faz o subtotal do cupom fiscal atual.
        /// </summary>
        public void SubTotalizar()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "SubTotalizar");
            ImpressoraFiscal.Logger.SkipClosing = true;

            StatusImpressora stat;
            if (comunicacao.ConvenioNovo)
            {
                Comando comando = new Comando(0x67);
                comando.Origem = PririroException.OrigemException.SubTotalizando;

                stat = comunicacao.Envia(comando);
            }
            else
            {
                // The old convention sends nothing. Its local checks require an open cupom with
                // sold items that is not yet subtotalized or totalized.
                if ((status & StatusCupom.Totalizado) != 0)
                    new StatusImpressora(0x6, 0, 1, 0x0040, PririroException.OrigemException.SubTotalizando);
                if ((status & StatusCupom.SubTotalizado) != 0)
                    new StatusImpressora(0x6, 0, 1, 0x00AA, PririroException.OrigemException.SubTotalizando);
                if ((status & StatusCupom.Aberto) == 0)
                    new StatusImpressora(0x6, 0, 1, 0x0008, PririroException.OrigemException.SubTotalizando);
                if ((status & StatusCupom.ItensVendidos) == 0)
                    new StatusImpressora(0x6, 0, 1, 0x0011, PririroException.OrigemException.SubTotalizando);

                stat = new StatusImpressora(0x6, 0, 0, PririroException.OrigemException.SubTotalizando);
                stat.AdicionaStatus(StatusImpressora.InfoStatus.CupomFiscalAberto);
            }

            status |= StatusCupom.SubTotalizado;
            SalvarEstadoCupom();
            ImpressoraFiscal.Logger.SkipClosing = false;
        }

        /// <summary>
        /// Faz a totalização do cupom fiscal. A totalização somente pode ser feita após a subtotalização ter sido realizada.
        /// <remarks>
        /// Se for totalizado com desconto/acréscimo em subtotal são necessários 2 campos no cupom fiscal.
        /// </remarks>
        /// </summary>
        public void Totalizar()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Totalizar");
            ImpressoraFiscal.Logger.SkipClosing = true;

            if (comunicacao.ConvenioNovo)
            {
                // Under the new convention the adjustments were already sent when they were
                // recorded, so only the totalize command is needed.
                Comando comando = new Comando(0x6A);
                comando.Origem = PririroException.OrigemException.Totalizando;

                StatusImpressora stat = comunicacao.Envia(comando);
            }
            else
            {
                if ((status & StatusCupom.Totalizado) != 0)
                    new StatusImpressora(0x6, 0, 1, 0x0040, PririroException.OrigemException.Cancelamento);
                if ((status & StatusCupom.SubTotalizado) == 0)
                    new StatusImpressora(0x6, 0, 1, 0x00AB, PririroException.OrigemException.Totalizando);

                char tipoDescAcres;
                string valorDescAcres = "";

                // With both a surcharge and a discount set, only one net value can be sent. Each
                // one is converted to money on the current SubTotal, and the sign of the
                // difference picks 'a' or 'd'. Totalizado is not yet set here, so under the old
                // convention SubTotal does not include the adjustments. Example: SubTotal 100.00
                // with a 10 percent surcharge and a 15.00 discount gives 10.00 − 15.00 = −5.00,
                // sent as 'd' with "00000000000500".
                if (descontoSubTotal != 0 && acrescimoSubTotal != 0)
                {
                    decimal subTotal = SubTotal;
                    decimal descAcres = 0;

                    //Aplicando Acrescimo
                    if (tipoAcrescimoSubTotal == TipoAcrescimoDesconto.Percentual)
                    {
                        descAcres = (subTotal * acrescimoSubTotal) / 100;
                    }
                    else
                    {
                        descAcres = acrescimoSubTotal;
                    }

                    descAcres = Validacao.FormataCasasDecimais(descAcres, truncamento, false);

                    //Aplicando Desconto
                    if (tipoDescontoSubTotal == TipoAcrescimoDesconto.Percentual)
                    {
                        descAcres -= Validacao.FormataCasasDecimais((subTotal * descontoSubTotal) / 100, truncamento, false);
                    }
                    else
                    {
                        descAcres -= Validacao.FormataCasasDecimais(descontoSubTotal, truncamento, false);
                    }

                    if (descAcres < 0)
                    {
                        tipoDescAcres = 'd';
                        descAcres = descAcres * (-1);
                    }
                    else
                    {
                        tipoDescAcres = 'a';
                    }

                    descAcres = Validacao.FormataCasasDecimais(descAcres, truncamento, false);

                    // "{0:#0.00}" gives two decimals and no group separator. Removing both ',' and
                    // '.' then leaves the value in cents under any culture. Example: 5.00 becomes
                    // "500" and is padded to 14 digits.
                    valorDescAcres = String.Format("{0:#0.00}",descAcres);
                    valorDescAcres = valorDescAcres.Replace(",", "");
                    valorDescAcres = valorDescAcres.Replace(".", "");
                    valorDescAcres = valorDescAcres.PadLeft(14, '0');
                }
                else if (descontoSubTotal != 0)
                {
                    // A percentage is sent in 4 digits with an uppercase letter: 2.5 becomes
                    // "2.50", then "250", then "0250". A money value is sent in 14 digits with a
                    // lowercase letter.
                    if (tipoDescontoSubTotal == TipoAcrescimoDesconto.Percentual)
                    {
                        tipoDescAcres = 'D';
                        valorDescAcres = String.Format("{0:#0.00}",descontoSubTotal);
                        valorDescAcres = valorDescAcres.Replace(",", "");
                        valorDescAcres = valorDescAcres.Replace(".", "");
                        valorDescAcres = valorDescAcres.PadLeft(4, '0');
                    }
                    else
                    {
                        tipoDescAcres = 'd';
                        valorDescAcres = String.Format("{0:#0.00}",descontoSubTotal);
                        valorDescAcres = valorDescAcres.Replace(",", "");
                        valorDescAcres = valorDescAcres.Replace(".", "");
                        valorDescAcres = valorDescAcres.PadLeft(14, '0');
                    }
                }
                else
                {
                    // This branch also runs when neither adjustment is set, and then it sends a
                    // zero surcharge.
                    if (tipoAcrescimoSubTotal == TipoAcrescimoDesconto.Percentual)
                    {
                        tipoDescAcres = 'A';
                        valorDescAcres = String.Format("{0:#0.00}",acrescimoSubTotal);
                        valorDescAcres = valorDescAcres.Replace(",", "");
                        valorDescAcres = valorDescAcres.Replace(".", "");
                        valorDescAcres = valorDescAcres.PadLeft(4, '0');
                    }
                    else
                    {
                        tipoDescAcres = 'a';
                        valorDescAcres = String.Format("{0:#0.00}",acrescimoSubTotal);
                        valorDescAcres = valorDescAcres.Replace(",", "");
                        valorDescAcres = valorDescAcres.Replace(".", "");
                        valorDescAcres = valorDescAcres.PadLeft(14, '0');
                    }
                }

                Comando comando = new Comando(0x20, tipoDescAcres.ToString() + valorDescAcres);
                comando.Origem = PririroException.OrigemException.Totalizando;
                comunicacao.Envia(comando);

                // The adjustments now count in SubTotal, so every cached figure is marked for
                // rebuild.
                countersRefreshed = RefreshStatus.TodoMundo;
            }

            // Totalizado is added to the existing flags rather than replacing them.
            status |= StatusCupom.Totalizado;
            SalvarEstadoCupom();
            ImpressoraFiscal.Logger.SkipClosing = false;
        }

        #endregion

        #region métodos para fechamento / pagamento do cupom fiscal

        /// <summary>
        /// Primeiro método chamado para fechar um cupom fiscal. Este método faz automaticamente o subtotal e a
        /// totalização caso ainda não tenha sido realizado. Depois de executado, o método
        /// <code>EfetuarPagamento</code> deve ser chamado para cada forma de pagamento. Ao chamar
        /// <code>TerminarFechamento</code> depois de realizados todos os pagamentos necessários
        /// deverá ser possível fechar o Cupom Fiscal.
        /// </summary>
        /// <param name="tipoOperacao">
        /// Tipo de operação (Acrescimo/Desconto Item/SubTotal)
        /// </param>
        /// <param name="tipo">
        /// Tipo do Acrescimo/Desconto (Valor/Percentual)
        /// </param>
        /// <param name="valorAcresDesc">
        /// Valor do Acréscimo/Decréscimo desejado. Em caso de valor fora da regra, a exceção 
        /// <code>FiscalException</code>
        /// é lançada. Em caso de valor inválido, a exceção <code>ParametroInvalidoException</code> é lançada.
        /// </param>
        /// <seealso cref="FiscalException" />
        /// <seealso cref="ParametroInvalidoException" />
        public void IniciarFechamento(TipoOperacao tipoOperacao,
                                        TipoAcrescimoDesconto tipo, decimal valorAcresDesc)
        {
            // Sends the subtotal adjustment and the totalization in a single 0x20 command and sets
            // both SubTotalizado and Totalizado. Fechar therefore skips its own SubTotalizar and
            // Totalizar afterwards. A percentage must format to exactly 4 characters and a money
            // value to exactly 14.
            ImpressoraFiscal.Logger.LogMethod(this, "IniciarFechamento", tipoOperacao, tipo, valorAcresDesc);
          
            if (valorAcresDesc < 0)
                throw new ParametroInvalidoException(PririroException.OrigemException.IniciarFechamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            Validacao val = new Validacao(truncamento, false);
            valorAcresDesc = val.FormataCasasDecimais(valorAcresDesc);

            string valor = "";
            // This initial cast is always overwritten below.
            char operacao = (char)tipoOperacao;

            if (tipo == TipoAcrescimoDesconto.Percentual)
            {
                valor = val.FormataValor(valorAcresDesc, 4);

                if (valor.Length != 4)
                    throw new ParametroInvalidoException(PririroException.OrigemException.IniciarFechamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

                if (tipoOperacao == TipoOperacao.Acrescimo)
                    operacao = 'A';
                else
                    operacao = 'D';
            }
            else
            {
                valor = val.FormataValor(valorAcresDesc);

                if (valor.Length != 14)
                    throw new ParametroInvalidoException(PririroException.OrigemException.IniciarFechamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

                if (tipoOperacao == TipoOperacao.Acrescimo)
                    operacao = 'a';
                else
                    operacao = 'd';
            }

            Comando comando = new Comando(0x20, operacao.ToString() + valor);
            comando.Origem = PririroException.OrigemException.IniciarFechamento;

            comunicacao.Envia(comando);

            status |= StatusCupom.SubTotalizado;
            status |= StatusCupom.Totalizado;

            if (tipoOperacao == TipoOperacao.Acrescimo)
            {
                tipoAcrescimoSubTotal = tipo;
                acrescimoSubTotal = valorAcresDesc;
            }
            else
            {
                tipoDescontoSubTotal = tipo;
                descontoSubTotal = valorAcresDesc;
            }

            countersRefreshed = RefreshStatus.TodoMundo;
            SalvarEstadoCupom();
        }

        /// <summary>
        /// Método para acrescimo e desconto.
        /// </summary>
        /// <param name="tipoAcrescimoDesconto">Tipo do Acrescimo e Desconto (Valor/Percentual)</param>
        /// <param name="valorAcrescimo">Valor do Acrescimo</param>
        /// <param name="valorDesconto">Valor do Desconto</param>
        public void IniciarFechamento(TipoAcrescimoDesconto tipoAcrescimoDesconto, decimal valorAcrescimo, decimal valorDesconto)
        {
            // New convention only. Sends the surcharge and then the discount after 't' (money, 14
            // digits each) or 'T' (percent, 4 digits each). Both adjustments take the same type.
            ImpressoraFiscal.Logger.LogMethod(this, "IniciarFechamento", tipoAcrescimoDesconto, valorAcrescimo, valorDesconto);

            if (!comunicacao.ConvenioNovo)
                throw new FiscalException(PririroException.OrigemException.IniciarFechamento, PririroException.CodigoErro.ERR_FNC_INC_COMP_PDV);

            if (valorAcrescimo < 0 || valorDesconto < 0)
                throw new ParametroInvalidoException(PririroException.OrigemException.IniciarFechamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);

            Validacao val = new Validacao(truncamento, false);
            // Zero values skip FormataCasasDecimais but are still formatted to full width.
            if (valorAcrescimo > 0)
                valorAcrescimo = val.FormataCasasDecimais(valorAcrescimo);
            if (valorDesconto > 0)
                valorDesconto = val.FormataCasasDecimais(valorDesconto);

            string valorDesc = "";
            string valorAcres = "";
            char tipoDescAcres = 't';

            if (tipoAcrescimoDesconto == TipoAcrescimoDesconto.Percentual)
            {
                valorDesc = val.FormataValor(valorDesconto, 4);
                if (valorDesc.Length != 4)
                {
                    throw new ParametroInvalidoException(PririroException.OrigemException.IniciarFechamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);
                }

                valorAcres = val.FormataValor(valorAcrescimo, 4);
                if (valorAcres.Length != 4)
                {
                    throw new ParametroInvalidoException(PririroException.OrigemException.IniciarFechamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);
                }

                tipoDescAcres = 'T';
            }
            else
            {
                valorDesc = val.FormataValor(valorDesconto);
                if (valorDesc.Length != 14)
                {
                    throw new ParametroInvalidoException(PririroException.OrigemException.IniciarFechamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);
                }

                valorAcres = val.FormataValor(valorAcrescimo);
                if (valorAcres.Length != 14)
                {
                    throw new ParametroInvalidoException(PririroException.OrigemException.IniciarFechamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS);
                }

                tipoDescAcres = 't';
            }

            Comando comando = new Comando(0x20, tipoDescAcres.ToString() + valorAcres + valorDesc);
            comando.Origem = PririroException.OrigemException.IniciarFechamento;

            comunicacao.Envia(comando);

            status |= StatusCupom.SubTotalizado;
            status |= StatusCupom.Totalizado;

            countersRefreshed = RefreshStatus.TodoMundo;

            tipoAcrescimoSubTotal = tipoDescontoSubTotal = tipoAcrescimoDesconto;
            acrescimoSubTotal = valorAcrescimo;
            descontoSubTotal = valorDesconto;

            SalvarEstadoCupom();
        }

        /// <summary>
        /// Efetua um pagamento no cupom fiscal atual.
        /// </summary>
        /// <param name="forma">
        /// Descrição da forma de pagamento.
        /// Caso seja inválida, é lançada a exceção FiscalException.
        /// </param>
        /// <param name="valorPagamento">
        /// Valor a ser pago.
        /// </param>
        /// <param name="descricao">
        /// Descrição para a forma de pagamento efetuado.
        /// Caso seja inválido, é lancada a exceção ParametroInvalidoException
        /// </param>
        /// <param name="isIndex">Indica se o tipo de pagamento é index</param>
        /// <param name="parcelas">Número sequência da parcela</param>
        /// <returns>Valor a ser pago restante no cupom. Caso não haja problemas deve retornar 
        /// 0 caso algum erro ocorra no pagamento. Caso o valor já tenha sido pago retorna o 
        /// valor de troco.
        /// </returns>
        private decimal EfetuarPagamentoGeral(string forma, decimal valorPagamento, 
                                                string descricao, int parcelas, bool isIndex)
        {
            // Common path for every EfetuarPagamento overload. It rejects an empty form,
            // installments outside 0..99, a description over 80 characters and a negative value.
            ImpressoraFiscal.Logger.SkipClosing = true;

            if (forma == null || forma.Length == 0)
                throw new ParametroInvalidoException(PririroException.OrigemException.EfetuarPagamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS, "Forma Invalida");

            if (parcelas < 0 || parcelas > 99)
                throw new ParametroInvalidoException(PririroException.OrigemException.EfetuarPagamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS, "Parcelas Inválidas");

            if (descricao != null && descricao.Length > 80)
                throw new ParametroInvalidoException(PririroException.OrigemException.EfetuarPagamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS, "Descrição inválida");

            if (valorPagamento < 0)
                throw new ParametroInvalidoException(PririroException.OrigemException.EfetuarPagamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS, "Valor Invalido");

            // The old convention accepts no installments and requires a totalized cupom.
            if (!comunicacao.ConvenioNovo)
            {
                if (parcelas > 0)
                    throw new FiscalException(PririroException.OrigemException.EfetuarPagamento, PririroException.CodigoErro.ERR_FNC_INC_COMP_PDV);

                // Under the old convention a payment requires Totalizado.
                if ((status & StatusCupom.Totalizado) == 0)
                    new StatusImpressora(0x6, 0, 1, 0x0017, PririroException.OrigemException.EfetuarPagamento);
            }

            Validacao val = new Validacao(truncamento, false);
            valorPagamento = val.FormataCasasDecimais(valorPagamento);

            // The value must format to exactly 14 characters.
            string valPg = val.FormataValor(valorPagamento, 14);

            if (valPg.Length != 14)
                throw new ParametroInvalidoException(PririroException.OrigemException.EfetuarPagamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS, "Valor Invalido");

            string indice = "01";

            // "DINHEIRO", in any letter case, maps to index "01" without a lookup. Any other
            // description is resolved through BuscarIndiceForma.
            if (!isIndex)
            {
                if (forma.ToUpper().CompareTo("DINHEIRO") != 0)
                    indice = BuscarIndiceForma(forma);
            }
            else
            {
                // Example: index 3 becomes "03". The accepted range is 1..20 under the new
                // convention and 1..50 under the old one, and the index must exist in the
                // printer's list.
                indice = forma.PadLeft(2, '0');
                int index = 0;

                try
                {
                    index = Int32.Parse(indice);
                }
                catch (Exception e)
                {
                    throw new ParametroInvalidoException(PririroException.OrigemException.EfetuarPagamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS, "Indíce Forma Pagamento Invalida", e);
                }

                if (index < 1 || index > (comunicacao.ConvenioNovo ? 20 : 50))
                    throw new ParametroInvalidoException(PririroException.OrigemException.EfetuarPagamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS, "Indíce Forma Pagamento Invalida");

                if (formasPagamento == null)
                    formasPagamento = printer.Informacao.FormasPagamento;

                bool parcela = false;

                foreach (Pririro.Fiscal.ECF.Informacoes.FormaPagamento formaPagamento in formasPagamento)
                {
                    if (indice == formaPagamento.indice.ToString().PadLeft(2, '0'))
                    {
                        parcela = true;
                        // For a payment by index, the stored record uses the printer's
                        // description.
                        forma = formaPagamento.Descricao;
                        break;
                    }
                }

                if (!parcela)
                    throw new ParametroInvalidoException(PririroException.OrigemException.EfetuarPagamento, PririroException.CodigoErro.ERR_PARAMETROS_INVALIDOS, "Forma Pagamento Invalida");
            }
             
            // The padding to 16 affects only the local record, and AddFormaToList trims it again
            // before matching. The command itself carries only the index.
            forma = forma.PadRight(16);

            if (descricao == null)
                descricao = "";

            Comando comando;

            // Without installments, command 0x48 is used and the record counts the payment as one
            // installment. With installments, 0x5A carries a 2-digit count, e.g. "03".
            if (parcelas == 0)
            {
                comando = new Comando(0x48, indice + valPg + descricao);
                parcelas = 1;
            }
            else
            {
                string par2 = parcelas.ToString().PadLeft(2, '0');
                comando = new Comando(0x5A, indice + valPg + par2 + descricao);
            }

            comando.Origem = PririroException.OrigemException.EfetuarPagamento;

            comunicacao.Envia(comando);

            status |= StatusCupom.EmPagamento;

            AddFormaToList(forma, valorPagamento, indice, parcelas);

            valorPago += valorPagamento;
            SalvarEstadoCupom();
            ImpressoraFiscal.Logger.SkipClosing = false;

            // Uses the subTotal field as last computed, without refreshing it. The result never
            // goes below zero, so an overpayment returns 0 here; the change is returned by
            // TerminarFechamento.
            return ((subTotal < valorPago) ? 0 : subTotal - valorPago);
        }

        /// <summary>
        /// Efetua um pagamento no cupom fiscal atual. Use quantas vezes forem necessárias para
        /// registrar todas as formas de pagamento recebidas no cupom fiscal. Quando o cupom
        /// fiscal estiver quitado, esse método retorna zero ou o valor do troco.
        /// </summary>
        /// <param name="forma">
        /// Descrição da forma de pagamento.
        /// <br/>Um parâmetro inválido lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="valor">
        /// Valor a ser pago.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="descricao">Descrição para o pagamento efetuado</param>
        /// <returns>Valor a ser pago restante no cupom. Caso não haja problemas deve retornar
        /// 0 caso algum erro ocorra no pagamento. Caso o valor já tenha sido pago retorna o valor de troco.
        /// </returns>
        /// <seealso cref="ParametroInvalidoException" />
        /// <seealso cref="FiscalException" />
        public decimal EfetuarPagamento(string forma, decimal valor, string descricao)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "EfetuarPagamento", forma, valor, descricao);
            return (EfetuarPagamentoGeral(forma, valor, descricao, 0, false));
        }

        /// <summary>
        /// Efetua um pagamento no cupom fiscal atual. Use quantas vezes forem necessárias para
        /// registrar todas as formas de pagamento recebidas no cupom fiscal. Quando o cupom
        /// fiscal estiver quitado, esse método retorna zero ou o valor do troco.
        /// </summary>
        /// <param name="forma">
        /// Descrição da forma de pagamento.
        /// <br/>Um parâmetro inválido lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="valor">
        /// Valor a ser pago.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <returns>Valor a ser pago restante no cupom. Caso não haja problemas deve retornar
        /// 0 caso algum erro ocorra no pagamento. Caso o valor já tenha sido pago retorna o valor de troco.
        /// </returns>
        /// <seealso cref="ParametroInvalidoException" />
        /// <seealso cref="FiscalException" />
        public decimal EfetuarPagamento(string forma, decimal valor)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "EfetuarPagamento", forma, valor);
            return (EfetuarPagamentoGeral(forma, valor, null, 0, false));
        }

        /// <summary>
        /// Efetua um pagamento no cupom fiscal atual. Use quantas vezes forem necessárias para
        /// registrar todas as formas de pagamento recebidas no cupom fiscal. Quando o cupom
        /// fiscal estiver quitado, esse método retorna zero ou o valor do troco.
        /// </summary>
        /// <param name="forma">
        /// Descrição da forma de pagamento.
        /// <br/>Um parâmetro inválido lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="valor">
        /// Valor a ser pago.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="descricao">Descrição adicional para o pagamento.</param>
        /// <param name="parcelas">Parcelas do pagamento.</param>
        /// <returns>Valor a ser pago restante no cupom. Caso não haja problemas deve retornar
        /// 0 caso algum erro ocorra no pagamento. Caso o valor já tenha sido pago retorna o valor de troco.
        /// </returns>
        /// <seealso cref="ParametroInvalidoException" />
        /// <seealso cref="FiscalException" />
        public decimal EfetuarPagamento(string forma, decimal valor, string descricao,
                                        int parcelas)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "EfetuarPagamento", forma, valor, descricao, parcelas);
            return (EfetuarPagamentoGeral(forma, valor, descricao, parcelas, false));
        }

        /// <summary>
        /// Efetua um pagamento no cupom fiscal atual. Use quantas vezes forem necessárias para
        /// registrar todas as formas de pagamento recebidas no cupom fiscal. Quando o cupom
        /// fiscal estiver quitado, esse método retorna zero ou o valor do troco.
        /// </summary>
        /// <param name="forma">
        /// Descrição da forma de pagamento.
        /// <br/>Um parâmetro inválido lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="valor">
        /// Valor a ser pago.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="parcelas">Parcelas do pagamento.</param>
        /// <returns>Valor a ser pago restante no cupom. Caso não haja problemas deve retornar
        /// 0 caso algum erro ocorra no pagamento. Caso o valor já tenha sido pago retorna o valor de troco.
        /// </returns>
        /// <seealso cref="ParametroInvalidoException" />
        /// <seealso cref="FiscalException" />
        public decimal EfetuarPagamento(string forma, decimal valor, int parcelas)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "EfetuarPagamento", forma, valor, parcelas);
            return (EfetuarPagamentoGeral(forma, valor, null, parcelas, false));
        }

        /// <summary>
        /// Efetua um pagamento no cupom fiscal atual. Use quantas vezes forem necessárias para
        /// registrar todas as formas de pagamento recebidas no cupom fiscal. Quando o cupom
        /// fiscal estiver quitado, esse método retorna zero ou o valor do troco.
        /// </summary>
        /// <param name="indiceForma">
        /// Indice da forma de pagamento (1...M).
        /// <br/>Um parâmetro inválido lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="valor">
        /// Valor a ser pago.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="descricao">Descrição para o pagamento efetuado.</param>
        /// <returns>Valor a ser pago restante no cupom. Caso não haja problemas deve retornar
        /// 0 caso algum erro ocorra no pagamento. Caso o valor já tenha sido pago retorna o valor de troco.
        /// </returns>
        /// <seealso cref="ParametroInvalidoException" />
        /// <seealso cref="FiscalException" />
        public decimal EfetuarPagamento(int indiceForma, decimal valor, string descricao)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "EfetuarPagamento", indiceForma, valor, descricao);
            return (EfetuarPagamentoGeral(indiceForma.ToString(), valor, descricao, 0, true));
        }

        /// <summary>
        /// Efetua um pagamento no cupom fiscal atual. Use quantas vezes forem necessárias para
        /// registrar todas as formas de pagamento recebidas no cupom fiscal. Quando o cupom
        /// fiscal estiver quitado, esse método retorna zero ou o valor do troco.
        /// </summary>
        /// <param name="indiceForma">
        /// Indice da forma de pagamento (1...M).
        /// <br/>Um parâmetro inválido lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="valor">
        /// Valor a ser pago.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <returns>Valor a ser pago restante no cupom. Caso não haja problemas deve retornar
        /// 0 caso algum erro ocorra no pagamento. Caso o valor já tenha sido pago retorna o valor de troco.
        /// </returns>
        /// <seealso cref="ParametroInvalidoException" />
        /// <seealso cref="FiscalException" />
        public decimal EfetuarPagamento(int indiceForma, decimal valor)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "EfetuarPagamento", indiceForma, valor);
            return (EfetuarPagamentoGeral(indiceForma.ToString(), valor, null, 0, true));
        }

        /// <summary>
        /// Efetua um pagamento no cupom fiscal atual. Use quantas vezes forem necessárias para
        /// registrar todas as formas de pagamento recebidas no cupom fiscal. Quando o cupom
        /// fiscal estiver quitado, esse método retorna zero ou o valor do troco.
        /// </summary>
        /// <param name="indiceForma">
        /// Indice da forma de pagamento (1...M).
        /// <br/>Um parâmetro inválido lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="valor">
        /// Valor a ser pago.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="descricao">Informação extra para o pagamento.</param>
        /// <param name="parcelas">Número de parcelas.</param>
        /// <returns>Valor a ser pago restante no cupom. Caso não haja problemas deve retornar
        /// 0 caso algum erro ocorra no pagamento. Caso o valor já tenha sido pago retorna o valor de troco.
        /// </returns>
        /// <seealso cref="ParametroInvalidoException" />
        /// <seealso cref="FiscalException" />
        public decimal EfetuarPagamento(int indiceForma, decimal valor, string descricao,
                                        int parcelas)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "EfetuarPagamento", indiceForma, valor, descricao, parcelas);
            return (EfetuarPagamentoGeral(indiceForma.ToString(), valor, descricao, parcelas, true));
        }

        /// <summary>
        /// Efetua um pagamento no cupom fiscal atual. Use quantas vezes forem necessárias para
        /// registrar todas as formas de pagamento recebidas no cupom fiscal. Quando o cupom
        /// fiscal estiver quitado, esse método retorna zero ou o valor do troco.
        /// </summary>
        /// <param name="indiceForma">
        /// Indice da forma de pagamento (1...M).
        /// <br/>Um parâmetro inválido lança a exceção <code>FiscalException</code>.
        /// </param>
        /// <param name="valor">
        /// Valor a ser pago.
        /// <br/>Um parâmetro inválido lança a exceção <code>ParametroInvalidoException</code>.
        /// </param>
        /// <param name="parcelas">Parcelas do pagamento.</param>
        /// <returns>Valor a ser pago restante no cupom. Caso não haja problemas deve retornar
        /// 0 caso algum erro ocorra no pagamento. Caso o valor já tenha sido pago retorna o valor de troco.
        /// </returns>
        /// <seealso cref="ParametroInvalidoException" />
        /// <seealso cref="FiscalException" />
        public decimal EfetuarPagamento(int indiceForma, decimal valor, int parcelas)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "EfetuarPagamento", indiceForma, valor, parcelas);
            return (EfetuarPagamentoGeral(indiceForma.ToString(), valor, null, parcelas, true));
        }

        /// <summary>
        /// Método auxiliar para fechamento e pagamento do cupom fiscal.
        /// <seealso cref="Fechar" />
        /// </summary>
        /// <param name="parametros">Mensagem promocional.</param>
        /// <returns>Troco obtido.</returns>
        private decimal TerminarFechamento(byte[] parametros)
        {
            ImpressoraFiscal.Logger.SkipClosing = true;
            Comando comando = new Comando(0x22);
            comando.Origem = PririroException.OrigemException.TerminarFechamento;
            comando.ParametrosEntrada = parametros;

            comunicacao.Envia(comando);

            // This assignment replaces every flag, so after closing only Encerrado is set.
            status = StatusCupom.Encerrado;
            SalvarEstadoCupom();

            printer.Informacao.ToUpdate();
            ImpressoraFiscal.Logger.SkipClosing = false;

            // Apportioning runs after the close so that every item carries TotalRateio before the
            // data manager saves the cupom.
            RateioItens();

            //Grava a o cupom na tabela do sintegra
            if (printer.GerenciamentoDados != null)
            {
                if (printer.GerenciamentoDados.GerenciaSintegra)
                    printer.GerenciamentoDados.DataManager.SaveCupom(printer.Cupom);

                // The data manager's error is rethrown only after the printer has already closed
                // the cupom.
                if (printer.GerenciamentoDados.DataManager.OnError)
                    throw printer.GerenciamentoDados.DataManager.Excecao;
            }

            // The change due. Example: 50.00 paid on a SubTotal of 42.30 returns 7.70. The result
            // is negative if the cupom was underpaid.
            return (valorPago - SubTotal);
        }

        /// <summary>
        /// Termina o fechamento deste cupom fiscal antes de encerrar com o comando Fechar().
        /// </summary>
        /// <param name="mensagem">Mensagem opcional após a conclusão do cupom fiscal.</param>
        /// <returns>Troco obtido pelo cliente.</returns>
        public decimal TerminarFechamento(string mensagem)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "TerminarFechamento", mensagem);

            byte[] parametros = null;

            // A null or empty message is sent as no parameters.
            if ((mensagem != null) && (mensagem.Length > 0))
                parametros = Conversoes.StringToArray(mensagem);

            return (TerminarFechamento(parametros));
        }

        /// <summary>
        /// Termina o fechamento deste cupom fiscal antes de encerrar com o comando Fechar().
        /// </summary>
        /// <param name="mensagem">Uma mensagem opcional impressa após a conclusão do cupom fiscal.</param>
        /// <returns>Troco obtido pelo cliente.</returns>
        public decimal TerminarFechamento(IMensagem mensagem)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "TerminarFechamento", mensagem);

            byte[] parametros = null;

            if (mensagem != null)
                parametros = mensagem.Preparar(comunicacao.ModeloImpressora);

            return (TerminarFechamento(parametros));
        }

        /// <summary>
        /// Termina o fechamento deste cupom fiscal antes de encerrar com o comando Fechar().
        /// </summary>
        /// <param name="mensagens">Mensagens para serem impressas.</param>
        /// <returns>Troco obtido pelo cliente.</returns>
        public decimal TerminarFechamento(Mensagens mensagens)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "TerminarFechamento", mensagens);

            // isso é ineficiente pois serão malditas cópias de coleções
            Queue preparados = new Queue(50);

            // The prepared bytes of all messages are joined in order. With none, null is passed,
            // so the command carries no message.
            if (mensagens != null)
            {
                foreach (IMensagem mensagem in mensagens)
                {
                    foreach (byte caractere in mensagem.Preparar(comunicacao.ModeloImpressora))
                    {
                        preparados.Enqueue(caractere);
                    }
                }
            }

            byte[] parametros = null;

            if (preparados.Count > 0)
            {
                parametros = new byte[preparados.Count];
                preparados.CopyTo(parametros, 0);
            }

            return (TerminarFechamento(parametros));
        }

        /// <summary>
        /// Termina o fechamento deste cupom fiscal antes de encerrar com o comando Fechar().
        /// <br/>Este método não imprime nenhuma mensagem opcional.
        /// </summary>
        /// <returns>Troco obtido pelo cliente.</returns>
        public decimal TerminarFechamento()
        {
            return (TerminarFechamento((byte[])null));
        }

        /// <summary>
        /// Método auxiliar para fechamento do cupom fiscal.
        /// </summary>
        /// <param name="forma">Descrição da forma de pagamento.</param>
        /// <param name="mensagemFormatada">Mensagem a ser impressa.</param>
        /// <returns>Troco obtido.</returns>
        private decimal Fechar(string forma, byte[] mensagemFormatada)
        {
            ImpressoraFiscal.Logger.SkipClosing = true;

            // Runs whichever of subtotal, total and payment has not happened yet, and then closes.
            // Codes 0x4A and 0xB3 from SubTotalizar are tolerated and closing continues; any other
            // error propagates.
            if ((status & StatusCupom.SubTotalizado) == 0)
            {
                // bizarrice, mas é preciso capturar codigos de retorno significativos
                try
                {
                    SubTotalizar();
                }
                catch (FiscalException e)
                {
                    switch ((int) e.Codigo)
                    {
                        case 0x4A:
                        case 0xB3:
                            break;
                        default:
                            throw;
                    }
                }
            }

            if ((status & StatusCupom.Totalizado) == 0)
            {
                try
                {
                    Totalizar();
                }
                catch (FiscalException e)
                {
                    // Only code 0x4A is tolerated from Totalizar.
                    if ((int)e.Codigo != 0x4A)
                        throw;
                }
            }

            // Pays only the remaining amount, using the given form. Code 0x12 from the payment is
            // tolerated.
            if (valorPago < SubTotal)
            {
                try
                {
                    EfetuarPagamento(forma, (SubTotal - valorPago));
                }
                catch (FiscalException e)
                {
                    if ((int)e.Codigo != 0x12)
                    {
                        throw;
                    }
                }
            }

            decimal ret = TerminarFechamento(mensagemFormatada);
            ImpressoraFiscal.Logger.SkipClosing = false;

            return (ret);
        }

        /// <summary>
        /// Fecha o cupom fiscal, faz o pagamento automático em dinheiro caso não tenha sido 
        /// feito nenhum pagamento.
        /// </summary>
        /// <returns>Troco para o cliente</returns>
        public decimal Fechar()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar");
            // "Dinheiro" maps to index "01" in EfetuarPagamentoGeral.
            return (Fechar("Dinheiro", (byte[])null));
        }

        /// <summary>
        /// Fecha o cupom fiscal, faz o pagamento automático em dinheiro caso não tenha sido 
        /// feito nenhum pagamento.
        /// </summary>
        /// <param name="forma">Forma de pagamento</param>
        /// <returns>Troco para o cliente</returns>
        public decimal Fechar(string forma)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", forma);
            return (Fechar(forma, (byte[])null));
        }

        /// <summary>
        /// Fecha o cupom fiscal, faz o pagamento automático em dinheiro caso não tenha sido 
        /// feito nenhum pagamento.
        /// </summary>
        /// <param name="forma">Forma de pagamento</param>
        /// <param name="mensagem">Mensagem a ser impressa</param>
        /// <returns>Troco para o cliente</returns>
        public decimal Fechar(string forma, string mensagem)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", forma);
            return (Fechar(forma, Conversoes.StringToArray(mensagem)));
        }

        /// <summary>
        /// Fecha o cupom fiscal, faz o pagamento automático em dinheiro caso não tenha sido 
        /// feito nenhum pagamento.
        /// </summary>
        /// <param name="mensagem">Mensagem na seleção e formatação personalizada.</param>
        /// <returns>Troco para o cliente</returns>
        public decimal Fechar(IMensagem mensagem)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", mensagem);
            return (Fechar("Dinheiro", mensagem));
        }

        /// <summary>
        /// Fecha o cupom fiscal, faz o pagamento automático em dinheiro caso não tenha sido 
        /// feito nenhum pagamento.
        /// </summary>
        /// <param name="mensagens">Mensagens na seleção e formatação personalizada.</param>
        /// <returns>Troco para o cliente</returns>
        public decimal Fechar(Mensagens mensagens)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", mensagens);
            return (Fechar("Dinheiro", mensagens));
        }

        /// <summary>
        /// Fecha o cupom fiscal, faz o pagamento automático em dinheiro caso não tenha sido 
        /// feito nenhum pagamento.
        /// </summary>
        /// <param name="forma">Forma de pagamento</param>
        /// <param name="mensagem">Mensagem na seleção e formatação personalizada.</param>
        /// <returns>Troco para o cliente</returns>
        public decimal Fechar(string forma, IMensagem mensagem)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", forma, mensagem);

            byte[] msg = null;

            if (mensagem != null)
                msg = mensagem.Preparar(comunicacao.ModeloImpressora);

            return (Fechar(forma, msg));
        }

        /// <summary>
        /// Fecha o cupom fiscal, faz o pagamento automático em dinheiro caso não tenha sido 
        /// feito nenhum pagamento.
        /// </summary>
        /// <param name="forma">String that represents the description of the PaymentWay.</param>
        /// <param name="mensagens">Mensagens na seleção e formatação personalizada.</param>
        /// <returns>Troco para o cliente</returns>
        public decimal Fechar(string forma, Mensagens mensagens)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", forma, mensagens);

            // isso é ineficiente pois serão malditas cópias de coleções
            Queue preparados = new Queue(50);

            if (mensagens != null)
            {
                foreach (IMensagem mensagem in mensagens)
                {
                    foreach (byte caractere in mensagem.Preparar(comunicacao.ModeloImpressora))
                    {
                        preparados.Enqueue(caractere);
                    }
                }
            }

            byte[] parametros = null;

            if (preparados.Count > 0)
            {
                parametros = new byte[preparados.Count];
                preparados.CopyTo(parametros, 0);
            }

            return (Fechar(forma, parametros));
        }

        /// <summary>
        /// Método auxiliar para fechamento do cupom fiscal.
        /// </summary>
        /// <param name="forma">Descrição da forma de pagamento</param>
        /// <param name="tipoOperacao">Tipo da Operação</param>
        /// <param name="tipo">Tipo</param>
        /// <param name="valorAcresDesc">Valor de Acrescimo/Desconto</param>
        /// <param name="valorPago">Valor Pago</param>
        /// <param name="mensagemFormatada">Mensagem a ser impressa</param>
        /// <returns>Troco obtido.</returns>
        private decimal Fechar(string forma, TipoOperacao tipoOperacao,
                                TipoAcrescimoDesconto tipo, decimal valorAcresDesc,
                                decimal valorPago, byte[] mensagemFormatada)
        {
            // Fixed order: IniciarFechamento, then one payment of the valorPago parameter (not the
            // field of the same name), then TerminarFechamento. Under the old convention the
            // payment requires Totalizado, which IniciarFechamento sets.
            ImpressoraFiscal.Logger.SkipClosing = true;

            IniciarFechamento(tipoOperacao, tipo, valorAcresDesc);
            EfetuarPagamento(forma, valorPago);


            decimal retTroco = TerminarFechamento(mensagemFormatada);
            ImpressoraFiscal.Logger.SkipClosing = false;

            return (retTroco);
        }

        /// <summary>
        /// Método que efetua o pagamento emitindo uma mensagem sob a área de mensagens.
        /// </summary>
        /// <param name="forma">Forma do pagamento.</param>
        /// <param name="tipoOperacao">Operação de acrescimo ou desconto.</param>
        /// <param name="tipo">Tipo do acrescimo ou desconto.</param>
        /// <param name="valorAcresDesc">Valor do acrescimo ou desconto.</param>
        /// <param name="valorPago">Valor a ser pago.</param>
        /// <param name="mensagem">Mensagem a ser impressa.</param>
        /// <returns>Troco para o cliente.</returns>
        public decimal Fechar(string forma, TipoOperacao tipoOperacao,
                              TipoAcrescimoDesconto tipo, decimal valorAcresDesc,
                              decimal valorPago, string mensagem)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", forma, tipoOperacao, tipo, valorAcresDesc, mensagem);

            byte[] mensagemConvertida = null;

            if (mensagem != null)
                mensagemConvertida = Conversoes.StringToArray(mensagem);

            return (Fechar(forma, tipoOperacao, tipo, valorAcresDesc, valorPago, mensagemConvertida));
        }

        /// <summary>
        /// Método que efetua o pagamento emitindo uma mensagem sob a área de mensagens.
        /// </summary>
        /// <param name="forma">Forma do pagamento.</param>
        /// <param name="tipoOperacao">Operação de acrescimo ou desconto.</param>
        /// <param name="tipo">Tipo do acrescimo ou desconto.</param>
        /// <param name="valorAcresDesc">Valor do acrescimo ou desconto.</param>
        /// <param name="valorPago">Valor a ser pago.</param>
        /// <param name="mensagem">Mensagem a ser impressa.</param>
        /// <returns>Troco para o cliente.</returns>
        public decimal Fechar(string forma, TipoOperacao tipoOperacao,
                              TipoAcrescimoDesconto tipo, decimal valorAcresDesc,
                              decimal valorPago, IMensagem mensagem)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", forma, tipoOperacao, tipo, valorAcresDesc, valorPago, mensagem);

            byte[] msg = null;

            if (mensagem != null)
                msg = mensagem.Preparar(comunicacao.ModeloImpressora);

            return (Fechar(forma, tipoOperacao, tipo, valorAcresDesc, valorPago, msg));
        }

        /// <summary>
        /// Método que efetua o pagamento emitindo uma mensagem sob a área de mensagens.
        /// </summary>
        /// <param name="forma">Forma do pagamento.</param>
        /// <param name="tipoOperacao">Operação de acrescimo ou desconto.</param>
        /// <param name="tipo">Tipo do acrescimo ou desconto.</param>
        /// <param name="valorAcresDesc">Valor do acrescimo ou desconto.</param>
        /// <param name="valorPago">Valor a ser pago.</param>
        /// <param name="mensagens">Mensagem a ser impressa.</param>
        /// <returns>Troco para o cliente.</returns>
        public decimal Fechar(string forma, TipoOperacao tipoOperacao,
                              TipoAcrescimoDesconto tipo, decimal valorAcresDesc,
                              decimal valorPago, Mensagens mensagens)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", forma, tipoOperacao,
                                       tipo, valorAcresDesc, valorPago, mensagens);

            ImpressoraFiscal.Logger.SkipClosing = true;

            IniciarFechamento(tipoOperacao, tipo, valorAcresDesc);
            EfetuarPagamento(forma, valorPago);
            decimal retTroco = TerminarFechamento(mensagens);

            ImpressoraFiscal.Logger.SkipClosing = false;

            return (retTroco);
        }

        /// <summary>
        /// Método que efetua o pagamento sem uma área de mensagens.
        /// </summary>
        /// <param name="forma">Forma do pagamento.</param>
        /// <param name="tipoOperacao">Operação de acrescimo ou desconto.</param>
        /// <param name="tipo">Tipo do acrescimo ou desconto.</param>
        /// <param name="valorAcresDesc">Valor do acrescimo ou desconto.</param>
        /// <param name="valorPago">Valor a ser pago.</param>
        /// <returns>Troco para o cliente.</returns>
        public decimal Fechar(string forma, TipoOperacao tipoOperacao,
                                TipoAcrescimoDesconto tipo, decimal valorAcresDesc, decimal valorPago)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", forma, tipoOperacao, tipo, valorAcresDesc, valorPago);
            return (Fechar(forma, tipoOperacao, tipo, valorAcresDesc, valorPago, (byte[])null));
        }

        /// <summary>
        /// Método que efetua o pagamento emitindo uma mensagem sob a área de mensagens.
        /// </summary>
        /// <param name="forma">Forma do pagamento.</param>
        /// <param name="tipo">Tipo do acrescimo ou desconto do subtotal.</param>
        /// <param name="valorAcrescimo">Valor do acrescimo do subtotal.</param>
        /// <param name="valorDesconto">Valor do desconto do subtotal.</param>
        /// <param name="valorPago">Valor a ser pago.</param>
        /// <param name="mensagens">Mensagens a serem impressas.</param>
        /// <returns>Troco para o cliente.</returns>
        public decimal Fechar(string forma, TipoAcrescimoDesconto tipo, decimal valorAcrescimo,
                                decimal valorDesconto, decimal valorPago, Mensagens mensagens)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", forma, tipo, valorAcrescimo, valorDesconto, valorPago, mensagens);

            ImpressoraFiscal.Logger.SkipClosing = true;

            // Same order, using the new-convention IniciarFechamento that sends the surcharge and
            // the discount together.
            IniciarFechamento(tipo, valorAcrescimo, valorDesconto);
            EfetuarPagamento(forma, valorPago);
            decimal retTroco = TerminarFechamento(mensagens);

            ImpressoraFiscal.Logger.SkipClosing = false;

            return (retTroco);
        }

        /// <summary>
        /// Método que efetua o pagamento emitindo uma mensagem sob a área de mensagens.
        /// </summary>
        /// <param name="forma">Forma do pagamento.</param>
        /// <param name="tipo">Tipo do acrescimo ou desconto do subtotal.</param>
        /// <param name="valorAcrescimo">Valor do acrescimo do subtotal.</param>
        /// <param name="valorDesconto">Valor do desconto do subtotal.</param>
        /// <param name="valorPago">Valor a ser pago.</param>
        /// <param name="mensagem">Mensagens a serem impressas.</param>
        /// <returns>Troco para o cliente.</returns>
        public decimal Fechar(string forma, TipoAcrescimoDesconto tipo, decimal valorAcrescimo,
                                decimal valorDesconto, decimal valorPago, string mensagem)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Fechar", forma, tipo, valorAcrescimo, valorDesconto, valorPago, mensagem);

            ImpressoraFiscal.Logger.SkipClosing = true;

            IniciarFechamento(tipo, valorAcrescimo, valorDesconto);
            EfetuarPagamento(forma, valorPago);
            decimal retTroco = TerminarFechamento(mensagem);

            ImpressoraFiscal.Logger.SkipClosing = false;

            return (retTroco);
        }

        /// <summary>
        /// Cancela o cupom fiscal atual, inclusive os itens vendidos.
        /// </summary>
        /// <param name="cliente">Informações do cliente.</param>
        public void Cancelar(Pririro.Fiscal.ECF.Cliente cliente)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Cancelar", cliente);

            // The old convention sends an empty parameter. The new one sends a 139-character block
            // (CPF 29, name 30, address 80) only when some field is filled, and null otherwise.
            // Cancelar() passes a null cliente, which therefore sends null.
            string cpfCliente = null;
            if (!comunicacao.ConvenioNovo)
                cpfCliente = "";
            else
                if (cliente != null && (cliente.CpfCgc.Length > 0 || cliente.Nome.Length > 0 || cliente.Endereco.Length > 0))
                {
                    cpfCliente = cliente.CpfCgc.PadRight(29, ' ');
                    cpfCliente += cliente.Nome.PadRight(30, ' ');
                    cpfCliente += cliente.Endereco.PadRight(80, ' ');
                }

            // Read before the status is overwritten. It decides whether the data manager updates a
            // record saved at close or saves a new one.
            bool encerrado = this.Status.Encerrado;

            ImpressoraFiscal.Logger.SkipClosing = true;
            printer.OperacaoNaoFiscal.FecharStatusRelatorio();

            Comando comando = new Comando(0x0E, cpfCliente);
            comando.Origem = PririroException.OrigemException.CancelarCupom;

            StatusImpressora stat = comunicacao.Envia(comando);

            countersRefreshed = RefreshStatus.TodoMundo;
            // This assignment replaces every flag, leaving only Cancelado.
            this.status = StatusCupom.Cancelado;

            SalvarEstadoCupom();

            printer.Informacao.ToUpdate();
            ImpressoraFiscal.Logger.SkipClosing = false;

            //Para a gravação do Sintegra
            if (printer.GerenciamentoDados != null)
            {
                if (printer.GerenciamentoDados.GerenciaSintegra)
                {
                
                    if (encerrado)
                        printer.GerenciamentoDados.DataManager.UpdateCupom(this);
                    else
                        printer.GerenciamentoDados.DataManager.SaveCupom(this);

                    if (printer.GerenciamentoDados.DataManager.OnError)
                        throw printer.GerenciamentoDados.DataManager.Excecao;
                }
            }
        }

        /// <summary>
        /// Cancela o cupom fiscal atual, inclusive os itens vendidos.
        /// </summary>
        public void Cancelar()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Cancelar");
            Cancelar((Cliente)null);
        }

        /// <summary>
        /// Cancela o cupom fiscal atual, inclusive os itens vendidos.
        /// </summary>
        /// <param name="cpfCliente">CPF ou CNPJ do Cliente</param>
        public void Cancelar(string cpfCliente)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Cancelar", cpfCliente);

            Cancelar(new Cliente(cpfCliente));
        }

        /// <summary>
        /// Cancela o cupom fiscal atual, inclusive os itens vendidos.
        /// </summary>
        /// <param name="cpfCliente">CPF ou CNPJ do Cliente</param>
        /// <param name="nomeCliente">Nome do Cliente</param>
        public void Cancelar(string cpfCliente, string nomeCliente)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Cancelar", cpfCliente, nomeCliente);

            Cancelar(new Cliente(cpfCliente, nomeCliente));
        }

        /// <summary>
        /// Cancela o cupom fiscal atual, inclusive os itens vendidos.
        /// </summary>
        /// <param name="cpfCliente">CPF ou CNPJ do Cliente</param>
        /// <param name="nomeCliente">Nome do Cliente</param>
        /// <param name="enderecoCliente">Endereço do Cliente</param>
        public void Cancelar(string cpfCliente, string nomeCliente, string enderecoCliente)
        {
            ImpressoraFiscal.Logger.LogMethod(this, "Cancelar", cpfCliente, nomeCliente, enderecoCliente);

            Cancelar(new Cliente(cpfCliente, nomeCliente, enderecoCliente));
        }

        #endregion

        #region pedido de impressão de cupom adicional

        /// <summary>
        /// Método para aumentar a descrição do item.
        /// </summary>
        public void AumentarDescricaoItem(string descricao)
        {

            ImpressoraFiscal.Logger.LogMethod(this, "AumentarDescricaoItem", descricao);

            // A null description is sent as empty text.
            descricao = (descricao != null) ? descricao : "";

            Comando comando = new Comando((new byte[2] { (byte)'>', (byte)'4' }), descricao);
            comando.Origem = PririroException.OrigemException.AumentarDescricaoItem;

            comunicacao.Envia(comando);
        }


        /// <summary>
        /// Método para solicitar impressão do cupom fiscal adicional.
        /// </summary>
        public void EmitirCupomAdicional()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "EmitirCupomAdicional");

            // New convention only.
            if (!comunicacao.ConvenioNovo)
                throw new FiscalException(PririroException.OrigemException.EmitirCupomAdicional, PririroException.CodigoErro.ERR_FNC_INC_COMP_PDV);

            Comando comando = new Comando(0x55);
            comando.Origem = PririroException.OrigemException.EmitirCupomAdicional;

            comunicacao.Envia(comando);
        }

        #endregion

        #region pedido de abertura de relatório vinculado

        /// <summary>
        /// Abre um relatório vinculado contendo obrigatoriamente o "COO aumentado de uma 
        /// unidade".
        /// </summary>
        /// <returns>O relatório vinculado aberto.</returns>
        public Relatorio AbrirVinculado()
        {
            ImpressoraFiscal.Logger.LogMethod(this, "AbrirVinculado");
            ImpressoraFiscal.Logger.SkipClosing = true;

            PagamentoEfetuado formaPagtoVinculado = null;

            // The first payment other than "DINHEIRO" with vinculadosPermitidos above zero is
            // used. ERR_RELATORIO_VINC_INVALIDO is raised when there is none.
            foreach (PagamentoEfetuado formaPagto in pagamentos)
            {
                if ((formaPagto.Descricao.ToUpper().CompareTo("DINHEIRO") != 0) &&
                    (formaPagto.vinculadosPermitidos > 0))
                {
                    formaPagtoVinculado = formaPagto;
                    break;
                }
            }

            if (formaPagtoVinculado == null)
                throw new FiscalException(PririroException.OrigemException.RelatorioVinculado, PririroException.CodigoErro.ERR_RELATORIO_VINC_INVALIDO);

            Relatorio rel = null;

            //Analisa se é a nova normativa, se for, pega o próximo COO e grava na impressora
            //no campo Finalização - COO
            ModeloImpressora modo = comunicacao.ModeloImpressora;
            if (!comunicacao.ConvenioNovo)
            {
                try
                {
                    rel = printer.OperacaoNaoFiscal.AbrirVinculado(formaPagtoVinculado.Descricao);
                }
                catch (Pririro.Fiscal.ECF.FiscalException e)
                {
                    // On ERR_TAMANHO_INCOMPATIVEL the opening is retried with the model
                    // temporarily switched to FS600, passing the payment value and the cupom
                    // number. The model is restored whether the retry succeeds or fails.
                    if (e.Codigo == PririroException.CodigoErro.ERR_TAMANHO_INCOMPATIVEL)
                    {
                        modo = comunicacao.ModeloImpressora;
                        try
                        {
                            comunicacao.ModeloImpressora = ModeloImpressora.FS600;

                            rel = printer.OperacaoNaoFiscal.AbrirVinculado(formaPagtoVinculado.Descricao,
                                                formaPagtoVinculado.Valor, Numero);

                            comunicacao.ModeloImpressora = modo;
                        }
                        catch
                        {
                            comunicacao.ModeloImpressora = modo;
                            throw;
                        }
                    }
                    else
                        throw;
                }
            }
            else
                rel = printer.OperacaoNaoFiscal.AbrirVinculado(formaPagtoVinculado.Descricao,
                                formaPagtoVinculado.Valor, Numero);

            // Saved state also refreshes Numero, which the new-convention call above may already
            // have read.
            SalvarEstadoCupom();
            ImpressoraFiscal.Logger.SkipClosing = false;

            return (rel);
        }

        #endregion

        /// <summary>
        /// Reseta todas as variáveis de classe, exceto a instância da impressora fiscal
        /// </summary>
        public void Reset()
        {
            // Clears the cupom without any printer command. numeroItensValidos, totalVendido,
            // cliente, codVendedor, the adjustment types and cooInicialJaSalvo keep their values;
            // Abrir resets the counters.
            status = CupomFiscal.StatusCupom.NaoInicializado;
            itens = new Itens();
            pagamentos.Clear();

            valorPago = 0;
            acrescimoSubTotal = 0;
            descontoSubTotal = 0;
            numero = 0;
            subTotal = 0;

            dirtyData = false;

            listaVendidos = listaCancelados = listaAcrescidos = listaDescontados = null;
            countersRefreshed = RefreshStatus.Ninguem;

            SalvarEstadoCupom();
        }

        #region Implementação da Interface ISerializable

        /// <summary>
        /// O construtor responsável pela desserialização do Cupom Fiscal.
        /// </summary>
        /// <param name="info">O container que armazena os dados serializados.</param>
        /// <param name="context">Informações de contexto da Serialização.</param>
        internal CupomFiscal(SerializationInfo info, StreamingContext context)
        {
            // comunicacao, printer, bilhete and the cached rate and payment tables are not stored.
            // comunicacao and printer stay null until they are set through Comunicacao and
            // Printer. truncamento and cooInicialJaSalvo take their field initializer values, true
            // and false.
            status = (StatusCupom)(int)info.GetUInt32("status");
            acrescimoSubTotal = info.GetDecimal("acrescimoSubTotal");
            descontoSubTotal = info.GetDecimal("descontoSubTotal");
            tipoAcrescimoSubTotal = (TipoAcrescimoDesconto)info.GetInt32("tipoAcrescimoSubTotal");
            tipoDescontoSubTotal = (TipoAcrescimoDesconto)info.GetInt32("tipoDescontoSubTotal");
            codVendedor = info.GetInt32("codVendedor");
            valorPago = info.GetDecimal("valorPago");
            subTotal = info.GetDecimal("subTotal");
            countersRefreshed = (RefreshStatus)(int)info.GetUInt32("countersRefreshed");

            // itens.GetType() and the similar calls work here because field initializers run
            // before this constructor body.
            itens = (Itens)(info.GetValue("itens", itens.GetType()));
            pagamentos = (PagamentosEfetuados)(info.GetValue("pagamentos", pagamentos.GetType()));
            numero = info.GetInt32("numero");
            dirtyData = info.GetBoolean("dirtyData");

            numeroItensValidos = info.GetInt32("numeroItensValidos");
            totalVendido = info.GetDecimal("totalVendido");

            // GetObjectData omits cliente when it is null, so a missing entry is expected and
            // leaves cliente null.
            try
            {
                this.cliente = (Cliente)(info.GetValue("cliente", cliente.GetType()));
            }
            catch
            {
                cliente = null;
            }

            //recuperar ultimo item cancelado
            if (itens.Count > 0)
            {
                // ultimoItemCancelado is not stored. It is rebuilt as the last item in itens that
                // is marked Cancelado.
                for (int i = itens.Count - 1; i >= 0; i--)
                {
                    if (itens[i].Status.Cancelado)
                    {
                        ultimoItemCancelado = (Item)itens[i].Clone();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// O metodo responsável pela serialização dos dados do Cupom Fiscal.
        /// </summary>
        /// <param name="info">O container que armazena os dados serializados.</param>
        /// <param name="context">Informações de contexto da Serialização.</param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The flags are stored as an unsigned integer and read back with GetUInt32.
            info.AddValue("status", (uint)(int)status);
            info.AddValue("acrescimoSubTotal", acrescimoSubTotal);
            info.AddValue("descontoSubTotal", descontoSubTotal);
            info.AddValue("tipoAcrescimoSubTotal", (int)tipoAcrescimoSubTotal);
            info.AddValue("tipoDescontoSubTotal", (int)tipoDescontoSubTotal);
            info.AddValue("codVendedor", codVendedor);
            info.AddValue("valorPago", valorPago);
            // SubTotal and Numero are written through their properties rather than their fields.
            // Saving state can therefore recompute the subtotal or query the printer.
            info.AddValue("subTotal", SubTotal);
            info.AddValue("countersRefreshed", (uint)(int)countersRefreshed);

            info.AddValue("itens", itens, itens.GetType());
            info.AddValue("pagamentos", pagamentos, pagamentos.GetType());
            info.AddValue("numero", Numero, numero.GetType());
            info.AddValue("dirtyData", dirtyData, dirtyData.GetType());

            info.AddValue("numeroItensValidos", numeroItensValidos);
            info.AddValue("totalVendido", totalVendido);

            if (cliente != null)
                info.AddValue("cliente", cliente, cliente.GetType());

        }

        /// <summary>
        /// Rewrites the whole state file after each operation. SkipClosing is set for the duration
        /// only if it was not already set, so an outer sequence that set it keeps it.
        /// </summary>
        internal void SalvarEstadoCupom()
        {
            bool restoreSkipClose = false;
            if (!ImpressoraFiscal.Logger.SkipClosing)
            {
                ImpressoraFiscal.Logger.SkipClosing = true;
                restoreSkipClose = true;
            }

            IFormatter formatter = new BinaryFormatter();
            // FileMode.Create truncates any previous file, and FileShare.None keeps other handles
            // out while the file is written.
            Stream stream = new FileStream(CUPOM_FISCAL_FILE,
                        FileMode.Create, FileAccess.Write, FileShare.None);

            try
            {
                formatter.Serialize(stream, this);
            }
            finally
            {
                stream.Close();
            }

            if (restoreSkipClose)
                ImpressoraFiscal.Logger.SkipClosing = false;
        }

        /// <summary>
        /// A relative path, resolved against the process's current directory.
        /// </summary>
        internal const string CUPOM_FISCAL_FILE = "cupomFiscal.bin";

        #endregion
    }
}
