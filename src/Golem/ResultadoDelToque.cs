/*
 * A plain settable container with no logic: a success flag, four strings and a JSON object, filled
 * and read elsewhere.
 */
using System.Text.Json.Nodes;

namespace Golem
{
    public class ResultadoDelToque
    {
        public bool Ok { get; set; }
        public string Codigo { get; set; }
        public string Recuperacion { get; set; }
        public string Cuerpo { get; set; }
        public JsonObject CajaDelDetalle { get; set; }
        public string FirmaDelDetalle { get; set; }
    }
}
