namespace Golem;

/// <summary>
/// La linea que imprime el agente, 'golem_connect &lt;url&gt; &lt;token&gt; [&lt;sha256&gt;]', repartida en sus
/// partes. La palabra golem_connect puede venir delante o no; lo que la linea no trae lo ponen los
/// argumentos sueltos token y cert_sha256.
/// </summary>
public class LineaDeConexion
{
    public const string PALABRA = "golem_connect";
    public const string RUTA_MCP = "/mcp";

    public string Url { get; private set; }

    public string Token { get; private set; }

    /// <summary>La huella SHA-256 del certificado, en hexadecimal mayuscula y sin separadores; "" sin ella.</summary>
    public string Huella { get; private set; }

    public LineaDeConexion()
    {
        Url = "";
        Token = "";
        Huella = "";
    }

    public static LineaDeConexion Repartir(string pegado, string token, string certSha256)
    {
        List<string> partes = new List<string>((pegado ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        if (partes.Count > 0 && string.Equals(partes[0], PALABRA, StringComparison.OrdinalIgnoreCase))
        {
            partes.RemoveAt(0);
        }
        LineaDeConexion linea = new LineaDeConexion();
        linea.Url = partes.Count > 0 ? partes[0] : "";
        linea.Token = partes.Count > 1 ? partes[1] : (token ?? "").Trim();
        string huella = partes.Count > 2 ? partes[2] : certSha256;
        // Con dos puntos o espacios, como la muestran otras herramientas, sigue siendo la misma huella.
        linea.Huella = (huella ?? "").Replace(":", "").Replace(" ", "").Trim().ToUpperInvariant();
        return linea;
    }

    /// <summary>Donde escucha el MCP del agente: la url con /mcp, sin ponerlo dos veces.</summary>
    public string Endpoint()
    {
        string url = Url.TrimEnd('/');
        if (url.EndsWith(RUTA_MCP, StringComparison.OrdinalIgnoreCase))
        {
            return url;
        }
        return url + RUTA_MCP;
    }

    public bool EsHttps()
    {
        return Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }
}
