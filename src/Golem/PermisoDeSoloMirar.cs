using System.Collections.Generic;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem {
    // --read-only: ademas de --allow, SOLO las tools que miran. Cuales miran lo sabe Alcance; las
    // de un hijo, sus pistas. service se publica, pero solo pasa con action=status
    public class PermisoDeSoloMirar : Permiso {

        public PermisoDeSoloMirar(List<string> permitidas) : base(permitidas) {
        }

        public override bool SoloLectura { get { return true; } }

        protected override bool Deja(string nombreDeTool, bool nativa, McpToolAnnotations pistas) {
            if (!nativa) return pistas != null && pistas.ReadOnlyHint == true;
            return Alcance.Mira(nombreDeTool);
        }

        public override JsonNode Llamada(string nombreDeTool, bool nativa, JsonNode args) {
            if (!nativa || !Alcance.Actua(nombreDeTool, args)) return null;
            return Fallo.De("solo_lectura",
                "NOTHING WAS DONE: this agent runs with --read-only, and this call of '" + nombreDeTool + "' would act on the machine.",
                "Only what looks goes through here (for 'service', action=status). Ask the human to start the agent without --read-only if it has to act.");
        }
    }
}
