using System;
using System.Collections.Generic;
using System.Globalization;

namespace Golem
{
    /// <summary>
    /// Los dos idiomas de lo que sale por pantalla: el banner, la ayuda, los
    /// errores del arranque y las lineas que explican que falta en un fichero
    /// y como se arregla.
    ///
    /// <para>La forma de uso es `Textos.De(codigo).T("clave")`: lo primero
    /// fija que idioma y lo otro solo dice la clave. Si no se ha fijado
    /// ninguno, `Textos.Activa()` da el idioma del sistema.</para>
    ///
    /// <para>`T` sustituye con `string.Format`.</para>
    /// </summary>
    public partial class Textos
    {
        /// <summary>
        /// Keys are compared ordinally, so "Banner.tunel" and "banner.tunel" are different keys and
        /// only the exact spelling finds a text.
        /// </summary>
        private string _codigo;
        private Dictionary<string, string> _tabla;
        // Otro idioma, para no devolver solo [clave] cuando lo que falta es traducir y no dato.
        private Textos _otro;
        /// <summary>
        /// Both tables are built once by the static constructor and shared by every caller of De,
        /// Fijar and Activa.
        /// </summary>
        private static Textos _es;
        private static Textos _en;
        /// <summary>
        /// Stays null until Fijar or the first Activa; after that it holds one of the two shared
        /// tables.
        /// </summary>
        private static Textos _activa;
        /// <summary>
        /// Filled by Par while the tables load. After loading it only grows if Par runs again.
        /// </summary>
        private static List<string> _repetidas;
        // Donde anotar los textos que faltan; si es null, no se anota nada.
        private static Auditoria _log;

        /// <summary>Codigo del idioma de esta tabla: "es" o "en".</summary>
        public string Codigo { get { return _codigo; } }

        /// <summary>
        /// The dictionary is kept by reference, not copied, so entries added to it after
        /// construction are seen by Crudo and T.
        /// </summary>
        public Textos(string codigo, Dictionary<string, string> tabla, Textos otro)
        {
            _codigo = codigo;
            // A null table becomes an empty ordinal one, so every lookup misses and T falls back
            // to the other language or to "[clave]".
            _tabla = tabla ?? new Dictionary<string, string>(StringComparer.Ordinal);
            _otro = otro;
        }

        /// <summary>
        /// El otro idioma, para que una clave que aun no esta en este cubra el
        /// hueco. Se conecta despues de construir las dos, que no se pueden
        /// apuntar entre si por el constructor.
        /// </summary>
        public void Respaldar(Textos otro)
        {
            // Replaces any earlier link. The two tables are linked in both directions, and T only
            // looks one step away, so a key missing from both cannot loop.
            _otro = otro;
        }

        /// <summary>El texto tal cual esta en la tabla, o null si no esta.</summary>
        public string Crudo(string clave)
        {
            // A null key counts as absent rather than throwing, because TryGetValue would throw on
            // null.
            if (clave == null) return null;
            string t;
            return _tabla.TryGetValue(clave, out t) ? t : null;
        }

        /// <summary>Todas las claves de este idioma.</summary>
        public List<string> Claves()
        {
            // Returns a copy, so the caller can change the list without touching the table.
            return new List<string>(_tabla.Keys);
        }

        /// <summary>
        /// El texto de una clave, en este idioma. Si no esta aun, el del otro
        /// idioma precedido de la clave entre corchetes. Si no esta en
        /// ninguna, solo la clave entre corchetes. En ambos casos queda
        /// anotado en el log, si lo hay.
        /// </summary>
        /// <param name="clave">Clave con puntos: seccion.nombre</param>
        /// <param name="valores">Si los hay, sustituyen a los `{0}`, `{1}`...</param>
        public string T(string clave, params object[] valores)
        {
            // This language comes first; the fallback is only tried when the key is absent here,
            // not when its text is empty.
            string t = Crudo(clave);
            // The values are applied to whichever template is found, so both languages must use
            // the same {0}, {1}... numbering.
            if (t != null) return Formatear(t, valores);

            // The key in brackets marks the text on screen: either the whole result, or a prefix
            // to the other language's text. For example, "[banner.tls]" followed by the English
            // line.
            string caja = "[" + clave + "]";
            if (_otro != null)
            {
                string otro = _otro.Crudo(clave);
                if (otro != null)
                {
                    // An untranslated key is logged each time it is looked up, not once.
                    Anotar("texto sin traducir a '" + _codigo + "': " + clave);
                    // The fallback text gets the same values as the original template would have.
                    return caja + " " + Formatear(otro, valores);
                }
            }
            Anotar("texto que no esta en ninguna tabla: " + clave);
            // The values are dropped here; only the key is shown.
            return caja;
        }

        // Si la plantilla no cuadra con los valores, el texto a secas: lo que
        // no puede ser es que lo que mira la persona reviente.
        private static string Formatear(string plantilla, object[] valores)
        {
            // With no values the template is returned unchanged, and string.Format is not run.
            // Doubled braces such as "{{" then stay doubled.
            if (valores == null || valores.Length == 0) return plantilla;
            try
            {
                // InvariantCulture keeps numbers the same in both languages. For example, 1.5
                // prints as "1.5" even when the system culture uses a comma.
                return string.Format(CultureInfo.InvariantCulture, plantilla, valores);
            }
            catch (FormatException)
            {
                // A template that asks for {2} when only two values arrive throws FormatException.
                // The raw template is shown instead, with its placeholders still in it.
                return plantilla;
            }
        }

        // Un fallo al anotar no puede tumbar lo que se esta mostrando.
        private static void Anotar(string texto)
        {
            // With no log set through ConLog, missing texts go unrecorded.
            if (_log == null) return;
            try
            {
                // The "textos: " prefix groups these notes in the audit log.
                _log.Nota("textos: " + texto);
            }
            catch (Exception)
            {
            }
        }

        // Una clave repetida machaca la otra en silencio al armar las tablas:
        // aqui se cuentan para que se puedan ver.
        private static void Par(Dictionary<string, string> es, Dictionary<string, string> en,
                                string clave, string textoEs, string textoEn)
        {
            // A repeat is only detected through the Spanish table. Both tables are then
            // overwritten by the later pair, so the last Par for a key wins.
            if (es.ContainsKey(clave)) _repetidas.Add(clave);
            // Both languages are always written together, so both tables end up with the same set
            // of keys.
            es[clave] = textoEs;
            en[clave] = textoEn;
        }

        /// <summary>Donde dejar la nota de las claves que faltan.</summary>
        public static void ConLog(Auditoria log)
        {
            // Passing null turns recording off again.
            _log = log;
        }

        /// <summary>
        /// El escritor de los textos en un idioma: lo que no sea "en" es "es".
        /// </summary>
        public static Textos De(string codigo)
        {
            // Matching ignores case, so "EN" and "En" give English. Null, empty text or any other
            // code gives Spanish.
            return string.Equals(codigo, Idioma.EN, StringComparison.OrdinalIgnoreCase)
                ? _en : _es;
        }

        /// <summary>Fija el idioma para todo el programa, y con el lo que diga `Activa()`.</summary>
        public static void Fijar(string codigo)
        {
            // Later calls replace the choice; Activa returns whatever was set last.
            _activa = De(codigo);
        }

        /// <summary>
        /// El idioma fijado, o el del sistema si nadie lo ha fijado.
        /// </summary>
        public static Textos Activa()
        {
            // Without an explicit Fijar, the system language is asked for once and then cached;
            // later changes to it are not seen.
            if (_activa == null) _activa = De(Idioma.Elegir(null).Codigo);
            return _activa;
        }

        /// <summary>Las claves repetidas que haya habido: tiene que estar vacio.</summary>
        public static List<string> Repetidas()
        {
            // Returns a copy. An empty list means every key was added once.
            return new List<string>(_repetidas);
        }
    }
}
