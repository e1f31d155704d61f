namespace Talvivio.Mcp;

/// <summary>
/// Un cable hacia un MCP server: una linea JSON-RPC por mensaje. Lo lee un unico lector
/// (McpSession.StartReader); Send puede llamarse desde varios hilos a la vez.
/// </summary>
public interface ITransport
{
    bool Open();

    bool Send(string line);

    /// <summary>Null on timeout (TimedOut), at the end of the stream or on an error (LastError).</summary>
    string ReadLine(int timeoutMs);

    void Close();

    bool IsOpen { get; }

    /// <summary>Only about the latest ReadLine.</summary>
    bool TimedOut { get; }

    string LastError { get; }
}
