/*
 * Plans and reports a resumable file copy that must fit inside a per-call time budget. Listar
 * walks a folder, or DeJson reads a listing, into a list filtered by include and exclude glob
 * patterns and sorted ordinally. DesdeDonde then drops what an earlier call already finished,
 * using the token that Resume builds and EnVuelo parses, and AJson turns the Movido tally into the
 * reply. The budget lives in the static _segundos, set from the environment at load or by
 * FijarPresupuesto. CableDeTrozos and TijeraDeTrozo give an HTTP client whose sockets a timer can
 * tear down mid-chunk, and RitmoDeTrozos keeps the measured rate used to size chunks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Golem;

public class FicheroAMover
{
    public string Relativa { get; set; }
    public long Bytes { get; set; }
    public string Origen { get; set; }
    public string Pega { get; set; }

    /// <summary>
    /// Origen and Pega start as empty strings rather than null, so callers can read them before
    /// anything fills them in.
    /// </summary>
    public FicheroAMover(string relativa, long bytes)
    {
        this.Relativa = relativa;
        this.Bytes = bytes;
        this.Origen = "";
        this.Pega = "";
    }
}

public class Movido
{
    public int Ficheros { get; set; }
    public long Bytes { get; set; }
    public int Saltados { get; set; }
    public int Identicos { get; set; }
    public JsonArray Fallidos { get; set; }
    public bool Terminado { get; set; }
    public string Continuar { get; set; }
    public string Nota { get; set; }
    public string Parcial { get; set; }

    /// <summary>
    /// The defaults describe a finished run with nothing to resume, so a run that stops early must
    /// set Terminado to false and give Continuar a token.
    /// </summary>
    public Movido()
    {
        this.Fallidos = new JsonArray();
        this.Terminado = true;
        this.Continuar = null;
    }
}

public static class Transferencia
{
    public const int SEGUNDOS_POR_DEFECTO = 30;
    public const string VARIABLE = "GOLEM_MAX_CALL_SECONDS";
    public const int SEGUNDOS_MAXIMOS = 240;
    /// <summary>
    /// Holds the seconds per call, shared by every caller through MsDeTrabajoPorDefecto.
    /// </summary>
    private static int _segundos;

    public const int MS_DE_TRABAJO = 200000;

    public const int CADA_FICHEROS = 50;
    public const long CADA_BYTES = 50L * 1024 * 1024;

    public const string SEPARADOR_DE_TROZO = "|";

    static Transferencia()
    {
        _segundos = PorLaVariable();
    }

    // El presupuesto se lee de la variable GOLEM_MAX_CALL_SECONDS; fuera de 1..240 vale el
    // defecto. Uno particular se fija con FijarPresupuesto.
    public static int PorLaVariable()
    {
        return PorLaVariable(SEGUNDOS_POR_DEFECTO);
    }

    /// <summary>
    /// Only a whole number from 1 to 240 after trimming is taken: " 45 " gives 45, while "0",
    /// "300", "abc" or an unset variable all give porDefecto. Any exception while reading the
    /// environment also falls back to porDefecto.
    /// </summary>
    public static int PorLaVariable(int porDefecto)
    {
        try
        {
            var crudo = Environment.GetEnvironmentVariable(VARIABLE);
            int s;
            if (!string.IsNullOrWhiteSpace(crudo) && int.TryParse(crudo.Trim(), out s) && s >= 1 && s <= SEGUNDOS_MAXIMOS)
            {
                return s;
            }
        }
        catch (Exception)
        {
        }
        return porDefecto;
    }

    public static void FijarPresupuesto(int segundos)
    {
        // Zero or negative values are ignored and the previous budget stays in place, and no upper
        // cap is applied here.
        if (segundos > 0)
        {
            _segundos = segundos;
        }
    }

    public static int MsDeTrabajoPorDefecto()
    {
        // Plazos.Techo() bounds the configured seconds before they are turned into milliseconds.
        return MsDeTrabajo(_segundos, Plazos.Techo());
    }

    public static int MsDeTrabajo(int segundos, int techo)
    {
        // Takes the smaller of the two and scales it, so segundos 30 with techo 20 gives 20000 ms.
        return Math.Min(segundos, techo) * 1000;
    }

    public static List<string> ExcluidosPorDefecto()
    {
        var lista = new List<string>();
        lista.Add("node_modules");
        lista.Add(".git");
        return lista;
    }

    // Manda solo si no hay otros: --incluir manda sobre esto.
    public static bool Excluida(string relativa, List<string> patrones)
    {
        return CasaAlguno(relativa, patrones);
    }

    public static bool CasaAlguno(string relativa, List<string> patrones)
    {
        // A null or empty pattern list matches nothing, so with no patterns no file is excluded.
        if (patrones == null || patrones.Count == 0 || string.IsNullOrEmpty(relativa))
        {
            return false;
        }
        var conBarras = relativa.Replace('\\', '/');
        var componentes = conBarras.Split('/');
        foreach (var crudo in patrones)
        {
            if (string.IsNullOrWhiteSpace(crudo))
            {
                continue;
            }
            // Backslashes become slashes and trailing slashes are removed, so "build/" becomes
            // "build" and is then matched per component rather than as a path.
            var patron = crudo.Trim().Replace('\\', '/').TrimEnd('/');
            if (patron.Length == 0)
            {
                continue;
            }
            if (patron.Contains("/"))
            {
                if (Casa(conBarras, patron))
                {
                    return true;
                }
                continue;
            }
            foreach (var componente in componentes)
            {
                if (Casa(componente, patron))
                {
                    return true;
                }
            }
        }
        return false;
    }

    // * cualquier cadena y ? un caracter, sin distinguir mayusculas: en Windows el caso no
    // importa y un "*.log" que no pillara "B.LOG" mentiria en el incluir y en el excluir por igual.
    public static bool Casa(string texto, string patron)
    {
        // A pattern with no wildcards is compared as plain text, ignoring case, without building a
        // regex.
        if (patron.IndexOf('*') < 0 && patron.IndexOf('?') < 0)
        {
            return string.Equals(texto, patron, StringComparison.OrdinalIgnoreCase);
        }
        var rex = new StringBuilder();
        rex.Append('^');
        for (var i = 0; i < patron.Length; i++)
        {
            var c = patron[i];
            if (c == '*')
            {
                rex.Append(".*");
                continue;
            }
            if (c == '?')
            {
                rex.Append('.');
                continue;
            }
            // Every other character is escaped, so "*.log" becomes "^.*\.log$" and the dot only
            // matches a literal dot.
            rex.Append(Regex.Escape(c.ToString()));
        }
        rex.Append('$');
        return Regex.IsMatch(texto, rex.ToString(), RegexOptions.IgnoreCase);
    }

    public static List<FicheroAMover> Listar(string carpeta, List<string> patrones)
    {
        int fueraPorIncluir;
        return Listar(carpeta, patrones, null, out fueraPorIncluir);
    }

    // Las dos cuentas son indispensables: si somos nosotros quien no deja llegar un fichero, hay que decirlo y que se decida.
    public static List<FicheroAMover> Listar(string carpeta, List<string> patrones, List<string> incluir, out int fueraPorIncluir)
    {
        int fueraPorExcluir;
        return Listar(carpeta, patrones, incluir, out fueraPorIncluir, out fueraPorExcluir);
    }

    public static List<FicheroAMover> Listar(string carpeta, List<string> patrones, List<string> incluir, out int fueraPorIncluir, out int fueraPorExcluir)
    {
        var lista = new List<FicheroAMover>();
        var raiz = Path.GetFullPath(carpeta);
        fueraPorIncluir = 0;
        fueraPorExcluir = 0;
        // Walks every file under the full root path at any depth, and each kept file's size is
        // read from disk here.
        foreach (var ruta in Directory.EnumerateFiles(raiz, "*", SearchOption.AllDirectories))
        {
            var relativa = RutasDeFicheros.Relativa(raiz, ruta);
            // Files ending in the partial suffix are skipped before any pattern is applied, so
            // they are never listed and never counted in either tally.
            if (EsParcial(relativa))
            {
                continue;
            }
            // El incluir antes que el excluir.
            if (incluir != null && !CasaAlguno(relativa, incluir))
            {
                fueraPorIncluir += 1;
                continue;
            }
            else
            {
                // A file that passes the include list can still be dropped here by an exclude
                // pattern, and is then counted in fueraPorExcluir.
                if (Excluida(relativa, patrones))
                {
                    fueraPorExcluir += 1;
                    continue;
                }
            }
            lista.Add(new FicheroAMover(relativa, new FileInfo(ruta).Length));
        }
        // Ordenado ordinal, el mismo con que se compara despues en "desde": uno cultural no
        // casa con el.
        lista.Sort(delegate (FicheroAMover a, FicheroAMover b) { return string.CompareOrdinal(a.Relativa, b.Relativa); });
        return lista;
    }

    public static List<FicheroAMover> DeJson(JsonNode arbol, List<string> patrones)
    {
        int fueraPorIncluir;
        return DeJson(arbol, patrones, null, out fueraPorIncluir);
    }

    public static List<FicheroAMover> DeJson(JsonNode arbol, List<string> patrones, List<string> incluir, out int fueraPorIncluir)
    {
        var lista = new List<FicheroAMover>();
        fueraPorIncluir = 0;
        if (arbol == null)
        {
            return lista;
        }
        // Expects an object shaped like {"files":[{"path":..., "size":...}]}; a null tree or a
        // missing "files" array gives an empty list.
        var files = arbol["files"] as JsonArray;
        if (files == null)
        {
            return lista;
        }
        foreach (var crudo in files)
        {
            var objeto = crudo as JsonObject;
            // Entries that are not objects or have no "path" are skipped silently.
            if (objeto == null || objeto["path"] == null)
            {
                continue;
            }
            var path = objeto["path"].GetValue<string>();
            if (EsParcial(path))
            {
                continue;
            }
            // El mismo trato que en Listar: el que queda fuera del incluir se cuenta para
            // decirlo, no se calla como si no existiera.
            if (incluir != null && !CasaAlguno(path, incluir))
            {
                fueraPorIncluir++;
                continue;
            }
            // Excluded entries are dropped without being counted, unlike in Listar.
            if (Excluida(path, patrones))
            {
                continue;
            }
            long bytes = 0;
            // A missing "size" is taken as 0 bytes.
            if (objeto["size"] != null)
            {
                bytes = objeto["size"].GetValue<long>();
            }
            lista.Add(new FicheroAMover(path, bytes));
        }
        lista.Sort(delegate (FicheroAMover a, FicheroAMover b) { return string.CompareOrdinal(a.Relativa, b.Relativa); });
        return lista;
    }

    public static List<FicheroAMover> DesdeDonde(List<FicheroAMover> todos, string continuar)
    {
        // With no token, the whole list is still pending.
        if (string.IsNullOrWhiteSpace(continuar))
        {
            return todos;
        }
        long desde;
        string sigue;
        var medio = EnVuelo(continuar, out sigue, out desde);
        // A plain token such as "a/b.txt" keeps only the files that sort strictly after it. An
        // in-flight token such as "a/b.txt|1024" also keeps "a/b.txt" itself, and only its name is
        // used in this comparison.
        string relativa = medio ? sigue : continuar.Trim();
        var pendientes = new List<FicheroAMover>();
        foreach (var f in todos)
        {
            var cmp = string.CompareOrdinal(f.Relativa, relativa);
            // El que iba por la mitad sigue: se retoma por el byte. Ordinal
            // como en el orden del listado.
            if (cmp > 0 || (medio && cmp == 0))
            {
                pendientes.Add(f);
            }
        }
        return pendientes;
    }

    public static string Resume(string relativa, long desde)
    {
        // Invariant culture keeps the offset as plain digits with no group separators, so
        // "a/b.txt" at 1024 becomes "a/b.txt|1024", which EnVuelo can read back.
        return relativa + SEPARADOR_DE_TROZO + desde.ToString(CultureInfo.InvariantCulture);
    }

    public static bool EnVuelo(string continuar, out string relativa, out long desde)
    {
        relativa = null;
        desde = 0;
        if (string.IsNullOrWhiteSpace(continuar))
        {
            return false;
        }
        var direccion = continuar.Trim();
        // The last separator is used, so a "|" inside the path stays part of the name.
        var sep = direccion.LastIndexOf(SEPARADOR_DE_TROZO);
        if (sep < 0)
        {
            return false;
        }
        long bytes;
        // NumberStyles.None rejects signs, spaces and decimals, so "x|-5" or "x|abc" count as
        // plain names, not in-flight tokens.
        if (!long.TryParse(direccion.Substring(sep + 1), NumberStyles.None, CultureInfo.InvariantCulture, out bytes))
        {
            return false;
        }
        relativa = direccion.Substring(0, sep);
        desde = bytes;
        return true;
    }

    public static bool EsParcial(string relativa)
    {
        // The suffix is compared ignoring case.
        return relativa != null && relativa.EndsWith(RutasDeFicheros.SUFIJO_PARCIAL, StringComparison.OrdinalIgnoreCase);
    }

    public static string Unir(string raiz, string relativa)
    {
        // El relativo es relativo: barra suelta delante no lo convierte en absoluto.
        var rel = (relativa ?? "").Replace('/', '\\').TrimStart('\\');
        if (string.IsNullOrEmpty(raiz))
        {
            return rel;
        }
        return raiz.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + rel;
    }

    public static string Sha256De(string ruta)
    {
        return RutasDeFicheros.Sha256De(ruta);
    }

    public static JsonObject Fallo(string relativa, string motivo)
    {
        var fallo = new JsonObject();
        fallo["path"] = relativa;
        fallo["reason"] = motivo;
        return fallo;
    }

    public static JsonObject AJson(Movido hecho, string origen, string destino)
    {
        var jo = new JsonObject();
        jo["from"] = origen;
        jo["to"] = destino;
        jo["files"] = hecho.Ficheros;
        jo["bytes"] = hecho.Bytes;
        jo["skipped"] = hecho.Saltados;
        // "already_there" appears only when at least one file was found identical, and "note" only
        // when one was set.
        if (hecho.Identicos > 0)
        {
            jo["already_there"] = hecho.Identicos;
        }
        // The Fallidos array itself is attached as the "failed" value of the result.
        jo["failed"] = hecho.Fallidos;
        jo["done"] = hecho.Terminado;
        if (!string.IsNullOrEmpty(hecho.Nota))
        {
            jo["note"] = hecho.Nota;
        }

        if (hecho.Terminado)
        {
            // Un null y no quitar el campo: quien consume la respuesta lee resume siempre.
            jo["resume"] = null;
        }
        else
        {
            // An unfinished result carries the resume token, any partial detail and an instruction
            // telling the caller to repeat the call with that token.
            jo["resume"] = hecho.Continuar;
            if (!string.IsNullOrEmpty(hecho.Parcial))
            {
                jo["partial"] = hecho.Parcial;
            }
            jo["instruction"] = "There are files left. Call the SAME tool again with the same arguments plus resume=" + hecho.Continuar + " -- it picks up where it stopped. This is not an error and there is nothing to fix: it is the per-call time limit.";
        }
        return jo;
    }
}

public class RitmoDeTrozos
{
    /// <summary>
    /// Keeps what has been learned about sending in chunks across calls: whether the rate is known,
    /// whether chunking is on, bytes per millisecond, the chunk size, consecutive cuts, and the
    /// cable used.
    /// </summary>
    public bool Sabido { get; set; }
    public bool Trozos { get; set; }
    public double BytesPorMs { get; set; }
    public int Trozo { get; set; }
    public int CortesSeguidos { get; set; }
    public CableDeTrozos Cable { get; set; }
    public RitmoDeTrozos()
    {
    }

    public long MsPara(long bytes)
    {
        // An unknown or zero rate gives 0, so callers cannot read a time estimate from it.
        if (BytesPorMs <= 0)
        {
            return 0;
        }
        // Rounds up: 1000 bytes at 3 bytes per ms is 333.3, so 334 ms.
        return (long)Math.Ceiling(bytes / BytesPorMs);
    }
}

public class CableDeTrozos
{
    public HttpClient Cliente { get; private set; }

    /// <summary>
    /// Every socket this client opened and that may still be live, guarded by a lock because
    /// connects and Cortar can run on different threads.
    /// </summary>
    private List<Socket> _sockets;

    public int Conexiones { get; private set; }

    /// <summary>
    /// How many sockets the last Cortar closed.
    /// </summary>
    public int UltimoCorte { get; private set; }

    // pin = la huella SHA-256 del certificado del servidor; si viene, el certificado se
    // compara con ella.
    public CableDeTrozos(string pin)
    {
        _sockets = new List<Socket>();
        var manejador = new SocketsHttpHandler();
        // The client's own connect callback creates the sockets, which lets Cortar reach and close
        // them directly.
        manejador.ConnectCallback = (c, t) => new ValueTask<Stream>(ConectarAsync(c, t));
        var huella = Talvivio.Mcp.Http.NormalizeFingerprint(pin);
        if (huella.Length > 0)
        {
            // When a pin is given, the server certificate is accepted only if its fingerprint
            // equals the normalized pin, whatever errors the chain check reported. With no pin,
            // the handler's default validation applies.
            manejador.SslOptions.RemoteCertificateValidationCallback = (_, cert, _, _) =>
                cert != null && string.Equals(Talvivio.Mcp.Http.Fingerprint(new X509Certificate2(cert)), huella, StringComparison.Ordinal);
        }
        Cliente = new HttpClient(manejador);
        // No client timeout, so a request ends only when it completes, its token is cancelled, or
        // Cortar closes its socket.
        Cliente.Timeout = Timeout.InfiniteTimeSpan;
    }

    // Cierra de golpe todas las conexiones abiertas.
    public void Cortar()
    {
        Socket[] viejos;
        lock (this._sockets)
        {
            // The list is copied and cleared inside the lock, and the sockets are closed outside
            // it, so a connect that is waiting on the lock is not held up by the closes.
            viejos = this._sockets.ToArray();
            this._sockets.Clear();
        }
        this.UltimoCorte = viejos.Length;
        foreach (var s in viejos)
        {
            try
            {
                // With the zero linger set at connect, closing with 0 aborts the connection at
                // once instead of waiting to flush pending data.
                s.Close(0);
            }
            catch (Exception)
            {
            }
        }
    }

    private async Task<Stream> ConectarAsync(SocketsHttpConnectionContext c, CancellationToken ct)
    {
        var nuevo = new Socket(SocketType.Stream, ProtocolType.Tcp);
        try
        {
            nuevo.NoDelay = true;
            // Disables Nagle's algorithm and sets a zero linger, so small writes go out without
            // delay and closing drops the connection immediately.
            nuevo.LingerState = new LingerOption(true, 0);
            await nuevo.ConnectAsync(c.DnsEndPoint, ct);
        }
        catch
        {
            // A socket that failed to connect is disposed and never enters the list.
            nuevo.Dispose();
            throw;
        }
        lock (this._sockets)
        {
            // Los que ya no estan conectados salen de la lista.
            this._sockets.RemoveAll(x => !x.Connected);
            this._sockets.Add(nuevo);
            Conexiones++;
        }
        // The stream owns the socket, so disposing the stream also closes it.
        return new NetworkStream(nuevo, true);
    }
}

public class TijeraDeTrozo : IDisposable
{
    private CableDeTrozos _cable;

    private CancellationTokenSource _corte;

    private Timer _reloj;

    public bool Disparada { get; private set; }

    public CancellationToken Token
    {
        get
        {
            return this._corte.Token;
        }
    }

    /// <summary>
    /// The token is linked to ct, so an outer cancellation also shows through Token. The one-shot
    /// timer fires once after ms milliseconds.
    /// </summary>
    public TijeraDeTrozo(CableDeTrozos cable, CancellationToken ct, int ms)
    {
        this._cable = cable;
        this._corte = CancellationTokenSource.CreateLinkedTokenSource(ct);
        this._reloj = new Timer(delegate (object? o) { this.Disparar(); }, null, ms, Timeout.Infinite);
    }

    /// <summary>
    /// Closing the sockets first makes reads and writes already in progress fail at once.
    /// Cancelling afterwards stops anything still waiting on the token. Disparada is set only here,
    /// which lets a caller tell this cut from an outer cancellation.
    /// </summary>
    private void Disparar()
    {
        this.Disparada = true;
        try
        {
            this._cable.Cortar();
        }
        catch (Exception)
        {
        }
        try
        {
            this._corte.Cancel();
        }
        catch (Exception)
        {
        }
    }

    public void Dispose()
    {
        try
        {
            // The timer is disposed before the token source it cancels.
            this._reloj.Dispose();
            this._corte.Dispose();
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Outcome of one transfer step: the result, whether it finished, the count reached so far against
/// the total, and the number of chunks used.
/// </summary>
public class TramoMovido
{
    public JsonNode Resultado { get; set; }

    public bool Terminado { get; set; }

    public long Llevamos { get; set; }

    public long Total { get; set; }

    public int Trozos { get; set; }

    public TramoMovido()
    {
    }
}
