using System.Text.Json.Nodes;

namespace Talvivio.Mcp.Server;

/// <summary>
/// Lo que corre una tool: recibe los arguments de tools/call (null si no vinieron) y
/// devuelve el result entero, tal cual sale (McpToolResult.Json / ErrorJson).
/// </summary>
public delegate Task<JsonNode> McpToolHandler(JsonNode args, CancellationToken ct);
