using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem {
    // QUE TOOLS ACTUAN Y CUALES SOLO MIRAN. Es el unico sitio que lo sabe: lo usan --read-only en
    // el agente y la licencia de evaluacion en el proxy. Actuar es ejecutar, escribir, arrancar,
    // parar o pulsar; lo que no se sabe que mira, actua
    public static class Alcance {
        // las del agente que solo miran
        private static readonly HashSet<string> MIRAN = new HashSet<string>(StringComparer.Ordinal) {
            "host_info", "wait", "jobs", "file_info", "file_read", "processes", "screenshot", "ui_tree"
        };
        // las que miran con una accion y actuan con las demas: service solo mira con action=status
        private static readonly Dictionary<string, string> MIRAN_CON = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "service", "status" }
        };
        // las de los hijos (alias__tool) que sus pistas declaran de solo lectura
        private static readonly ConcurrentDictionary<string, bool> _deHijos = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);

        // si con algunos argumentos solo mira: la que se publica con --read-only
        public static bool Mira(string tool) {
            return MIRAN.Contains(tool ?? "") || MIRAN_CON.ContainsKey(tool ?? "") || DeUnHijoQueMira(tool);
        }

        // si esta llamada actua
        public static bool Actua(string tool, JsonNode args) {
            tool = tool ?? "";
            if (MIRAN.Contains(tool)) return false;
            string accion;
            if (MIRAN_CON.TryGetValue(tool, out accion)) {
                return McpArgs.Str(args, "action", "").Trim().ToLowerInvariant() != accion;
            }
            return !DeUnHijoQueMira(tool);
        }

        // lo que se contesta en vez de actuar con una licencia que solo deja mirar
        public static JsonNode PegaDeEvaluacion(Licencia licencia, string tool, JsonNode args) {
            string modo = licencia != null ? licencia.NombreDelModo() : "evaluacion";
            return Fallo.De("tope_de_evaluacion",
                "NOTHING WAS DONE. Mode " + modo + " only lets through the tools that LOOK (host_info, files, screenshots,"
                + " the windows and controls on the desktop, processes, services status, FoxAgent inspection), and this call of '"
                + tool + "' acts: it runs, writes, starts, stops or clicks.",
                "Use a tool that looks, or buy a seat at https://licencias.example"
                + " (the id of this machine comes out of 'golem-client --machine-id', and golem_status says it too).");
        }

        // las pistas de una tool de otro servidor, tal cual; de paso se apunta si declara que solo
        // lee, que es lo que la deja pasar como una que mira
        public static McpToolAnnotations PistasDeUnHijo(string name, McpToolAnnotations pistas) {
            if (!string.IsNullOrEmpty(NombreDeTool.ToolDe(name))) {
                _deHijos[name] = pistas != null && pistas.ReadOnlyHint == true;
            }
            return pistas;
        }

        private static bool DeUnHijoQueMira(string tool) {
            bool mira;
            return tool != null && _deHijos.TryGetValue(tool, out mira) && mira;
        }
    }
}
