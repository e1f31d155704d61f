namespace Golem;

using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

/// <summary>
/// The loop the installed guardian runs: ask the portal, wait as its answer says, and publish the answer to a touch.
///
/// Separated from the HTTP calls and from the cloudflared process so the loop itself is testable.
///
/// 1) Write the state to the log on a CHANGE, never on an "I'm fine": a probe every minute would fill the log
///    with nothing. The change also goes to the state file in the common folder, which the GUI and the help desk
///    can read.
///
/// 2) Reply to every touch, also when opening the session failed: otherwise the technician gets a bare
///    "fetch failed" while the guardian already knows the real cause and says so.
///    Between sessions the tunnel stays open for <see cref="SegundosDeGraciaDelTunel"/> seconds counted from the
///    close, and the next session within that window reuses it. So a touch always leaves, whichever it is:
///    - With a tunnel: what the listener answered, with the nonce and this signature.
///    - Without a tunnel: only an error (<see cref="SIN_TUNEL"/> or <see cref="TUNEL_LIMITADO"/>), the recovery
///      note, the nonce and this signature, so that the technician stops waiting.
///
/// 3) The guardian's signature covers the nonce the touch carried and the published epk, iv, blob and error, so
///    that a reply cannot be swapped or moved to another touch without being detected.
/// </summary>
public class SondeoDelGuardian
{
    /// <summary>Probes failing in a row double the wait, and the wait cannot go beyond this.</summary>
    public const int RETROCESO_MAXIMO = 300;
    /// <summary>While the key is rejected (401) there is not going to be a moment when it is recognised back: you
    /// have to run install again. So it is retried once an hour.</summary>
    public const int SEGUNDOS_TRAS_401 = 3600;
    /// <summary>The grace is counted in seconds from the guardian's startup, and it is what separates "the slot
    /// has not been registered yet" from the forever 401.</summary>
    public const int SEGUNDOS_DE_GRACIA_401 = 600;
    /// <summary>How long the guardian's tunnel stays up after the last session closes, in case the help desk
    /// opens another shortly afterwards: then it reuses the same one (the URL is the same).</summary>
    public const int SEGUNDOS_DE_GRACIA_DEL_TUNEL = 600;

    /// <summary>The URL of the open tunnel, or null. A session and the shutdown callback of the session that is
    /// closing come from different threads, so these two fields are only read or written under the lock.</summary>
    private string _urlDelTunel;
    /// <summary>Gives the pending close its turn: a new tunnel, or the opening of another session before the
    /// grace runs out, invalidates it.</summary>
    private int _generacion;

    /// <summary>The least the guardian waits between probes when nothing has moved for a while.</summary>
    public const int SEGUNDOS_EN_REPOSO = 60;
    /// <summary>How long without movement before the guardian goes to rest.</summary>
    public const int SEGUNDOS_PARA_REPOSO = 600;
    /// <summary>Seconds an ordered polling rate will not go below. A lower value is ignored and the project's own
    /// rate is kept.</summary>
    public const int ORDENADO_MINIMO = 5;
    /// <summary>And will not go above either: a longer wait would leave a help desk at the other end of the line
    /// for too long after a touch.</summary>
    public const int ORDENADO_MAXIMO = 60;
    /// <summary>Share of the rate the guardian subtracts at random.</summary>
    public const double AZAR = 0.15;

    /// <summary>Moment of the last movement seen. It starts at startup.</summary>
    private DateTimeOffset _ultimoMovimiento;
    /// <summary>Whether the portal answered anything while the time of that call was measured.</summary>
    private bool _contesto;
    /// <summary>Whether the bad header has been reported already: it says so once, not on every probe.</summary>
    private bool _cabeceraMalaAnotada;

    /// <summary>How many seconds DNS is given to publish the name the tunnel has just gained, after it opens and
    /// before the session that carried its URL goes out.</summary>
    public const int SEGUNDOS_DE_DNS = 30;
    /// <summary>And how often it is asked in that wait.</summary>
    public const int PASO_DE_DNS_MS = 2000;

    /// <summary>Machine-readable error code for a touch that could not open a tunnel.</summary>
    public const string SIN_TUNEL = "guardian_sin_tunel";
    public const string NO_ES_429 = "not an HTTP 429 from Cloudflare";
    /// <summary>Recovery note for <see cref="SIN_TUNEL"/>. It is told apart from the rate limit, whose note tells
    /// the technician to knock again, when knocking again does not help.</summary>
    public const string RECUPERACION_SIN_TUNEL =
        "The server accepted the knock but could not open its tunnel (cloudflared), and it was not an HTTP 429 from Cloudflare. Someone there has to check 'golem guardian status' and golem-audit.log, which quotes what cloudflared said.";
    /// <summary>Error response code when Cloudflare answers too many requests for a tunnel.</summary>
    public const string TUNEL_LIMITADO = "guardian_tunnel_rate_limited";
    /// <summary>The first pause after the address limit is five minutes.</summary>
    public const int SEGUNDOS_DE_PAUSA_POR_LIMITE = 300;
    /// <summary>The pause doubles on each further 429, up to this.</summary>
    public const int SEGUNDOS_DE_PAUSA_MAXIMA = 1800;
    /// <summary>A 429 that is not the address limit is Cloudflare's service being busy: it clears in seconds, not in
    /// five whole minutes.</summary>
    public const int SEGUNDOS_DE_PAUSA_CORTA = 60;
    public const int SEGUNDOS_DE_PAUSA_CORTA_MAXIMA = 300;

    /// <summary>Until when not to ask for a tunnel after an HTTP 429 from Cloudflare, under the clock this
    /// object is given.</summary>
    private DateTimeOffset _limitadoHasta;
    /// <summary>Consecutive 429s; each one more doubles the pause until it reaches the maximum.</summary>
    private int _limitesSeguidos;
    /// <summary>And whether the last one was the address limit (error 1015) or the service itself being busy.</summary>
    private bool _limitePorIp;
    /// <summary>Cloudflare's own words for the last refusal, to quote back to the help desk.</summary>
    private string _motivoDelLimite;

    private Cerradura _cerradura;

    /// <summary>The portal secret.</summary>
    private string _secreto;

    private PortalDelGuardian _portal;

    private AgenteDelGuardian _agente;

    /// <summary>Audit of tunnel and probe lifecycle.</summary>
    private Auditoria _log;

    /// <summary>Common folder beside the guardian: the GUI and the help desk read from there the portal state,
    /// and not from the log, which the help desk has no permissions to read.</summary>
    private string _carpeta;

    private string _estado;

    private DateTimeOffset _desde;

    private int _retroceso;

    /// <summary>The tunnel, or null when none is open. It is created and stopped only under the lock,
    /// because the host calls <see cref="CerrarTunel"/> from another thread.</summary>
    private Tunel _tunel;

    /// <summary>Serialises open and close, the loop's, the shutdown callback's and the host's.</summary>
    private object _candado;

    /// <summary>The shutdown callback the session was already using, which this object's own
    /// ends by calling, so that it is not lost.</summary>
    private Action _alCerrarPrevio;
    /// <summary>Creates the tunnel; the tests replace it by one with a fake cloudflared.</summary>
    public Func<ICloudflared> FabricaDeCloudflared { get; set; }

    /// <summary>Plazos.Fijar by default; the tests replace it.</summary>
    public Action<bool> FijarPlazos { get; set; }
    /// <summary>DNS-over-HTTPS endpoint the tunnel's name is checked against.</summary>
    public string Doh { get; set; }
    /// <summary>Whether a name is resolvable from outside this machine.</summary>
    public Func<string, bool> Resuelve { get; set; }
    /// <summary>How long to wait; zero for the tests.</summary>
    public int SegundosDeDns { get; set; }
    /// <summary>Milliseconds between polls.</summary>
    public int PasoDeDnsMs { get; set; }
    /// <summary>How long to wait for the tunnel's URL to appear.</summary>
    public int SegundosDeTunel { get; set; }
    /// <summary>Whether the tunnel's name resolved in the last wait; the tests can only see it this way.</summary>
    public bool UltimaEsperaResolvio { get; private set; }
    public string Estado => _estado;
    public bool HayTunel => _tunel != null;
    /// <summary>Whether the fall back to the local resolver has been noted: it is said once per tunnel.</summary>
    private bool _dnsLocalAnotado;
    public const string FICHERO_DE_PAUSA = "golem.guardian.tunnel-pause.json";
    private DateTimeOffset _arranque = DateTimeOffset.UtcNow;
    /// <summary>Seconds the tunnel stays up after a session closes; zero or less closes it at once.</summary>
    public int SegundosDeGraciaDelTunel { get; set; } = SEGUNDOS_DE_GRACIA_DEL_TUNEL;

    /// <summary>Seconds since startup during which a 401 is not read as a secret that will never be recognised
    /// back: the slot's registration may not have settled yet.</summary>
    public int SegundosDeGracia401 { get; set; } = SEGUNDOS_DE_GRACIA_401;
    /// <summary>The least wait between probes at rest.</summary>
    public int SegundosEnReposo { get; set; } = SEGUNDOS_EN_REPOSO;

    /// <summary>Seconds without movement before going to rest.</summary>
    public int SegundosParaReposo { get; set; } = SEGUNDOS_PARA_REPOSO;
    /// <summary>Random number between 0 and 1 for the noise in the wait.</summary>
    public Func<double> Azar { get; set; } = () => Random.Shared.NextDouble();
    /// <summary>Mockable clock.</summary>
    public Func<DateTimeOffset> Ahora { get; set; } = () => DateTimeOffset.UtcNow;
    /// <param name="cerradura">What the portal says: port, slot and rate.</param>
    /// <param name="secreto">Portal secret.</param>
    /// <param name="portal">Portal client.</param>
    /// <param name="agente">Local endpoint that receives the ticket.</param>
    /// <param name="log">Audit trail: every tunnel, and the probes' outcome when it changes.</param>
    /// <param name="carpeta">Common folder where the portal state is written, so that the GUI and the help
    /// desk can read whether the guardian is alive. null = state writing is disabled, for the tests.</param>
    public SondeoDelGuardian(Cerradura cerradura, string secreto, PortalDelGuardian portal, AgenteDelGuardian agente, Auditoria log, string carpeta)
    {
        _cerradura = cerradura;
        _secreto = secreto;
        _portal = portal;
        _agente = agente;
        _log = log;
        _carpeta = carpeta;
        _estado = "ok";
        _desde = DateTimeOffset.UtcNow;
        _retroceso = 0;
        _candado = new object();
        _ultimoMovimiento = DateTimeOffset.UtcNow;
        FabricaDeCloudflared = () => new Cloudflared();
        Doh = DnsSinCache.DOH;
        Resuelve = h => DnsSinCache.ResuelveFuera(h, Doh, AnotarDnsLocal);
        SegundosDeDns = SEGUNDOS_DE_DNS;
        PasoDeDnsMs = PASO_DE_DNS_MS;
        SegundosDeTunel = 60;
        FijarPlazos = t => Plazos.Fijar(t);
        // Leftovers from a previous guardian: they would make the console answer "guardian: active" while any
        // request came back unanswered.
        EstadoDelPortal.Borrar(carpeta);
        if (cerradura.Modo == "tunnel")
        {
            // Only tunnel mode wires the line, event base and pause check to this object; other
            // modes keep the listener's own.
            agente.Puerta.Linea = (host, token) => Banner.LineaDeConexion(AbrirTunel(), token, "");
            // Events are based on the URL of the live tunnel.
            agente.Puerta.BaseDeEventos = () => UrlDelTunelVivo();
            // No session opens while the pause after a 429 lasts.
            agente.Puerta.AntesDeAbrir = () => PararSiHayPausa();
            // A pause saved before a restart is restored here, so restarting the service does not
            // reset Cloudflare's backoff.
            LeerPausa();
        }
        // A session closing must stop its own tunnel, both when it ended on time and when it did not.
        _alCerrarPrevio = agente.Sesion.AlCerrar;
        agente.Sesion.AlCerrar = AlCerrarLaSesion;
    }

    private void AlCerrarLaSesion()
    {
        try
        {
            // The previous callback runs first, and the finally makes sure the tunnel close is
            // scheduled even if it throws.
            _alCerrarPrevio?.Invoke();
        }
        finally
        {
            ProgramarCierreDelTunel();
        }
    }

    /// <summary>The URL of the live tunnel, or null when none is alive.</summary>
    public string UrlDelTunelVivo()
    {
        lock (_candado)
            return _tunel != null && _tunel.Vivo() ? _urlDelTunel : null;
    }


    /// <summary>Closes the tunnel at the end of the session's grace time, unless another session has opened or a
    /// new tunnel has taken its place first.</summary>
    private void ProgramarCierreDelTunel()
    {
        int generacion;
        int espera;
        lock (_candado)
        {
            if (_tunel == null)
                return;
            espera = SegundosDeGraciaDelTunel;
            if (espera <= 0)
            {
                CerrarTunelSinCandado();
                return;
            }
            // Each open, reuse or close bumps the generation; the delayed close acts only if the
            // number is still the one captured here.
            _generacion++;
            generacion = _generacion;
            Nota($"el tunel sigue {espera} s tras cerrarse la sesion: para la respuesta al tecnico, el motivo del cierre y el aviso a quien espera; si entra otro tecnico, se reutiliza");
        }
        // The delay runs outside the lock so the close does not hold it; the continuation takes
        // the lock again itself.
        Task.Delay(TimeSpan.FromSeconds(espera))
            .ContinueWith(_ => CerrarSiNadieLoToco(generacion));
    }

    private void CerrarSiNadieLoToco(int generacion)
    {
        try
        {
            lock (_candado)
            {
                if (_generacion == generacion)
                    CerrarTunelSinCandado();
            }
        }
        catch (Exception)
        {
            // Background fire-and-forget task: an unobserved exception would tear the process down later, so it is eaten.
        }
    }

    /// <summary>Probe and, when a touch is pending, handle it.</summary>
    /// <returns>
    /// How long to wait before the next. This number comes from what the portal answers, not from a rate fixed at
    /// configuration time.
    /// </returns>
    public int Vuelta()
    {
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            _contesto = false;
            var espera = VueltaSinRed();
            // Only a probe that reached the portal takes off the time the call took: otherwise deducting it would
            // make the guardian sleep less than it should.
            return _contesto ? Descontado(espera, sw.ElapsedMilliseconds) : espera;
        }
        catch (Exception e)
        {
            // The guardian must not die: an unforeseen answer is noted and left for another turn, not the end
            // of the process.
            Nota($"el sondeo fallo por dentro: {e.Message}");
            return _cerradura.SegundosDeSondeo;
        }
    }

    private int VueltaSinRed()
    {
        var r = _portal.Sondear(_cerradura.Ranura, _secreto);
        // A 401 inside the startup grace keeps the normal rate and resets the backoff; only after
        // the grace is it read as a secret that will never be recognised again.
        if (r.Estado == 401)
        {
            if ((DateTimeOffset.UtcNow - _arranque).TotalSeconds < SegundosDeGracia401)
            {
                Cambiar("sin_respuesta", $"el portal aun no reconoce la ranura {Cerradura.RanuraLegible(_cerradura.Ranura)} (401) y el guardian acaba de arrancar: puede que el registro de la ranura no se haya asentado. Se reintenta en cada sondeo durante los primeros {SegundosDeGracia401 / 60} minutos");
                _retroceso = 0;
                return _cerradura.SegundosDeSondeo;
            }
            Cambiar("secreto_rechazado", $"el portal no reconoce el secreto de la ranura {Cerradura.RanuraLegible(_cerradura.Ranura)} (401): ya no es de este guardian. Hay que volver a instalarlo (golem guardian remove e install). Se reintenta una vez por hora");
            _retroceso = 0;
            return SEGUNDOS_TRAS_401;
        }
        // Any other failure (429, 5xx or a network error) doubles the wait, so that the portal is not hammered
        // by a guardian that keeps failing.
        if (r.Estado != 200 && r.Estado != 204)
        {
            Cambiar("sin_respuesta", $"portal sin respuesta desde {DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture)} ({(r.Estado == 0 ? r.Mensaje : $"HTTP {r.Estado} {r.Mensaje}")}); el guardian sigue y reintenta cada vez mas espaciado, hasta cada {RETROCESO_MAXIMO} s");
            // The first failure waits the configured rate and each further one doubles it, capped
            // at RETROCESO_MAXIMO: with a 20 s rate, 20, 40, 80, 160, 300, 300.
            _retroceso = _retroceso == 0 ? _cerradura.SegundosDeSondeo : Math.Min(_retroceso * 2, RETROCESO_MAXIMO);
            // The extra Min still caps the wait when the configured rate alone is already above
            // RETROCESO_MAXIMO.
            return Math.Min(_retroceso, RETROCESO_MAXIMO);
        }
        if (_estado != "ok")
            Cambiar("ok", (_estado == "secreto_rechazado" ? "el portal vuelve a reconocer la ranura" : "portal de vuelta") + $" (desde {_desde.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture)})");
        _retroceso = 0;
        if (r.Estado == 200)
        {
            // A touch is movement: the guardian stays awake for a while after it.
            _ultimoMovimiento = Ahora();
            var toque = r.Decodificado("toque");
            if (toque == null)
                Nota($"el portal entrego un toque que no es Base64 de UTF-8; se descarta");
            else
                Atender(toque);
        }
        // Set only on a 200 or 204, so Vuelta deducts the call's time only from a wait the
        // portal's answer decided; the failure and 401 paths leave it false.
        _contesto = true;
        return Siguiente(r.SondeoOrdenado);
    }


    /// <summary>
    /// How long to wait for the next probe: the rate the portal ordered when one came in, otherwise the project's
    /// own rate, or the rest rate when there is no tunnel and nothing has moved for a while.
    /// </summary>
    /// <param name="ordenado">The rate-request header, or null/junk.</param>
    /// <returns>Seconds to wait for the next probe.</returns>
    public int Siguiente(string? ordenado)
    {
        var previsto = Ordenado(ordenado);
        // An ordered rate wins outright. Otherwise the configured rate applies while a tunnel is
        // up or movement was recent, and after that the rest rate, which never shortens a
        // configured rate that is already longer.
        var espera = previsto > 0 ? previsto :
            HayTunel || (Ahora() - _ultimoMovimiento).TotalSeconds < SegundosParaReposo ? _cerradura.SegundosDeSondeo :
                Math.Max(_cerradura.SegundosDeSondeo, SegundosEnReposo);
        return ConAzar(espera, Azar());
    }

    /// <returns>The portal's own rate, or 0 when the header is absent or is not an in-range integer.</returns>
    private int Ordenado(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
            return 0;
        // NumberStyles.None rejects signs, spaces inside and thousands separators, so "-5", "+30"
        // or "1,000" all fall through to the ignored path.
        if (int.TryParse(texto.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var segundos) && segundos >= ORDENADO_MINIMO && segundos <= ORDENADO_MAXIMO)
            return segundos;
        // The flag never resets, so only the first bad header of this object's life is noted, even
        // if later ones differ.
        if (!_cabeceraMalaAnotada)
        {
            _cabeceraMalaAnotada = true;
            Nota($"el portal pidio X-Golem-Poll-Seconds: '{texto}', que no es un entero entre {ORDENADO_MINIMO} y {ORDENADO_MAXIMO}; se ignora y se sigue con el ritmo propio");
        }
        return 0;
    }

    /// <summary>
    /// How long to wait for the next probe once the time the request took is taken off. A round so
    /// slow that the wait is over is one second, not zero.
    /// </summary>
    /// <param name="espera">How long the portal's own rate says to wait.</param>
    /// <param name="ms">How long the request that has just been answered took.</param>
    /// <returns>Seconds to wait before the next probe.</returns>
    public static int Descontado(int espera, long ms)
    {
        // Whole seconds only, rounded down: a 1999 ms call takes off 1 s. Example: a wait of 30
        // and 4500 ms gives 26; 40000 ms gives 1, not -10.
        var tardado = (int)Math.Min(ms / 1000, int.MaxValue);
        return Math.Max(1, espera - tardado);
    }

    /// <summary>
    /// The wait with a little noise, at most <see cref="AZAR"/> of the rate taken off, and never zero:
    /// several guardians started in the same instant and spaced at the same rate would keep probing in synchrony
    /// for ever. The noise only shortens the wait, never stretches it.
    /// </summary>
    /// <param name="segundos">How long the rate asks to wait.</param>
    /// <param name="azar">A random number between 0 and 1.</param>
    /// <returns>How long to wait before the next probe.</returns>
    public static int ConAzar(int segundos, double azar)
    {
        // The noise is clamped to 0..1 and floored. Example: 60 s with azar 0.5 takes off floor(60
        // × 0.15 × 0.5) = 4, giving 56; at most 9 s is ever taken off 60.
        var descontado = (int)Math.Floor(segundos * AZAR * Math.Max(0, Math.Min(1, azar)));
        // For a 1 s rate nothing is taken off, and the result never drops below one second.
        return Math.Max(1, segundos - descontado);
    }

    /// <summary>
    /// Moves between states, writing to the log and to the state file.
    /// Repetitions of the same state stay silent.
    /// </summary>
    private void Cambiar(string estado, string linea)
    {
        // Only a change of state name is written: a new line under the same state, such as another
        // error text while "sin_respuesta", is never logged or stored again.
        if (_estado == estado)
            return;
        _estado = estado;
        _desde = DateTimeOffset.UtcNow;
        Nota(linea);
        EstadoDelPortal.Escribir(_carpeta, estado, _desde, linea);
    }

    /// <summary>
    /// Takes a decoded ticket: hands it to the listener, which opens the tunnel, and publishes the reply under
    /// the nonce the touch carried, read here before handing the ticket over.
    /// </summary>
    public void Atender(string cuerpo)
    {
        string? nonce = null;
        try
        {
            // The nonce is read before the ticket goes to the listener, so a reply can still be
            // published under it when opening fails; a body that is not JSON, or a nonce that is
            // not a string, leaves it null.
            if (JsonNode.Parse(cuerpo) is JsonObject nodo && nodo["nonce"] != null)
                nonce = nodo["nonce"]!.GetValue<string>();
        }
        catch (Exception)
        {
            nonce = null;
        }
        // The remote destination is host:port formatted with the invariant culture, so the port
        // never picks up locale digit grouping.
        var destinoDeRemoto = _cerradura.HostDeLaLinea() + ":" + _cerradura.Puerto.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ResultadoDelToque r;
        try
        {
            r = _agente.Puerta.Tocar(cuerpo, destinoDeRemoto, DateTimeOffset.UtcNow, "portal");
        }
        catch (TunelLimitadoException e)
        {
            // A pause refused before opening left no session to close.
            if (e is not TunelEnPausaException)
                _agente.Sesion.Cerrar("the tunnel could not be opened");
            Nota($"toque aceptado pero sin tunel: {e.Message} No se pide otro tunel hasta dentro de {e.Segundos.ToString(System.Globalization.CultureInfo.InvariantCulture)} s.");
            r = new ResultadoDelToque
            {
                Ok = false,
                Codigo = TUNEL_LIMITADO,
                Recuperacion = RecuperacionDelLimite(e.Segundos, e.PorIp, e.Motivo),
            };
        }
        catch (TunelNoAbreException e)
        {
            _agente.Sesion.Cerrar("the tunnel could not be opened");
            Nota($"toque aceptado pero sin tunel: {e.Message}");
            // Without this, the help desk keeps only a bare "fetch failed" and does not know what happened; this way
            // it says that the server could not open its own tunnel.
            r = new ResultadoDelToque
            {
                Ok = false,
                Codigo = SIN_TUNEL,
                Recuperacion = RECUPERACION_SIN_TUNEL,
            };
        }
        catch (Exception e)
        {
            _agente.Sesion.Cerrar("the tunnel could not be opened");
            Nota($"toque aceptado pero sin tunel: {Auditoria.Excepcion(e)}");
            r = new ResultadoDelToque
            {
                Ok = false,
                Codigo = SIN_TUNEL,
                Recuperacion = RECUPERACION_SIN_TUNEL,
            };
        }
        // Opening is attempted even without a readable nonce, but then nothing is published, since
        // the signature binds the reply to a nonce.
        if (string.IsNullOrEmpty(nonce))
        {
            Nota("toque sin nonce legible: no hay bajo que publicar la respuesta");
            return;
        }
        JsonObject publicado;
        if (r.Ok)
        {
            // On success the listener's own JSON is published as it stands, with the nonce and
            // signature added on top.
            publicado = (JsonNode.Parse(r.Cuerpo) as JsonObject)!;
        }
        else
        {
            // The same envelope as a successful reply, with empty epk, iv and blob: recovery is a help-desk note
            // and error decides whether to try again.
            publicado = new JsonObject
            {
                ["v"] = 1,
                ["error"] = r.Codigo,
                ["recovery"] = r.Recuperacion,
                ["epk"] = "",
                ["iv"] = "",
                ["blob"] = "",
            };
            if (r.CajaDelDetalle != null)
                publicado.Add("detail_box", r.CajaDelDetalle.DeepClone());
            // The detail box carries its own signature when the listener could make one.
            if (r.FirmaDelDetalle != null)
                publicado.Add("dsig", r.FirmaDelDetalle);
        }
        // The nonce is added before signing because TextoFirmado reads it from this object.
        publicado.Add("nonce", nonce);
        Firmar(publicado);
        var rp = _portal.PublicarBlob(_cerradura.Ranura, _secreto, publicado.ToJsonString());
        if (!rp.Ok())
            Nota($"no se pudo publicar la respuesta al toque en el portal: {(rp.Estado == 0 ? rp.Mensaje : $"HTTP {rp.Estado} {rp.Mensaje}")}");
    }

    /// <summary>
    /// The text the guardian's own key signs over: the nonce the touch carried, then epk|iv|blob of what
    /// is published now, then the error.
    /// With the nonce, the signature says "this answer was made for this touch", and cannot be laid on another.
    /// </summary>
    public static string TextoFirmado(JsonObject o) =>
        Campo(o, "nonce") + "|" + Campo(o, "epk") + "|" + Campo(o, "iv") + "|" + Campo(o, "blob") + "|" + Campo(o, "error");

    private static string Campo(JsonObject o, string nombre)
    {
        try
        {
            // A missing field and one that is not a string both sign as "", so a failed reply's
            // empty epk, iv and blob and an absent field sign the same.
            return o != null && o[nombre] != null ? o[nombre]!.GetValue<string>() : "";
        }
        catch (Exception)
        {
            // A field that cannot be read as text counts as empty.
            return "";
        }
    }

    private void Firmar(JsonObject publicado)
    {
        var cert = _agente.Identidad;
        if (cert == null)
        {
            Nota("sin identidad: la respuesta al toque sale sin firmar y el tecnico la rechazara");
            return;
        }
        using var ec = cert.GetECDsaPrivateKey();
        // The public key goes in before the signature is made, but the signed text covers only
        // nonce, epk, iv, blob and error, so adding fields in another order does not change the
        // signature.
        publicado.Add("guardian", Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo()));
        var firma = ec.SignData(System.Text.Encoding.UTF8.GetBytes(TextoFirmado(publicado)), System.Security.Cryptography.HashAlgorithmName.SHA256);
        publicado.Add("gsig", Convert.ToBase64String(firma));
    }

    /// <summary>
    /// Opens Cloudflare's tunnel, or reuses the one still alive from the previous session.
    /// </summary>
    /// <returns>The tunnel's URL, e.g. "https://xx-yy.trycloudflare.com".</returns>
    /// <exception cref="TunelNoAbreException">If something else than a 429 happens.</exception>
    /// <exception cref="TunelLimitadoException">On an HTTP 429 from Cloudflare, or while the pause after one
    /// lasts: no tunnel is asked for until it runs out.</exception>
    private string AbrirTunel()
    {
        lock (_candado)
        {
            // An open tunnel and its live URL from the previous touch are reused: a new one for each session
            // would cost Cloudflare one.
            if (_tunel != null && _tunel.Vivo() && !string.IsNullOrEmpty(_urlDelTunel))
            {
                // Bumping the generation cancels a close already scheduled by the previous
                // session's grace.
                _generacion++;
                Nota("se reutiliza el tunel de la sesion anterior");
                return _urlDelTunel;
            }
            // This also clears a dead tunnel so that FijarPlazos and the note run before a new
            // attempt.
            CerrarTunelSinCandado();
            // The pause is checked before touching cloudflared.
            var pausa = SegundosDePausa;
            // A pause throws before cloudflared is started, so each further touch during the pause
            // costs Cloudflare nothing and does not lengthen the pause.
            if (pausa > 0)
                throw new TunelLimitadoException(MensajeDeLaPausa(), pausa, _limitePorIp, _motivoDelLimite);
            var t = new Tunel(FabricaDeCloudflared(), _log);
            var abierto = t.Abrir(_cerradura.Puerto, SegundosDeTunel, Comun.Textos.De("en"));
            if (!abierto.Ok())
            {
                if (abierto.Limitado)
                {
                    // Only a 429 counts towards the doubling; any other failure throws without
                    // touching the count or the pause.
                    _limitesSeguidos++;
                    var segundos = PausaTras(_limitesSeguidos, abierto.PorIp);
                    // The pause is measured with Ahora, as SegundosDePausa reads it, so a test
                    // clock controls both.
                    _limitadoHasta = Ahora().AddSeconds(segundos);
                    _limitePorIp = abierto.PorIp;
                    _motivoDelLimite = abierto.Motivo;
                    GuardarPausa();
                    throw new TunelLimitadoException(abierto.Error, segundos, abierto.PorIp, abierto.Motivo);
                }
                throw new TunelNoAbreException(abierto.Error);
            }
            // The file is deleted only when a pause was in force, so ordinary openings touch no
            // disk.
            if (_limitesSeguidos > 0)
                BorrarPausa();
            _limitesSeguidos = 0;
            _tunel = t;
            _urlDelTunel = abierto.Url;
            _generacion++;
            // Open: the session that carries this URL gets the longer waits.
            FijarPlazos(true);
            _dnsLocalAnotado = false;
            // This runs under the lock, so a close from the host or a grace timer waits up to
            // SegundosDeDns for this check.
            UltimaEsperaResolvio = DnsSinCache.Esperar(abierto.Url, Resuelve, SegundosDeDns, PasoDeDnsMs);
            Nota(UltimaEsperaResolvio
                ? $"el nombre del tunel ya resuelve"
                : $"el nombre del tunel aun no resuelve tras {SegundosDeDns} s; se publica igual y el tecnico reintenta por su lado");
            return abierto.Url;
        }
    }

    /// <summary>
    /// With a null folder the pause file goes to the process's current directory.
    /// </summary>
    private string RutaDeLaPausa() => Path.Combine(_carpeta ?? "", FICHERO_DE_PAUSA);

    private void GuardarPausa()
    {
        try
        {
            var nodo = new
            {
                until = _limitadoHasta.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                count = _limitesSeguidos,
                by_ip = _limitePorIp,
                reason = _motivoDelLimite ?? "",
            };
            File.WriteAllText(RutaDeLaPausa(), JsonSerializer.Serialize(nodo), new System.Text.UTF8Encoding(false));
        }
        catch (Exception e)
        {
            // A pause that does not survive the next start is not fatal.
            Nota($"no se pudo guardar la pausa del tunel ({e.Message}): un reinicio la olvidara");
        }
    }

    private void BorrarPausa()
    {
        try
        {
            var ruta = RutaDeLaPausa();
            if (File.Exists(ruta))
                File.Delete(ruta);
        }
        catch (Exception)
        {
            // Harmless: the next write of the file would overwrite it anyway.
        }
    }

    private void LeerPausa()
    {
        try
        {
            var ruta = RutaDeLaPausa();
            if (!File.Exists(ruta))
                return;
            var nodo = JsonNode.Parse(File.ReadAllText(ruta)) as JsonObject;
            // Any missing field or wrong type throws and goes to the catch, which deletes the
            // file.
            var hasta = DateTimeOffset.Parse(nodo!["until"]!.GetValue<string>(),
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            var seguidos = nodo["count"]!.GetValue<int>();
            var falta = (hasta - Ahora()).TotalSeconds;
            // A pause longer than the maximum, or an absurd count, is taken as not there.
            if (seguidos < 1 || seguidos > 1000 || falta > SEGUNDOS_DE_PAUSA_MAXIMA)
            {
                BorrarPausa();
                return;
            }
            _limitadoHasta = hasta;
            _limitesSeguidos = seguidos;
            _limitePorIp = nodo["by_ip"]!.GetValue<bool>();
            _motivoDelLimite = nodo["reason"]!.GetValue<string>();
            if (string.IsNullOrEmpty(_motivoDelLimite))
                _motivoDelLimite = null;
            // An expired pause is restored silently: only a pause still running is noted.
            if (falta > 0)
                Nota($"pausa del tunel recuperada tras el arranque: Cloudflare contesto HTTP 429 antes de parar y faltan {(int)Math.Ceiling(falta)} s para volver a pedir un tunel");
        }
        catch (Exception)
        {
            BorrarPausa();
        }
    }

    private string MensajeDeLaPausa() =>
        "sigue la pausa tras el HTTP 429 de Cloudflare" + (_limitePorIp ? " (error 1015)" : "") + "; no se lanza cloudflared.exe.";

    /// <summary>
    /// Refuses to open a session while the pause after a 429 lasts, unless a live tunnel can be reused, so that
    /// the help desk learns at once that Cloudflare asked to slow down.
    /// </summary>
    private void PararSiHayPausa()
    {
        lock (_candado)
        {
            if (_tunel != null && _tunel.Vivo() && !string.IsNullOrEmpty(_urlDelTunel))
                return;
            var pausa = SegundosDePausa;
            if (pausa > 0)
                throw new TunelEnPausaException(MensajeDeLaPausa(), pausa, _limitePorIp, _motivoDelLimite);
        }
    }

    /// <summary>Seconds left of the pause after an HTTP 429, 0 when there is none. Counted under this object's clock.</summary>
    public int SegundosDePausa
    {
        get
        {
            var falta = (_limitadoHasta - Ahora()).TotalSeconds;
            // Rounded up so a pause with 0.2 s left still reports 1 and is not read as over.
            return falta <= 0 ? 0 : (int)Math.Ceiling(falta);
        }
    }

    /// <summary>
    /// How long the next pause lasts after that many 429s in a row: it doubles from the first pause up to the
    /// cap of its kind.
    /// </summary>
    /// <param name="seguidos">How many 429s back to back so far, this one included.</param>
    /// <returns>Pause length in seconds.</returns>
    public static int PausaTras(int seguidos) => PausaTras(seguidos, true);
    /// <param name="porIp">The kind of the 429: five minutes first for the address limit, and one minute for
    /// Cloudflare's service being busy.</param>
    public static int PausaTras(int seguidos, bool porIp)
    {
        int inicial = porIp ? SEGUNDOS_DE_PAUSA_POR_LIMITE : SEGUNDOS_DE_PAUSA_CORTA;
        int tope = porIp ? SEGUNDOS_DE_PAUSA_MAXIMA : SEGUNDOS_DE_PAUSA_CORTA_MAXIMA;
        var segundos = inicial;
        // Doubling starts from the second 429. Address limit: 300, 600, 1200, then 1800 from the
        // fourth. Service busy: 60, 120, 240, then 300. A count of 0 or 1 gives the first pause.
        for (var n = 2; n <= seguidos; n++)
        {
            segundos *= 2;
            if (segundos >= tope)
                return tope;
        }
        return segundos;
    }

    /// <summary>The recovery note for the address limit.</summary>
    public static string RecuperacionDelLimite(int segundos) =>
        RecuperacionDelLimite(segundos, true, null);

    public static string RecuperacionDelLimite(int segundos, bool porIp, string motivo)
    {
        // Never less than one minute: 30 s left shows as 1 min, 301 s as 6.
        var minutos = Math.Max(1, (int)Math.Ceiling(segundos / 60.0));
        if (!porIp)
            return $"The server accepted the knock, but Cloudflare's quick tunnel service refused the tunnel with HTTP 429" +
                (string.IsNullOrEmpty(motivo) ? "" : $" (it said: {motivo})") + $". It is on Cloudflare's side: the server is fine and nobody has to look at it. This guardian will ask again in {minutos.ToString(System.Globalization.CultureInfo.InvariantCulture)} min: knock again after that.";
        return $"The server accepted the knock, but Cloudflare is rate limiting the quick tunnels requested from its public IP (HTTP 429, error 1015). It is temporary, it happens to every guardian that goes out through that IP, and nobody has to look at the server. This guardian will not ask for a tunnel for another {minutos.ToString(System.Globalization.CultureInfo.InvariantCulture)} min: knock again after that, not before.";
    }

    /// <summary>Called by the host when it stops: the tunnel dies along with the guardian.</summary>
    public void CerrarTunel()
    {
        lock (_candado)
            CerrarTunelSinCandado();
    }

    private void CerrarTunelSinCandado()
    {
        // Closing with no tunnel does nothing: no generation bump, no FijarPlazos(false), no note.
        if (_tunel == null)
            return;
        try
        {
            // The fields are cleared even if stopping throws, so a failed stop still leaves room
            // for a fresh tunnel.
            _tunel.Parar();
        }
        catch (Exception)
        {
            // A tunnel that fails to stop is dropped anyway.
        }
        _tunel = null;
        _urlDelTunel = null;
        _generacion++;
        // Without a tunnel there are no sessions either: the waits go back to normal.
        FijarPlazos(false);
        Nota("tunel parado; el guardian sigue sondeando");
    }

    private void AnotarDnsLocal(string motivo)
    {
        if (_dnsLocalAnotado)
            return;
        _dnsLocalAnotado = true;
        Nota($"dns: {Doh} did not answer ({motivo}); the tunnel name is being checked with this machine's resolver, which may remember a 'does not exist' from earlier");
    }

    private void Nota(string texto) { if (_log != null) _log.Nota(texto); }
}
