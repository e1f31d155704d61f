/*
 * Stores the outcome of the last portal poll as a small JSON file with state, since and detail in
 * a given folder, and reads or deletes it. Every file operation swallows its exceptions: reads
 * report failure as null, while writes and deletes fail silently.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace Golem
{   // Último resultado del sondeo al Portal
    public static class EstadoDelPortal
    {
        /// <summary>
        /// Fixed name, so each folder holds at most one stored result.
        /// </summary>
        public const string FICHERO = "golem.guardian.portal.json";

        public const string OK = "ok";
        public const string SIN_RESPUESTA = "sin_respuesta";
        public const string SECRETO = "secreto_rechazado";

        public static string Ruta(string carpeta)
        {
            // A null folder leaves just the file name, which resolves against the current
            // directory.
            return Path.Combine(carpeta ?? "", FICHERO);
        }

        public static void Escribir(string carpeta, string estado, DateTimeOffset desde, string detalle)
        {
            try
            {
                JsonObject o = new JsonObject();
                o["state"] = estado;
                // The invariant culture keeps digits and separators independent of the machine
                // locale.
                o["since"] = desde.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
                o["detail"] = detalle ?? "";
                // UTF8Encoding(false) writes no byte order mark. The whole file is replaced on
                // each write.
                File.WriteAllText(Ruta(carpeta), o.ToJsonString(), new System.Text.UTF8Encoding(false));
            }
            catch (Exception) { }   // aparcar el resultado no debe volcar nada
        }

        // Lee el último resultado y da su fecha. Si no existe devuelve null.
        public static string Leer(string carpeta, out string desde)
        {
            // Set first so the out value is defined even when null is returned.
            desde = "";
            try
            {
                string ruta = Ruta(carpeta);
                if (!File.Exists(ruta)) return null;
                JsonNode valor = JsonNode.Parse(File.ReadAllText(ruta));
                // A missing key throws inside the try and yields null. If "since" exists but
                // "state" does not, desde keeps the date while the result is null.
                desde = valor["since"].GetValue<string>();
                return valor["state"].GetValue<string>();
            }
            catch (Exception) { return null; }
        }

        public static void Borrar(string carpeta)
        {
            try
            {
                string ruta = Ruta(carpeta);
                // A missing file is skipped. Delete errors are ignored.
                if (File.Exists(ruta)) File.Delete(ruta);
            }
            catch (Exception) { }
        }
    }
}
