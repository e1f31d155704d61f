using System;
using System.IO;
using System.Text;

namespace Golem {
    // EL REGISTRO DE LO QUE SE HACE: una linea por nota, con la hora y la etiqueta del arranque.
    // Se llama desde muchos hilos y nunca revienta: lo que no se puede escribir se dice por stderr
    public class Auditoria {
        private readonly object _candado = new object();
        private readonly string _etiqueta;

        public string Ruta { get; private set; }

        public Auditoria(string ruta, string etiqueta) {
            Ruta = ruta;
            _etiqueta = etiqueta ?? "";
        }

        public void Nota(string texto) {
            try {
                string linea = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + _etiqueta + "] "
                    + (texto ?? "").Replace("\r", " ").Replace("\n", " ") + Environment.NewLine;
                lock (_candado) {
                    File.AppendAllText(Ruta, linea, Encoding.UTF8);
                }
            }
            catch (Exception e) {
                try {
                    Console.Error.WriteLine("[AUDITORIA] " + Textos.Activa().T("diag.auditoria", e.Message));
                }
                catch (Exception) {
                    // ni stderr: no queda donde decirlo
                }
            }
        }

        // el tipo y el mensaje, y los de dentro: "IOException: ... <- UnauthorizedAccessException: ..."
        public static string Excepcion(Exception e) {
            if (e == null) return "";
            StringBuilder sb = new StringBuilder();
            for (Exception x = e; x != null; x = x.InnerException) {
                if (sb.Length > 0) sb.Append(" <- ");
                sb.Append(x.GetType().Name).Append(": ").Append(x.Message);
            }
            return sb.ToString();
        }
    }
}
