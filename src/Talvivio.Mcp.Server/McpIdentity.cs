namespace Talvivio.Mcp.Server;

/// <summary>Quien llama, tal como lo admitio la autorizacion del transporte.</summary>
public class McpIdentity
{
    public string Name { get; }

    public McpIdentity(string name)
    {
        Name = name;
    }
}
