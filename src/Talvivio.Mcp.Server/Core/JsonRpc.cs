using System.Text.Json.Nodes;

namespace Talvivio.Mcp.Server.Core;

/// <summary>
/// Lo que comparten servidor y cliente: la revision del protocolo MCP, los codigos
/// JSON-RPC 2.0 y los mensajes, una linea de JSON cada uno.
/// </summary>
public static class JsonRpc
{
    /// <summary>The MCP revision this library speaks; the older ones are accepted and echoed
    /// when the other side asks for them.</summary>
    public const string PROTOCOL_VERSION = "2025-06-18";
    public static readonly string[] PROTOCOL_VERSIONS = { "2025-06-18", "2025-03-26", "2024-11-05" };

    public const int PARSE_ERROR      = -32700;
    public const int INVALID_REQUEST  = -32600;
    public const int METHOD_NOT_FOUND = -32601;
    public const int INVALID_PARAMS   = -32602;

    // Los pone el cliente, no el otro lado: nadie contesto.
    public const int CONNECTION_LOST  = -32000;
    public const int TIMEOUT          = -32001;

    public static string Request(long id, string metodo, JsonNode parametros)
        => new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = metodo, ["params"] = parametros }.ToJsonString();

    public static string Notification(string metodo)
        => new JsonObject { ["jsonrpc"] = "2.0", ["method"] = metodo }.ToJsonString();

    // The id is echoed unchanged, number or string; a node that already has a parent is copied.
    public static string Result(JsonNode id, JsonNode resultado)
        => new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id?.DeepClone(), ["result"] = resultado?.Parent == null ? resultado : resultado.DeepClone() }.ToJsonString();

    public static string Error(JsonNode id, int codigo, string mensaje)
        => new JsonObject
        {
            ["jsonrpc"] = "2.0",
            ["id"] = id?.DeepClone(),
            ["error"] = new JsonObject { ["code"] = codigo, ["message"] = mensaje }
        }.ToJsonString();

    /// <summary>The string in a node, or null when it is missing or not a string.</summary>
    public static string Texto(JsonNode nodo) => nodo is JsonValue v && v.TryGetValue(out string s) ? s : null;
}
