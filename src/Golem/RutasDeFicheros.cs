/*
 * Serves file transfers to and from this machine over HTTP on one path: PUT writes a file, GET
 * reads one or lists a folder. A whole upload is streamed into a uniquely named .tmp file next to
 * the target, checked against the announced length and an optional SHA-256, and only then renamed
 * over the target. When the request carries 'offset', the pieces are instead appended to a
 * '.golem-partial' file and moved onto the target once a request marked 'final' passes the hash
 * check. Reads can also be split by offset and length. The only shared state is the audit sink and
 * the replaceable free-space probe, and Registrar has to run before either route answers.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Talvivio.Mcp.Server;
using System.Security.Cryptography;

namespace Golem;

/// <summary>
/// The handlers keep everything about a request in locals, so one instance carries no per-request
/// state beyond the audit sink and the free-space probe.
/// </summary>
public class RutasDeFicheros
{
    public const string RUTA = "/files";
    /// <summary>
    /// This is 524,288,000 bytes. It is handed to the PUT route as its body limit and advertised by
    /// Capacidades, so a client can tell when to split a file into offset pieces.
    /// </summary>
    public const long MAX_SUBIDA = 500L * 1024 * 1024;
    /// <summary>
    /// It carries the lowercase hex SHA-256 of the whole file. Whole downloads always send it, but
    /// ranged downloads send it only when 'hash' is asked for.
    /// </summary>
    public const string CABECERA_SHA = "X-Golem-Sha256";
    /// <summary>
    /// It is sent on ranged downloads with the full file length, while Content-Length gives only
    /// the length of this piece.
    /// </summary>
    public const string CABECERA_TAMANO = "X-Golem-Size";
    /// <summary>
    /// Appended to the target path to name the file where offset pieces gather, and also used as
    /// the pattern when stale partials are swept.
    /// </summary>
    public const string SUFIJO_PARCIAL = ".golem-partial";
    /// <summary>
    /// It comes back with status 409 together with 'partial_bytes', the offset the client has to
    /// resume from.
    /// </summary>
    public const string CODIGO_DESFASE = "offset_mismatch";
    public const int MAX_LISTADO = 20_000;
    /// <summary>
    /// It is used both when the free-space check runs before writing and when an IOException
    /// carries one of the HResult values below.
    /// </summary>
    public const string CODIGO_SIN_SITIO = "disk_full";
    /// <summary>
    /// EsDiscoLleno compares exception HResults against these two values. They are written as hex
    /// above int.MaxValue, so the cast needs 'unchecked'.
    /// </summary>
    const int HRESULT_DISCO_LLENO = unchecked((int)0x80070070);
    const int HRESULT_DISCO_LLENO_2 = unchecked((int)0x80070027);
    /// <summary>
    /// It may be null, and Anotar then records nothing.
    /// </summary>
    Auditoria _log;
    /// <summary>
    /// Partials whose last write is older than this many days are deleted from the folder whenever
    /// an offset upload starts at 0 there.
    /// </summary>
    public const int DIAS_DE_UN_PARCIAL = 7;

    /// <summary>
    /// Hueco libre, en bytes, en la unidad donde está una ruta. Inyectable: la prueba de que un fichero
    /// no cabe no puede llenar un disco de verdad.
    /// </summary>
    public Func<string, long> Libres { get; set; }

    public RutasDeFicheros(Auditoria log)
    {
        _log = log;
        // This is the default probe. Replacing the property changes every space check in
        // SubirAsync and SubirTrozoAsync, since both go through LibresPara.
        Libres = (ruta) => LibresEn(ruta);
    }

    /// <summary>
    /// Bytes libres de la unidad donde vive una ruta. En una unidad de red, la unidad de la máquina del
    /// agente no dice nada de dónde va a caer el fichero, y -1 ("no lo sé") evita un rechazo absurdo.
    /// </summary>
    public static long LibresEn(string ruta)
    {
        try
        {
            // GetFullPath resolves a relative path against the process's current directory before
            // the root is taken. A UNC root starts with two backslashes and is reported as
            // unknown.
            var raiz = Path.GetPathRoot(Path.GetFullPath(ruta));
            if (string.IsNullOrEmpty(raiz) || raiz.StartsWith(@"\\")) return -1;
            return new DriveInfo(raiz).AvailableFreeSpace;
        }
        catch (Exception) { return -1; }
    }

    /// <summary>
    /// Fallo ordenado de escribir <paramref name="hacenFalta"/> bytes donde falta lo que hace falta;
    /// null si de sobra. Se mira ANTES de escribir haciendo falta los bytes, no cuando el disco ya
    /// devolvió el fallo, que avisa en el cuarto de los escritos y deja un fichero a medias.
    /// </summary>
    JsonNode SinSitio(string ruta, long hacenFalta)
    {
        // A length of zero or less is never rejected. An unknown free space (-1) is not rejected
        // either. With 100 bytes free and 200 needed, the result is disk_full with the reason "it
        // needs 200 bytes and its drive has 100 free".
        if (hacenFalta <= 0) return null;
        long libres = LibresPara(ruta);
        if (libres < 0 || libres >= hacenFalta) return null;
        return FalloSinSitio(ruta, Porque(hacenFalta, libres));
    }

    long LibresPara(string ruta)
    {
        // A probe that throws counts as unknown, just like one that returns -1.
        try { return Libres(ruta); }
        catch (Exception) { return -1; }
    }

    static string Porque(long hacenFalta, long libres)
        => $"it needs {hacenFalta.ToString(CultureInfo.InvariantCulture)} bytes and its drive has {libres.ToString(CultureInfo.InvariantCulture)} free";

    static JsonNode FalloSinSitio(string ruta, string porque)
        => FalloSinSitio(ruta, porque, "");

    /// <summary>
    /// delParcial is appended to the hint. It carries QuitarParcial's sentence for offset uploads
    /// and stays empty for whole uploads.
    /// </summary>
    static JsonNode FalloSinSitio(string ruta, string porque, string delParcial)
        => Golem.Fallo.De(CODIGO_SIN_SITIO,
            $"'{ruta}' does not fit on the remote disk: {porque}.",
            "Free space on that drive of the remote machine, or pick a path on another drive. " +
            "Whatever file was there is still whole." + delParcial);

    /// <summary>
    /// Tira el trozo cortado de un fichero que no va a terminar de llegar, y anota que se ha tirado: si
    /// no, quien se quedó sin disco espera encontrarse unos bytes a los que poder agarrarse y releer.
    /// </summary>
    static string QuitarParcial(string parcial)
    {
        try
        {
            // An empty string means there is nothing to add, so the hint stays as it was.
            if (!File.Exists(parcial)) return "";
            long estaban = new FileInfo(parcial).Length;
            File.Delete(parcial);
            // A partial of zero bytes is deleted without any mention, because it gave back no
            // space.
            if (estaban == 0) return "";
            return $" The pieces already uploaded ({estaban.ToString(CultureInfo.InvariantCulture)} bytes) were removed " +
                   "to give that space back: the next call for that file starts over from the first byte.";
        }
        catch (Exception)
        {
            return $" The pieces already uploaded are still in '{parcial}' and could not be removed: delete that file " +
                   "to get its space back.";
        }
    }

    /// <summary>
    /// El error de disco lleno, reconocido por su número y no por el texto: el mensaje de Windows cambia
    /// con el idioma de la máquina, y esto tiene que dar el mismo código en la de un inglés y en la de un
    /// español.
    /// </summary>
    static bool EsDiscoLleno(Exception ex)
        => ex.HResult == HRESULT_DISCO_LLENO || ex.HResult == HRESULT_DISCO_LLENO_2;

    /// <summary>
    /// Only the PUT route gets the MAX_SUBIDA body limit, and the GET route is added with no
    /// options.
    /// </summary>
    public void Registrar(HttpTransport transporte)
    {
        var opciones = new McpRouteOptions { MaxCuerpoBytes = MAX_SUBIDA };
        transporte.AddRoute("PUT", RUTA, (ctx) => SubirAsync(ctx), opciones);
        transporte.AddRoute("GET", RUTA, (ctx) => BajarAsync(ctx));
    }

    // --- escribir -------------------------------------------------------------------------------

    async Task SubirAsync(HttpContext ctx)
    {
        var ruta = Parametro(ctx, "path");
        var invalida = RutaInvalida(ruta);
        if (invalida != null) { await Fallo(ctx, 400, invalida); return; }

        var desde = Parametro(ctx, "offset");
        // The mere presence of 'offset' switches the request to piecewise mode. Parsing the offset
        // happens in SubirTrozoAsync.
        if (desde != null) { await SubirTrozoAsync(ctx, ruta, desde); return; }

        // This is taken before anything is written, so 'existed' in the reply describes the target
        // as it was before the upload.
        var existia = File.Exists(ruta);
        string copia = null;
        string temporal = null;
        long bytes = 0;

        // ContentLength is null when the body has no declared length, for example with chunked
        // transfer encoding. In that case both the space check and the short-body check are
        // skipped.
        var anunciado = ctx.Request.ContentLength;
        if (anunciado != null)
        {
            var sinSitio = SinSitio(ruta, anunciado.Value);
            if (sinSitio != null) { await Fallo(ctx, 507, sinSitio); return; }
        }

        try
        {
            var carpeta = Path.GetDirectoryName(ruta);
            if (!string.IsNullOrEmpty(carpeta) && !Directory.Exists(carpeta)) Directory.CreateDirectory(carpeta);

            // The temp file sits in the target's own folder, and eight hex characters from a GUID
            // keep concurrent uploads of the same target apart.
            temporal = ruta + ".golem-" + Guid.NewGuid().ToString("N")[..8] + ".tmp";
            using (var destino = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await ctx.Request.Body.CopyToAsync(destino);
                await destino.FlushAsync();
                bytes = destino.Length;
            }

            var sha = Sha256De(temporal);
            // A short body is caught here. If 1000 bytes were announced and 600 arrived, the temp
            // file is deleted, the target is untouched and the reply is 500.
            if (anunciado != null && bytes != anunciado.Value)
            {
                Borrar(temporal);
                await Fallo(ctx, 500, Golem.Fallo.De("escritura_fallida",
                    $"Only {bytes.ToString(CultureInfo.InvariantCulture)} of the {anunciado.Value.ToString(CultureInfo.InvariantCulture)} bytes " +
                    $"of '{ruta}' reached the disk. The file that was there has NOT been touched.",
                    "Check the free space on that drive of the remote machine, and call again for that file."));
                return;
            }

            var esperado = Parametro(ctx, "sha256");
            // The expected hash is trimmed and compared case-insensitively, because Sha256De
            // always yields lowercase hex.
            if (esperado != null && !string.Equals(esperado.Trim(), sha, StringComparison.OrdinalIgnoreCase))
            {
                Borrar(temporal);
                await Fallo(ctx, 409, Golem.Fallo.De("hash_no_cuadra",
                    $"'{ruta}' arrived different: expected {esperado.Trim()}, got {sha}. The file that was there has NOT been touched.",
                    "Call again for that file. If it happens again, something between the two machines is changing it."));
                return;
            }

            // 'backup' defaults to true and only matters when the target existed before. The
            // string Escritor.Copiar returns becomes 'backup' in the reply.
            if (existia && Bandera(ctx, "backup", true)) copia = Escritor.Copiar(ruta);

            // File.Move without overwrite throws if the destination exists, so the old file is
            // deleted first. Between these two calls the target briefly does not exist.
            if (File.Exists(ruta)) File.Delete(ruta);
            File.Move(temporal, ruta);

            var cuerpo = new JsonObject();
            cuerpo["path"] = ruta;
            cuerpo["bytes"] = bytes;
            cuerpo["sha256"] = sha;
            cuerpo["existed"] = existia;
            cuerpo["backup"] = copia == null ? null : JsonValue.Create(copia);
            Anotar("files.put", ruta, bytes, sha);
            await Json(ctx, 200, cuerpo);
        }
        catch (UnauthorizedAccessException ex)
        {
            // temporal is still null when the failure came before it was named, and in that case
            // Borrar finds nothing to delete.
            Borrar(temporal);
            await Fallo(ctx, 403, Golem.Fallo.De("acceso_denegado", $"No permission to write to '{ruta}': {ex.Message}",
                "Check 'elevated' in host_info, or pick a folder the agent can write to."));
        }
        catch (IOException ex)
        {
            Borrar(temporal);
            // Both IOException branches answer 507. A full disk gets the disk_full code, and any
            // other IOException gets escritura_fallida.
            if (EsDiscoLleno(ex))
                await Fallo(ctx, 507, FalloSinSitio(ruta, ex.Message.TrimEnd('.')));
            else
                await Fallo(ctx, 507, Golem.Fallo.De("escritura_fallida", $"Could not write '{ruta}': {ex.Message}",
                "Almost always a full disk, or the file held open by another process. " +
                "Whatever file was there is still whole: this writes a .tmp and renames it at the end."));
        }
        catch (Exception ex)
        {
            Borrar(temporal);
            await Fallo(ctx, 500, Golem.Fallo.De("escritura_fallida", $"Could not write '{ruta}': {ex.Message}",
                "Check the path with file_info."));
        }
    }

    async Task SubirTrozoAsync(HttpContext ctx, string ruta, string desdeTexto)
    {
        // NumberStyles.None rejects signs, separators and inner spaces, so "-5" or "1,000" get a
        // 400. The Trim only drops surrounding whitespace.
        if (!long.TryParse(desdeTexto.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var desde))
        {
            await Fallo(ctx, 400, Golem.Fallo.Invalido("offset", desdeTexto, "has to be a whole number of bytes, 0 or more"));
            return;
        }

        var parcial = ruta + SUFIJO_PARCIAL;
        var ultimo = Bandera(ctx, "final", false);
        long total = 0;

        var trozo = ctx.Request.ContentLength;
        if (trozo != null)
        {
            // This check is against the size of this piece alone, not the whole file. When space
            // is short, the partial is removed to give back its bytes, so the client has to
            // restart at offset 0.
            var libres = LibresPara(ruta);
            if (libres >= 0 && libres < trozo.Value)
            {
                await Fallo(ctx, 507, FalloSinSitio(ruta, Porque(trozo.Value, libres), QuitarParcial(parcial)));
                return;
            }
        }

        try
        {
            var carpeta = Path.GetDirectoryName(ruta);
            if (!string.IsNullOrEmpty(carpeta) && !Directory.Exists(carpeta)) Directory.CreateDirectory(carpeta);

            var modo = FileMode.OpenOrCreate;
            // Offset 0 opens the partial with FileMode.Create, which truncates whatever an earlier
            // attempt left behind.
            if (desde == 0)
            {
                modo = FileMode.Create;
                // Es el primer trozo: se aprovecha para tirar los parciales viejos de la misma carpeta.
                foreach (var viejo in LimpiarParcialesViejos(carpeta, DIAS_DE_UN_PARCIAL))
                    Anotar("files.partial_removed", viejo, 0, "");
            }

            // En exclusiva: dos PUT parciales del mismo fichero a la vez no pueden mezclar sus trozos.
            using (var destino = await AbrirEnExclusivaAsync(parcial, modo))
            {
                // This is the number of bytes already gathered. With 4096 held, a piece at offset
                // 4096 is appended, while one at 8192 gets a 409 with partial_bytes 4096. A
                // partial that did not exist yet opens empty, so any offset above 0 gets
                // partial_bytes 0. Offset 0 skips the check because Create has just emptied the
                // file.
                var estaba = destino.Length;
                if (desde > 0 && estaba != desde)
                {
                    var desfase = Golem.Fallo.Cuerpo(CODIGO_DESFASE,
                        $"The partial upload of '{ruta}' holds {estaba} bytes, and this piece was meant to go at byte {desde}.",
                        "Send again from partial_bytes. With 0 it starts over.");
                    desfase["partial_bytes"] = estaba;
                    await Json(ctx, 409, desfase);
                    return;
                }

                // Seeking to the end makes the piece append after the bytes that are already
                // there.
                destino.Seek(0, SeekOrigin.End);
                await ctx.Request.Body.CopyToAsync(destino);
                await destino.FlushAsync();
                // total is the partial's length after this piece, which is the next offset the
                // client should send.
                total = destino.Length;
            }

            if (!ultimo)
            {
                // Sin 'final', no hay nada más que contestar.
                var cuerpo = new JsonObject();
                cuerpo["path"] = ruta;
                cuerpo["partial_bytes"] = total;
                await Json(ctx, 200, cuerpo);
                return;
            }

            // Es el último: el parcial vuelve a leerse entero para comprobarlo.
            var sha = Sha256De(parcial);
            var esperado = Parametro(ctx, "sha256");
            if (esperado != null && !string.Equals(esperado.Trim(), sha, StringComparison.OrdinalIgnoreCase))
            {
                // A hash mismatch deletes the partial, so the next attempt has to begin at offset
                // 0.
                Borrar(parcial);
                await Fallo(ctx, 409, Golem.Fallo.De("hash_no_cuadra",
                    $"'{ruta}' was put together different: expected {esperado.Trim()}, got {sha}. " +
                    $"The file that was there has NOT been touched.",
                    "Call again for that file: it starts over from the first byte."));
                return;
            }

            var existia = File.Exists(ruta);
            string copia = null;
            if (existia && Bandera(ctx, "backup", true)) copia = Escritor.Copiar(ruta);

            // Passing true as the overwrite argument replaces an existing target in this one call,
            // with no separate delete.
            File.Move(parcial, ruta, true);

            var cuerpo2 = new JsonObject();
            cuerpo2["path"] = ruta;
            cuerpo2["bytes"] = total;
            cuerpo2["sha256"] = sha;
            cuerpo2["existed"] = existia;
            cuerpo2["backup"] = copia == null ? null : JsonValue.Create(copia);
            Anotar("files.put", ruta, total, sha);
            await Json(ctx, 200, cuerpo2);
        }
        catch (UnauthorizedAccessException ex)
        {
            // This failure leaves the partial in place. Only the disk-full branch below removes
            // it.
            await Fallo(ctx, 403, Golem.Fallo.De("acceso_denegado", $"No permission to write to '{ruta}': {ex.Message}",
                "Check 'elevated' in host_info, or pick a folder the agent can write to."));
        }
        catch (IOException ex)
        {
            if (EsDiscoLleno(ex))
                await Fallo(ctx, 507, FalloSinSitio(ruta, ex.Message.TrimEnd('.'), QuitarParcial(parcial)));
            else
                await Fallo(ctx, 507, Golem.Fallo.De("escritura_fallida", $"Could not write '{ruta}': {ex.Message}",
                    "Almost always a full disk, or the file held open by another process. " +
                    $"Whatever file was there is still whole: the pieces gather in '{parcial}' and only replace it at the end."));
        }
        catch (Exception ex)
        {
            await Fallo(ctx, 500, Golem.Fallo.De("escritura_fallida", $"Could not write '{ruta}': {ex.Message}",
                "Check the path with file_info."));
        }
    }

    /// <summary>
    /// Abre para escribir en exclusiva. Si el proceso de antes no ha soltado el fichero todavía, la
    /// IOException no es un fallo de verdad sino el cierre por dentro llegando tarde: se espera
    /// un poco y se vuelve a intentar.
    /// </summary>
    public static async Task<FileStream> AbrirEnExclusivaAsync(string ruta, FileMode modo)
    {
        // There are up to 20 attempts. Each of the first 19 IOExceptions waits 250 ms, which comes
        // to about 4.75 s, and the 20th is rethrown. Any other exception type propagates at once.
        for (var intento = 1; intento <= 20; intento++)
        {
            try { return new FileStream(ruta, modo, FileAccess.Write, FileShare.None); }
            catch (IOException) { if (intento >= 20) throw; }
            await Task.Delay(250);
        }
        return new FileStream(ruta, modo, FileAccess.Write, FileShare.None);
    }

    /// <summary>
    /// Limpieza perezosa: al empezar un fichero nuevo se tiran los parciales de la misma carpeta que nadie
    /// ha tocado en <paramref name="dias"/> días.
    /// </summary>
    public static List<string> LimpiarParcialesViejos(string carpeta, int dias)
    {
        var borrados = new List<string>();
        try
        {
            if (string.IsNullOrEmpty(carpeta) || !Directory.Exists(carpeta)) return borrados;
            // Files last written at or after this UTC cutoff are kept. With dias 7, only files
            // untouched for more than seven days are deleted.
            var antigüedad = DateTime.UtcNow.AddDays(-dias);
            // Only the folder itself is searched, not its subfolders. A failure on one file is
            // swallowed, and only paths that were really deleted are returned for auditing.
            foreach (var fichero in Directory.EnumerateFiles(carpeta, "*" + SUFIJO_PARCIAL))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(fichero) >= antigüedad) continue;
                    File.Delete(fichero);
                    borrados.Add(fichero);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return borrados;
    }

    public static void Borrar(string ruta)
    {
        // Any failure is swallowed, so cleanup on an error path never replaces the error being
        // reported.
        try { if (File.Exists(ruta)) File.Delete(ruta); }
        catch (Exception) { }
    }

    public static JsonObject Capacidades()
    {
        var capacidades = new JsonObject();
        // A GET with caps=1 returns these two values, telling a client that offset pieces are
        // accepted and how large one body may be.
        capacidades["chunks"] = true;
        capacidades["max_body_bytes"] = MAX_SUBIDA;
        return capacidades;
    }

    // --- leer -----------------------------------------------------------------------------------

    async Task BajarAsync(HttpContext ctx)
    {
        // This is checked before the path, so a capabilities request needs no 'path' at all.
        if (Bandera(ctx, "caps", false)) { await Json(ctx, 200, Capacidades()); return; }

        var ruta = Parametro(ctx, "path");
        var invalida = RutaInvalida(ruta);
        if (invalida != null) { await Fallo(ctx, 400, invalida); return; }

        // 'list' is checked before the folder or file existence checks, and ListarAsync reports a
        // missing folder itself.
        if (Bandera(ctx, "list", false)) { await ListarAsync(ctx, ruta); return; }

        if (Directory.Exists(ruta))
        {
            await Fallo(ctx, 400, Golem.Fallo.De("ruta_invalida", $"'{ruta}' is a FOLDER, not a file.",
                "To see what is inside, repeat with list=1. To bring the whole thing over, " +
                "the proxy does it file by file with golem_pull."));
            return;
        }
        if (!File.Exists(ruta))
        {
            await Fallo(ctx, 404, Golem.Fallo.De("ruta_no_existe", $"'{ruta}' does not exist.",
                "Check the path with file_info."));
            return;
        }

        // Un 'offset' lo pide por trozos.
        var desde = Parametro(ctx, "offset");
        if (desde != null) { await BajarTramoAsync(ctx, ruta, desde); return; }

        try
        {
            // The hash is read in a separate pass before streaming, so the file is read twice. The
            // header has to be set before any body bytes are written.
            var sha = Sha256De(ruta);
            using (var origen = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength = origen.Length;
                ctx.Response.Headers[CABECERA_SHA] = sha;

                var cuantos = origen.Length;
                await origen.CopyToAsync(ctx.Response.Body);
                Anotar("files.get", ruta, cuantos, sha);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            await Fallo(ctx, 403, Golem.Fallo.De("acceso_denegado", $"No permission to read '{ruta}': {ex.Message}",
                "Check 'elevated' in host_info."));
        }
        catch (Exception ex)
        {
            await Fallo(ctx, 500, Golem.Fallo.De("lectura_fallida", $"Could not read '{ruta}': {ex.Message}",
                "If another process holds it open exclusively, close it and try again."));
        }
    }

    async Task BajarTramoAsync(HttpContext ctx, string ruta, string desdeTexto)
    {
        if (!long.TryParse(desdeTexto.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var desde))
        {
            await Fallo(ctx, 400, Golem.Fallo.Invalido("offset", desdeTexto, "has to be a whole number of bytes, 0 or more"));
            return;
        }

        // Without 'length', the piece runs to the end of the file.
        var hasta = long.MaxValue;
        var largo = Parametro(ctx, "length");
        if (largo != null && !long.TryParse(largo.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out hasta))
        {
            await Fallo(ctx, 400, Golem.Fallo.Invalido("length", largo, "has to be a whole number of bytes, 0 or more"));
            return;
        }

        try
        {
            using (var origen = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var total = origen.Length;
                // An offset equal to the length is allowed and yields an empty body. Only an
                // offset past the end gets a 416.
                if (desde > total)
                {
                    await Fallo(ctx, 416, Golem.Fallo.De("argumento_invalido",
                        $"'{ruta}' has {total} bytes, and the piece was asked from byte {desde}.",
                        "The file got shorter since the transfer began: start it over without resume."));
                    return;
                }

                // With a total of 1000, an offset of 800 and a length of 500, 200 bytes are sent.
                var cuantos = Math.Min(hasta, total - desde);
                var sha = "";

                // El sha del fichero entero sólo se calcula cuando se pide con 'hash'.
                if (Bandera(ctx, "hash", false))
                {
                    sha = Sha256De(ruta);
                    ctx.Response.Headers[CABECERA_SHA] = sha;
                }

                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = "application/octet-stream";
                // 'Size' anuncia el fichero entero, aunque sólo venga el tramo.
                ctx.Response.ContentLength = cuantos;
                ctx.Response.Headers[CABECERA_TAMANO] = total.ToString(CultureInfo.InvariantCulture);

                origen.Seek(desde, SeekOrigin.Begin);
                await CopiarTramoAsync(origen, ctx.Response.Body, cuantos);

                // El 'files.get' del registro sólo cuando llega el último trozo: con 10 trozos de una
                // descarga, 10 líneas iguales no dicen nada e hinchan el fichero.
                if (desde + cuantos >= total) Anotar("files.get", ruta, total, sha);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            await Fallo(ctx, 403, Golem.Fallo.De("acceso_denegado", $"No permission to read '{ruta}': {ex.Message}",
                "Check 'elevated' in host_info."));
        }
        catch (Exception ex)
        {
            await Fallo(ctx, 500, Golem.Fallo.De("lectura_fallida", $"Could not read '{ruta}': {ex.Message}",
                "If another process holds it open exclusively, close it and try again."));
        }
    }

    /// <summary>
    /// Copia el tramo que se pide de un fichero: sin llevar ese fichero entero en memoria, que el trozo
    /// está pensado precisamente para ficheros que no caben ahí.
    /// </summary>
    public static async Task CopiarTramoAsync(Stream origen, Stream destino, long cuantos)
    {
        // The buffer is 81,920 bytes. The int cast is bounded by the buffer length, and the loop
        // stops early if the source ends before 'cuantos' is used up.
        var buffer = new byte[81920];
        while (cuantos > 0)
        {
            var leidos = await origen.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, cuantos));
            if (leidos <= 0) break;
            await destino.WriteAsync(buffer, 0, leidos);
            cuantos -= leidos;
        }
    }

    async Task ListarAsync(HttpContext ctx, string carpeta)
    {
        if (!Directory.Exists(carpeta))
        {
            await Fallo(ctx, 404, Golem.Fallo.De("ruta_no_existe", $"The folder '{carpeta}' does not exist.",
                "Check the path with file_info."));
            return;
        }

        var conHash = Bandera(ctx, "hash", false);
        var ficheros = new JsonArray();
        var cortado = false;

        try
        {
            var raiz = Path.GetFullPath(carpeta);
            var visto = 0;
            // The walk is recursive, and every entry's path is made relative to the resolved root.
            foreach (var fichero in Directory.EnumerateFiles(raiz, "*", SearchOption.AllDirectories))
            {
                // The limit is checked before adding a file. With 20,001 files, 20,000 are listed
                // and 'truncated' becomes true, but with exactly 20,000 it stays false.
                if (visto >= MAX_LISTADO) { cortado = true; break; }
                // If the client has gone away, the method returns without writing any reply.
                if (ctx.RequestAborted.IsCancellationRequested) return;

                var item = new JsonObject();
                item["path"] = Relativa(raiz, fichero);
                var info = new FileInfo(fichero);
                item["size"] = info.Length;
                item["modified"] = info.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture);
                // With 'hash', every file is read in full, so a large folder takes much longer to
                // list.
                if (conHash) item["sha256"] = Sha256De(fichero);
                ficheros.Add(item);
                visto++;
            }

            var cuerpo = new JsonObject();
            cuerpo["root"] = raiz;
            cuerpo["files"] = ficheros;
            cuerpo["count"] = ficheros.Count;
            cuerpo["truncated"] = cortado;
            if (cortado) cuerpo["message"] =
                $"There are more than {MAX_LISTADO} files: the list comes back CUT SHORT. Ask for the subfolders separately.";
            await Json(ctx, 200, cuerpo);
        }
        catch (UnauthorizedAccessException ex)
        {
            await Fallo(ctx, 403, Golem.Fallo.De("acceso_denegado", $"No permission to walk '{carpeta}': {ex.Message}",
                "Check 'elevated' in host_info."));
        }
        catch (Exception ex)
        {
            await Fallo(ctx, 500, Golem.Fallo.De("listado_fallido", $"Could not walk '{carpeta}': {ex.Message}",
                "Check the path with file_info."));
        }
    }

    // --- comunes --------------------------------------------------------------------------------

    public static string Relativa(string raiz, string ruta)
    {
        var completa = Path.GetFullPath(ruta);
        // The trailing separator keeps sibling folders that share a prefix from matching. A path
        // outside the root keeps its full form, while C:\Foo\a\b.txt under C:\Foo becomes
        // "a/b.txt".
        var prefijo = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Con el separador al final: "C:/Foobar" no cuenta como dentro de "C:/Foo".
        if (completa.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
            completa = completa[(Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar).Length + 1)..];
        return completa.Replace('\\', '/');
    }

    public static string Sha256De(string ruta)
    {
        using var origen = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(origen);
        // The result is 64 lowercase hex characters, which is the form every comparison and header
        // here expects.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static JsonNode RutaInvalida(string ruta) => ToolsDelAgente.RutaInvalida(ruta);

    static string Parametro(HttpContext ctx, string nombre)
    {
        var valor = ctx.Request.Query[nombre].ToString();
        // An empty or whitespace value counts as absent, so 'path=' behaves as if no path were
        // sent.
        return string.IsNullOrWhiteSpace(valor) ? null : valor;
    }

    static bool Bandera(HttpContext ctx, string nombre, bool porDefecto)
    {
        var valor = Parametro(ctx, nombre);
        if (valor == null) return porDefecto;
        var v = valor.Trim().ToLowerInvariant();
        // Any other value counts as false, including "0" and "no". So 'backup=no' turns off the
        // copy, and only a missing flag gets the default.
        return v == "1" || v == "true" || v == "si" || v == "yes";
    }

    static Task Json(HttpContext ctx, int codigo, JsonNode cuerpo)
    {
        ctx.Response.StatusCode = codigo;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        return ctx.Response.WriteAsync(cuerpo.ToJsonString(), Encoding.UTF8);
    }

    /// <summary>
    /// Los fallos llevan el mismo cuerpo de error que las otras rutas: el proxy reconoce 'code' y 'detail'
    /// en cualquier respuesta, y un texto suyo se tragaba el motivo y el rpc_code.
    /// </summary>
    static Task Fallo(HttpContext ctx, int codigo, JsonNode cuerpo)
    {
        JsonNode salida = cuerpo;
        // When the body has a 'content' array, the JSON in its first element's text is sent in its
        // place, so the client gets the inner error object rather than the wrapper around it.
        if (cuerpo is JsonObject o && o["content"] != null)
        {
            var texto = o["content"][0]?["text"];
            if (texto != null) salida = JsonNode.Parse(texto.GetValue<string>());
        }
        return Json(ctx, codigo, salida);
    }

    void Anotar(string que, string ruta, long bytes, string sha)
    {
        if (_log == null) return;
        // A line reads, for example, "files.put C:\x.bin 1024B sha256=…". The sha is empty when it
        // was not computed.
        _log.Nota($"{que} {ruta} {bytes}B sha256={sha}");
    }
}
