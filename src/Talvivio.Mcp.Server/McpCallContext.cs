namespace Talvivio.Mcp.Server;

/// <summary>
/// La sesion y la identidad de la peticion en curso. AsyncLocal: sigue a la peticion a
/// traves de los await, y cada peticion ve solo la suya.
/// </summary>
public static class McpCallContext
{
    private sealed record Llamada(string SessionId, McpIdentity Identity);

    private static readonly AsyncLocal<Llamada> _actual = new();

    public static string SessionId => _actual.Value?.SessionId;

    public static McpIdentity Identity => _actual.Value?.Identity;

    public static void Entrar(string sessionId, McpIdentity identity)
    {
        _actual.Value = new Llamada(sessionId, identity);
    }

    public static void Salir()
    {
        _actual.Value = null;
    }
}
