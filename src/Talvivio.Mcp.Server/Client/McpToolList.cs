namespace Talvivio.Mcp;

/// <summary>El catalogo de un servidor: ToolsJson es el array JSON de sus tools.</summary>
public class McpToolList
{
    public bool Ok { get; internal set; }

    public string Reason { get; internal set; }

    public int Count { get; internal set; }

    public string ToolsJson { get; internal set; }
}
