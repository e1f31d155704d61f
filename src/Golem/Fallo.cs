using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem {
    // LO QUE CONTESTA UNA TOOL QUE NO HACE LO QUE SE LE PIDE: un resultado de error de MCP cuyo
    // texto es el JSON {error, message, recovery}. El codigo lo lee el programa, el mensaje y el
    // arreglo el modelo, en ingles como el resto de lo que lee
    public static class Fallo {

        // el cuerpo solo, para quien le anade campos antes de envolverlo
        public static JsonObject Cuerpo(string codigo, string mensaje, string recuperacion) {
            JsonObject o = new JsonObject();
            o["error"] = codigo;
            o["message"] = mensaje;
            o["recovery"] = recuperacion;
            return o;
        }

        public static JsonNode De(string codigo, string mensaje, string recuperacion) {
            return McpToolResult.ErrorJson(Cuerpo(codigo, mensaje, recuperacion));
        }

        // un argumento que llego pero no vale; queDebeSer dice como tiene que ser
        public static JsonNode Invalido(string argumento, string valorCrudo, string queDebeSer) {
            return De("argumento_invalido",
                "NOTHING WAS DONE: '" + argumento + "' will not do as '" + (valorCrudo ?? "") + "'.",
                "'" + argumento + "': " + queDebeSer + ". Call again with a valid value.");
        }

        // un argumento obligatorio que no llego
        public static JsonNode Falta(string argumento) {
            return De("argumento_obligatorio",
                "NOTHING WAS DONE: '" + argumento + "' is required and did not arrive.",
                "Call again, including '" + argumento + "'.");
        }
    }
}
