// Ecf.cs: estado e respostas de um substituto (stand-in) do DISPOSITIVO impressora fiscal (ECF),
// usado pelos testes e pelo exemplo; não faz parte da biblioteca Pririro.Fiscal.
// Segue ../shared/PROTOCOL.md: guarda só o estado da seção 7 (com os totais e contadores que a
// biblioteca lê, calculados do que foi vendido) e as tabelas e opções que os comandos de programação
// alteram. Todo campo BCD tem dígitos válidos; campos ASC são completados com espaços.
using System;
using System.Collections;
using System.Text;

namespace Pririro.EcfSimulador
{
	/// <summary>Um item vendido no cupom fiscal aberto, ou um recebimento do não fiscal (4E).</summary>
	internal class ItemVendido
	{
		public int Totalizador;	// ver Ecf.Totalizador
		public long Desconto;	// centavos, na venda
		public long Acrescimo;	// centavos, na venda (3F)
		public long Valor;	// centavos: quantidade x preço - desconto + acréscimo
		public long Ajuste;	// acréscimo (+) ou desconto (-) do comando 5D, em centavos
		public bool Cancelado;
	}

	/// <summary>O estado da impressora e as respostas a cada comando.</summary>
	internal class Ecf
	{
		const string SERIE = "ECF0001";
		const string CNPJ = "00.000.000/0001-91";
		const string IE = "111.111.111.111";
		const string IM = "12345678";
		static readonly string[] CLICHE = {
			"PRIRIRO COMERCIO LTDA",
			"RUA DAS FLORES, 100",
			"CENTRO - SAO PAULO - SP",
			"CNPJ 00.000.000/0001-91",
			"IE 111.111.111.111",
			"IM 12345678" };
		const string CMC7 = "341912340010000015800000012345678901";	// 36 dígitos

		// Bytes de status impostos pelo teste (stdin); somados ao estado em cada resposta.
		byte st1Teste;
		byte st2Teste;
		int st3Teste;
		bool proximoNak;
		bool semEtx;	// a próxima resposta até ETX sai sem o ETX (a impressora parou no meio)

		// Estado (PROTOCOL.md §7).
		bool cupomAberto;
		bool naoFiscalAberto;
		long coo = 1;
		long subtotal;	// centavos
		long ajusteSubtotal;	// último acréscimo/desconto no subtotal (68/20), desfeito pelo 69
		long pago;	// centavos (48, 5A, 4E)
		ArrayList itens = new ArrayList();
		int reducoes;
		DateTime dataUltimaReducao = DateTime.MinValue;
		bool erro;	// o comando atual foi recusado: ST1 = 08
		bool trunca;	// 27 02 trunca, 27 01 arredonda
		bool corte;	// 3E 3A (alterna), respondido em 23 4A
		bool alinhamentoEsquerda;	// 3E 3B 0, respondido em 23 4B
		byte configuracao = 0x04;	// 23 4C; 3E 46 1 desliga o cancelamento automático (04)
		bool horarioVerao;	// 12 (alterna), bit 2 do 23 11
		bool relatorioAberto;	// gerencial (14) ou vinculado (42), até o 15

		// Totais em centavos. Totalizadores: 0..15 as alíquotas; 16..18 isenção, não incidência e
		// substituição do ICMS (II, NN, FF); 19..21 as do ISSQN (SI, SN, SF). [0] ICMS, [1] ISSQN.
		long grandeTotal;
		long vendaBruta;	// do dia
		long[] totais = new long[22];	// do dia
		long[] descontos = new long[2];
		long[] acrescimos = new long[2];
		long[] cancelamentos = new long[2];
		long[] ultimoCupom = new long[22];	// o último cupom fechado, que o 0E ainda cancela
		long[] formaTotal = new long[52];	// do dia
		long[] formaUltimo = new long[52];	// no último cupom
		long[] naoFiscalTotal = new long[50];	// do dia
		int[] naoFiscalContador = new int[50];
		long cupons, operacoesNaoFiscais, cuponsCancelados, relatoriosGerenciais;
		long comprovantes, cuponsNaoFiscaisCancelados, bilhetes;	// 42, 51 e 25
		long descontosNaoFiscais, acrescimosNaoFiscais, cancelamentosNaoFiscais;	// do dia
		ArrayList recebimentos = new ArrayList();	// ItemVendido do último não fiscal (4E), que o 51 cancela
		ItemVendido ajusteNaoFiscal = new ItemVendido();	// acréscimo e desconto no subtotal (6C, 6D)
		byte[] reducaoNovo, reducaoAntigo;	// dados da última redução Z (58, 3E 37)
		bool novo;	// convênio do quadro atual (1C = novo, 1B = antigo)

		// Tabelas (valores iniciais, alterados pelos comandos de programação).
		ArrayList aliquotas = new ArrayList();	// int: 1800 = 18,00 %
		bool[] aliquotaIss = new bool[16];
		string[] formas = new string[52];
		bool[] formaTef = new bool[52];
		string[] naoFiscais = new string[50];
		string[] gerenciais = new string[30];
		string[] departamentos = new string[20];
		string simbolo = "R$";
		string modelo;
		string marca;

		public Ecf(string modelo, string marca)
		{
			this.modelo = modelo;
			this.marca = marca;
			aliquotas.Add(1800);
			aliquotas.Add(1200);
			aliquotas.Add(500);
			formas[0] = "Dinheiro";
			formas[1] = "Cheque";
			formas[2] = "Cartao";
			formaTef[2] = true;
			naoFiscais[0] = "Sangria";
			naoFiscais[1] = "Suprimento";
			naoFiscais[2] = "Recebimento";
			gerenciais[0] = "Relatorio Geral";
			departamentos[0] = "Geral";
			reducaoNovo = MontarDadosReducao(true);
			reducaoAntigo = MontarDadosReducao(false);
		}

		#region Gancho de teste (stdin)

		/// <summary>Uma linha do stdin: "st1 XX", "st2 XX" (hexa), "st3 N" (decimal), "nak" ou "semetx".</summary>
		public void AjustarTeste(string linha)
		{
			string[] partes = linha.Trim().ToLower().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (partes.Length == 0)
				return;
			lock (this)
			{
				try
				{
					if (partes[0] == "nak")
						proximoNak = true;
					else if (partes[0] == "semetx")
						semEtx = true;
					else if (partes[0] == "st1" && partes.Length > 1)
						st1Teste = Convert.ToByte(partes[1], 16);
					else if (partes[0] == "st2" && partes.Length > 1)
						st2Teste = Convert.ToByte(partes[1], 16);
					else if (partes[0] == "st3" && partes.Length > 1)
						st3Teste = int.Parse(partes[1]) & 0xFFFF;
					else
						Console.Error.WriteLine("EcfSimulador: linha ignorada: " + linha);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("EcfSimulador: linha inválida: " + linha + " (" + e.Message + ")");
				}
			}
		}

		/// <summary>Verdadeiro uma vez depois de "nak": o quadro seguinte recebe NAK.</summary>
		public bool ConsumirNak()
		{
			lock (this)
			{
				bool nak = proximoNak;
				proximoNak = false;
				return nak;
			}
		}

		#endregion

		#region Resposta

		/// <summary>
		/// Executa um comando (código + parâmetros, sem o byte de convênio nem o CHK) e devolve a
		/// resposta completa: ACK + dados + ST1 ST2 (+ ST3 no convênio novo), ou a forma até ETX.
		/// </summary>
		public byte[] Responder(bool novo, byte[] comando)
		{
			lock (this)
			{
				erro = false;
				this.novo = novo;
				byte codigo = comando[0];
				bool familia = (codigo == 0x23 || codigo == 0x3E) && comando.Length > 1;
				int sub = familia ? comando[1] : -1;
				string p = Texto(comando, familia ? 2 : 1);
				string texto = null;
				byte[] dados = Executar(codigo, sub, p, ref texto);

				byte st1 = (byte)(st1Teste | (cupomAberto ? 0x02 : 0) | (erro ? 0x08 : 0));
				byte[] status = novo
					? new byte[] { st1, st2Teste, (byte)(st3Teste & 0xFF), (byte)(st3Teste >> 8) }
					: new byte[] { st1, st2Teste };

				ArrayList resposta = new ArrayList();
				resposta.Add((byte)0x06);
				if (texto == null)
				{
					resposta.AddRange(dados);
					resposta.AddRange(status);
				}
				else
				{
					// Resposta até ETX (PROTOCOL.md §1.4).
					resposta.AddRange(status);
					if (!novo)
						resposta.Add((byte)0x00);
					resposta.AddRange(Ascii(texto, texto.Length));
					if (novo)
						resposta.AddRange(new byte[] { 0x00, 0x00, 0x00 });
					if (!semEtx)
						resposta.Add((byte)0x03);
					semEtx = false;
				}
				return (byte[])resposta.ToArray(typeof(byte));
			}
		}

		/// <summary>Muda o estado conforme o comando e devolve os N bytes de dados (§4.1).</summary>
		byte[] Executar(byte codigo, int sub, string p, ref string texto)
		{
			switch (codigo)
			{
				// Cupom fiscal
				case 0x00: AbrirCupom(); break;
				case 0x25: AbrirCupom(); bilhetes++; break;
				case 0x09: VenderItem(p, 2); break;
				case 0x38: VenderItem(p, 3); break;
				case 0x3F: VenderItemExtendido(p); break;
				case 0x0D: CancelarItem(itens.Count); break;
				case 0x1F: CancelarItem((int)Numero(p, 0, 4)); break;
				case 0x5D: AjustarItem(p); break;
				case 0x72: CancelarAjusteItem(p); break;
				case 0x68: case 0x20: AjustarSubtotal(p); break;
				case 0x69: subtotal -= ajusteSubtotal; ajusteSubtotal = 0; break;
				case 0x48: case 0x5A: Pagar(p); break;
				case 0x22:
					if (cupomAberto)
						FecharCupom();
					cupomAberto = false;
					naoFiscalAberto = false;
					break;
				case 0x0E: CancelarCupom(); break;
				case 0x1D: return Bcd(subtotal, 7);
				case 0x1E: return Bcd(coo, 3);

				// Cupom não fiscal
				case 0x4D:
					naoFiscalAberto = true; pago = 0; coo++; operacoesNaoFiscais++; formaUltimo = new long[52];
					recebimentos.Clear();
					ajusteNaoFiscal = new ItemVendido();
					break;
				case 0x4E: case 0x19: ReceberNaoFiscal(p, codigo == 0x19); break;
				case 0x75: case 0x76: AjustarRecebimento(p, codigo == 0x76); break;
				case 0x6C: AjustarSubtotalNaoFiscal(p); break;
				case 0x6D: AjustarNaoFiscal(p, 0, ajusteNaoFiscal); break;
				case 0x51: CancelarNaoFiscal(); break;

				// Relatórios gerenciais e vinculados
				case 0x14:
					if (!relatorioAberto)
						relatoriosGerenciais++;
					goto case 0x42;
				case 0x42:
					if (!relatorioAberto)
					{
						operacoesNaoFiscais++;
						if (codigo == 0x42)
							comprovantes++;
					}
					relatorioAberto = true;
					break;
				case 0x15: relatorioAberto = false; break;

				// Relatórios fiscais
				case 0x06: coo++; break;
				case 0x05: Reduzir(); break;
				case 0x45: texto = TextoLeituraX(); break;
				case 0x08:
					if (p.EndsWith("R") || p.EndsWith("r"))
						texto = TextoMemoriaFiscal(p);
					break;

				// Tabelas
				case 0x1A: return Aliquotas();
				case 0x57: return TotaisParciais(true);
				case 0x1B: return TotaisParciais(false);
				case 0x58: return reducaoNovo;
				case 0x47: return ProgramarForma(p);

				// Programação
				case 0x01: simbolo = p; break;
				case 0x07: ProgramarAliquota(p); break;
				case 0x27: trunca = p == "\x02"; break;
				case 0x12: horarioVerao = !horarioVerao; break;
				case 0x28: Nomear(naoFiscais, p); break;
				case 0x41: Nomear(departamentos, p); break;
				case 0x53: Nomear(gerenciais, p); break;

				// Cheque
				case 0x4C: return Ascii("OK" + CMC7, 38);

				// Famílias de dois bytes
				case 0x23: return Consultar(sub);
				case 0x3E:
					if (sub == 0x37)
						return reducaoAntigo;
					if (sub == 0x30)
						return new byte[] { 0x64 };	// cheque: 04|20|40 ligados, 08 desligado = OK
					if (sub == 0x3A)
						corte = !corte;
					if (sub == 0x3B)
						alinhamentoEsquerda = p == "0";
					if (sub == 0x46)
						configuracao = (byte)(p == "1" ? configuracao & ~0x04 : configuracao | 0x04);
					break;
			}
			return new byte[0];
		}

		#endregion

		#region Cupom fiscal

		void AbrirCupom()
		{
			cupomAberto = true;
			coo++;
			cupons++;
			formaUltimo = new long[52];
			subtotal = 0;
			ajusteSubtotal = 0;
			pago = 0;
			itens.Clear();
		}

		/// <summary>
		/// 09/38: codigo13 + descricao29 + aliquota2 + quantidade (4 inteira ou 7 com 3 decimais)
		/// + preço8 (2 decimais; 3 no 38) + desconto (4 = percentual, 8 = valor).
		/// O tamanho total (60/63/64/67) diz a variante.
		/// </summary>
		void VenderItem(string p, int casasPreco)
		{
			int tamQtd = (p.Length == 63 || p.Length == 67) ? 7 : 4;
			int tamDesc = (p.Length == 64 || p.Length == 67) ? 8 : 4;
			if (p.Length != 44 + tamQtd + 8 + tamDesc)
			{
				erro = true;
				return;
			}
			long qtd = Numero(p, 44, tamQtd);
			long preco = Numero(p, 44 + tamQtd, 8);
			long desconto = Numero(p, 52 + tamQtd, tamDesc);
			int totalizador = Totalizador(p.Substring(42, 2));
			if (qtd < 0 || preco < 0 || desconto < 0 || totalizador < 0)
			{
				erro = true;
				return;
			}
			long bruto = Bruto(qtd, tamQtd == 7, preco, casasPreco == 3, trunca);
			if (tamDesc == 4)
				desconto = Percentual(bruto, desconto);
			Registrar(totalizador, bruto, desconto, 0);
		}

		/// <summary>
		/// 3F: aliquota2 + preço9 (3 decimais) + quantidade (4 ou 7) + desconto10 + acréscimo10 + "11" + 20 x '0'
		/// + unidade2 + codigo 00 + descricao 00 (+ zeros). A quantidade tem 7 dígitos quando "11" e
		/// os 20 zeros aparecem 3 posições depois do lugar da variante de 4 dígitos.
		/// </summary>
		void VenderItemExtendido(string p)
		{
			int tamQtd = 4;
			if (p.Length >= 60 && p.Substring(38, 2) == "11" && p.Substring(40, 20) == new string('0', 20))
				tamQtd = 7;
			long preco = Numero(p, 2, 9);
			long qtd = Numero(p, 11, tamQtd);
			long desconto = Numero(p, 11 + tamQtd, 10);
			long acrescimo = Numero(p, 21 + tamQtd, 10);
			int totalizador = p.Length < 2 ? -1 : Totalizador(p.Substring(0, 2));
			if (qtd < 0 || preco < 0 || desconto < 0 || acrescimo < 0 || totalizador < 0)
			{
				erro = true;
				return;
			}
			Registrar(totalizador, Bruto(qtd, tamQtd == 7, preco, true, trunca), desconto, acrescimo);
		}

		void Registrar(int totalizador, long bruto, long desconto, long acrescimo)
		{
			ItemVendido item = new ItemVendido();
			item.Totalizador = totalizador;
			item.Desconto = desconto;
			item.Acrescimo = acrescimo;
			item.Valor = bruto - desconto + acrescimo;
			itens.Add(item);
			subtotal += item.Valor;
		}

		/// <summary>
		/// Totalizador do código de alíquota: "01".."16" = 0..15, II NN FF = 16..18, SI SN SF =
		/// 19..21; -1 se não há.
		/// </summary>
		static int Totalizador(string codigo)
		{
			int letras = "II NN FF SI SN SF".IndexOf(codigo);
			if (letras >= 0 && letras % 3 == 0)
				return 16 + letras / 3;
			long indice = Numero(codigo, 0, 2);
			return indice >= 1 && indice <= 16 ? (int)indice - 1 : -1;
		}

		/// <summary>[0] ICMS ou [1] ISSQN: o tributo do totalizador.</summary>
		int Tributo(int totalizador)
		{
			return (totalizador < 16 ? aliquotaIss[totalizador] : totalizador >= 19) ? 1 : 0;
		}

		/// <summary>
		/// Fim do cupom (22, ou 0E com ele aberto): cada item vai ao seu totalizador com a sua parte
		/// do acréscimo ou desconto no subtotal, ou aos cancelamentos se cancelado; o GT e a venda
		/// bruta do dia crescem com a venda bruta do cupom (líquido + descontos + cancelamentos).
		/// </summary>
		void FecharCupom()
		{
			long liquido = 0;
			foreach (ItemVendido item in itens)
				if (!item.Cancelado)
					liquido += item.Valor + item.Ajuste;
			long ajuste = subtotal - liquido;
			long acumulado = 0;
			long bruta = 0;
			ultimoCupom = new long[22];
			foreach (ItemVendido item in itens)
			{
				int tributo = Tributo(item.Totalizador);
				long valor = item.Valor + item.Ajuste;
				long desconto = item.Desconto + Math.Max(0, -item.Ajuste);
				long acrescimo = item.Acrescimo + Math.Max(0, item.Ajuste);
				if (item.Cancelado)
					cancelamentos[tributo] += valor;
				else
				{
					// rateio proporcional acumulado: as partes somam exatamente o ajuste
					long parte = liquido == 0 ? 0 : ajuste * (acumulado + valor) / liquido - ajuste * acumulado / liquido;
					acumulado += valor;
					valor += parte;
					desconto += Math.Max(0, -parte);
					acrescimo += Math.Max(0, parte);
					ultimoCupom[item.Totalizador] += valor;
					totais[item.Totalizador] += valor;
				}
				descontos[tributo] += desconto;
				acrescimos[tributo] += acrescimo;
				bruta += valor + desconto;
			}
			grandeTotal += bruta;
			vendaBruta += bruta;
		}

		/// <summary>0E: cancela o cupom aberto ou o último fechado; o líquido dele vai aos cancelamentos.</summary>
		void CancelarCupom()
		{
			if (cupomAberto)
				FecharCupom();
			cupomAberto = false;
			cuponsCancelados++;
			for (int i = 0; i < 22; i++)
			{
				totais[i] -= ultimoCupom[i];
				cancelamentos[Tributo(i)] += ultimoCupom[i];
			}
			ultimoCupom = new long[22];
		}

		/// <summary>48 e 5A: indice2 + valor14 somados à forma de pagamento.</summary>
		void Pagar(string p)
		{
			long indice = Numero(p, 0, 2);
			long valor = Numero(p, 2, 14);
			if (indice < 1 || indice > 52 || valor < 0)
				return;
			pago += valor;
			formaTotal[indice - 1] += valor;
			formaUltimo[indice - 1] += valor;
		}

		/// <summary>4E e 19 (antigo, uma operação por recebimento): indice2 + valor14 somados ao totalizador.</summary>
		void ReceberNaoFiscal(string p, bool operacao)
		{
			long indice = Numero(p, 0, 2);
			long valor = Numero(p, 2, 14);
			if (indice < 1 || indice > 50 || valor < 0)
			{
				erro = true;
				return;
			}
			naoFiscalTotal[indice - 1] += valor;
			naoFiscalContador[indice - 1]++;
			if (operacao)
				operacoesNaoFiscais++;
			else
			{
				ItemVendido recebimento = new ItemVendido();
				recebimento.Totalizador = (int)indice - 1;
				recebimento.Valor = valor;
				recebimentos.Add(recebimento);
			}
		}

		/// <summary>75: 'A'/'D' + seq3 + (percentual4 ou valor8); 76: 'D'/'A' + seq3 cancela.</summary>
		void AjustarRecebimento(string p, bool cancela)
		{
			long numero = Numero(p, 1, 3);
			long valor = cancela ? 0 : Numero(p, 4, p.Length - 4);
			if (numero < 1 || numero > recebimentos.Count || valor < 0 || (!cancela && p.Length != 8 && p.Length != 12))
			{
				erro = true;
				return;
			}
			ItemVendido recebimento = (ItemVendido)recebimentos[(int)numero - 1];
			AjustarNaoFiscal(p, p.Length == 8 ? Percentual(recebimento.Valor, valor) : valor, recebimento);
		}

		/// <summary>6C: 'A'/'D' + percentual4 ou 'a'/'d' + valor14 no subtotal do não fiscal.</summary>
		void AjustarSubtotalNaoFiscal(string p)
		{
			long valor = Numero(p, 1, p.Length - 1);
			if (p.Length == 5)
			{
				long subtotalNaoFiscal = 0;
				foreach (ItemVendido recebimento in recebimentos)
					subtotalNaoFiscal += recebimento.Valor + recebimento.Acrescimo - recebimento.Desconto;
				valor = Percentual(subtotalNaoFiscal, valor);
			}
			else if (p.Length != 15)
				valor = -1;
			AjustarNaoFiscal(p, valor, ajusteNaoFiscal);
		}

		/// <summary>
		/// Troca o desconto (p começa com 'D'/'d') ou o acréscimo ('A'/'a') guardado em ajustado
		/// por valor (0 = cancelado), levando a diferença aos totais do dia.
		/// </summary>
		void AjustarNaoFiscal(string p, long valor, ItemVendido ajustado)
		{
			char tipo = p.Length == 0 ? ' ' : char.ToUpper(p[0]);
			if (valor < 0 || (tipo != 'A' && tipo != 'D'))
				erro = true;
			else if (tipo == 'D')
			{
				descontosNaoFiscais += valor - ajustado.Desconto;
				ajustado.Desconto = valor;
			}
			else
			{
				acrescimosNaoFiscais += valor - ajustado.Acrescimo;
				ajustado.Acrescimo = valor;
			}
		}

		/// <summary>51: cancela o não fiscal aberto ou o último; os recebimentos saem dos totalizadores.</summary>
		void CancelarNaoFiscal()
		{
			naoFiscalAberto = false;
			cuponsNaoFiscaisCancelados++;
			foreach (ItemVendido recebimento in recebimentos)
			{
				naoFiscalTotal[recebimento.Totalizador] -= recebimento.Valor;
				cancelamentosNaoFiscais += recebimento.Valor;
			}
			recebimentos.Clear();
		}

		/// <summary>05: guarda os dados da redução e zera os totais do dia; o GT fica.</summary>
		void Reduzir()
		{
			coo++;
			reducoes++;
			dataUltimaReducao = DateTime.Now;
			reducaoNovo = MontarDadosReducao(true);
			reducaoAntigo = MontarDadosReducao(false);
			vendaBruta = 0;
			totais = new long[22];
			descontos = new long[2];
			acrescimos = new long[2];
			cancelamentos = new long[2];
			formaTotal = new long[52];
			naoFiscalTotal = new long[50];
			descontosNaoFiscais = acrescimosNaoFiscais = cancelamentosNaoFiscais = 0;
		}

		/// <summary>Item n (1..), ou null com erro quando não existe ou já foi cancelado.</summary>
		ItemVendido Item(long numero)
		{
			if (numero < 1 || numero > itens.Count || ((ItemVendido)itens[(int)numero - 1]).Cancelado)
			{
				erro = true;
				return null;
			}
			return (ItemVendido)itens[(int)numero - 1];
		}

		/// <summary>0D (último item) e 1F (item n).</summary>
		void CancelarItem(int numero)
		{
			ItemVendido item = Item(numero);
			if (item == null)
				return;
			subtotal -= item.Valor + item.Ajuste;
			item.Cancelado = true;
		}

		/// <summary>5D: 'A'/'D' + seq3 + (percentual4 ou valor8).</summary>
		void AjustarItem(string p)
		{
			if (p.Length != 8 && p.Length != 12)
			{
				erro = true;
				return;
			}
			ItemVendido item = Item(Numero(p, 1, 3));
			long valor = Numero(p, 4, p.Length - 4);
			if (item == null || valor < 0)
			{
				erro = true;
				return;
			}
			if (p.Length == 8)
				valor = Percentual(item.Valor, valor);
			if (p[0] == 'D' || p[0] == 'd')
				valor = -valor;
			subtotal += valor - item.Ajuste;
			item.Ajuste = valor;
		}

		/// <summary>72: 'A'/'D' + seq3.</summary>
		void CancelarAjusteItem(string p)
		{
			ItemVendido item = Item(Numero(p, 1, 3));
			if (item == null)
				return;
			subtotal -= item.Ajuste;
			item.Ajuste = 0;
		}

		/// <summary>
		/// 68 e 20: 'A'/'D' + percentual4, 'a'/'d' + valor14, 'T' + acr4 + desc4 ou
		/// 't' (ou 'T') + acr14 + desc14.
		/// </summary>
		void AjustarSubtotal(string p)
		{
			if (p.Length == 0)
				return;
			long valor = 0;
			char tipo = p[0];
			if ((tipo == 'A' || tipo == 'D') && p.Length == 5)
				valor = Percentual(subtotal, Numero(p, 1, 4));
			else if ((tipo == 'a' || tipo == 'd') && p.Length == 15)
				valor = Numero(p, 1, 14);
			else if (tipo == 'T' && p.Length == 9)
				valor = Percentual(subtotal, Numero(p, 1, 4)) - Percentual(subtotal, Numero(p, 5, 4));
			else if ((tipo == 'T' || tipo == 't') && p.Length == 29)
				valor = Numero(p, 1, 14) - Numero(p, 15, 14);
			else
			{
				erro = true;
				return;
			}
			if (tipo == 'D' || tipo == 'd')
				valor = -valor;
			subtotal += valor;
			ajusteSubtotal = valor;
		}

		/// <summary>Quantidade x preço em centavos, arredondado ou truncado (27 02).</summary>
		static long Bruto(long qtd, bool qtdMilesimos, long preco, bool precoMilesimos, bool truncar)
		{
			decimal divisor = (qtdMilesimos ? 1000m : 1m) * (precoMilesimos ? 10m : 1m);
			decimal valor = (decimal)qtd * preco / divisor;
			return (long)(truncar ? Math.Floor(valor) : Math.Round(valor, MidpointRounding.AwayFromZero));
		}

		/// <summary>Percentual com 2 decimais (1000 = 10,00 %) de uma base em centavos.</summary>
		static long Percentual(long baseCentavos, long percentual)
		{
			if (percentual < 0)
				return 0;
			return (long)Math.Round((decimal)baseCentavos * percentual / 10000m, MidpointRounding.AwayFromZero);
		}

		#endregion

		#region Programação e tabelas

		/// <summary>07: percentual4 + '1' (ISS) ou '0' (ICMS); acrescenta a alíquota.</summary>
		void ProgramarAliquota(string p)
		{
			long valor = Numero(p, 0, 4);
			if (p.Length != 5 || valor <= 0 || aliquotas.Count >= 16)
			{
				erro = true;
				return;
			}
			aliquotaIss[aliquotas.Count] = p[4] == '1';
			aliquotas.Add((int)valor);
		}

		/// <summary>1A: contador binário + 16 x 2 BCD.</summary>
		byte[] Aliquotas()
		{
			byte[] dados = new byte[33];
			dados[0] = (byte)aliquotas.Count;
			for (int i = 0; i < aliquotas.Count; i++)
				Copiar(dados, 1 + i * 2, Bcd((int)aliquotas[i], 2));
			return dados;
		}

		/// <summary>23 1D: bit (80 >> i) do byte 0 para as alíquotas 0..7, byte 1 para 8..15.</summary>
		byte[] MapaIss()
		{
			byte[] dados = new byte[2];
			for (int i = 0; i < 16; i++)
				if (aliquotaIss[i])
					dados[i / 8] |= (byte)(0x80 >> (i % 8));
			return dados;
		}

		/// <summary>
		/// 47: nome16 [+ '1'/'0' TEF]. Procura o nome (sem espaços, sem diferença de caixa) ou o
		/// acrescenta; responde o índice (1..) em 2 dígitos ASCII, ou FF FF se não há vaga.
		/// </summary>
		byte[] ProgramarForma(string p)
		{
			string nome = (p.Length > 16 ? p.Substring(0, 16) : p).Trim();
			bool tef = p.Length > 16 && p[16] == '1';
			int maximo = novo ? 20 : 52;
			if (nome.Length == 0)
			{
				erro = true;
				return new byte[] { 0xFF, 0xFF };
			}
			for (int i = 0; i < maximo; i++)
				if (formas[i] != null && string.Compare(formas[i].Trim(), nome, true) == 0)
					return Ascii((i + 1).ToString("00"), 2);
			for (int i = 0; i < maximo; i++)
			{
				if (formas[i] == null)
				{
					formas[i] = nome;
					formaTef[i] = tef;
					return Ascii((i + 1).ToString("00"), 2);
				}
			}
			return new byte[] { 0xFF, 0xFF };
		}

		/// <summary>28, 41, 53: indice2 (1..) + nome; dá nome à posição indice - 1.</summary>
		void Nomear(string[] tabela, string p)
		{
			long indice = Numero(p, 0, 2);
			if (indice < 1 || indice > tabela.Length)
			{
				erro = true;
				return;
			}
			string nome = p.Substring(2).TrimEnd();
			tabela[indice - 1] = nome.Length == 0 ? null : nome;
		}

		/// <summary>23 31 (novo, 620): 20 x 16 nomes, 20 x 7 acumulado, 20 x 7 último cupom, 20 sinais TEF.</summary>
		byte[] FormasNovo()
		{
			byte[] dados = new byte[620];
			for (int i = 0; i < 20; i++)
			{
				Copiar(dados, i * 16, Nome(formas[i], 16));
				Copiar(dados, 320 + i * 7, Bcd(formaTotal[i], 7));
				Copiar(dados, 460 + i * 7, Bcd(formaUltimo[i], 7));
				if (formaTef[i])
					dados[600 + i] = 0x55;
			}
			return dados;
		}

		/// <summary>23 20 (antigo, 1925): byte 0 livre, 52 x 16 nomes, 52 x 10 e 52 x 10 BCD.</summary>
		byte[] FormasAntigo()
		{
			byte[] dados = new byte[1925];
			for (int i = 0; i < 52; i++)
			{
				Copiar(dados, 1 + i * 16, Nome(formas[i], 16));
				Copiar(dados, 833 + i * 10, Bcd(formaTotal[i] * 100, 10));	// 4 decimais
				Copiar(dados, 1353 + i * 10, Bcd(formaUltimo[i] * 100, 10));
			}
			return dados;
		}

		/// <summary>23 32 (novo, 780): 30 x 19 nomes, 30 x 7 BCD.</summary>
		byte[] NaoFiscaisNovo()
		{
			byte[] dados = new byte[780];
			for (int i = 0; i < 30; i++)
			{
				Copiar(dados, i * 19, Nome(naoFiscais[i], 19));
				Copiar(dados, 570 + i * 7, Bcd(naoFiscalTotal[i], 7));
			}
			return dados;
		}

		/// <summary>23 2F (novo, 60): 30 contadores dos não fiscais, binários little-endian.</summary>
		byte[] ContadoresNaoFiscais()
		{
			byte[] dados = new byte[60];
			for (int i = 0; i < 30; i++)
			{
				dados[i * 2] = (byte)naoFiscalContador[i];
				dados[i * 2 + 1] = (byte)(naoFiscalContador[i] >> 8);
			}
			return dados;
		}

		/// <summary>23 21 (antigo, 1550): 50 x [contador 2, livre 3, valor 7 BCD, nome 19].</summary>
		byte[] NaoFiscaisAntigo()
		{
			byte[] dados = new byte[1550];
			for (int i = 0; i < 50; i++)
			{
				dados[i * 31] = (byte)naoFiscalContador[i];
				dados[i * 31 + 1] = (byte)(naoFiscalContador[i] >> 8);
				Copiar(dados, i * 31 + 5, Bcd(naoFiscalTotal[i] * 100, 7));	// 4 decimais
				Copiar(dados, i * 31 + 12, Nome(naoFiscais[i], 19));
			}
			return dados;
		}

		/// <summary>23 33 (570): 30 x [contador 2 BCD, nome 17].</summary>
		byte[] Gerenciais()
		{
			byte[] dados = new byte[570];
			for (int i = 0; i < 30; i++)
				Copiar(dados, i * 19 + 2, Nome(gerenciais[i], 17));
			return dados;
		}

		/// <summary>23 22 (600): 20 x [total 10 BCD, contador 10 BCD, nome 10].</summary>
		byte[] Departamentos()
		{
			byte[] dados = new byte[600];
			for (int i = 0; i < 20; i++)
				Copiar(dados, i * 30 + 20, Nome(departamentos[i], 10));
			return dados;
		}

		/// <summary>Nome completado com espaços; posição vazia = só bytes 00.</summary>
		static byte[] Nome(string nome, int tamanho)
		{
			return nome == null ? new byte[tamanho] : Ascii(nome, tamanho);
		}

		/// <summary>
		/// Valor do totalizador (Totalizador); no antigo, 16..18 somam o ICMS e o ISSQN.
		/// </summary>
		long Total(int totalizador, bool novo)
		{
			return novo || totalizador < 16 ? totais[totalizador] : totais[totalizador] + totais[totalizador + 3];
		}

		/// <summary>
		/// 57 (novo, 436): 22 totalizadores x 7, desconto, acréscimo e cancelamento do ICMS (154) e
		/// do ISSQN (175), GT em 427. 1B (antigo, 219): 19 totalizadores x 7, GT em 210.
		/// </summary>
		byte[] TotaisParciais(bool novo)
		{
			byte[] dados = new byte[novo ? 436 : 219];
			for (int i = 0; i < (novo ? 22 : 19); i++)
				Copiar(dados, i * 7, Bcd(Total(i, novo), 7));
			if (novo)
			{
				for (int t = 0; t < 2; t++)
				{
					Copiar(dados, 154 + t * 21, Bcd(descontos[t], 7));
					Copiar(dados, 161 + t * 21, Bcd(acrescimos[t], 7));
					Copiar(dados, 168 + t * 21, Bcd(cancelamentos[t], 7));
				}
			}
			Copiar(dados, novo ? 427 : 210, Bcd(grandeTotal, 9));
			return dados;
		}

		/// <summary>
		/// DadosUltimaReducao: 58 (novo, 621 bytes) ou 3E 37 (antigo, 308 bytes), no formato do
		/// DadosReducaoZ.Montar, com o estado do momento: contadores, GT, totais do dia,
		/// alíquotas e data do movimento (a da última redução, zerada antes da primeira).
		/// </summary>
		byte[] MontarDadosReducao(bool novo)
		{
			byte[] dados = new byte[novo ? 621 : 308];
			byte[] data = reducoes == 0 ? new byte[3] : Bcd(dataUltimaReducao.ToString("ddMMyy"));
			for (int i = 0; i < aliquotas.Count; i++)
				Copiar(dados, (novo ? 586 : 24) + i * 2, Bcd((int)aliquotas[i], 2));
			for (int i = 0; i < (novo ? 22 : 19); i++)
				Copiar(dados, (novo ? 159 : 56) + i * 7, Bcd(Total(i, novo), 7));
			for (int i = 0; i < (novo ? 28 : 9); i++)
			{
				Copiar(dados, (novo ? 355 : 203) + i * 7, Bcd(naoFiscalTotal[i], 7));
				Copiar(dados, (novo ? 24 : 266) + i * 2, Bcd(naoFiscalContador[i], 2));
			}
			if (novo)
			{
				Copiar(dados, 1, Bcd(1, 2));	// CRO
				Copiar(dados, 3, Bcd(reducoes, 2));
				Copiar(dados, 5, Bcd(coo, 3));
				Copiar(dados, 8, Bcd(operacoesNaoFiscais, 3));
				Copiar(dados, 11, Bcd(cupons, 3));
				Copiar(dados, 14, Bcd(relatoriosGerenciais, 3));
				Copiar(dados, 20, Bcd(cuponsNaoFiscaisCancelados, 2));
				Copiar(dados, 22, Bcd(cuponsCancelados, 2));
				Copiar(dados, 84, Bcd(relatoriosGerenciais, 2));	// relatório 01, o que o 14 abre
				Copiar(dados, 144, Bcd(comprovantes, 2));
				Copiar(dados, 565, Bcd(descontosNaoFiscais, 7));
				Copiar(dados, 572, Bcd(acrescimosNaoFiscais, 7));
				Copiar(dados, 579, Bcd(cancelamentosNaoFiscais, 7));
				Copiar(dados, 150, Bcd(grandeTotal, 9));
				for (int t = 0; t < 2; t++)
				{
					Copiar(dados, 313 + t * 7, Bcd(descontos[t], 7));
					Copiar(dados, 327 + t * 7, Bcd(acrescimos[t], 7));
					Copiar(dados, 341 + t * 7, Bcd(cancelamentos[t], 7));
				}
				Copiar(dados, 618, data);
			}
			else
			{
				Copiar(dados, 1, Bcd(grandeTotal, 9));
				Copiar(dados, 10, Bcd(cancelamentos[0] + cancelamentos[1], 7));
				Copiar(dados, 17, Bcd(descontos[0] + descontos[1], 7));
				Copiar(dados, 284, Bcd(coo, 3));
				Copiar(dados, 287, Bcd(operacoesNaoFiscais, 3));
				dados[290] = Bcd(aliquotas.Count, 1)[0];
				Copiar(dados, 291, data);
				Copiar(dados, 294, Bcd(acrescimos[0] + acrescimos[1], 7));
			}
			return dados;
		}

		#endregion

		#region Consultas 23 xx (PROTOCOL.md §4.1)

		byte[] Consultar(int sub)
		{
			DateTime agora = DateTime.Now;
			switch (sub)
			{
				case 0x00: return Ascii(modelo, 15);
				case 0x01: return Bcd(100, 2);	// firmware antigo 01.00
				case 0x02: return Ascii(CNPJ.PadRight(18) + IE, 33);
				case 0x03: return Bcd(grandeTotal, 9);
				case 0x04: return Bcd(cancelamentos[0] + cancelamentos[1], 7);
				case 0x05: return Bcd(descontos[0] + descontos[1], 7);
				case 0x1E: return Bcd(acrescimos[0] + acrescimos[1], 7);
				case 0x07: return Bcd(operacoesNaoFiscais, 3);
				case 0x36: return Bcd(relatoriosGerenciais, 3);
				case 0x37: return Bcd(cupons, 3);
				case 0x08: return Bcd(cuponsCancelados, 2);
				case 0x1F: return Bcd(bilhetes, 3);
				case 0x38: return Bcd(0, 3);
				case 0x34: return Bcd(comprovantes, 2);
				case 0x35: return Bcd(cuponsNaoFiscaisCancelados, 2);
				case 0x0A: case 0x0B: case 0x12: case 0x13:
				case 0x2D: case 0x2E: case 0x39: return Bcd(0, 2);
				case 0x09: return Bcd(reducoes, 2);
				case 0x0C: return Bcd(itens.Count, 2);
				case 0x0D: return Cliche();
				case 0x0E: case 0x0F: return Bcd(1, 2);	// caixa 001, loja 001
				case 0x10: return Ascii(simbolo, 2);
				case 0x11: return new byte[] { EstadoAtual() };
				case 0x14: return new byte[] { 0x00 };	// sem intervenção técnica
				case 0x15: return new byte[] { 0x55 };	// EPROM conectada
				case 0x17: case 0x40: return Bcd(agora.ToString("ddMMyyHHmmss"));
				case 0x1A: return reducoes == 0 ? Bcd(0, 6) : Bcd(dataUltimaReducao.ToString("ddMMyyHHmmss"));
				case 0x1B: return Bcd(agora.ToString("ddMMyy"));
				case 0x1C: return new byte[] { (byte)(trunca ? 0x00 : 0x01) };
				case 0x1D: return MapaIss();
				case 0x20: return FormasAntigo();
				case 0x21: return NaoFiscaisAntigo();
				case 0x22: return Departamentos();
				case 0x28: case 0x3A: return Ascii(SERIE, 20);
				case 0x29: return Bcd(10000, 3);	// firmware 01.00.00
				case 0x2A: return Ascii(CNPJ, 20);
				case 0x2B: return Ascii(IE, 20);
				case 0x2C: return Ascii(IM, 20);
				case 0x2F: return ContadoresNaoFiscais();
				case 0x31: return FormasNovo();
				case 0x32: return NaoFiscaisNovo();
				case 0x33: return Gerenciais();
				case 0x3B: return Bcd(1999, 2);	// reduções restantes
				case 0x3C: return Ascii(modelo + marca, 42);
				case 0x3D: return Ascii("005000", 6);	// 50,00 % livre
				case 0x3E: return Ascii("0001048576", 10);	// tamanho da MFD
				case 0x3F: return Ascii("0000524288", 10);	// livre na MFD
				case 0x41: return new byte[] { 0x00 };
				case 0x46: return Ascii("SP", 2);
				case 0x49: return Bcd(0, 18);
				case 0x4A: return new byte[] { (byte)(corte ? 0x30 : 0x31) };	// 30 = ligado
				case 0x4B: return new byte[] { (byte)(alinhamentoEsquerda ? 0x30 : 0x31) };
				case 0x4C: return new byte[] { configuracao };
				case 0xFD: return new byte[] { 0x01, 0x01, 0x01 };
			}
			return new byte[0];
		}

		/// <summary>23 11: bit 0 cupom aberto, bit 2 horário de verão, bit 3 redução Z feita hoje.</summary>
		byte EstadoAtual()
		{
			int estado = (cupomAberto ? 0x01 : 0) | (horarioVerao ? 0x04 : 0);
			if (reducoes > 0 && dataUltimaReducao.Date == DateTime.Today)
				estado |= 0x08;
			return (byte)estado;
		}

		/// <summary>23 0D: 6 linhas de 31 caracteres.</summary>
		static byte[] Cliche()
		{
			StringBuilder texto = new StringBuilder();
			for (int i = 0; i < 6; i++)
				texto.Append(CLICHE[i].PadRight(31).Substring(0, 31));
			return Ascii(texto.ToString(), 186);
		}

		#endregion

		#region Textos até ETX (45 e 08 R/r)

		string TextoLeituraX()
		{
			return "LEITURA X\r\n"
				+ "COO: " + coo.ToString("000000") + "\r\n"
				+ "REDUCOES Z: " + reducoes.ToString("0000") + "\r\n"
				+ "CUPOM ABERTO: " + (cupomAberto ? "SIM" : "NAO") + "\r\n"
				+ "NAO FISCAL ABERTO: " + (naoFiscalAberto ? "SIM" : "NAO") + "\r\n"
				+ "SUBTOTAL: " + Dinheiro(subtotal) + "\r\n"
				+ "PAGO: " + Dinheiro(pago) + "\r\n"
				+ Totais();
		}

		/// <summary>GT, venda bruta, cancelamentos, descontos, acréscimos e alíquotas do dia.</summary>
		string Totais()
		{
			StringBuilder texto = new StringBuilder("GT: " + Dinheiro(grandeTotal) + "\r\n"
				+ "VENDA BRUTA: " + Dinheiro(vendaBruta) + "\r\n"
				+ "CANCELAMENTOS: " + Dinheiro(cancelamentos[0] + cancelamentos[1]) + "\r\n"
				+ "DESCONTOS: " + Dinheiro(descontos[0] + descontos[1]) + "\r\n"
				+ "ACRESCIMOS: " + Dinheiro(acrescimos[0] + acrescimos[1]) + "\r\n");
			for (int i = 0; i < aliquotas.Count; i++)
				texto.Append("T" + (i + 1).ToString("00") + " " + Dinheiro((int)aliquotas[i]) + "%: " + Dinheiro(totais[i]) + "\r\n");
			return texto.ToString();
		}

		string TextoMemoriaFiscal(string p)
		{
			StringBuilder intervalo = new StringBuilder();
			foreach (char c in p.Substring(0, p.Length - 1))
				intervalo.Append(c >= ' ' && c <= '~' ? c : '?');
			return "LEITURA DA MEMORIA FISCAL\r\n"
				+ "INTERVALO: " + intervalo + "\r\n"
				+ "COO: " + coo.ToString("000000") + "\r\n"
				+ "REDUCOES Z: " + reducoes.ToString("0000") + "\r\n"
				+ "GT: " + Dinheiro(grandeTotal) + "\r\n";
		}

		static string Dinheiro(long centavos)
		{
			string sinal = centavos < 0 ? "-" : "";
			centavos = Math.Abs(centavos);
			return sinal + (centavos / 100) + "," + (centavos % 100).ToString("00");
		}

		#endregion

		#region Conversões

		/// <summary>Bytes a partir de inicio como texto, um caractere por byte.</summary>
		static string Texto(byte[] dados, int inicio)
		{
			StringBuilder texto = new StringBuilder();
			for (int i = inicio; i < dados.Length; i++)
				texto.Append((char)dados[i]);
			return texto.ToString();
		}

		/// <summary>Texto completado com espaços (ou cortado) até tamanho, um byte por caractere.</summary>
		static byte[] Ascii(string texto, int tamanho)
		{
			byte[] dados = new byte[tamanho];
			for (int i = 0; i < tamanho; i++)
				dados[i] = (byte)(i < texto.Length ? texto[i] : ' ');
			return dados;
		}

		/// <summary>Valor em BCD com tamanho bytes (2 dígitos por byte), à direita.</summary>
		static byte[] Bcd(long valor, int tamanho)
		{
			string digitos = Math.Abs(valor).ToString().PadLeft(tamanho * 2, '0');
			return Bcd(digitos.Substring(digitos.Length - tamanho * 2));
		}

		/// <summary>Texto de dígitos (número par) em BCD.</summary>
		static byte[] Bcd(string digitos)
		{
			byte[] dados = new byte[digitos.Length / 2];
			for (int i = 0; i < dados.Length; i++)
				dados[i] = (byte)(((digitos[i * 2] - '0') << 4) | (digitos[i * 2 + 1] - '0'));
			return dados;
		}

		/// <summary>Número decimal em p[inicio..inicio+tamanho); -1 se faltar ou não for dígito.</summary>
		static long Numero(string p, int inicio, int tamanho)
		{
			if (inicio < 0 || tamanho <= 0 || inicio + tamanho > p.Length)
				return -1;
			long valor = 0;
			for (int i = inicio; i < inicio + tamanho; i++)
			{
				if (p[i] < '0' || p[i] > '9')
					return -1;
				valor = valor * 10 + (p[i] - '0');
			}
			return valor;
		}

		static void Copiar(byte[] destino, int posicao, byte[] origem)
		{
			Array.Copy(origem, 0, destino, posicao, origem.Length);
		}

		#endregion
	}
}
