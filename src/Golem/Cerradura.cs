using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Golem;

/// <summary>
/// La cerradura: con qué línea habla esta instalación y cómo.
///
/// Lo que manda: `isv` dice a qué línea pertenece y `mode` por dónde. La ranura (`slot`) y su
/// secreto solo sirven para recordar qué número era.
///
/// Si algo de aquí no es legible o no vale, la lectura se rechaza con un código y un motivo.
/// </summary>
public class Cerradura
{
    /// <summary>El nombre del fichero en la carpeta de la instalación.</summary>
    public const string FICHERO = "golem.guardian.json";

    /// <summary>La única versión que entiende. Lo que no entiende, se rechaza — no se intuye.</summary>
    public const int VERSION_ACTUAL = 1;

    /// <summary>Modo túnel: sale a buscar al portal. Lo normal. <c>Cerradura.Modo</c> recoge el valor tal cual está escrito en el JSON.</summary>
    public const string MODO_TUNEL = "tunnel";
    /// <summary>Modo directo: espera a quien llegue en el puerto.</summary>
    public const string MODO_DIRECTO = "direct";

    public const string PORTAL_POR_DEFECTO = "https://portal.example/api";

    /// <summary>Límites de los minutos de inactividad.</summary>
    public const int MINUTOS_MINIMO = 1;
    public const int MINUTOS_MAXIMO = 1440;

    /// <summary>Cadencia de sondeo al portal, en segundos.</summary>
    public const int SONDEO_POR_DEFECTO = 60;
    public const int SONDEO_MINIMO = 10;
    public const int SONDEO_MAXIMO = 3600;

    /// <summary>Minutos de cesión cuando el fichero no los declara, y su tope.</summary>
    public const int CESION_POR_DEFECTO = 5;
    public const int CESION_MAXIMO = 1440;

    /// <summary>Tope de un patrón de permitidas.</summary>
    public const int TOPE_PATRON = 64;

    // Por qué no arrancó: códigos estables que se devuelven junto al motivo legible.
    public const string RECHAZO_ILEGIBLE = "cerradura_ilegible";
    public const string RECHAZO_JSON = "cerradura_json_invalido";
    public const string RECHAZO_TIPO = "cerradura_tipo";
    public const string RECHAZO_VERSION = "cerradura_version";
    public const string RECHAZO_ISV = "cerradura_sin_isv";
    public const string RECHAZO_MODO = "cerradura_modo";
    public const string RECHAZO_ALLOW = "cerradura_allow";
    public const string RECHAZO_MINUTOS = "cerradura_idle_minutes";
    public const string RECHAZO_PORTAL = "cerradura_portal";
    public const string RECHAZO_PUERTO = "cerradura_port";
    public const string RECHAZO_SONDEO = "cerradura_poll_seconds";
    public const string RECHAZO_HOST = "cerradura_public_host";
    public const string RECHAZO_CESION = "cerradura_yield_minutes";

    /// <summary>Siempre 1; lo que trae distinto, se rechaza (<see cref="RECHAZO_VERSION"/>).</summary>
    public int Version { get; set; }

    /// <summary>El Isv al que pertenece esta instalación. Sin él no hay cerradura.</summary>
    public string Isv { get; set; }

    /// <summary>El nombre humano, solo para mostrarlo. No se compara nunca.</summary>
    public string NombreDelIsv { get; set; }

    /// <summary>Cuándo se ató.</summary>
    public string Instalada { get; set; }

    /// <summary>Quién la abrió.</summary>
    public string InstaladaPor { get; set; }

    /// <summary>El portal al que se pregunta.</summary>
    public string Portal { get; set; }

    /// <summary>Los 8 dígitos de la ranura — para recordar cuál era.</summary>
    public string Ranura { get; set; }

    /// <summary>El secreto de la ranura, sellado con DPAPI.</summary>
    public string SecretoDpapi { get; set; }

    /// <summary><see cref="MODO_TUNEL"/>: sale a buscar; <see cref="MODO_DIRECTO"/>: espera a quien llegue.</summary>
    public string Modo { get; set; }

    /// <summary>Herramientas que se pueden pedir, como patrones (<see cref="PatronValido"/>). <c>null</c> si falta: entonces no se limita nada.</summary>
    public List<string> Permitidas { get; set; }

    /// <summary>Solo lectura.</summary>
    public bool SoloLectura { get; set; }

    /// <summary>Minutos sin actividad antes de suspenderse.</summary>
    public int MinutosDeInactividad { get; set; }

    /// <summary>Minutos de cesión; 0..<see cref="CESION_MAXIMO"/>.</summary>
    public int MinutosDeCesion { get; set; }

    /// <summary>Puerto de escucha del modo directo.</summary>
    public int Puerto { get; set; }

    /// <summary>Cadencia de consulta al portal, en segundos. Default 60 s.</summary>
    public int SegundosDeSondeo { get; set; }

    /// <summary>Host que se anuncia en la línea, cuando <c>Environment.MachineName</c> no basta. Vacío es lo normal.</summary>
    public string HostPublico { get; set; }

    /// <summary>
    /// The defaults here match the ones Leer falls back on for absent keys, except Modo: Leer uses
    /// "" for a missing "mode", so a file without it fails validation, while a freshly built
    /// Cerradura is already in tunnel mode.
    /// </summary>
    public Cerradura()
    {
        Version = VERSION_ACTUAL; Isv = ""; NombreDelIsv = ""; Instalada = ""; InstaladaPor = "";
        Portal = PORTAL_POR_DEFECTO; Ranura = ""; SecretoDpapi = "";
        Modo = MODO_TUNEL; Permitidas = null; SoloLectura = false; MinutosDeInactividad = 30;
        Puerto = 8797;
        SegundosDeSondeo = SONDEO_POR_DEFECTO;
        HostPublico = "";
        MinutosDeCesion = CESION_POR_DEFECTO;
    }

    /// <summary>Lo que se declara en la línea: el host público si el operador le dio uno; si no, <c>Environment.MachineName</c>.</summary>
    public string HostDeLaLinea() =>
        string.IsNullOrWhiteSpace(HostPublico) ? Environment.MachineName : HostPublico.Trim();

    /// <summary>La ranura de 8 dígitos como la lee un técnico: <c>1234 5678</c>. Solo si tiene 8 caracteres — lo demás se deja como está.</summary>
    public static string RanuraLegible(string ranura) =>
        ranura is not null && ranura.Length == 8 ? ranura.Substring(0, 4) + " " + ranura.Substring(4) : ranura ?? "";

    /// <summary>La ruta del fichero en una carpeta dada — o relativa si la carpeta es <c>""</c>.</summary>
    public static string Ruta(string carpeta) => Path.Combine(carpeta ?? "", FICHERO);

    /// <summary>Un patrón con <c>*</c> y <c>?</c>, ≤64, con las mismas reglas que un nombre de herramienta.</summary>
    public static bool PatronValido(string patron)
    {
        // Null, empty or over 64 characters is refused before the wildcard substitution, so the
        // cap applies to the pattern as written.
        if (string.IsNullOrEmpty(patron) || patron.Length > TOPE_PATRON) return false;
        // Un patrón como "tengo_*" se lee igual que un nombre en lo que toca a caracteres y tope.
        return NombreDeTool.NombreRemotoValido(patron.Replace("*", "a").Replace("?", "a"));
    }

    /// <summary>La versión, el Isv, el modo, los permitidos, los minutos, el puerto, el sondeo, el host y el portal. <c>null</c> = válida.</summary>
    public string Validar(Textos textos, out string motivo)
    {
        // Checks run in a fixed order and only the first failure is reported, so a file with
        // several faults shows them one at a time.
        motivo = null;
        // Any version other than 1 is refused outright, including the -1 that Leer uses when
        // "version" is missing.
        if (Version != VERSION_ACTUAL) { motivo = textos.T("cerradura.version", Version, VERSION_ACTUAL); return RECHAZO_VERSION; }
        if (string.IsNullOrWhiteSpace(Isv)) { motivo = textos.T("cerradura.sin_isv"); return RECHAZO_ISV; }
        // The comparison is ordinal and case-sensitive: "Tunnel" or "DIRECT" are refused, and so
        // is null.
        if (Modo != MODO_TUNEL && Modo != MODO_DIRECTO) { motivo = textos.T("cerradura.modo", Modo ?? "", MODO_TUNEL, MODO_DIRECTO); return RECHAZO_MODO; }
        // Null means no "allow" key and no restriction. A present but empty list is refused,
        // because it is not read as "allow nothing".
        if (Permitidas is not null)
        {
            if (Permitidas.Count == 0) { motivo = textos.T("cerradura.allow_vacio"); return RECHAZO_ALLOW; }
            foreach (var patron in Permitidas)
                if (!PatronValido(patron)) { motivo = textos.T("cerradura.allow_patron", patron ?? ""); return RECHAZO_ALLOW; }
        }
        // Both bounds are inclusive: 1 and 1440 are valid, 0 and 1441 are not.
        if (MinutosDeInactividad < MINUTOS_MINIMO || MinutosDeInactividad > MINUTOS_MAXIMO)
            { motivo = textos.T("cerradura.idle_minutes", MinutosDeInactividad, MINUTOS_MINIMO, MINUTOS_MAXIMO); return RECHAZO_MINUTOS; }
        // Zero is allowed here, unlike the idle minutes, so 0..1440 inclusive.
        if (MinutosDeCesion < 0 || MinutosDeCesion > CESION_MAXIMO)
            { motivo = textos.T("cerradura.yield_minutes", MinutosDeCesion, 0, CESION_MAXIMO); return RECHAZO_CESION; }
        // The port is validated even in tunnel mode, where it is not used for listening.
        if (Puerto is < 1 or > 65535) { motivo = textos.T("cerradura.port", Puerto); return RECHAZO_PUERTO; }
        // Inclusive range, 10..3600 seconds; the default of 60 lies inside it.
        if (SegundosDeSondeo < SONDEO_MINIMO || SegundosDeSondeo > SONDEO_MAXIMO)
            { motivo = textos.T("cerradura.poll_seconds", SegundosDeSondeo, SONDEO_MINIMO, SONDEO_MAXIMO); return RECHAZO_SONDEO; }
        if (!HostValido(HostPublico))
            { motivo = textos.T("cerradura.public_host", HostPublico ?? ""); return RECHAZO_HOST; }
        // The portal goes last, so a file with both a bad host and a bad portal reports only the
        // host.
        if (!UrlValida(Portal)) { motivo = textos.T("cerradura.portal", Portal ?? ""); return RECHAZO_PORTAL; }
        return null;
    }

    /// <summary>Un nombre de host válido para el anuncio de la línea. Vacío vale: entonces se anuncia el nombre de la máquina.</summary>
    public static bool HostValido(string host)
    {
        // Empty means "announce Environment.MachineName", so it passes. Whitespace-only is not
        // empty and goes on to CheckHostName.
        if (string.IsNullOrEmpty(host)) return true;
        // 253 is the DNS limit for a full host name; longer strings are refused before parsing.
        if (host.Length > 253) return false;
        return Uri.CheckHostName(host) != UriHostNameType.Unknown;
    }

    /// <summary>
    /// Only absolute http or https URLs pass; a relative path or another scheme fails, even if it
    /// parses.
    /// </summary>
    private static bool UrlValida(string url) =>
        !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);

    /// <summary>Lee <paramref name="ruta"/>, comprueba los tipos de cada clave y valida.</summary>
    public static LecturaDeCerradura Leer(string ruta, Textos textos)
    {
        var fuera = new LecturaDeCerradura();
        // A missing file is not a rejection: Existe is false and Codigo stays null, so callers can
        // tell "not installed" apart from "installed but broken".
        if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) { fuera.Existe = false; return fuera; }
        fuera.Existe = true;

        string texto;
        try { texto = File.ReadAllText(ruta, System.Text.Encoding.UTF8); }
        catch (Exception e) { return Rechazar(fuera, RECHAZO_ILEGIBLE, textos.T("cerradura.ilegible", ruta, e.Message)); }

        // La clave repetida tampoco entra: la última nunca gana en silencio.
        var repetida = ConfiguracionMcp.ClaveRepetida(texto);
        // Duplicate keys are checked on the raw text before parsing, because JsonNode.Parse would
        // otherwise keep a single value without saying so.
        if (repetida != null) return Rechazar(fuera, RECHAZO_JSON, textos.T("cerradura.clave_repetida", repetida));

        JsonNode raiz;
        try { raiz = JsonNode.Parse(texto); }
        catch (Exception e) { return Rechazar(fuera, RECHAZO_JSON, textos.T("cerradura.json_invalido", e.Message)); }
        // A valid JSON array, string or number at the root is still refused; only an object can
        // hold the keys.
        if (raiz is not JsonObject objeto) return Rechazar(fuera, RECHAZO_JSON, textos.T("cerradura.no_es_objeto"));

        var c = new Cerradura();
        // Holds the first key whose type was wrong. Later mismatches do not overwrite it, so the
        // message names the earliest field read.
        string mal = null;
        try
        {
            // -1 for a missing version guarantees that Validar rejects a file without "version".
            c.Version = Entero(objeto, "version", -1, ref mal);
            c.Isv = Cadena(objeto, "isv", "", ref mal);
            c.NombreDelIsv = Cadena(objeto, "isv_name", "", ref mal);
            c.Instalada = Cadena(objeto, "installed", "", ref mal);
            c.InstaladaPor = Cadena(objeto, "installed_by", "", ref mal);
            c.Portal = Cadena(objeto, "portal", PORTAL_POR_DEFECTO, ref mal);
            c.Ranura = Cadena(objeto, "slot", "", ref mal);
            c.SecretoDpapi = Cadena(objeto, "slot_secret_dpapi", "", ref mal);
            // A missing "mode" reads as "", which Validar rejects, so every file must declare its
            // mode explicitly.
            c.Modo = Cadena(objeto, "mode", "", ref mal);
            c.SoloLectura = Logico(objeto, "read_only", false, ref mal);
            c.MinutosDeInactividad = Entero(objeto, "idle_minutes", 30, ref mal);
            // Si no está, el valor por defecto; si está, se valida como los demás: fuera de 0..1440 rechaza la lectura.
            c.MinutosDeCesion = Entero(objeto, "yield_minutes", CESION_POR_DEFECTO, ref mal);
            c.Permitidas = Lista(objeto, "allow", ref mal);
            c.Puerto = Entero(objeto, "port", 8797, ref mal);
            c.SegundosDeSondeo = Entero(objeto, "poll_seconds", SONDEO_POR_DEFECTO, ref mal);
            c.HostPublico = Cadena(objeto, "public_host", "", ref mal);
        }
        catch (Exception e) { return Rechazar(fuera, RECHAZO_JSON, textos.T("cerradura.json_invalido", e.Message)); }
        // Type errors are reported before validation, so a wrongly typed field is never judged on
        // its fallback value.
        if (mal != null) return Rechazar(fuera, RECHAZO_TIPO, textos.T("cerradura.tipo", mal));

        // Validar returns the code and places the human text in the out parameter.
        var codigo = c.Validar(textos, out var motivo);
        if (codigo != null) return Rechazar(fuera, codigo, motivo);

        fuera.Cerradura = c;
        return fuera;
    }

    private static LecturaDeCerradura Rechazar(LecturaDeCerradura fuera, string codigo, string motivo)
    { fuera.Codigo = codigo; fuera.Motivo = motivo; return fuera; }

    /// <summary>
    /// Returns null for an array or object under the key, so the typed readers below treat it as a
    /// type error.
    /// </summary>
    private static JsonValue Valor(JsonObject objeto, string clave) => objeto[clave] is JsonNode n ? n as JsonValue : null;

    /// <summary>
    /// Only the first offending key is kept.
    /// </summary>
    private static void Marcar(ref string mal, string clave) { if (mal == null) mal = clave; }

    private static string Cadena(JsonObject objeto, string clave, string siNoHay, ref string mal)
    {
        // A missing key and an explicit JSON null are treated the same and both give the fallback.
        if (objeto[clave] is null) return siNoHay;
        if (Valor(objeto, clave) is not { } v || !v.TryGetValue(out string x)) { Marcar(ref mal, clave); return siNoHay; }
        return x;
    }

    private static int Entero(JsonObject objeto, string clave, int siNoHay, ref string mal)
    {
        if (objeto[clave] is null) return siNoHay;
        // TryGetValue<int> fails for fractional numbers and for numbers written as strings, so
        // "30" or 30.5 are type errors, not silently coerced.
        if (Valor(objeto, clave) is not { } v || !v.TryGetValue(out int x)) { Marcar(ref mal, clave); return siNoHay; }
        return x;
    }

    private static bool Logico(JsonObject objeto, string clave, bool siNoHay, ref string mal)
    {
        if (objeto[clave] is null) return siNoHay;
        if (Valor(objeto, clave) is not { } v || !v.TryGetValue(out bool x)) { Marcar(ref mal, clave); return siNoHay; }
        return x;
    }

    private static List<string> Lista(JsonObject objeto, string clave, ref string mal)
    {
        // A missing or null "allow" returns null, which means unrestricted. This is different from
        // an empty array, which Validar rejects.
        if (objeto[clave] is null) return null;
        if (objeto[clave] is not JsonArray lista) { Marcar(ref mal, clave); return null; }
        var fijadas = new List<string>();
        foreach (var elemento in lista)
        {
            // One non-string element, including null, fails the whole list. Patterns are not
            // filtered one by one.
            if (elemento is not JsonValue v || !v.TryGetValue(out string texto))
                { Marcar(ref mal, clave); return null; }
            fijadas.Add(texto);
        }
        return fijadas;
    }

    /// <summary>La cerradura tal como se deja escrita, con las mismas claves del JSON que lee <see cref="Leer"/>.</summary>
    public string AJson()
    {
        // Keys keep the names Leer expects, so writing and then reading gives back the same
        // values.
        var objeto = new JsonObject
        {
            ["version"] = JsonValue.Create(Version),
            ["isv"] = JsonValue.Create(Isv ?? ""),
            ["isv_name"] = JsonValue.Create(NombreDelIsv ?? ""),
            ["installed"] = JsonValue.Create(Instalada ?? ""),
            ["installed_by"] = JsonValue.Create(InstaladaPor ?? ""),
            ["portal"] = JsonValue.Create(Portal ?? ""),
            ["slot"] = JsonValue.Create(Ranura ?? ""),
            ["slot_secret_dpapi"] = JsonValue.Create(SecretoDpapi ?? ""),
            ["mode"] = JsonValue.Create(Modo ?? ""),
        };
        // A null list is left out of the file, so reading it back gives null (unrestricted) rather
        // than an empty list, which would be refused.
        if (Permitidas != null)
        {
            var lista = new JsonArray();
            foreach (var patron in Permitidas) lista.Add(JsonValue.Create(patron));
            objeto["allow"] = lista;
        }
        objeto["read_only"] = JsonValue.Create(SoloLectura);
        objeto["hours"] = null;
        objeto["idle_minutes"] = JsonValue.Create(MinutosDeInactividad);
        objeto["yield_minutes"] = JsonValue.Create(MinutosDeCesion);
        objeto["port"] = JsonValue.Create(Puerto);
        objeto["poll_seconds"] = JsonValue.Create(SegundosDeSondeo);
        // An empty host is left out; Leer then reads it back as "".
        if (!string.IsNullOrEmpty(HostPublico)) objeto["public_host"] = JsonValue.Create(HostPublico);
        // Los acentos se escriben tal cual, sin escapar.
        return objeto.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>Se escribe en UTF-8 sin BOM.</summary>
    public void Escribir(string ruta)
    {
        // UTF8Encoding(false) writes no BOM, and a trailing newline is added after the JSON.
        File.WriteAllText(ruta, AJson() + Environment.NewLine, new System.Text.UTF8Encoding(false));
    }
}
