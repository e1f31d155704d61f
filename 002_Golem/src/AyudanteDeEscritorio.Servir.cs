using System.Text;
using System.Text.Json.Nodes;

namespace Golem;

// El bucle del ayudante. La palabra del modo esta en AyudanteDeEscritorio.cs, que Ajustes lee sin
// necesitar las tools del escritorio.
public static partial class AyudanteDeEscritorio {

    /// <summary>Atiende hasta que se acaba la entrada. Contesta por stdout, en UTF-8.</summary>
    public static int Servir(TextReader entrada) {
        StreamWriter salida = new(Console.OpenStandardOutput(), new UTF8Encoding(false));
        return Servir(entrada, salida);
    }

    public static int Servir(TextReader entrada, TextWriter salida) {
        // Lo primero, antes de mirar la pantalla: el guardian no lo hizo por el, que es otro proceso.
        Pantalla.PrepararDpi();
        string linea;
        while ((linea = entrada.ReadLine()) != null) {
            if (string.IsNullOrWhiteSpace(linea)) continue;
            JsonNode respuesta;
            try {
                JsonNode peticion = JsonNode.Parse(linea);
                respuesta = ToolsDeEscritorio.Ejecutar((string)peticion["tool"], peticion["args"], null);
            } catch (Exception e) {
                respuesta = Fallo.De("peticion_invalida", "The desktop helper could not read the request: " + e.Message,
                    "This is a fault between the agent and its helper, not in the call: try again.");
            }
            // Una linea por respuesta: ToJsonString no deja saltos de linea ni nada que no sea ASCII.
            salida.WriteLine(respuesta.ToJsonString());
            salida.Flush();
        }
        return 0;
    }
}
