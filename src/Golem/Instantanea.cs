namespace Golem;

/// <summary>Lo que devuelve <see cref="Instantanea.Tomar"/>.</summary>
/// <remarks>
/// <para>
/// Cuando no hay nada que respaldar (la carpeta de datos todavia no existe) no es
/// un error: es <c>Hubo()</c> en falso y <see cref="Nota"/> lo explica, para no
/// hacerle creer al llamador que hay una copia cuando no la hay.
/// </para>
/// </remarks>
public class ResultadoDeInstantanea {
    /// <summary>Donde se guardo la copia. Es <c>null</c> si no hubo nada que copiar.</summary>
    public string Ruta { get; set; }
    /// <summary>Cuantos ficheros entraron en la copia (las carpetas no se cuentan).</summary>
    public int Ficheros { get; set; }
    /// <summary>Cuantos bytes pesan esos ficheros.</summary>
    public long Bytes { get; set; }
    /// <summary>
    /// Los enlaces (reparse points) que habia en la carpeta respaldada y <i>no</i> se
    /// copiaron: no se entra a lo que apuntan.
    /// </summary>
    /// <remarks>
    /// Una junction puede apuntar a la propia carpeta que se esta copiando. Entrar en
    /// ella haria caer la copia dentro de su propia copia, y vuelta a entrar, hasta
    /// que se acaba el disco.
    /// </remarks>
    public List<string> Saltados { get; set; } = new();
    /// <summary>En lenguaje corriente, lo que paso: sirve para el registro, y para lo que veran la IA y el operario.</summary>
    public string Nota { get; set; } = "";
    /// <summary>Si no salio bien, la razon. En ese caso no hay copia.</summary>
    public string Error { get; set; }

    /// <summary>True cuando <see cref="Ruta"/> apunta a una copia real y completa.</summary>
    public bool Hubo() => !string.IsNullOrEmpty(Ruta);
}

/// <summary>
/// La copia de una carpeta que se hace <i>antes</i> de escribir en ella, para
/// poder volver atras.
/// </summary>
public static class Instantanea {

    /// <summary>Asi se llaman las copias hechas por el sistema: el usuario nunca deberia nombrar una.</summary>
    public const string PREFIJO = ".bak-";
    /// <summary>La copia se hace en <c>carpeta.bak-&lt;sello&gt;.tmp</c> y al acabar se le quita, para que una que se haya cortado a la mitad no parezca una valida.</summary>
    public const string EN_CURSO = ".tmp";
    public const string CODIGO_FALLO = "backup_fallido";

    /// <summary>La fecha y la hora, hasta el segundo, que distinguen una copia de otra.</summary>
    public static string Sello() => DateTime.Now.ToString("yyyyMMdd-HHmmss");

    public static string NombreDeCopia(string destino, string sello) => SinBarra(destino) + PREFIJO + sello;

    /// <summary>
    /// Quita los espacios y una barra final: <c>"C:\x\"</c> valdria para una ruta
    /// pero <i>no</i> para una copia que se llama como la carpeta: <c>C:\x\.bak-...</c>
    /// no significa nada.
    /// </summary>
    public static string SinBarra(string ruta) {
        if (string.IsNullOrEmpty(ruta)) return ruta;
        // Trims whitespace before stripping the separator, so "C:\x\ " also loses its final
        // backslash. A bare root such as "C:\" keeps its separator, because
        // TrimEndingDirectorySeparator never strips a root.
        return Path.TrimEndingDirectorySeparator(ruta.Trim());
    }

    /// <summary>
    /// Copia <paramref name="destino"/> entera a su lado, con el sello en el nombre,
    /// si la carpeta existe.
    /// </summary>
    /// <param name="destino">La carpeta de la que se quiere una copia antes de tocarla.</param>
    public static ResultadoDeInstantanea Tomar(string destino) {
        ResultadoDeInstantanea r = new();
        string carpeta = SinBarra(destino);
        if (string.IsNullOrWhiteSpace(carpeta)) { r.Error = "no folder to back up was given"; return r; }
        // Una carpeta que aun no existe no es un fallo: la copia viene antes de
        // escribir, y la primera escritura es la que la crea.
        if (!Directory.Exists(carpeta)) {
            r.Nota = $"there was nothing to back up: '{carpeta}' does not exist yet";
            return r;
        }
        // The stamp has one-second resolution, so a second backup of the same folder within the
        // same second takes the next free number after it and the first copy is kept.
        string sello = Sello();
        string copia = NombreDeCopia(carpeta, sello);
        for (int n = 2; Directory.Exists(copia); n++) copia = NombreDeCopia(carpeta, sello + "-" + n);
        string aMedias = copia + EN_CURSO;
        try {
            // Si ya hay una copia a medias de la misma carpeta, de un intento que se
            // topo con algo en medio, se deshace: nunca se mezclan las dos.
            Borrar(aMedias);
            // Copies into the ".tmp" name first, so a copy that stops halfway never carries the
            // final name that Hubo() trusts.
            Copiar(carpeta, aMedias, r);
            // Una copia antigua con el mismo nombre, aunque no deberia darse:
            // por si acaso, porque renombrar encima de una carpeta que ya existe no se puede.
            Borrar(copia);
            // The rename is the last step. Only after it succeeds are Ruta and Nota set, so a
            // failure anywhere before leaves Hubo() false.
            Directory.Move(aMedias, copia);
            r.Ruta = copia;
            r.Nota = $"a copy of '{carpeta}' was made before anything was touched";
            if (r.Saltados.Count > 0)
                r.Nota += $". {r.Saltados.Count} link(s) were NOT walked into: see 'skipped'";
        } catch (Exception e) {
            // Removes the partial copy and zeroes the counters, because Ficheros and Bytes may
            // already count files that were copied before the exception.
            Borrar(aMedias);
            r.Ruta = null; r.Ficheros = 0; r.Bytes = 0;
            r.Error = e.Message;
        }
        return r;
    }

    /// <summary>Borra una carpeta entera si la hay. Que no se pueda no es un fallo.</summary>
    public static void Borrar(string carpeta) {
        // Errors are swallowed on purpose, so a cleanup inside the catch in Tomar can never throw
        // over the original error.
        try { if (Directory.Exists(carpeta)) Directory.Delete(carpeta, recursive: true); }
        catch (Exception) { }
    }

    private static void Copiar(string origen, string destino, ResultadoDeInstantanea r) {
        Directory.CreateDirectory(destino);
        foreach (string fichero in Directory.EnumerateFiles(origen)) {
            // Links are recorded in Saltados rather than followed. This applies to files as well
            // as folders.
            if (Manifiesto.EsEnlace(fichero)) { r.Saltados.Add(fichero); continue; }
            string copia = Path.Combine(destino, Path.GetFileName(fichero));
            File.Copy(fichero, copia, overwrite: true);
            r.Ficheros++;
            // Bytes are measured on the copy, not the source, so the total reflects what actually
            // landed on disk.
            r.Bytes += new FileInfo(copia).Length;
        }
        foreach (string carpeta in Directory.EnumerateDirectories(origen)) {
            if (Manifiesto.EsEnlace(carpeta)) { r.Saltados.Add(carpeta); continue; }
            // Recurses with no depth limit. Only the reparse-point check above keeps a junction
            // loop from recursing forever.
            Copiar(carpeta, Path.Combine(destino, Path.GetFileName(carpeta)), r);
        }
    }

    /// <summary>El resultado en JSON, para que lo lea la herramienta y no un texto que haya que interpretar.</summary>
    public static System.Text.Json.Nodes.JsonObject AJson(ResultadoDeInstantanea r, string raiz) {
        System.Text.Json.Nodes.JsonObject o = new();
        // The root is reported through SinBarra, so it matches the base name the backup was
        // derived from.
        o["path"] = System.Text.Json.Nodes.JsonValue.Create(SinBarra(raiz));
        if (r.Hubo()) o["backup"] = System.Text.Json.Nodes.JsonValue.Create(r.Ruta);
        else o["backup"] = null;
        o["files"] = System.Text.Json.Nodes.JsonValue.Create(r.Ficheros);
        o["bytes"] = System.Text.Json.Nodes.JsonValue.Create(r.Bytes);
        o["note"] = System.Text.Json.Nodes.JsonValue.Create(r.Nota ?? "");
        System.Text.Json.Nodes.JsonArray saltados = new();
        foreach (string x in r.Saltados) saltados.Add(System.Text.Json.Nodes.JsonValue.Create(x));
        o["skipped"] = saltados;
        return o;
    }
}
