namespace Talvivio.Mcp.Server;

/// <summary>
/// Una tool publicada. La descripcion y el esquema se guardan tal como llegan, como
/// texto: quien los compara con otro catalogo los compara como texto.
/// </summary>
public class McpTool
{
    public string Name { get; }

    public string Description { get; }

    public string SchemaJson { get; }

    public McpToolAnnotations Annotations { get; }

    public McpToolHandler Handler { get; }

    public McpTool(string name, string description, string schemaJson, McpToolAnnotations annotations, McpToolHandler handler)
    {
        Name = name;
        Description = description;
        SchemaJson = schemaJson;
        Annotations = annotations;
        Handler = handler;
    }
}
