using System;
using System.Globalization;

namespace Golem {
    // DE DONDE SALE EL IDIOMA: el codigo, de donde salio y lo que se escribio y no valio
    public class EleccionDeIdioma {
        public string Codigo { get; private set; }
        public string Origen { get; private set; }
        public string Ignorado { get; private set; }

        public EleccionDeIdioma(string codigo, string origen, string ignorado) {
            Codigo = codigo;
            Origen = origen;
            // Null becomes "", so HuboIgnorado only has to check for empty.
            Ignorado = ignorado ?? "";
        }

        // si la voz que gana no es la que se escribio, lo que se escribio se dice
        public bool HuboIgnorado() {
            return !string.IsNullOrEmpty(Ignorado);
        }

    }

    // LAS LENGUAS. Son dos y se dicen asi: "es" y "en"
    public static class Idioma {
        public const string ES = "es";
        public const string EN = "en";

        public const string OPCION = "--lang";
        public const string VARIABLE = "GOLEM_LANG";

        // de donde salio la voz
        public const string POR_OPCION = "--lang";
        public const string POR_ENTORNO = "GOLEM_LANG";
        public const string POR_SISTEMA = "sistema";

        // LO QUE LLEGA, A LETRA. Admite el codigo en minusculas y en mayusculas, y con el pais
        // detras: "es-ES" y "EN-US"
        public static string Normalizar(string valor) {
            // Null, empty or blank input returns "", which means "no valid language".
            if (string.IsNullOrWhiteSpace(valor)) {
                return "";
            }
            string minusculas = valor.Trim().ToLowerInvariant();
            int i = minusculas.IndexOf('-');
            // The cut needs i > 0, so a leading separator is not removed: "-es" stays whole and
            // returns "".
            if (i > 0) {
                minusculas = minusculas.Substring(0, i);
            }
            i = minusculas.IndexOf('_');
            if (i > 0) {
                minusculas = minusculas.Substring(0, i);
            }
            // "es-ES" gives "es" and "EN_us" gives "en". Anything else, such as "fr" or "esp",
            // gives "".
            if (minusculas == ES || minusculas == EN) {
                return minusculas;
            }
            return "";
        }

        // EL VALOR DE --LANG, TAL CUAL LLEGO. Se busca el argumento y el que le sigue, y despues se pasa por Normalizar, que es donde se dice si vale.
        public static string ValorDeLosArgumentos(string[] args) {
            if (args == null) {
                return "";
            }
            for (int i = 0; i < args.Length; i++) {
                // Only the first --lang counts, compared without regard to case.
                if (args[i] != null && String.Equals(args[i].Trim(), OPCION, StringComparison.OrdinalIgnoreCase)) {
                    // A missing value, or a following "--..." option, gives "": "--lang --port 80"
                    // yields no language.
                    if (i + 1 < args.Length && !EsOtraOpcion(args[i + 1])) {
                        return (args[i + 1] ?? "");
                    }
                    return "";
                }
            }
            return "";
        }

        // Otra opcion, no un valor. Un numero negativo sí es un valor
        public static bool EsOtraOpcion(string valor) {
            if (string.IsNullOrWhiteSpace(valor)) {
                return false;
            }
            // A single dash is not an option, so "-5" counts as a value.
            return valor.Trim().StartsWith("--", StringComparison.Ordinal);
        }

        // DE LA CULTURA DEL SISTEMA. Español si la lengua de Windows es el español; si no, inglés
        public static string DeLaCultura(CultureInfo cultura) {
            if (cultura == null) {
                return EN;
            }
            if (String.Equals(cultura.TwoLetterISOLanguageName, ES, StringComparison.OrdinalIgnoreCase)) {
                return ES;
            }
            return EN;
        }

        // DE DONDE SALE EL IDIOMA. Primero el argumento, despues el lancador, que se lo pasa por su variable, y si nada lo dice, el de Windows. Resultado, codigo y de donde salio ("--lang", "GOLEM_LANG" o "sistema") y, si hubo una opción con algo detras que no casa, cuál era
        public static EleccionDeIdioma Elegir(string[] args, string env, CultureInfo cultura) {
            string descartado = "";

            // Order of preference: --lang, then GOLEM_LANG, then the Windows UI culture. The first
            // one that normalizes wins.
            string deLaOpcion = ValorDeLosArgumentos(args);
            if (!string.IsNullOrWhiteSpace(deLaOpcion)) {
                string norm = Normalizar(deLaOpcion);
                if (!string.IsNullOrEmpty(norm)) {
                    return new EleccionDeIdioma(norm, POR_OPCION, "");
                }
                // Only the first rejected value is reported. With "--lang fr" and GOLEM_LANG=de,
                // "fr" is reported and the system language is used.
                descartado = deLaOpcion.Trim();
            }

            if (!string.IsNullOrWhiteSpace(env)) {
                string norm = Normalizar(env);
                if (!string.IsNullOrEmpty(norm)) {
                    // An invalid --lang is still reported even when GOLEM_LANG wins.
                    return new EleccionDeIdioma(norm, POR_ENTORNO, descartado);
                }
                if (string.IsNullOrEmpty(descartado)) {
                    descartado = env.Trim();
                }
            }

            return new EleccionDeIdioma(DeLaCultura(cultura), POR_SISTEMA, descartado);
        }

        // CON LO QUE HAY EN ESTE PROCESO: el entorno y la cultura de Windows
        public static EleccionDeIdioma Elegir(string[] args) {
            string env = null;
            try {
                // If reading the environment fails, env stays null and the choice falls back to
                // the culture.
                env = Environment.GetEnvironmentVariable(VARIABLE);
            }
            catch (Exception) {
                // leyendo el entorno no pega petarse
            }
            return Elegir(args, env, CultureInfo.CurrentUICulture);
        }
    }
}
