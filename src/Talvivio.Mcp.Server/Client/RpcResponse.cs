using System.Text.Json.Nodes;
using Talvivio.Mcp.Server.Core;

namespace Talvivio.Mcp;

/// <summary>
/// La respuesta a una peticion. Answered dice si vino del otro lado; -32000 (cable perdido)
/// y -32001 (plazo agotado) los pone este lado, sin respuesta.
/// </summary>
public class RpcResponse
{
    internal JsonNode Result { get; private set; }

    public bool IsError { get; private set; }

    public int ErrorCode { get; private set; }

    public string ErrorMessage { get; private set; }

    public bool Answered { get; private set; }

    internal static RpcResponse De(JsonObject mensaje)
    {
        var respuesta = new RpcResponse { Answered = true, Result = mensaje["result"]?.DeepClone() };
        if (mensaje["error"] is JsonObject error)
        {
            respuesta.IsError = true;
            respuesta.ErrorCode = error["code"] is JsonValue c && c.TryGetValue(out int codigo) ? codigo : 0;
            respuesta.ErrorMessage = JsonRpc.Texto(error["message"]) ?? "";
        }

        return respuesta;
    }

    internal static RpcResponse Sin(int codigo, string mensaje)
        => new RpcResponse { IsError = true, ErrorCode = codigo, ErrorMessage = mensaje, Answered = false };
}
