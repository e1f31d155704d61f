/*
 * Runs the guardian: it turns the lock's settings into an MCP server with agent, desktop, script
 * and child-server tools, serves it over an HTTP transport, and adds anonymous routes for the
 * technician's knock, session close, session check, notes and events. Arrancar must succeed before
 * any route handler runs, because it sets Puerta, the tools and the helper path that the handlers
 * and AlCerrarLaSesion use. Parar undoes the start in reverse order and runs its body at most
 * once. IdentidadesConocidas keeps a certificate fingerprint per slot in a JSON file in the
 * folder. The remaining classes mostly carry data between callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Talvivio.Mcp.Server;

namespace Golem {
  public class AgenteDelGuardian {
    private Cerradura _cerradura; private string _carpeta; private Auditoria _log; private Textos _textos;
    private string _host; private int _puerto;
    private X509Certificate2 _cert; private CancellationTokenSource _cts; private Task _enMarcha;
    private ToolsDelAgente _tools; private HijosMcp _hijos; private ViaDelAyudante _via;
    private Cortafuegos _cortafuegos;
    /// <summary>
    /// 0 until Parar first runs, then 1; Parar swaps it atomically so concurrent or repeated calls
    /// tear down only once.
    /// </summary>
    private int _parado;

    /// <summary>
    /// 16 * 1024 = 16384 bytes, the body cap for the knock and note routes; the other guardian
    /// routes allow 1024 bytes.
    /// </summary>
    public const int TOPE_CUERPO_NOTA = 16 * 1024;

    public SesionDelGuardian Sesion { get; private set; }

    public PuertaDelGuardian Puerta { get; private set; }

    // En arranque real el lanzador es un LanzadorEnSesion; LanzadorDePrueba lo sustituye en las pruebas.
    public ViaDelAyudante Via { get { return _via; } }
    /// <summary>
    /// Static, so one assignment applies to every guardian in the process until it is cleared.
    /// </summary>
    public static ILanzadorDelAyudante LanzadorDePrueba { get; set; }

    /// <summary>
    /// The door reads this through its Firmante delegate on each call, so assigning a new
    /// certificate after Arrancar is seen without restarting.
    /// </summary>
    public X509Certificate2 Identidad { get; set; }
    public string HuellaDelCertificado { get; private set; }

    public AgenteDelGuardian(Cerradura cerradura, string carpeta, Auditoria log, Textos textos,
                             string host, int puerto, X509Certificate2 cert) {
      _cerradura = cerradura; _carpeta = carpeta; _log = log; _textos = textos;
      _host = host; _puerto = puerto; _cert = cert;
      // Inactivity minutes go to the session as given, while the handover time is converted to
      // seconds: 5 minutes becomes 300.
      Sesion = new SesionDelGuardian(log, cerradura.MinutosDeInactividad);
      Sesion.SegundosDeCesion = cerradura.MinutosDeCesion * 60;
      // Empty string when there is no certificate, which is also the value passed into the
      // connection line.
      HuellaDelCertificado = cert == null ? "" : EphemeralCertificate.Fingerprint(cert);
      Identidad = cert;
    }

    public static string[] ArgumentosDe(Cerradura c, string host, int puerto) {
      List<string> a = new List<string>();
      a.Add("serve"); a.Add("--host"); a.Add(host); a.Add("--port"); a.Add(puerto.ToString());
      a.Add("--idle-minutes"); a.Add(c.MinutosDeInactividad.ToString());
      if (c.Permitidas != null) { a.Add("--allow"); a.Add(string.Join(",", c.Permitidas)); }
      if (c.SoloLectura) a.Add("--read-only");
      return a.ToArray();
    }

    // null si escucha. Si no, la razon (puerto ocupado, etc.).
    public string Arrancar() {
      Ajustes aj = Ajustes.Leer(ArgumentosDe(_cerradura, _host, _puerto), "golem", Idioma.Elegir(null));
      if (aj.Fallo()) return aj.Error;

      McpServerInfo inf = new McpServerInfo("golem", Instrucciones.DelAgente(aj.MinutosDeInactividad));
      inf.Version = Arranque.Version();
      McpServer s = new McpServer(inf);
      // Read-only locks get the PermisoDeSoloMirar subtype; both are built from the same parsed
      // allow list.
      Permiso p = aj.SoloLectura ? (Permiso)new PermisoDeSoloMirar(aj.Permitidas) : new Permiso(aj.Permitidas);
      // Every permission result is passed through the session's ConEspera before it reaches the
      // caller.
      p.Posdata = r => Sesion.ConEspera(r);
      Pendientes pend = new Pendientes(new EstadoDeServicios());
      _tools = new ToolsDelAgente(aj, null);
      _tools.Guardian = _cert == null ? "tunnel" : "direct";
      // The pending list and the agent tools share one Trabajos instance, so jobs seen by one are
      // seen by the other.
      _tools.Pendientes = pend; pend.Trabajos = _tools.Trabajos;
      _tools.Permiso = p;
      _tools.RelojDeSesion = () => { return Sesion.RelojVivo(); };
      _tools.Registrar(s, _log);

      // The manifest read is async but is blocked on here, so Arrancar stays synchronous and
      // returns only after the scripts folder is read.
      Manifiesto man = Manifiesto.LeerAsync(Path.Combine(_carpeta, Manifiesto.CARPETA),
        new Powershell(Manifiesto.SALIDA_KB, aj.Pwsh), CancellationToken.None, _log).GetAwaiter().GetResult();
      ILanzadorDelAyudante lanz = LanzadorDePrueba
        ?? new LanzadorEnSesion(Environment.ProcessPath);
      _via = new ViaDelAyudante(lanz, _log);
      _tools.Via = _via;
      ToolsDeEscritorio.Publicar(s, _log, p, _tools, man, _via);

      ToolsDeScripts ts = new ToolsDeScripts(man, _tools.Ps, _carpeta, p);
      ts.Trabajos = _tools.Trabajos; ts.Registrar(s, _log);
      ConfiguracionMcp cm = ConfiguracionMcp.Leer(_carpeta);
      // A bad child-server config stops startup before any child process is started, with the
      // reason prefixed by the file name.
      if (cm.Fallo) {
        return "golem.mcp.json: " + cm.ErrorMotivo;
      }
      _hijos = HijosMcp.ArrancarAsync(cm, _log).GetAwaiter().GetResult();
      ToolsDeHijos th = new ToolsDeHijos(_hijos, p);
      th.Registrar(s, _log);
      _tools.Hijos = _hijos;
      _hijos.Vigilar(s, th, _log);
      th.RegistrarRecarga(s, _log, _carpeta);
      // Checked after the children are started, so on failure they and the helper are released
      // before the reason is returned.
      string errorDeArranque = p.ErrorDeArranque();
      if (errorDeArranque != null) {
        SoltarHijos();
        return errorDeArranque;
      }

      // The session gets its pending list and close hook only once every earlier step has
      // succeeded.
      Sesion.Pendientes = pend;
      Sesion.AlCerrar = () => { AlCerrarLaSesion(); };

      Puerta = new PuertaDelGuardian(_cerradura, Sesion, _log, _textos);
      Puerta.Firmante = () => { return Identidad; };
      Puerta.Linea = (host, token) => { return Banner.LineaDeConexion("https://" + host, token, HuellaDelCertificado); };
      HttpTransportOptions o = new HttpTransportOptions(_host, _puerto);
      // Si escucha solo en loopback, el firewall no se toca.
      if (!o.SoloLoopback()) {
        _cortafuegos = new Cortafuegos(new Netsh(), _log, new EscuchasDeWindows());
        // The firewall result is stored on the tools, and Maquina.Elevado() tells Cortafuegos
        // whether the process runs elevated.
        _tools.Cortafuegos = _cortafuegos.Asegurar(_host, _puerto, Maquina.Elevado());
      }
      Sesiones ses = new Sesiones(_log);
      // When the last transport session goes away the helper process is released; the null check
      // covers a missing helper path.
      ses.AlQuedarseSinSesiones = () => {
        if (_via != null) _via.Soltar();
      };
      Portero portero = new Portero(Sesion, _log);
      portero.Sesiones = ses;
      // Authorization for ordinary transport requests is delegated to the Portero, which shares
      // the guardian session and the Sesiones tracker.
      o.Authorize = ctx => portero.Revisar(ctx);
      o.Certificate = _cert;
      HttpTransport ht = new HttpTransport(s, o);
      new RutasDeFicheros(_log).Registrar(ht);
      ses.Registrar(ht);
      _tools.Sesiones = ses;

      // These routes are anonymous to the transport: the knock is judged by the door, and every
      // other handler checks the Authorization token against the session itself.
      ht.AddRoute("POST", PuertaDelGuardian.RUTA, ctx => AtenderAsync(ctx),
                  new McpRouteOptions { Anonima = true, MaxCuerpoBytes = TOPE_CUERPO_NOTA });
      ht.AddRoute("POST", PuertaDelGuardian.RUTA_CERRAR, ctx => CerrarAsync(ctx), new McpRouteOptions { Anonima = true, MaxCuerpoBytes = 1024 });
      ht.AddRoute("GET", PuertaDelGuardian.RUTA_CERRAR, ctx => PorQueSeCerroAsync(ctx), new McpRouteOptions { Anonima = true, MaxCuerpoBytes = 1024 });
      ht.AddRoute("GET", PuertaDelGuardian.RUTA_SESION, ctx => SesionVivaAsync(ctx), new McpRouteOptions { Anonima = true, MaxCuerpoBytes = 1024 });
      ht.AddRoute("POST", PuertaDelGuardian.RUTA_NOTAS, ctx => DejarNotaAsync(ctx), new McpRouteOptions { Anonima = true, MaxCuerpoBytes = TOPE_CUERPO_NOTA });
      ht.AddRoute("GET", PuertaDelGuardian.RUTA_NOTAS, ctx => LeerNotasAsync(ctx), new McpRouteOptions { Anonima = true, MaxCuerpoBytes = 1024 });
      ht.AddRoute("GET", PuertaDelGuardian.RUTA_EVENTOS, ctx => EventosAsync(ctx), new McpRouteOptions { Anonima = true, MaxCuerpoBytes = 1024 });
      _cts = new CancellationTokenSource();
      _enMarcha = ht.RunAsync(_cts.Token);
      // If the port never starts listening, the transport's own exception message, when there is
      // one, is added to the reason, and Parar releases whatever was already started.
      if (!Functions.EsperarAEscuchar(_puerto, _enMarcha, _host)) {
        string razon = "no pudo escuchar en el puerto " + _puerto;
        if (_enMarcha.IsFaulted && _enMarcha.Exception != null)
          razon = razon + ": " + _enMarcha.Exception.GetBaseException().Message;
        Parar("the guardian did not start listening");
        return razon;
      }
      _log.Nota("guardian escuchando en " + (_cert == null ? "http://" : "https://") + _host + ":" + _puerto
                + (_cert == null ? ", sin certificado propio (el TLS lo pone el tunel)" : ", certificado " + HuellaDelCertificado) + ", " + s.Tools().Count + " tools");
      return null;
    }

    // POST /guardian/toque: la puerta responde al toque con 200 si lo acepta y 403 si no.
    private async Task AtenderAsync(HttpContext ctx) {
      // The whole body and the request Host header are handed to the door; the door's result picks
      // 200 or 403 and supplies the response body.
      using (StreamReader lector = new StreamReader(ctx.Request.Body, Encoding.UTF8)) {
        string cuerpo = await lector.ReadToEndAsync();
        ResultadoDelToque r = Puerta.Tocar(cuerpo, ctx.Request.Host.Value, DateTimeOffset.UtcNow);
        await ContestarAsync(ctx, r.Ok ? 200 : 403, r.Cuerpo);
      }
    }

    // POST /guardian/close: cierra la sesion si el token de la cabecera es el suyo; 204 si cerro, 404 si no.
    private async Task CerrarAsync(HttpContext ctx) {
      string cuerpo;
      // A read failure leaves the body null, which MotivoDelCierre turns into "unspecified" rather
      // than failing the close.
      try { using (StreamReader lector = new StreamReader(ctx.Request.Body, Encoding.UTF8)) cuerpo = await lector.ReadToEndAsync(); }
      catch (Exception) { cuerpo = null; }
      string motivo = MotivoDelCierre(cuerpo);
      string tok = Secreto.TokenDeCabecera(ctx.Request.Headers["Authorization"].ToString());
      // Only the current session's token can close it; any other token gives 404, so a stale
      // client cannot close a newer session.
      bool cerrada = Sesion.CerrarSiEs(tok, motivo);
      if (_log != null) _log.Nota("POST /guardian/close" + (cerrada ? ": " + motivo : " sin sesion que cerrar con ese token"));
      ctx.Response.StatusCode = cerrada ? 204 : 404;
    }

    /// <summary>
    /// Session-close hook. Jobs are killed first, and the finally still releases the helper if
    /// killing throws; helper errors are swallowed, but a kill error reaches the caller.
    /// </summary>
    public void AlCerrarLaSesion() {
      try { _tools.Trabajos.MatarTodos(); }
      finally {
        try { if (_via != null) _via.Soltar(); } catch (Exception) { }
      }
    }

    private async Task SesionVivaAsync(HttpContext ctx) {
      string tok = Secreto.TokenDeCabecera(ctx.Request.Headers["Authorization"].ToString());
      // Anything but the token of the live session gets 401 with no body.
      if (!Sesion.EsLaVigente(tok)) { ctx.Response.StatusCode = 401; return; }
      JsonObject o = new JsonObject(); o.Add("state", JsonValue.Create("open"));
      await ContestarAsync(ctx, 200, o.ToJsonString());
    }

    // GET /guardian/close: por que y cuando se cerro la sesion de ese token; 404 si no hay nada.
    private Task PorQueSeCerroAsync(HttpContext ctx) {
      string tok = Secreto.TokenDeCabecera(ctx.Request.Headers["Authorization"].ToString());
      // Asked for the current time so the session can decide whether the remembered closure still
      // applies; null becomes 404 with no body.
      CierreRecordado c = Sesion.PorQueSeCerro(tok, DateTimeOffset.UtcNow);
      if (c == null) { ctx.Response.StatusCode = 404; return Task.CompletedTask; }
      JsonObject o = new JsonObject();
      o.Add("reason", JsonValue.Create(c.Motivo));
      o.Add("closed_at", JsonValue.Create(BuzonDelGuardian.Iso(c.Cuando)));
      return ContestarAsync(ctx, 200, o.ToJsonString());
    }

    // POST /guardian/notes: sin lector valido, 401.
    private async Task DejarNotaAsync(HttpContext ctx) {
      DateTimeOffset ahora = DateTimeOffset.UtcNow;
      string tok = Secreto.TokenDeCabecera(ctx.Request.Headers["Authorization"].ToString());
      // The token is checked before the body is read, so an unauthorized client never has its body
      // consumed.
      LectorDelBuzon lector = Sesion.Lector(tok, ahora);
      if (lector == null) { ctx.Response.StatusCode = 401; return; }
      string cuerpo;
      // Any exception while reading the body is answered as 413 with the mailbox's too-large error
      // body.
      try { using (StreamReader l = new StreamReader(ctx.Request.Body, Encoding.UTF8)) cuerpo = await l.ReadToEndAsync(); }
      catch (Exception) { await ContestarAsync(ctx, 413, ResultadoDeNota.Fallo(413, BuzonDelGuardian.ERROR_GRANDE).Cuerpo()); return; }
      // Una nota vacia o mal formada: 400.
      string para = null; string texto = null;
      try {
        // A null body parses as "" and throws, non-object JSON throws, and a non-string "to" or
        // "text" throws in GetValue; all of these give 400. Missing fields stay null and are left
        // for DejarNota to judge.
        JsonObject o = JsonNode.Parse(cuerpo ?? "") as JsonObject;
        if (o == null) throw new FormatException();
        if (o["to"] != null) para = o["to"].GetValue<string>();
        if (o["text"] != null) texto = o["text"].GetValue<string>();
      } catch (Exception) { await ContestarAsync(ctx, 400, ResultadoDeNota.Fallo(400, BuzonDelGuardian.ERROR_FORMA).Cuerpo()); return; }
      // The status code comes from the mailbox result, not from this handler.
      ResultadoDeNota r = Sesion.DejarNota(lector, para, texto, ahora);
      await ContestarAsync(ctx, r.Estado, r.Cuerpo());
    }

    // GET /guardian/notes: toma las notas pendientes del lector. Sin lector valido, 401.
    private async Task LeerNotasAsync(HttpContext ctx) {
      LectorDelBuzon lector = Sesion.Lector(Secreto.TokenDeCabecera(ctx.Request.Headers["Authorization"].ToString()), DateTimeOffset.UtcNow);
      if (lector == null) { ctx.Response.StatusCode = 401; return; }
      JsonArray notas = new JsonArray();
      // Notes are fetched by the reader's key and each is written in its outward form under
      // "notes".
      foreach (NotaDelGuardian n in Sesion.Buzon.TomarNotas(lector.Clave)) notas.Add(n.ParaFuera());
      JsonObject r = new JsonObject();
      r.Add("notes", notas);
      await ContestarAsync(ctx, 200, r.ToJsonString());
    }

    // GET /guardian/events?wait_s: espera eventos del buzon. Sin lector valido, 401.
    private async Task EventosAsync(HttpContext ctx) {
      LectorDelBuzon lector = Sesion.Lector(Secreto.TokenDeCabecera(ctx.Request.Headers["Authorization"].ToString()), DateTimeOffset.UtcNow);
      if (lector == null) { ctx.Response.StatusCode = 401; return; }
      // The wait comes from the wait_s query value as parsed by PlazoPedido; the wait also ends if
      // the client aborts the request.
      int plazo = BuzonDelGuardian.PlazoPedido(ctx.Request.Query["wait_s"].ToString());
      List<JsonObject> salidos = await Sesion.Buzon.EsperarAsync(lector.Clave, plazo, ctx.RequestAborted);
      // If the client went away while waiting, nothing is written back.
      if (ctx.RequestAborted.IsCancellationRequested) return;
      JsonArray lista = new JsonArray();
      foreach (JsonObject u in salidos) lista.Add(u);
      JsonObject r = new JsonObject();
      r.Add("events", lista);
      await ContestarAsync(ctx, 200, r.ToJsonString());
    }

    private static async Task ContestarAsync(HttpContext ctx, int estado, string cuerpo) {
      // Status and content type are set before the body is written, since the first write sends
      // the headers.
      ctx.Response.StatusCode = estado;
      ctx.Response.ContentType = "application/json; charset=utf-8";
      await ctx.Response.WriteAsync(cuerpo);
    }

    // Solo "disconnect" e "identity" se aceptan como motivo; cualquier otra cosa, o nada, queda en unspecified.
    public static string MotivoDelCierre(string cuerpo) {
      // Example: {"reason":"identity"} gives "closed by the technician (identity)".
      // {"reason":"Disconnect"} gives "(unspecified)" because the match is ordinal and
      // case-sensitive; invalid JSON and non-string reasons are caught and give the same.
      string motivo = "unspecified";
      try {
        if (!string.IsNullOrWhiteSpace(cuerpo)) {
          JsonObject o = JsonNode.Parse(cuerpo) as JsonObject;
          string r;
          if (o != null && o["reason"] is JsonValue v && v.TryGetValue<string>(out r)
              && (string.Equals(r, "disconnect", StringComparison.Ordinal)
                  || string.Equals(r, "identity", StringComparison.Ordinal)))
            motivo = r;
        }
      } catch (Exception) { }
      return "closed by the technician (" + motivo + ")";
    }

    public void Parar(string motivo) {
      if (Interlocked.Exchange(ref _parado, 1) != 0) return;
      // The session is closed with the reason before the listener stops, so its close hook runs
      // first.
      Sesion.Cerrar(motivo);
      // Cancels the transport and waits at most 5000 ms for it to finish; a timeout or fault is
      // ignored.
      try { if (_cts != null) _cts.Cancel(); if (_enMarcha != null) _enMarcha.Wait(5000); } catch (Exception) { }
      try { if (_tools != null) _tools.Trabajos.MatarTodos(); } catch (Exception) { }
      SoltarHijos();
      // El firewall: se retira solo si llego a crearse.
      try { if (_cortafuegos != null) _cortafuegos.Retirar(); } catch (Exception) { }
    }

    // Los hijos MCP que alzo este proceso y el ayudante.
    private void SoltarHijos() {
      // Each release has its own try so a failure in one does not skip the other.
      try { if (_hijos != null) _hijos.Cerrar(); } catch (Exception) { }
      try { if (_via != null) _via.Soltar(); } catch (Exception) { }
    }
  }

  public class ToqueDelTecnico {
    public string Linea { get; set; }
    public JsonNode Fallo { get; set; }
    public JsonObject Guardian { get; set; }
    public JsonObject Identidad { get; set; }
    public string Nota { get; set; }
    public EsperaDelGuardian Espera { get; set; }
    public JsonObject Relevo { get; set; }
  }

  public class EsperaDelGuardian {
    public string WaitToken { get; set; }
    public string EventsUrl { get; set; }
    public string SessionId { get; set; }
    public DateTimeOffset Hora { get; set; }
    public string Spki { get; set; }
    public string Confianza { get; set; }
  }

  public class ResultadoDeRenovacion {
    public bool Ok { get; set; }
    public string Codigo { get; set; }
    public Credencial Credencial { get; set; }
  }

  // Las huellas de certificado recordadas por ranura, en guardians.json dentro de la carpeta.
  public static class IdentidadesConocidas {
    public const string FICHERO = "guardians.json";

    public static string Ruta(string carpeta) {
      // A null folder yields just the file name, resolved against the current directory.
      return Path.Combine(carpeta ?? "", FICHERO);
    }

    // Un fichero ilegible se trata como vacio y se guarda una copia aparte.
    public static JsonObject Leer(string carpeta, Auditoria log) {
      string ruta = Ruta(carpeta);
      try {
        // A missing file counts as empty and makes no backup copy.
        if (!File.Exists(ruta)) return new JsonObject();
        JsonObject o = JsonNode.Parse(File.ReadAllText(ruta, Encoding.UTF8)) as JsonObject;
        // Valid JSON that is not an object is sent into the same catch as unreadable text.
        if (o == null) throw new InvalidDataException("no es un objeto JSON");
        return o;
      } catch (Exception e) {
        if (log != null) log.Nota("guardians.json no se puede leer (" + e.Message + "): se trata como vacio; se guarda una copia en guardians.json.ilegible");
        // The backup overwrites any earlier .ilegible copy; a failed copy is ignored.
        try { File.Copy(ruta, ruta + ".ilegible", true); } catch (Exception) { }
        return new JsonObject();
      }
    }

    /// <summary>
    /// Returns null when the slot is absent, has no "huella", or the file cannot be read; a
    /// non-string value throws in GetValue and is also turned into null.
    /// </summary>
    public static string De(string carpeta, string ranura, Auditoria log) {
      try {
        JsonObject todas = Leer(carpeta, log);
        JsonObject una = todas[ranura] as JsonObject;
        if (una == null || una["huella"] == null) return null;
        return una["huella"].GetValue<string>();
      } catch (Exception) { return null; }
    }

    /// <summary>
    /// Read-modify-write of the whole file: the slot's entry is replaced, not merged. Because Leer
    /// returns an empty object for an unreadable file, saving after that rewrites the file with
    /// only this slot. Any error is logged and not thrown.
    /// </summary>
    public static void Guardar(string carpeta, string ranura, string huella, string nombre, Auditoria log) {
      try {
        JsonObject todas = Leer(carpeta, log);
        JsonObject una = new JsonObject();
        una.Add("huella", JsonValue.Create(huella));
        // UTC timestamp to the second in ISO form with a literal Z, using the invariant culture so
        // the format does not vary with locale.
        una.Add("desde", JsonValue.Create(DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)));
        una.Add("nombre", JsonValue.Create(nombre ?? ""));
        todas[ranura] = una;
        Directory.CreateDirectory(carpeta);
        JsonSerializerOptions opciones = new JsonSerializerOptions();
        opciones.WriteIndented = true;
        // Written indented and as UTF-8 without a byte-order mark.
        File.WriteAllText(Ruta(carpeta), todas.ToJsonString(opciones), new UTF8Encoding(false));
      } catch (Exception e) {
        if (log != null) log.Nota("no se pudo guardar la identidad de la ranura " + ranura + " en guardians.json: " + e.Message);
      }
    }
  }

  public class CertificadoVisto {
    public string Huella { get; set; }
    public byte[] Spki { get; set; }

    /// <summary>
    /// Records the fingerprint (empty without a certificate) and the exported SubjectPublicKeyInfo
    /// bytes, which stay null for no certificate or a failed export. It returns true in every case.
    /// </summary>
    public bool Mirar(X509Certificate2 cert) {
      Huella = cert == null ? "" : EphemeralCertificate.Fingerprint(cert);
      try { Spki = cert == null ? null : cert.PublicKey.ExportSubjectPublicKeyInfo(); }
      catch (Exception) { Spki = null; }
      return true;
    }
  }

  public class ToqueArmado {
    public ECDsa Clave { get; set; }
    public Credencial Credencial { get; set; }
    public byte[] Nonce { get; set; }
    public string Nonce64 { get; set; }
    public string Cuerpo { get; set; }

    /// <summary>
    /// Summarizes the credential's holder, ISV and expiry plus the given path; Credencial must be
    /// set before calling, as it is read without a null check.
    /// </summary>
    public JsonObject ParaElEstado(string via) {
      JsonObject o = new JsonObject();
      o.Add("holder", JsonValue.Create(Credencial.Titular));
      o.Add("isv", JsonValue.Create(Credencial.Isv));
      o.Add("expires", JsonValue.Create(Credencial.Caduca));
      o.Add("via", JsonValue.Create(via));
      return o;
    }
  }

  public class CierreDelGuardian {
    public int Estado { get; set; }
    public bool Soltada { get; set; }
    public string Motivo { get; set; }
  }
}
