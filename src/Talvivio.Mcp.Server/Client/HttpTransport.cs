using System.Collections.Concurrent;
using System.Text;
using Talvivio.Mcp.Server.Core;

namespace Talvivio.Mcp;

/// <summary>
/// Cliente Streamable HTTP: cada Send es su propio POST al endpoint (varios a la vez
/// valen) y lo que contesta, JSON o SSE, queda en cola para ReadLine. El Mcp-Session-Id
/// que da initialize viaja en todo lo que sigue, y Close lo cierra con DELETE.
///
/// Los errores HTTP y de TLS quedan en LastError con el estado ("HTTP 401 ...") y los
/// nombres de las excepciones, de fuera adentro.
/// Con PinCertificate el certificado vale solo si su huella SHA-256 es la dada, en lugar
/// de la cadena.
/// </summary>
public class HttpTransport : ITransport
{
    private const string SESSION_HEADER  = "Mcp-Session-Id";
    private const string PROTOCOL_HEADER = "MCP-Protocol-Version";
    private const int ESPERA_DEL_CIERRE_S = 5;

    private readonly string _endpoint;
    private readonly Dictionary<string, string> _cabeceras;
    private readonly int _plazoSegundos;
    private readonly BlockingCollection<string> _recibidas = new();
    private string _huella = "";
    private volatile HttpClient _cliente;
    private volatile string _sesion;
    private volatile string _lastError = "";
    private volatile bool _timedOut;

    /// <summary>timeoutSeconds: the most one request may last.</summary>
    public HttpTransport(string endpoint, Dictionary<string, string> headers, int timeoutSeconds)
    {
        _endpoint = endpoint;
        _cabeceras = headers ?? new Dictionary<string, string>();
        _plazoSegundos = timeoutSeconds;
    }

    public bool IsOpen => _cliente != null;

    public bool TimedOut => _timedOut;

    public string LastError => _lastError;

    /// <summary>Sin red: solo comprueba y guarda la huella. Antes de Open.</summary>
    public bool PinCertificate(string sha256)
    {
        string huella = Http.NormalizeFingerprint(sha256);
        if (huella.Length == 0)
        {
            _lastError = "not a SHA-256 fingerprint (64 hexadecimal digits): '" + sha256 + "'";
            return false;
        }

        _huella = huella;
        return true;
    }

    public bool Open()
    {
        if (!Uri.TryCreate(_endpoint, UriKind.Absolute, out Uri uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            _lastError = "not an http(s) URL: '" + _endpoint + "'";
            return false;
        }

        var manejador = new HttpClientHandler();
        string huella = _huella;
        if (huella.Length > 0)
        {
            manejador.ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                cert != null && string.Equals(Http.Fingerprint(cert), huella, StringComparison.Ordinal);
        }

        _cliente = new HttpClient(manejador) { Timeout = TimeSpan.FromSeconds(_plazoSegundos) };
        return true;
    }

    public bool Send(string line)
    {
        HttpClient cliente = _cliente;
        if (cliente == null)
        {
            _lastError = "the transport is not open";
            return false;
        }

        try
        {
            using var peticion = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            peticion.Content = new StringContent(line, Encoding.UTF8, "application/json");
            peticion.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
            PonerCabeceras(peticion);
            using HttpResponseMessage respuesta = cliente.SendAsync(peticion).GetAwaiter().GetResult();
            string cuerpo = respuesta.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!respuesta.IsSuccessStatusCode)
            {
                _lastError = "HTTP " + (int)respuesta.StatusCode + " " + respuesta.ReasonPhrase + ": " + cuerpo;
                return false;
            }

            if (respuesta.Headers.TryGetValues(SESSION_HEADER, out IEnumerable<string> ids))
            {
                _sesion = ids.First();
            }

            // 202 y las notificaciones no traen nada que leer.
            if (string.Equals(respuesta.Content.Headers.ContentType?.MediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase))
            {
                EncolarEventos(cuerpo);
            }
            else if (!string.IsNullOrWhiteSpace(cuerpo))
            {
                _recibidas.Add(cuerpo.Trim());
            }

            return true;
        }
        catch (Exception ex)
        {
            _lastError = Describir(ex);
            return false;
        }
    }

    public string ReadLine(int timeoutMs)
    {
        _timedOut = false;
        if (_cliente == null)
        {
            return null;
        }

        if (_recibidas.TryTake(out string linea, timeoutMs))
        {
            return linea;
        }

        // Cerrado mientras se esperaba: no es un plazo, es el final.
        _timedOut = _cliente != null;
        return null;
    }

    /// <summary>Cierra la sesion del servidor (DELETE con su Mcp-Session-Id) y el cliente.</summary>
    public void Close()
    {
        HttpClient cliente = _cliente;
        _cliente = null;
        if (cliente == null)
        {
            return;
        }

        try
        {
            if (_sesion != null)
            {
                using var peticion = new HttpRequestMessage(HttpMethod.Delete, _endpoint);
                PonerCabeceras(peticion);
                using var plazo = new CancellationTokenSource(TimeSpan.FromSeconds(ESPERA_DEL_CIERRE_S));
                cliente.SendAsync(peticion, plazo.Token).GetAwaiter().GetResult().Dispose();
            }
        }
        catch (Exception ex)
        {
            _lastError = Describir(ex);
        }
        finally
        {
            _sesion = null;
            cliente.Dispose();
        }
    }

    private void PonerCabeceras(HttpRequestMessage peticion)
    {
        foreach (KeyValuePair<string, string> par in _cabeceras)
        {
            peticion.Headers.TryAddWithoutValidation(par.Key, par.Value);
        }

        string sesion = _sesion;
        if (sesion != null)
        {
            peticion.Headers.TryAddWithoutValidation(SESSION_HEADER, sesion);
            peticion.Headers.TryAddWithoutValidation(PROTOCOL_HEADER, JsonRpc.PROTOCOL_VERSION);
        }
    }

    // SSE: cada evento son sus lineas "data:" juntas; una linea en blanco lo cierra.
    private void EncolarEventos(string cuerpo)
    {
        var datos = new StringBuilder();
        foreach (string crudo in (cuerpo + "\n\n").Split('\n'))
        {
            string linea = crudo.TrimEnd('\r');
            if (linea.StartsWith("data:", StringComparison.Ordinal))
            {
                datos.Append(datos.Length > 0 ? "\n" : "").Append(linea.Substring(5).TrimStart());
            }
            else if (linea.Length == 0 && datos.Length > 0)
            {
                _recibidas.Add(datos.ToString());
                datos.Clear();
            }
        }
    }

    // "HttpRequestException: ... -> AuthenticationException: ...": quien llama busca esos nombres.
    private static string Describir(Exception ex)
    {
        var texto = new StringBuilder();
        for (Exception e = ex; e != null; e = e.InnerException)
        {
            texto.Append(texto.Length > 0 ? " -> " : "").Append(e.GetType().Name).Append(": ").Append(e.Message);
        }

        return texto.ToString();
    }
}
