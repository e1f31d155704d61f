using System.Text.Json;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server.Core;

namespace Talvivio.Mcp;

/// <summary>tools/list y tools/call sobre una sesion iniciada. Las dos bloquean.</summary>
public static class McpTools
{
    /// <summary>Todas las paginas del catalogo (nextCursor), cada una con su plazo.</summary>
    public static McpToolList List(McpSession session, int timeoutMs)
    {
        var lista = new McpToolList();
        if (session == null || !session.Initialized)
        {
            lista.Reason = "the session is not initialized";
            return lista;
        }

        var tools = new JsonArray();
        string cursor = null;
        do
        {
            JsonObject parametros = cursor == null ? new JsonObject() : new JsonObject { ["cursor"] = cursor };
            RpcResponse respuesta = session.Request("tools/list", parametros, timeoutMs);
            if (respuesta.IsError)
            {
                lista.Reason = respuesta.ErrorMessage;
                return lista;
            }

            if (respuesta.Result?["tools"] is not JsonArray pagina)
            {
                lista.Reason = "the answer to tools/list has no 'tools' array";
                return lista;
            }

            foreach (JsonNode tool in pagina)
            {
                tools.Add(tool?.DeepClone());
            }

            cursor = JsonRpc.Texto(respuesta.Result["nextCursor"]);
        }
        while (!string.IsNullOrEmpty(cursor));

        lista.Ok = true;
        lista.Count = tools.Count;
        lista.ToolsJson = tools.ToJsonString();
        return lista;
    }

    public static McpToolCall Call(McpSession session, string tool, string argumentsJson, int timeoutMs)
    {
        var llamada = new McpToolCall();
        if (string.IsNullOrWhiteSpace(tool))
        {
            llamada.Reason = "invalid_tool_name";
            return llamada;
        }

        if (session == null || !session.Initialized)
        {
            llamada.Reason = "the session is not initialized";
            return llamada;
        }

        JsonNode argumentos;
        try
        {
            argumentos = string.IsNullOrWhiteSpace(argumentsJson) ? new JsonObject() : JsonNode.Parse(argumentsJson);
        }
        catch (JsonException ex)
        {
            llamada.Reason = "the arguments are not JSON: " + ex.Message;
            return llamada;
        }

        RpcResponse respuesta = session.Request("tools/call", new JsonObject { ["name"] = tool, ["arguments"] = argumentos }, timeoutMs);
        llamada.Answered = respuesta.Answered;
        if (respuesta.IsError)
        {
            llamada.Reason = "rpc_error";
            llamada.RpcCode = respuesta.ErrorCode;
            llamada.RpcMessage = respuesta.ErrorMessage;
            return llamada;
        }

        llamada.Ok = true;
        llamada.IsError = respuesta.Result?["isError"] is JsonValue e && e.TryGetValue(out bool error) && error;
        llamada.ContentJson = respuesta.Result?["content"]?.ToJsonString();
        llamada.ResultJson = respuesta.Result?.ToJsonString();
        return llamada;
    }
}
