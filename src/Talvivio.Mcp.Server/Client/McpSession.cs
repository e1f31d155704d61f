using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server.Core;

namespace Talvivio.Mcp;

/// <summary>
/// Una sesion MCP de cliente sobre un ITransport. Un hilo lector (StartReader) reparte
/// cada linea: las respuestas a quien las espera (por id), las notificaciones del servidor
/// a la cola Notifications tal cual llegaron, y a las peticiones del servidor se contesta
/// (ping) o se dice que no (-32601). Varias peticiones pueden estar en vuelo a la vez.
/// </summary>
public class McpSession
{
    private const int ESPERA_DE_LECTURA_MS = 500;

    private readonly ITransport _transporte;
    private readonly ConcurrentDictionary<long, TaskCompletionSource<RpcResponse>> _esperas = new();
    private long _ultimoId;
    private Thread _lector;
    private volatile bool _leyendo;
    // Por que se perdio el cable; null mientras vive.
    private volatile string _perdido;

    public McpSession(ITransport transport)
    {
        _transporte = transport ?? throw new ArgumentNullException(nameof(transport));
    }

    public bool Initialized { get; private set; }

    /// <summary>The JSON text of the server's serverInfo, once initialized.</summary>
    public string ServerInfo { get; private set; }

    public ConcurrentQueue<string> Notifications { get; } = new();

    public void StartReader()
    {
        if (_leyendo)
        {
            return;
        }

        _leyendo = true;
        _lector = new Thread(Leer) { IsBackground = true, Name = "mcp-session-reader" };
        _lector.Start();
    }

    /// <summary>Para el lector; el transporte queda abierto. Quien esperaba respuesta se queda sin ella.</summary>
    public void StopReader()
    {
        _leyendo = false;
        Thread lector = _lector;
        if (lector != null && lector != Thread.CurrentThread)
        {
            lector.Join(ESPERA_DE_LECTURA_MS * 2);
        }

        _lector = null;
        FallarTodas("the session reader was stopped");
    }

    /// <summary>
    /// Saluda (initialize) y, si el servidor contesta con una revision conocida, manda
    /// notifications/initialized. Una respuesta sin error puede dejar la sesion sin iniciar.
    /// </summary>
    public RpcResponse Initialize(string clientName, string clientVersion, int timeoutMs)
    {
        var parametros = new JsonObject
        {
            ["protocolVersion"] = JsonRpc.PROTOCOL_VERSION,
            ["capabilities"] = new JsonObject(),
            ["clientInfo"] = new JsonObject { ["name"] = clientName, ["version"] = clientVersion }
        };
        RpcResponse saludo = Request("initialize", parametros, timeoutMs);
        if (!saludo.IsError && saludo.Result is JsonObject resultado
            && Array.IndexOf(JsonRpc.PROTOCOL_VERSIONS, JsonRpc.Texto(resultado["protocolVersion"])) >= 0)
        {
            ServerInfo = resultado["serverInfo"]?.ToJsonString();
            Initialized = true;
            _transporte.Send(JsonRpc.Notification("notifications/initialized"));
        }

        return saludo;
    }

    /// <summary>Una peticion y su respuesta, bloqueando hasta timeoutMs.</summary>
    internal RpcResponse Request(string metodo, JsonNode parametros, int timeoutMs)
    {
        if (_perdido != null)
        {
            return RpcResponse.Sin(JsonRpc.CONNECTION_LOST, _perdido);
        }

        long id = Interlocked.Increment(ref _ultimoId);
        var espera = new TaskCompletionSource<RpcResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _esperas[id] = espera;
        try
        {
            // Over HTTP the answer comes back inside the send itself: the deadline covers it too.
            Task<bool> envio = Task.Run(() => _transporte.Send(JsonRpc.Request(id, metodo, parametros)));
            if (!envio.Wait(timeoutMs))
            {
                return RpcResponse.Sin(JsonRpc.TIMEOUT, "no answer to '" + metodo + "' within " + timeoutMs + " ms");
            }

            if (!envio.Result)
            {
                return RpcResponse.Sin(JsonRpc.CONNECTION_LOST, "send failed: " + _transporte.LastError);
            }

            if (!espera.Task.Wait(timeoutMs))
            {
                return RpcResponse.Sin(JsonRpc.TIMEOUT, "no answer to '" + metodo + "' within " + timeoutMs + " ms");
            }

            return espera.Task.Result;
        }
        finally
        {
            _esperas.TryRemove(id, out _);
        }
    }

    private void Leer()
    {
        while (_leyendo)
        {
            string linea = _transporte.ReadLine(ESPERA_DE_LECTURA_MS);
            if (linea != null)
            {
                Repartir(linea);
                continue;
            }

            if (_transporte.TimedOut || !_leyendo)
            {
                continue;
            }

            // Fin del cable o error: nadie mas va a contestar.
            _perdido = "connection lost: " + (string.IsNullOrEmpty(_transporte.LastError) ? "end of stream" : _transporte.LastError);
            _leyendo = false;
            FallarTodas(_perdido);
        }
    }

    private void Repartir(string linea)
    {
        JsonObject mensaje;
        try
        {
            mensaje = JsonNode.Parse(linea) as JsonObject;
        }
        catch (JsonException)
        {
            return; // lo que no es JSON-RPC no es para nadie
        }

        if (mensaje == null)
        {
            return;
        }

        string metodo = JsonRpc.Texto(mensaje["method"]);
        if (metodo != null && !mensaje.ContainsKey("id"))
        {
            Notifications.Enqueue(linea);
            return;
        }

        if (metodo != null)
        {
            _transporte.Send(metodo == "ping"
                ? JsonRpc.Result(mensaje["id"], new JsonObject())
                : JsonRpc.Error(mensaje["id"], JsonRpc.METHOD_NOT_FOUND, "Method not found: " + metodo));
            return;
        }

        if (mensaje["id"] is JsonValue v && v.TryGetValue(out long id) && _esperas.TryRemove(id, out var espera))
        {
            espera.TrySetResult(RpcResponse.De(mensaje));
        }
    }

    private void FallarTodas(string motivo)
    {
        foreach (long id in _esperas.Keys)
        {
            if (_esperas.TryRemove(id, out var espera))
            {
                espera.TrySetResult(RpcResponse.Sin(JsonRpc.CONNECTION_LOST, motivo));
            }
        }
    }
}
