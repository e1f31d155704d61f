/*
 * Holds one registered route (verb, path, handler and options) and builds a short text label for
 * it; the constructor swaps null options for a fresh default set, so Opciones is never null.
 */
namespace Talvivio.Mcp.Server;

internal class EntradaDeRuta
{
    internal string Verbo { get; private set; }

    internal string Ruta { get; private set; }

    internal McpRouteHandler Handler { get; private set; }

    internal McpRouteOptions Opciones { get; private set; }

    internal EntradaDeRuta(string verbo, string ruta, McpRouteHandler handler, McpRouteOptions opciones)
    {
        this.Verbo = verbo;
        this.Ruta = ruta;
        this.Handler = handler;
        this.Opciones = (opciones ?? new McpRouteOptions());
    }

    internal string Etiqueta()
    {
        // A prefix route labels as, for example, "GET /tools/...", while an exact route labels as
        // "GET /tools".
        return this.Opciones.PorPrefijo ? (this.Verbo + " " + this.Ruta + "/...") : (this.Verbo + " " + this.Ruta);
    }
}
