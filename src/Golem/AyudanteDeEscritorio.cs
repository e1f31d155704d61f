using System.Text;
using System.Text.Json.Nodes;

namespace Golem;

/// <summary>
/// El ayudante de escritorio: el mismo golem, arrancado en la sesion del usuario con <see cref="ORDEN"/>,
/// que hace por el guardian lo que desde la sesion 0 no se ve (la pantalla, las ventanas, la consola).
/// Lee una peticion por linea, <c>{"tool":…,"args":…}</c>, y contesta una linea con el resultado de la
/// tool, el mismo que daria corriendo en el agente.
/// </summary>
public static class AyudanteDeEscritorio {

    /// <summary>La palabra del modo: <c>golem --desktop-helper</c>. La leen Ajustes y LanzadorEnSesion.</summary>
    public const string ORDEN = "--desktop-helper";

    /// <summary>Atiende hasta que se acaba la entrada. Contesta por stdout, en UTF-8.</summary>
    public static int Servir(TextReader entrada) {
        StreamWriter salida = new(Console.OpenStandardOutput(), new UTF8Encoding(false));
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
