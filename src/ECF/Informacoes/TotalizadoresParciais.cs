using System;
using System.Text;
using System.Globalization;

namespace Pririro.Fiscal.ECF.Informacoes
{
	/// <summary>
	/// Classe encapsula os totalizadores parciais.
	/// </summary>
	public sealed class TotalizadoresParciais
	{
		/// <summary>
		/// Reply length that selects the layout with separate ICMS and ISSQN values. Any other
		/// length goes to the layout with totals only.
		/// </summary>
		private const int TAMANHO_TOTALIZADORES_PARCIAIS_CONVENIO_85 = 436;
		private Informacao informacao = null;
		private Informacoes.Aliquotas totalizadoresTributados = new Informacoes.Aliquotas();
		private Informacoes.TotalizadoresNaoSujeitosICMS totalizadoresNaoSujeitosICMS = new Informacoes.TotalizadoresNaoSujeitosICMS();
		/// <summary>
		/// The per-rate values Montar reads; a single zero until then, and when the reply is
		/// rejected.
		/// </summary>
		private decimal[] valorTotalizadoresTributados = new decimal[1] {0};
		private decimal sangria = 0;
		private decimal suprimento = 0;
		private decimal grandeTotal = 0;
		private decimal isencaoTotal = 0;
		private decimal isencaoICMS = 0;
		private decimal isencaoISSQN = 0;
		private decimal naoIncidenciaTotal = 0;
		private decimal naoIncidenciaICMS = 0;
		private decimal naoIncidenciaISSQN = 0;
		private decimal substituicaoTotal = 0;
		private decimal substituicaoICMS = 0;
		private decimal substituicaoISSQN = 0;
		private decimal descontoTotal = 0;
		private decimal descontoICMS = 0;
		private decimal descontoISSQN = 0;
		private decimal descontosNaoFiscais = 0;
		private decimal acrescimoTotal = 0;
		private decimal acrescimoICMS = 0;
		private decimal acrescimoISSQN = 0;
		private decimal acrescimosNaoFiscais = 0;
		private decimal cancelamentoTotal = 0;
		private decimal cancelamentoICMS = 0;
		private decimal cancelamentoISSQN = 0;
		private decimal cancelamentosNaoFiscais = 0;
		private byte[] aliquotas = null;

		/// <summary>
		/// Builds from reduction data, using the rates stored there instead of asking the printer
		/// for the current ones.
		/// </summary>
		internal TotalizadoresParciais(Informacao informacao, byte[] totalizadoresDadosReducao, byte[] aliquotasDadosReducao, int tamanhoDados)
		{
			this.informacao = informacao;
			this.aliquotas = aliquotasDadosReducao;
			Montar(totalizadoresDadosReducao, tamanhoDados);
		}

		/// <summary>
		/// Builds from a live reply, so the rates are fetched from the printer at construction
		/// time.
		/// </summary>
		internal TotalizadoresParciais(Informacao informacao, byte[] dadosTotalizadores, int tamanhoDados)
		{
			this.informacao = informacao;
			this.aliquotas = informacao.BuscarAliquotas();
			Montar(dadosTotalizadores, tamanhoDados);
		}


		/// <summary>
		/// Retorna os totalizadares parciais tributados.
		/// </summary>
		public Informacoes.Aliquotas TotalizadoresTributados
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Aliquotas", totalizadoresTributados); 
				return totalizadoresTributados;
			}
		}		

		/// <summary>
		/// Retorna os totalizadares parciais não sujeitos ao ICMS.
		/// </summary>
		public Informacoes.TotalizadoresNaoSujeitosICMS TotalizadoresNaoSujeitosICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "TotalizadoresNaoSujeitosICMS", totalizadoresNaoSujeitosICMS); 
				return totalizadoresNaoSujeitosICMS;
			}
		}		
			
		/// <summary>
		/// Retorna o valor de sangria.
		/// </summary>
		public decimal Sangria
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Sangria", sangria); 
				return sangria;
			}
		}

		/// <summary>
		/// Retorna o valor de suprimento.
		/// </summary>
		public decimal Suprimento
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "Suprimento", suprimento); 
				return suprimento;
			}
		}		
			
		/// <summary>
		/// Retorna o valor de grande total.
		/// </summary>
		public decimal GrandeTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "GrandeTotal", grandeTotal); 
				return grandeTotal;
			}
		}		

		/// <summary>
		/// Retorna o valor total de isenção.
		/// </summary>
		public decimal IsencaoTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "IsencaoTotal", isencaoTotal); 
				return isencaoTotal;
			}
		}

		/// <summary>
		/// Retorna o valor de isenção do ICMS.
		/// </summary>
		public decimal IsencaoICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "IsencaoICMS", isencaoICMS); 
				return isencaoICMS;
			}
		}		

		/// <summary>
		/// Retorna o valor de isenção do ISSQN.
		/// </summary>		
		public decimal IsencaoISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "IsencaoISSQN", isencaoISSQN); 
				return isencaoISSQN;
			}
		}		

		/// <summary>
		/// Retorna o valor total de não incidência.
		/// </summary>
		public decimal NaoIncidenciaTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NaoIncidenciaTotal", naoIncidenciaTotal); 
				return naoIncidenciaTotal;
			}
		}		

		/// <summary>
		/// Retorna o valor de não incidência do ICMS.
		/// </summary>
		public decimal NaoIncidenciaICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NaoIncidenciaICMS", naoIncidenciaICMS); 
				return naoIncidenciaICMS;
			}
		}

		/// <summary>
		/// Retorna o valor de não incidência do ISSQN.
		/// </summary>		
		public decimal NaoIncidenciaISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "NaoIncidenciaISSQN", naoIncidenciaISSQN); 
				return naoIncidenciaISSQN;
			}
		}		

		/// <summary>
		/// Retorna o valor total de substituição.
		/// </summary>		
		public decimal SubstituicaoTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "SubstituicaoTotal", substituicaoTotal); 
				return substituicaoTotal;	
			}
		}		

		/// <summary>
		/// Retorna o valor de substituição do ICMS.
		/// </summary>
		public decimal SubstituicaoICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "SubstituicaoICMS", substituicaoICMS); 
				return substituicaoICMS;
			}
		}

		/// <summary>
		/// Retorna o valor de substituição do ISSQN.
		/// </summary>		
		public decimal SubstituicaoISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "SubstituicaoISSQN", substituicaoISSQN); 
				return substituicaoISSQN;
			}
		}		

		/// <summary>
		/// Retorna o valor total de descontos.
		/// </summary>
		public decimal DescontoTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "DescontoTotal", descontoTotal); 
				return descontoTotal;
			}
		}		

		/// <summary>
		/// Retorna o valor de descontos do ICMS.
		/// </summary>
		public decimal DescontoICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "DescontoICMS", descontoICMS); 
				return descontoICMS;
			}
		}

		/// <summary>
		/// Retorna o valor de descontos do ISSQN.
		/// </summary>		
		public decimal DescontoISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "DescontoISSQN", descontoISSQN); 
				return descontoISSQN;
			}
		}

		/// <summary>
		/// Retorna o valor de desconto de itens não fiscais.
		/// </summary>
		public decimal DescontosNaoFiscais
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "DescontosNaoFiscais", descontosNaoFiscais); 
				return descontosNaoFiscais;
			}
		}				

		/// <summary>
		/// Retorna o valor total de acréscimos.
		/// </summary>
		public decimal AcrescimoTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "AcrescimoTotal", acrescimoTotal); 
				return acrescimoTotal;
			}
		}		

		/// <summary>
		/// Retorna o valor de acréscimos do ICMS.
		/// </summary>
		public decimal AcrescimoICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "AcrescimoICMS", acrescimoICMS); 
				return acrescimoICMS;
			}
		}

		/// <summary>
		/// Retorna o valor de acréscimos do ISSQN.
		/// </summary>		
		public decimal AcrescimoISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "AcrescimoISSQN", acrescimoISSQN); 
				return acrescimoISSQN;
			}
		}		

		/// <summary>
		/// Retorna o valor de acréscimo de itens não fiscais.
		/// </summary>
		public decimal AcrescimosNaoFiscais
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "AcrescimosNaoFiscais", acrescimosNaoFiscais); 
				return acrescimosNaoFiscais;
			}
		}						

		/// <summary>
		/// Retorna o valor total de cancelamentos.
		/// </summary>
		public decimal CancelamentoTotal
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "CancelamentoTotal", cancelamentoTotal); 
				return cancelamentoTotal;
			}
		}		

		/// <summary>
		/// Retorna o valor de cancelamentos do ICMS.
		/// </summary>
		public decimal CancelamentoICMS
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "CancelamentoICMS", cancelamentoICMS); 
				return cancelamentoICMS;
			}
		}

		/// <summary>
		/// Retorna o valor de cancelamentos do ISSQN.
		/// </summary>		
		public decimal CancelamentoISSQN
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "CancelamentoISSQN", cancelamentoISSQN); 
				return cancelamentoISSQN;
			}
		}		

		/// <summary>
		/// Retorna o valor de cancelamento de itens não fiscais.
		/// </summary>
		public decimal CancelamentosNaoFiscais
		{
			get
			{
				ImpressoraFiscal.Logger.LogProperty(this, "CancelamentosNaoFiscais", cancelamentosNaoFiscais); 
				return cancelamentosNaoFiscais;
			}
		}	

		private void Montar(byte[] dados, int tamanhoDados)
		{
			// On a mismatched or null reply, every value stays zero and both collections stay
			// empty.
			if(dados == null || dados.Length != tamanhoDados)
			{
				return;
			}

			valorTotalizadoresTributados = informacao.BuscarValorTotalizadoresTributados();

			// Rates, their values and the ISS flags are fetched separately through informacao.
			// They must line up slot by slot.
			this.totalizadoresTributados = new Informacoes.Aliquotas(this.aliquotas, valorTotalizadoresTributados, informacao.BuscarFlagAliquotasISS());

			byte[] valor = new byte[7];
			// The 436-byte layout carries 28 non-ICMS slots and splits each kind of value into
			// ICMS and ISSQN.
			if(tamanhoDados == TAMANHO_TOTALIZADORES_PARCIAIS_CONVENIO_85)
			{
				this.totalizadoresNaoSujeitosICMS = new TotalizadoresNaoSujeitosICMS(informacao.BuscarDescricaoTotalizadoresNaoSujeitosICMS(), informacao.BuscarValorTotalizadoresNaoSujeitosICMS(), informacao.BuscarContadoresTotalizadoresNaoSujeitosICMS(), 28);

				// Each field is 7 BCD bytes, or 14 digits with two decimals. For example,
				// 00000000012345 becomes 123.45. The buffer is reused between reads.
				Array.Copy(dados, 112, valor, 0, 7);
				isencaoICMS = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 119, valor, 0, 7);
				naoIncidenciaICMS = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 126, valor, 0, 7);
				substituicaoICMS = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 133, valor, 0, 7);
				isencaoISSQN = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 140, valor, 0, 7);
				naoIncidenciaISSQN = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 147, valor, 0, 7);
				substituicaoISSQN = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				// These totals are not in the reply. They are the sum of the ICMS and ISSQN parts.
				isencaoTotal = isencaoICMS + isencaoISSQN;
				naoIncidenciaTotal = naoIncidenciaICMS + naoIncidenciaISSQN;
				substituicaoTotal = substituicaoICMS + substituicaoISSQN;

				Array.Copy(dados, 154, valor, 0, 7);
				descontoICMS = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 161, valor, 0, 7);
				acrescimoICMS = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 168, valor, 0, 7);
				cancelamentoICMS = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 175, valor, 0, 7);
				descontoISSQN = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 182, valor, 0, 7);
				acrescimoISSQN = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 189, valor, 0, 7);
				cancelamentoISSQN = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				descontoTotal = descontoICMS + descontoISSQN;
				acrescimoTotal = acrescimoICMS + acrescimoISSQN;
				cancelamentoTotal = cancelamentoICMS + cancelamentoISSQN;

				Array.Copy(dados, 392, valor, 0, 7);
				sangria = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 399, valor, 0, 7);
				suprimento = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 406, valor, 0, 7);
				descontosNaoFiscais = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 413, valor, 0, 7);
				acrescimosNaoFiscais = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 420, valor, 0, 7);
				cancelamentosNaoFiscais = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				// The grand total is 9 BCD bytes, or 18 digits, still with two decimals. It is the
				// last field, and 427 + 9 = 436.
				valor = new byte[9];
				Array.Copy(dados, 427, valor, 0, 9);
				grandeTotal = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;
			}
			else
			{
				// The other layout has 50 slots and only totals. The ICMS and ISSQN splits stay
				// zero.
				this.totalizadoresNaoSujeitosICMS = new TotalizadoresNaoSujeitosICMS(informacao.BuscarDescricaoTotalizadoresNaoSujeitosICMS(), informacao.BuscarValorTotalizadoresNaoSujeitosICMS(), informacao.BuscarContadoresTotalizadoresNaoSujeitosICMS(), 50);

				Array.Copy(dados, 112, valor, 0, 7);
				isencaoTotal = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 119, valor, 0, 7);
				naoIncidenciaTotal = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 126, valor, 0, 7);
				substituicaoTotal = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				// Discounts, surcharges and cancellations are not read from this reply. They come
				// from separate queries through informacao.
				descontoTotal = informacao.Descontos;
				acrescimoTotal = informacao.Acrescimos;
				cancelamentoTotal = informacao.Cancelamentos;
				
				Array.Copy(dados, 196, valor, 0, 7);
				sangria = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				Array.Copy(dados, 203, valor, 0, 7);
				suprimento = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;

				valor = new byte[9];
				// In this layout the grand total sits at offset 210, 9 BCD bytes long.
				Array.Copy(dados, 210, valor, 0, 9);
				grandeTotal = decimal.Parse(ParametroRetorno.BCDtoString(valor))/100;
			}		
		}

		internal decimal[] BuscarValorTotalizadoresTributados()
		{
			ImpressoraFiscal.Logger.LogMethod(this, "BuscarValorTotalizadoresTributados"); 
			ImpressoraFiscal.Logger.LogReturn(valorTotalizadoresTributados); 
			return valorTotalizadoresTributados;
		}
		/// <summary>
		/// Retorna uma representação dos valores do object TotalizadoresParciais em forma de string.
		/// 
		/// Para maiores informações sobre o formato da string do TotalizadoresParciais,
		///	favor verificar o object Aliquota, RetornoImpressoraFiscal 
		///	e TotalizadoresNaoSujeitosICMS.
		/// </summary>
		/// <returns>Valores do TotalizadoresParciais em forma de string</returns>
		public override string ToString()
		{
			Validacao validacao = new Validacao();
			StringBuilder totalizadoresParciais = new StringBuilder(2670);
			// Each value is written at a fixed width of 14, so the order here defines the string's
			// layout.
			totalizadoresParciais.Append(validacao.FormataValor(isencaoTotal,14));
			totalizadoresParciais.Append(validacao.FormataValor(isencaoICMS,14));
			totalizadoresParciais.Append(validacao.FormataValor(isencaoISSQN,14));
			totalizadoresParciais.Append(validacao.FormataValor(naoIncidenciaTotal,14));
			totalizadoresParciais.Append(validacao.FormataValor(naoIncidenciaICMS,14));
			totalizadoresParciais.Append(validacao.FormataValor(naoIncidenciaISSQN,14));
			totalizadoresParciais.Append(validacao.FormataValor(substituicaoTotal,14));
			totalizadoresParciais.Append(validacao.FormataValor(substituicaoICMS,14));
			totalizadoresParciais.Append(validacao.FormataValor(substituicaoISSQN,14));
			totalizadoresParciais.Append(validacao.FormataValor(descontoTotal,14));
			totalizadoresParciais.Append(validacao.FormataValor(descontoICMS,14));
			totalizadoresParciais.Append(validacao.FormataValor(descontoISSQN,14));
			totalizadoresParciais.Append(validacao.FormataValor(acrescimoTotal,14));
			totalizadoresParciais.Append(validacao.FormataValor(acrescimoICMS,14));
			totalizadoresParciais.Append(validacao.FormataValor(acrescimoISSQN,14));
			totalizadoresParciais.Append(validacao.FormataValor(cancelamentoTotal,14));
			totalizadoresParciais.Append(validacao.FormataValor(cancelamentoICMS,14));
			totalizadoresParciais.Append(validacao.FormataValor(cancelamentoISSQN,14));
			totalizadoresParciais.Append(validacao.FormataValor(descontosNaoFiscais,14));
			totalizadoresParciais.Append(validacao.FormataValor(acrescimosNaoFiscais,14));
			totalizadoresParciais.Append(validacao.FormataValor(cancelamentosNaoFiscais,14));
			totalizadoresParciais.Append(validacao.FormataValor(sangria,14));
			totalizadoresParciais.Append(validacao.FormataValor(suprimento,14));
			totalizadoresParciais.Append(validacao.FormataValor(grandeTotal,14));
			// If the reply was rejected, the rate and non-ICMS collections are empty here.
			totalizadoresParciais.Append(totalizadoresTributados.ToString());

			// Pads up to 16 rate slots of 24 characters each, so the non-ICMS block always starts
			// at the same position. For example, 10 rates need 6 blanks, which is 144 characters.
			// With more than 16 rates, no padding is added.
			for(int j=0; j<16-totalizadoresTributados.Count;j++)
			{
				totalizadoresParciais.AppendFormat(CultureInfo.CurrentCulture, "{0,-24:G}", " ");
			}

			totalizadoresParciais.Append(totalizadoresNaoSujeitosICMS.ToString());
			return 	totalizadoresParciais.ToString();
		}
	}
}
