using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

namespace Golem;

/// <summary>
/// Las tools propias del agente: host_info, run_powershell (y en segundo plano, con wait y jobs), los
/// ficheros (file_info, file_read, file_write), los servicios (service) y los procesos (processes).
/// Todas pasan por <see cref="ToolAuditada"/> y el permiso: lo que el permiso no deja, no se publica.
/// </summary>
public class ToolsDelAgente
{
    /// <summary>Cuantos bytes de la cabecera de un fichero deciden su codificacion.</summary>
    public const int CABECERA = 4096;

    private Ajustes _ajustes;
    private Reloj _reloj;

    /// <param name="reloj">El reloj del agente; null en el guardian, que da el de la sesion por <see cref="RelojDeSesion"/>.</param>
    public ToolsDelAgente(Ajustes ajustes, Reloj reloj)
    {
        _ajustes = ajustes;
        _reloj = reloj;
        Ps = new Powershell(ajustes.MaxSalidaKb, ajustes.Pwsh);
        // Ya desde aqui: el host se los da a los pendientes y a los scripts antes de Registrar.
        Trabajos = new Trabajos(Ps, null);
    }

    public Powershell Ps { get; }
    public Trabajos Trabajos { get; }
    public Pendientes Pendientes { get; set; }
    public Permiso Permiso { get; set; }
    /// <summary>Los servidores MCP hijos; llegan despues de Registrar y se leen en cada llamada.</summary>
    public HijosMcp Hijos { get; set; }
    /// <summary>Como quedo la regla del cortafuegos; null si no se toco.</summary>
    public ResultadoDeCortafuegos Cortafuegos { get; set; }
    public Sesiones Sesiones { get; set; }
    /// <summary>En el guardian, como le llegan: "tunnel" o "direct". Null fuera de el.</summary>
    public string Guardian { get; set; }
    /// <summary>En el guardian, el reloj de la sesion viva.</summary>
    public Func<Reloj> RelojDeSesion { get; set; }
    /// <summary>En el guardian, la via al ayudante del escritorio.</summary>
    public ViaDelAyudante Via { get; set; }

    /// <summary>El PowerShell con que corren las cosas, para el banner.</summary>
    public string Interprete { get { return Ps.Interprete; } }

    /// <summary>Publica las tools. Devuelve cuantas quedaron publicadas.</summary>
    public int Registrar(McpServer servidor, Auditoria log)
    {
        Trabajos.Log = log;
        int antes = servidor.Tools().Count;

        ToolAuditada.Registrar(servidor, log, "host_info",
            "Which machine this is, as which user, whether the agent is elevated, how much life it has left, "
            + "its MCP servers ('mcp_servers', 'mcp_config'), open sessions, pending work and which tools are hidden. Call it first.",
            "{\"type\":\"object\",\"properties\":{}}",
            (args, ct) => HostInfoAsync(ct), Permiso);

        ToolAuditada.Registrar(servidor, log, "run_powershell",
            "Runs a PowerShell script on this machine and returns its exit_code, stdout and stderr. A non-zero exit_code is "
            + "the script's answer, not a tool failure. Waits up to 'timeout_s' (60 by default, never more than " + Trabajos.TOPE_ESPERA
            + "); past it the process tree is killed. For anything longer pass background=true and then call 'wait' with the job_id.",
            "{\"type\":\"object\",\"properties\":{"
            + "\"script\":{\"type\":\"string\",\"description\":\"The PowerShell to run.\"},"
            + "\"cwd\":{\"type\":\"string\",\"description\":\"Folder to run it in; the agent's folder if absent.\"},"
            + "\"timeout_s\":{\"type\":\"integer\",\"description\":\"Seconds to wait for it (60 by default).\"},"
            + "\"background\":{\"type\":\"boolean\",\"description\":\"Start it and return its job_id at once.\"}},"
            + "\"required\":[\"script\"]}",
            (args, ct) => RunPowershellAsync(args, ct), Permiso);

        ToolAuditada.Registrar(servidor, log, "wait",
            "Waits for a job started by run_powershell with background=true, up to 'timeout_s' (60 by default), and returns its "
            + "state and what it printed so far. The whole output is always in its output_file.",
            "{\"type\":\"object\",\"properties\":{"
            + "\"job_id\":{\"type\":\"string\"},"
            + "\"timeout_s\":{\"type\":\"integer\",\"description\":\"Seconds to wait (60 by default).\"}},"
            + "\"required\":[\"job_id\"]}",
            (args, ct) => WaitAsync(args, ct), Permiso);

        ToolAuditada.Registrar(servidor, log, "jobs",
            "Lists the jobs this agent started, running or finished, with their job_id, state and output_file.",
            "{\"type\":\"object\",\"properties\":{}}",
            (args, ct) => Task.FromResult(Jobs()), Permiso);

        ToolAuditada.Registrar(servidor, log, "file_info",
            "Says whether a path exists on this machine and what it is: a file (size, dates, encoding) or a folder (what it holds).",
            "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\",\"description\":\"Full path.\"}},\"required\":[\"path\"]}",
            (args, ct) => Task.FromResult(FileInfo(args)), Permiso);

        ToolAuditada.Registrar(servidor, log, "file_read",
            "Reads a text file by ranges, never whole: from 'offset' up to 'length' bytes, or its last 'tail_lines' lines. "
            + "The answer says the encoding used and where the next read starts (next_offset).",
            "{\"type\":\"object\",\"properties\":{"
            + "\"path\":{\"type\":\"string\",\"description\":\"Full path.\"},"
            + "\"offset\":{\"type\":\"integer\",\"description\":\"Byte to start at (0 by default).\"},"
            + "\"length\":{\"type\":\"integer\",\"description\":\"Bytes to read (as many as allowed by default).\"},"
            + "\"tail_lines\":{\"type\":\"integer\",\"description\":\"Read the last N lines instead.\"},"
            + "\"encoding\":{\"type\":\"string\",\"description\":\"auto (default), utf8, utf8bom, cp1252, utf16le or oem.\"}},"
            + "\"required\":[\"path\"]}",
            (args, ct) => Task.FromResult(FileRead(args)), Permiso);

        ToolAuditada.Registrar(servidor, log, "file_write",
            "Writes text to a file, keeping the encoding the file already has (utf8 for a new one, unless 'encoding' says). "
            + "An existing file is copied first to <file>.bak-<date>; with backup_folder=true the whole folder is copied first.",
            "{\"type\":\"object\",\"properties\":{"
            + "\"path\":{\"type\":\"string\",\"description\":\"Full path.\"},"
            + "\"text\":{\"type\":\"string\"},"
            + "\"append\":{\"type\":\"boolean\",\"description\":\"Add to the end instead of replacing.\"},"
            + "\"encoding\":{\"type\":\"string\",\"description\":\"utf8, utf8bom, cp1252, utf16le or oem; the file's own by default.\"},"
            + "\"backup_folder\":{\"type\":\"boolean\",\"description\":\"Copy the file's whole folder before writing.\"}},"
            + "\"required\":[\"path\",\"text\"]}",
            (args, ct) => Task.FromResult(FileWrite(args)), Permiso);

        ToolAuditada.Registrar(servidor, log, "service",
            "A Windows service: its state (action=status), or start, stop or restart it. Services stopped by Golem are "
            + "reported in host_info until they run again.",
            "{\"type\":\"object\",\"properties\":{"
            + "\"name\":{\"type\":\"string\",\"description\":\"The service name (not its display name).\"},"
            + "\"action\":{\"type\":\"string\",\"enum\":[\"status\",\"start\",\"stop\",\"restart\"]}},"
            + "\"required\":[\"name\",\"action\"]}",
            (args, ct) => Task.FromResult(Service(args)), Permiso);

        ToolAuditada.Registrar(servidor, log, "processes",
            "The processes running on this machine: pid, name, memory and session, the biggest first. 'name' filters by part of the name.",
            "{\"type\":\"object\",\"properties\":{\"name\":{\"type\":\"string\"}}}",
            (args, ct) => Task.FromResult(Processes(args)), Permiso);

        return servidor.Tools().Count - antes;
    }

    // -- host_info --------------------------------------------------------------

    private async Task<JsonNode> HostInfoAsync(CancellationToken ct)
    {
        JsonObject r = new JsonObject();
        r["machine"] = Environment.MachineName;
        r["machine_id"] = Maquina.ConGuiones(Maquina.IdDeEstaMaquina());
        r["machine_id_from"] = Maquina.OrigenDelId();
        r["user"] = Environment.UserDomainName + "\\" + Environment.UserName;
        r["elevated"] = Maquina.Elevado();
        r["os"] = Environment.OSVersion.VersionString;
        r["session"] = Maquina.Sesion();
        r["monitors"] = Maquina.Monitores();
        r["remote_desktop"] = Maquina.PorEscritorioRemoto();
        r["version"] = Arranque.Version();
        r["pid"] = Environment.ProcessId;
        r["powershell"] = Ps.Interprete + " " + await Maquina.VersionDePowershellAsync(Ps, ct);

        Reloj reloj = _reloj;
        if (reloj == null && RelojDeSesion != null) reloj = RelojDeSesion();
        if (reloj != null)
        {
            JsonObject vida = new JsonObject();
            vida["idle_minutes"] = reloj.Minutos;
            vida["seconds_left"] = reloj.SegundosQueQuedan();
            vida["idle_cap_hours"] = reloj.TopeHoras;
            vida["cap_at"] = reloj.InstanteDelTope();
            r["agent_life"] = vida;
        }
        if (Pendientes != null)
        {
            JsonObject pendiente = new JsonObject();
            pendiente["jobs"] = new JsonArray(Pendientes.JobsVivos().Select(j => (JsonNode)JsonValue.Create(j)).ToArray());
            pendiente["services_stopped_by_golem"] = new JsonArray(Pendientes.ServiciosParados().Select(s => (JsonNode)JsonValue.Create(s)).ToArray());
            r["pending"] = pendiente;
        }
        r["mcp_servers"] = ToolsDeHijos.ParaHostInfo(Hijos);
        r["mcp_config"] = Hijos != null ? Hijos.Fichero : null;
        if (Hijos != null && !string.IsNullOrEmpty(Hijos.ErrorDelFichero)) r["mcp_config_error"] = Hijos.ErrorDelFichero;
        r["scripts"] = Maquina.Scripts();
        r["sessions"] = Sesiones != null ? Sesiones.Cuantas() : 0;
        r["read_only"] = Permiso != null && Permiso.SoloLectura;
        JsonArray ocultas = new JsonArray();
        if (Permiso != null)
        {
            foreach (string nombre in Permiso.Vistas)
                if (Permiso.Oculta(nombre)) ocultas.Add(nombre);
        }
        r["hidden_tools"] = ocultas;
        if (Cortafuegos != null) r["firewall"] = Cortafuegos.Nota;
        if (Guardian != null) r["guardian"] = Guardian;
        return McpToolResult.Json(r);
    }

    // -- PowerShell -------------------------------------------------------------

    private async Task<JsonNode> RunPowershellAsync(JsonNode args, CancellationToken ct)
    {
        string script = McpArgs.Str(args, "script", "");
        if (string.IsNullOrWhiteSpace(script)) return Fallo.Falta("script");
        string cwd = McpArgs.Str(args, "cwd", null);
        if (!string.IsNullOrWhiteSpace(cwd) && !Directory.Exists(cwd))
            return Fallo.Invalido("cwd", cwd, "has to be a folder that exists on this machine (check it with file_info)");
        int pedidos;
        JsonNode mal = Entero(args, "timeout_s", out pedidos);
        if (mal != null) return mal;
        try
        {
            if (McpArgs.Bool(args, "background", false))
            {
                Trabajo job = Trabajos.Lanzar(script, cwd, Ps.MaxBytes);
                JsonObject lanzado = job.AJson();
                lanzado["note"] = "Started in the background. Call 'wait' with this job_id for its result; 'jobs' lists them all.";
                return McpToolResult.Json(lanzado);
            }
            int segundos = Plazo(pedidos);
            Encargo encargo = await Trabajos.CorrerYEsperarAsync(script, cwd, segundos, ct);
            return RespuestaDeEncargo(encargo, segundos, null);
        }
        catch (ArranqueFallido no)
        {
            return Fallo.De("powershell_no_arranca", $"PowerShell could not be started: {no.Message}",
                $"Check that '{no.Interprete}' is on this machine's PATH.");
        }
        catch (Exception e)
        {
            return Fallo.De("powershell_no_arranca", $"PowerShell could not be started: {e.Message}",
                $"Check that '{Ps.Interprete}' can run on this machine, and 'cwd' if you gave one.");
        }
    }

    private async Task<JsonNode> WaitAsync(JsonNode args, CancellationToken ct)
    {
        string id = McpArgs.Str(args, "job_id", "");
        if (string.IsNullOrWhiteSpace(id)) return Fallo.Falta("job_id");
        int pedidos;
        JsonNode mal = Entero(args, "timeout_s", out pedidos);
        if (mal != null) return mal;
        Trabajo job = Trabajos.Buscar(id);
        if (job == null)
        {
            return Fallo.De("job_desconocido", $"There is no job '{id}' in this agent.",
                "Call 'jobs' to see the ones there are. Jobs do not survive a restart of the agent.");
        }
        await Trabajos.PorQueDejoDeEsperarAsync(job, Plazo(pedidos), ct);
        JsonObject r = job.AJson();
        Ejecucion e = job.AEjecucion();
        Volcar(e, r);
        r["exit_code"] = job.Estado == EstadoDeTrabajo.TERMINADO ? e.ExitCode : null;
        if (!job.Acabado()) r["note"] = "Still running: call 'wait' again with the same job_id.";
        return McpToolResult.Json(r);
    }

    private JsonNode Jobs()
    {
        JsonArray lista = new JsonArray();
        foreach (Trabajo t in Trabajos.Todos().OrderBy(t => t.Inicio)) lista.Add(t.AJson());
        JsonObject r = new JsonObject();
        r["jobs"] = lista;
        return McpToolResult.Json(r);
    }

    /// <summary>
    /// La respuesta de una ejecucion que se espero: con lo que dio si termino; con su job_id si se
    /// corto la conexion y sigue corriendo; como fallo "timeout" si se le acabo el plazo.
    /// </summary>
    /// <param name="ruta">El script que corrio, si era un fichero; null si era un guion suelto.</param>
    public static JsonNode RespuestaDeEncargo(Encargo encargo, int segundos, string ruta)
    {
        Trabajo job = encargo.Job;
        Ejecucion e = job.AEjecucion();
        string que = ruta == null ? "The script" : $"'{ruta}'";
        if (encargo.Motivo == Trabajos.POR_LA_CONEXION)
        {
            JsonObject sigue = job.AJson();
            sigue["note"] = $"{que} is still running: the connection was cut before it finished. Call 'wait' with this job_id for its result.";
            return McpToolResult.Json(sigue);
        }
        if (encargo.Motivo == Trabajos.POR_EL_PLAZO)
        {
            JsonObject plazo = Fallo.Cuerpo("timeout", $"{que} did not finish within {segundos} s, and its process tree was killed.",
                "Look at what it managed to print. For anything longer, call run_powershell with background=true and then 'wait'.");
            Volcar(e, plazo);
            plazo["job_id"] = job.Id;
            return McpToolResult.ErrorJson(plazo);
        }
        JsonObject r = new JsonObject();
        r["exit_code"] = e.ExitCode;
        Volcar(e, r);
        r["job_id"] = job.Id;
        return McpToolResult.Json(r);
    }

    private static void Volcar(Ejecucion e, JsonObject r)
    {
        r["stdout"] = e.Stdout;
        r["stderr"] = e.Stderr;
        r["cwd"] = e.Cwd;
        r["duration_ms"] = e.DuracionMs;
        r["truncated"] = e.Truncado;
        if (e.Truncado) r["full_output"] = e.RutaCompleta;
        if (e.TerminadoPor != null) r["ended_by"] = e.TerminadoPor;
        if (e.LineaDeError > 0) r["error_line"] = e.LineaDeError;
        if (!string.IsNullOrEmpty(e.MensajeDeError)) r["error_message"] = e.MensajeDeError;
    }

    /// <summary>Lo que se espera: lo pedido con sentido comun, y nunca mas que el techo de cada llamada.</summary>
    private static int Plazo(int pedidos)
    {
        return Math.Min(Trabajos.Plazo(pedidos), Plazos.Techo());
    }

    // -- ficheros ---------------------------------------------------------------

    /// <summary>El fallo si la ruta no sirve (falta, o no es completa); null si sirve.</summary>
    public static JsonNode RutaInvalida(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta))
        {
            return Fallo.De("ruta_invalida", "'path' is missing.",
                "Pass the full path of the file on the remote machine, such as C:\\Users\\Public\\notes.txt.");
        }
        if (ruta.IndexOf('\0') >= 0 || !Path.IsPathFullyQualified(ruta))
        {
            return Fallo.De("ruta_invalida", $"'{ruta}' is not a full path.",
                "Pass the full path, with its drive, such as C:\\Users\\Public\\notes.txt: a relative one depends on where the agent was started.");
        }
        return null;
    }

    private JsonNode FileInfo(JsonNode args)
    {
        string ruta = McpArgs.Str(args, "path", null);
        JsonNode invalida = RutaInvalida(ruta);
        if (invalida != null) return invalida;
        JsonObject r = new JsonObject();
        r["path"] = ruta;
        try
        {
            if (File.Exists(ruta))
            {
                System.IO.FileInfo f = new System.IO.FileInfo(ruta);
                r["exists"] = true;
                r["kind"] = "file";
                r["size"] = f.Length;
                r["modified"] = f.LastWriteTime.ToString("o");
                r["created"] = f.CreationTime.ToString("o");
                r["read_only"] = f.IsReadOnly;
                r["encoding"] = Codificaciones.Detectar(Lector.Cabecera(ruta, CABECERA));
            }
            else if (Directory.Exists(ruta))
            {
                DirectoryInfo d = new DirectoryInfo(ruta);
                r["exists"] = true;
                r["kind"] = "folder";
                r["modified"] = d.LastWriteTime.ToString("o");
                r["files"] = d.EnumerateFiles().Count();
                r["folders"] = d.EnumerateDirectories().Count();
            }
            else
            {
                r["exists"] = false;
                string padre = Path.GetDirectoryName(ruta);
                r["parent_exists"] = padre != null && Directory.Exists(padre);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            return Fallo.De("acceso_denegado", $"No permission to look at '{ruta}': {ex.Message}",
                "Check 'elevated' in host_info.");
        }
        catch (Exception ex)
        {
            return Fallo.De("lectura_fallida", $"Could not look at '{ruta}': {ex.Message}", "Check the path and call again.");
        }
        return McpToolResult.Json(r);
    }

    private JsonNode FileRead(JsonNode args)
    {
        string ruta = McpArgs.Str(args, "path", null);
        JsonNode invalida = RutaInvalida(ruta);
        if (invalida != null) return invalida;
        string codificacion = McpArgs.Str(args, "encoding", Codificaciones.AUTO);
        if (!Codificaciones.EsConocida(codificacion))
            return Fallo.Invalido("encoding", codificacion, "has to be auto, utf8, utf8bom, cp1252, utf16le or oem");
        int desde, largo, cola;
        JsonNode mal = Entero(args, "offset", out desde);
        JsonNode mal2 = Entero(args, "length", out largo);
        JsonNode mal3 = Entero(args, "tail_lines", out cola);
        if ((mal ?? mal2 ?? mal3) != null) return mal ?? mal2 ?? mal3;
        if (desde < 0) return Fallo.Invalido("offset", desde.ToString(), "has to be a whole number of bytes, 0 or more");
        if (Directory.Exists(ruta))
            return Fallo.De("ruta_invalida", $"'{ruta}' is a FOLDER, not a file.", "Look inside it with file_info, and read one of its files.");
        if (!File.Exists(ruta))
            return Fallo.De("ruta_no_existe", $"'{ruta}' does not exist.", "Check the path with file_info.");
        try
        {
            // Un trozo del medio no trae el BOM: la codificacion la decide la cabecera, como en file_info y en la cola.
            if (codificacion.Trim().ToLowerInvariant() == Codificaciones.AUTO) codificacion = Codificaciones.Detectar(Lector.Cabecera(ruta, CABECERA));
            Lectura l = cola > 0
                ? Lector.Cola(ruta, cola, codificacion, Ps.MaxBytes)
                : Lector.Rango(ruta, desde, largo, codificacion, Ps.MaxBytes);
            JsonObject r = new JsonObject();
            r["path"] = ruta;
            r["text"] = l.Texto;
            r["encoding"] = l.Codificacion;
            r["offset"] = l.Desplazamiento;
            r["bytes_read"] = l.BytesLeidos;
            r["size"] = l.Tamano;
            r["truncated"] = l.Truncado;
            r["next_offset"] = l.SiguienteDesplazamiento;
            if (l.Lineas != null) r["lines"] = l.Lineas.Count;
            return McpToolResult.Json(r);
        }
        catch (UnauthorizedAccessException ex)
        {
            return Fallo.De("acceso_denegado", $"No permission to read '{ruta}': {ex.Message}", "Check 'elevated' in host_info.");
        }
        catch (Exception ex)
        {
            return Fallo.De("lectura_fallida", $"Could not read '{ruta}': {ex.Message}",
                "Almost always the file held open by another process: try again, or read a copy.");
        }
    }

    private JsonNode FileWrite(JsonNode args)
    {
        string ruta = McpArgs.Str(args, "path", null);
        JsonNode invalida = RutaInvalida(ruta);
        if (invalida != null) return invalida;
        if (!(args is JsonObject o) || o["text"] == null) return Fallo.Falta("text");
        string texto = McpArgs.Str(args, "text", "");
        string pedida = McpArgs.Str(args, "encoding", "");
        if (pedida.Length > 0 && (!Codificaciones.EsConocida(pedida) || pedida.Trim().ToLowerInvariant() == Codificaciones.AUTO))
            return Fallo.Invalido("encoding", pedida, "has to be utf8, utf8bom, cp1252, utf16le or oem");
        if (Directory.Exists(ruta))
            return Fallo.De("ruta_invalida", $"'{ruta}' is a FOLDER, not a file.", "Pass the path of a file inside it.");
        bool anadir = McpArgs.Bool(args, "append", false);
        JsonObject r = new JsonObject();
        r["path"] = ruta;
        try
        {
            bool existia = File.Exists(ruta);
            // Se reescribe en la que ya tenia: cambiarla le corrompe los acentos a quien lo lea.
            string codificacion = pedida.Length > 0 ? pedida.Trim().ToLowerInvariant()
                : existia ? Codificaciones.Detectar(Lector.Cabecera(ruta, CABECERA)) : Codificaciones.UTF8;
            string carpeta = Path.GetDirectoryName(ruta);
            if (McpArgs.Bool(args, "backup_folder", false))
            {
                ResultadoDeInstantanea copia = Instantanea.Tomar(carpeta);
                if (copia.Error != null)
                {
                    return Fallo.De(Instantanea.CODIGO_FALLO, $"The folder '{carpeta}' could not be copied: {copia.Error}. Nothing was written.",
                        "Call again without backup_folder, or free space for the copy.");
                }
                r["folder_backup"] = Instantanea.AJson(copia, carpeta);
            }
            r["backup"] = existia ? Escritor.Copiar(ruta) : null;
            if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
            System.Text.Encoding cod = Codificaciones.ParaEscribir(codificacion);
            // Al añadir, el BOM ya esta al principio del fichero: no se repite.
            if (anadir && existia) File.AppendAllText(ruta, texto, cod.GetPreamble().Length > 0 ? Sin(cod) : cod);
            else File.WriteAllText(ruta, texto, cod);
            r["existed"] = existia;
            r["encoding"] = codificacion;
            r["size"] = new System.IO.FileInfo(ruta).Length;
            return McpToolResult.Json(r);
        }
        catch (UnauthorizedAccessException ex)
        {
            return Fallo.De("acceso_denegado", $"No permission to write to '{ruta}': {ex.Message}",
                "Check 'elevated' in host_info, or pick a folder the agent can write to.");
        }
        catch (Exception ex)
        {
            return Fallo.De("escritura_fallida", $"Could not write '{ruta}': {ex.Message}",
                "Almost always a full disk, or the file held open by another process. Check the path with file_info.");
        }
    }

    private static System.Text.Encoding Sin(System.Text.Encoding cod)
    {
        if (cod is System.Text.UnicodeEncoding) return new System.Text.UnicodeEncoding(false, false);
        return new System.Text.UTF8Encoding(false);
    }

    // -- servicios y procesos ---------------------------------------------------

    private JsonNode Service(JsonNode args)
    {
        string nombre = McpArgs.Str(args, "name", "").Trim();
        if (nombre.Length == 0) return Fallo.Falta("name");
        string accion = McpArgs.Str(args, "action", "").Trim().ToLowerInvariant();
        if (accion != "status" && accion != "start" && accion != "stop" && accion != "restart")
            return Fallo.Invalido("action", accion, "has to be status, start, stop or restart");
        string antes = Servicios.Estado(nombre);
        if (antes == null)
        {
            return Fallo.De("servicio_no_existe", $"There is no service '{nombre}' on this machine, or its state cannot be read.",
                "Use the service name, not its display name: list them with run_powershell 'Get-Service'.");
        }
        JsonObject r = new JsonObject();
        r["name"] = nombre;
        r["action"] = accion;
        if (accion == "status")
        {
            r["state"] = antes;
            return McpToolResult.Json(r);
        }
        try
        {
            string estado = antes;
            if (accion == "stop" || accion == "restart")
            {
                estado = Servicios.Operar(nombre, "stop");
                if (Pendientes != null) Pendientes.Paro(nombre);
            }
            if (accion == "start" || accion == "restart")
            {
                estado = Servicios.Operar(nombre, "start");
                if (Pendientes != null && estado == Pendientes.CORRIENDO) Pendientes.Arranco(nombre);
            }
            r["state_before"] = antes;
            r["state"] = estado;
            return McpToolResult.Json(r);
        }
        catch (Exception e)
        {
            return Fallo.De("servicio_fallo", $"Could not {accion} '{nombre}': {e.Message}",
                "Check 'elevated' in host_info: starting and stopping services needs an elevated agent.");
        }
    }

    private JsonNode Processes(JsonNode args)
    {
        string filtro = McpArgs.Str(args, "name", "").Trim();
        JsonArray lista = new JsonArray();
        foreach (Process p in Process.GetProcesses().OrderByDescending(Memoria))
        {
            using (p)
            {
                string nombre;
                try { nombre = p.ProcessName; } catch (Exception) { continue; }
                if (filtro.Length > 0 && nombre.IndexOf(filtro, StringComparison.OrdinalIgnoreCase) < 0) continue;
                JsonObject o = new JsonObject();
                o["pid"] = p.Id;
                o["name"] = nombre;
                o["memory_mb"] = Memoria(p) / (1024 * 1024);
                try { o["session"] = p.SessionId; } catch (Exception) { }
                try { o["started"] = p.StartTime.ToString("o"); } catch (Exception) { }
                lista.Add(o);
            }
        }
        JsonObject r = new JsonObject();
        r["count"] = lista.Count;
        r["processes"] = lista;
        return McpToolResult.Json(r);
    }

    private static long Memoria(Process p)
    {
        try { return p.WorkingSet64; } catch (Exception) { return 0; }
    }

    // -- ayudas -----------------------------------------------------------------

    /// <summary>Un argumento entero opcional: 0 si no viene; el fallo si viene y no es un entero.</summary>
    private static JsonNode Entero(JsonNode args, string nombre, out int valor)
    {
        valor = 0;
        JsonNode nodo = ToolsDeScripts.Dado(args, nombre);
        if (nodo == null) return null;
        string texto;
        long largo;
        if (!ToolsDeScripts.Entero(nodo, out texto) || !long.TryParse(texto, out largo) || largo > int.MaxValue || largo < int.MinValue)
            return Fallo.Invalido(nombre, ToolsDeScripts.Crudo(nodo), "has to be a whole number");
        valor = (int)largo;
        return null;
    }

    /// <summary>Si todos los monitores estan desconectados: entonces no se pinta nada en la pantalla.</summary>
    public static bool TodosDesconectados(List<Monitor> monitores)
    {
        if (monitores == null || monitores.Count == 0) return true;
        foreach (Monitor m in monitores)
            if (!m.Desconectado) return false;
        return true;
    }
}
