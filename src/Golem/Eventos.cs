using System;
using System.Text.Json.Nodes;

namespace Golem {
    // LOS SUCESOS PARA LA PANTALLA QUE LANZA AL AGENTE (--eventos): una linea JSON por suceso en
    // stderr, {"evento":"...", clave: valor...}. Hasta que no se enciende no sale ninguna
    public static class Eventos {
        private static readonly object _candado = new object();
        private static volatile bool _encendido;

        public static void Encender() {
            _encendido = true;
        }

        // las claves y los valores van a pares: clave, valor, clave, valor...
        public static void Emitir(string tipo, params string[] claveValor) {
            if (!_encendido) return;
            JsonObject o = new JsonObject();
            o["evento"] = tipo;
            for (int i = 0; claveValor != null && i + 1 < claveValor.Length; i += 2) {
                o[claveValor[i]] = claveValor[i + 1];
            }
            try {
                lock (_candado) {
                    Console.Error.WriteLine(o.ToJsonString());
                }
            }
            catch (Exception) {
                // sin stderr no hay pantalla que lo lea
            }
        }
    }
}
