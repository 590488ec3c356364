namespace Pririro.Fiscal.ECF
{
using System;

	/// <summary>
	/// Parâmetro de retorno de um determinado comando.
	/// </summary>
	internal struct ParametroRetorno
	{
		/// <summary>
		/// A tamanho of -1 means "to the end of the buffer".
		/// </summary>
		private int inicio; // posição inicial do parâmetro de retorno no buffer.
		private int tamanho; // tamanho do parâmetro de retorno no buffer.
		private TipoFormato tipo; // formato do parâmetro de retorno no buffer.

		/// <summary>
		/// Posição inicial do parâmetro de retorno no buffer.
		/// </summary>
		public int Inicio
		{
			get { return inicio; }
		}

		/// <summary>
		/// Tamanho do parâmetro de retorno no buffer.
		/// </summary>
		public int Tamanho
		{
			get { return tamanho; }
		}

		/// <summary>
		/// Formato do parâmetro de retorno no buffer.
		/// </summary>
		public TipoFormato Tipo
		{
				get { return tipo; }
		}

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="inicio">Posição inicial do parâmetro de retorno no buffer.</param>
		/// <param name="tamanho">Tamanho do parâmetro de retorno no buffer.</param>
		/// <param name="tipo">Formato do parâmetro de retorno no buffer.</param>
		internal ParametroRetorno(int inicio, int tamanho, TipoFormato tipo)
		{
			this.inicio = inicio;
			this.tamanho = tamanho;
			this.tipo = tipo;
		}

		/// <summary>
		/// Converte um buffer de bytes em uma string no formato BCD (Binary-Coded Decimal).<br></br>
		/// O BCD é um formato no qual cada nibble de um byte guarda um digito decimal. <br></br>
		/// Ex: 2 Bytes [0xA5, 0xC1] representam os valores 65 e 193 em decimal, respectivamente. <br></br>
		/// Esse método retorna uma string representando o valor decimal de cada um desses bytes
		/// usando cada nibble como um digito separado da string. <br></br>
		/// Ex: O método retornaria para o exemplo acima a string "65193".
		/// </summary>
		/// <param name="buffer">Buffer contendo valores em BCD</param>
		/// <returns>String contendo os valores decimais dos bytes.</returns>
		internal static string BCDtoString(byte[] buffer)
		{
			// Each nibble becomes one digit character, for example [0x12, 0x34] gives "1234".
			// Nibbles above 9 give the characters after '9' (':' to '?').
			string resultado = "";
			foreach (byte valor in buffer)
			{
				resultado += (char) ((valor / 0x10) + 0x30);
				resultado += (char) ((valor % 0x10) + 0x30);
			}
			return resultado;
		}

		/// <summary>
		/// Dado um buffer retorna os bytes referentes a esse parâmetro.
		/// </summary>
		/// <param name="buffer">O buffer contendo a resposta do comando seguindo um determinado padrão.</param>
		/// <returns>Os bytes referentes a esse parâmetro.</returns>
		internal byte[] BuscaValorBinario(byte[] buffer)
		{
			// Returns null for a null buffer, when inicio lies past its end or when inicio +
			// tamanho goes past it. For example, inicio 2 and tamanho 36 need at least 38 bytes.
			if (buffer == null)
			{
				return null;
			}
			// The size is worked out from the buffer and stored in this copy of the struct.
			if (this.tamanho == -1)
			{
				this.tamanho = buffer.Length - inicio;
			}
			if (this.tamanho < 0 || this.inicio + this.tamanho > buffer.Length)
			{
				return null;
			}
			byte[] retorno = new byte[tamanho];
			Array.Copy(buffer, inicio, retorno, 0, tamanho);
			return retorno;
		}

		/// <summary>
		/// Dado um buffer retorna uma string com o valor equivalente a esse parâmetro dependendo do formato.
		/// O formato pode ser BCD ou Caracter.
		/// </summary>
		/// <param name="buffer">O buffer contendo a resposta do comando seguindo um determinado padrão.</param>
		/// <returns>A string equivalente ao valor desse parâmetro</returns>
		internal string BuscaValor(byte[] buffer)
		{
			byte[] buf = this.BuscaValorBinario(buffer);
			// No bytes for this parameter gives null, as BuscaValorBinario does.
			if (buf == null)
			{
				return null;
			}
			// BCD is decoded into digits. Anything else is read as text.
			if (this.tipo == TipoFormato.BCD)
			{
				return BCDtoString(buf);
			}

			return Pririro.Util.Conversoes.ArrayToString(buf);
		}

		/// <summary>
		/// Os formatos possíveis para os parâmetros de retorno.
		/// </summary>
		internal enum TipoFormato:byte
		{ 
			BCD,
			ASC
		};
	}


	/// <summary>
	/// Representa um comando no formato da impressora fiscal.
	/// </summary>
	internal class Comando
	{
		/// <summary>
		/// Default value for comando timeout.
		/// </summary>
		public const int TIMEOUT_DEFAULT = 15;

		private byte[] codigo; // código do comando.
		private byte[] parametrosEntrada = null; // os parâmetros de entrada do comando.
		private ParametroRetorno[] parametrosSaida = null; // os parâmetros de retorno do comando.
		private PosicaoST1 posicaoStatus = PosicaoST1.Fim; // a posição do ST1 na resposta do comando.
		private int timeOut = TIMEOUT_DEFAULT; // o tempo de resposta do comando.
		/// <summary>
		/// Cached; see NumeroBytesRetornoSerial.
		/// </summary>
		private int numeroBytesRetornoSerial = 0; // o número de bytes que o comando vai retornar 0 também se indefinido.

		// varíavel que indica que a contagem dos parâmetros de retorno precisa ser recalculada.
		private bool refreshCounterRetorno = true;

		// Origem do comando, onde no fonte da lib foi chamado
		private PririroException.OrigemException origem = PririroException.OrigemException.Comando;

		private LogField logField = null;

		private bool waitTillFree = false;

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="codigo">Código do comando.</param>
		internal Comando(byte[] codigo)
		{
			this.codigo = codigo;
		}

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="codigo">Código do comando.</param>
		/// <param name="parametrosEntrada">Vetor de bytes com os parâmetros de entrada do comando.</param>
		/// <param name="parametrosSaida">Vetor de parâmetros de retorno com os parâmetros de retorno do comando.</param>
		/// <param name="posicaoStatus">Posição do ST1 na resposta do comando.</param>
		/// <param name="timeOut">Tempo em <b>milisegundos</b> de espera pela resposta do comando.</param>
		internal Comando(byte[] codigo, byte[] parametrosEntrada, ParametroRetorno[] parametrosSaida, PosicaoST1 posicaoStatus, int timeOut) : this(codigo)
		{
			this.parametrosEntrada = parametrosEntrada;
			this.parametrosSaida = parametrosSaida;
			this.posicaoStatus = posicaoStatus;
			this.timeOut = timeOut;
		}

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="codigo">Código do comando.</param>
		internal Comando(byte codigo)
		{
			this.codigo = new byte[1];
			this.codigo[0] = codigo;
		}

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="codigo">Código do comando.</param>
		/// <param name="parametrosEntrada">Vetor de bytes com os parâmetros de entrada do comando.</param>
		internal Comando(byte codigo, byte[] parametrosEntrada)
			: this(codigo)
		{
			this.parametrosEntrada = parametrosEntrada;
		}

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="codigo">Código do comando.</param>
		/// <param name="parametroEntrada">Byte único como parâmetro de entrada do comando.</param>
		internal Comando(byte codigo, byte parametroEntrada)
			: this(codigo)
		{
			parametrosEntrada = new byte[1];
			parametrosEntrada[0] = parametroEntrada;
		}

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="codigo">Código do comando.</param>
		/// <param name="parametrosEntrada">String com os parâmetros de entrada do comando.</param>
		internal Comando(byte codigo, string parametrosEntrada)
			: this(codigo)
		{
			this.parametrosEntrada = ToByteArray(parametrosEntrada);
		}

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="codigo">Código do comando.</param>
		/// <param name="parametrosEntrada">String com os parâmetros de entrada do comando.</param>
		internal Comando(byte[] codigo, string parametrosEntrada)
			: this(codigo)
		{
			this.parametrosEntrada = ToByteArray(parametrosEntrada);
		}

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="codigo">Código do comando.</param>
		/// <param name="parametrosEntrada">String com os parâmetros de entrada do comando.</param>
		/// <param name="parametrosSaida">Vetor de parâmetros de retorno com os parâmetros de retorno do comando.</param>
		/// <param name="posicaoStatus">Posição do ST1 na resposta do comando.</param>
		internal Comando(byte codigo, string parametrosEntrada, ParametroRetorno[] parametrosSaida, PosicaoST1 posicaoStatus) : this(codigo, parametrosEntrada)
		{
			this.parametrosSaida = parametrosSaida;
			this.posicaoStatus = posicaoStatus;
		}

		/// <summary>
		/// Construtor.
		/// </summary>
		/// <param name="codigo">Código do comando.</param>
		/// <param name="parametrosEntrada">String com os parâmetros de entrada do comando.</param>
		/// <param name="parametrosSaida">Vetor de parâmetros de retorno com os parâmetros de retorno do comando.</param>
		/// <param name="posicaoStatus">Posição do ST1 na resposta do comando.</param>
		/// <param name="timeOut">Tempo em <b>milisegundos</b> de espera pela resposta do comando.</param>
		internal Comando(byte codigo, string parametrosEntrada, ParametroRetorno[] parametrosSaida, PosicaoST1 posicaoStatus, int timeOut) : this(codigo, parametrosEntrada, parametrosSaida, posicaoStatus)
		{
			this.timeOut = timeOut;
		}

		/// <summary>
		/// Define ou retorna o codigo da origem da excessão.
		/// </summary>
		public PririroException.OrigemException Origem
		{
			get { return origem; }
			set { origem = value; }
		}

		/// <summary>
		/// Código do comando.
		/// </summary>
		public byte[] Codigo
		{
			get { return codigo; }
			set { codigo = value; }
		}

		/// <summary>
		/// Os parâmetros de entrada do comando.
		/// </summary>
		public byte[] ParametrosEntrada
		{
			get { return parametrosEntrada; }
			set { parametrosEntrada = value; }
		}

		/// <summary>
		/// Os parâmetros de retorno do comando.
		/// </summary>
		public ParametroRetorno[] ParametrosSaida
		{
			get { return parametrosSaida; }
			set 
			{
				refreshCounterRetorno = true;
				parametrosSaida = value; 
			}
		}

		/// <summary>
		/// A posição do ST1 na resposta do comando.
		/// </summary>
		public PosicaoST1 PosicaoStatus
		{
			get { return posicaoStatus; }
			set { posicaoStatus = value; }
		}

		/// <summary>
		/// O tempo em <b>milisegundos</b> de espera pela resposta do comando.
		/// </summary>
		public int TimeOut
		{
			get { return timeOut; }
			set { timeOut = value; }
		}

		/// <summary>
		/// O número de bytes que o comando vai retornar 0 também se indefinido.
		/// </summary>
		public int NumeroBytesRetornoSerial
		{
				
			get
			{
				// Worked out on first use and after ParametrosSaida changes. For example, [2, 36]
				// gives 38, and any -1 size gives -1.
				if (refreshCounterRetorno)
				{
					CalculaNumeroBytesRetornoSerial();
					refreshCounterRetorno = false;
				}
				return numeroBytesRetornoSerial;
			}
		}

		/// <summary>
		/// Dados referentes aos comandos enviados pelo comando, mantidos pela classe ImpressoraFiscal
		/// </summary>
		internal LogField Log
		{
			get
			{
				return logField;
			}
			set
			{
				logField = value;
			}
		}

		// Flag that the command should NOT throw exception. Waiting till the printer is free instead.
		internal bool WaitTillFree
		{
			get
			{
				return waitTillFree;
			}
			set
			{
				waitTillFree = value;
			}
		}


		/// <summary>
		/// Converte uma string para um vetor de bytes.
		/// </summary>
		/// <param name="str">A string a ser convertida.</param>
		/// <returns>O vetor de bytes.</returns>
		private byte[] ToByteArray(string str)
		{
			return Pririro.Util.Conversoes.StringToArray(str);
		}

		/// <summary>
		/// Calcula o número de bytes que o comando vai retornar, se algum parâmetro de retorno tiver
		/// tamanho indefinido o contador para todo o comando corresponderá a -1.
		/// </summary>
		private void CalculaNumeroBytesRetornoSerial()
		{
			// Counted afresh each time; with no return parameters the count is 0.
			this.numeroBytesRetornoSerial = 0;
			if (parametrosSaida == null)
			{
				return;
			}
			foreach (ParametroRetorno parametro in parametrosSaida)
			{
				if (parametro.Tamanho == -1)
				{
					this.numeroBytesRetornoSerial = -1;
					return;
				}
				this.numeroBytesRetornoSerial += parametro.Tamanho;
			}
			return;
		}

		/// <summary>
		/// As posições referentes ao ST1 no buffer de resposta.
		/// </summary>
		public enum PosicaoST1:byte
		{ 
			Inicio, 
			Fim,
			/// <summary>
			/// Respostas até ETX (45, 08 R/r): o status vem à frente, como em Inicio, e o texto depois dele.
			/// </summary>
			InicioAteEtx = Inicio
		};
	}
}
