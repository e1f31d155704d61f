using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

namespace Golem;

/// <summary>
/// Publica como herramienta cada script del manifiesto, con el esquema de los
/// parametros que el script declara.
/// </summary>
public class ToolsDeScripts {

    private Manifiesto _manifiesto;
    private Powershell _ps;
    private string _cwd;
    // El permiso: en solo lectura no se publica ningun script.
    private Permiso _permiso;
    // Donde corren los scripts. Se puede poner desde fuera; si no, se crea al primer uso.
    private Trabajos _trabajos;
    private readonly object _candado = new();

    public ToolsDeScripts(Manifiesto manifiesto, Powershell ps, string cwd)
        : this(manifiesto, ps, cwd, null) { }

    public ToolsDeScripts(Manifiesto manifiesto, Powershell ps, string cwd, Permiso permiso) {
        _manifiesto = manifiesto; _ps = ps; _cwd = cwd; _permiso = permiso;
    }

    /// <summary>
    /// Los trabajos de este registro. Si no se han puesto, se crean al primer uso,
    /// sin permiso propio.
    /// </summary>
    public Trabajos Trabajos { get => RegistroDeTrabajos(); set => _trabajos = value; }

    private Trabajos RegistroDeTrabajos() {
        // Lazy creation under the lock, so concurrent tool calls share one Trabajos instead of
        // each creating its own.
        lock (_candado) { return _trabajos ??= new Trabajos(_ps, null); }
    }

    /// <summary>Registra una tool por cada script del gdp. Devuelve cuantas.</summary>
    public int Registrar(McpServer servidor, Auditoria log) {
        if (_manifiesto == null) return 0;
        // In read-only mode no script tools are registered at all, and the method reports zero.
        if (_permiso != null && _permiso.SoloLectura) return 0;
        foreach (ScriptPublicado pieza in _manifiesto.Scripts) {
            ToolAuditada.Registrar(servidor, log, pieza.Nombre,
                Descripcion(pieza), Esquema(pieza),
                (args, ct) => EjecutarAsync(pieza, args, ct), _permiso);
        }
        // Returns the manifest count, which assumes every registration above succeeded.
        return _manifiesto.Scripts.Count;
    }

    public static string Descripcion(ScriptPublicado pieza) {
        StringBuilder sb = new();
        sb.Append(pieza.Sinopsis ?? "(no description)");
        if (!string.IsNullOrWhiteSpace(pieza.Descripcion)) { sb.Append(" "); sb.Append(pieza.Descripcion); }
        sb.Append(" (script '").Append(pieza.Fichero).Append("' on this machine)");
        return sb.ToString();
    }

    /// <summary>El esquema de argumentos: <i>solo</i> lo que el script declara, cada uno con su tipo.</summary>
    public static string Esquema(ScriptPublicado pieza) {
        JsonObject propiedades = new();
        JsonArray obligatorios = new();
        foreach (ParametroDeScript p in pieza.Parametros) {
            JsonObject campo = new();
            // The JSON schema type comes from the script's declaration. Montar later relies on
            // these same strings ("integer", "number", "boolean", anything else is a string) to
            // pick a converter.
            campo["type"] = p.Tipo;
            if (!string.IsNullOrWhiteSpace(p.Ayuda)) campo["description"] = p.Ayuda;
            propiedades[p.Nombre] = campo;
            if (p.Obligatorio) obligatorios.Add(p.Nombre);
        }
        JsonObject esquema = new();
        esquema["type"] = "object";
        esquema["properties"] = propiedades;
        // The "required" key is left out entirely when nothing is mandatory, instead of emitting
        // an empty array.
        if (obligatorios.Count > 0) esquema["required"] = obligatorios;
        return esquema.ToJsonString();
    }

    // -- ejecucion ------------------------------------------------------------

    public async Task<JsonNode> EjecutarAsync(ScriptPublicado pieza, JsonNode args, CancellationToken ct) {
        string guion;
        JsonNode mal = Montar(pieza, args, out guion);
        if (mal != null) return mal;

        try {
            Encargo encargo = await Trabajos.CorrerYEsperarAsync(guion, _cwd, Trabajos.TOPE_ESPERA, ct);
            // On a timeout, whatever stdout and stderr were captured so far are attached to the
            // error body, so the caller can see how far the script got.
            if (encargo.Motivo == "plazo") {
                Ejecucion parcial = encargo.Job.AEjecucion();
                JsonObject cuerpoPlazo = Fallo.Cuerpo("timeout", $"'{pieza.Fichero}' did not finish within {Trabajos.TOPE_ESPERA} s, and its process tree was killed.",
                    "Look at what it managed to print. If the script takes longer by design, it should start the work and return rather than sit there waiting.");
                cuerpoPlazo["stdout"] = parcial.Stdout; cuerpoPlazo["stderr"] = parcial.Stderr; cuerpoPlazo["duration_ms"] = parcial.DuracionMs;
                return McpToolResult.ErrorJson(cuerpoPlazo);
            }
            return ToolsDelAgente.RespuestaDeEncargo(encargo, Trabajos.TOPE_ESPERA, pieza.Ruta);
        } catch (ArranqueFallido no) {
            return Fallo.De("powershell_no_arranca",
                $"PowerShell could not be started: {no.Message}",
                $"Check that '{no.Interprete}' is on this machine's PATH.");
        }
    }

    /// <summary>
    /// El guion que ejecutara PowerShell: <c>&amp; ruta -Parametro valor</c>, cada
    /// valor por <c>Manifiesto.Entrecomillar</c> y cerrando en <c>exit $LASTEXITCODE</c>.
    /// Devuelve el fallo si los argumentos no valen, o <c>null</c> si el guion salio.
    /// </summary>
    /// <remarks>
    /// La herramienta declara cada parametro con su tipo (<see cref="Esquema"/>), asi
    /// que la llamada llega tecleada: un booleano llega como true/false, un numero como
    /// numero, y lo demas como cadena.
    /// </remarks>
    public static JsonNode Montar(ScriptPublicado pieza, JsonNode args, out string guion) {
        guion = null;
        string valor;
        // Lo que el script no declara no se le pasa: se devuelve como fallo.
        JsonNode desconocido = Desconocido(pieza, args);
        // Unknown names are checked before anything is built, so a call with an extra argument
        // never runs the script even if all required arguments are present.
        if (desconocido != null) return desconocido;

        StringBuilder sb = new();
        // The script path is quoted like any other value, so spaces in the path cannot split the
        // command.
        sb.Append("& ").Append(Manifiesto.Entrecomillar(pieza.Ruta));

        foreach (ParametroDeScript p in pieza.Parametros) {
            JsonNode nodo = Dado(args, p.Nombre);
            // An argument sent as explicit JSON null counts as missing, because Dado returns that
            // null value unchanged.
            if (nodo == null) {
                // Si falta uno obligatorio se le dice a quien llamo, en vez de dejar
                // que PowerShell se quede esperando a que se lo den.
                if (!p.Obligatorio) continue;
                return Fallo.De("falta_argumento",
                    $"'{p.Nombre}' is missing, and this script always asks for it.",
                    $"Call again, including '{p.Nombre}'. The ones it takes are: {Nombres(pieza)}.");
            }

            if (EsSwitch(p)) {
                // En PowerShell un switch se pone o no se pone, no se le pasa
                // valor. $false es no ponerlo.
                string logico;
                // Only the out value decides whether the switch is added. The return value is used
                // only to detect that the argument was not a boolean.
                string leido = Logico(nodo, p, out logico);
                if (leido == null) return MalTipo(pieza, p, nodo);
                if (logico == "$true") sb.Append(" -").Append(p.Nombre);
                continue;
            }

            if (!Valor(nodo, p, out valor)) return MalTipo(pieza, p, nodo);
            sb.Append(" -").Append(p.Nombre);
            sb.Append(" ").Append(valor);
        }

        // exit $LASTEXITCODE goes on its own line so the script's exit code becomes PowerShell's
        // own. Without it, the process would report only whether the last command succeeded.
        sb.AppendLine();
        sb.Append("exit $LASTEXITCODE");
        guion = sb.ToString();
        return null;
    }

    /// <summary>
    /// El fallo por el primer argumento que no esta entre los que el script declara,
    /// o <c>null</c> si todos lo estan.
    /// </summary>
    public static JsonNode Desconocido(ScriptPublicado pieza, JsonNode args) {
        // A non-object args value (null or an array) is not rejected here. Montar then treats
        // every parameter as absent.
        if (!(args is JsonObject raiz)) return null;
        foreach (KeyValuePair<string, JsonNode> par in raiz) {
            bool declarado = false;
            foreach (ParametroDeScript p in pieza.Parametros)
                if (string.Equals(p.Nombre, par.Key, StringComparison.OrdinalIgnoreCase)) { declarado = true; break; }
            if (!declarado) return Fallo.De("argumento_desconocido",
                $"'{pieza.Nombre}' has no parameter called '{par.Key}'.",
                $"The ones it takes are: {Nombres(pieza)}. Nothing it does not declare is passed on: what is left over is usually a mix-up with another tool.");
        }
        return null;
    }

    private static JsonNode MalTipo(ScriptPublicado pieza, ParametroDeScript p, JsonNode nodo) {
        return Fallo.Invalido(p.Nombre, Crudo(nodo),
            $"has to be {p.Tipo} (that is how '{pieza.Fichero}' declares it)");
    }

    /// <summary>La lista de lo que el script acepta, con cuales son obligatorios, para un mensaje que sirva.</summary>
    public static string Nombres(ScriptPublicado pieza) {
        // This list is placed inside English messages, yet the labels "ninguno" and
        // "(obligatorio)" are Spanish.
        if (pieza.Parametros.Count == 0) return "ninguno";
        List<string> partes = new();
        foreach (ParametroDeScript p in pieza.Parametros)
            partes.Add(p.Nombre + (p.Obligatorio ? " (obligatorio)" : ""));
        return string.Join(", ", partes);
    }

    // -- valores tipados ------------------------------------------------------

    /// <summary>
    /// El argumento con ese nombre, sin distinguir mayusculas: PowerShell no se
    /// distingue tampoco (<c>-kind</c> y <c>-Kind</c> son el mismo), y un <c>kind</c>
    /// que llegue en el JSON tiene que valer para <c>-Kind</c> del script.
    /// </summary>
    public static JsonNode Dado(JsonNode args, string nombre) {
        if (!(args is JsonObject raiz)) return null;
        foreach (KeyValuePair<string, JsonNode> par in raiz)
            if (string.Equals(par.Key, nombre, StringComparison.OrdinalIgnoreCase)) return par.Value;
        return null;
    }

    /// <summary>Si el script declara el parametro como <c>[switch]</c>.</summary>
    public static bool EsSwitch(ParametroDeScript p) {
        string t = (p.TipoPs ?? "").Trim().ToLowerInvariant();
        return t == "switch" || t == "switchparameter";
    }

    /// <summary>
    /// El valor PowerShell de un argumento segun el tipo que declara el script.
    /// Devuelve false si el argumento no es de ese tipo.
    /// </summary>
    public static bool Valor(JsonNode nodo, ParametroDeScript p, out string fuera) {
        fuera = null;
        switch (p.Tipo) {
            case "integer": return Entero(nodo, out fuera);
            case "number":  return Numero(nodo, out fuera);
            case "boolean": return Logico(nodo, p, out fuera) != null;
            default: {
                string texto = Cadena(nodo);
                if (texto == null) return false;
                fuera = Manifiesto.Entrecomillar(texto);
                return true;
            }
        }
    }

    /// <summary>Solo lo que el llamador mando como cadena: un numero donde se espera una ruta suele ser un despiste, y suele salir muy caro despues.</summary>
    public static string Cadena(JsonNode nodo) {
        if (nodo == null) return null;
        // The value kind is checked before GetValue, so a JSON number or boolean is rejected
        // rather than converted into text.
        try { return nodo.GetValueKind() != System.Text.Json.JsonValueKind.String ? null : nodo.GetValue<string>(); }
        catch (Exception) { return null; }
    }

    /// <summary>Entero de verdad: un <c>2.5</c> no es un puerto.</summary>
    public static bool Entero(JsonNode nodo, out string fuera) {
        fuera = null;
        if (nodo == null) return false;
        long valor;
        try {
            switch (nodo.GetValueKind()) {
                case System.Text.Json.JsonValueKind.Number:
                    // The number's raw JSON text is parsed, so 2.5 or 1e3 fails Integer style and
                    // is rejected. A value beyond the long range also fails.
                    if (!long.TryParse(nodo.ToJsonString(), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out valor)) return false;
                    break;
                case System.Text.Json.JsonValueKind.String:
                    // A numeric string such as "42" is accepted as an integer. Surrounding
                    // whitespace is allowed by NumberStyles.Integer.
                    if (!long.TryParse(nodo.GetValue<string>(), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out valor)) return false;
                    break;
                default: return false;
            }
        } catch (Exception) { return false; }
        fuera = valor.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>Con punto decimal de siempre: para PowerShell la coma no lo es.</summary>
    public static bool Numero(JsonNode nodo, out string fuera) {
        fuera = null;
        if (nodo == null) return false;
        double valor;
        try {
            switch (nodo.GetValueKind()) {
                case System.Text.Json.JsonValueKind.Number:
                    if (!double.TryParse(nodo.ToJsonString(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out valor)) return false;
                    break;
                case System.Text.Json.JsonValueKind.String:
                    if (!double.TryParse(nodo.GetValue<string>(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out valor)) return false;
                    break;
                default: return false;
            }
        } catch (Exception) { return false; }
        // The "R" format with invariant culture gives a round-trippable value with a dot as the
        // decimal separator, for example 2.5 becomes "2.5", never "2,5".
        fuera = valor.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    public static string Logico(JsonNode nodo, ParametroDeScript p, out string fuera) {
        fuera = null;
        if (nodo == null) return null;
        try {
            switch (nodo.GetValueKind()) {
                case System.Text.Json.JsonValueKind.True:  fuera = "$true"; break;
                case System.Text.Json.JsonValueKind.False: fuera = "$false"; break;
                case System.Text.Json.JsonValueKind.String: {
                    // Accepts "True", " false " and similar, since the text is trimmed and
                    // lowercased. Any other word is rejected as the wrong type.
                    string t = nodo.GetValue<string>().Trim().ToLowerInvariant();
                    if (t == "true") fuera = "$true";
                    else if (t == "false") fuera = "$false";
                    else return null;
                    break;
                }
                default: return null;
            }
        } catch (Exception) { return null; }
        return fuera;
    }

    /// <summary>Lo que mando el llamador, tal cual, para decir en el fallo que valor no valio.</summary>
    public static string Crudo(JsonNode nodo) {
        if (nodo == null) return "(nothing)";
        // The original JSON is shown in the error, so for example a string "5" appears with its
        // quotes and can be told apart from the number 5.
        try { return nodo.ToJsonString(); } catch (Exception) { return "(could not be read)"; }
    }
}
