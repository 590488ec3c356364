using System;
using System.Collections;
using System.Data;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Threading;

using Pririro.Fiscal.ECF.Informacoes;
using Pririro.Fiscal.ECF.CupomFiscal;


namespace Pririro.Fiscal.GerenciamentoDados
{
	/// <summary>
	/// A persistent FIFO of commands. A command is removed only after it commits, so a failing one
	/// stays at the head and blocks the ones behind it until a later run succeeds.
	/// </summary>
	internal sealed class DataManager : IDisposable
	{
		/// <summary>
		/// Representa a classe de configuração do Software sintegra
		/// </summary>
		private GerenciadorDados gerenciador = null;

		private FilaCommands commands = null;
		/// <summary>
		/// Flag para controlar a execução da thread. Se falso a thread é encerrada.
		/// </summary>
		private bool active = true;
		/// <summary>
		/// Flag para controlar verificar erro de conexão com o banco.
		/// </summary>
		private bool error = false;
		/// <summary>
		/// Última exceção gerada na execução dos comandos.
		/// </summary>
		private GerenciadorDadosException excecao = null;
		/// <summary>
		/// ManualResetEvent utilizado para controlar a thread do gerenciamento de dados.
		/// </summary>
		private ManualResetEvent syncEvent = new ManualResetEvent(true);
		/// <summary>
		/// AutoResetEvent em que a thread espera por comandos; guarda o aviso dado antes da espera.
		/// </summary>
		private AutoResetEvent sinal = new AutoResetEvent(false);
		/// <summary>
		/// Thread do gerenciador de dados.
		/// </summary>
		private Thread threadExecute = null;
		/// <summary>
		/// Transação para comandos do banco de dados.
		/// </summary>
		private IDbTransaction trans = null;

		public DataManager(GerenciadorDados gerenciador)
		{
			this.gerenciador = gerenciador;
			Stream fs = null;
			try
			{
				IFormatter formatter = new BinaryFormatter();
				// Loads commands left pending by an earlier run. The file name is relative to the
				// current directory.
				fs = new FileStream(FilaCommands.COMMAND_MANAGERS_FILE, FileMode.Open, FileAccess.Read, FileShare.Read);
				this.commands = (FilaCommands)formatter.Deserialize(fs);
				// Managers are not serialized, so they must be restored on every loaded command
				// before it runs.
				this.commands.SetarGerenciador = gerenciador;
				fs.Close();
			}
			catch(FileNotFoundException)
			{
				// No file means there is nothing pending.
				commands = new FilaCommands();
			}
			catch(Exception ex)
			{
				if(fs != null) try{fs.Close();}catch{}
				// Any other failure, such as an unreadable file, stops construction.
				throw new GerenciadorDadosException(PririroException.OrigemException.BANCO_DADOS,PririroException.CodigoErro.FALHA_INSERIR_DADOS,ex.Message,ex);
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			if(threadExecute != null)
			{
				// Only asks the thread to stop and wakes it. A command in progress finishes first,
				// and the thread is not joined.
				active = false;
				sinal.Set();
			}
		}

		#endregion

		public IDbTransaction Transaction
		{
			set
			{
				trans = value;
			}
			get
			{
				return trans;
			}
		}

		private bool Error
		{
			set
			{
				// syncEvent acts as a gate. Setters close it while writing, and getters wait until
				// it is open.
				syncEvent.WaitOne();
				syncEvent.Reset();
				error = value;
				syncEvent.Set();
			}
			get
			{
				syncEvent.WaitOne();
				return error;
			}
		}

		private GerenciadorDadosException UltimaExcecao
		{
			set
			{
				// The first value, or clearing to null, skips the gate.
				if(excecao == null || value == null)
				{
					excecao = value;
				}
				else
				{
					syncEvent.WaitOne();
					syncEvent.Reset();
					excecao = value;
					syncEvent.Set();
				}
			}
			get
			{
				if(excecao == null) return null;
				syncEvent.WaitOne();
				return excecao;
			}
		}

		public bool OnError
		{
			get
			{
				return Error;
			}
		}

		public GerenciadorDadosException Excecao
		{
			get
			{
				return UltimaExcecao;
			}
		}

		private void CreateThread()
		{
			if(threadExecute == null || !threadExecute.IsAlive)
			{
				// A new thread is started only when none is alive. The signal is always set, and
				// the AutoResetEvent keeps it if the thread is not yet waiting.
				threadExecute = new Thread(new ThreadStart(ExecuteThread));
				threadExecute.Start();
			}
			sinal.Set();
		}
		/// <summary>
		/// Executa os comandos do gerenciador de dados.
		/// </summary>
		private void ExecuteThread()
		{
			while(active)
			{
				try
				{
					// Serializes execution between the worker thread and synchronous callers.
					lock(this)
					{
						if(commands.Count > 0)
						{
							// Peek, execute, then dequeue. Dequeue rewrites the file, so a command
							// that threw stays both queued and on disk.
							CommandManager command = commands.Peek();
							command.ExecuteCommand();
							commands.Dequeue();
						}
					}
					Error = false;
					UltimaExcecao = null;
					// In synchronous mode, the loop drains the queue and then returns to the
					// caller.
					if(commands.Count == 0)
						if(gerenciador.Assincrono)
							sinal.WaitOne();
						else break;
				}
				catch(GerenciadorDadosException Ex)
				{
					Error = true;
					UltimaExcecao = Ex;
					if(active)
						if(gerenciador.Assincrono)
							sinal.WaitOne();
						else break;
				}
			}
		}

		/// <summary>
		/// Faz o armazenamento da cupom no banco de dados.
		/// </summary>
		/// <param name="cupom">Cupom a ser armazenado.</param>
		public void SaveCupom(CupomFiscal cupom)
		{
			DBECF dbECF = new DBECF(gerenciador);
			DBCupom dbCupom = new DBCupom(gerenciador,dbECF,cupom, false);
			CommandManager cm = new CommandManager(gerenciador,dbCupom);
			commands.Enqueue(cm);
			if(gerenciador.Assincrono) CreateThread();
			else ExecuteThread();
		}

		/// <summary>
		/// Faz o armazenamento das informações diárias da última redução no banco de dados.
		/// </summary>
		/// <param name="dadosUltimaReducao">Última redução a ser armazenada.</param>
		public void SaveInformacaoDiaria(DadosReducaoZ dadosUltimaReducao)
		{
			DBECF dbECF = new DBECF(gerenciador);
			DBInfoDiaria dbInformacaoDiaria = new DBInfoDiaria(gerenciador,dbECF,dadosUltimaReducao);
			CommandManager cm = new CommandManager(gerenciador,dbInformacaoDiaria);
			commands.Enqueue(cm);
			if(gerenciador.Assincrono) CreateThread();
			else ExecuteThread();
		}

		/// <summary>
		/// Atualiza o cupom cancelado.
		/// </summary>
		/// <param name="cupom">Cupom cancelado.</param>
		public void UpdateCupom(CupomFiscal cupom)
		{
			DBECF dbECF = new DBECF(gerenciador);
			DBCupom dbCupom = new DBCupom(gerenciador,dbECF,cupom, true);
			CommandManager cm = new CommandManager(gerenciador,dbCupom);
			commands.Enqueue(cm);
			if(gerenciador.Assincrono) CreateThread();
			else ExecuteThread();
		}


		[Serializable()]
		public class FilaCommands : ISerializable
		{
			#region TOKEN - VARIABLES
			internal const string COMMAND_MANAGERS_FILE = "CommandManagers.bin";
			private Queue commands = new Queue();
			#endregion

			internal FilaCommands()
			{
			}

			internal int Count
			{
				get
				{
					lock(commands) return commands.Count;
				}
			}
			public GerenciadorDados SetarGerenciador
			{
				get
				{
					// Write-only in practice: the getter always returns null.
					return null;
				}
				set
				{
					foreach(CommandManager cm in commands)
						cm.Gerenciador = value;
				}
			}
		
			public CommandManager Peek()
			{
				lock(commands) return (CommandManager)commands.Peek();
			}
			public void Enqueue(CommandManager command)
			{
				lock(commands)
				{
					commands.Enqueue(command);
					// Every enqueue and dequeue rewrites the whole file, because FileMode.Create
					// truncates it.
					SerializarCommandManager();
				}
			}
			public CommandManager Dequeue()
			{
				lock(commands)
				{
					CommandManager cmd = (CommandManager)commands.Dequeue();
					SerializarCommandManager();
					return cmd;
				}

			}

			internal FilaCommands(SerializationInfo info, StreamingContext context)
			{
				this.commands = (Queue)info.GetValue("commands", commands.GetType());
			}
			public void GetObjectData(SerializationInfo info, StreamingContext context)
			{
				info.AddValue("commands",commands);
			}

			internal void SerializarCommandManager()
			{
				IFormatter formatter = new BinaryFormatter();
				Stream fs = new FileStream(COMMAND_MANAGERS_FILE, FileMode.Create, FileAccess.Write, FileShare.None);
				formatter.Serialize(fs, this);
				fs.Close();
			}
		}
	}
}
