namespace Pririro.Fiscal.ECF.CupomFiscal
{
	using System;
	using System.Globalization;

	/// <summary>
	/// Utilizado para a configuração dos itens do cupom fiscal.
	/// </summary>
	[Serializable]
	public class Item : ICloneable
	{
		/// <summary>
		/// Retorna o maior valor unitário permitido para vendas de itens em cupom fiscal 
		/// com 2 casas decimais.
		/// </summary>
		public static readonly decimal VALOR_UNITARIO_MAXIMO_2CASAS = (decimal)999999.99;

		/// <summary>
		/// Retorna o maior valor unitário permitido para vendas de itens em cupom fiscal 
		/// com 3 casas decimais.
		/// </summary>
		public static readonly decimal VALOR_UNITARIO_MAXIMO_3CASAS = (decimal)99999.999;

		/// <summary>
		/// Retorna o maior valor que a quantidade fracionária do ítem pode assumir.
		/// </summary>
		public static readonly decimal QUANTIDADE_FRACIONARIA_MAXIMA = (decimal)9999.999;

		/// <summary>
		/// Retorna o maior valor que o desconto pode possuir.
		/// </summary>
		public static readonly decimal VALOR_MAXIMO_DESCONTO = ( decimal ) 99999.99;

		/// <summary>
		/// Retorna o maior tamanho da descrição que pode ser registrada no item.
		/// </summary>
		public const short TAMANHO_MAXIMO_DESCRICAO = 29;

		/// <summary>
		/// Retorna o maior tamanho do código que pode ser registrado no item.
		/// </summary>
		public const short TAMANHO_MAXIMO_CODIGO = 13;

		/// <summary>
		/// Retorna o tamanho da parte inteira da quantidade que deve ser registrada na ECF.
		/// </summary>
		public const short TAMANHO_QUANTIDADE_INTEIRA = 4;

		/// <summary>
		/// Retorna o tamanho da parte fracionária da quantidade que deve ser registrada na ECF.
		/// </summary>
		public const short TAMANHO_QUANTIDADE_FRACIONARIA = 7;

		/// <summary>
		/// Retorna o tamanho da variável que informa o valor do desconto quando ele é representado por 
		/// um percentual.
		/// </summary>
		public const short TAMANHO_DESCONTO_PERCENTUAL = 4;

		/// <summary>
		/// Retorna o tamanho da variável que informa o valor do desconto quando ele é representado por 
		/// um valor numérico real.
		/// </summary>
		public const short TAMANHO_DESCONTO_VALOR = 8;

		/// <summary>
		/// Retorna o tamanho do valor unitário padrão que deve ser registrado na ECF.
		/// </summary>
		public const short TAMANHO_VALOR_UNITARIO = 8;

		/// <summary>
		/// Retorna o maior valor que o campo quantidade inteira pode assumir.
		/// </summary>
		public const int QUANTIDADE_INTEIRA_MAXIMA = 9999;

		/// <summary>
		/// Informa o status do item. 
		/// Funciona como enumerador de estados do item, para se verificar estados dos itens 
		/// use a propriedade Status. Os valores para comparação estão em StatusItem.
		/// </summary>
		[NonSerialized]
		protected EstadoItem statusClass = null;

		/// <summary>
		/// Informa o status do item. 
		/// </summary>
		internal StatusItem m_status = StatusItem.NaoValidado;

		/// <summary>
		/// Informa o número sequencial do item que deve ser único no sistema. Compreende o número de 1 até 16k.
		/// </summary>
		protected int m_numeroSequencial = 0;

		/// <summary>
		/// CasasDecimais do valor unitario do item
		/// </summary>
		protected int m_casasDecimais = 2;

		/// <summary>
		/// Número de casas decimais do desconto e acréscimo no item.
		/// </summary>
		protected int m_casasDecimaisDescontoAcrescimo = 2;

		/// <summary>
		/// Número de casas decimais da quantidade no item.
		/// </summary>
		protected int m_casasDecimaisQuantidade = 3;

		/// <summary>
		/// Aliquota utilizada no item.
		/// </summary>
		protected string m_aliquota = null;

		/// <summary>
		/// Descrição do item que deve ter o máximo de 29 caracteres.
		/// </summary>
		protected string m_descricao = null;

		/// <summary>
		/// Código do item que deve possuir 13 caracteres.
		/// </summary>
		protected string m_codigo = null;

		/// <summary>
		/// Informa a quantidade de itens que devem ser registrados.
		/// </summary>
		protected decimal m_quantidade = 0;

		/// <summary>
		/// Informa o valor unitário que deve ser registrado no ECF.
		/// </summary>
		protected decimal m_valorUnitario = 0;

		/// <summary>
		/// Informa o valor de desconto.
		/// </summary>
		protected decimal m_valorDesconto = 0;

		/// <summary>
		/// Informa o valor de acréscimo.
		/// </summary>
		protected decimal m_valorAcrescimo = 0;

		/// <summary>
		/// String que contém a quantidade formatada como deve ser passada para a ECF. 
		/// </summary>
		protected string m_quantidadeFormatada = "";

		/// <summary>
		/// String que contém o valor unitário formatado como deve ser passado para a ECF. 
		/// </summary>
		protected string m_valorUnitarioFormatado = "";

		/// <summary>
		/// String que contém o valor de desconto formatado como deve ser passado para a ECF. 
		/// </summary>
		protected string m_valorDescontoFormatado = "";

		/// <summary>
		/// String que contém o valor de acréscimo formatado como deve ser passado para a ECF. 
		/// </summary>
		protected string m_valorAcrescimoFormatado = "";

		/// <summary>
		/// Valor total dos acréscimos efetuados no item.
		/// </summary>
		protected decimal m_valorTotalAcrescido = 0;

		/// <summary>
		/// Valor total dos descontos efetuados no item.
		/// </summary>
		protected decimal m_valorTotalDescontado = 0;

		/// <summary>
		/// Valor total do item.
		/// </summary>
		protected decimal m_valorTotal = 0;

		/// <summary>
		/// Informa o tipo de quantidade inteira ou fracionária que deve ser registrado na ECF.
		/// </summary>
		protected TipoQuantidade m_tipoQtde = TipoQuantidade.Inteira;

		/// <summary>
		/// Propriedade que informa o tipo de desconto que esta sendo utilizado.
		/// </summary>
		protected TipoAcrescimoDesconto m_tipoDesconto = TipoAcrescimoDesconto.Valor;

		/// <summary>
		/// Propriedade que informa o tipo de acréscimo que esta sendo utilizado.
		/// </summary>
		protected TipoAcrescimoDesconto m_tipoAcrescimo = TipoAcrescimoDesconto.Valor;

		/// <summary>
		/// Informa se o formato de truncamento será utilizado ou não.
		/// </summary>
		protected bool m_truncamento = true;

		/// <summary>
		/// Informa o tamanho da string do desconto a ser enviado de acordo com o tipo.
		/// </summary>
		protected int m_tamanhoFormatadoDesconto = 0;

		/// <summary>
		/// Informa o tamanho da string do acréscimo a ser enviado de acordo com o tipo.
		/// </summary>
		protected int m_tamanhoFormatadoAcrescimo = 0;

		/// <summary>
		/// Armazena a porcentagem de aliquota de ICMS ou de ISS
		/// </summary>
		protected decimal m_percentualAliquota = 0;

		/// <summary>
		/// Armazena o tipo de aliquota de ICMS ou ISS
		/// </summary>
		protected string m_tipoAliquota = "ICMS";

		/// <summary>
		/// Construtor básico do item utilizado para setar seus atributos principais.
		/// </summary>
		public Item()
		{
		}

		/// <summary>
		/// Retorna o tamanho máximo que pode possuir o valor unitário enviado para o ECF.
		/// </summary>
		protected virtual short TamanhoMaximoValorUnitario
		{
			get
			{
				return Item.TAMANHO_VALOR_UNITARIO;
			}
		}

		/// <summary>
		/// Retorna o tamanho máximo que pode possuir o valor do desconto enviado para o ECF.
		/// </summary>
		protected virtual short TamanhoMaximoDescontoValor
		{
			get
			{
				return Item.TAMANHO_DESCONTO_VALOR;
			}
		}

		/// <summary>
		/// Retorna a quantidade formatada que será passada para o ECF..
		/// </summary>
		internal string QuantidadeFormatada
		{
			get
			{
				return this.m_quantidadeFormatada;
			}
		}

		/// <summary>
		/// Retorna o valor do acréscimo formatado que será passado para o ECF.
		/// </summary>
		internal string ValorAcrescimoFormatado
		{
			get
			{
				return this.m_valorAcrescimoFormatado;
			}
		}

		/// <summary>
		/// Retorna o valor do desconto formatado que será passado para o ECF.
		/// </summary>
		internal string ValorDescontoFormatado
		{
			get
			{
				return this.m_valorDescontoFormatado;
			}
		}

		/// <summary>
		/// Retorna o valor unitário formatado que será passado para o ECF.
		/// </summary>
		internal string ValorUnitarioFormatado
		{
			get
			{
				return this.m_valorUnitarioFormatado;
			}
		}

		/// <summary>
		/// Seta ou retorna o valor que indica se o truncamento é executado ou não.
		/// True - Trunca os valores passados ao segundo dígito e passa para o ECF o formato de 2 casas decimais.
		/// False - Arredonda os valores passados ao segundo dígito e passa para o ECF o formato de 2 casas decimais.
		/// </summary>
		internal bool Truncamento
		{
			get
			{
				return this.m_truncamento;
			}
			set
			{
				// Switching between truncation and rounding changes the formatted values, so the
				// item has to be validated again.
				if(this.m_truncamento != value)
				{
					this.m_truncamento = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Informa ou ajusta o total do rateio de desconto.
		/// </summary>
		decimal totalRateio = 0;

		/// <summary>
		/// Seta ou retorna o total do Rateio.
		/// </summary>
		internal decimal TotalRateio
		{
			get
			{
				return this.totalRateio;
			}
			set
			{
				this.totalRateio = value;
			}
		}

		/// <summary>
		/// Retorna o valor total do item que foi passado para o ECF.
		/// </summary>
		public decimal ValorTotal
		{
			get
			{
				return this.m_valorTotal;
			}
		}

		/// <summary>
		/// Retorna o valor do acréscimo que foi passado para o ECF.
		/// </summary>
		public decimal TotalAcrescido
		{
			get
			{
				return this.m_valorTotalAcrescido;
			}
		}

		/// <summary>
		/// Retorna o valor do desconto que foi passado para o ECF.
		/// </summary>
		public decimal TotalDescontado
		{
			get
			{
				return this.m_valorTotalDescontado;
			}
		}

		/// <summary>
		/// Retorna o estado do item que informa se foi validado, se seus parâmetros são válidos ou se foram 
		/// registrados.
		/// </summary>
		public EstadoItem Status
		{
			get
			{
				// The status wrapper is recreated whenever it is missing. The field is
				// NonSerialized, so it is null after deserialization and is rebuilt on first
				// access.
				if( this.statusClass == null || ! this.statusClass.Initialized )
				{
					this.statusClass = new EstadoItem( this );
				}
				return this.statusClass;
			}
		}

		/// <summary>
		/// Retorna o número sequencial do item passado para o ECF.
		/// </summary>
		public int NumeroSequencial
		{
			get
			{
				return this.m_numeroSequencial;
			}
		}

		/// <summary>
		/// Código do item, que utiliza-se para manter o relacionamento entre itens e produtos cadastrados no
		/// sistema do usuário.
		/// Tamanho máximo de 13 caracteres.
		/// </summary>
		public string Codigo
		{
			get
			{
				return this.m_codigo;
			}
			set
			{
				// A null current value always counts as a change. Assigning null when the current
				// value is not null also counts as a change, because CompareTo(null) returns a
				// nonzero result.
				if(this.m_codigo == null || m_codigo.CompareTo( value ) != 0)
				{
					this.m_codigo = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Descrição do item, que corresponde ao produto cadastrado no sistema do cliente.
		/// Tamanho máximo de 29 caracteres.
		/// </summary>
		public string Descricao
		{
			get
			{
				return this.m_descricao;
			}
			set
			{
				if(this.m_descricao == null || m_descricao.CompareTo( value ) != 0)
				{
					this.m_descricao = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Informa a alíquota que deve ser utilizada no item a ser registrado na ECF.
		/// Utiliza as aliquotas padrões das ECF e pode ser alterada posteriormente pela classe de 
		/// alíquota.
		/// </summary>
		public string Aliquota
		{
			get
			{
				return this.m_aliquota;
			}
			set
			{
				if(this.m_aliquota == null || m_aliquota.CompareTo( value ) != 0)
				{
					this.m_aliquota = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Retorna o percentual da aliquota passada na ECF no formato: "9999,99"
		/// </summary>
		public decimal PercentualAliquota
		{
			get
			{
				return this.m_percentualAliquota;
			}
		}

		/// <summary>
		/// Retorna a string que informa se o tipo informado anteriormente é ICMS ou ISS
		/// </summary>
		public string TipoAliquota
		{
			get
			{
				return this.m_tipoAliquota;
			}
		}

		/// <summary>
		/// Informa se a quantidade do item deve ser fracionária ou inteira.
		/// Inteira - a quantidade a ser informada no item deve possuir apenas parte inteira.
		/// Fracionária - a quantidade a ser informada possui a parte fracionária e a inteira e será utilizada 
		/// conforme o documento informa.
		/// </summary>
		public TipoQuantidade TipoQuantidade
		{
			get
			{
				return this.m_tipoQtde;
			}
			set
			{
				if(this.m_tipoQtde != value)
				{
					this.m_tipoQtde = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Informa a quantidade e define a propriedade QuantidadeFormatada, com o valor a ser enviado ao ECF.
		/// A parte inteira deve possuir no máximo 4 dígitos.
		/// Caso a quantidade seja fracionária, pode possuir até 3 casas decimais.
		/// </summary>
		public decimal Quantidade
		{
			get
			{
				return this.m_quantidade;
			}
			set
			{
				if(this.m_quantidade != value)
				{
					this.m_quantidade = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Número de casas decimais do valor unitário do item.
		/// Com 2 casas decimais: o valor unitário com no máximo 999999,99 (6 dígitos na parte inteira 
		/// e 2 na parte fracionária).
		/// Com 3 casas decimais: o valor unitário com no máximo 99999,999 (5 dígitos na parte inteira 
		/// e 3 na parte fracionária).
		/// </summary>
		public int CasasDecimais
		{
			get
			{
				return this.m_casasDecimais;
			}
			set
			{
				// Values other than 2 or 3 are ignored silently, and neither the value nor the
				// status changes.
				if(value == 2 || value == 3)
				{
					this.m_casasDecimais = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Valor unitário que cada item deveria ter se fossem registrados um a um, 
		/// desconsiderando o desconto do item.
		/// Com 3 casas decimais no item, pode possuir 5 dígitos na parte inteira e três na parte 
		/// fracionária.
		/// Com 2 casas decimais no item, pode possuir 6 dígitos na parte inteira e duas na parte 
		/// fracionária.
		/// </summary>
		public decimal ValorUnitario
		{
			get
			{
				return this.m_valorUnitario;
			}
			set
			{
				if(this.m_valorUnitario != value)
				{
					this.m_valorUnitario = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Tipo do desconto que será efetuado no item. Valor ou percentual.
		/// O padrão é valor.
		/// </summary>
		public TipoAcrescimoDesconto TipoDesconto
		{
			get
			{
				return this.m_tipoDesconto;
			}
			set
			{
				if(this.m_tipoDesconto != value)
				{
					this.m_tipoDesconto = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Valor do desconto do item.
		/// Quando o tipo de desconto é percentual, o valor será utilizado para descontar do valor 
		/// total do item somado o valor do acréscimo.
		/// Quando o tipo do desconto é de valor, o valor será subtraído do valor total do item 
		/// somado o valor total do acréscimo.
		/// O padrão é valor monetário e não pode possuir valor maior que o valor total do item 
		/// antes de efetuar o acréscimo e o desconto.
		/// Valor máximo = 99999,99.
		/// O tipo de desconto por percentual tem caráter de ser utilizado em impressoras espefícicas das fs345 
		/// em diante e da linha Ecologic.
		/// </summary>
		public decimal ValorDesconto
		{
			get
			{
				return this.m_valorDesconto;
			}
			set
			{
				if(this.m_valorDesconto != value)
				{
					this.m_valorDesconto = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Valor do acréscimo do item.
		/// Quando o tipo de acréscimo é percentual, o valor será utilizado para acrescentar no valor 
		/// total do item já descontado o valor total do desconto.
		/// Quando o tipo do desconto é de valor, o valor será adicionado ao valor total do item já 
		/// descontado o valor total do desconto.
		/// O padrão é valor monetário e não pode possuir valor maior que o valor total do item 
		/// antes de efetuar o acréscimo e o desconto.
		/// O tipo de acréscimo por percentual tem caráter de ser utilizado em impressoras espefícicas das fs345 
		/// em diante e da linha Ecologic.
		/// </summary>
		public virtual decimal ValorAcrescimo
		{
			get
			{
				return this.m_valorAcrescimo;
			}
			set
			{
				if(this.m_valorAcrescimo != value)
				{
					this.m_valorAcrescimo = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Tipo do acréscimo que será efetuado no item. Valor ou percentual.
		/// O padrão é valor.
		/// </summary>
		public virtual TipoAcrescimoDesconto TipoAcrescimo
		{
			get
			{
				return this.m_tipoAcrescimo;
			}
			set
			{
				if(this.m_tipoAcrescimo != value)
				{
					this.m_tipoAcrescimo = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Método de clonagem genérica de objeto para o objeto passado como parâmetro.
		/// </summary>
		/// <param name="item">Objeto que receberá os valores contidos no item a ser clonado.</param>
		/// <returns>Retorna a cópia do objeto.</returns>
		protected object Clone( Item item )
		{
			// statusClass is not copied, so the clone creates its own wrapper on demand that
			// points to itself. Formatted strings and m_casasDecimais of the discount and quantity
			// are not copied either. FormatarValores must run on the clone before sending.
			item.m_aliquota = this.m_aliquota;
			item.m_casasDecimais = this.m_casasDecimais;
			item.m_codigo = this.m_codigo;
			item.m_descricao = this.m_descricao;
			item.m_quantidade = this.m_quantidade;
			item.m_tipoDesconto = this.m_tipoDesconto;
			item.m_numeroSequencial = this.m_numeroSequencial;
			item.m_status = this.m_status;
			item.m_tipoQtde = this.m_tipoQtde;
			item.m_valorDesconto = this.m_valorDesconto;
			item.m_valorUnitario = this.m_valorUnitario;
			item.m_valorTotal = this.m_valorTotal;
			item.m_truncamento = this.m_truncamento;
			item.m_valorAcrescimo = this.m_valorAcrescimo;
			item.m_valorTotalAcrescido = this.m_valorTotalAcrescido;
			item.m_valorTotalDescontado = this.m_valorTotalDescontado;
			item.m_tipoAcrescimo = this.m_tipoAcrescimo;
			item.m_tipoAliquota = this.m_tipoAliquota;
			item.m_percentualAliquota = this.m_percentualAliquota;
			item.TotalRateio = this.totalRateio;
			
			return item;
		}

		/// <summary>
		/// Verifica se o valor unitário do item é válido.
		/// </summary>
		protected virtual bool ValorUnitarioValido()
		{
			if( this.m_valorUnitario <= 0 )
			{
				return false;
			}

			if( this.m_casasDecimais == 2 )
			{
				if( this.m_valorUnitario > VALOR_UNITARIO_MAXIMO_2CASAS )
				{
					return false;
				}
			}
			else
			{
				if( this.m_valorUnitario > VALOR_UNITARIO_MAXIMO_3CASAS )
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Verifica se a descrição do item é um valor válido.
		/// </summary>
		protected virtual bool DescricaoValida()
		{
			// DescricaoValida and CodigoValido assume the field is not null. Validar checks for
			// null before calling them.
			if( this.m_descricao.Length > TAMANHO_MAXIMO_DESCRICAO )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Verifica se o código do item é um valor válido.
		/// </summary>
		protected virtual bool CodigoValido()
		{
			if( this.m_codigo.Length > TAMANHO_MAXIMO_CODIGO )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Verifica se a quantidade do item é um valor válido.
		/// </summary>
		protected virtual bool QuantidadeValida()
		{
			if( this.m_quantidade < 0 )
			{
				return false;
			}

			if( this.m_tipoQtde == TipoQuantidade.Inteira )
			{
				if( ! Validacao.IsInteger( this.m_quantidade ) )
				{
					return false;
				}
				// The cast truncates toward zero. IsInteger has already filtered out fractions, so
				// only the magnitude is checked against 9999.
				if( (int) this.m_quantidade > QUANTIDADE_INTEIRA_MAXIMA )
				{
					return false;
				}
			}
			else
			{
				// Fractional quantities are checked against the maximum, and their number of
				// decimal places is not checked here.
				if( this.m_quantidade > QUANTIDADE_FRACIONARIA_MAXIMA )
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Verifica se o desconto do item é um valor válido.
		/// </summary>
		protected virtual bool DescontoValido()
		{
			if( this.m_valorDesconto != 0 )
			{
				// ValorDesconto is read through the property here, so a subclass override of the
				// getter would change this check.
				if( ValorDesconto < 0)
				{
					return false;
				}

				if(this.m_tipoDesconto == TipoAcrescimoDesconto.Valor)
				{
					if( ValorDesconto > VALOR_MAXIMO_DESCONTO )
					{
						return false;
					}
					// The discount cannot exceed the raw gross total (unit price times quantity).
					// Example: 2 units at 10.00 allow at most 20.00.
					if( this.m_valorDesconto > (this.m_valorUnitario * this.m_quantidade) )
					{
						return false;
					}
				}
				else
				{
					// A percentage must be below 100, so a 100 percent discount is rejected.
					if( this.m_valorDesconto >= 100)
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Verifica se o acréscimo do item é um valor válido.
		/// </summary>
		protected virtual bool AcrescimoValido()
		{
			if( this.m_valorAcrescimo != 0 )
			{
				if( this.m_valorAcrescimo < 0 )
				{
					return false;
				}

				if(this.m_tipoAcrescimo == TipoAcrescimoDesconto.Valor)
				{
					// A surcharge in value is capped by the same gross total as the discount. The
					// 99999.99 limit applies only to the discount.
					if( this.m_valorAcrescimo > (this.m_valorUnitario * this.m_quantidade ) )
					{
						return false;
					}
				}
				else
				{
					if( this.m_valorAcrescimo >= 100 )
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Método que verifica se a unidade de medida informada é válida.
		/// </summary>
		/// <returns></returns>
		protected virtual bool UnidadeMedidaValida()
		{
			return true;
		}

		/// <summary>
		/// Método que formata os valores dos atributos da classe Item com os parâmetros
		/// necessários para enviar os dados para a ECF.
		/// </summary>
		internal virtual void FormatarValores()
		{
			// The unit-price formatter uses the item's own decimal places. The quantity, discount
			// and surcharge each get their own formatter below.
			Validacao val = new Validacao(this.m_truncamento, this.m_casasDecimais == 3);
  
			// formatando o valor unitario
			this.m_valorUnitarioFormatado = val.FormataValor(this.m_valorUnitario, this.TamanhoMaximoValorUnitario);

			// Verifica se a quantidade é inteira ou fracionária e formata com as casas decimais correspondentes.
			if( this.m_tipoQtde == TipoQuantidade.Inteira )
			{
				// An integer quantity is sent as 4 digits padded with leading zeros, for example
				// 12 becomes "0012". The cast drops any fraction.
				this.m_quantidadeFormatada = ((int)this.m_quantidade).ToString().PadLeft(TAMANHO_QUANTIDADE_INTEIRA, '0');
			}
			else 
			{
				val = new Validacao(m_truncamento, this.m_casasDecimaisQuantidade == 3);
				this.m_quantidadeFormatada = val.FormataValor(this.m_quantidade, TAMANHO_QUANTIDADE_FRACIONARIA);
			}

			// A percentage uses a 4-character field. A value uses the width from
			// TamanhoMaximoDescontoValor, which is 8 for Item and 10 for ItemExtendido.
			this.m_tamanhoFormatadoDesconto = TAMANHO_DESCONTO_PERCENTUAL;
			if(this.m_tipoDesconto == TipoAcrescimoDesconto.Valor)
			{
				this.m_tamanhoFormatadoDesconto = this.TamanhoMaximoDescontoValor;
			}

			// This formatter is shared by the discount and the surcharge, so both use
			// m_casasDecimaisDescontoAcrescimo.
			val = new Validacao(m_truncamento, this.m_casasDecimaisDescontoAcrescimo == 3);
			// Formata o valor do desconto de acordo com o parâmetro informado para ser enviado para a ECF.
  			this.m_valorDescontoFormatado = val.FormataValor(this.m_valorDesconto, this.m_tamanhoFormatadoDesconto);

			this.m_tamanhoFormatadoAcrescimo = TAMANHO_DESCONTO_PERCENTUAL;
			if(this.m_tipoAcrescimo == TipoAcrescimoDesconto.Valor)
			{
				this.m_tamanhoFormatadoAcrescimo = this.TamanhoMaximoDescontoValor;
			}
  
			// Formata o valor do acréscimo de acordo com o parâmetro informado para ser enviado para a ECF.
  			this.m_valorAcrescimoFormatado = val.FormataValor(this.m_valorAcrescimo, this.m_tamanhoFormatadoAcrescimo);
		}

		/// <summary>
		/// Método que seta no Item o numero sequencial enviado pela ECF.
		/// </summary>
		/// <param name="numeroSequencial">Número sequencial do item enviado pela ECF no parâmetro 
		/// <paramref name="numeroSequencial"/>.</param>
		internal bool SetarNumeroSequencial( int numeroSequencial )
		{
			// Values of zero or less are ignored and the current number is kept. The method
			// returns false in every case.
			if( numeroSequencial > 0 )
			{
				this.m_numeroSequencial = numeroSequencial;
			}
			return false;
		}

		/// <summary>
		/// Método que seta se o item foi registrado na ECF.
		/// </summary>
		/// <param name="status">Status correspondente a um valor definido no <see cref="StatusItem"/>.</param>
		/// <seealso cref="StatusItem"/>
		internal void SetarStatus( StatusItem status )
		{
			this.m_status = status;

			// Totals are recalculated only when the item becomes Registrado. Every other status
			// leaves the stored totals unchanged.
			if( status == StatusItem.Registrado )
			{
				this.m_valorTotal = this.m_valorUnitario;

				this.m_valorTotal *= this.m_quantidade;
 
				// The gross total is rounded or truncated first, so the percentage surcharge and
				// discount are based on the rounded value. Example: 3 units at 0.333 give 0.999,
				// which becomes 0.99 when truncated.
				this.m_valorTotal = Validacao.FormataCasasDecimais( this.m_valorTotal, this.m_truncamento, false );

				this.m_valorTotalAcrescido = 0;
				// Calcula o valor do acrescimo
				if( this.m_valorAcrescimo != 0 )
				{
					if ( this.m_tipoAcrescimo == TipoAcrescimoDesconto.Percentual )
					{
						// Both percentages use the gross total, not a total that already includes
						// the surcharge or discount. Example: on 100.00, a 10 percent surcharge
						// and a 10 percent discount give 100.00 + 10.00 - 10.00 = 100.00.
						this.m_valorTotalAcrescido = ( this.m_valorTotal * Validacao.FormataCasasDecimais( this.m_valorAcrescimo, this.m_truncamento, false ) ) / 100;
					}
					else
					{
						this.m_valorTotalAcrescido = this.m_valorAcrescimo;
					}
				}
  
				this.m_valorTotalDescontado = 0;
				// Calcula o valor do desconto
				if( this.m_valorDesconto != 0 )
				{
					if ( this.m_tipoDesconto == TipoAcrescimoDesconto.Percentual )
					{
						this.m_valorTotalDescontado = ( this.m_valorTotal * Validacao.FormataCasasDecimais( this.m_valorDesconto, this.m_truncamento, false ) ) / 100;
					}
					else
					{
						this.m_valorTotalDescontado = this.m_valorDesconto;
					}
				}

				this.m_valorTotalAcrescido = Validacao.FormataCasasDecimais( this.m_valorTotalAcrescido, this.m_truncamento, false );
				this.m_valorTotalDescontado = Validacao.FormataCasasDecimais( this.m_valorTotalDescontado, this.m_truncamento, false );
				
				// The final total is gross plus surcharge minus discount, each one already rounded
				// or truncated on its own.
				this.m_valorTotal = this.m_valorTotal + this.m_valorTotalAcrescido - this.m_valorTotalDescontado;
			}
		}

		/// <summary>
		/// Informa que um acréscimo foi executado no item.
		/// </summary>
		/// <param name="tipo">Informa o tipo de acréscimo executado.</param>
		/// <param name="valor">Informa o valor do acréscimo efetuado no item.</param>
		internal void Acrescer( TipoAcrescimoDesconto tipo, decimal valor )
		{
			// This is applied only once per item and only after registration. While
			// m_valorTotalAcrescido is not zero, later calls are ignored until CancelarAcrescimo
			// sets it back to zero.
			if( this.m_valorTotalAcrescido == 0 &&
				this.m_status == StatusItem.Registrado )
			{
				if( tipo == TipoAcrescimoDesconto.Percentual )
				{
					// The percentage uses the current total, which may already include a discount.
					this.m_valorTotalAcrescido = ( this.m_valorTotal * valor ) / 100;
				}
				else
				{
					this.m_valorTotalAcrescido += valor;
				}

				// The third argument selects 3-decimal handling only when
				// m_casasDecimaisDescontoAcrescimo is not 2.
				this.m_valorTotalAcrescido = Validacao.FormataCasasDecimais( this.m_valorTotalAcrescido, this.m_truncamento, this.m_casasDecimaisDescontoAcrescimo == 2 ? false : true );
				this.m_valorTotal += this.m_valorTotalAcrescido;
			}
		}

		/// <summary>
		/// Informa que um desconto foi executado no item.
		/// </summary>
		/// <param name="tipo">Informa o tipo de desconto executado.</param>
		/// <param name="valor">Informa o valor do desconto efetuado no item.</param>
		internal void Descontar( TipoAcrescimoDesconto tipo, decimal valor )
		{
			// The same single-use rule applies to discounts. CancelarDesconto sets the total back
			// to zero so a new discount can be applied.
			if( this.m_valorTotalDescontado == 0 &&
				this.m_status == StatusItem.Registrado )
			{
				if( tipo == TipoAcrescimoDesconto.Percentual )
				{
					this.m_valorTotalDescontado = ( this.m_valorTotal * valor ) / 100;
				}
				else
				{
					this.m_valorTotalDescontado = valor;
				}

				this.m_valorTotalDescontado = Validacao.FormataCasasDecimais( this.m_valorTotalDescontado, this.m_truncamento, this.m_casasDecimaisDescontoAcrescimo == 2 ? false : true );
				this.m_valorTotal -= this.m_valorTotalDescontado;
			}
		}

		/// <summary>
		/// Método que desfaz uma operação de acréscimo no item caso o mesmo tenha sido acrescido
		/// na ECF.
		/// </summary>
		internal void CancelarAcrescimo()
		{
			// This undoes the surcharge that was added to the total. Calling it twice has no
			// further effect because the stored surcharge is already zero.
			this.m_valorTotal -= this.m_valorTotalAcrescido;
			this.m_valorTotalAcrescido = 0;
		}

		/// <summary>
		/// Método que desfaz uma operação de desconto no item caso o mesmo tenha sido descontado
		/// na ECF.
		/// </summary>
		internal void CancelarDesconto()
		{
			// This restores the discounted amount to the total and then clears the stored
			// discount.
			this.m_valorTotal += this.m_valorTotalDescontado;
			this.m_valorTotalDescontado = 0;
		}

		/// <summary>
		/// Método responsável por ajustar o percentual da aliquota passada na ECF, no formato "9999,99", para
		/// ser utilizado no relatório.
		/// </summary>
		/// <param name="percentualAliquota">Percentual da Aliquota. No formato: "9999,99"</param>
		internal void AjustaPercentualAliquota( decimal percentualAliquota )
		{
			this.m_percentualAliquota = percentualAliquota;
		}

		/// <summary>
		/// Método responsável por informar se o tipo da aliquota é ICMS ou ISS e ser utilizado no Relatório Gerencial 
		/// e no Cupom Fiscal.
		/// </summary>
		/// <param name="tipoAliquota">Tipo da aliquota. ICMS ou ISS.</param>
		internal void AjustaTipoAliquota( string tipoAliquota )
		{
			this.m_tipoAliquota = tipoAliquota;
		}

		/// <summary>
		/// Verifica se os valores a serem passados para o ECF são válidos de acordo
		/// com as especificações de cada um.
		/// Retorna um <see cref="ParametrosInvalidos"/> com os estados dos
		/// parâmetros informados caso algum esteja incorreto.
		/// </summary>
		/// <returns>Retorna os parâmetros que estão incorretos.</returns>
		/// <seealso cref="ParametrosInvalidos"/>
		public virtual ParametrosInvalidos Validar()
		{
			ParametrosInvalidos estado = new ParametrosInvalidos();

			// Validation runs only from NaoValidado. Any other status, including Validado or
			// Registrado, returns an empty list without re-checking. Every setter resets the
			// status to NaoValidado when the value changes, and that reset is what causes the item
			// to be validated again.
			if( m_status == StatusItem.NaoValidado )
			{
				Validacao val = new Validacao(this.m_truncamento, this.m_casasDecimais == 3);

				if( m_aliquota == null )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.AliquotaNaoInicializada ) );
				}
				else if( ! Informacoes.Aliquota.ValidarAliquota( ref m_aliquota, true ) )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.AliquotaFormatoIncorreto ) );
				}

				// A zero value counts as "not initialized" and not as invalid, so
				// ValorUnitarioValido only has to reject negative values and values above the
				// limit.
				if( m_valorUnitario == 0 )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.ValorUnitarioNaoInicializado ) );
				}
				else if( ! ValorUnitarioValido() )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.ValorUnitarioIncorreto ) );
				}

				if( m_descricao == null )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.DescricaoNaoInicializada ) );
				}
				else if( ! DescricaoValida() )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.DescricaoIncorreta ) );
				}

				if( m_codigo == null )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.CodigoNaoInicializado  ) );					
				}
				else if( ! CodigoValido() )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.CodigoIncorreto ) );					
				}

				// A zero quantity counts as "not initialized". Negative quantities reach
				// QuantidadeValida, which rejects them.
				if( m_quantidade == 0 )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.QuantidadeNaoInicializada ) );					
				}
				else if( ! QuantidadeValida() )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.QuantidadeIncorreta ) );					
				}

				if( ! DescontoValido() )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.DescontoIncorreto ) );
				}

				if( ! AcrescimoValido() )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.AcrescimoIncorreto ) );
				}

				if( ! UnidadeMedidaValida() )
				{
					estado.Adiciona( new ParametroInvalido( ParametroInvalido.MotivoErro.UnidadeMedidaIncorreta ) );					
				}

				// When errors are found the status stays NaoValidado and is never set to
				// ParametrosIncorreto here, so the next call to Validar checks everything again.
				if( estado.Count == 0 )
				{
					m_status = StatusItem.Validado;
				}
			}
			return estado;
		}

		/// <summary>
		/// Enumerador que contém os estados do item de cupom fiscal.
		/// </summary>
		public enum StatusItem
		{
			/// <summary>
			/// Informa que o Item não foi validado.
			/// </summary>
			NaoValidado				= 0x0000,
			/// <summary>
			/// Informa que o Item foi validado porém possui parâmetros incorretos.
			/// </summary>
			ParametrosIncorreto		= 0x0001,
			/// <summary>
			/// Informa que o Item foi validado e está apto a ser registrado.
			/// </summary>
			Validado = 0x0002,
			/// <summary>
			/// Informa que o Item foi validado internamente pela classe e registrado na ECF.
			/// </summary>
			Registrado				= 0x0003,
			/// <summary>
			/// Informa que o Item foi cancelado de acordo com os comandos apropriados.
			/// </summary>
			Cancelado = 0x0004
		}

		/// <summary>
		/// Classe que permite verificar os estados do item e algumas propriedades básicas.
		/// </summary>
		public class EstadoItem
		{
			/// <summary>
			/// Primeiro construtor do objeto que recebe como parâmetro o estado do item. A partir de 
			/// então, as verificações serão efetuadas sobre o estado do item para o qual foi criado.
			/// </summary>
			/// <param name="item">Item para o qual será verificado o estado, quando da chamada de um método.</param>
			internal EstadoItem( Item item )
			{
				this.item = item;
			}

			/// <summary>
			/// Construtor explicitamente declarado sem utilização.
			/// </summary>
			private EstadoItem()
			{
			}

			/// <summary>
			/// Informa se o objeto foi inicializado. Obs: Não é visível ao usuário.
			/// </summary>
			internal bool Initialized
			{
				get
				{
					if( item == null )
					{
						return false;
					}
					return true;
				}
			}

			/// <summary>
			/// Verifica se o item está validado.
			/// </summary>
			public bool Validado
			{
				get
				{
					// The StatusItem values are sequential, not bit flags: Registrado (3) holds the
					// Validado bit, so a registered item also counts as validated, and Cancelado (4)
					// does not. ParametroIncorreto and Registrado compare m_status for equality.
					if( ( item.m_status & StatusItem.Validado ) != 0 )
					{
						return true;
					}
					return false;
				}
			}

			/// <summary>
			/// Verifica se o item possui parâmetros incorretos.
			/// </summary>
			public bool ParametroIncorreto
			{
				get
				{
					if( item.m_status == StatusItem.ParametrosIncorreto )
					{
						return true;
					}
					return false;
				}
			}

			/// <summary>
			/// Verifica se o item foi registrado na ECF.
			/// </summary>
			public bool Registrado
			{
				get
				{
					if( item.m_status == StatusItem.Registrado )
					{
						return true;
					}
					return false;
				}
			}

			/// <summary>
			/// Verifica se o item foi cancelado.
			/// </summary>
			/// <exemple>
			/// <![CDATA[
			/// if( item.Status.Cancelado )
			/// {
			///     MessageBox.Show( "Item foi cancelado!" );
			/// }
			/// ]]>
			/// </exemple>
            public bool Cancelado
            {
                get
                {
                    // Cancelado is 0x4, the only value with this bit set, so this test matches
                    // Cancelado and nothing else.
                    if ((item.m_status & StatusItem.Cancelado) != 0)
                    {
                        return true;
                    }
                    return false;
                }
            }

			/// <summary>
			/// Retorna a descrição do estado do item atual.
			/// Pode possuir o valor "NaoValidado", "Validado" ou "Registrado".
			/// </summary>
			/// <example>
			/// <![CDATA[
			/// if( item.Status.ToString() == "Validado" )
			/// {
			///    MessageBox.Show( "Item validado!" );
			/// }
			/// ]]>
			/// </example>
			public override string ToString()
			{
				return this.item.m_status.ToString();
			}

			/// <summary>
			/// Variável que armazena o objeto que será utilizado para verificar os estados por meio
			/// desta classe.
			/// </summary>
			private Item item = null;
		}

		/// <summary>
		/// Retorna um clone do item atual com valores iguais aos parâmetros utilizados neste objeto, 
		/// mas do tipo Object para ser posteriormente atribuído.
		/// </summary>
		/// <example>
		/// <![CDATA[
		/// Item novoItem = (Item) itemAntigo.Clone();
		/// ]]>
		/// </example>
		/// <returns>Retorna o objeto que representa a cópia do item com o tipo correto de dado.</returns>
		public virtual object Clone()
		{
			Item item = new Item();
			return this.Clone( item );
		}

		/// <summary>
		/// Converte o Item para o formato string para ser utilizado como log para informações 
		/// retornadas nas respostas dos comandos enviados ou capturados em eventos relativos.
		/// </summary>
		/// <returns>Retorna string contendo os parametros do Item.</returns>
		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder( 500 );

			sb.AppendFormat( CultureInfo.CurrentCulture, "Codigo=\"{0}\", ", this.m_codigo );
			sb.AppendFormat( CultureInfo.CurrentCulture, "Descricao=\"{0}\", ", this.m_descricao );
			sb.AppendFormat( CultureInfo.CurrentCulture, "Aliquota=\"{0}\", ", this.m_aliquota );
			sb.AppendFormat( CultureInfo.CurrentCulture, "TipoQuantidade=\"{0}\", ", this.TipoQuantidade );
			sb.AppendFormat( CultureInfo.CurrentCulture, "Quantidade=\"{0}\", ", this.m_quantidade );
			sb.AppendFormat( CultureInfo.CurrentCulture, "CasasDecimais=\"{0}\", ", this.m_casasDecimais );
			sb.AppendFormat( CultureInfo.CurrentCulture, "ValorUnitario=\"{0}\", ", this.m_valorUnitario );
			sb.AppendFormat( CultureInfo.CurrentCulture, "TipoDesconto=\"{0}\", ", this.m_tipoDesconto );
			sb.AppendFormat( CultureInfo.CurrentCulture, "ValorDesconto=\"{0}\", ", this.m_valorDesconto );
			
			return sb.ToString();
		}
	}//class Item

	/// <summary>
	/// Classe responsável por configurar os itens que serão utilizados nos cupons fiscais
	/// da linha FS345 e Ecologic.
	/// </summary>
	[Serializable]
	public class ItemExtendido : Item
	{
		/// <summary>
		/// Armazena o tamanho máximo para que o usuário possa informar a descrição do item do 
		/// cupom fiscal para as impressoras da linha FS345 e Ecologic.
		/// </summary>
		public const short TAMANHO_MAXIMO_DESCRICAO_EXTENDIDA = 200;

		/// <summary>
		/// Armazena o tamanho máximo para que o usuário possa informar o valor unitário do item do 
		/// cupom fiscal para as impressoras da linha FS345 e Ecologic.
		/// </summary>
		public const short TAMANHO_VALOR_UNITARIO_EXTENDIDO = 9;

		/// <summary>
		/// Armazena o tamanho máximo para que o usuário possa informar o valor do desconto do item do 
		/// cupom fiscal para as impressoras da linha FS345 e Ecologic.
		/// </summary>
		public const short TAMANHO_DESCONTO_VALOR_EXTENDIDO = 10;

		/// <summary>
		/// Armazena o tamanho máximo para que o usuário possa informar o código do item do 
		/// cupom fiscal para as impressoras da linha FS345 e Ecologic.
		/// </summary>
		public const short TAMANHO_MAXIMO_CODIGO_EXTENDIDO = 48;

		/// <summary>
		/// Armazena o tamanho máximo para que o usuário possa informar a unidade de medida do item do 
		/// cupom fiscal para as impressoras da linha FS345 e Ecologic.
		/// </summary>
		public const short TAMANHO_UNIDADE_MEDIDA = 2;

		/// <summary>
		/// Construtor básico da classe que configura um item do cupom fiscal das impressoras 
		/// da linha FS345 e Ecologic.
		/// </summary>
		public ItemExtendido()
		{
		}

		/// <summary>
		/// Retorna o tamanho máximo do valor unitário das impressoras das linhas FS345 e Ecologic.
		/// </summary>
		protected override short TamanhoMaximoValorUnitario
		{
			get
			{
				return ItemExtendido.TAMANHO_VALOR_UNITARIO_EXTENDIDO ;
			}
		}

		/// <summary>
		/// Retorna o tamanho máximo do desconto das impressoras das linhas FS345 e Ecologic.
		/// </summary>
		protected override short TamanhoMaximoDescontoValor
		{
			get
			{
				return ItemExtendido.TAMANHO_DESCONTO_VALOR_EXTENDIDO;
			}
		}

		/// <summary>
		/// Armazena a unidade de medida quando o item é uma das impressoras FS345 ou Ecologic.
		/// </summary>
		public string UnidadeMedida
		{
			get
			{
				return this.unidadeMedida;
			}
			set
			{
				if(this.unidadeMedida != value)
				{
					this.unidadeMedida = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Propriedade que informa o acréscimo do item no cupom fiscal, que pode ser informado em valor ou 
		/// percentual para as impressoras da linha FS345 ou Ecologic.
		/// </summary>
		public override decimal ValorAcrescimo
		{
			get
			{
				return this.m_valorAcrescimo;
			}
			set
			{
				if(this.m_valorAcrescimo != value)
				{
					this.m_valorAcrescimo = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Propriedade que informa o tipo de acréscimo no cupom fiscal, que pode ser informado em valor ou 
		/// percentual para as impressoras da linha FS345 ou Ecologic.
		/// </summary>
		public override TipoAcrescimoDesconto TipoAcrescimo
		{
			get
			{
				return this.m_tipoAcrescimo;
			}
			set
			{
				if(this.m_tipoAcrescimo != value)
				{
					this.m_tipoAcrescimo = value;
					this.m_status = StatusItem.NaoValidado;
				}
			}
		}

		/// <summary>
		/// Verifica se a descrição do item é um valor válido.
		/// </summary>
		protected override bool DescricaoValida()
		{
			if( this.m_descricao.Length > TAMANHO_MAXIMO_DESCRICAO_EXTENDIDA )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Verifica se o código do item é um valor válido.
		/// </summary>
		protected override bool CodigoValido()
		{
			if( this.m_codigo.Length > TAMANHO_MAXIMO_CODIGO_EXTENDIDO )
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Método que verifica se a unidade de medida informada é válida.
		/// </summary>
		/// <returns></returns>
		protected override bool UnidadeMedidaValida()
		{
			if( this.unidadeMedida != null && this.unidadeMedida.Length > TAMANHO_UNIDADE_MEDIDA )
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Método que formata os valores dos atributos da classe Item com os parâmetros
		/// necessários para enviar os dados para a ECF dos modelos FS345 ou Ecologic.
		/// </summary>
		internal override void FormatarValores()
		{
			base.FormatarValores ();

			Validacao val = new Validacao(this.m_truncamento, this.m_casasDecimaisDescontoAcrescimo == 3);

			// This runs after base.FormatarValores has already formatted the surcharge as a
			// percentage, so the formatted string is overwritten here with the width of the value
			// field.
			if(this.m_valorAcrescimo != 0 && this.m_tipoAcrescimo == TipoAcrescimoDesconto.Percentual)
			{
				this.m_tipoAcrescimo = TipoAcrescimoDesconto.Valor;
				// Converts a percentage surcharge into a money value before sending, so the
				// printer always receives type Valor. The base is the rounded or truncated gross
				// total (unit price times quantity). Example: 10 percent on 3 units at 12.50 gives
				// 37.50 * 10 / 100 = 3.75.
				this.m_valorAcrescimo = (this.m_valorAcrescimo * val.FormataCasasDecimais(this.m_valorUnitario * this.m_quantidade))/100 ;
				this.m_valorAcrescimo = val.FormataCasasDecimais(m_valorAcrescimo);
				this.m_valorAcrescimoFormatado = val.FormataValor(this.m_valorAcrescimo, TAMANHO_DESCONTO_VALOR_EXTENDIDO);
			}
			// After this conversion the item keeps type Valor and the converted amount, so
			// FormatarValores is not idempotent. Calling it again does not apply the percentage a
			// second time.
			if(this.m_valorDesconto != 0 && this.m_tipoDesconto == TipoAcrescimoDesconto.Percentual)
			{
				this.m_tipoDesconto = TipoAcrescimoDesconto.Valor;
				// Converts a percentage discount into a money value on the same gross total.
				// Example: 5 percent on 37.50 gives 1.875, which is then cut to 1.87 or rounded to
				// 1.88 depending on Truncamento.
				this.m_valorDesconto = (this.m_valorDesconto * val.FormataCasasDecimais(this.m_valorUnitario * this.m_quantidade))/100 ;
				this.m_valorDesconto = val.FormataCasasDecimais(m_valorDesconto);
				this.m_valorDescontoFormatado = val.FormataValor(this.m_valorDesconto, TAMANHO_DESCONTO_VALOR_EXTENDIDO);
			}
		}

		/// <summary>
		/// Método responsável por clonar o objeto atual e retornar o valor do objeto a ser atribuído.
		/// </summary>
		/// <returns>Retorna o objeto ItemExtendido clonado.</returns>
		public override object Clone()
		{
			ItemExtendido itemExt = new ItemExtendido();
			base.Clone( itemExt );

			itemExt.unidadeMedida = this.unidadeMedida;
			return itemExt;
		}

		/// <summary>
		/// Verifica se os valores a serem passados para o ECF são válidos de acordo
		/// com as especificações de cada um.
		/// Retorna um <see cref="ParametrosInvalidos"/> com os estados dos
		/// parâmetros informados caso algum esteja incorreto.
		/// </summary>
		/// <returns>Retorna os parâmetros que estão incorretos.</returns>
		/// <seealso cref="ParametrosInvalidos"/>
		public override ParametrosInvalidos Validar()
		{
			// Utiliza o valor unitário com 3 casas decimais.
			if( this.m_casasDecimais == 2 )
			{
				this.m_casasDecimais = 3;
			}

			// A quantidade é sempre tratada como fracionária.
			if( this.m_tipoQtde == TipoQuantidade.Inteira )
			{
				this.m_tipoQtde = TipoQuantidade.Fracionaria;
			}

			return base.Validar();
		}

		/// <summary>
		/// Converte o ItemExtendido para o formato string para ser utilizado como log para informações 
		/// retornadas nas respostas dos comandos enviados ou capturados em eventos relativos.
		/// </summary>
		/// <returns>Retorna string contendo os parametros do ItemExtendido.</returns>
		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder( 600 );
			sb.Append( base.ToString() );
			sb.AppendFormat( CultureInfo.CurrentCulture, "TipoAcrescimo={0}, ", this.m_tipoAcrescimo );
			sb.AppendFormat( CultureInfo.CurrentCulture, "ValorAcrescimo={0}, ", this.m_valorAcrescimo );
			sb.AppendFormat( CultureInfo.CurrentCulture, "UnidadeMedida={0}, ", this.unidadeMedida );
			
			return sb.ToString();
		}

		/// <summary>
		/// Variável que armazena a unidade de medida quando o item é de um produto da linha FS345 ou Ecologic.
		/// </summary>
		private string unidadeMedida = null;
	}//class ItemExtendido

	/// <summary>
	/// Classe que permite utilizar uma lista de <see cref="Item"/> para composição de 
	/// um cupom fiscal.
	/// </summary>
	/// <seealso cref="Item"/>
	[Serializable]
	public class Itens : System.Collections.IEnumerable, ICloneable
	{
		/// <summary>
		/// Construtor da classe.
		/// </summary>
		internal Itens()
		{
		}

		/// <summary>
		/// Itera a lista de itens passando um a um em sequência.
		/// </summary>
		/// <param name="indice">Índice do item que será retornado da posição especificada 
		/// por este parâmetro.</param>
		/// <returns>Retorna o item relacionado ao índice informado.</returns>
		public Item this[int indice]
		{
			get
			{
				try
				{
					if( this.itensArray == null )
					{
						// The array snapshot is rebuilt lazily. Adicionar clears it, so indexes
						// always reflect the current queue order, which is insertion order.
						this.itensArray = this.itens.ToArray();
					}
					// An index outside the array returns null and does not throw.
					return (Item) this.itensArray[indice];
				}
				catch( IndexOutOfRangeException )
				{
				}
				return null;
			}
		}

		/// <summary>
		/// Retorna o tamanho da estrutura de itens, informando o número de Item-Base
		/// que foram adicionados.
		/// </summary>
		public int Count
		{
			get
			{
				return this.itens.Count;
			}
		}

		/// <summary>
		/// Insere um item na lista de itens.
		/// </summary>
		/// <param name="item">Objeto do tipo <see cref="Item"/> ou 
		/// <see cref="ItemExtendido"/> válidos para serem inseridos 
		/// na lista.</param>
		internal void Adicionar( Item item )
		{
			this.itens.Enqueue( item );
			this.itensArray = null;
		}

		/// <summary>
		/// Retorna o último Item-Base inserido na coleção, sem removê-lo.
		/// </summary>
		/// <returns>Retorna o último Item-Base da coleção.</returns>
		internal Item Peek()
		{
			// On an empty collection this asks for index -1 and returns null.
			return this[ this.itens.Count - 1 ];
		}

		/// <summary>
		/// Retorna a enumeração de itens de acordo com a interface
		/// IEnumerator da base do .NET.
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator()
		{
			return this.itens.GetEnumerator();
		}

		/// <summary>
		/// Retorna o primeiro item que corresponda ao número sequencial passado como parâmetro.
		/// </summary>
		/// <param name="numeroSequencial">Número sequencial do item que será procurado caso exista.</param>
		/// <returns>Retorna o primeiro item com o número sequencial requerido.</returns>
		public Item BuscarPorNumeroSequencial( int numeroSequencial )
		{
			// Returns the first match in insertion order. Items that are not registered keep
			// sequence number 0, so looking up 0 returns the first unregistered item.
			foreach( Item item in this )
			{
				if( item.NumeroSequencial == numeroSequencial )
				{
					return item;
				}
			}
			return null;
		}

		/// <summary>
		/// Fila que contém os itens inseridos na estrutura.
		/// </summary>
		private System.Collections.Queue itens = new System.Collections.Queue(4);

		/// <summary>
		/// Variável que contém uma cópia da fila para poder ser iterada pelo usuário.
		/// </summary>
		private object []itensArray = null;

		/// <summary>
		/// Método de cópia do objeto atribuído.
		/// </summary>
		/// <returns>Retorna o Item copiado e deve ser atribuído ao objeto de destino com o cast correto.</returns>
		public object Clone()
		{
			Itens itensClone = new Itens();

			foreach( Item item in this )
			{
				// Each item is cloned on its own, so the copy shares no Item instances with the
				// original.
				itensClone.Adicionar( (Item)item.Clone() );
			}
			return itensClone;
		}
	}//class Itens

	/// <summary>
	/// Informações sobre os pagamento efetuados em um cupom fiscal.
	/// </summary>
	[Serializable]
	public class PagamentoEfetuado : ICloneable
	{
		/// <summary>
		/// Armazena a descrição do tipo de pagamento associado a condição de pagamento.
		/// Ex.: DINHEIRO, CHEQUE, SELECAO 2
		/// </summary>
		internal string descricao = "";

		/// <summary>
		/// Armazena o valor do pagamento efetuado.
		/// </summary>
		internal decimal valor = 0;

		/// <summary>
		/// Informa a quantidade de parcelas do pagamento efetuado.
		/// </summary>
		internal int parcelas = 0;

		/// <summary>
		/// Informa a quantidade de pagamentos vinculados permitidos da condição de pagamento.
		/// </summary>
		internal int vinculadosPermitidos = 0;

		/// <summary>
		/// Construtor da classe <see cref="PagamentoEfetuado"/>.
		/// </summary>
		internal PagamentoEfetuado()
		{
		}

		/// <summary>
		/// Descrição do tipo de pagamento associado a condição de pagamento.
		/// Ex.: DINHEIRO, CHEQUE, SELECAO 2
		/// </summary>
		public string Descricao
		{
			get
			{
				return descricao;
			}
		}

		/// <summary>
		/// Valor do pagamento efetuado.
		/// </summary>
		public decimal Valor
		{
			get
			{
				return valor;
			}
		}

		/// <summary>
		/// Quantidade de parcelas do pagamento efetuado.
		/// </summary>
		public int Parcelas
		{
			get
			{
				return parcelas;
			}
		}

		/// <summary>
		/// Quantidade de pagamentos vinculados permitidos da condição de pagamento.
		/// </summary>
		public int VinculadosPermitidos
		{
			get
			{
				return vinculadosPermitidos;
			}
		}

		#region ICloneable Members

		/// <summary>
		/// Método que retorna um clone do objeto atual.
		/// </summary>
		public object Clone()
		{
			PagamentoEfetuado pagamentoEfetuado = new PagamentoEfetuado();
			pagamentoEfetuado.descricao				= this.descricao;
			pagamentoEfetuado.parcelas				= this.parcelas;
			pagamentoEfetuado.valor					= this.valor;
			pagamentoEfetuado.vinculadosPermitidos	= this.vinculadosPermitidos;
			return pagamentoEfetuado;
		}

		#endregion
	}

	/// <summary>
	/// Informações de pagamentos efetuados em um cupom fiscal.
	/// </summary>
	[Serializable]
	public class PagamentosEfetuados : System.Collections.IEnumerable, ICloneable
	{
		/// <summary>
		/// Construtor da classe <see cref="PagamentosEfetuados"/>.
		/// </summary>
		internal PagamentosEfetuados()
		{
		}

		/// <summary>
		/// Itera a lista de pagamentos efetuados.
		/// </summary>
		/// <param name="index">Índice do pagamento que será retornado da posição 
		/// especificada por este parâmetro.</param>
		/// <returns>Retorna o pagamento relacionado ao índice informado.</returns>
		public PagamentoEfetuado this[int index]
		{
			get
			{
				try
				{
					// ArrayList throws ArgumentOutOfRangeException for a bad index. That exception
					// is caught here and the indexer returns null.
					return (PagamentoEfetuado) list[index];
				}
				catch ( ArgumentOutOfRangeException )
				{
				}
				return null;
			}
		}

		/// <summary>
		/// Itera a lista de pagamentos efetuados, pela descrição passada como parâmetro.
		/// </summary>
		/// <param name="descricao">Descrição do pagamento para filtrar os resultados..</param>
		/// <returns>Retorna os pagamentos que corresponderem ao critério utilizado.</returns>
		public PagamentoEfetuado[] this[string descricao]
		{
			get
			{
				PagamentoEfetuado[] pagamentoEfetuado;
				System.Collections.Queue resultado = new System.Collections.Queue(2);

				// Procura o pagamento na propriedade que armazena os pagamentos efetuados.
				foreach ( PagamentoEfetuado item in this )
				{
					// The match is an exact, case-sensitive string comparison. When nothing
					// matches, an empty array is returned, never null.
					if ( item.Descricao == descricao )
					{
						resultado.Enqueue( item );
					}
				}

				if( resultado.Count > 0 )
				{
					pagamentoEfetuado = new PagamentoEfetuado[ resultado.Count ];
					// Queue.CopyTo keeps insertion order, so the results appear in the order the
					// payments were added.
					resultado.CopyTo( pagamentoEfetuado, 0 );
				}
				else
				{
					// Se não houver resultado adiciona array vazio
					pagamentoEfetuado = new PagamentoEfetuado[0];
				}

				return pagamentoEfetuado;
			}
		}

		/// <summary>
		/// Informa o tamanho da estrutura de pagamentos efetuados, informando o número de itens
		/// na lista.
		/// </summary>
		public int Count
		{
			get
			{
				return list.Count;
			}
		}

		/// <summary>
		/// Adiciona um pagamento efetuado na lista de pagamentos efetuados do relatório gerencial.
		/// </summary>
		/// <param name="pagamento">Objeto do tipo <see cref="PagamentoEfetuado"/>.</param>
		internal void Adicionar( PagamentoEfetuado pagamento )
		{
			list.Add( pagamento );
		}

		/// <summary>
		/// Remove objetos da estrutura e libera a memória pertencente a eles.
		/// </summary>
		internal void Clear()
		{
			list.Clear();
		}

		/// <summary>
		/// Retorna a enumeração de pagamentos efetuados de acordo com a interface
		/// IEnumerator da base do .NET.
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator()
		{
			return list.GetEnumerator();
		}

		#region ICloneable Members

		/// <summary>
		/// Método que retorna um clone do objeto atual.
		/// </summary>
		public object Clone()
		{
			PagamentosEfetuados pagamentosEfetuados = new PagamentosEfetuados();

			// Clonando todos os itens da lista
			foreach ( PagamentoEfetuado pagamentoEfetuado in this )
			{
				pagamentosEfetuados.Adicionar( (PagamentoEfetuado) pagamentoEfetuado.Clone() );
			}

			return pagamentosEfetuados;
		}

		#endregion

		/// <summary>
		/// Lista que armazena objetos do tipo <see cref="PagamentoEfetuado" />
		/// para a consulta de pagamentos efetuados em um cupom fiscal.
		/// </summary>
		private System.Collections.ArrayList list = new System.Collections.ArrayList(2);
	}
}
