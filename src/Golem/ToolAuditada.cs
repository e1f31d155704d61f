using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

namespace Golem {
    // EL REGISTRO DE UNA TOOL: pasa por el permiso (si no lo deja, no se publica, sin decir nada:
    // quien registra lo mira con FindTool) y cada llamada deja una linea en el log. Antes de
    // correr, los argumentos que el esquema no declara se rechazan, y lo que el permiso no deja
    // con estos argumentos tambien. Al resultado se le aplica la posdata del permiso
    public static class ToolAuditada {

        public static void Registrar(McpServer servidor, Auditoria log, string nombre, string descripcion,
                                     string esquemaJson, McpToolHandler handler) {
            Registrar(servidor, log, nombre, descripcion, esquemaJson, handler, null, true, null);
        }

        public static void Registrar(McpServer servidor, Auditoria log, string nombre, string descripcion,
                                     string esquemaJson, McpToolHandler handler, Permiso permiso) {
            Registrar(servidor, log, nombre, descripcion, esquemaJson, handler, permiso, true, null);
        }

        // nativa: la nombra este programa y Alcance sabe si mira; si no, es de un hijo y lo dicen
        // sus pistas
        public static void Registrar(McpServer servidor, Auditoria log, string nombre, string descripcion,
                                     string esquemaJson, McpToolHandler handler, Permiso permiso, bool nativa,
                                     McpToolAnnotations pistas) {
            if (permiso != null && !permiso.Publica(nombre, nativa, pistas)) return;
            servidor.AddTool(new McpTool(nombre, descripcion, esquemaJson, pistas,
                Auditada(nombre, esquemaJson, handler, log, permiso, nativa)));
        }

        // la misma tool, con su linea de log y el rechazo de lo que no declara
        public static McpTool Envolver(McpTool tool, Auditoria log) {
            return new McpTool(tool.Name, tool.Description, tool.SchemaJson, tool.Annotations,
                Auditada(tool.Name, tool.SchemaJson, tool.Handler, log, null, true));
        }

        private static McpToolHandler Auditada(string nombre, string esquema, McpToolHandler handler, Auditoria log,
                                               Permiso permiso, bool nativa) {
            return async (JsonNode args, CancellationToken ct) => {
                Stopwatch reloj = Stopwatch.StartNew();
                string como = "excepcion";
                try {
                    JsonNode r;
                    List<string> desconocidos = Argumentos.Desconocidos(esquema, args);
                    JsonNode pega = permiso != null ? permiso.Llamada(nombre, nativa, args) : null;
                    if (desconocidos.Count > 0) {
                        r = Argumentos.Rechazo(desconocidos, Argumentos.Declarados(esquema));
                    }
                    else if (pega != null) {
                        r = pega;
                    }
                    else {
                        r = await handler(args, ct);
                    }
                    if (permiso != null && permiso.Posdata != null) r = permiso.Posdata(r);
                    como = Codigo(r);
                    return r;
                }
                finally {
                    if (log != null) {
                        log.Nota("tool " + nombre + " (" + Nombres(args) + "): " + como + ", " + reloj.ElapsedMilliseconds + " ms");
                    }
                }
            };
        }

        // "ok", o el codigo del error que se contesto
        private static string Codigo(JsonNode r) {
            try {
                if (r == null || r["isError"] == null || !r["isError"].GetValue<bool>()) return "ok";
                JsonNode cuerpo = JsonNode.Parse(r["content"][0]["text"].GetValue<string>());
                return "error " + (string)cuerpo["error"];
            }
            catch (Exception) {
                return "error";
            }
        }

        // los nombres de los argumentos, sin sus valores: en ellos pueden ir tokens
        private static string Nombres(JsonNode args) {
            JsonObject o = args as JsonObject;
            if (o == null) return "";
            List<string> nombres = new List<string>();
            foreach (KeyValuePair<string, JsonNode> par in o) nombres.Add(par.Key);
            return string.Join(",", nombres);
        }
    }
}
