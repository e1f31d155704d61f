using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Golem;

/// <summary>
/// El cajón de los nombres de argumento que una herramienta sí conoce.
///
/// Por qué existe. Un argumento que no se conoce y se ignora en silencio da el
/// mismo resultado que si no se hubiera pedido, sin avisar. Aquí la llamada se
/// rechaza y se dice qué argumentos existen.
///
/// Qué guarda. Solo los nombres, no los tipos, leídos de <c>properties</c> en la
/// raíz del esquema. Si el esquema admite <c>additionalProperties</c>, no declara
/// <c>properties</c> o no se puede leer, el resultado es <b>no comprobable</b> y la
/// herramienta pasa sin control: un cajón medio leído sería un rechazo equivocado.
/// </summary>
public static class Argumentos
{
    /// <summary>
    /// Cuántas letras de distancia aguanta un nombre que parece haberse
    /// equivocado para sugerir el declarado.
    /// </summary>
    public const int CERCA = 2;

    /// <summary>
    /// Si el esquema dice con rigor qué argumentos acepta.
    /// </summary>
    public static bool Comprobable(string esquema)
    {
        // Comprobable and Declarados both reparse the schema on every call; a caller that needs
        // both pays for two parses.
        bool comprobable;
        Leer(esquema, out comprobable);
        return comprobable;
    }

    /// <summary>
    /// Los nombres que el esquema declara; lista vacía si no se puede leer el
    /// esquema, que es el mismo caso en que no se puede comprobar nada.
    /// </summary>
    public static List<string> Declarados(string esquema)
    {
        bool comprobable;
        return Leer(esquema, out comprobable);
    }

    /// <summary>
    /// De la llamada: los argumentos que el esquema no declara. Vacía en una
    /// llamada correcta, cuando los argumentos no son un objeto y en un esquema
    /// incomprobable: detener lo último sería rechazar llamadas válidas.
    /// </summary>
    public static List<string> Desconocidos(string esquema, JsonNode args)
    {
        bool comprobable;
        List<string> desconocidos = new List<string>();
        JsonObject obj = args as JsonObject;
        if (obj == null)
        {
            return desconocidos;
        }
        // The schema is read only after the args check, so a call whose arguments are not an
        // object never touches the schema.
        List<string> declarados = Leer(esquema, out comprobable);
        if (!comprobable)
        {
            return desconocidos;
        }
        foreach (KeyValuePair<string, JsonNode> par in obj)
        {
            // List.Contains is ordinal and case-sensitive: "Path" against a declared "path" counts
            // as unknown, and Parecido later suggests the right casing.
            if (!declarados.Contains(par.Key))
            {
                desconocidos.Add(par.Key);
            }
        }
        return desconocidos;
    }

    /// <summary>
    /// Los nombres de <c>properties</c> en la raíz del esquema. Un
    /// <c>additionalProperties</c> verdadero, la falta de <c>properties</c> o un
    /// esquema que no se puede leer dejan el resultado como no comprobable.
    /// </summary>
    private static List<string> Leer(string esquema, out bool comprobable)
    {
        List<string> nombres = new List<string>();
        comprobable = false;
        if (string.IsNullOrWhiteSpace(esquema))
        {
            return nombres;
        }
        try
        {
            JsonNode raiz = JsonNode.Parse(esquema);
            if (raiz == null)
            {
                return nombres;
            }
            // A present but non-boolean additionalProperties, such as a sub-schema object, throws
            // inside GetValue: it admits more arguments too, so it is treated as if it were true.
            JsonNode extra = raiz["additionalProperties"];
            if (extra != null)
            {
                try
                {
                    if (extra.GetValue<bool>())
                    {
                        // Admite de todo: no hay lista que comprobar, y una lista
                        // vacía sería justo el rechazo de toda llamada.
                        return nombres;
                    }
                }
                catch (Exception)
                {
                    // no es un booleano sino un esquema de los que sobran: también admite más
                    return nombres;
                }
            }
            // Only the root properties count; nested objects are never checked, so an unknown key
            // inside a nested argument passes.
            JsonObject propiedades = raiz["properties"] as JsonObject;
            if (propiedades == null)
            {
                return nombres;
            }
            foreach (KeyValuePair<string, JsonNode> par in propiedades)
            {
                nombres.Add(par.Key);
            }
            comprobable = true;
        }
        catch (Exception)
        {
            // Any parse failure clears names gathered so far, keeping the rule that a
            // non-checkable schema yields an empty list.
            nombres.Clear();
            comprobable = false;
        }
        return nombres;
    }

    /// <summary>
    /// El declarado que el modelo quiso decir: primero uno igual salvo mayúsculas
    /// y, si no lo hay, el más cercano a como mucho <see cref="CERCA"/> letras de
    /// distancia. Vacío cuando no hay nada lo bastante cerca: una sugerencia mala
    /// vale menos que ninguna.
    /// </summary>
    public static string Parecido(string escrito, List<string> declarados)
    {
        if (string.IsNullOrEmpty(escrito) || declarados == null)
        {
            return "";
        }
        foreach (string nombre in declarados)
        {
            if (string.Equals(nombre, escrito, StringComparison.OrdinalIgnoreCase))
            {
                return nombre;
            }
        }
        string mejor = "";
        // Starting at 3, one above CERCA, means only distances 0 to 2 can ever be taken; the later
        // check against CERCA repeats that bound.
        int mejorDistancia = 3;
        foreach (string nombre in declarados)
        {
            // Both sides are lowered so a case difference costs nothing: "Rut" against "path" is
            // distance 2, not 3.
            int distancia = Distancia(escrito.ToLowerInvariant(), nombre.ToLowerInvariant());
            // Strictly less keeps the first declared name on a tie, so list order decides between
            // equally close names.
            if (distancia < mejorDistancia)
            {
                mejorDistancia = distancia;
                mejor = nombre;
            }
        }
        if (mejorDistancia > CERCA)
        {
            return "";
        }
        return mejor;
    }

    /// <summary>
    /// El rechazo. El texto habla del que lo lee: no se ha hecho nada, qué era lo
    /// desconocido, qué sí existe, y qué hacer ahora.
    /// </summary>
    public static JsonNode Rechazo(List<string> desconocidos, List<string> declarados)
    {
        return Fallo.De("argumento_desconocido",
            Mensaje(desconocidos),
            QueHacer(desconocidos, declarados));
    }

    /// <summary>
    /// La situación, aparte del qué hacer para que <see cref="Rechazo"/> entregue
    /// las dos cosas por separado.
    /// </summary>
    public static string Mensaje(List<string> desconocidos)
    {
        string nombres = Entrecomillados(desconocidos);
        string verbo = "is";
        // A null or empty list still reads "is" to match the singular "That argument" from
        // Entrecomillados.
        if (desconocidos != null && desconocidos.Count > 1)
        {
            verbo = "are";
        }
        return "NOTHING WAS DONE. " + nombres + " " + verbo +
               " not an argument of this tool, and the call was refused rather than run with it dropped: " +
               "a dropped argument silently does something other than what you asked -- ask for one thing " +
               "and you get all of them, and the answer looks like a success.";
    }

    /// <summary>
    /// The suggestion is offered only for a single unknown name; with several, guessing which one
    /// maps where would be unreliable.
    /// </summary>
    public static string QueHacer(List<string> desconocidos, List<string> declarados)
    {
        string que;
        // An empty declared list here means the schema had properties with no keys, since a
        // non-checkable schema never produces a rejection.
        if (declarados == null || declarados.Count == 0)
        {
            que = "This tool takes no arguments at all.";
        }
        else
        {
            que = "This tool takes: " + string.Join(", ", declarados) + ".";
        }
        if (desconocidos != null && desconocidos.Count == 1)
        {
            string parecido = Parecido(desconocidos[0], declarados);
            if (!string.IsNullOrEmpty(parecido))
            {
                que = que + " Did you mean '" + parecido + "'?";
            }
        }
        return que + " Call again with the right name.";
    }

    private static string Entrecomillados(List<string> nombres)
    {
        if (nombres == null || nombres.Count == 0)
        {
            return "That argument";
        }
        List<string> con = new List<string>();
        foreach (string nombre in nombres)
        {
            con.Add("'" + nombre + "'");
        }
        return string.Join(", ", con);
    }

    /// <summary>
    /// La distancia de Levenshtein. Son argumentos de un puñado de caracteres:
    /// el coste da igual.
    /// </summary>
    private static int Distancia(string a, string b)
    {
        if (string.IsNullOrEmpty(a))
        {
            return string.IsNullOrEmpty(b) ? 0 : b.Length;
        }
        if (string.IsNullOrEmpty(b))
        {
            return a.Length;
        }
        // Two rows of length b+1 replace the full matrix; after each pass nueva is copied into
        // fila, so fila always holds the previous row. Example: "pth" to "path" gives 1.
        int[] fila = new int[b.Length + 1];
        int[] nueva = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++)
        {
            fila[j] = j;
        }
        for (int i = 0; i < a.Length; i++)
        {
            nueva[0] = i + 1;
            for (int j = 0; j < b.Length; j++)
            {
                int coste = a[i] == b[j] ? 0 : 1;
                int abajo = fila[j + 1] + 1;
                int lado = nueva[j] + 1;
                int diagonal = fila[j] + coste;
                int minimo = abajo;
                if (lado < minimo) { minimo = lado; }
                if (diagonal < minimo) { minimo = diagonal; }
                nueva[j + 1] = minimo;
            }
            for (int j = 0; j <= b.Length; j++)
            {
                fila[j] = nueva[j];
            }
        }
        return fila[b.Length];
    }
}
