using System.Text.Json.Nodes;

namespace Talvivio.Mcp.Server;

/// <summary>
/// El result de tools/call: un unico trozo de texto con el JSON de la respuesta.
/// ErrorJson lo marca con isError: es un fallo de la tool, no del protocolo.
/// </summary>
public static class McpToolResult
{
    public static JsonNode Json(JsonNode payload) => Resultado(payload, false);

    public static JsonNode ErrorJson(JsonNode payload) => Resultado(payload, true);

    private static JsonNode Resultado(JsonNode payload, bool error)
    {
        var trozo = new JsonObject { ["type"] = "text", ["text"] = payload?.ToJsonString() ?? "null" };
        var resultado = new JsonObject { ["content"] = new JsonArray(trozo) };
        if (error)
        {
            resultado["isError"] = true;
        }

        return resultado;
    }
}
