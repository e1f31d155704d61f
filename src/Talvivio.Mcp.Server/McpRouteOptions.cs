/*
 * Per-route settings: prefix matching, whether the route skips authentication, and a body size
 * limit. An EntradaDeRuta falls back to these defaults when it is given null.
 */
namespace Talvivio.Mcp.Server;

public class McpRouteOptions
{
    public bool PorPrefijo { get; set; }

    public bool Anonima { get; set; }

    public long MaxCuerpoBytes { get; set; }

    public McpRouteOptions()
    {
        this.PorPrefijo = false;
        this.Anonima = false;
        // The body limit starts at zero, and nothing in this class checks or interprets it.
        this.MaxCuerpoBytes = 0L;
    }

    public McpRouteOptions(bool porPrefijo, bool anonima = false, long maxCuerpoBytes = 0L)
    {
        this.PorPrefijo = porPrefijo;
        this.Anonima = anonima;
        this.MaxCuerpoBytes = maxCuerpoBytes;
    }

    public static McpRouteOptions PorDefecto()
    {
        // Each call returns a new instance, so changing one route's options never alters another
        // route's.
        return new McpRouteOptions();
    }
}
