using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Talvivio.Mcp.Server;

/// <summary>
/// Delegado para la autorizacion de una peticion. Recibe el contexto HTTP y
/// devuelve quien llama (McpIdentity) o null para rechazar: la peticion
/// muere en 401, el handler no corre. Lanzar tambien rechaza.
/// </summary>
public delegate McpIdentity? McpAuthorizer(HttpContext ctx);

/// <summary>
/// Delegado de una ruta que el consumidor acopla al transporte: recibe el
/// HttpContext y escribe la respuesta con ctx.Response. No pasa por el
/// transporte MCP.
/// </summary>
public delegate Task McpRouteHandler(HttpContext ctx);

/// <summary>
/// Transporte Streamable HTTP para el MCP server. Expone el mismo McpServer
/// que el stdio: el transporte solo cambia, las respuestas no.
///
/// Endpoints:
///
///   POST /mcp     cada peticion JSON-RPC en su propio POST
///                 con respuesta                        -> 200, el JSON tal cual
///                 notificacion / sin respuesta         -> 202, sin cuerpo
///                 initialize                           -> abre sesion, Mcp-Session-Id en la respuesta
///                 Mcp-Session-Id desconocido           -> 404
///   DELETE /mcp   cierra la sesion de Mcp-Session-Id
///   otro verbo    405
///   GET /health   NO exige auth: salud + nombre + version + protocolo + cuantas tools
///
/// Mas, si el consumidor acoplo rutas propias con AddRoute: quedan detras del
/// mismo Authorize, salvo las Anonima.
///
/// Autorizacion: la define quien aloja el transporte. Sin nada, solo el
/// token bearer estatico AuthToken: comparacion de tiempo constante. Con un
/// HttpTransportOptions.Authorize propio ese bearer se ignora por completo.
///
/// Origin: un navegador solo entra desde localhost, 127.0.0.1 o [::1];
/// cualquier otro origen recibe 403.
/// </summary>
public class HttpTransport
{
    private const string SESSION_HEADER  = "Mcp-Session-Id";
    private const string PROTOCOL_HEADER = "MCP-Protocol-Version";

    private readonly McpServer _server;
    private readonly HttpTransportOptions _opts;
    private readonly ILogger _log;
    // Sesiones abiertas por initialize con la hora de su ultimo uso; DELETE las cierra.
    private readonly ConcurrentDictionary<string, DateTime> _sesiones = new();
    // Rutas acopladas por el consumidor (AddRoute): exactas por verbo + ruta
    // normalizada; las de prefijo aparte, mas largas primero.
    private readonly Dictionary<string, EntradaDeRuta> _rutas = new(StringComparer.Ordinal);
    private readonly List<EntradaDeRuta> _prefijos = new();

    public HttpTransport(McpServer servidor, HttpTransportOptions opciones)
        : this(servidor, opciones, null)
    {
    }

    public HttpTransport(McpServer servidor, HttpTransportOptions opciones, ILogger? log)
    {
        _server = servidor ?? throw new ArgumentNullException(nameof(servidor));
        _opts = opciones ?? new HttpTransportOptions();
        _log = log ?? NullLogger.Instance;
    }

    public HttpTransportOptions Options => _opts;

    public int SessionCount() => _sesiones.Count;

    /// <summary>
    /// Acopla una ruta propia: la escucha cambia, las respuestas MCP no.
    /// Contrato:
    ///   - El verbo va normalizado en mayusculas.
    ///   - La ruta empieza con '/'.
    ///   - Ruta normalizada: barras del final quitadas ("/user/" queda
    ///     "/user"); "/" sola queda igual, la raiz no se vacia.
    ///   - Opciones.PorPrefijo: cuelga todo lo que queda bajo ella.
    ///   - Sin Opciones.Anonima la auth guarda la ruta: 401 sin credenciales.
    ///   - /mcp y /health son del transporte y no se reemplazan.
    /// </summary>
    public HttpTransport AddRoute(string verbo, string ruta, McpRouteHandler handler)
        => AddRoute(verbo, ruta, handler, null);

    /// <summary>
    /// Acopla una ruta propia con opciones: por ejemplo Anonima, que deja
    /// entrar el request tal cual llego, sin pasar por la autorizacion.
    /// </summary>
    public HttpTransport AddRoute(string verbo, string ruta, McpRouteHandler handler, McpRouteOptions? opciones)
    {
        if (string.IsNullOrWhiteSpace(verbo))
        {
            throw new ArgumentException("The HTTP method cannot be empty.", nameof(verbo));
        }

        if (string.IsNullOrWhiteSpace(ruta) || !ruta.StartsWith("/", StringComparison.Ordinal))
        {
            throw new ArgumentException("The route must start with '/'; got '" + (ruta ?? "(nothing)") + "'.", nameof(ruta));
        }

        if (handler is null)
        {
            throw new ArgumentNullException(nameof(handler));
        }

        McpRouteOptions opts = opciones ?? new McpRouteOptions();
        string rutaNormalizada = NormalizarRuta(ruta);
        // The reserved check ignores case, but request matching for /mcp and /health is ordinal,
        // so "/MCP" is refused here even though the transport would not serve it.
        if (string.Equals(rutaNormalizada, "/mcp", StringComparison.OrdinalIgnoreCase)
            || string.Equals(rutaNormalizada, "/health", StringComparison.OrdinalIgnoreCase))
        {
            // /health devuelve el JSON de salud del transporte: una ruta
            // propia encima lo taparia en silencio
            throw new ArgumentException("The route '" + rutaNormalizada + "' belongs to the transport itself and cannot be replaced.", nameof(ruta));
        }
        var entrada = new EntradaDeRuta(VerboNormal(verbo), rutaNormalizada, handler, opts);
        if (!opts.PorPrefijo)
        {
            // The key uses the same normalization as BuscarRuta, so re-registering the same verb
            // and route overwrites the earlier handler instead of adding a second one.
            _rutas[ClaveDeRuta(verbo, rutaNormalizada)] = entrada;
            return this;
        }

        // Only checked for prefix routes; an exact "/" route matches just the root path and cannot
        // shadow /mcp or /health.
        if (rutaNormalizada == "/")
        {
            // el '/' por prefijo se tragaria /mcp y /health: apagaria el transporte
            throw new ArgumentException("The prefix '/' would swallow /mcp and /health. Use a named one.", nameof(ruta));
        }

        InsertarPrefijo(entrada);
        return this;
    }

    public int RouteCount() => _rutas.Count + _prefijos.Count;

    // Mas largos primero: el prefijo mas especifico casa antes.
    private void InsertarPrefijo(EntradaDeRuta entrada)
    {
        // pisar el registro: mismo verbo y ruta, otro handler.
        for (int i = 0; i < _prefijos.Count; i++)
        {
            EntradaDeRuta existente = _prefijos[i];
            if (string.Equals(existente.Verbo, entrada.Verbo, StringComparison.Ordinal)
                && string.Equals(existente.Ruta, entrada.Ruta, StringComparison.Ordinal))
            {
                _prefijos.RemoveAt(i);
                break;
            }
        }

        int pos = 0;
        for (; pos < _prefijos.Count; pos++)
        {
            // Stops at the first shorter entry, so entries of equal length keep registration order
            // and the new one goes after them; example: existing "/a/b" (4) and "/a" (2), new
            // "/x/y" (4) lands at position 1.
            if (_prefijos[pos].Ruta.Length < entrada.Ruta.Length)
            {
                break;
            }
        }

        _prefijos.Insert(pos, entrada);
    }

    // "/x/" es la misma ruta que "/x": solo se quitan las barras del final.
    private static string NormalizarRuta(string ruta)
    {
        string normal = ruta.Trim();
        // Length > 1 keeps the root: "///" becomes "/" and never the empty string.
        while (normal.Length > 1 && normal.EndsWith("/", StringComparison.Ordinal))
        {
            normal = normal.Substring(0, normal.Length - 1);
        }

        return normal;
    }

    private string VerboNormal(string verbo) => verbo.Trim().ToUpperInvariant();

    /// <summary>Arranca Kestrel en la URL de las opciones y despacha cada
    /// peticion al mismo McpServer que usa el stdio; vuelve al apagarse.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        string url = _opts.UrlDeEnlace();

        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();

        // Log solo a stderr: ClearProviders tira TODOS los proveedores de
        // fabrica antes de agregar el nuestro.
        builder.Logging.AddProvider(_opts.LoggerProvider ?? new StderrLoggerProvider());
        // Framework categories are filtered to FrameworkLogLevel; this program's own categories
        // keep the provider's default.
        builder.Logging.AddFilter("Microsoft", _opts.FrameworkLogLevel);

        builder.WebHost.UseUrls(url);

        if (_opts.UsesTls())
        {
            builder.WebHost.ConfigureKestrel(serverOptions =>
            {
                // Applies to every HTTPS endpoint Kestrel binds from the URL above; UsesTls guards
                // the null-forgiving access to Certificate.
                serverOptions.ConfigureHttpsDefaults(https => https.ServerCertificate = _opts.Certificate!);
            });
        }

        WebApplication app = builder.Build();
        app.Run(HandleAsync);

        Console.Error.WriteLine("[STARTUP] MCP server   : " + _server.Info.Name + " " + _server.Version());
        Console.Error.WriteLine("[STARTUP] Transport    : Streamable HTTP (MCP " + _server.ProtocolVersion() + ")");
        Console.Error.WriteLine("[STARTUP] Listening    : " + url);
        Console.Error.WriteLine("[STARTUP]   endpoint   : POST " + url + "/mcp");
        Console.Error.WriteLine("[STARTUP]   health     : GET  " + url + "/health");
        Console.Error.WriteLine("[STARTUP]   tools      : " + _server.Tools().Count);
        if (RouteCount() > 0)
        {
            Console.Error.WriteLine("[STARTUP]   routes     : " + RouteCount() + " the consumer's own");
            foreach (EntradaDeRuta entrada in TodasLasRutas())
            {
                Console.Error.WriteLine(
                    "[STARTUP]     " + entrada.Etiqueta().PadRight(28) + "  ->  " + url + entrada.Ruta
                    + (entrada.Opciones.Anonima ? "   [ANONYMOUS]" : ""));
            }
        }

        if (_opts.UsesTls())
        {
            Console.Error.WriteLine("[STARTUP]   TLS        : yes, a certificate of its own");
            Console.Error.WriteLine("[STARTUP]   fingerprint: " + EphemeralCertificate.Fingerprint(_opts.Certificate!));
        }
        else
        {
            Console.Error.WriteLine("[STARTUP]   TLS        : NO. The traffic travels in the clear.");
        }

        if (_opts.Authorize is not null)
        {
            Console.Error.WriteLine("[STARTUP]   auth       : the consumer's own authorizer (AuthToken is ignored)");
        }
        else if (string.IsNullOrEmpty(_opts.AuthToken))
        {
            Console.Error.WriteLine("[STARTUP]   auth       : none");
        }
        else
        {
            Console.Error.WriteLine("[STARTUP]   auth       : bearer token REQUIRED");
        }

        if (_opts.SoloLoopback())
        {
            Console.Error.WriteLine("[STARTUP]   reach      : loopback only. Use 0.0.0.0 to serve the LAN.");
        }
        else
        {
            Console.Error.WriteLine("[STARTUP]   reach      : reachable from the network. Open the port on the firewall.");
            if (_opts.EscuchaEnTodo())
            {
                Console.Error.WriteLine("[STARTUP]   stack      : IPv4 + IPv6 (dual stack). The machine NAME works, not just the IP.");
            }
            else
            {
                Console.Error.WriteLine("[STARTUP]   stack      : only that of '" + _opts.Host + "'. With one host there is no dual stack.");
            }

            if (!_opts.ExigeAuth())
            {
                Console.Error.WriteLine("[STARTUP]   WARNING    : serving the network with NO token.");
            }
        }

        // StartAsync binds the port and throws if it is taken; WaitForShutdownAsync then returns
        // when ct is cancelled or the host stops.
        await app.StartAsync(ct);
        await app.WaitForShutdownAsync(ct);
    }

    public async Task HandleAsync(HttpContext ctx)
    {
        string path = ctx.Request.Path.Value ?? "";
        string metodo = ctx.Request.Method ?? "";

        // CORS va en TODA respuesta.
        AddCors(ctx);

        // Preflight answers 204 before the Origin and auth checks, because a browser sends OPTIONS
        // without the Authorization header; rejecting it would block the real request that
        // follows.
        if (string.Equals(metodo, "OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = 204;
            return;
        }

        // The Origin check runs before /health and before anonymous routes, so those still refuse
        // a browser on a non-local origin even though they skip auth.
        if (!OrigenPermitido(ctx))
        {
            await WriteProblem(ctx, 403, "Origin not allowed");
            return;
        }

        if (string.Equals(path, "/health", StringComparison.Ordinal))
        {
            await WriteHealth(ctx);
            return;
        }

        EntradaDeRuta? entrada = BuscarRuta(metodo, path);
        // Anonymous routes are dispatched before Autorizar and before McpCallContext.Entrar, so
        // their handlers run with no identity and no session in the call context.
        if (entrada is not null && entrada.Opciones.Anonima)
        {
            await Despachar(ctx, entrada);
            return;
        }

        if (!Autorizar(ctx, out McpIdentity? quien))
        {
            ctx.Response.Headers.Append("WWW-Authenticate", "Bearer");
            await WriteProblem(ctx, 401, "Missing or invalid bearer token");
            return;
        }

        // The session id and identity are set only after authorization passes, and Salir in the
        // finally always runs, so a throwing handler or MCP call cannot leave this request's
        // identity in place for the next one.
        McpCallContext.Entrar(Cabecera(ctx, SESSION_HEADER), quien);
        try
        {
            if (entrada is not null)
            {
                await Despachar(ctx, entrada);
                return;
            }

            if (string.Equals(path, "/mcp", StringComparison.Ordinal))
            {
                if (string.Equals(metodo, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    await HandlePost(ctx);
                    return;
                }

                if (string.Equals(metodo, "DELETE", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleDelete(ctx);
                    return;
                }

                ctx.Response.Headers.Append("Allow", "POST, DELETE, OPTIONS");
                await WriteProblem(ctx, 405, "/mcp only accepts POST and DELETE");
                return;
            }

            await WriteProblem(ctx, 404, TextoDe404());
        }
        finally
        {
            McpCallContext.Salir();
        }
    }

    private async Task HandlePost(HttpContext ctx)
    {
        using var lector = new StreamReader(ctx.Request.Body, Encoding.UTF8);
        string cuerpo = await lector.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(cuerpo))
        {
            await WriteProblem(ctx, 400, "Empty request body");
            return;
        }

        string? sesion = Cabecera(ctx, SESSION_HEADER);
        // A request with no Mcp-Session-Id header is processed with no session check at all; only
        // a header naming an unknown id gets 404.
        if (!string.IsNullOrEmpty(sesion))
        {
            // A concurrent DELETE can remove the id between this check and the write below, in
            // which case the indexer adds it back.
            if (!_sesiones.ContainsKey(sesion))
            {
                await WriteProblem(ctx, 404, "Unknown session. Send an 'initialize' to open a new one.");
                return;
            }

            // Refreshes the last-use time of a known session; this is the only update besides
            // creation.
            _sesiones[sesion] = DateTime.UtcNow;
        }

        // The method is read before ProcessLineAsync so the session can be opened after a
        // successful reply; a body that is not a JSON object, or has a non-string "method", gives
        // null and opens no session.
        string? metodoRpc = MetodoRpcDe(cuerpo);
        string? respuesta = await _server.ProcessLineAsync(cuerpo, ctx.RequestAborted);
        // Notifications and anything else that yields an empty or null reply become 202 with no
        // body, as the Streamable HTTP contract for messages without a response requires.
        if (string.IsNullOrEmpty(respuesta))
        {
            ctx.Response.StatusCode = 202;
            return;
        }

        // A session opens only when initialize produced a non-empty reply; an initialize that
        // yields nothing returns 202 above without a Mcp-Session-Id.
        if (string.Equals(metodoRpc, "initialize", StringComparison.Ordinal))
        {
            string nueva = Guid.NewGuid().ToString("N");
            _sesiones.TryAdd(nueva, DateTime.UtcNow);
            ctx.Response.Headers.Append(SESSION_HEADER, nueva);
            _log.LogInformation("Session opened: {0} (active: {1})", nueva, _sesiones.Count);
        }

        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(respuesta);
    }

    private async Task HandleDelete(HttpContext ctx)
    {
        string? sesion = Cabecera(ctx, SESSION_HEADER);
        if (string.IsNullOrEmpty(sesion))
        {
            await WriteProblem(ctx, 400, "DELETE needs the Mcp-Session-Id header");
            return;
        }

        // TryRemove makes a repeated DELETE of the same id answer 404 instead of 204.
        if (_sesiones.TryRemove(sesion, out _))
        {
            _log.LogInformation("Session closed: {0}", sesion);
            ctx.Response.StatusCode = 204;
        }
        else
        {
            await WriteProblem(ctx, 404, "Unknown session");
        }
    }

    private async Task WriteHealth(HttpContext ctx)
    {
        var salud = new JsonObject
        {
            ["status"] = "ok",
            ["server"] = _server.Info.Name,
            ["version"] = VersionRecortada(_server.Version()),
            ["protocol"] = _server.ProtocolVersion(),
            ["transport"] = "streamable-http",
            ["tools"] = _server.Tools().Count,
            ["authRequired"] = _opts.ExigeAuth()
        };
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(salud.ToJsonString());
    }

    /// <summary>"1.11.0.0" queda "1.11"; lo que no empieza con dos numeros
    /// queda tal cual.</summary>
    public static string VersionRecortada(string texto)
    {
        string limpio = (texto ?? "").Trim();
        if (limpio.Length == 0)
        {
            return limpio;
        }

        // Example: "2.0-beta" splits into "2" and "0-beta"; the second part is not all digits, so
        // the text is returned unchanged.
        string[] partes = limpio.Split('.');
        if (partes.Length < 2)
        {
            return limpio;
        }

        if (!SoloDigitos(partes[0]) || !SoloDigitos(partes[1]))
        {
            return limpio;
        }

        return partes[0] + "." + partes[1];
    }

    private static bool SoloDigitos(string texto)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return false;
        }

        foreach (char c in texto)
        {
            // char.IsDigit accepts any Unicode decimal digit, not just 0 to 9.
            if (!char.IsDigit(c))
            {
                return false;
            }
        }

        return true;
    }

    private string ClaveDeRuta(string verbo, string ruta) => verbo.Trim().ToUpperInvariant() + " " + ruta;

    private EntradaDeRuta? BuscarRuta(string verbo, string ruta)
    {
        if (string.IsNullOrEmpty(ruta) || RouteCount() == 0)
        {
            return null;
        }

        // Exact routes win over any prefix; the request path is not normalized here, so "/user/"
        // does not hit the exact "/user" and falls through to prefixes.
        if (_rutas.TryGetValue(ClaveDeRuta(verbo, ruta), out EntradaDeRuta? exacta))
        {
            return exacta;
        }

        string verboNormal = VerboNormal(verbo);
        foreach (EntradaDeRuta entrada in _prefijos)
        {
            if (string.Equals(entrada.Verbo, verboNormal, StringComparison.Ordinal) && CasaPrefijo(ruta, entrada.Ruta))
            {
                return entrada;
            }
        }

        return null;
    }

    // Por segmento entero: /userinfo no casa en /user.
    internal static bool CasaPrefijo(string ruta, string prefijo)
    {
        if (string.IsNullOrEmpty(ruta) || string.IsNullOrEmpty(prefijo))
        {
            return false;
        }

        if (string.Equals(ruta, prefijo, StringComparison.Ordinal))
        {
            return true;
        }

        // Appending "/" forces a segment boundary: prefix "/user" matches "/user/7" but not
        // "/userinfo".
        return ruta.StartsWith(prefijo + "/", StringComparison.Ordinal);
    }

    /// <summary>Las exactas en orden de clave, luego las de prefijo.</summary>
    private List<EntradaDeRuta> TodasLasRutas()
    {
        var lista = new List<EntradaDeRuta>();
        var keys = new List<string>(_rutas.Keys);
        keys.Sort(StringComparer.Ordinal);
        foreach (string key in keys)
        {
            lista.Add(_rutas[key]);
        }

        lista.AddRange(_prefijos);
        return lista;
    }

    private string TextoDe404()
    {
        if (RouteCount() == 0)
        {
            return "Not found. The MCP endpoint is POST /mcp";
        }

        var texto = new StringBuilder();
        texto.Append("Not found. The MCP endpoint is POST /mcp. This server also serves: ");
        bool primera = true;
        foreach (EntradaDeRuta entrada in TodasLasRutas())
        {
            if (!primera)
            {
                texto.Append(", ");
            }

            texto.Append(entrada.Etiqueta());
            primera = false;
        }

        return texto.ToString();
    }

    private async Task Despachar(HttpContext ctx, EntradaDeRuta entrada)
    {
        long maximo = entrada.Opciones.MaxCuerpoBytes;
        // Zero or negative leaves the server's default limit; the feature is read-only once the
        // body has begun to be read, and then the limit is left unchanged.
        if (maximo > 0)
        {
            IHttpMaxRequestBodySizeFeature? limite = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
            if (limite is not null && !limite.IsReadOnly)
            {
                limite.MaxRequestBodySize = maximo;
            }
        }

        await entrada.Handler(ctx);
    }

    private void AddCors(HttpContext ctx)
    {
        ctx.Response.Headers.Append("Access-Control-Allow-Origin", "*");
        ctx.Response.Headers.Append("Access-Control-Allow-Methods", "POST, DELETE, GET, OPTIONS");
        ctx.Response.Headers.Append("Access-Control-Allow-Headers", "Content-Type, Authorization, Mcp-Session-Id, MCP-Protocol-Version");
        ctx.Response.Headers.Append("Access-Control-Expose-Headers", SESSION_HEADER);
    }

    /// <summary>
    /// Several values of the same header come back joined with commas by StringValues.ToString.
    /// </summary>
    private string? Cabecera(HttpContext ctx, string nombre)
    {
        if (!ctx.Request.Headers.ContainsKey(nombre))
        {
            return null;
        }

        return ctx.Request.Headers[nombre].ToString();
    }

    // Sin Origin (cliente que no es navegador) entra; con Origin solo los locales.
    private bool OrigenPermitido(HttpContext ctx)
    {
        string? origen = Cabecera(ctx, "Origin");
        if (string.IsNullOrEmpty(origen))
        {
            return true;
        }

        string host;
        try
        {
            // A relative or malformed Origin makes the Uri constructor throw, and that request is
            // refused rather than let through.
            host = new Uri(origen).Host;
        }
        catch (Exception)
        {
            return false;
        }

        if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (string.Equals(host, "127.0.0.1", StringComparison.Ordinal))
        {
            return true;
        }

        // Uri.Host keeps the brackets for IPv6 literals, so the loopback comparison includes them.
        if (string.Equals(host, "[::1]", StringComparison.Ordinal))
        {
            return true;
        }

        return false;
    }

    private bool Autorizar(HttpContext ctx, out McpIdentity? quien)
    {
        quien = null;
        McpAuthorizer? autorizador = _opts.Authorize;
        if (autorizador is not null)
        {
            try
            {
                quien = autorizador(ctx);
            }
            catch (Exception ex)
            {
                _log.LogWarning("The consumer's authorizer threw, the request is rejected: {0}", ex.Message);
                quien = null;
            }

            // A null identity and a thrown exception both reject, so the caller answers 401 in
            // either case and the exception message goes only to the log.
            return quien is not null;
        }

        return AutorizadoPorToken(ctx);
    }

    private bool AutorizadoPorToken(HttpContext ctx)
    {
        // With no AuthToken and no Authorize every request passes here, including /mcp and
        // non-anonymous routes; the identity given to McpCallContext is then null.
        if (string.IsNullOrEmpty(_opts.AuthToken))
        {
            return true;
        }

        string? cabecera = Cabecera(ctx, "Authorization");
        if (string.IsNullOrEmpty(cabecera))
        {
            return false;
        }

        // The whole header is compared with "Bearer " plus the token, so the scheme is
        // case-sensitive and exactly one space must follow it; "bearer x" or "Bearer  x" fails.
        // Only surrounding whitespace of the header is trimmed.
        string esperado = "Bearer " + _opts.AuthToken;
        // FixedTimeEquals returns false at once when the lengths differ, so the time taken depends
        // on the header length but not on which bytes match.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(cabecera.Trim()),
            Encoding.UTF8.GetBytes(esperado));
    }

    private string? MetodoRpcDe(string cuerpo)
    {
        string? metodo = null;
        try
        {
            JsonNode? nodo = JsonNode.Parse(cuerpo);
            JsonNode? campo = nodo?["method"];
            if (campo is not null)
            {
                metodo = campo.GetValue<string>();
            }
        }
        catch (Exception)
        {
            metodo = null;
        }

        return metodo;
    }

    private async Task WriteProblem(HttpContext ctx, int estado, string mensaje)
    {
        var problema = new JsonObject
        {
            ["error"] = mensaje
        };
        ctx.Response.StatusCode = estado;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(problema.ToJsonString());
    }
}
