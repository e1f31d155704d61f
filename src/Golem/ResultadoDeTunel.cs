namespace Golem;

/// <summary>Como fue abrir el tunel: su URL, o por que no la hubo.</summary>
public class ResultadoDeTunel
{
    /// <summary>La URL publica, https://….trycloudflare.com.</summary>
    public string Url { get; set; }
    public string Error { get; set; }
    public string Recuperacion { get; set; }
    /// <summary>Si Cloudflare contesto HTTP 429: hay que esperar antes de pedir otro.</summary>
    public bool Limitado { get; set; }
    /// <summary>Si el 429 era por la IP publica de la maquina (error 1015).</summary>
    public bool PorIp { get; set; }
    /// <summary>La linea de cloudflared que lo dijo.</summary>
    public string Motivo { get; set; }

    public bool Ok() { return Error == null && !string.IsNullOrEmpty(Url); }
}
