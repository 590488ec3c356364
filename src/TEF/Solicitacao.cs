using System;
using System.Collections;
using Pririro.Util;

namespace Pririro.Fiscal.TEF
{
  /// <summary>
  /// Representa a solicitação genérica de requisições para o gerenciador.
  /// </summary>
  public abstract class Solicitacao
  {
    /// <summary>
    /// Each buffer line is "code = value" ended by CRLF, and the buffer is kept in the sort order
    /// of its lines.
    /// </summary>
    private const string CODIGO_CAMPO_HEADER = "000-000";
    private const string CODIGO_CAMPO_IDENTIFICACAO = "001-000";
    private const string CODIGO_CAMPO_TRAILER = "999-999";
    protected const string CRLF = "\r\n";

    private string header = "";
    private long identificacao = 0;
    private int trailer = 0;
    private ArrayList buffer = null;

    /// <summary>
    /// Cria um novo objeto a partir do campo header passado.
    /// </summary>
    /// <param name="header">campo header</param>
    internal Solicitacao(string header)
    {
      this.header = header;
      this.identificacao = GerarIdentificacao();
      this.trailer = 0;

      // The buffer starts with header, identification and trailer in code order. The trailer line
      // has no CRLF.
      MontarBuffer();
    }

    /// <summary>
    /// Campo buffer contendo os dados da solicitação.
    /// </summary>
    public ArrayList Buffer
    {
      get { return buffer; }
    }

    /// <summary>
    /// Campo 000-000. Identifica o header da requisição a ser enviado para o gerenciador.
    /// Sendo assim, é essencial que seja passado um valor válido pra esse campo.<br>
    /// ADM - Administrativa, ATV - Ativação do gerenciador.
    /// </summary>
    public string Header
    {
      get { return header; }
      set
      {
        // The header must not be empty, since it selects the kind of request.
        if ((value == null) || (value.Length == 0))
          throw new ArgumentException("Valor inválido para a propriedade", "Header");

        // The buffer is updated before the field, because the current value is needed to find the
        // old line.
        AtualizarBuffer(CODIGO_CAMPO_HEADER, header, value);
        header = value;
      }
    }

    /// <summary>
    /// Campo 001-000. Número de identificação da solicitação.
    /// </summary>
    public long Identificacao
    {
      get { return identificacao; }
      set
      {
        // Must be positive. Identifications generated here are always positive, e.g. 0315140509
        // parses to 315140509.
        if (value <= 0)
          throw new ArgumentException("Valor inválido para a propriedade", "Identificacao");

        AtualizarBuffer(CODIGO_CAMPO_IDENTIFICACAO, identificacao, value);
        identificacao = value;
      }
    }

    /// <summary>
    /// Campo 999-999. Contador de campos da solicitação.
    /// </summary>
    public int Trailer
    {
      get { return trailer; }
      set
      {
        // Zero is allowed. It is the starting count.
        if (value < 0)
          throw new ArgumentException("Valor inválido para a propriedade", "Trailer");

        // The trailer is always the last line and has no CRLF, so that line is replaced as it is.
        Buffer[Buffer.Count - 1] = CODIGO_CAMPO_TRAILER + " = " + value;
        trailer = value;
      }
    }

    private long GerarIdentificacao()
    {
      DateTime dataAtual = DateTime.Now;
      // Built from local time without the year. Two requests made in the same second get the same
      // identification.
      string str = dataAtual.ToString("MMddHHmmss");

      return long.Parse(str);
    }

    private void MontarBuffer()
    {
      buffer = new ArrayList();

      buffer.Add(CODIGO_CAMPO_HEADER + " = " + this.header + CRLF);
      buffer.Add(CODIGO_CAMPO_IDENTIFICACAO + " = " + identificacao + CRLF);
      buffer.Add(CODIGO_CAMPO_TRAILER + " = " + this.trailer);
    }

    protected void AtualizarBuffer(string codigoCampo, string valorAtual, string novoValor)
    {
      // Nothing to do when both the old and the new value are empty.
      if ((valorAtual == null || valorAtual.Length == 0) && (novoValor == null || novoValor.Length == 0))
        return;

      string campoASerRemovido;

      if (valorAtual == null || valorAtual.Length == 0)
        campoASerRemovido = codigoCampo;
      else
        campoASerRemovido = codigoCampo + " = " + valorAtual + CRLF;

      // BinarySearch only works because the lines stay sorted. Every insert below keeps that
      // order.
      int indexCampo = Buffer.BinarySearch(campoASerRemovido);

      if (novoValor == null || novoValor.Length == 0)
      {
        Buffer.RemoveAt(indexCampo);
        return;
      }

      string campoAcrescentar = codigoCampo + " = " + novoValor + CRLF;

      // A line that is found is replaced in place. When it is not found, the complement of the
      // search result gives the position that keeps the buffer sorted.
      if (indexCampo >= 0)
      {
        Buffer.RemoveAt(indexCampo);
        Buffer.Insert(indexCampo, campoAcrescentar);
      }
      else
      {
        Buffer.Insert(~indexCampo, campoAcrescentar);
      }
    }

    protected void AtualizarBuffer(string codigoCampo, long valorAtual, long novoValor)
    {
      AtualizarBuffer(codigoCampo, Conversoes.StringAlphanumericToNumeric(valorAtual.ToString()), Conversoes.StringAlphanumericToNumeric(novoValor.ToString()));
    }

    protected void AtualizarBuffer(string codigoCampo, decimal valorAtual, decimal novoValor)
    {
      AtualizarBuffer(codigoCampo, Conversoes.StringAlphanumericToNumeric(valorAtual.ToString("n")), Conversoes.StringAlphanumericToNumeric(novoValor.ToString("n")));
    }

    protected void AtualizarBuffer(string codigoCampo, DateTime valorAtual, DateTime novoValor)
    {
      // Dates go into the buffer as eight digits: day, month, year.
      AtualizarBuffer(codigoCampo, valorAtual.ToString("ddMMyyyy"), novoValor.ToString("ddMMyyyy"));
    }

    protected void AtualizarBuffer(string codigoCampo, TimeSpan valorAtual, TimeSpan novoValor)
    {
      AtualizarBuffer(codigoCampo, Conversoes.StringAlphanumericToNumeric(valorAtual.ToString()), Conversoes.StringAlphanumericToNumeric(novoValor.ToString()));
    }
  }
}
