using System;

namespace Pririro.Fiscal.ECF
{
	/// <summary>
	/// Interface que Representa a porta fiscal
	/// </summary>
	internal interface IPortaFiscal
	{
		/// <summary>
		/// Verifica se a Porta Fiscal esta aberta.
		/// </summary>
		bool IsOpen { get;}

		/// <summary>
		/// Faz a limpeza do buffer de entrada e saida
		/// </summary>
		void Purge();

		/// <summary>
		/// Envia um buffer de dados
		/// </summary>
		/// <param name="buffer">Valor a ser enviado pela porta serial</param>
		/// <returns>True = Ok False = Erro</returns>
		bool Write(byte[] buffer);

		/// <summary>
		/// Le um byte na porta serial
		/// </summary>
		/// <param name="dado">Byte de retorno</param>
		/// <param name="timeOut">Tempo de time out</param>
		/// <returns>True = Ok False = Erro</returns>
		bool ReadByte(ref byte dado, int timeOut);
		
		/// <summary>
		/// Le um string de dados na porta serial
		/// </summary>
		/// <param name="dado">String de retorno</param>
		/// <param name="timeOut">Tempo de time out</param>
		/// <returns>True = Ok False = Erro</returns>
		bool ReadUntilEtx(ref byte[] dado, int timeOut);

		/// <summary>
		/// Leitura de dados na porta serial
		/// </summary>
		/// <param name="dado">String de retorno</param>
		/// <param name="timeOut">Tempo de time out</param>
		/// <returns>True = Ok False = Erro</returns>
		bool Read(byte[] dado, int timeOut);

		/// <summary>
		/// Abre a porta fiscal
		/// </summary>
		/// <param name="name">Nome da porta</param>
		/// <returns>True = OK False = Erro</returns>
		bool Open(string name);
		
		/// <summary>
		/// Fecha a porta fiscal
		/// </summary>
		/// <returns>True = OK False = Erro</returns>
		bool Close();
	}
}
