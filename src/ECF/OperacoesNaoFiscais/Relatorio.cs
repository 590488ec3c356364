using System;
using Pririro.Util;
using ImpressoraFiscalException = Pririro.Fiscal.ECF.FiscalException;

namespace Pririro.Fiscal.ECF.OperacoesNaoFiscais
{

	/// <summary>
	///   Classe para o uso dos Relatorio Gerenciais e Vinculados.
	/// <para>
	///   Esses tipos de relatorio tem um comportamento parecido, por isto estao juntos.
	/// </para>
	/// </summary>
	public class Relatorio
	{

		#region Relatorio
		public enum TipoRelatorio
		{
			vinculado,
			gerencial
		}
		#endregion
		#region CorteGuilhotina
		/// <summary>
		/// total sends ESC 'i' and parcial sends ESC 'm' through the linked-report command.
		/// </summary>
		public enum CorteGuilhotina
		{
			total,
			parcial
		}
		#endregion
		private ComunicacaoFiscal comunicacao;
		private TipoRelatorio tipoRelatorio;
		private OperacaoNaoFiscal opNaoFiscal;

		/// <summary>
		/// The report keeps opNaoFiscal so that Fechar can clear its open-report status.
		/// </summary>
		internal Relatorio (ComunicacaoFiscal comunicacao, TipoRelatorio tipoRelatorio,
			OperacaoNaoFiscal opNaoFiscal)
		{
			this.comunicacao = comunicacao;
			this.tipoRelatorio = tipoRelatorio;
			this.opNaoFiscal = opNaoFiscal;
		}

		/// <summary>
		/// Imprime uma mensagem no relatorio gerencial ou vinculado.
		/// </summary>
		/// <param name="msg">Mensagem a ser impressa.</param>
		public void Imprimir (Pririro.Texto.IMensagem msg)
		{
			ImpressoraFiscal.Logger.LogMethod (this, "Imprimir", msg);
			byte[] buffer;

			buffer = msg.Preparar (comunicacao.ModeloImpressora);  

			Imprimir (buffer);
		}

		/// <summary>
		/// Imprime uma classe de mensagens no relatorio gerencial ou vinculado
		/// </summary>
		/// <param name="msgs">Classe de mensagens a ser impressa.</param>
		public void Imprimir (Pririro.Texto.Mensagens msgs)
		{
			ImpressoraFiscal.Logger.LogMethod (this, "Imprimir", msgs);
			byte[] buffer;
			buffer = msgs.PreparaMsgs (comunicacao.ModeloImpressora);
			Imprimir (buffer);
		}

		/// <summary>
		/// Imprime um texto no relatorio gerencial ou vinculado.
		/// </summary>
		/// <param name="texto">Texto a ser impresso.</param>
		public void Imprimir (string texto)
		{
			ImpressoraFiscal.Logger.LogMethod (this, "Imprimir", texto);
			byte[] buffer;
			buffer = Conversoes.StringToArray (texto);
			Imprimir (buffer);
		}

		/// <summary>
		/// Imprime um buffer no relatorio vinculado ou gerencial
		/// </summary>
		/// <param name="buffer">Buffer a ser impresso.</param>
		public void Imprimir (byte[] buffer)
		{
			// Chunks go out in their original order; for example, 1500 bytes print as 260, then
			// 620, then 620.
			ImpressoraFiscal.Logger.LogMethod (this, "Imprimir", buffer);			
			Comando comando = null;
			ImpressoraFiscal.SkipEvent = true;
			// A buffer over 620 bytes is split. The leading part (length minus 620) is printed
			// first by recursion, then the last 620 bytes.
			if (buffer.Length > 620)
			{  
				//Trava em 620 caracteres por linha. Caso o tamanho do buffer seja superior a 620, o buffer sera
				//quebrado em varios menores do tamanho maximo.
				//A quebra eh feita em sua ordem correta, como se o buffer estivesse de fato sendo concatenado.
				byte[] novoBuffer = new byte[buffer.Length-620];
				System.Array.Copy(buffer,0,novoBuffer,0,buffer.Length-620);
				byte[] bufferRestante = new byte[620];
				System.Array.Copy(buffer,buffer.Length-620,bufferRestante,0,620);

				buffer = bufferRestante;

				//Recursividade: no caso de ocorrerem multiplas quebras de linhas.
				Imprimir(novoBuffer);
			}

			// The command code depends on the report type: 0x14 for a managerial report and 0x43
			// for a linked one.
			if (tipoRelatorio == TipoRelatorio.gerencial)
			{
				comando = new Comando((byte)0x14, buffer);
				comando.Origem = PririroException.OrigemException.OconcomandogerencialconNaoFiscal;
			}
			else
			{
				comando = new Comando((byte)0x43, buffer);
				comando.Origem = PririroException.OrigemException.OconcomandovinculaconNaoFiscal;
			}
			ImpressoraFiscal.SkipEvent = false;
			comunicacao.Envia (comando);		
		}

		/// <summary>
		/// Fecha o relatorio gerencial ou vinculado.
		/// </summary>
		public void Fechar ()
		{
			ImpressoraFiscal.Logger.LogMethod (this, "Fechar");
			//codigo da mensagem
			// The close command carries no data; only the error origin differs by report type.
			Comando comando = new Comando ((byte)0x15);	
			if (tipoRelatorio == TipoRelatorio.gerencial)
				comando.Origem = PririroException.OrigemException.OconcomandogerencialconNaoFiscal;
			else
				comando.Origem = PririroException.OrigemException.OconcomandovinculaconNaoFiscal;

			comunicacao.Envia(comando);
			// The status is cleared only after Envia returns, so if sending fails the report still
			// counts as open.
			opNaoFiscal.FecharStatusRelatorio ();
		}

		/// <summary>
		/// Aciona a guilhotina da impressora.
		/// <para>
		/// Exige um relatorio gerencial ou vinculado aberto.
		/// </para>
		/// </summary>
		public void AcionarGuilhotina (CorteGuilhotina tipoCorte) 
		{
			ImpressoraFiscal.Logger.LogMethod (this, "AcionarGuilhotina");
			// Only these printer models accept the cutter command; any other model throws before
			// the status check.
			if (!(comunicacao.ModeloImpressora == ModeloImpressora.YANCO_IFS7000 
				|| comunicacao.ModeloImpressora == ModeloImpressora.YANCO_IFS7000KL
				|| comunicacao.ModeloImpressora == ModeloImpressora.MADEIRA))

				throw new ImpressoraFiscalException (PririroException.OrigemException.Acionardaguilhotina,
					PririroException.CodigoErro.OFuncaonodisponivelnoConvenio085);
			
			// The cutter needs an open managerial or linked report; otherwise it throws without
			// sending anything.
			if (opNaoFiscal.Status.GerencialAberto || opNaoFiscal.Status.VinculadoAberto)
			{
				Comando comando;
				// The cut is always sent as linked-report command 0x43, even while a managerial
				// report is open.
				if (tipoCorte == CorteGuilhotina.parcial)
					comando = new Comando ((byte)0x43, new byte[2]{(byte)ComunicacaoFiscal.TabelaASC.ESC,(byte)'m'});
				else
					comando = new Comando ((byte)0x43, new byte[2]{(byte)ComunicacaoFiscal.TabelaASC.ESC,(byte)'i'});
				comando.Origem = PririroException.OrigemException.OconcomandovinculaconNaoFiscal;
				comunicacao.Envia (comando);
			}
			else
				throw new ImpressoraFiscalException (PririroException.OrigemException.Acionardaguilhotina,
					PririroException.CodigoErro.OrelatronogerencialnestfechadoparaacionardaguilhotinaN);
		}

	}
}
