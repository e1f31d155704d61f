using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem {
    // QUE TOOLS ACTUAN Y CUALES SOLO MIRAN. Es el unico sitio que lo sabe: lo usan --read-only en
    // el agente y la licencia de evaluacion en el proxy. Actuar es ejecutar, escribir, arrancar,
    // parar o pulsar; lo que no se sabe que mira, actua
    public static partial class Alcance {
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
