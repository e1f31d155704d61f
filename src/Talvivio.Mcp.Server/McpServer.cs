using System.Text.Json;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server.Core;

namespace Talvivio.Mcp.Server;

/// <summary>
/// El motor JSON-RPC 2.0 del MCP server, el mismo para todos los transportes: recibe el
/// texto de un mensaje y devuelve el texto de la respuesta, o null si no hay nada que
/// contestar (notificaciones y respuestas del cliente).
///
///   initialize                  -> protocolVersion, capabilities, serverInfo, instructions
///   notifications/initialized   -> nada
///   ping                        -> {}
///   tools/list                  -> las tools en orden de registro
///   tools/call                  -> el result del handler tal cual; tool desconocida -32602
///
/// El registro de tools se toca desde otros hilos mientras se atiende: todo bajo candado,
/// y Tools() devuelve una copia.
/// </summary>
public class McpServer
{
    private readonly List<McpTool> _tools = new();
    private readonly object _candado = new();

    public McpServer(McpServerInfo info)
    {
        Info = info ?? throw new ArgumentNullException(nameof(info));
    }

    public McpServerInfo Info { get; }

    /// <summary>Where NotifyToolsChanged writes: set by the transport that can push (stdio).</summary>
    internal Func<string, Task> Aviso { get; set; }

    public string Version()
    {
        if (!string.IsNullOrWhiteSpace(Info.Version))
        {
            return Info.Version;
        }

        return typeof(McpServer).Assembly.GetName().Version?.ToString() ?? "0.0";
    }

    public string ProtocolVersion() => JsonRpc.PROTOCOL_VERSION;

    public IReadOnlyList<McpTool> Tools()
    {
        lock (_candado)
        {
            return _tools.ToArray();
        }
    }

    /// <summary>The first tool of a name stays: a second one is not added and gives false.</summary>
    public bool AddTool(McpTool tool)
    {
        lock (_candado)
        {
            if (tool == null || FindTool(tool.Name) != null)
            {
                return false;
            }

            _tools.Add(tool);
            return true;
        }
    }

    public McpTool FindTool(string name)
    {
        lock (_candado)
        {
            return _tools.Find(t => string.Equals(t.Name, name, StringComparison.Ordinal));
        }
    }

    public bool RemoveTool(string name)
    {
        lock (_candado)
        {
            return _tools.RemoveAll(t => string.Equals(t.Name, name, StringComparison.Ordinal)) > 0;
        }
    }

    /// <summary>
    /// notifications/tools/list_changed, si se anuncio y hay un transporte que pueda empujarlo;
    /// por HTTP no hay canal de vuelta y no se envia nada.
    /// </summary>
    public Task NotifyToolsChanged()
    {
        Func<string, Task> aviso = Aviso;
        if (aviso == null || !Info.AnnounceToolsListChanged)
        {
            return Task.CompletedTask;
        }

        return aviso(JsonRpc.Notification("notifications/tools/list_changed"));
    }

    public async Task<string> ProcessLineAsync(string line, CancellationToken ct)
    {
        JsonObject mensaje;
        try
        {
            mensaje = JsonNode.Parse(line) as JsonObject;
        }
        catch (JsonException)
        {
            return JsonRpc.Error(null, JsonRpc.PARSE_ERROR, "Parse error");
        }

        if (mensaje == null)
        {
            return JsonRpc.Error(null, JsonRpc.INVALID_REQUEST, "Invalid request: one JSON-RPC object per message");
        }

        JsonNode id = mensaje["id"];
        string metodo = JsonRpc.Texto(mensaje["method"]);
        if (metodo == null)
        {
            // Una respuesta del cliente no se contesta.
            return mensaje.ContainsKey("result") || mensaje.ContainsKey("error")
                ? null
                : JsonRpc.Error(id, JsonRpc.INVALID_REQUEST, "Invalid request: no method");
        }

        // Sin id es una notificacion (notifications/initialized, cancelled...): nada que contestar.
        if (!mensaje.ContainsKey("id"))
        {
            return null;
        }

        JsonNode parametros = mensaje["params"];
        switch (metodo)
        {
            case "initialize":
                return JsonRpc.Result(id, Saludo(parametros));
            case "ping":
                return JsonRpc.Result(id, new JsonObject());
            case "tools/list":
                return JsonRpc.Result(id, Catalogo());
            case "tools/call":
                return await LlamarAsync(id, parametros, ct);
            default:
                return JsonRpc.Error(id, JsonRpc.METHOD_NOT_FOUND, "Method not found: " + metodo);
        }
    }

    private JsonObject Saludo(JsonNode parametros)
    {
        // The client's revision is echoed when this side knows it; otherwise this side's own.
        string pedida = JsonRpc.Texto(parametros?["protocolVersion"]);
        string version = Array.IndexOf(JsonRpc.PROTOCOL_VERSIONS, pedida) >= 0 ? pedida : ProtocolVersion();
        var saludo = new JsonObject
        {
            ["protocolVersion"] = version,
            ["capabilities"] = new JsonObject
            {
                ["tools"] = new JsonObject { ["listChanged"] = Info.AnnounceToolsListChanged }
            },
            ["serverInfo"] = new JsonObject { ["name"] = Info.Name, ["version"] = Version() }
        };
        if (!string.IsNullOrEmpty(Info.Instructions))
        {
            saludo["instructions"] = Info.Instructions;
        }

        return saludo;
    }

    private JsonObject Catalogo()
    {
        var lista = new JsonArray();
        foreach (McpTool tool in Tools())
        {
            var t = new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description ?? "",
                ["inputSchema"] = Esquema(tool.SchemaJson)
            };
            if (tool.Annotations != null)
            {
                t["annotations"] = tool.Annotations.ToJson();
            }

            lista.Add(t);
        }

        return new JsonObject { ["tools"] = lista };
    }

    // Un esquema vacio o roto no tumba la lista entera: queda como un objeto cualquiera.
    private static JsonNode Esquema(string texto)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(texto) && JsonNode.Parse(texto) is JsonObject esquema)
            {
                return esquema;
            }
        }
        catch (JsonException)
        {
        }

        return new JsonObject { ["type"] = "object" };
    }

    private async Task<string> LlamarAsync(JsonNode id, JsonNode parametros, CancellationToken ct)
    {
        string nombre = JsonRpc.Texto(parametros?["name"]);
        McpTool tool = nombre == null ? null : FindTool(nombre);
        if (tool == null)
        {
            return JsonRpc.Error(id, JsonRpc.INVALID_PARAMS, "Unknown tool: " + (nombre ?? "(no name)"));
        }

        JsonNode resultado;
        try
        {
            resultado = await tool.Handler(parametros["arguments"]?.DeepClone(), ct);
        }
        catch (Exception ex)
        {
            // Un handler que lanza es un fallo de la tool (isError), no del protocolo.
            resultado = McpToolResult.ErrorJson(new JsonObject
            {
                ["error"] = "tool_failed",
                ["message"] = ex.GetType().Name + ": " + ex.Message
            });
        }

        return JsonRpc.Result(id, resultado ?? McpToolResult.Json(null));
    }
}
