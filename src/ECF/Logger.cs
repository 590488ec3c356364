using System;
using System.Collections;
using System.Diagnostics;
using System.Text;

namespace Pririro.Fiscal.ECF
{
	/// <summary>
	/// Registro das chamadas feitas à biblioteca, em nós XML aninhados (Metodo, Propriedade)
	/// escritos no Trace do .NET; quem usa a biblioteca liga um TraceListener para vê-los.
	/// </summary>
	internal class Logger
	{
		private Stack nosAbertos = new Stack();
		private bool skipClosing = false;
		private bool loga = true;
		private bool fireEventOnClosing = false;
		private bool checkOverload = false;
		private ImpressoraFiscal impressora = null;

		/// <summary>
		/// A impressora que recebe o evento de pouco papel adiado.
		/// </summary>
		internal ImpressoraFiscal Impressora
		{
			set { impressora = value; }
		}

		/// <summary>
		/// Enquanto verdadeiro, os nós ficam abertos; ao voltar a falso, o evento de pouco papel
		/// adiado é disparado.
		/// </summary>
		internal bool SkipClosing
		{
			get { return skipClosing; }
			set
			{
				skipClosing = value;
				if (!value)
					DispararEventoAdiado();
			}
		}

		/// <summary>
		/// Falso desliga o registro até que os nós pendentes se fechem.
		/// </summary>
		internal bool Loga
		{
			set { loga = value; }
		}

		/// <summary>
		/// Guarda o evento de pouco papel até que os nós se fechem.
		/// </summary>
		internal bool FireEventOnClosing
		{
			set { fireEventOnClosing = value; }
		}

		/// <summary>
		/// Pede que o próximo nó verifique se há nós demais abertos.
		/// </summary>
		internal bool CheckOverload
		{
			set { checkOverload = value; }
		}

		internal void LogMethod(object origem, string metodo, params object[] args)
		{
			AbrirNo("Metodo", origem, metodo, args);
		}

		internal void LogProperty(object origem, string nome, object valor)
		{
			AbrirNo("Propriedade", origem, nome, new object[] { valor });
		}

		internal void LogProperty(object origem, string nome, object valorGet, object valorSet)
		{
			AbrirNo("Propriedade", origem, nome, new object[] { valorGet, valorSet });
		}

		internal void LogReturn(object valor)
		{
			Escrever("<Retorno>" + Texto(valor) + "</Retorno>");
		}

		internal void LogGet(object valor)
		{
			Escrever("<Get>" + Texto(valor) + "</Get>");
		}

		internal void LogException(Exception e)
		{
			PririroException pe = e as PririroException;
			Escrever("<Excecao tipo=\"" + e.GetType().Name + "\" codigo=\"" + (pe == null ? "" : pe.Codigo.ToString()) + "\">" + Texto(e.Message) + "</Excecao>");
		}

		/// <summary>
		/// Registra o campo cuja consulta falhou.
		/// </summary>
		internal void LogaField(LogField campo)
		{
			string no = campo.Type == LogField.FieldType.Method ? "Metodo" : "Propriedade";
			AbrirNo(no, campo.Instance, campo.FieldName, campo.Parameters);
		}

		/// <summary>
		/// Fecha os nós abertos cujo nome está na lista, do mais recente ao mais antigo.
		/// </summary>
		internal void ClosePendingNodes(string[] nomes)
		{
			while (nosAbertos.Count > 0 && Array.IndexOf(nomes, nosAbertos.Peek()) >= 0)
				Escrever("</" + nosAbertos.Pop() + ">");
			loga = true;
			DispararEventoAdiado();
		}

		private void AbrirNo(string no, object origem, string nome, object[] args)
		{
			if (checkOverload && nosAbertos.Count > 100)
				ClosePendingNodes(new string[] { "Metodo", "Propriedade" });
			checkOverload = false;
			StringBuilder sb = new StringBuilder();
			sb.Append("<" + no + " classe=\"" + (origem == null ? "" : origem.GetType().Name) + "\" nome=\"" + nome + "\">");
			if (args != null)
			{
				foreach (object arg in args)
					sb.Append("<Parametro>" + Texto(arg) + "</Parametro>");
			}
			Escrever(sb.ToString());
			nosAbertos.Push(no);
		}

		private void DispararEventoAdiado()
		{
			if (fireEventOnClosing && !skipClosing && impressora != null)
			{
				fireEventOnClosing = false;
				impressora.OnPoucoPapel(EventArgs.Empty);
			}
		}

		private void Escrever(string linha)
		{
			if (loga)
				Trace.WriteLine(linha, "Pririro.Fiscal");
		}

		private static string Texto(object valor)
		{
			if (valor == null)
				return "";
			return System.Security.SecurityElement.Escape(valor.ToString());
		}
	}
}
