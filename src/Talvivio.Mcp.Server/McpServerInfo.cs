namespace Talvivio.Mcp.Server;

/// <summary>
/// Quien es el servidor: nombre, instrucciones para el cliente y version, tal como los
/// cuenta la respuesta a initialize.
/// </summary>
public class McpServerInfo
{
    public string Name { get; }

    public string Instructions { get; }

    public string Version { get; set; }

    /// <summary>With it, initialize announces tools.listChanged and NotifyToolsChanged
    /// sends notifications/tools/list_changed over the transports that can push.</summary>
    public bool AnnounceToolsListChanged { get; set; }

    public McpServerInfo(string name, string instructions)
    {
        Name = name;
        Instructions = instructions;
    }
}
