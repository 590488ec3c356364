using System;
using System.Collections;
using Pririro.Fiscal.ECF;

namespace Pririro.Texto
{
	/// <summary>
	/// Uma mensagem a imprimir, com a seleção e a formatação que o chamador quiser; ela se
	/// converte nos bytes que o modelo de impressora entende.
	/// </summary>
	public interface IMensagem
	{
		/// <summary>
		/// Os bytes da mensagem para o modelo de impressora dado.
		/// </summary>
		byte[] Preparar(ModeloImpressora modelo);
	}

	/// <summary>
	/// Lista de mensagens, impressas na ordem em que foram adicionadas.
	/// </summary>
	[Serializable]
	public class Mensagens : CollectionBase
	{
		public int Adicionar(IMensagem mensagem)
		{
			return List.Add(mensagem);
		}

		/// <summary>
		/// Os bytes de todas as mensagens, um após o outro.
		/// </summary>
		public byte[] PreparaMsgs(ModeloImpressora modelo)
		{
			ArrayList bytes = new ArrayList();
			foreach (IMensagem mensagem in List)
				bytes.AddRange(mensagem.Preparar(modelo));
			return (byte[])bytes.ToArray(typeof(byte));
		}
	}
}
