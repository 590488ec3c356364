using System;
using MySqlConnector;
using Pririro.Fiscal.ECF;
using Pririro.Fiscal.ECF.CupomFiscal;
using Pririro.Fiscal.GerenciamentoDados;

namespace Pririro.Fiscal.Exemplo
{
	/// <summary>
	/// Exemplo de uso da biblioteca: abre a impressora fiscal na porta dada, vende dois itens
	/// num cupom fiscal, paga em dinheiro, fecha o cupom e mostra o número do cupom e o troco.
	/// Com uma string de conexão, o cupom é gravado no banco de dados.
	/// <para>Uso: mono Exemplo.exe PORTA [CONEXAO]</para>
	/// </summary>
	internal class Exemplo
	{
		private static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("uso: Exemplo.exe PORTA [CONEXAO]");
				return 2;
			}
			string porta = args[0];
			ImpressoraFiscal impressora = null;

			try
			{
				impressora = new ImpressoraFiscal(porta, ModeloImpressora.Pririro_MP20_FI);
				if (args.Length > 1)
					impressora.GerenciamentoDados = new GerenciadorDados(new MySqlConnection(args[1]));
				CupomFiscal cupom = impressora.Cupom;

				int numero = cupom.Abrir();
				cupom.Vender("7890000000017", "ARROZ TIPO 1 5KG", "01", 2, 10.50m);
				cupom.Vender("7890000000024", "FEIJAO CARIOCA", "1200", TipoQuantidade.Fracionaria, 1.5m, 2,
					8.00m, TipoAcrescimoDesconto.Valor, 0m);
				cupom.SubTotalizar();
				cupom.Totalizar();
				cupom.EfetuarPagamento("Dinheiro", 50.00m);
				decimal troco = cupom.TerminarFechamento("OBRIGADO PELA PREFERENCIA");

				Console.WriteLine("Cupom fiscal " + numero + ": total " + cupom.SubTotal.ToString("0.00")
					+ ", troco " + troco.ToString("0.00"));
				return 0;
			}
			catch (PririroException e)
			{
				Console.Error.WriteLine("erro: " + e.GetType().Name + " " + e.Codigo + ": " + e.Message);
				return 1;
			}
			finally
			{
				if (impressora != null && impressora.GerenciamentoDados != null)
					impressora.GerenciamentoDados.Dispose();
			}
		}
	}
}
