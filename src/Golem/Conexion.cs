using System.Text.Json.Nodes;
using Talvivio.Mcp;

namespace Golem;

/// <summary>
/// Una conexion viva con un agente remoto: el transporte HTTP, la sesion MCP que va por el, y lo que
/// golem_status cuenta de ella. Las cabeceras llevan el token y no salen nunca en una respuesta.
/// </summary>
public class Conexion
{
    public string Alias { get; private set; }

    /// <summary>La url de la linea, sin /mcp: la base de /files y de las rutas del guardian.</summary>
    public string Url { get; private set; }

    public ITransport Transporte { get; private set; }

    public McpSession Sesion { get; private set; }

    public bool Anclada { get; private set; }

    public Dictionary<string, string> Cabeceras { get; private set; }

    /// <summary>"pin", "chain" o "none".</summary>
    public string Confianza { get; private set; }

    public string Huella { get; set; }

    public string ServidorNombre { get; set; }

    public string ServidorVersion { get; set; }

    /// <summary>Los nombres de las tools publicadas por esta conexion.</summary>
    public List<string> Nombres { get; private set; }

    /// <summary>null si no se abrio por un guardian.</summary>
    public JsonObject Guardian { get; set; }

    public string Puerta { get; set; }

    public DateTimeOffset ConectadaEn { get; private set; }

    /// <summary>MinValue quiere decir que no ha habido ninguna.</summary>
    public DateTimeOffset UltimaLlamada { get; set; }

    public int Llamadas { get; set; }

    public string UltimoError { get; set; }

    private int _cerrada;

    public Conexion(string alias, string url, ITransport transporte, McpSession sesion, bool anclada,
        Dictionary<string, string> cabeceras, string confianza)
    {
        Alias = alias;
        Url = url;
        Transporte = transporte;
        Sesion = sesion;
        Anclada = anclada;
        Cabeceras = cabeceras;
        Confianza = confianza;
        Huella = "";
        Nombres = new List<string>();
        ConectadaEn = DateTimeOffset.Now;
        UltimaLlamada = DateTimeOffset.MinValue;
        Llamadas = 0;
    }

    /// <summary>Si una linea es la de este mismo agente con este mismo token: entonces se reusa.</summary>
    public bool MismoAgente(string url, string token, string huella)
    {
        return string.Equals((url ?? "").TrimEnd('/'), (Url ?? "").TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            && string.Equals(token ?? "", Puente.TokenDe(this), StringComparison.Ordinal)
            && string.Equals(huella ?? "", Huella ?? "", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Cierra la sesion MCP (el transporte manda su DELETE /mcp) una sola vez; nunca lanza.</summary>
    public void Cerrar()
    {
        if (Interlocked.Exchange(ref _cerrada, 1) == 1)
        {
            return;
        }
        try
        {
            if (Sesion != null) { Sesion.StopReader(); }
        }
        catch (Exception) { }
        try
        {
            if (Transporte != null) { Transporte.Close(); }
        }
        catch (Exception) { }
    }
}
