using System.Text.Json.Nodes;
using Talvivio.Mcp.Server.Core;

namespace Talvivio.Mcp.Server;

/// <summary>
/// Las pistas de una tool (MCP "annotations"). Las que no se dan no se publican.
/// </summary>
public class McpToolAnnotations
{
    public string Title { get; set; }

    public bool? ReadOnlyHint { get; set; }

    public bool? DestructiveHint { get; set; }

    public bool? IdempotentHint { get; set; }

    public bool? OpenWorldHint { get; set; }

    /// <summary>Null when the node is missing or not an object.</summary>
    public static McpToolAnnotations FromJson(JsonNode node)
    {
        if (node is not JsonObject o)
        {
            return null;
        }

        return new McpToolAnnotations
        {
            Title = JsonRpc.Texto(o["title"]),
            ReadOnlyHint = Pista(o["readOnlyHint"]),
            DestructiveHint = Pista(o["destructiveHint"]),
            IdempotentHint = Pista(o["idempotentHint"]),
            OpenWorldHint = Pista(o["openWorldHint"])
        };
    }

    /// <summary>Always the same key order, so the text of two equal annotations is equal.</summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (Title != null) o["title"] = Title;
        if (ReadOnlyHint.HasValue) o["readOnlyHint"] = ReadOnlyHint.Value;
        if (DestructiveHint.HasValue) o["destructiveHint"] = DestructiveHint.Value;
        if (IdempotentHint.HasValue) o["idempotentHint"] = IdempotentHint.Value;
        if (OpenWorldHint.HasValue) o["openWorldHint"] = OpenWorldHint.Value;
        return o;
    }

    private static bool? Pista(JsonNode nodo) => nodo is JsonValue v && v.TryGetValue(out bool b) ? b : null;
}
