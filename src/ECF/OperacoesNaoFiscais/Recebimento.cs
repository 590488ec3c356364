namespace Pririro.Fiscal.ECF.OperacoesNaoFiscais
{
	using System;
	using System.Collections;

	/// <summary>
	/// Representa um recebimento (linha) de um cupom não fiscal: o totalizador não fiscal, o valor,
	/// o acréscimo ou desconto do item, o número sequencial e o estado.
	/// </summary>
	[Serializable]
	public class Recebimento : ICloneable
	{
		/// <summary>
		/// Enumerador que contém os estados do recebimento. Os valores são flags e podem ser
		/// combinados.
		/// </summary>
		[Flags]
		public enum RecebimentoStatus
		{
			/// <summary>
			/// Informa que o recebimento foi registrado no cupom não fiscal.
			/// </summary>
			Registrado		= 0x0001,
			/// <summary>
			/// Informa que o recebimento possui acréscimo.
			/// </summary>
			Acrescimo		= 0x0002,
			/// <summary>
			/// Informa que o recebimento possui desconto.
			/// </summary>
			Desconto		= 0x0004,
			/// <summary>
			/// Informa que o recebimento foi cancelado.
			/// </summary>
			Cancelado		= 0x0008
		}

		/// <summary>
		/// Estado do recebimento (combinação de <see cref="RecebimentoStatus"/>).
		/// </summary>
		internal RecebimentoStatus status = 0;

		/// <summary>
		/// Número sequencial do recebimento no cupom, atribuído ao ser registrado (1 em diante).
		/// </summary>
		internal short numeroSeq = 0;

		/// <summary>
		/// Informa se o recebimento já foi enviado à impressora (impressoras fora do convênio novo).
		/// </summary>
		internal bool itemVendido = false;

		/// <summary>
		/// Objeto de consulta do estado; recriado sob demanda, pois não é seriado.
		/// </summary>
		[NonSerialized]
		private EstadoRecebimento statusClass = null;

		private short indiceTotalizador = -1;
		private string nomeTotalizador = "";
		private decimal valor = 0;
		private decimal acrescimo = 0;
		private decimal desconto = 0;
		private TipoAcrescimoDesconto tipoAcrescimoDesconto = TipoAcrescimoDesconto.Percentual;

		/// <summary>
		/// Construtor utilizado pelo Clone.
		/// </summary>
		private Recebimento()
		{
		}

		/// <summary>
		/// Cria um recebimento a partir do índice do totalizador não fiscal.
		/// </summary>
		/// <param name="indice">Índice do totalizador não fiscal.</param>
		/// <param name="valor">Valor do recebimento.</param>
		public Recebimento(short indice, decimal valor)
		{
			this.indiceTotalizador = indice;
			this.valor = valor;
		}

		/// <summary>
		/// Cria um recebimento a partir do nome do totalizador não fiscal; o índice fica -1 e é
		/// buscado na impressora pelo nome ao receber.
		/// </summary>
		/// <param name="nomeTotalizador">Nome do totalizador não fiscal (Máximo 16 caracteres).</param>
		/// <param name="valor">Valor do recebimento.</param>
		public Recebimento(string nomeTotalizador, decimal valor)
		{
			this.indiceTotalizador = -1;
			this.nomeTotalizador = nomeTotalizador;
			this.valor = valor;
		}

		/// <summary>
		/// Retorna o estado do recebimento (registrado, acrescido, descontado).
		/// </summary>
		public EstadoRecebimento Status
		{
			get
			{
				if( this.statusClass == null )
				{
					this.statusClass = new EstadoRecebimento( this );
				}
				return this.statusClass;
			}
		}

		/// <summary>
		/// Índice do totalizador não fiscal; -1 indica que será buscado pelo nome.
		/// </summary>
		public short IndiceTotalizador
		{
			get
			{
				return this.indiceTotalizador;
			}
			set
			{
				this.indiceTotalizador = value;
			}
		}

		/// <summary>
		/// Nome do totalizador não fiscal.
		/// </summary>
		public string NomeTotalizador
		{
			get
			{
				return this.nomeTotalizador;
			}
		}

		/// <summary>
		/// Valor bruto do recebimento, sem acréscimo nem desconto.
		/// </summary>
		public decimal Valor
		{
			get
			{
				return this.valor;
			}
		}

		/// <summary>
		/// Valor do recebimento com o acréscimo e o desconto do item: Valor + acréscimo - desconto.
		/// Em <see cref="TipoAcrescimoDesconto.Percentual"/> o acréscimo e o desconto são percentuais
		/// sobre o Valor; cada parcela é truncada em 2 casas decimais.
		/// </summary>
		public decimal ValorTotal
		{
			get
			{
				return this.valor + this.CalculaParcela( this.acrescimo ) - this.CalculaParcela( this.desconto );
			}
		}

		/// <summary>
		/// Número sequencial do recebimento no cupom (0 enquanto não registrado).
		/// </summary>
		public short NumeroSequencial
		{
			get
			{
				return this.numeroSeq;
			}
		}

		/// <summary>
		/// Acréscimo do item, em percentual ou valor conforme <see cref="TipoAcrescimoDesconto"/>.
		/// </summary>
		public decimal Acrescimo
		{
			get
			{
				return this.acrescimo;
			}
			set
			{
				this.acrescimo = value;
			}
		}

		/// <summary>
		/// Desconto do item, em percentual ou valor conforme <see cref="TipoAcrescimoDesconto"/>.
		/// </summary>
		public decimal Desconto
		{
			get
			{
				return this.desconto;
			}
			set
			{
				this.desconto = value;
			}
		}

		/// <summary>
		/// Tipo (percentual ou valor) do acréscimo e do desconto do item.
		/// </summary>
		public TipoAcrescimoDesconto TipoAcrescimoDesconto
		{
			get
			{
				return this.tipoAcrescimoDesconto;
			}
			set
			{
				this.tipoAcrescimoDesconto = value;
			}
		}

		/// <summary>
		/// Converte um acréscimo ou desconto em valor monetário, truncado em 2 casas decimais.
		/// </summary>
		private decimal CalculaParcela( decimal acrescimoDesconto )
		{
			if( acrescimoDesconto == 0 )
			{
				return 0;
			}
			if( this.tipoAcrescimoDesconto == TipoAcrescimoDesconto.Percentual )
			{
				acrescimoDesconto = ( this.valor * acrescimoDesconto ) / 100;
			}
			return Validacao.FormataCasasDecimais( acrescimoDesconto, true, false );
		}

		/// <summary>
		/// Classe que permite verificar os estados do recebimento.
		/// </summary>
		public class EstadoRecebimento
		{
			private Recebimento recebimento = null;

			internal EstadoRecebimento( Recebimento recebimento )
			{
				this.recebimento = recebimento;
			}

			/// <summary>
			/// Verifica se o recebimento foi registrado no cupom não fiscal.
			/// </summary>
			public bool Registrado
			{
				get
				{
					return ( this.recebimento.status & RecebimentoStatus.Registrado ) != 0;
				}
			}

			/// <summary>
			/// Verifica se o recebimento possui acréscimo.
			/// </summary>
			public bool Acrescimo
			{
				get
				{
					return ( this.recebimento.status & RecebimentoStatus.Acrescimo ) != 0;
				}
			}

			/// <summary>
			/// Verifica se o recebimento possui desconto.
			/// </summary>
			public bool Desconto
			{
				get
				{
					return ( this.recebimento.status & RecebimentoStatus.Desconto ) != 0;
				}
			}

			/// <summary>
			/// Retorna a descrição do estado atual.
			/// </summary>
			public override string ToString()
			{
				return this.recebimento.status.ToString();
			}
		}

		#region ICloneable Members

		/// <summary>
		/// Retorna uma cópia do recebimento, com estado e número sequencial.
		/// </summary>
		public object Clone()
		{
			Recebimento recebimento = new Recebimento();
			recebimento.status					= this.status;
			recebimento.numeroSeq				= this.numeroSeq;
			recebimento.itemVendido				= this.itemVendido;
			recebimento.indiceTotalizador		= this.indiceTotalizador;
			recebimento.nomeTotalizador			= this.nomeTotalizador;
			recebimento.valor					= this.valor;
			recebimento.acrescimo				= this.acrescimo;
			recebimento.desconto				= this.desconto;
			recebimento.tipoAcrescimoDesconto	= this.tipoAcrescimoDesconto;
			return recebimento;
		}

		#endregion
	}

	/// <summary>
	/// Lista de <see cref="Recebimento"/> de um cupom não fiscal.
	/// </summary>
	[Serializable]
	public class Recebimentos : IEnumerable
	{
		/// <summary>
		/// Lista que armazena objetos do tipo <see cref="Recebimento"/>, em ordem de inserção.
		/// </summary>
		private ArrayList list = new ArrayList(4);

		/// <summary>
		/// Construtor da classe <see cref="Recebimentos"/>.
		/// </summary>
		public Recebimentos()
		{
		}

		/// <summary>
		/// Número de recebimentos na lista.
		/// </summary>
		public int Count
		{
			get
			{
				return list.Count;
			}
		}

		/// <summary>
		/// Soma do <see cref="Recebimento.ValorTotal"/> dos recebimentos não cancelados. Não inclui
		/// acréscimo nem desconto sobre o subtotal do cupom.
		/// </summary>
		public decimal SubTotal
		{
			get
			{
				decimal total = 0;
				foreach( Recebimento recebimento in list )
				{
					if( ( recebimento.status & Recebimento.RecebimentoStatus.Cancelado ) == 0 )
					{
						total += recebimento.ValorTotal;
					}
				}
				return total;
			}
		}

		/// <summary>
		/// Adiciona um recebimento na lista.
		/// </summary>
		/// <param name="recebimento">Objeto do tipo <see cref="Recebimento"/>.</param>
		public void Adicionar( Recebimento recebimento )
		{
			list.Add( recebimento );
		}

		/// <summary>
		/// Retorna o recebimento com o número sequencial informado, ou null se não existir.
		/// </summary>
		/// <param name="numeroSequencial">Número sequencial do recebimento.</param>
		public Recebimento BuscarPorNumeroSequencial( short numeroSequencial )
		{
			foreach( Recebimento recebimento in list )
			{
				if( recebimento.NumeroSequencial == numeroSequencial )
				{
					return recebimento;
				}
			}
			return null;
		}

		/// <summary>
		/// Remove todos os recebimentos da lista.
		/// </summary>
		internal void Clear()
		{
			list.Clear();
		}

		/// <summary>
		/// Retorna a enumeração de recebimentos de acordo com a interface IEnumerator.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return list.GetEnumerator();
		}
	}
}
