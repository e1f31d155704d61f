using System;
using System.Text;

namespace Golem {
    // LOS NOMBRES DE LAS TOOLS. Una tool de otro servidor se publica como alias + "__" + su nombre;
    // el alias no lleva subrayados, asi que el primer "__" siempre separa
    public static class NombreDeTool {
        public const string SEPARADOR = "__";
        // lo que admite Claude en un nombre de tool
        public const int TOPE = 64;
        public const int TOPE_ALIAS = 16;

        public const string VACIO = "nombre_vacio";
        public const string CARACTERES = "caracteres_no_validos";
        public const string DEMASIADO_LARGO = "nombre_demasiado_largo";

        // minusculas, digitos y guiones, empezando por letra, 16 como mucho
        public static bool AliasValido(string alias) {
            if (string.IsNullOrEmpty(alias) || alias.Length > TOPE_ALIAS) return false;
            if (alias[0] < 'a' || alias[0] > 'z') return false;
            foreach (char c in alias) {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-')) return false;
            }
            return true;
        }

        // letras ASCII, digitos, '_' y '-', de 1 a 64
        public static bool NombreRemotoValido(string nombre) {
            if (string.IsNullOrEmpty(nombre) || nombre.Length > TOPE) return false;
            foreach (char c in nombre) {
                if (!Admitido(c)) return false;
            }
            return true;
        }

        public static string Componer(string alias, string nombre, out string motivo) {
            return Componer(alias, nombre, TOPE, out motivo);
        }

        // el nombre publicado, o "" con el motivo si no se puede
        public static string Componer(string alias, string nombre, int tope, out string motivo) {
            motivo = "";
            if (string.IsNullOrEmpty(nombre)) { motivo = VACIO; return ""; }
            foreach (char c in nombre) {
                if (!Admitido(c)) { motivo = CARACTERES; return ""; }
            }
            string compuesto = alias + SEPARADOR + nombre;
            if (compuesto.Length > tope) { motivo = DEMASIADO_LARGO; return ""; }
            return compuesto;
        }

        // el nombre remoto de una publicada: lo que va tras el primer "__"; "" si no lo lleva
        public static string ToolDe(string publicado) {
            if (string.IsNullOrEmpty(publicado)) return "";
            int i = publicado.IndexOf(SEPARADOR, StringComparison.Ordinal);
            return i < 0 ? "" : publicado.Substring(i + SEPARADOR.Length);
        }

        // de un nombre de fichero, un nombre de tool: lo que no vale pasa a '_', sin "__" que lo
        // confunda con una de otro servidor. "" con la nota si no queda nada
        public static string SanearNombreLocal(string nombre, out string nota) {
            nota = "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in (nombre ?? "").Trim()) {
                char d = Admitido(c) ? c : '_';
                if (d == '_' && sb.Length > 0 && sb[sb.Length - 1] == '_') continue;
                sb.Append(d);
            }
            string limpio = sb.ToString().Trim('_');
            if (limpio.Length == 0) {
                nota = Textos.Activa().T("toolsdehijos.nombre_invalido", nombre ?? "", VACIO);
                return "";
            }
            if (limpio.Length > TOPE) {
                nota = Textos.Activa().T("toolsdehijos.nombre_invalido", nombre, DEMASIADO_LARGO);
                return "";
            }
            return limpio;
        }

        private static bool Admitido(char c) {
            return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
        }
    }
}
