using System.Text.Json.Nodes;

namespace Golem {
    // LO QUE VE EL PROXY EN EVALUACION. Aparte porque Licencia solo compila con Functions.cs
    public static partial class Alcance {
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
    }
}
