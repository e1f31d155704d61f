using System.Text.Json.Nodes;

namespace Talvivio.Mcp.Server;

/// <summary>
/// Lectura de los arguments de una tool. args puede ser null; lo que falta o no es del
/// tipo pedido da el valor por defecto.
/// </summary>
public static class McpArgs
{
    public static string Str(JsonNode args, string name, string dflt)
    {
        if (args is not JsonObject o || o[name] is not JsonValue v)
        {
            return dflt;
        }

        // A number or a boolean given where text is expected is read as its JSON text.
        return v.TryGetValue(out string s) ? s : v.ToJsonString();
    }

    public static bool Bool(JsonNode args, string name, bool dflt)
    {
        if (args is not JsonObject o || o[name] is not JsonValue v)
        {
            return dflt;
        }

        if (v.TryGetValue(out bool b))
        {
            return b;
        }

        return v.TryGetValue(out string s) && bool.TryParse(s, out b) ? b : dflt;
    }
}
