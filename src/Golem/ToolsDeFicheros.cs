using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem;

/// <summary>
/// Traer y llevar ficheros entre este equipo y el agente: golem_pull y golem_push, fichero a fichero
/// por las rutas /files del agente, a trozos cuando el agente los sabe, con el presupuesto de tiempo
/// de una llamada. Lo que no cabe en una llamada se sigue con resume.
///
/// Llevar ficheros actua, asi que golem_push pasa por el Alcance de la licencia; traerlos solo mira.
/// </summary>
public class ToolsDeFicheros
{
    /// <summary>El primer trozo, antes de saber a que ritmo va la conexion.</summary>
    public const int TROZO_INICIAL = 8 * 1024 * 1024;
    public const int TROZO_MINIMO = 256 * 1024;
    public const int TROZO_MAXIMO = 64 * 1024 * 1024;
    /// <summary>Lo que se quiere que tarde cada trozo, medido el ritmo.</summary>
    public const int MS_POR_TROZO = 5000;

    public const string ESQUEMA_PULL = "{\"type\":\"object\",\"properties\":{\"alias\":{\"type\":\"string\",\"description\":\"The connection's alias. Optional only when there is exactly one connection.\"},\"remote\":{\"type\":\"string\",\"description\":\"Absolute path on the REMOTE machine: a file, or a folder to bring whole.\"},\"local\":{\"type\":\"string\",\"description\":\"Absolute path on THIS computer: the folder it lands in, or the file path for a single file.\"},\"include\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"Only files matching one of these patterns (* and ?, any case).\"},\"exclude\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"Files or folders to leave out. Default: node_modules, .git.\"},\"resume\":{\"type\":\"string\",\"description\":\"The 'resume' of the previous answer, to pick up where it stopped.\"}},\"required\":[\"remote\",\"local\"]}";
    public const string ESQUEMA_PUSH = "{\"type\":\"object\",\"properties\":{\"alias\":{\"type\":\"string\",\"description\":\"The connection's alias. Optional only when there is exactly one connection.\"},\"local\":{\"type\":\"string\",\"description\":\"Absolute path on THIS computer: a file, or a folder to take whole.\"},\"remote\":{\"type\":\"string\",\"description\":\"Absolute path on the REMOTE machine: the folder it lands in, or the file path for a single file.\"},\"include\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"Only files matching one of these patterns (* and ?, any case).\"},\"exclude\":{\"type\":\"array\",\"items\":{\"type\":\"string\"},\"description\":\"Files or folders to leave out. Default: node_modules, .git.\"},\"backup\":{\"type\":\"boolean\",\"default\":true,\"description\":\"Keep a copy of each remote file that gets replaced.\"},\"resume\":{\"type\":\"string\",\"description\":\"The 'resume' of the previous answer, to pick up where it stopped.\"}},\"required\":[\"local\",\"remote\"]}";

    private McpServer _mcp;
    private Puente _puente;
    private Auditoria _log;

    /// <summary>El ritmo de cada conexion: se mide en una llamada y vale para la siguiente.</summary>
    private ConditionalWeakTable<Conexion, RitmoDeTrozos> _ritmos = new ConditionalWeakTable<Conexion, RitmoDeTrozos>();

    public ToolsDeFicheros(McpServer mcp, Puente puente)
    {
        _mcp = mcp;
        _puente = puente;
    }

    public void Registrar(Auditoria log)
    {
        _log = log;
        ToolAuditada.Registrar(_mcp, log, "golem_pull",
            "Brings a file, or a whole folder file by file, FROM the remote machine TO this computer, over the agent's own file routes (not through the chat)."
            + " Each file is checked by its SHA-256 and lands whole or not at all; files already here with the same content are left alone ('already_there')."
            + " A call works for a limited time: if files remain it answers done:false with 'resume' -- call it again with the same arguments plus that resume.",
            ESQUEMA_PULL,
            new McpToolHandler((JsonNode args, CancellationToken ct) => PullAsync(args, ct)));
        ToolAuditada.Registrar(_mcp, log, "golem_push",
            "Takes a file, or a whole folder file by file, FROM this computer TO the remote machine, over the agent's own file routes (not through the chat)."
            + " Each file is checked by its SHA-256 on arrival and replaces the old one only when whole, keeping a backup of it unless backup=false; files already there with the same content are left alone ('already_there')."
            + " A call works for a limited time: if files remain it answers done:false with 'resume' -- call it again with the same arguments plus that resume.",
            ESQUEMA_PUSH,
            new McpToolHandler((JsonNode args, CancellationToken ct) => PushAsync(args, ct)));
    }

    // -- golem_pull ----------------------------------------------------

    private async Task<JsonNode> PullAsync(JsonNode args, CancellationToken ct)
    {
        JsonNode mal;
        Conexion conexion = _puente.Elegir(args, out mal);
        if (conexion == null) { return mal; }
        string remota = McpArgs.Str(args, "remote", null);
        string local = McpArgs.Str(args, "local", null);
        if (string.IsNullOrWhiteSpace(remota)) { return Fallo.Falta("remote"); }
        if (string.IsNullOrWhiteSpace(local)) { return Fallo.Falta("local"); }

        RitmoDeTrozos ritmo = await RitmoAsync(conexion, ct);
        Respuesta arbol = await PedirAsync(conexion, ritmo, HttpMethod.Get, "path=" + Esc(remota) + "&list=1", null, ct);
        if (arbol.Red != null) { return FalloDeRed(conexion, arbol.Red); }

        List<FicheroAMover> todos;
        string raizRemota;
        string raizLocal;
        Movido hecho = new Movido();
        if (arbol.Estado == 200)
        {
            int fueraPorIncluir;
            todos = Transferencia.DeJson(arbol.Cuerpo, Excluidos(args), Patrones(args, "include"), out fueraPorIncluir);
            raizRemota = Campo(arbol.Cuerpo, "root") ?? remota;
            raizLocal = local;
            hecho.Saltados = fueraPorIncluir;
        }
        else if (arbol.Estado == 404)
        {
            // No es una carpeta: un fichero suelto, y si no existe lo dira su propia peticion.
            string limpia = remota.Trim().TrimEnd('\\', '/');
            string nombre = Nombre(limpia);
            todos = new List<FicheroAMover> { new FicheroAMover(nombre, -1) };
            raizRemota = limpia.Substring(0, limpia.Length - nombre.Length);
            raizLocal = Directory.Exists(local) ? local : Path.GetDirectoryName(Path.GetFullPath(local));
            if (!Directory.Exists(local)) { todos[0].Origen = Path.GetFullPath(local); }
        }
        else
        {
            return FalloDelAgente(arbol);
        }

        await MoverAsync(hecho, todos, McpArgs.Str(args, "resume", null), ct, async (f, desde, tope) =>
        {
            string destino = f.Origen.Length > 0 ? f.Origen : Path.Combine(raizLocal, f.Relativa);
            return await BajarAsync(conexion, ritmo, Transferencia.Unir(raizRemota.TrimEnd('\\', '/'), f.Relativa), destino, f.Bytes, desde, tope, ct);
        });
        return McpToolResult.Json(Transferencia.AJson(hecho, conexion.Alias + ":" + remota, local));
    }

    // Un fichero que llega: a su .golem-partial, trozo a trozo, y al final se comprueba y ocupa su sitio.
    private async Task<TramoMovido> BajarAsync(Conexion conexion, RitmoDeTrozos ritmo, string remota, string local,
        long bytes, long desde, Stopwatch tope, CancellationToken ct)
    {
        TramoMovido tramo = new TramoMovido();
        tramo.Total = bytes;
        string sha = null;
        // Solo con el mismo tamano (o sin saberlo, un fichero suelto) se pregunta el hash de alli: lo que ya esta aqui igual no viaja.
        if (desde == 0 && File.Exists(local) && (bytes < 0 || new FileInfo(local).Length == bytes))
        {
            sha = await ShaDeAlliAsync(conexion, ritmo, remota, ct);
        }
        if (sha != null && string.Equals(Transferencia.Sha256De(local), sha, StringComparison.OrdinalIgnoreCase))
        {
            tramo.Terminado = true;
            tramo.Resultado = JsonValue.Create("identico");
            return tramo;
        }
        string parcial = local + RutasDeFicheros.SUFIJO_PARCIAL;
        // Sin trozos no se puede seguir por la mitad: se pide entero otra vez.
        if (!ritmo.Trozos) { desde = 0; }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(local)));
        using (FileStream escrito = new FileStream(parcial, desde > 0 ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write))
        {
            // Se sigue desde lo que de verdad hay escrito, nunca desde mas alla.
            desde = Math.Min(desde, escrito.Length);
            escrito.SetLength(desde);
            escrito.Seek(desde, SeekOrigin.Begin);
            tramo.Llevamos = desde;
            do
            {
                int largo = Largo(ritmo, tope);
                if (largo <= 0) { return tramo; }
                string consulta = "path=" + Esc(remota);
                if (ritmo.Trozos)
                {
                    consulta += "&offset=" + tramo.Llevamos.ToString(CultureInfo.InvariantCulture)
                        + "&length=" + largo.ToString(CultureInfo.InvariantCulture) + (sha == null ? "&hash=1" : "");
                }
                Respuesta r = await PedirAsync(conexion, ritmo, HttpMethod.Get, consulta, null, ct, escrito, tope);
                if (r.Cortada) { return tramo; }
                if (r.Red != null) { throw new HttpRequestException(r.Red); }
                if (r.Estado != 200)
                {
                    // Un fallo no se sigue con resume: su parcial no le sirve a nadie.
                    escrito.Dispose();
                    RutasDeFicheros.Borrar(parcial);
                    tramo.Resultado = JsonValue.Create(Motivo(r));
                    return tramo;
                }
                sha = sha ?? r.Sha;
                tramo.Total = r.Tamano >= 0 ? r.Tamano : tramo.Llevamos + r.Bytes;
                tramo.Llevamos += r.Bytes;
                tramo.Trozos++;
            }
            while (tramo.Llevamos < tramo.Total);
        }
        string llegado = Transferencia.Sha256De(parcial);
        if (sha != null && !string.Equals(llegado, sha, StringComparison.OrdinalIgnoreCase))
        {
            RutasDeFicheros.Borrar(parcial);
            tramo.Resultado = JsonValue.Create("hash_no_cuadra: expected " + sha + ", got " + llegado + "; the partial copy was removed");
            return tramo;
        }
        File.Move(parcial, local, true);
        tramo.Terminado = true;
        if (_log != null) { _log.Nota("golem_pull " + conexion.Alias + ":" + remota + " -> " + local + " " + tramo.Total + "B sha256=" + llegado); }
        return tramo;
    }

    // -- golem_push ----------------------------------------------------

    private async Task<JsonNode> PushAsync(JsonNode args, CancellationToken ct)
    {
        JsonNode pega = _puente.PegaPorElAlcance("golem_push", args);
        if (pega != null) { return pega; }
        JsonNode mal;
        Conexion conexion = _puente.Elegir(args, out mal);
        if (conexion == null) { return mal; }
        string local = McpArgs.Str(args, "local", null);
        string remota = McpArgs.Str(args, "remote", null);
        if (string.IsNullOrWhiteSpace(local)) { return Fallo.Falta("local"); }
        if (string.IsNullOrWhiteSpace(remota)) { return Fallo.Falta("remote"); }

        Movido hecho = new Movido();
        List<FicheroAMover> todos;
        string raizLocal = local;
        string raizRemota = remota;
        Dictionary<string, long> tamanos = null;
        RitmoDeTrozos ritmo = await RitmoAsync(conexion, ct);
        if (File.Exists(local))
        {
            todos = new List<FicheroAMover> { new FicheroAMover(Nombre(local), new FileInfo(local).Length) };
            todos[0].Origen = Path.GetFullPath(local);
        }
        else if (Directory.Exists(local))
        {
            int fueraPorIncluir;
            int fueraPorExcluir;
            todos = Transferencia.Listar(local, Excluidos(args), Patrones(args, "include"), out fueraPorIncluir, out fueraPorExcluir);
            hecho.Saltados = fueraPorIncluir + fueraPorExcluir;
            // Lo que ya esta alli con el mismo contenido no viaja otra vez.
            Respuesta arbol = await PedirAsync(conexion, ritmo, HttpMethod.Get, "path=" + Esc(remota) + "&list=1", null, ct);
            if (arbol.Red != null) { return FalloDeRed(conexion, arbol.Red); }
            tamanos = new Dictionary<string, long>(StringComparer.Ordinal);
            if (arbol.Estado == 200)
            {
                foreach (FicheroAMover alli in Transferencia.DeJson(arbol.Cuerpo, null)) { tamanos[alli.Relativa] = alli.Bytes; }
            }
        }
        else
        {
            return Fallo.De("ruta_no_existe", "'" + local + "' does not exist on this computer.",
                "Check the path: 'local' is on THIS computer, 'remote' on the other machine.");
        }

        bool copia = McpArgs.Bool(args, "backup", true);
        await MoverAsync(hecho, todos, McpArgs.Str(args, "resume", null), ct, async (f, desde, tope) =>
        {
            string origen = f.Origen.Length > 0 ? f.Origen : Path.Combine(raizLocal, f.Relativa);
            string destino = f.Origen.Length > 0 ? raizRemota : Transferencia.Unir(raizRemota.TrimEnd('\\', '/'), f.Relativa);
            long tamano;
            // Sin listado (un fichero suelto) no se sabe el tamano de alli, y se pregunta su hash igual.
            bool preguntar = tamanos == null || (tamanos.TryGetValue(f.Relativa, out tamano) && tamano == f.Bytes);
            return await SubirAsync(conexion, ritmo, origen, destino, preguntar, copia, desde, tope, ct);
        });
        return McpToolResult.Json(Transferencia.AJson(hecho, local, conexion.Alias + ":" + remota));
    }

    // Un fichero que sale: entero si cabe en un trozo, si no a trozos con offset; el ultimo lleva final y el hash.
    private async Task<TramoMovido> SubirAsync(Conexion conexion, RitmoDeTrozos ritmo, string local, string remota,
        bool preguntar, bool copia, long desde, Stopwatch tope, CancellationToken ct)
    {
        TramoMovido tramo = new TramoMovido();
        string sha = Transferencia.Sha256De(local);
        // Tambien a media subida: si el ultimo trozo llego pero no su respuesta, alli ya esta entero.
        if (preguntar && string.Equals(sha, await ShaDeAlliAsync(conexion, ritmo, remota, ct), StringComparison.OrdinalIgnoreCase))
        {
            tramo.Terminado = true;
            tramo.Resultado = JsonValue.Create("identico");
            return tramo;
        }
        string fin = "&sha256=" + sha + "&backup=" + (copia ? "1" : "0");
        using (FileStream leido = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            tramo.Total = leido.Length;
            tramo.Llevamos = Math.Min(desde, tramo.Total);
            bool cerrado = false;
            do
            {
                int largo = Largo(ritmo, tope);
                if (largo <= 0) { return tramo; }
                bool entero = !ritmo.Trozos || (tramo.Llevamos == 0 && tramo.Total <= largo);
                long cuantos = entero ? tramo.Total : Math.Min(largo, tramo.Total - tramo.Llevamos);
                bool ultimo = tramo.Llevamos + cuantos >= tramo.Total;
                string consulta = "path=" + Esc(remota) + (entero ? fin
                    : "&offset=" + tramo.Llevamos.ToString(CultureInfo.InvariantCulture) + (ultimo ? "&final=1" + fin : ""));
                byte[] trozo = new byte[cuantos];
                leido.Seek(tramo.Llevamos, SeekOrigin.Begin);
                await leido.ReadExactlyAsync(trozo, 0, trozo.Length, ct);
                Respuesta r = await PedirAsync(conexion, ritmo, HttpMethod.Put, consulta, new ByteArrayContent(trozo), ct, null, tope);
                if (r.Cortada) { return tramo; }
                if (r.Red != null) { throw new HttpRequestException(r.Red); }
                if (r.Estado == 409 && r.Cuerpo != null && r.Cuerpo["partial_bytes"] != null)
                {
                    // El parcial de alli manda: se sigue desde lo que tiene.
                    tramo.Llevamos = r.Cuerpo["partial_bytes"].GetValue<long>();
                    continue;
                }
                if (r.Estado != 200) { tramo.Resultado = JsonValue.Create(Motivo(r)); return tramo; }
                tramo.Llevamos += cuantos;
                tramo.Trozos++;
                cerrado = entero || ultimo;
            }
            while (!cerrado);
        }
        tramo.Terminado = true;
        if (_log != null) { _log.Nota("golem_push " + local + " -> " + conexion.Alias + ":" + remota + " " + tramo.Total + "B sha256=" + sha); }
        return tramo;
    }

    // -- lo comun ------------------------------------------------------

    // Mueve la lista, desde donde diga resume, hasta acabarla o agotar el presupuesto de la llamada.
    private async Task<Movido> MoverAsync(Movido hecho, List<FicheroAMover> todos, string continuar, CancellationToken ct,
        Func<FicheroAMover, long, Stopwatch, Task<TramoMovido>> uno)
    {
        string enMedio;
        long desdeEnMedio;
        bool medio = Transferencia.EnVuelo(continuar, out enMedio, out desdeEnMedio);
        Stopwatch tope = Stopwatch.StartNew();
        foreach (FicheroAMover f in Transferencia.DesdeDonde(todos, continuar))
        {
            long desde = medio && f.Relativa == enMedio ? desdeEnMedio : 0;
            TramoMovido tramo;
            try
            {
                tramo = await uno(f, desde, tope);
            }
            catch (Exception e) when (!(e is OperationCanceledException) || !ct.IsCancellationRequested)
            {
                // La conexion se cayo: se para aqui, y resume sigue en este mismo fichero.
                hecho.Nota = "The connection failed on '" + f.Relativa + "': " + e.Message;
                tramo = new TramoMovido();
                tramo.Llevamos = desde;
            }
            if (tramo.Terminado && tramo.Resultado != null)
            {
                hecho.Identicos++;
                continue;
            }
            if (tramo.Resultado != null)
            {
                hecho.Fallidos.Add(Transferencia.Fallo(f.Relativa, tramo.Resultado.GetValue<string>()));
                continue;
            }
            if (!tramo.Terminado)
            {
                hecho.Terminado = false;
                hecho.Continuar = Transferencia.Resume(f.Relativa, tramo.Llevamos);
                if (tramo.Llevamos > 0) { hecho.Parcial = f.Relativa; }
                break;
            }
            hecho.Ficheros++;
            hecho.Bytes += tramo.Total;
        }
        return hecho;
    }

    // Lo que mide el siguiente trozo: el del ritmo, lo que cabe en lo que queda de la llamada; 0 si ya no queda.
    private static int Largo(RitmoDeTrozos ritmo, Stopwatch tope)
    {
        long queda = Transferencia.MsDeTrabajoPorDefecto() - tope.ElapsedMilliseconds;
        if (queda <= 0) { return 0; }
        long largo = ritmo.Trozo;
        if (ritmo.BytesPorMs > 0 && ritmo.MsPara(largo) > queda)
        {
            largo = Math.Max(TROZO_MINIMO, (long)(ritmo.BytesPorMs * queda));
        }
        return (int)largo;
    }

    // Lo que sabe el agente (trozos o no), una vez por conexion.
    private async Task<RitmoDeTrozos> RitmoAsync(Conexion conexion, CancellationToken ct)
    {
        RitmoDeTrozos ritmo = _ritmos.GetValue(conexion, c => new RitmoDeTrozos { Trozo = TROZO_INICIAL, Cable = new CableDeTrozos(c.Huella) });
        if (!ritmo.Sabido)
        {
            Respuesta r = await PedirAsync(conexion, ritmo, HttpMethod.Get, "caps=1", null, ct);
            if (r.Red == null)
            {
                // Un agente que no sabe de trozos no contesta caps: todo va entero.
                ritmo.Trozos = r.Estado == 200 && r.Cuerpo != null && r.Cuerpo["chunks"] != null && r.Cuerpo["chunks"].GetValue<bool>();
                ritmo.Sabido = true;
            }
        }
        return ritmo;
    }

    /// <summary>Lo que contesto el agente a una peticion a /files.</summary>
    private class Respuesta
    {
        public int Estado;
        public JsonNode Cuerpo;
        public string Red;
        public bool Cortada;
        public long Bytes;
        public long Tamano = -1;
        public string Sha;
    }

    // Una peticion a /files con las cabeceras de la conexion. Con 'hacia', el cuerpo de un 200 se
    // escribe ahi; con 'tope', la peticion se corta al acabarse la llamada y el ritmo aprende de ella.
    private async Task<Respuesta> PedirAsync(Conexion conexion, RitmoDeTrozos ritmo, HttpMethod metodo, string consulta,
        HttpContent cuerpo, CancellationToken ct, Stream hacia = null, Stopwatch tope = null)
    {
        Respuesta r = new Respuesta();
        long queda = tope == null ? Transferencia.MsDeTrabajoPorDefecto() : Transferencia.MsDeTrabajoPorDefecto() - tope.ElapsedMilliseconds;
        Stopwatch reloj = Stopwatch.StartNew();
        using (TijeraDeTrozo tijera = new TijeraDeTrozo(ritmo.Cable, ct, (int)Math.Max(1, queda)))
        {
            try
            {
                HttpRequestMessage peticion = new HttpRequestMessage(metodo, Base(conexion.Url) + RutasDeFicheros.RUTA + "?" + consulta);
                foreach (KeyValuePair<string, string> par in conexion.Cabeceras)
                {
                    peticion.Headers.TryAddWithoutValidation(par.Key, par.Value);
                }
                peticion.Content = cuerpo;
                using (HttpResponseMessage respuesta = await ritmo.Cable.Cliente.SendAsync(peticion, HttpCompletionOption.ResponseHeadersRead, tijera.Token))
                {
                    r.Estado = (int)respuesta.StatusCode;
                    if (r.Estado == 200 && hacia != null)
                    {
                        using (Stream llega = await respuesta.Content.ReadAsStreamAsync(tijera.Token))
                        {
                            long antes = hacia.Position;
                            await llega.CopyToAsync(hacia, tijera.Token);
                            r.Bytes = hacia.Position - antes;
                        }
                        r.Sha = Cabecera(respuesta, RutasDeFicheros.CABECERA_SHA);
                        string tamano = Cabecera(respuesta, RutasDeFicheros.CABECERA_TAMANO);
                        r.Tamano = tamano != null ? long.Parse(tamano, CultureInfo.InvariantCulture) : r.Bytes;
                    }
                    else
                    {
                        string texto = await respuesta.Content.ReadAsStringAsync(tijera.Token);
                        try { r.Cuerpo = JsonNode.Parse(texto); }
                        catch (Exception) { r.Cuerpo = new JsonObject { ["error"] = "http_" + r.Estado, ["message"] = texto }; }
                    }
                }
            }
            catch (Exception) when (tijera.Disparada && !ct.IsCancellationRequested)
            {
                // Se acabo la llamada a media peticion: el trozo no cuenta, y el siguiente sera menor.
                r.Cortada = true;
                ritmo.CortesSeguidos++;
                ritmo.Trozo = Math.Max(TROZO_MINIMO, ritmo.Trozo / 2);
                return r;
            }
            catch (HttpRequestException e)
            {
                r.Red = e.Message + (e.InnerException != null ? " (" + e.InnerException.Message + ")" : "");
                return r;
            }
        }
        long bytes = r.Bytes > 0 ? r.Bytes : (cuerpo != null && cuerpo.Headers.ContentLength.HasValue ? cuerpo.Headers.ContentLength.Value : 0);
        if (tope != null && r.Estado == 200 && bytes > 0)
        {
            ritmo.CortesSeguidos = 0;
            ritmo.BytesPorMs = bytes / (double)Math.Max(1, reloj.ElapsedMilliseconds);
            ritmo.Trozo = (int)Math.Clamp((long)(ritmo.BytesPorMs * MS_POR_TROZO), TROZO_MINIMO, TROZO_MAXIMO);
        }
        return r;
    }

    // El hash de un fichero de alli sin traer ni un byte (un tramo vacio con hash); null si no esta o no se sabe.
    private async Task<string> ShaDeAlliAsync(Conexion conexion, RitmoDeTrozos ritmo, string remota, CancellationToken ct)
    {
        if (!ritmo.Trozos) { return null; }
        Respuesta r = await PedirAsync(conexion, ritmo, HttpMethod.Get, "path=" + Esc(remota) + "&offset=0&length=0&hash=1", null, ct, Stream.Null);
        return r.Estado == 200 ? r.Sha : null;
    }

    private static string Cabecera(HttpResponseMessage respuesta, string nombre)
    {
        IEnumerable<string> valores;
        if (respuesta.Headers.TryGetValues(nombre, out valores) || respuesta.Content.Headers.TryGetValues(nombre, out valores))
        {
            return valores.FirstOrDefault();
        }
        return null;
    }

    // El codigo y el mensaje de un fallo del agente, como los escribe RutasDeFicheros.
    private static string Motivo(Respuesta r)
    {
        return (Campo(r.Cuerpo, "error") ?? "http_" + r.Estado) + ": " + Campo(r.Cuerpo, "message");
    }

    private static JsonNode FalloDelAgente(Respuesta r)
    {
        if (r.Estado == 401)
        {
            return Fallo.De("token_rechazado", "The agent turned the token down (401).",
                "The token changes on EVERY run of the agent: ask the person there for the new line and call golem_connect again.");
        }
        return Fallo.De(Campo(r.Cuerpo, "error") ?? "http_" + r.Estado, Campo(r.Cuerpo, "message") ?? "HTTP " + r.Estado,
            Campo(r.Cuerpo, "recovery") ?? "Check the path with file_info.");
    }

    private static JsonNode FalloDeRed(Conexion conexion, string detalle)
    {
        return Fallo.De("red", "Could not reach the file routes of '" + conexion.Alias + "' (" + conexion.Url + "): " + detalle,
            "Call golem_status to see whether the agent is still alive.");
    }

    // La base de la conexion, sin el /mcp si la linea lo traia.
    private static string Base(string url)
    {
        string baseUrl = (url ?? "").TrimEnd('/');
        return baseUrl.EndsWith(LineaDeConexion.RUTA_MCP, StringComparison.OrdinalIgnoreCase)
            ? baseUrl.Substring(0, baseUrl.Length - LineaDeConexion.RUTA_MCP.Length) : baseUrl;
    }

    private static string Esc(string ruta)
    {
        return Uri.EscapeDataString(ruta.Trim());
    }

    // El ultimo nombre de una ruta, sea de Windows o no.
    private static string Nombre(string ruta)
    {
        string limpia = ruta.Trim().TrimEnd('\\', '/');
        return limpia.Substring(limpia.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
    }

    // Un campo de texto de una respuesta; null si no esta o esta vacio.
    private static string Campo(JsonNode nodo, string clave)
    {
        string texto = Puente.Texto(nodo, clave);
        return string.IsNullOrEmpty(texto) ? null : texto;
    }

    private static List<string> Excluidos(JsonNode args)
    {
        return Patrones(args, "exclude") ?? Transferencia.ExcluidosPorDefecto();
    }

    // Una lista de patrones: un array, o un texto separado por comas; null si no viene.
    private static List<string> Patrones(JsonNode args, string nombre)
    {
        JsonNode valor = args?[nombre];
        if (valor == null) { return null; }
        List<string> patrones = new List<string>();
        if (valor is JsonArray lista)
        {
            foreach (JsonNode p in lista) { if (p != null) { patrones.Add(p.ToString()); } }
        }
        else
        {
            patrones.AddRange(valor.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        return patrones;
    }
}
