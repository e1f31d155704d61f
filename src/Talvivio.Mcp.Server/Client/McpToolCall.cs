namespace Talvivio.Mcp;

/// <summary>
/// Lo que dio un tools/call. Ok: llego un result, con isError o sin el. Si no, Reason:
/// "rpc_error" (con RpcCode, RpcMessage y Answered), "invalid_tool_name" u otro motivo.
/// </summary>
public class McpToolCall
{
    public bool Ok { get; internal set; }

    public bool IsError { get; internal set; }

    public string ContentJson { get; internal set; }

    public string ResultJson { get; internal set; }

    public string Reason { get; internal set; }

    public int RpcCode { get; internal set; }

    public string RpcMessage { get; internal set; }

    public bool Answered { get; internal set; }
}
