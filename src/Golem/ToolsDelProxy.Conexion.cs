/*
 * Publishes the proxy's MCP tools and implements golem_connect. The pasted 'url' is sorted by its
 * shape before any network use: a long line, a twelve-digit number the portal exchanges for that
 * line, an eight-digit guardian slot, or a direct guardian address. Guardian and slot knocks
 * produce the long line, and AbrirAsync then opens the session through the Puente. ConectarAsync
 * runs its steps in a fixed order: check an existing guardian session, renew the credential,
 * knock, resolve the number, settle an alias clash, then apply the licence cap under _abriendo.
 * Wait mode keeps an EsperaDeConexion in the Puente, keyed by call_id and door, and re-knocks only
 * when a resume arrives.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Talvivio.Mcp;
using Talvivio.Mcp.Server;

namespace Golem
{
    // ToolsDelProxy -- las tools del proxy: conectar, desconectar, estado,
    // catalogo, llamadas y el buzon del guardian.
    //
    // Todo el trabajo pesado lo hace el Puente; esto coge los argumentos
    // crudos, comprueba que vienen, y decide qué se le contesta a Claude.

    public partial class ToolsDelProxy
    {
        /// <summary>
        /// Shared state for every tool of this instance; the MCP handlers can run concurrently, so
        /// only _enCurso is guarded by a lock, the opening of a new connection by _abriendo, and the
        /// other fields are read and written without one.
        /// </summary>
        private Puente _puente;
        /// <summary>
        /// The server that Registrar publishes every tool on.
        /// </summary>
        private McpServer _mcp;
        /// <summary>
        /// Never null after construction, because the constructor puts in a default Licencia. The
        /// same instance is handed to the Puente.
        /// </summary>
        private Licencia _licencia;
        private Auditoria _log;
        /// <summary>
        /// Set only when a renewal is really attempted. Until then, each guardian knock checks the
        /// credential file again.
        /// </summary>
        private bool _renovacionIntentada;
        /// <summary>
        /// "renewed" or "failed: &lt;code&gt;" once a renewal was attempted. It is copied into the
        /// 'guardian' object of every guardian connection opened after that.
        /// </summary>
        private string _renovacion;
        /// <summary>
        /// The reason a dead connection was dropped to free its alias or door. AbrirAsync reports
        /// it once as replaced_dead and then clears it.
        /// </summary>
        private string _ultimoReemplazo;
        /// <summary>
        /// Slot knocks still running, keyed by "ranura|pin", so a later call with the same digits
        /// awaits the same task.
        /// </summary>
        private Dictionary<string, ToqueEnCurso> _enCurso = new Dictionary<string, ToqueEnCurso>();
        /// <summary>
        /// Held from the licence cap's check to the end of the open of a new connection, so two
        /// golem_connect calls sent together cannot both pass the cap.
        /// </summary>
        private SemaphoreSlim _abriendo = new SemaphoreSlim(1, 1);

        /// <summary>
        /// 'required' is empty because a call with only 'resume' is valid; ConectarAsync itself
        /// checks for url and token.
        /// </summary>
        public const string ESQUEMA_CONNECT = "{\"type\":\"object\",\"properties\":{\"url\":{\"type\":\"string\",\"description\":\"The agent's URL, or the whole 'golem_connect ...' line exactly as it was pasted to you. Also a twelve-digit Golem number, eight digits of a Golem Guardian slot (optionally followed by the guardian's identity), or 'guardian:https://<server>:<port>'.\"},\"token\":{\"type\":\"string\",\"description\":\"The token. Not needed if it is inside the line.\"},\"cert_sha256\":{\"type\":\"string\",\"description\":\"SHA-256 fingerprint of the certificate, 64 hex. Only with https and a self-signed certificate.\"},\"alias\":{\"type\":\"string\",\"default\":\"vps\",\"description\":\"Prefix for the imported tools. Lowercase, digits and hyphens; no underscores.\"},\"wait\":{\"type\":\"boolean\",\"default\":false,\"description\":\"Only for a guardian (eight digits or guardian:https://...). With wait=true, when the guardian answers busy the call stays pending and each resume knocks again (at most once a minute, up to 10 minutes) until the session is free or the wait expires; nothing knocks by itself: if you stop resuming, the wait is dropped. Without wait, a busy answer tells you who holds the session, but a guardian 1.6.5 or later does not put you in the queue and does not tell the holder that you knocked.\"},\"resume\":{\"type\":\"string\",\"description\":\"The call_id of a golem_connect with wait=true that answered status 'pending'. With it, the other arguments are ignored.\"},\"session\":{\"type\":\"string\",\"maxLength\":128,\"description\":\"Only for a guardian: your own conversation id (e.g. 'local_...' from get_session('self')). Informative: the other technician sees it.\"}},\"required\":[]}";
        public const string ESQUEMA_NOTIFY = "{\"type\":\"object\",\"properties\":{\"alias\":{\"type\":\"string\",\"description\":\"A connection you hold through a guardian: you write as the holder.\"},\"slot\":{\"type\":\"string\",\"description\":\"The guardian you are waiting for, as you passed it to golem_connect (eight digits, or guardian:https://...): you write to the holder.\"},\"text\":{\"type\":\"string\",\"description\":\"The note, 2 KB at most.\"},\"to\":{\"type\":\"string\",\"description\":\"As the holder, the 'id' of someone in 'waiting' (default: the first). As a waiting technician, leave it out (it goes to the holder).\"}},\"required\":[\"text\"]}";
        public const string ESQUEMA_LISTEN = "{\"type\":\"object\",\"properties\":{\"alias\":{\"type\":\"string\",\"description\":\"A connection you hold through a guardian.\"},\"slot\":{\"type\":\"string\",\"description\":\"The guardian you are waiting for, as you passed it to golem_connect.\"}},\"required\":[]}";
        public const string ESQUEMA_ALIAS_OPCIONAL = "{\"type\":\"object\",\"properties\":{\"alias\":{\"type\":\"string\",\"description\":\"The connection's alias. Optional only when there is exactly one connection.\"}},\"required\":[]}";
        public const string ESQUEMA_DISCONNECT = "{\"type\":\"object\",\"properties\":{\"alias\":{\"type\":\"string\",\"description\":\"The alias of the connection to close.\"},\"all\":{\"type\":\"boolean\",\"default\":false,\"description\":\"Without 'alias', close every connection, including other conversations' ones. Only when the human asks for it.\"}},\"required\":[]}";
        public const string ESQUEMA_CALL = "{\"type\":\"object\",\"properties\":{\"alias\":{\"type\":\"string\",\"description\":\"The connection's alias. Optional only when there is exactly one connection.\"},\"tool\":{\"type\":\"string\",\"description\":\"The REMOTE name, without the alias prefix. Required unless 'resume' is given.\"},\"args\":{\"type\":\"object\",\"description\":\"The remote tool's arguments, as they are.\"},\"resume\":{\"type\":\"string\",\"description\":\"The call_id of an earlier call that answered status 'pending'. With it, 'tool' and 'args' are ignored: it waits for that same call and runs nothing again.\"}},\"required\":[]}";

        /// <summary>
        /// The default per-call budget in seconds. ConsejoDeResume also uses it to cap the resume
        /// advice.
        /// </summary>
        public const int SEGUNDOS_POR_LLAMADA = 45;
        /// <summary>
        /// A stored slot knock older than this is discarded, and the next call sends a new one.
        /// </summary>
        public const int MINUTOS_DE_TOQUE_EN_CURSO = 5;

        /// <summary>
        /// Classification codes returned by ClasificarSaludo, which PorQueNoSaludo and AbrirAsync
        /// also use as failure codes.
        /// </summary>
        public const string FALLO_RED = "red";
        public const string FALLO_TOKEN = "token_rechazado";
        public const string FALLO_SIN_HUELLA = "sin_huella";
        public const string FALLO_HUELLA = "huella_no_coincide";
        public const string FALLO_PROTOCOLO = "protocolo";

        /// <summary>
        /// Timeout handed to TecnicoDelGuardian.RenovarAsync.
        /// </summary>
        public int SegundosDeRenovacion { get; set; } = TecnicoDelGuardian.SEGUNDOS_DE_RENOVACION;

        /// <summary>
        /// Clock for the credential renewal check and the listen expiry. The connect wait logic
        /// reads _puente.Ahora instead.
        /// </summary>
        public Func<DateTimeOffset> Ahora { get; set; } = () => DateTimeOffset.UtcNow;

        /// <summary>
        /// Together with MsEntreReclamos, this is how long the portal knock keeps claiming an
        /// answer and how often.
        /// </summary>
        public int SegundosDeReclamo { get; set; } = TecnicoDelGuardian.SEGUNDOS_DE_RECLAMO;

        public int MsEntreReclamos { get; set; } = TecnicoDelGuardian.MS_ENTRE_RECLAMOS;

        /// <summary>
        /// How long EntrarPorRanuraAsync waits for a tunnel host name to resolve.
        /// </summary>
        public int SegundosDeDns { get; set; } = 45;

        /// <summary>
        /// The resolver used by that DNS wait; it can be replaced.
        /// </summary>
        public Func<string, bool> Resuelve { get; set; } = h => DnsSinCache.Resuelve(h);

        /// <summary>
        /// The budget ConectarAsync gives a slot knock before answering pending.
        /// </summary>
        public int SegundosPorLlamada { get; set; } = SEGUNDOS_POR_LLAMADA;

        /// <summary>
        /// The program written into the golem_listen command. ListenAsync falls back to
        /// "golem-client.exe" when this is null.
        /// </summary>
        public string Ejecutable { get; set; } = Environment.ProcessPath;

        /// <summary>
        /// Technician folder for credentials and listen files. When null,
        /// TecnicoDelGuardian.Carpeta() is used.
        /// </summary>
        public string CarpetaDelTecnico { get; set; }

        public string PortalDeCredenciales { get; set; }

        public string PortalDelTecnico { get; set; }

        public ToolsDelProxy(McpServer mcp, Puente puente, Licencia licencia)
        {
            _mcp = mcp;
            _puente = puente;
            // A missing licence becomes a default Licencia, so PegaPorElTope and PonerLicencia
            // always have an object.
            _licencia = licencia ?? new Licencia();
            // The Puente shares this licence object.
            _puente.Licencia = _licencia;
        }

        public void Registrar(Auditoria log)
        {
            // Kept for NotaDeEspera and for the renewal notes. Both skip logging while it is null.
            _log = log;
            // Each tool goes through ToolAuditada with its description, JSON schema and a handler
            // that forwards the raw args and the cancellation token.
            ToolAuditada.Registrar(_mcp, log, "golem_connect",
                "Connects to a Golem agent running on ANOTHER machine. The human will have pasted you a line beginning with 'golem_connect': hand it over whole in 'url' and it splits itself, or fill in url, token and cert_sha256 separately."
                + " On connecting, new tools appear prefixed with the alias ('vps__' by default) -- IN CLAUDE DESKTOP. In CLAUDE CODE the catalog is NOT refreshed after connecting: there, use 'golem_tools' and 'golem_call', which are the normal path and not a workaround."
                + " If the alias was already taken it does NOT fail outright: it asks that connection whether it is still alive. If it is dead -- the agent shut itself down and came back with another token -- it replaces it and tells you so in 'replaced_dead'; if it is the SAME agent with the same token, it reuses it ('reused'); and only if there is ANOTHER live agent behind it does it answer alias_en_uso, saying who it is talking to."
                + " 'other_sessions' says how many MORE clients are connected to that agent."
                + " 'url' TAKES FOUR FORMS: (1) the long 'golem_connect https://... <token> [<cert_sha256>]' line; (2) a TWELVE-digit Golem number ('4827 1593 6042'), which the portal swaps for the line; (3) EIGHT digits, the fixed slot of a server with a Golem Guardian ('3050 7712'), optionally followed by the guardian's 16-hex identity ('3050 7712 B46C-BC08-56E3-9E3A'): it knocks through the portal with this computer's technician credential and waits up to 120 s for the answer. A single call never blocks more than 45 s: if the guardian has not answered by then it returns status 'pending' (not an error) and the knock keeps going; call golem_connect again right away with the SAME eight digits to keep waiting for that same knock; (4) 'guardian:https://<server>:<port>' knocks straight at a guardian with a reachable address."
                + " Through the portal the answer carries 'guardian_identity' {fingerprint, first_seen}: the first time a slot is seen its identity is pinned on this computer, as SSH does, and a 'note' asks to check it against the one 'golem guardian install' printed."
                + " Guardian errors you will see most: guardian_sin_clave and guardian_sin_credencial (the technician has to run golem-client --guardian-key and --guardian-cred); guardian_toque_rechazado (the guardian said no, and its own code and recovery come inside); guardian_ranura_ocupada (another technician has just knocked: try again in a minute); guardian_sin_respuesta_del_guardian (the server is off, or its service cannot reach the portal); guardian_identidad_cambiada (do NOT retry with another fingerprint on your own: a human has to check 'golem guardian status' on the server); guardian_respuesta_firma and guardian_respuesta_sin_firma (the answer was tampered with on the way). Pass the 'recovery' on to the human."
                + " With 'wait': true, a guardian that is busy answers status 'pending' with a 'call_id' instead of the error: call golem_connect with 'resume' set to it to knock again (at most once a minute, up to 10 minutes). Nothing knocks by itself: if you stop resuming for 60 s, the wait is dropped (guardian_wait_dropped); past 10 minutes it is guardian_wait_expired."
                + " For a guardian, pass 'session' with your own conversation id if you can get it (get_session('self') gives 'local_...'): it travels with the knock, outside its signature, and the other technician sees it in 'detail.session_ref' or in 'waiting'."
                + " While the session is taken, golem_notify writes to whoever holds it and golem_listen gives you a command to hear back.",
                ESQUEMA_CONNECT,
                new McpToolHandler((JsonNode args, CancellationToken ct) => ConnectAsync(args, ct)));
            ToolAuditada.Registrar(_mcp, log, "golem_disconnect",
                "Closes a connection and withdraws its tools. ALWAYS pass the 'alias' of the connection you opened. Without 'alias' it only closes the connection when there is exactly one; with more it answers alias_required and closes nothing, because in Claude Desktop every conversation shares this client and some of them may belong to another conversation."
                + " 'all': true closes every one, and is only for when the human asks for it."
                + " A connection opened through a guardian also releases the guardian session, so the slot is free for other technicians at once: the answer says so in 'guardian_session_released' (and 'guardian_release_error' when the guardian could not be told; the local side is closed anyway)."
                + " In Claude Desktop that guardian connection is shared by every conversation on this machine, so disconnecting it cuts them all off that server.",
                ESQUEMA_DISCONNECT,
                new McpToolHandler((JsonNode args, CancellationToken ct) => DisconnectAsync(args, ct)));
            ToolAuditada.Registrar(_mcp, log, "golem_status",
                "Which connections there are, since when, and how many calls they have made. IT ASKS EACH AGENT whether it is still there -- 'alive' is not a guess, it is the answer as of right now -- with one cheap authenticated call; if an agent shut down or restarted, it comes back alive:false with the reason."
                + " Careful: because that call carries the token, it COUNTS AS ACTIVITY and resets the agent's idle countdown. It returns no token."
                + " A connection opened through a Golem Guardian also carries 'guardian': {holder, isv, expires, via ('portal' or 'direct'), identity (through the portal), and renewal when the technician credential renewal was attempted ('renewed' or 'failed: <code>')}; never the credential itself.",
                "{\"type\":\"object\",\"properties\":{},\"required\":[]}",
                new McpToolHandler((JsonNode args, CancellationToken ct) => StatusAsync(args, ct)));
            ToolAuditada.Registrar(_mcp, log, "golem_tools",
                "The remote agent's catalog, with the whole schemas, AND it republishes it here. IN CLAUDE CODE THIS IS THE NORMAL PATH: that client does not refresh the list after connecting, so the '<alias>__*' tools will not show up and this is how you find out what is there."
                + " In Claude Desktop, which does refresh, you only need it if something looks off."
                + " AND CALL IT AGAIN WHENEVER A TOOL ANSWERS 'tool_retirada': the agent's catalog changes while you are connected -- a child MCP server restarts with a different set, a policy publishes more or fewer -- and this is what brings those changes across. It says in 'republished' what it added and removed.",
                ESQUEMA_ALIAS_OPCIONAL,
                new McpToolHandler((JsonNode args, CancellationToken ct) => ToolsAsync(args, ct)));
            // The description is concatenated at registration, so it shows the Puente's
            // SegundosPorLlamada as it was at that moment.
            ToolAuditada.Registrar(_mcp, log, "golem_call",
                "Calls a tool on the remote agent by its REMOTE name (without the alias prefix). IN CLAUDE CODE THIS IS THE NORMAL PATH for everything on the agent, because there the '<alias>__*' tools never make it into the catalog."
                + " In Claude Desktop you can call them directly and this is only needed if something looks off. It returns the remote result as it came, images included."
                + " Pass the 'alias' of YOUR connection: without it, it uses the only connection there is, and with more than one it answers alias_required."
                + " A CALL NEVER BLOCKS MORE THAN " + _puente.SegundosPorLlamada + " s, whatever 'timeout_s' the remote tool accepts: past that it answers status 'pending' with a 'call_id' (not an error) and the remote call keeps going."
                + " Call golem_call again with 'resume' set to that call_id to keep waiting for that SAME call; it is not run again."
                + " The cap exists because an MCP client that gives up on a call restarts this proxy and every connection is lost.",
                ESQUEMA_CALL,
                new McpToolHandler((JsonNode args, CancellationToken ct) => CallAsync(args, ct)));
            ToolAuditada.Registrar(_mcp, log, "golem_notify",
                "Leaves a short note (2 KB at most) for the OTHER technician on a Golem Guardian, through the guardian itself. Two cases: with 'alias' of a connection you hold through a guardian, you are the holder and it goes to someone waiting for that session ('to' = the 'id' from 'waiting'; without 'to', the first in line)."
                + " With 'slot' -- the eight digits or 'guardian:https://...' you passed to golem_connect and that answered busy -- you are waiting and it goes to the holder."
                + " The holder reads it through golem_listen, or in 'notes' of their next tool result. At most 20 of your notes can be undelivered at once (too_many_notes). Against a guardian older than 1.6 it answers guardian_too_old.",
                ESQUEMA_NOTIFY,
                new McpToolHandler((JsonNode args, CancellationToken ct) => NotifyAsync(args, ct)));
            ToolAuditada.Registrar(_mcp, log, "golem_listen",
                "Gives you a 'command' to run with your Monitor tool (or a background shell) to hear a Golem Guardian while you work: it prints ONE JSON LINE PER EVENT -- 'note' (a note for you), 'waiting' (as the holder: someone joined the line), 'session_released' and 'session_yielded' (as a waiting technician: the session is free, knock again; 'to_you' says it was handed to you) -- and ends by itself with a 'listen_ended' line when the connection or the wait closes."
                + " Pass 'alias' of a connection you hold through a guardian, or 'slot' of a guardian you are waiting for. Nothing listens unless you run the command: this proxy never polls by itself."
                + " The token stays in a file only your account can read, never in the command line. 'expires_in_s' is how long the wait token lasts (null for a session). Events already pending come back in 'events'."
                + " A Monitor expires after 30 minutes: call golem_listen again to re-arm it.",
                ESQUEMA_LISTEN,
                new McpToolHandler((JsonNode args, CancellationToken ct) => ListenAsync(args, ct)));
        }

        // -- golem_connect ---------------------------------------------------
        //
        // 'url' admite CUATRO formas (se reconocen por su aspecto, antes de
        // tocar la red):
        //
        //   1. La linea larga: "https://vps:8788 <token> <huella>". Es lo que
        //      imprimio el agente al arrancar, y no necesita portal ninguno.
        //
        //   2. Un numero de Golem: doce cifras ("4827 1593 6042", con o sin
        //      espacios). El portal lo cambia por la linea larga, que llega
        //      cifrada y se descifra aqui con el propio numero.
        //
        //   3. Ocho cifras: la ranura fija de un servidor con un Golem
        //      Guardian ("3050 7712"), con su identidad detras o sin ella. Se
        //      toca por el portal con la credencial del tecnico de este equipo.
        //
        //   4. "guardian:https://host:puerto": se llama directo al guardian de
        //      alli, sin pasar por el portal.
        public static NumeroResuelto PorElNumero(string numero)
        {
            // Cita.Partir splits the twelve digits into the slot the portal knows and the check
            // digits that never leave this machine except as a verifier.
            string ranura;
            string check;
            NumeroResuelto salida = new NumeroResuelto();
            // A number that does not split is rejected before any network call.
            if (!Cita.Partir(numero, out ranura, out check))
            {
                salida.Fallo = Fallo.De("numero_invalido",
                    "'" + numero + "' is not a Golem number.",
                    "A Golem number is TWELVE digits, like '4827 1593 6042'. Check it with "
                    + "the person at the other machine, or ask them for the long 'golem_connect ...' line instead.");
                return salida;
            }

            // The portal receives only the slot and a verifier derived from the check digits and
            // the slot. The check digits themselves are kept as the decryption key.
            RespuestaDelPortal recibo = Portal.Reclamar(ranura, Cita.Verificador(check, ranura));
            if (!recibo.Ok)
            {
                // Portal error codes are turned into Claude-facing failures by FalloDelNumero.
                salida.Fallo = FalloDelNumero(recibo.Error);
                return salida;
            }
            // The blob is decrypted with the check digits and the salt the portal returned. A
            // blank result is taken to mean the digits were wrong.
            string linea = Cita.Descifrar(recibo.Blob, check, recibo.Sal);
            if (String.IsNullOrWhiteSpace(linea))
            {
                salida.Fallo = Fallo.De("numero_no_abre",
                    "The portal gave the appointment for slot " + ranura + " but it did not decrypt: the last eight digits are not the right ones.",
                    "Ask the person at the other machine to read you the number again. That appointment "
                    + "is already spent, so they have to press the button again and give you the NEW number.");
                return salida;
            }
            // On success Linea holds the long line and Fallo stays null. ConectarAsync then treats
            // it like a pasted line.
            salida.Linea = linea;
            return salida;
        }

        public static JsonNode FalloDelNumero(string codigo)
        {
            // Known portal codes map to specific failures. Any other code, including a transport
            // error text, falls to 'sin_portal' with the code quoted in the message.
            switch (codigo)
            {
                case "no_existe":
                    return Fallo.De("numero_caducado", "That number is not valid any more.",
                        "A Golem number lasts ten minutes and works once. Ask the person at the other machine to press the button again and read you the new one.");
                case "quemada":
                    return Fallo.De("numero_quemado", "That number has been tried too many times and is now blocked.",
                        "Five wrong attempts block a number for good. Ask for a new one: the person only has to press the button again.");
                case "verificador":
                    return Fallo.De("numero_invalido", "The last eight digits of that number are not the right ones.",
                        "Check them with the person at the other machine. CAREFUL: after five wrong tries the number is blocked and they will have to get a new one.");
                case "sin_respuesta":
                    return Fallo.De("portal_lento", "The portal that hands out short numbers did not answer in time.",
                        "Try once more. If it keeps quiet, ask for the long 'golem_connect ...' line: the number is only a shortcut, the line always works.");
                default:
                    return Fallo.De("sin_portal", "Could not reach the portal that hands out short numbers (" + codigo + ").",
                        "Ask for the long 'golem_connect ...' line instead: the screen on that machine shows it under the number, and it does not need the portal.");
            }
        }

        private async Task<JsonNode> ConnectAsync(
            JsonNode args, CancellationToken ct)
        {
            // La vuelta de un connect que respondio pending: no se knockea otra
            // vez, se espera por el mismo. Se reconoce por resume; una llamada
            // con url tambien espera, pero mira antes si ya lo hay.
            string resume = McpArgs.Str(args, "resume", null);
            // A resume goes straight to the stored wait, and the other arguments are ignored.
            if (!String.IsNullOrWhiteSpace(resume))
            {
                return await ReanudarEsperaAsync(resume, false, ct);
            }

            // The door is computed here only to look for a wait already running. Only guardian
            // addresses and slots have one; other url forms give null and never wait.
            bool esperar = McpArgs.Bool(args, "wait", false);
            string puerta = PuertaDeLaUrl(McpArgs.Str(args, "url", null));
            // A second wait=true connect to the same door joins the existing wait and is marked
            // reused, instead of sending a parallel knock.
            if (esperar && puerta != null)
            {
                EsperaDeConexion ya = _puente.EsperaPorPuerta(puerta);
                if (ya != null)
                {
                    return await ReanudarEsperaAsync(ya.CallId, true, ct);
                }
            }

            // The report collects whether the knock came back busy with wait data (Ocupado), is
            // still on its way (EnCurso), or was busy without a mailbox.
            InformeDelToque informe = new InformeDelToque();
            informe.Espera = esperar && puerta != null;
            JsonNode respuesta = await ConectarAsync(args, ct, informe);
            // Without wait, without a door, or when the knock neither got busy nor stayed in
            // flight, the answer goes back as it is, whether opened or failed.
            if (!esperar || puerta == null || (!informe.Ocupado && !informe.EnCurso))
            {
                // Un guardian viejo no tiene buzon: con wait=true se le dice a
                // Claude que con ese guardian no hay espera.
                if (esperar && informe.OcupadoSinDetalle)
                {
                    // A busy answer with no wait detail comes from a guardian without a mailbox,
                    // so wait=true cannot be honoured and the reply says so.
                    return SinEsperaEnGuardianViejo(respuesta);
                }
                return respuesta;
            }

            DateTimeOffset ahora = _puente.Ahora();
            EsperaDeConexion espera = new EsperaDeConexion();
            // The call_id is "wait-" plus the first 12 hex characters of a new GUID.
            espera.CallId = "wait-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            espera.Puerta = puerta;
            espera.Alias = McpArgs.Str(args, "alias", "vps");
            // The arguments without wait or resume are stored, so each re-knock repeats the
            // original connect.
            espera.Args = SinEspera(args);
            espera.PrimerToque = ahora;
            espera.UltimoToque = ahora;
            espera.UltimaRespuesta = ahora;
            // Toques starts at 1 because this call has already knocked once.
            espera.Toques = 1;
            espera.EnCurso = informe.EnCurso;
            // The gap before the next knock comes from the guardian's busy answer. An in-flight
            // knock ignores this gap.
            espera.SegundosHastaElSiguiente = Puente.EsperaHastaElSiguiente(respuesta);
            // After this the wait can be found both by call_id and by door.
            _puente.GuardarEsperaDeConexion(espera);
            NotaDeEspera(espera);
            return RespuestaDeEspera(espera, respuesta, ahora, false);
        }

        // La vuelta de un connect que estaba en curso o en espera: se knockea
        // otra vez por el mismo call_id cuando toca, y entre toques se devuelve
        // el pending sin tocar la red. Sin resume en 60 s la espera se suelta;
        // a los 10 minutos caduca.
        private async Task<JsonNode> ReanudarEsperaAsync(
            string id, bool reusada, CancellationToken ct)
        {
            // The checks run in this order: unknown id, no resume for too long, total time spent,
            // too early to knock, then a real knock.
            EsperaDeConexion espera = _puente.EsperaPorId(id);
            if (espera == null)
            {
                // A wait the Puente already dropped gets its own answer, so Claude does not see a
                // generic unknown call_id.
                if (_puente.EsperaDescartada(id))
                {
                    return Fallo.De("guardian_wait_dropped",
                        "The wait '" + id + "' was dropped: no resume came within "
                        + Puente.SEGUNDOS_SIN_RESUME + " s of the last pending answer, and nothing knocks by itself.",
                        "Call golem_connect again with wait=true if you still need the session.");
                }
                return Puente.LlamadaDesconocida(id);
            }
            DateTimeOffset ahora = _puente.Ahora();
            // Measured from the last pending answer. Every resume that gets a pending answer, even
            // one that stays off the network, refreshes UltimaRespuesta and keeps the wait alive.
            if ((ahora - espera.UltimaRespuesta).TotalSeconds > Puente.SEGUNDOS_SIN_RESUME)
            {
                // Forgotten with the flag set to true, while the expiry below passes false.
                // EsperaDescartada can then recognise the call_id later.
                _puente.OlvidarEsperaDeConexion(espera, true);
                return Fallo.De("guardian_wait_dropped",
                    "The wait '" + espera.CallId + "' was dropped: no resume came within "
                    + Puente.SEGUNDOS_SIN_RESUME + " s of the last pending answer, and nothing knocks by itself.",
                    "Call golem_connect again with wait=true if you still need the session.");
            }
            // Measured from the first knock, so resumes never extend the total wait.
            if ((ahora - espera.PrimerToque).TotalMinutes >= Puente.MINUTOS_DE_ESPERA)
            {
                _puente.OlvidarEsperaDeConexion(espera, false);
                return Fallo.De("guardian_wait_expired",
                    "The wait '" + espera.CallId + "' on " + espera.Puerta + " reached its "
                    + Puente.MINUTOS_DE_ESPERA + " minutes and the session is still taken.",
                    "Knock again with wait=true if you still need it.");
            }

            // Entre toques no se toca la red: se devuelve el pending tal cual.
            if (!espera.EnCurso && (ahora - espera.UltimoToque).TotalSeconds < espera.SegundosHastaElSiguiente)
            {
                espera.UltimaRespuesta = ahora;
                return RespuestaDeEspera(espera, null, ahora, reusada);
            }

            // An in-flight knock is not a new knock. ConectarAsync with the same arguments picks
            // up the same _enCurso task, so Toques and UltimoToque stay as they are.
            if (!espera.EnCurso)
            {
                espera.Toques++;
                espera.UltimoToque = ahora;
            }
            InformeDelToque informe = new InformeDelToque();
            informe.Espera = true;
            // A deep clone keeps the stored arguments intact for the next resume.
            JsonNode respuesta = await ConectarAsync(espera.Args.DeepClone(), ct, informe);
            ahora = _puente.Ahora();
            if (informe.Ocupado || informe.EnCurso)
            {
                espera.EnCurso = informe.EnCurso;
                espera.UltimaRespuesta = ahora;
                // The gap is only recomputed from a real busy answer. An in-flight pickup keeps
                // the previous one.
                if (!espera.EnCurso)
                {
                    espera.SegundosHastaElSiguiente = Puente.EsperaHastaElSiguiente(respuesta);
                }
                NotaDeEspera(espera);
                return RespuestaDeEspera(espera, respuesta, ahora, reusada);
            }
            // No salio pending (abrio, o fallo de otra manera): se termina la
            // espera y se entrega lo que dio el toque.
            _puente.OlvidarEsperaDeConexion(espera, false);
            return respuesta;
        }

        private void NotaDeEspera(EsperaDeConexion espera)
        {
            if (_log != null)
            {
                // One audit note per knock, with its running number and whether it is still in
                // flight.
                _log.Nota("wait on " + espera.Puerta + ": knock #" + espera.Toques
                    + (espera.EnCurso ? " (still on its way)" : ""));
            }
        }

        // La rama de 'pending': el mismo envoltorio que el ocupado del guardian,
        // con el call_id de la espera y lo que le queda de plazo.
        private static JsonNode RespuestaDeEspera(
            EsperaDeConexion espera, JsonNode ultimo, DateTimeOffset ahora, bool reusada)
        {
            // Example: gap 60 s and last knock 25.3 s ago gives ceil(34.7) = 35. A negative result
            // becomes 0.
            int proximo = Math.Max(0, (int)Math.Ceiling(espera.SegundosHastaElSiguiente
                - (ahora - espera.UltimoToque).TotalSeconds));
            if (espera.EnCurso)
            {
                proximo = 0; // el toque ya esta en marcha
            }
            // What is left of the ten minutes, in whole seconds and never negative.
            int queda = Math.Max(0, (int)Math.Ceiling(Puente.MINUTOS_DE_ESPERA * 60d - (ahora - espera.PrimerToque).TotalSeconds));

            JsonObject salida = new JsonObject();
            salida["status"] = JsonValue.Create("pending");
            salida["call_id"] = JsonValue.Create(espera.CallId);
            salida["door"] = JsonValue.Create(espera.Puerta);
            salida["knocks"] = JsonValue.Create(espera.Toques);
            salida["elapsed_s"] = JsonValue.Create((int)Math.Round((ahora - espera.PrimerToque).TotalSeconds));
            salida["next_knock_in_s"] = JsonValue.Create(proximo);
            salida["wait_expires_in_s"] = JsonValue.Create(queda);
            if (reusada)
            {
                salida["reused"] = JsonValue.Create(true);
            }

            // Lo que el guardian dijo del ocupado (el dueño y demas) pasa tal cual.
            string recuperacion = "The session on that server is still taken.";
            // The last answer's first content text is parsed as JSON. Any other shape falls into
            // the empty catch and leaves the default recovery text.
            try
            {
                // On the between-knocks path 'ultimo' is null, and only the generic fields are
                // sent.
                if (ultimo != null)
                {
                    JsonObject interior = JsonNode.Parse(
                        ultimo["content"][0]["text"].GetValue<string>()) as JsonObject;
                    if (interior != null)
                    {
                        // Only these three detail keys are copied from the guardian's busy answer.
                        foreach (string clave in new string[] { "detail", "detail_verified", "detail_trust" })
                        {
                            if (interior[clave] != null)
                            {
                                salida[clave] = interior[clave].DeepClone();
                            }
                        }
                        if (interior["recovery"] != null)
                        {
                            recuperacion = interior["recovery"].GetValue<string>();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            salida["message"] = JsonValue.Create(espera.EnCurso
                ? "The knock is still on its way to the guardian; the next resume picks it up."
                : "The guardian answered busy, and this connect is waiting (knock #" + espera.Toques + ").");
            // The advice uses ConsejoDeResume, so it never suggests waiting longer than one call's
            // budget. When proximo is 0 it says "now".
            salida["recovery"] = JsonValue.Create(recuperacion
                + " To keep waiting, call golem_connect with resume '" + espera.CallId + "'"
                + " (golem_call with that resume works too)"
                + (proximo > 0 ? " in about " + ConsejoDeResume(proximo) + " s" : " now")
                + ": each resume knocks again at most once a minute, or as soon as the holder's time runs out,"
                + " for up to " + Puente.MINUTOS_DE_ESPERA + " minutes. Nothing knocks by itself: without a resume within "
                + Puente.SEGUNDOS_SIN_RESUME + " s the wait is dropped.");
            return McpToolResult.Json(salida);
        }

        // Lo que se le aconseja a Claude: volver en los segundos que falten,
        // entre 1 y lo que cabe en una sola llamada.
        public static int ConsejoDeResume(int proximo)
        {
            // Example: 0 becomes 1, 35 stays 35 and 90 becomes 45.
            return Math.Max(1, Math.Min(proximo, SEGUNDOS_POR_LLAMADA));
        }

        // Los argumentos sin wait ni resume: los que viajan dentro de la
        // espera se re-knockean tal cual, y el connect de adentro no se queda
        // esperando a su vez.
        private static JsonObject SinEspera(JsonNode args)
        {
            // Args that are null or not an object become an empty object, so the stored copy is
            // always a JsonObject.
            JsonObject copia = args == null ? new JsonObject() : (args.DeepClone() as JsonObject);
            if (copia == null)
            {
                copia = new JsonObject();
            }
            // Removing wait keeps the inner re-knock from opening a wait of its own. Removing
            // resume keeps it from looping back here.
            copia.Remove("wait");
            copia.Remove("resume");
            return copia;
        }

        // La puerta por la que una url habla: el guardian (en minusculas y sin
        // barra final) o "slot:<ranura>". Las demas formas no tienen espera.
        private static string PuertaDeLaUrl(string pegado)
        {
            string ranura;
            string pin;
            // This normalisation must match the door ConectarAsync computes, or waits, sessions
            // and mailbox keys would not line up.
            string bruto = (pegado ?? "").Trim();
            if (bruto.StartsWith("golem_connect ", StringComparison.OrdinalIgnoreCase))
            {
                bruto = bruto.Substring("golem_connect ".Length).Trim();
            }
            if (TecnicoDelGuardian.EsGuardian(bruto))
            {
                return bruto.TrimEnd('/').ToLowerInvariant();
            }
            if (TecnicoDelGuardian.PartirRanura(bruto, out ranura, out pin))
            {
                return "slot:" + ranura;
            }
            return null;
        }

        private async Task<JsonNode> ConectarAsync(
            JsonNode args, CancellationToken ct, InformeDelToque informe)
        {
            string pegado = McpArgs.Str(args, "url", null);
            // Measures time spent in this call, so the slot knock only gets what is left of
            // SegundosPorLlamada.
            System.Diagnostics.Stopwatch reloj = System.Diagnostics.Stopwatch.StartNew();
            JsonObject guardian = null;
            JsonObject identidad = null;
            string nota = null;
            JsonObject relevo = null;
            string ranura = null;
            string pin = null;
            // A leading "golem_connect " is removed case-insensitively to recognise the url's
            // shape. 'pegado' keeps the original for LineaDeConexion.
            string sinPrefijo = (pegado ?? "").Trim();
            if (sinPrefijo.StartsWith("golem_connect ", StringComparison.OrdinalIgnoreCase))
            {
                sinPrefijo = sinPrefijo.Substring("golem_connect ".Length).Trim();
            }
            // A blank alias falls back to "vps". It is trimmed and lowercased before it is
            // validated.
            string alias = McpArgs.Str(args, "alias", "vps");
            if (String.IsNullOrWhiteSpace(alias))
            {
                alias = "vps";
            }
            alias = alias.Trim().ToLowerInvariant();
            if (!NombreDeTool.AliasValido(alias))
            {
                return Fallo.Invalido("alias", alias,
                    "has to be lowercase, digits and hyphens, start with a letter, no underscores, "
                    + "16 characters at most");
            }
            // El id de la conversacion de Claude, si lo pasa: viaja con el
            // toque a titulo informativo.
            string sesionDelClaude = McpArgs.Str(args, "session", null);
            // Over 128 characters after trimming is rejected. Only the first 32 untrimmed
            // characters are echoed back.
            if (sesionDelClaude != null && sesionDelClaude.Trim().Length > 128)
            {
                return Fallo.Invalido("session", sesionDelClaude.Substring(0, 32) + "...",
                    "128 characters at most");
            }

            // Si ya hay una conexion a ese mismo guardian, no se toca otra vez:
            // el guardian lleva una sesion por equipo de tecnico, y un toque
            // nuevo cerraria la que hay.
            string puerta = null;
            // Same door computation as PuertaDeLaUrl. The slot and pin parsed here are reused by
            // the slot knock below.
            if (TecnicoDelGuardian.EsGuardian(sinPrefijo))
            {
                puerta = sinPrefijo.TrimEnd('/').ToLowerInvariant();
            }
            else if (TecnicoDelGuardian.PartirRanura(sinPrefijo, out ranura, out pin))
            {
                puerta = "slot:" + ranura;
            }
            if (puerta != null)
            {
                // An existing connection on this door is probed first. A live one is reused or
                // refused, and a dead one is removed and null is returned, so the knock goes
                // ahead.
                Conexion dentro = _puente.PorPuerta(puerta);
                if (dentro != null)
                {
                    JsonNode ya = await YaHaySesionAsync(dentro, alias);
                    if (ya != null)
                    {
                        return ya;
                    }
                }
            }

            // Antes de tocar un guardian se renueva la credencial del tecnico,
            // si toca.
            if (TecnicoDelGuardian.EsGuardian(sinPrefijo) || TecnicoDelGuardian.EsRanura(sinPrefijo))
            {
                // Renewal runs before any guardian or slot knock, so the knock uses a renewed
                // credential when one was needed.
                await RenovarSiTocaAsync();
            }

            // Con la espera activada el toque se pide en modo espera.
            int espera = informe != null && informe.Espera ? TecnicoDelGuardian.ESPERA_SI : TecnicoDelGuardian.ESPERA_NO;

            // Un guardian se toca primero: lo que devuelve es la linea larga
            // con la que se abre.
            if (TecnicoDelGuardian.EsGuardian(sinPrefijo))
            {
                // The direct knock returns the long line on success. On failure it returns a ready
                // failure plus optional wait data.
                ToqueDelTecnico enGuardian = await TecnicoDelGuardian.TocarAsync(
                    sinPrefijo, CarpetaDelTecnico ?? TecnicoDelGuardian.Carpeta(), sesionDelClaude,
                    espera, ct);
                if (enGuardian.Fallo != null)
                {
                    // The busy wait (possibly null) is stored per door, and golem_notify and
                    // golem_listen read it from there later.
                    _puente.GuardarEspera(puerta, enGuardian.Espera);
                    // Ocupado is true only when the busy answer carried wait data. AnotarBuzon
                    // records whether it did.
                    informe.Ocupado = enGuardian.Espera != null;
                    AnotarBuzon(puerta, enGuardian.Fallo, enGuardian.Espera != null, informe);
                    return enGuardian.Fallo;
                }
                pegado = enGuardian.Linea;
                guardian = enGuardian.Guardian;
                relevo = enGuardian.Relevo;
            }
            else if (TecnicoDelGuardian.PartirRanura(sinPrefijo, out ranura, out pin))
            {
                // Example: a 45 s budget with 2.7 s already spent gives 45 - 2 = 43 s for the slot
                // knock.
                int segundos = SegundosQueQuedan(SegundosPorLlamada, reloj.ElapsedMilliseconds);
                ToqueDelTecnico enRanura = await ToqueDeLaRanuraAsync(ranura, pin, sesionDelClaude, espera, ct, segundos);
                // Null means the budget ran out while the knock was still in flight. The task
                // stays in _enCurso for the next call.
                if (enRanura == null)
                {
                    informe.EnCurso = true;
                    return EnCurso(ranura, (int)(reloj.ElapsedMilliseconds / 1000L));
                }
                if (enRanura.Fallo != null)
                {
                    _puente.GuardarEspera(puerta, enRanura.Espera);
                    informe.Ocupado = enRanura.Espera != null;
                    AnotarBuzon(puerta, enRanura.Fallo, enRanura.Espera != null, informe);
                    return enRanura.Fallo;
                }
                pegado = enRanura.Linea;
                guardian = enRanura.Guardian;
                // Only the portal path returns an identity and a first-time note for the slot.
                identidad = enRanura.Identidad;
                nota = enRanura.Nota;
                relevo = enRanura.Relevo;
            }

            // El numero de Golem se cambia en el portal por la linea, que llega
            // cifrada y se descifra aqui.
            if (Cita.EsNumero(sinPrefijo))
            {
                NumeroResuelto resuelto = PorElNumero(sinPrefijo);
                if (resuelto.Fallo != null)
                {
                    return resuelto.Fallo;
                }
                pegado = resuelto.Linea;
            }

            // Merges the pasted line with the separate token and cert_sha256 arguments.
            LineaDeConexion linea = LineaDeConexion.Repartir(
                pegado,
                McpArgs.Str(args, "token", null),
                McpArgs.Str(args, "cert_sha256", null));

            if (String.IsNullOrWhiteSpace(linea.Url))
            {
                // An empty url after all this, including one with no url argument at all, becomes
                // a missing-url failure.
                return Fallo.Falta("url");
            }
            if (String.IsNullOrWhiteSpace(linea.Token))
            {
                return Fallo.De("argumento_obligatorio",
                    "The remote agent's token is missing.",
                    "Paste the whole 'golem_connect ...' line into 'url': the token is inside it.");
            }

            // An alias clash is settled before the licence cap, because reusing or replacing a
            // connection does not count as opening one.
            Conexion vieja = _puente.Buscar(alias);
            if (vieja != null)
            {
                JsonNode finAqui = await ResolverAliasAsync(vieja, linea, alias, ct);
                if (finAqui != null)
                {
                    return finAqui;
                }
            }

            // El tope de la licencia se mira despues de lo del alias: reusar o
            // soltar una conexion no cuenta; solo abrir una nueva.
            await _abriendo.WaitAsync(ct);
            JsonNode topado = PegaPorElTope();
            if (topado != null)
            {
                _abriendo.Release();
                return topado;
            }

            // The renewal outcome goes into the guardian object before opening, so it reaches
            // Conexion.Guardian.
            if (guardian != null && _renovacion != null)
            {
                guardian["renewal"] = JsonValue.Create(_renovacion);
            }
            JsonNode respuesta;
            try
            {
                respuesta = await AbrirAsync(linea, alias, ct);
            }
            finally
            {
                _abriendo.Release();
            }
            if (guardian != null)
            {
                // La ranura se muestra en su forma legible.
                if (ranura != null && puerta != null && puerta.StartsWith("slot:"))
                {
                    guardian["slot"] = JsonValue.Create(Cerradura.RanuraLegible(ranura));
                }
                // Looked up by alias again, because AbrirAsync can return a failure without adding
                // any connection.
                Conexion arriba = _puente.Buscar(alias);
                if (arriba != null)
                {
                    arriba.Guardian = guardian;
                    arriba.Puerta = puerta;
                    // With the session held, the stored busy wait for this door is dropped.
                    _puente.OlvidarEspera(puerta);
                }
            }
            // Identity and takeover details are merged into the JSON text of the answer after it
            // has been built.
            if (identidad != null)
            {
                respuesta = ConIdentidad(respuesta, identidad, nota);
            }
            if (relevo != null)
            {
                respuesta = ConRelevo(respuesta, relevo);
            }
            return respuesta;
        }

        // Si el toque le quito la sesion a otro, la respuesta dice a quien y
        // que trabajos se mataron.
        private static JsonNode ConRelevo(JsonNode respuesta, JsonObject relevo)
        {
            try
            {
                // Error answers are returned untouched. Any unexpected shape ends in the catch,
                // which also returns the answer unchanged.
                if (respuesta["isError"] != null && respuesta["isError"].GetValue<bool>())
                {
                    return respuesta;
                }
                string crudo = respuesta["content"][0]["text"].GetValue<string>();
                JsonObject dentro = JsonNode.Parse(crudo) as JsonObject;
                if (dentro == null)
                {
                    return respuesta;
                }
                // The JSON text is parsed, the two fields are added, and the text is written back
                // as a string.
                dentro["took_over_from"] = relevo["took_over_from"].DeepClone();
                dentro["killed_jobs"] = relevo["killed_jobs"].DeepClone();
                respuesta["content"][0]["text"] = JsonValue.Create(dentro.ToJsonString());
                return respuesta;
            }
            catch (Exception)
            {
                return respuesta;
            }
        }

        // Una sola vez por proceso: si la credencial del tecnico necesita
        // renovarse, se renueva por el portal de credenciales. Si el archivo
        // no esta, no se llama a ninguna parte.
        private async System.Threading.Tasks.Task RenovarSiTocaAsync()
        {
            if (_renovacionIntentada)
            {
                return;
            }
            try
            {
                // The credential file is guardian.cred in the technician folder.
                string carpeta = CarpetaDelTecnico ?? TecnicoDelGuardian.Carpeta();
                string archivo = System.IO.Path.Combine(carpeta, "guardian.cred");
                // A missing file, or a credential that does not need renewal yet, returns without
                // setting the flag. A later knock checks again.
                if (!System.IO.File.Exists(archivo)
                    || !TecnicoDelGuardian.NecesitaRenovar(
                        System.IO.File.ReadAllText(archivo).Trim(), Ahora()))
                {
                    return;
                }
                // Set before the call, so a failed renewal is not retried in this process.
                _renovacionIntentada = true;
                ResultadoDeRenovacion hecho = await TecnicoDelGuardian.RenovarAsync(
                    carpeta,
                    PortalDeCredenciales ?? TecnicoDelGuardian.PortalDeCredenciales(),
                    SegundosDeRenovacion);
                _renovacion = hecho.Ok ? "renewed" : "failed: " + hecho.Codigo;
                if (_log != null)
                {
                    _log.Nota("renovacion de la credencial del tecnico: " + _renovacion);
                }
            }
            catch (System.Exception arranque)
            {
                // An exception keeps the type name as the outcome. If it is thrown before the flag
                // is set, such as while reading the file, the next knock tries again.
                _renovacion = "failed: " + arranque.GetType().Name;
            }
        }

        // La identidad del guardian (y la nota de la primera vez) se añade a
        // la respuesta del connect.
        private static JsonNode ConIdentidad(JsonNode respuesta, JsonObject identidad, string nota)
        {
            try
            {
                // Unlike ConRelevo this does not check isError. Any answer whose text parses as a
                // JSON object gets the identity. A non-JSON text ends in the catch.
                string crudo = respuesta["content"][0]["text"].GetValue<string>();
                JsonObject dentro = JsonNode.Parse(crudo) as JsonObject;
                if (dentro == null)
                {
                    return respuesta;
                }
                dentro["guardian_identity"] = identidad.DeepClone();
                if (!String.IsNullOrEmpty(nota))
                {
                    dentro["note"] = JsonValue.Create(nota);
                }
                respuesta["content"][0]["text"] = JsonValue.Create(dentro.ToJsonString());
                return respuesta;
            }
            catch (Exception)
            {
                return respuesta;
            }
        }

        // El toque por el portal; si sale bien, antes de seguir se espera a
        // que el nombre del tunel resuelva, hasta SegundosDeDns.
        private async Task<ToqueDelTecnico> EntrarPorRanuraAsync(
            string ranura, string pin, string sesionDelClaude, int espera)
        {
            // CancellationToken.None keeps the knock running after the call that started it gives
            // up, so a later call can still collect it from _enCurso.
            ToqueDelTecnico entrado = await TecnicoDelGuardian.TocarPorPortalAsync(
                ranura, pin, CarpetaDelTecnico ?? TecnicoDelGuardian.Carpeta(),
                PortalDelTecnico ?? Portal.Donde(), SegundosDeReclamo, MsEntreReclamos,
                _log, sesionDelClaude, espera, CancellationToken.None);
            if (entrado.Fallo == null)
            {
                string[] partido = entrado.Linea.Split(
                    new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A three-part line is a tunnel's: golem_connect, url and token, with no
                // fingerprint; what is awaited is the host of the url in the second field, for up
                // to SegundosDeDns, checking every 3000 ms.
                if (partido.Length == 3)
                {
                    string dominioDelTunel = partido[1];
                    // The blocking DNS wait runs on the thread pool. The knock's result is
                    // returned whether the name resolved or not.
                    await Task.Run(() =>
                        DnsSinCache.Esperar(dominioDelTunel, Resuelve, SegundosDeDns, 3000));
                }
            }
            return entrado;
        }

        // El toque a una ranura puede tardar en el portal hasta
        // SegundosDeReclamo, mas de lo que aguanta una sola llamada. Se guarda
        // en curso por ranura y PIN: si no acaba en 'segundos', se contesta
        // en curso, y la siguiente llamada con los mismos digitos recoge el
        // mismo toque en lugar de mandar otro.
        private async Task<ToqueDelTecnico>
            ToqueDeLaRanuraAsync(
                string ranura, string pin, string sesionDelClaude, int espera,
                CancellationToken ct, int segundos)
        {
            // Same slot with a different pin is a different knock.
            string clave = ranura + "|" + pin;
            ToqueEnCurso toque;
            lock (_enCurso)
            {
                // Un toque guardado demasiado viejo se descarta y se toca de nuevo.
                if (!_enCurso.TryGetValue(clave, out toque)
                    || (DateTimeOffset.UtcNow - toque.Desde).TotalMinutes > MINUTOS_DE_TOQUE_EN_CURSO)
                {
                    toque = new ToqueEnCurso();
                    toque.Desde = DateTimeOffset.UtcNow;
                    toque.Tarea = EntrarPorRanuraAsync(ranura, pin, sesionDelClaude, espera);
                    _enCurso[clave] = toque;
                }
            }

            // The delay is at least 1 s. Cancelling ct ends the delay, which also counts as it
            // winning the race, so the answer is pending.
            Task ganador = await Task.WhenAny(toque.Tarea, Task.Delay(Math.Max(1, segundos) * 1000, ct));
            if (!Object.ReferenceEquals(ganador, toque.Tarea))
            {
                return null; // sigue en camino: el connect se contesta en curso
            }
            lock (_enCurso)
            {
                // Removed only once the knock has finished, so every call in between awaits the
                // same task.
                _enCurso.Remove(clave);
            }
            // Awaiting again returns the knock's result, or rethrows its exception.
            return await toque.Tarea;
        }

        /// <summary>
        /// The result of PorElNumero: Fallo null means Linea holds the decrypted long line.
        /// </summary>
        public class NumeroResuelto
        {
            public string Linea { get; set; }

            public JsonNode Fallo { get; set; }

            public NumeroResuelto()
            {
                Linea = "";
                this.Fallo = null;
            }
        }
    }
}
