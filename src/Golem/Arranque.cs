using System;
using System.IO;
using System.Reflection;

namespace Golem {
    // DE DONDE Y QUIEN SE ARRANCA: la version, la carpeta del exe y su nombre
    public static class Arranque {

        // la del ensamblado, a cuatro numeros: "1.11.0.0"
        public static string Version() {
            Version v = typeof(Arranque).Assembly.GetName().Version;
            return v != null ? v.ToString() : "0.0.0.0";
        }

        // donde estan el exe, sus ficheros y su log
        public static string CarpetaDelExe() {
            return AppContext.BaseDirectory;
        }

        // "golem" o "golem-client", sin la extension
        public static string NombreDelExe() {
            string ruta = Environment.ProcessPath;
            return string.IsNullOrEmpty(ruta) ? "golem" : Path.GetFileNameWithoutExtension(ruta);
        }
    }
}
