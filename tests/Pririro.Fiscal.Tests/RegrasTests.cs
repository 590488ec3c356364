/*
 * Checks item validation and value formatting, which run without a printer or simulator.
 */
using System.Collections.Generic;
using Pririro.Fiscal;
using Pririro.Fiscal.ECF.CupomFiscal;
using Xunit;

namespace Pririro.Fiscal.Tests
{
	/// <summary>
	/// Regras que não precisam da impressora.
	/// </summary>
	public class RegrasTests
	{
		/// <summary>
		/// Flattens the validation result into its list of reasons so the tests can use Contains.
		/// </summary>
		private static List<ParametroInvalido.MotivoErro> Motivos(ParametrosInvalidos invalidos)
		{
			List<ParametroInvalido.MotivoErro> motivos = new List<ParametroInvalido.MotivoErro>();
			foreach (ParametroInvalido p in invalidos)
				motivos.Add(p.Motivo);
			return motivos;
		}

		[Fact]
		public void ItemValidarRecusaDescricaoLongaEPrecoZero()
		{
			Item item = new Item();
			item.Codigo = "1";
			item.Descricao = new string('A', 30);
			item.Aliquota = "01";
			item.Quantidade = 1;

			// A 30-character description and an unset unit price are both reported; 29 characters
			// with a price of 1.5 passes with no reasons.
			List<ParametroInvalido.MotivoErro> motivos = Motivos(item.Validar());

			Assert.Contains(ParametroInvalido.MotivoErro.DescricaoIncorreta, motivos);
			Assert.Contains(ParametroInvalido.MotivoErro.ValorUnitarioNaoInicializado, motivos);

			item.Descricao = new string('A', 29);
			item.ValorUnitario = 1.5m;
			Assert.Equal(0, item.Validar().Count);
		}

		[Fact]
		public void ValidacaoFormataValorQueNaoCabeComoVazio()
		{
			// 123.5 in 14 digits becomes cents padded with zeros; 1234567.89 needs 9 digits, more
			// than 8, and comes back empty instead of cut.
			Assert.Equal("00000000012350", Validacao.FormataValor(123.5m, 14, false));
			Assert.Equal("", Validacao.FormataValor(1234567.89m, 8, false));
		}
	}
}
