/*
 * Builds the two message tables, Spanish and English, that the program's user-facing text is read
 * from. Each table is a plain dictionary that maps a dotted key to a format template with {n}
 * slots. The static constructor creates both dictionaries and wraps each in a Textos object held
 * in a static field. It then links each object to the other through Respaldar, and only after that
 * does it fill both dictionaries in one pass through Cargar. Cargar is a flat run of Par calls,
 * each of which adds one key with its Spanish text and its English text.
 */
namespace Golem
{
    /// <summary>
    /// Las tablas de texto en los dos idiomas.
    /// </summary>
    public partial class Textos
    {
        /// <summary>
        /// Runs once, before the first use of any static member of Textos. An exception here makes
        /// the whole type unusable for the rest of the process.
        /// </summary>
        static Textos()
        {
            // Both tables use ordinal comparison, as the constructor does for a null table.
            var es = new Dictionary<string, string>(StringComparer.Ordinal);
            // With ordinal comparison, keys must match exactly, including case: a lookup for
            // "Banner.tls" would not find "banner.tls". Both tables are built the same way so that
            // one key behaves the same in either language.
            var en = new Dictionary<string, string>(StringComparer.Ordinal);
            // Must exist before Cargar, because Par adds to it on every repeated key.
            _repetidas = new List<string>();

            // The Textos objects are created before the tables are filled. This works because they
            // hold the same dictionary references that Cargar fills below.
            _es = new Textos(Idioma.ES, es, null);
            // Both objects receive null as the third argument. Spanish goes with Idioma.ES and the
            // "es" dictionary, English with Idioma.EN and "en"; swapping any of these would serve
            // one language under the other's tag.
            _en = new Textos(Idioma.EN, en, null);
            // The two tables can only point at each other once both exist, so the links are set
            // after construction rather than passed to it.
            _es.Respaldar(_en);
            // This second call makes the link go both ways. Without it, only the Spanish table
            // would point at the English one.
            _en.Respaldar(_es);

            // Keys live in two groups: "section.name", and a few with three parts such as
            // "licencia.modo.evaluacion". Every Par below must pass the Spanish text first and the
            // English text second.
            Cargar(es, en);
        }

        /// <summary>
        /// Fills both dictionaries at once, and is called only from the static constructor, so it
        /// runs inside the type initializer. In .NET, an exception thrown here surfaces as a
        /// TypeInitializationException on every later access to Textos. Every call passes es before
        /// en, which matches the order of the two texts that follow the key.
        /// </summary>
        private static void Cargar(Dictionary<string, string> es,
                                   Dictionary<string, string> en) {
        // -------------------------------------------------------------------
        // El arranque: opciones, ficheros y lo que lo aborta
        // -------------------------------------------------------------------
        Par(es, en, "ajustes.modo_desconocido",
            "No se que es '{0}'. Los modos son 'serve' y 'proxy'.",
            "I do not know what '{0}' is. The modes are 'serve' and 'proxy'.");
        // {0} is the option as typed, echoed back so the user sees what was not recognised.
        Par(es, en, "ajustes.opcion_desconocida",
            "No conozco la opcion '{0}'. Prueba con --help.",
            "I do not know the option '{0}'. Try --help.");
        // The example value is wrapped in escaped quotes, so the printed hint shows the quotes the
        // user needs around a comma-separated list.
        Par(es, en, "ajustes.allow_sin_valor",
            "--allow se ha quedado sin valor. Ejemplo: --allow \"host_info,file_*\"",
            "--allow was left without a value. Example: --allow \"host_info,file_*\"");
        // Each backslash in a Windows path is doubled in the literal, so the printed example shows
        // a single backslash.
        Par(es, en, "ajustes.mcp_dir_sin_valor",
            "--mcp-dir se ha quedado sin valor. Ejemplo: --mcp-dir \"C:\\Golem\"",
            "--mcp-dir was left without a value. Example: --mcp-dir \"C:\\Golem\"");
        // {0} is placed between single quotes, so empty or whitespace-only input can still be seen
        // in the printed message.
        Par(es, en, "ajustes.mcp_dir_invalida",
            "--mcp-dir no es una ruta valida: '{0}'.",
            "--mcp-dir is not a valid path: '{0}'.");
        // This differs from a missing --allow: a missing one publishes every tool, while an empty
        // one is rejected.
        Par(es, en, "ajustes.allow_vacio",
            "--allow llego vacio. Si quieres todas las tools, no pongas --allow; una lista vacia no publicaria ninguna.",
            "--allow arrived empty. If you want every tool, leave --allow out; an empty list would publish none.");
        // Unlike the --allow and --mcp-dir texts above, this one gives no example value, and it
        // has no {0}.
        Par(es, en, "ajustes.host_sin_valor",
            "--host se ha quedado sin valor.",
            "--host was left without a value.");
        // The accepted language codes are written into the text itself, so a new language would
        // need this sentence updated in both tables.
        Par(es, en, "ajustes.lang_sin_valor",
            "--lang se ha quedado sin valor. Los idiomas son 'es' y 'en'.",
            "--lang was left without a value. The languages are 'es' and 'en'.");
        // Four values in a fixed order: option name, minimum, maximum, value received. When no
        // value arrived, "ajustes.no_llego_nada" can fill the {3} slot.
        Par(es, en, "ajustes.entero",
            "{0} quiere un numero entre {1} y {2}; llego {3}.",
            "{0} wants a number between {1} and {2}; got {3}.");
        // A word to drop into another message, not a full line.
        Par(es, en, "ajustes.no_llego_nada",
            "nada",
            "nothing");
        // {0} is the host given alongside --tunnel.
        Par(es, en, "ajustes.tunnel_con_host",
            "--tunnel y --host {0} no van juntos: con tunel, el agente escucha SOLO en 127.0.0.1 y quien atiende desde fuera es cloudflared. Quita uno de los dos.",
            "--tunnel and --host {0} do not go together: with a tunnel the agent listens ONLY on 127.0.0.1 and cloudflared is what answers from outside. Drop one of them.");
        // Takes no values, so it can be used as it stands, with no formatting step.
        Par(es, en, "ajustes.tunnel_con_tls",
            "--tunnel y --tls no van juntos: el tunel ya cifra, y su linea de conexion no lleva huella que comprobar. Quita --tls.",
            "--tunnel and --tls do not go together: the tunnel already encrypts, and its connection line carries no fingerprint to check. Drop --tls.");
        // The 'golem proxy' subcommand is written into both texts as it is typed, so it does not
        // change with the language.
        Par(es, en, "ajustes.proxy_sin_opciones",
            "'golem proxy' no admite opciones: la URL y el token llegan por golem_connect.",
            "'golem proxy' takes no options: the URL and the token arrive through golem_connect.");
        // A follow-up sentence with no slots, for use after an unknown-option message such as
        // "ajustes.opcion_desconocida".
        Par(es, en, "arranque.ayuda_los_lista",
            "'golem --help' los lista todos.",
            "'golem --help' lists them all.");
        // An instruction with no slots. Its wording speaks of a file, so it fits as the closing
        // line of a file-reading failure that stops startup.
        Par(es, en, "arranque.corrige_el_fichero",
            "Corrige el fichero y vuelve a lanzarlo.",
            "Fix the file and launch it again.");
        // This is the message for runs that have a screen attached; "arranque.corrige_el_fichero"
        // covers runs that abort.
        Par(es, en, "arranque.sigue_sin_hijos",
            "Con pantalla no se aborta: el agente arranca sin esos servidores. Corrige el fichero y llama a mcp_reload.",
            "With a screen it does not abort: the agent starts without those servers. Fix the file and call mcp_reload.");
        // The --allow counterpart of "arranque.corrige_el_fichero", for when the option value, not
        // a file, is what stopped startup.
        Par(es, en, "arranque.corrige_allow",
            "Corrige --allow y vuelve a lanzarlo.",
            "Fix --allow and launch it again.");
        // Starts in lowercase, like the "apagado.*" phrases, so it reads as a reason dropped into
        // a larger line. With {0} = 8080 the English reads "the agent never got to listen on port
        // 8080."
        Par(es, en, "arranque.no_llego_a_escuchar",
            "el agente no llego a escuchar en el puerto {0}.",
            "the agent never got to listen on port {0}.");
        // {0} receives a reason; the "apagado.*" texts below are short phrases that fit that slot.
        Par(es, en, "arranque.agente_detenido",
            "el agente se detuvo: {0}",
            "the agent stopped: {0}");
        // The {0} slot takes one of the short "apagado.*" phrases. For example, with
        // "apagado.ctrl_c" the English line becomes "shut down: Ctrl+C".
        Par(es, en, "arranque.apagado",
            "apagado: {0}",
            "shut down: {0}");
        // This text is the same single word in both languages' sense, kept as a key so it follows
        // the chosen language.
        Par(es, en, "arranque.fin",
            "fin",
            "end");

        // -------------------------------------------------------------------
        // El proxy
        // -------------------------------------------------------------------
        Par(es, en, "proxy.por_stdio",
            "proxy {0} por stdio. Auditoria: {1}",
            "proxy {0} over stdio. Audit log: {1}");
        // Same shape as "arranque.agente_detenido", with one slot at the end for the reason.
        Par(es, en, "proxy.detenido",
            "el proxy se detuvo: {0}",
            "the proxy stopped: {0}");

        // -------------------------------------------------------------------
        // El registro COM por stdio (RegistroMcp)
        // -------------------------------------------------------------------
        Par(es, en, "registro.por_stdio",
            "registro COM {0} por stdio. Auditoria: {1}",
            "COM registry {0} over stdio. Audit log: {1}");
        // Same one-slot shape as "proxy.detenido", so the same reason phrases fit both.
        Par(es, en, "registro.detenido",
            "el registro COM se detuvo: {0}",
            "the COM registry stopped: {0}");

        // -------------------------------------------------------------------
        // Los motivos del apagado
        // -------------------------------------------------------------------
        Par(es, en, "apagado.ctrl_c",
            "Ctrl+C",
            "Ctrl+C");
        // Both languages keep the key name as typed, since these are key combinations and not
        // words.
        Par(es, en, "apagado.ctrl_break",
            "Ctrl+Break",
            "Ctrl+Break");
        // Like the other "apagado.*" phrases, this one is lowercase and has no final period, so it
        // reads correctly after "shut down: " or "the agent stopped: ".
        Par(es, en, "apagado.ventana_cerrada",
            "se cerro la ventana",
            "the window was closed");
        // A fixed phrase with no slots, so it needs no formatting values.
        Par(es, en, "apagado.cierre_de_sesion",
            "cierre de sesion",
            "user logoff");
        // A fixed phrase with no slots.
        Par(es, en, "apagado.apagado_de_la_maquina",
            "apagado de la maquina",
            "machine shutdown");
        // {0} is the console event code when it matches none of the named ones above.
        Par(es, en, "apagado.evento_de_consola",
            "evento de consola {0}",
            "console event {0}");
        // A fixed phrase with no slots.
        Par(es, en, "apagado.fin_del_proceso",
            "fin del proceso",
            "end of the process");
        // A fixed phrase for a shutdown that carries no reason of its own.
        Par(es, en, "apagado.sin_motivo",
            "sin motivo",
            "no reason given");
        // Nested use: {0} receives the failure detail, and the whole result can then sit in the
        // {0} of "arranque.apagado". For example: "shut down: one shutdown task failed: <detail>".
        Par(es, en, "apagado.tarea_fallo",
            "una tarea fallo: {0}",
            "one shutdown task failed: {0}");
        // Same nesting as "apagado.tarea_fallo": the detail goes in {0}, and the result still
        // reads as a reason phrase.
        Par(es, en, "apagado.sin_manejador",
            "sin manejador de consola: {0}",
            "no console handler: {0}");
        // {0} comes first in the sentence in both languages, so a file name or path leads the
        // phrase.
        Par(es, en, "apagado.fichero_ilegible",
            "{0} no se puede leer",
            "{0} cannot be read");
        // A short reason that echoes "permiso.huerfano(s)", without the list of patterns.
        Par(es, en, "apagado.allow_sin_casar",
            "--allow no casa con ninguna tool",
            "--allow matches no tool");
        // The short phrase for the port case. "puertos.ocupado_a_mano" is the full sentence with
        // the port number.
        Par(es, en, "apagado.puerto_ocupado",
            "puerto ocupado",
            "port already taken");
        // A fixed phrase for the shutdown reason tied to the tunnel. Its longer explanations are
        // the "tunel.*" texts.
        Par(es, en, "apagado.sin_tunel",
            "sin tunel",
            "no tunnel");
        // A short phrase next to "arranque.no_llego_a_escuchar", with no port number in it.
        Par(es, en, "apagado.no_pudo_escuchar",
            "no pudo escuchar",
            "could not listen");
        // Keeps RunAsync as an identifier in both languages, since it names a method and not a
        // word.
        Par(es, en, "apagado.fin_de_runasync",
            "fin de RunAsync",
            "end of RunAsync");
        // A fixed phrase with no slots.
        Par(es, en, "apagado.fin_del_proxy",
            "fin del proxy",
            "end of the proxy");
        // Matches the wording of "registro.detenido", so both texts name the same COM registry.
        Par(es, en, "apagado.fin_del_registro",
            "fin del registro COM",
            "end of the COM registry");
        // A fixed phrase for a shutdown asked for by the launching screen, the process that
        // "--eventos" talks to.
        Par(es, en, "apagado.orden_de_la_pantalla",
            "lo pidio la pantalla",
            "the screen asked for it");
        // The counterpart of "apagado.orden_de_la_pantalla", for when the launching screen goes
        // away instead of asking.
        Par(es, en, "apagado.se_fue_la_pantalla",
            "se cerro la pantalla que lo lanzo",
            "the screen that launched it is gone");

        // -------------------------------------------------------------------
        // El puerto
        // -------------------------------------------------------------------
        Par(es, en, "puertos.ocupado_a_mano",
            "el puerto {0} ya lo esta usando otro programa de esta maquina, y lo has pedido tu con --port.",
            "port {0} is already in use by another program on this machine, and you asked for it with --port.");
        // The {0} appears inside a netstat command line that the user can copy as it stands.
        Par(es, en, "puertos.ocupado_a_mano_salida",
            "Mira quien es con: netstat -ano | findstr :{0}  -- y si es otro agente de Golem, o lo paras, o arrancas este con otro --port.",
            "See who it is with: netstat -ano | findstr :{0}  -- and if it is another Golem agent, either stop it or start this one on a different --port.");
        // {1} is how many ports after {0} were also found taken.
        Par(es, en, "puertos.sin_hueco",
            "el puerto {0} esta ocupado, y los {1} siguientes tambien.",
            "port {0} is taken, and so are the {1} after it.");
        // Pairs with "puertos.sin_hueco". Given {0} = 8080 and {1} = 10, the first line reads
        // "port 8080 is taken, and so are the 10 after it.", and this line follows with the way
        // out.
        Par(es, en, "puertos.sin_hueco_salida",
            "Arrancalo con --port <numero> en un puerto que este libre.",
            "Start it with --port <number> on a free one.");

        // -------------------------------------------------------------------
        // El portapapeles
        // -------------------------------------------------------------------
        Par(es, en, "portapapeles.sin_texto",
            "no habia nada que copiar",
            "there was nothing to copy");
        // {0} is the length read back and {1} the length that was written.
        Par(es, en, "portapapeles.no_quedo",
            "se escribio pero al releerlo habia {0} caracteres, no {1}",
            "it was written, but reading it back gave {0} characters, not {1}");
        // {0} sits where a numeric system error code goes. The API name stays in English in both
        // languages so that it can be searched for.
        Par(es, en, "portapapeles.sin_ventana",
            "CreateWindowEx devolvio 0 (error {0})",
            "CreateWindowEx returned 0 (error {0})");
        // {0} is the number of attempts and {1} the last system error code.
        Par(es, en, "portapapeles.ocupado",
            "OpenClipboard fallo {0} veces (error {1})",
            "OpenClipboard failed {0} times (error {1})");
        // Same "API: error N" shape as the other clipboard failures, so the messages line up in a
        // log.
        Par(es, en, "portapapeles.empty_clipboard",
            "EmptyClipboard: error {0}",
            "EmptyClipboard: error {0}");
        // {0} is a byte count, which the invariant format prints with no thousands separator.
        Par(es, en, "portapapeles.global_alloc",
            "GlobalAlloc de {0} bytes fallo",
            "GlobalAlloc of {0} bytes failed");
        // Same shape as "portapapeles.empty_clipboard", one slot for the error code.
        Par(es, en, "portapapeles.global_lock",
            "GlobalLock: error {0}",
            "GlobalLock: error {0}");
        // The last of the clipboard API failures, with one slot for the error code.
        Par(es, en, "portapapeles.set_clipboard_data",
            "SetClipboardData: error {0}",
            "SetClipboardData: error {0}");

        // -------------------------------------------------------------------
        // El cortafuegos
        // -------------------------------------------------------------------
        Par(es, en, "cortafuegos.loopback",
            "no hace falta: el agente solo escucha en esta maquina",
            "not needed: the agent only listens on this machine");
        // One of the "cortafuegos.*" outcomes that fill the {0} of "banner.firewall", so it is
        // written as a lowercase phrase with no final period.
        Par(es, en, "cortafuegos.sin_netsh",
            "sin regla: no hay netsh en esta maquina. Windows preguntara la primera vez, o crea la regla a mano",
            "no rule: there is no netsh on this machine. Windows will ask the first time, or add the rule by hand");
        // {0} is the rule name and {1} the port; they are placed into a netsh command the user can
        // run by hand.
        Par(es, en, "cortafuegos.sin_permiso",
            "sin regla: consola sin elevar. Windows preguntara por el cortafuegos, o crea la regla a mano (netsh advfirewall firewall add rule name={0} dir=in action=allow protocol=TCP localport={1})",
            "no rule: console not elevated. Windows will ask about the firewall, or add the rule by hand (netsh advfirewall firewall add rule name={0} dir=in action=allow protocol=TCP localport={1})");
        // {0} holds the failure detail inside parentheses, and the phrase then goes on to say that
        // Windows will prompt.
        Par(es, en, "cortafuegos.netsh_fallo",
            "sin regla: netsh fallo ({0}). Windows preguntara la primera vez",
            "no rule: netsh failed ({0}). Windows will ask the first time");

        // -------------------------------------------------------------------
        // Las ordenes que llegan por la linea del agente
        // -------------------------------------------------------------------
        Par(es, en, "ordenes.no_la_entiendo",
            "no entiendo esa orden: '{0}'. La unica que hay es 'parar'",
            "I do not understand that order: '{0}'. The only one is 'parar'");

        // -------------------------------------------------------------------
        // El banner
        // -------------------------------------------------------------------
        Par(es, en, "apagado.no_dio_tiempo",
            "el apagado no termino a tiempo: puede quedar algo sin soltar",
            "shutdown did not finish in time: something may be left behind");
        // Another filler for "banner.firewall". With {0} = the rule name, the line reads "rule
        // 'name' added (removed on exit, or on the next start)".
        Par(es, en, "cortafuegos.creada",
            "regla '{0}' creada (se borra al salir, y si no, al volver a arrancar)",
            "rule '{0}' added (removed on exit, or on the next start)");
        // {0} is the version and {1} the machine.
        Par(es, en, "banner.cabecera",
            "  GOLEM {0}   ojos y brazos en {1}",
            "  GOLEM {0}   eyes and hands on {1}");
        // Two slots. In "  machine    : NAME (DETAIL)", the first value comes before the
        // parentheses and the second inside them.
        Par(es, en, "banner.maquina",
            "  maquina    : {0} ({1})",
            "  machine    : {0} ({1})");
        // The label column is 15 characters wide in both languages: "  escuchando : " and "
        // listening  : " each take 2 spaces, the word padded to 11, and ": ".
        Par(es, en, "banner.escuchando",
            "  escuchando : {0}",
            "  listening  : {0}");
        // {0} is the language value that was not understood, echoed in quotes, and {1} is the
        // language that stays in use.
        Par(es, en, "banner.lang_ignorado",
            "  lang       : '{0}' no se entiende; sigo en {1}",
            "  lang       : '{0}' is not a language I know; carrying on in {1}");
        // The banner lines that start with spaces continue the line above them. Their indent has
        // to match the label column in both languages, so both texts must keep the same leading
        // width.
        Par(es, en, "banner.puerto_movido",
            "               OJO: el {0} ya estaba ocupado (hay otro agente o otro programa ahi).",
            "               CAREFUL: {0} was already taken (another agent or another program sits there).");
        // Pairs with "banner.puerto_movido": that line names the taken port, this one the port
        // actually used.
        Par(es, en, "banner.puerto_movido_2",
            "               Este ha cogido el {0}. La linea de abajo ya lleva el bueno.",
            "               This one took {0}. The line below already carries the right one.");
        // {0} is a number of minutes. It is followed by "banner.inactividad_tope", whose cap is in
        // hours.
        Par(es, en, "banner.inactividad",
            "  inactividad: se apaga solo a los {0} min sin peticiones",
            "  idle       : shuts itself down after {0} min with no requests");
        // {0} is in hours, while the idle time in "banner.inactividad" is in minutes.
        Par(es, en, "banner.inactividad_tope",
            "               un job en marcha o un servicio parado por Golem lo aplazan; tope {0} h",
            "               a running job or a service stopped by Golem put that off; cap {0} h");
        // The label "auditoria" pads to the same 15-character column as the other banner lines.
        Par(es, en, "banner.auditoria",
            "  auditoria  : {0}",
            "  audit log  : {0}");
        // Two slots: {0} is the tool summary and {1} goes inside "(shell: ...)", the same in both
        // languages.
        Par(es, en, "banner.tools",
            "  tools      : {0}   (shell: {1})",
            "  tools      : {0}   (shell: {1})");
        // The label is in capitals in both languages, which makes the tunnel line stand out from
        // the other banner labels.
        Par(es, en, "banner.tunel",
            "  TUNEL      : {0}",
            "  TUNNEL     : {0}");
        // The sentence continues in "banner.tunel_sin_huella"; the line ends on "y"/"and", so the
        // two must be printed one after the other.
        Par(es, en, "banner.tunel_cifra",
            "               Lo cifra Cloudflare. El agente solo escucha en 127.0.0.1 y",
            "               Cloudflare encrypts it. The agent listens only on 127.0.0.1 and");
        // Ends the sentence begun in "banner.tunel_cifra".
        Par(es, en, "banner.tunel_sin_huella",
            "               su linea NO lleva huella: no hace falta.",
            "               its line carries NO fingerprint: none is needed.");
        // {0} and {1} are seconds. The text breaks across "_2" and "_3", and the split point
        // differs by language, so each language's three lines must be read together.
        Par(es, en, "banner.tunel_tope",
            "               TOPE POR TUNEL: {0} s por llamada, no {1}. Lo corta",
            "               TUNNEL CAP: {0} s per call, not {1}. Cloudflare is");
        // The middle line of the three-part tunnel cap note. The number 125 is written into the
        // text here, while the cap in "banner.tunel_tope" arrives through {0}.
        Par(es, en, "banner.tunel_tope_2",
            "               Cloudflare a los 125, no Golem. Un comando mas largo,",
            "               what cuts it at 125, not Golem. For a longer command,");
        // Ends the three-line note begun in "banner.tunel_tope".
        Par(es, en, "banner.tunel_tope_3",
            "               lanzalo como job y pregunta por el.",
            "               launch it as a job and ask about it later.");
        // This line has no leading spaces, unlike its neighbours, so it is printed in some other
        // place than the aligned banner block.
        Par(es, en, "banner.sin_tls",
            "SIN TLS: el token viaja en claro; solo para LAN o pruebas",
            "NO TLS: the token travels in the clear; LAN or testing only");
        // Continues "banner.sin_tls" with the 15-space indent, and runs on into
        // "banner.sin_tls_cifrado" with no period at the end.
        Par(es, en, "banner.sin_tls_lo_pediste",
            "               Lo pediste tu con --no-tls. Quita esa opcion y vuelve a lanzarlo",
            "               You asked for it with --no-tls. Drop that option and launch it again");
        // Ends the sentence begun in "banner.sin_tls_lo_pediste".
        Par(es, en, "banner.sin_tls_cifrado",
            "               para que el trafico vaya cifrado.",
            "               so that the traffic goes encrypted.");
        // Has no slots: the TLS line always reads the same, and it is the opposite case to the
        // "banner.sin_tls*" lines.
        Par(es, en, "banner.tls",
            "  TLS        : certificado propio de este arranque",
            "  TLS        : a certificate of its own for this run");
        // A full banner line with the same 15-character label column, "  aviso      : " and "
        // warning    : ".
        Par(es, en, "banner.sin_ip",
            "  aviso      : no se le ve ninguna IP externa a esta maquina.",
            "  warning    : this machine shows no external IP address.");
        // The line is split in two; "banner.varias_ips_2" receives the other addresses in its {0}.
        Par(es, en, "banner.varias_ips",
            "  aviso      : esta maquina tiene {0} direcciones. La linea de abajo usa la primera;",
            "  warning    : this machine has {0} addresses. The line below uses the first one;");
        // Continues "banner.varias_ips". With {0} = 3 in the first line and a list in {0} here,
        // the two read as one warning.
        Par(es, en, "banner.varias_ips_2",
            "               si no llega, prueba con otra: {0}",
            "               if it does not get through, try another: {0}");
        // Ends with a colon, so the line that comes after it in the output is the connection line
        // to paste.
        Par(es, en, "banner.pega_esta_linea",
            "  Pega esta linea en el chat:",
            "  Paste this line into the chat:");
        // A fixed line with no slots.
        Par(es, en, "banner.consentimiento",
            "  Quien reciba esta linea controla esta maquina hasta que cierres esta ventana.",
            "  Whoever gets this line controls this machine until you close this window.");
        // Las sesiones
        Par(es, en, "sesion.abierta",
            "{0}  Sesion abierta: {1}, licencia {2}, modo {3}",
            "{0}  Session opened: {1}, license {2}, mode {3}");
        // Like "sesion.abierta", it has {0} in front, but no other values, since the client and
        // license are not known.
        Par(es, en, "sesion.abierta_evaluacion",
            "{0}  Sesion abierta: cliente sin identificar, en evaluacion",
            "{0}  Session opened: unidentified client, evaluation");
        // {0} is in the same leading position as in "sesion.abierta", so open and close lines
        // start with the same kind of value.
        Par(es, en, "sesion.cerrada",
            "{0}  Sesion cerrada: {1}",
            "{0}  Session closed: {1}");
        // Short form with no placeholders, written on one line like the other short pairs.
        Par(es, en, "sesion.sin_identificar", "cliente sin identificar", "unidentified client");
        // El titulo de la ventana
        Par(es, en, "titulo.sin_sesion",
            "GOLEM {0} - sin sesion", "GOLEM {0} - no session");
        // For the window title: "titulo.una" is used with one session and "titulo.varias" with
        // more, with the count in {1}.
        Par(es, en, "titulo.una",
            "GOLEM {0} - sesion activa: {1}", "GOLEM {0} - active session: {1}");
        // Given {0} = the version and {1} = 3, the English title reads "GOLEM version - 3 active
        // sessions".
        Par(es, en, "titulo.varias",
            "GOLEM {0} - {1} sesiones activas", "GOLEM {0} - {1} active sessions");
        // Ends with a colon and runs on into "banner.ctrl_c_2".
        Par(es, en, "banner.ctrl_c",
            "  Ctrl+C para pararlo. Si se apaga solo, vuelve a lanzarlo y pega la linea nueva:",
            "  Ctrl+C stops it. If it shuts itself down, launch it again and paste the new line:");
        // Ends the sentence begun in "banner.ctrl_c".
        Par(es, en, "banner.ctrl_c_2",
            "  el token cambia en cada arranque.",
            "  the token changes on every run.");
        // Has no leading spaces, unlike the aligned banner lines, so it starts at the left edge.
        Par(es, en, "banner.aviso_de_firewall",
            "la primera vez, Windows preguntara si permite a golem.exe en la red: hay que aceptar.",
            "the first time, Windows will ask whether to allow golem.exe on the network: you have to accept.");
        // Has no slots. It is the success counterpart of "banner.no_copiada".
        Par(es, en, "banner.ya_copiada",
            "  YA ESTA COPIADA: solo tienes que pegarla (Ctrl+V) donde te la pidan.",
            "  ALREADY COPIED: just paste it (Ctrl+V) wherever you are asked to.");
        // The English sentence breaks at a different word than the Spanish one, so it only reads
        // correctly when followed by "banner.no_copiada_2".
        Par(es, en, "banner.no_copiada",
            "  NO SE HA PODIDO COPIAR al portapapeles ({0}): seleccionala",
            "  COULD NOT COPY it to the clipboard ({0}): select it with");
        // Ends the sentence begun in "banner.no_copiada". The Spanish break falls after
        // "seleccionala", the English one after "select it with".
        Par(es, en, "banner.no_copiada_2",
            "  con el raton y copiala a mano.",
            "  the mouse and copy it by hand.");
        // The option name stands in for the label. "--allow" plus its padding still reaches the
        // 15-character value column.
        Par(es, en, "banner.allow",
            "  --allow    : {0}",
            "  --allow    : {0}");
        // Continues "banner.allow" at the 15-space indent. {0} is the published count and {1} the
        // hidden count.
        Par(es, en, "banner.allow_cuentas",
            "               {0} tools publicadas, {1} ocultas por --allow",
            "               {0} tools published, {1} hidden by --allow");
        // Fixed text. run_powershell is a tool name and stays the same in both languages.
        Par(es, en, "banner.allow_run_powershell",
            "               run_powershell OCULTA: este agente no ejecuta comandos libres",
            "               run_powershell HIDDEN: this agent runs no free-form commands");
        // Runs on into "banner.read_only_cuentas": the Spanish line ends on "no se", the English
        // on "nothing is".
        Par(es, en, "banner.read_only",
            "  --read-only: SOLO las tools que miran. Desde fuera no se ejecuta, no se",
            "  --read-only: ONLY the tools that look. From outside nothing runs, nothing is");
        // {0} is the published count and {1} the hidden count, the same order as in
        // "banner.allow_cuentas".
        Par(es, en, "banner.read_only_cuentas",
            "               escribe ni se para nada. {0} tools publicadas, {1} ocultas",
            "               written and nothing is stopped. {0} tools published, {1} hidden");
        // Fixed continuation at the 15-space indent. The action words status, start, stop and
        // restart stay as they are typed.
        Par(es, en, "banner.read_only_service",
            "               service publicada SOLO con action=status; start/stop/restart no pasan",
            "               service published ONLY with action=status; start/stop/restart do not go through");
        // {0} takes one of the "cortafuegos.*" phrases, such as "cortafuegos.loopback".
        Par(es, en, "banner.firewall",
            "  firewall   : {0}",
            "  firewall   : {0}");
        // Runs on into "banner.firewall_cuadro_2". Both texts end mid-sentence.
        Par(es, en, "banner.firewall_cuadro",
            "               El cuadro que sale la primera vez NO es Golem pidiendo",
            "               The box that pops up the first time is NOT Golem asking");
        Par(es, en, "banner.firewall_cuadro_2",
            "               permisos, es Windows. Para probar en local: --host 127.0.0.1",
            "               for permissions, it is Windows. To test locally: --host 127.0.0.1");
        // {0} is a count and {1} a rule name; the rule name is repeated in
        // "banner.firewall_ajenas_3".
        Par(es, en, "banner.firewall_ajenas",
            "               ademas hay {0} regla(s) llamadas '{1}' que NO son de Golem (las crea Windows).",
            "               there are also {0} rule(s) named '{1}' that are NOT Golem's (Windows adds them).");
        // Runs on into "banner.firewall_ajenas_3", where the netsh command ends with the rule
        // name.
        Par(es, en, "banner.firewall_ajenas_2",
            "               Golem no las toca. Para quitarlas: netsh advfirewall firewall",
            "               Golem leaves them alone. To remove them: netsh advfirewall firewall");
        // With {0} = the rule name, the two continuation lines read as the single command "netsh
        // advfirewall firewall delete rule name=NAME".
        Par(es, en, "banner.firewall_ajenas_3",
            "               delete rule name={0}",
            "               delete rule name={0}");

        // -------------------------------------------------------------------
        // La ayuda
        // -------------------------------------------------------------------
        Par(es, en, "ayuda.cabecera",
            "golem {0} -- ojos y brazos para un agente en un host remoto",
            "golem {0} -- eyes and hands for an agent on a remote host");
        // The description column starts after 2 + 25 characters in both languages. The Spanish
        // "[opciones]" and the English "[options]" are padded to the same width for this.
        Par(es, en, "ayuda.serve",
            "  golem serve [opciones]   el agente, en la maquina que se quiere manejar",
            "  golem serve [options]    the agent, on the machine you want to drive");
        // The command part is the same in both languages, and only the description after the
        // padding changes.
        Par(es, en, "ayuda.proxy",
            "  golem proxy              el puente stdio, en la maquina donde corre Claude",
            "  golem proxy              the stdio bridge, on the machine where Claude runs");
        // Has no description, so the line is the same in both languages.
        Par(es, en, "ayuda.version",
            "  golem --version",
            "  golem --version");
        // Runs on into "ayuda.machine_id_2", which is indented to the description column.
        Par(es, en, "ayuda.machine_id",
            "  golem --machine-id       el id de ESTA maquina, que es lo que se pega en el",
            "  golem --machine-id       the id of THIS machine, which is what you paste at");
        // Continues "ayuda.machine_id". Its indent puts the text under the description column of
        // the line above.
        Par(es, en, "ayuda.machine_id_2",
            "                           checkout al comprar un asiento",
            "                           checkout when buying a seat");
        // A section heading printed above the "ayuda.*" option lines for 'serve'.
        Par(es, en, "ayuda.opciones_de_serve",
            "Opciones de 'serve':",
            "Options for 'serve':");
        // Runs on into "ayuda.host_2" and "ayuda.host_3". The English and Spanish break at
        // different words.
        Par(es, en, "ayuda.host",
            "  --host <h>             interfaz de escucha (por defecto 0.0.0.0, toda la red;",
            "  --host <h>             network interface to listen on (default 0.0.0.0, the");
        // Middle line of the --host description. Its leading spaces line it up with the
        // description column.
        Par(es, en, "ayuda.host_2",
            "                         127.0.0.1 para probar en local sin que Windows",
            "                         whole network; 127.0.0.1 to test locally without");
        // Ends the --host description with the closing parenthesis opened in "ayuda.host".
        Par(es, en, "ayuda.host_3",
            "                         pregunte por el cortafuegos)",
            "                         Windows asking about the firewall)");
        // {0} is the default value, so the default shown in the help text follows the code rather
        // than being written into the table.
        Par(es, en, "ayuda.port",
            "  --port <n>             puerto (por defecto {0})",
            "  --port <n>             port (default {0})");
        // {0} is the default number of hours, filled in the same way as the default in
        // "ayuda.port".
        Par(es, en, "ayuda.idle_cap_hours",
            "  --idle-cap-hours <n>   tope de horas aunque haya trabajo pendiente (por defecto {0})",
            "  --idle-cap-hours <n>   cap in hours even with work still running (default {0})");
        // {0} is the default number of minutes.
        Par(es, en, "ayuda.idle_minutes",
            "  --idle-minutes <n>     minutos sin peticiones antes de apagarse (por defecto {0})",
            "  --idle-minutes <n>     minutes with no requests before shutting down (default {0})");
        // {0} is the default size, and "per stream" is part of the text.
        Par(es, en, "ayuda.max_output_kb",
            "  --max-output-kb <n>    tope de salida en linea, por flujo (por defecto {0})",
            "  --max-output-kb <n>    inline output cap, per stream (default {0})");
        // Runs on into "ayuda.tls_2" and "ayuda.tls_3".
        Par(es, en, "ayuda.tls",
            "  --tls / --no-tls       TLS con certificado propio de cada arranque.",
            "  --tls / --no-tls       TLS with a certificate of its own on every run.");
        // Help lines continue across keys numbered "_2" and "_3". A language may break a sentence
        // at a different word, so a change to one line usually needs its neighbours checked too.
        Par(es, en, "ayuda.tls_2",
            "                         POR DEFECTO SI (6.1): --no-tls lo apaga, y entonces",
            "                         ON BY DEFAULT (6.1): --no-tls turns it off, and then");
        // Ends the --tls description.
        Par(es, en, "ayuda.tls_3",
            "                         el token viaja en claro",
            "                         the token travels in the clear");
        // Runs on into "ayuda.tunnel_2" and "ayuda.tunnel_3", which end by naming cloudflared.exe.
        Par(es, en, "ayuda.tunnel",
            "  --tunnel               publica el agente por un tunel de Cloudflare:",
            "  --tunnel               publish the agent through a Cloudflare tunnel:");
        // Middle line of the --tunnel description.
        Par(es, en, "ayuda.tunnel_2",
            "                         no hace falta abrir ningun puerto, y la linea de",
            "                         no need to open any port, and the connection line");
        // Ends the --tunnel description.
        Par(es, en, "ayuda.tunnel_3",
            "                         conexion no lleva huella. Necesita cloudflared.exe",
            "                         carries no fingerprint. Needs cloudflared.exe");
        // Runs on into "ayuda.allow_2" and then "ayuda.allow_ejemplo".
        Par(es, en, "ayuda.allow",
            "  --allow <patrones>     publica SOLO las tools que casen, separadas por",
            "  --allow <patterns>     publish ONLY the tools that match, separated by");
        // Wildcards * and ? are named in both languages, together with the rule that leaving the
        // option out publishes all tools.
        Par(es, en, "ayuda.allow_2",
            "                         comas y con * y ? de comodin. Sin esto, todas.",
            "                         commas, with * and ? as wildcards. Without it, all.");
        // The example is wrapped in escaped quotes, so it prints as it would be typed.
        Par(es, en, "ayuda.allow_ejemplo",
            "                         Ejemplo: --allow \"host_info,file_*,screenshot*\"",
            "                         Example: --allow \"host_info,file_*,screenshot*\"");
        // Runs on into "ayuda.read_only_2" and "_3"; the parenthesis opened here closes in "_3".
        Par(es, en, "ayuda.read_only",
            "  --read-only            publica SOLO las tools que miran (host_info, ficheros,",
            "  --read-only            publish ONLY the tools that look (host_info, files,");
        // Middle line of the --read-only description.
        Par(es, en, "ayuda.read_only_2",
            "                         capturas, procesos, service con action=status y lo que",
            "                         screenshots, processes, service with action=status and");
        // Ends the --read-only description and closes the parenthesis opened in "ayuda.read_only".
        Par(es, en, "ayuda.read_only_3",
            "                         FoxAgent inspecciona). Se puede juntar con --allow",
            "                         what FoxAgent inspects). It can go with --allow");
        // Runs on into "ayuda.eventos_2" and "_3".
        Par(es, en, "ayuda.eventos",
            "  --eventos              ademas del cartel, una linea JSON por suceso en stderr,",
            "  --eventos              besides the banner, one JSON line per event on stderr,");
        // Middle line of the --eventos description.
        Par(es, en, "ayuda.eventos_2",
            "                         para la pantalla que lanza a este agente. Sin esto, no",
            "                         for the screen that launches this agent. Without it, not");
        // Ends the --eventos description.
        Par(es, en, "ayuda.eventos_3",
            "                         escribe ni una",
            "                         a single one is written");
        // The file name golem.mcp.json is written into both texts.
        Par(es, en, "ayuda.mcp_dir",
            "  --mcp-dir <carpeta>    donde se busca golem.mcp.json (por defecto, junto al exe)",
            "  --mcp-dir <folder>     where golem.mcp.json is looked for (default: next to the exe)");
        // A single line with no continuation.
        Par(es, en, "ayuda.pwsh",
            "  --pwsh                 usar pwsh en vez de powershell.exe, si esta",
            "  --pwsh                 use pwsh instead of powershell.exe, if present");
        // Runs on into "ayuda.lang_2" and "ayuda.lang_3". The English text breaks one word later
        // than the Spanish.
        Par(es, en, "ayuda.lang",
            "  --lang es|en           idioma de lo que sale por pantalla. Por defecto, el de",
            "  --lang es|en           language of what is printed. Default: the one in");
        // The proxy reads only GOLEM_LANG, which matters for Activa: with nothing set, the system
        // language is used.
        Par(es, en, "ayuda.lang_2",
            "                         GOLEM_LANG, y si no el de Windows (fuera del espanol,",
            "                         GOLEM_LANG, otherwise the one Windows uses (anything");
        // Ends the --lang description.
        Par(es, en, "ayuda.lang_3",
            "                         ingles). El proxy solo mira GOLEM_LANG.",
            "                         but Spanish means English). The proxy reads GOLEM_LANG only.");
        // A standalone line at the foot of the help, with no indent.
        Par(es, en, "ayuda.token",
            "El token se genera en cada arranque y no se guarda en ningun sitio.",
            "The token is made on every run and is never stored anywhere.");

        // -------------------------------------------------------------------
        // La licencia, el banner, el manifiesto y los MCP de hijos
        // -------------------------------------------------------------------
        Par(es, en, "licencia.no_se_puede_leer",
            "no se pudo leer {0}: {1}",
            "could not read {0}: {1}");
        // Pairs with "licencia.no_se_puede_leer", which gives the failure. This "_salida" line
        // gives the way out.
        Par(es, en, "licencia.no_se_puede_leer_salida",
            "Comprueba que el fichero se puede leer, o quitalo para arrancar en evaluacion.",
            "Check that the file can be read, or take it away to start in evaluation mode.");
        // Two machine ids. {0} is the one in the license and {1} this machine's, so swapping them
        // would reverse the meaning.
        Par(es, en, "licencia.otra_maquina",
            "esta licencia se emitio para la maquina {0} y esta es la {1}.",
            "this license was issued for machine {0}, and this one is {1}.");
        // {0} is where to ask for a reissue.
        Par(es, en, "licencia.otra_maquina_salida",
            "Un asiento va atado a la maquina para la que se compro. Para moverlo, pide una reemision en {0} con el id de esta maquina.",
            "A seat is tied to the machine it was bought for. To move it, ask for a reissue at {0} quoting the id of this machine.");
        // Placeholders in order: maintenance end date, build date, renewal place, and the file to
        // replace. {0} is used twice.
        Par(es, en, "licencia.mantenimiento_vencido",
            "El mantenimiento de tu licencia termino el {0} y este build es del {1}, asi que corre con el tope de una conexion viva (todas las tools siguen). Instala un build con fecha igual o anterior al {0}, o renueva en {2} y sustituye {3}.",
            "Maintenance on your license ended on {0} and this build is from {1}, so it runs capped at one live connection (every tool still works). Install a build dated {0} or earlier, or renew at {2} and replace {3}.");
        // Given {0} = 1 and {1} = where to buy, the English reads "... evaluation limits: 1 live
        // connection and only the tools that look. You can buy it at ...".
        Par(es, en, "licencia.prueba_terminada",
            "Tu prueba de Golem termino, asi que el cliente sigue funcionando con los topes de la evaluacion: {0} conexion viva y solo las tools que miran. Se compra en {1}.",
            "Your Golem trial is over, so the client keeps working under evaluation limits: {0} live connection and only the tools that look. You can buy it at {1}.");
        // The same as "licencia.prueba_terminada", with the end date in front, so every other
        // value moves up one position.
        Par(es, en, "licencia.prueba_terminada_el",
            "Tu prueba de Golem termino el {0}, asi que el cliente sigue funcionando con los topes de la evaluacion: {1} conexion viva y solo las tools que miran. Se compra en {2}.",
            "Your Golem trial ended on {0}, so the client keeps working under evaluation limits: {1} live connection and only the tools that look. You can buy it at {2}.");
        // The problem half of a pair. "licencia.sin_clave_salida" holds what to do, with {0} for
        // where to write.
        Par(es, en, "licencia.sin_clave",
            "este binario no lleva la clave con la que comprobar tu licencia.",
            "this binary does not carry the key needed to check your license.");
        // Names the 'golem-client --version' command in both languages, as typed.
        Par(es, en, "licencia.sin_clave_salida",
            "Es un fallo de empaquetado nuestro, no de tu fichero. Escribe a {0} con la version que pone 'golem-client --version'.",
            "That is a packaging mistake on our side, not a problem with your file. Write to {0} quoting the version that 'golem-client --version' prints.");
        // The problem half. "licencia.otro_producto_salida" follows with {0} for where to ask.
        Par(es, en, "licencia.otro_producto",
            "ese fichero es una licencia de otro producto de la casa, no de Golem.",
            "that file is a license for another of our products, not for Golem.");
        // golem.lic is written in as the expected file name in both languages.
        Par(es, en, "licencia.otro_producto_salida",
            "Busca el golem.lic que te enviamos, o pide el tuyo en {0}. Sin fichero, Golem arranca en evaluacion.",
            "Look for the golem.lic we sent you, or ask for yours at {0}. With no file at all, Golem starts in evaluation mode.");
        // A problem line with no slots. Its "_salida" companion follows.
        Par(es, en, "licencia.vacia",
            "el fichero de licencia esta vacio.",
            "the license file is empty.");
        // The way out for an empty license file. It has no slots.
        Par(es, en, "licencia.vacia_salida",
            "Vuelve a copiar el golem.lic que te enviamos. Si lo quitas, Golem arranca en evaluacion.",
            "Copy over the golem.lic we sent you again. If you take it away, Golem starts in evaluation mode.");
        // A problem line. "licencia.firma_salida" gives the follow-up with {0} for where to ask.
        Par(es, en, "licencia.firma",
            "la firma de esta licencia no es valida: el fichero esta tocado, o se estropeo al copiarlo.",
            "the signature on this license is not valid: the file has been altered, or it broke while being copied.");
        // {0} is where to ask for a reissue, the same role as in "licencia.otra_maquina_salida".
        Par(es, en, "licencia.firma_salida",
            "Vuelve a copiar el golem.lic tal como te llego, sin abrirlo ni editarlo. Si sigue igual, pide una reemision en {0}.",
            "Copy the golem.lic over again exactly as it reached you, without opening or editing it. If it still fails, ask for a reissue at {0}.");
        // A problem line with no slots. The follow-up points to golem-proxy.log for the exact
        // reason.
        Par(es, en, "licencia.sin_forma",
            "ese fichero no tiene la forma de una licencia de Golem.",
            "that file does not have the shape of a Golem license.");
        // Names golem-proxy.log in both languages.
        Par(es, en, "licencia.sin_forma_salida",
            "Comprueba que copiaste el golem.lic entero y sin cambiarle nada. El motivo exacto queda escrito en golem-proxy.log.",
            "Check that you copied the whole golem.lic without changing anything. The exact reason is written to golem-proxy.log.");
        // A general problem line with no slots.
        Par(es, en, "licencia.no_se_pudo_comprobar",
            "no se pudo comprobar la licencia.",
            "the license could not be checked.");
        // Two slots: {0} is the file to take away and {1} where to report.
        Par(es, en, "licencia.no_se_pudo_comprobar_salida",
            "Quita {0} para arrancar en evaluacion, y avisa en {1}. El motivo exacto queda en golem-proxy.log.",
            "Take {0} away to start in evaluation mode, and let us know at {1}. The exact reason is written to golem-proxy.log.");
        // {0} takes the reason, such as one of the "licencia.*" problem sentences.
        Par(es, en, "banner.licencia_no_valida",
            "LICENCIA NO VALIDA: {0}",
            "LICENSE NOT VALID: {0}");
        // Seven slots in a fixed order across both languages: holder, product, seats, id, detail,
        // maintenance, build. Every value has to be supplied, or formatting fails.
        Par(es, en, "banner.licencia_ok",
            "Licencia OK -- {0} / {1} / puestos: {2} / id: {3} ({4}) / mantenimiento: {5} / build: {6}",
            "License OK -- {0} / {1} / seats: {2} / id: {3} ({4}) / maintenance: {5} / build: {6}");
        // {0} expects one of the "licencia.modo.*" words. Those words come from this same table,
        // so they follow the chosen language.
        Par(es, en, "banner.licencia_modo",
            "Modo {0} -- {1} conexion viva. Todas las tools funcionan.",
            "Mode {0} -- {1} live connection. Every tool still works.");
        // Same slots as "banner.licencia_modo": {0} a mode word and {1} the connection count.
        // tope_de_evaluacion stays as an identifier in both languages.
        Par(es, en, "banner.licencia_solo_mirar",
            "Modo {0} -- {1} conexion viva y SOLO las tools que miran: las que ejecutan, escriben, arrancan o paran algo piden licencia (tope_de_evaluacion).",
            "Mode {0} -- {1} live connection and ONLY the tools that look: the ones that run, write, start or stop anything need a license (tope_de_evaluacion).");
        // One of the mode words that fill {0} in "banner.licencia_modo" and
        // "banner.licencia_solo_mirar". With {1} = 1 the English reads "Mode evaluation -- 1 live
        // connection ...".
        Par(es, en, "licencia.modo.evaluacion", "evaluacion", "evaluation");
        // The mode word for a licensed run.
        Par(es, en, "licencia.modo.licenciado", "licenciado", "licensed");
        // The mode word for a run past its maintenance date. It is two words, unlike the other two
        // mode words.
        Par(es, en, "licencia.modo.mantenimiento_caducado", "mantenimiento caducado", "maintenance expired");
        // Three slots: holder, id, and a detail shown in parentheses.
        Par(es, en, "banner.licencia_de",
            "Licencia de {0} / id: {1} ({2})",
            "License held by {0} / id: {1} ({2})");
        // One slot, for when the license is not tied to a machine list.
        // "banner.esta_maquina_vale_en" is the two-slot form.
        Par(es, en, "banner.esta_maquina",
            "Esta maquina: {0}",
            "This machine: {0}");
        // {1} takes the machines the license is valid on, or "banner.licencia_cualquiera".
        Par(es, en, "banner.esta_maquina_vale_en",
            "Esta maquina: {0} (esta licencia vale en: {1})",
            "This machine: {0} (this license is valid on: {1})");
        // Fills the {1} slot of "banner.esta_maquina_vale_en" when the license is not tied to one
        // machine.
        Par(es, en, "banner.licencia_cualquiera", "cualquiera", "any machine");

        // {0} is the tool name being added and {1} what already holds that name.
        Par(es, en, "manifiesto.nombre_ocupado",
            "el nombre de tool '{0}' ya lo ocupa '{1}'",
            "the tool name '{0}' is already taken by '{1}'");
        // A fixed reason with no slots, in the lowercase phrase style of "manifiesto.*".
        Par(es, en, "manifiesto.saltado_por_nativa",
            "saltado: el agente tiene una tool nativa con ese nombre",
            "skipped: the agent has a native tool with that name");
        // {0} takes the reason, and "manifiesto.mira_el_log" can be appended after it.
        Par(es, en, "manifiesto.no_se_pudo_leer",
            "no se pudo leer el manifiesto: {0}",
            "the manifest could not be read: {0}");
        // A reason with no slots.
        Par(es, en, "manifiesto.sin_entrada",
            "PowerShell no dijo nada de este fichero",
            "PowerShell said nothing about this file");
        // This starts with a period so it can be added to the end of another message.
        Par(es, en, "manifiesto.mira_el_log",
            ". Lo que contesto PowerShell esta en el log de auditoria",
            ". What PowerShell actually answered is in the audit log");
        // A bare reason that the space-led texts below can extend. For example: "it could not be
        // parsed (PowerShell exited with 1)".
        Par(es, en, "manifiesto.no_se_pudo_parsear",
            "no se pudo parsear",
            "it could not be parsed");
        // These four texts start with a space so they can be added after a reason.
        Par(es, en, "manifiesto.salida_perdida",
            " (no se pudo terminar de leer lo que escribio)",
            " (what it wrote could not be read to the end)");
        // {0} is in seconds, the same unit the text states.
        Par(es, en, "manifiesto.plazo",
            " (el manifiesto agoto su plazo de {0} s)",
            " (the manifest ran out of its {0} s)");
        // A fixed suffix with no slots.
        Par(es, en, "manifiesto.cortada",
            " (la salida del manifiesto venia cortada)",
            " (the manifest output came back cut short)");
        // {0} sits where the exit code goes.
        Par(es, en, "manifiesto.exit",
            " (PowerShell salio con {0})",
            " (PowerShell exited with {0})");
        // {0} is the summary count, and the scripts folder name keeps its trailing backslash,
        // doubled in the literal.
        Par(es, en, "manifiesto.resumen",
            "{0} en scripts\\",
            "{0} in scripts\\");
        // There are separate plural and singular keys, because the wording is not chosen by the
        // format step.
        Par(es, en, "manifiesto.resumen_rechazados",
            "{0} en scripts\\   ({1} rechazados)",
            "{0} in scripts\\   ({1} turned down)");
        // Singular Spanish form. The English text here is the same as in
        // "manifiesto.resumen_rechazados", so an edit to the English wording belongs in both keys.
        Par(es, en, "manifiesto.resumen_rechazado",
            "{0} en scripts\\   ({1} rechazado)",
            "{0} in scripts\\   ({1} turned down)");
        // A banner line at the 15-character label column. {0} can take one of the
        // "manifiesto.resumen*" texts.
        Par(es, en, "banner.scripts",
            "  scripts    : {0}",
            "  scripts    : {0}");
        // Continuation at the 15-space indent, with the script in {0} and the reason in {1}.
        Par(es, en, "banner.script_rechazado",
            "               rechazado {0}: {1}",
            "               turned down {0}: {1}");

        // The same wording as "licencia.no_se_puede_leer", kept under its own key.
        Par(es, en, "mcpjson.no_se_puede_leer",
            "no se pudo leer {0}: {1}",
            "could not read {0}: {1}");
        // {0} takes "mcpjson.donde_linea" or "mcpjson.donde_linea_columna", or nothing. Those
        // parts start with a space, so the sentence joins cleanly either way.
        Par(es, en, "mcpjson.json_invalido",
            "el fichero no es JSON valido{0}: {1}",
            "the file is not valid JSON{0}: {1}");
        Par(es, en, "mcpjson.donde_linea", " (linea {0})", " (line {0})");
        Par(es, en, "mcpjson.donde_linea_columna", " (linea {0}, columna {1})", " (line {0}, column {1})");
        // {0} is the duplicated key, echoed in quotes.
        Par(es, en, "mcpjson.clave_repetida",
            "clave repetida: '{0}'. En un objeto JSON cada clave va una vez, y con dos no hay forma de saber cual querias",
            "repeated key: '{0}'. In a JSON object each key appears once, and with two there is no way to tell which one you meant");
        // {0} names the top-level member the file must contain.
        Par(es, en, "mcpjson.no_es_objeto",
            "el fichero tiene que ser un objeto JSON con '{0}' dentro",
            "the file has to be a JSON object with '{0}' inside");
        // When values are passed, string.Format turns each "{{" and "}}" into a single brace,
        // giving the literal JSON example around the {0} fields.
        Par(es, en, "mcpjson.sin_mcpservers",
            "falta '{0}', o no es un objeto. Es la misma forma que el .mcp.json de Claude: {{ '{0}': {{ 'alias': {{ ... }} }} }}",
            "'{0}' is missing, or is not an object. It has the same shape as Claude's .mcp.json: {{ '{0}': {{ 'alias': {{ ... }} }} }}");
        // {0} is the member name and {1} the reason.
        Par(es, en, "mcpjson.no_se_pudo_recorrer",
            "no se pudo recorrer '{0}': {1}",
            "'{0}' could not be walked through: {1}");
        // The '__' rule explains why an underscore is refused: the alias and the tool name are
        // joined with a double underscore.
        Par(es, en, "mcpjson.alias_invalido",
            "'{0}' no vale como alias: minusculas, digitos y guiones, empezando por letra y 16 como mucho. Sin subrayados, que el '__' separa el alias del nombre de la tool",
            "'{0}' will not do as an alias: lowercase, digits and hyphens, starting with a letter and 16 at most. No underscores: '__' is what separates the alias from the tool name");
        // Each alias entry has to be an object with 'command', and 'command' is written as a
        // literal in both texts.
        Par(es, en, "mcpjson.entrada_no_objeto",
            "la entrada tiene que ser un objeto con 'command' dentro",
            "the entry has to be an object with 'command' inside");
        // Has no slots, unlike the other 'command' texts, because there is no value to echo.
        Par(es, en, "mcpjson.command_ausente",
            "falta 'command', o no es una cadena. Golem solo levanta servidores por stdio: hace falta el ejecutable",
            "'command' is missing, or is not a string. Golem only starts servers over stdio: it needs the executable");
        // {0} is the command as written. The text tells the user to give a full path because a
        // bare name is not looked up on PATH.
        Par(es, en, "mcpjson.command_pelado",
            "'{0}' es un nombre pelado y Golem NO busca en el PATH. Escribe la ruta completa del ejecutable (para npx, la de npx.cmd)",
            "'{0}' is a bare name and Golem does NOT search the PATH. Write the full path to the executable (for npx, the path to npx.cmd)");
        // {0} is the command, echoed back. The drive example keeps a doubled backslash in the
        // literal.
        Par(es, en, "mcpjson.command_sin_unidad",
            "'{0}' empieza por barra pero no dice la unidad, asi que dependeria de desde donde se arranque el agente. Escribe la unidad (C:\\...) o una ruta relativa a la carpeta del exe",
            "'{0}' starts with a backslash but names no drive, so it would depend on where the agent was started from. Write the drive (C:\\...) or a path relative to the folder holding the exe");
        // {0} is the command and {1} the reason Windows gave.
        Par(es, en, "mcpjson.command_no_es_ruta",
            "'{0}' no es una ruta que Windows entienda: {1}",
            "'{0}' is not a path Windows understands: {1}");
        // {0} sits where the resolved path goes.
        Par(es, en, "mcpjson.command_no_existe",
            "no existe {0}",
            "{0} does not exist");
        // A message with no slots.
        Par(es, en, "mcpjson.args_no_lista",
            "'args' tiene que ser una lista de cadenas, un elemento por argumento",
            "'args' has to be a list of strings, one item per argument");
        // A message with no slots.
        Par(es, en, "mcpjson.args_no_cadena",
            "hay un elemento de 'args' que no es una cadena",
            "one item of 'args' is not a string");
        // A message with no slots.
        Par(es, en, "mcpjson.env_no_objeto",
            "'env' tiene que ser un objeto de nombre a valor",
            "'env' has to be an object mapping name to value");
        // {0} names the variable whose value is not a string.
        Par(es, en, "mcpjson.env_valor_no_cadena",
            "el valor de '{0}' en 'env' tiene que ser una cadena",
            "the value of '{0}' in 'env' has to be a string");
        // Both names are shown so the user can see which two spellings collide.
        Par(es, en, "mcpjson.env_repetida",
            "'{0}' y '{1}' son la misma variable de entorno en Windows, que no distingue mayusculas: deja solo una",
            "'{0}' and '{1}' are the same environment variable on Windows, which ignores case: keep only one");
        // The 'cwd' texts follow the same order as the 'command' ones: type, missing drive, bad
        // path, not found.
        Par(es, en, "mcpjson.cwd_no_cadena",
            "'cwd' tiene que ser una cadena con la carpeta de trabajo",
            "'cwd' has to be a string with the working folder");
        // The same rule as "mcpjson.command_sin_unidad", worded without the sentence about where
        // the agent was started from.
        Par(es, en, "mcpjson.cwd_sin_unidad",
            "'{0}' empieza por barra pero no dice la unidad. Escribe la unidad (C:\\...) o una ruta relativa a la carpeta del exe",
            "'{0}' starts with a backslash but names no drive. Write the drive (C:\\...) or a path relative to the folder holding the exe");
        // The same wording as "mcpjson.command_no_es_ruta", kept under its own key.
        Par(es, en, "mcpjson.cwd_no_es_ruta",
            "'{0}' no es una ruta que Windows entienda: {1}",
            "'{0}' is not a path Windows understands: {1}");
        // {0} is the folder path.
        Par(es, en, "mcpjson.cwd_no_existe",
            "no existe la carpeta {0}",
            "folder {0} does not exist");

        // {0} is what failed to launch and {1} the reason.
        Par(es, en, "hijos.no_arranca",
            "no se pudo lanzar {0}: {1}",
            "{0} could not be launched: {1}");
        // {0} is in seconds.
        Par(es, en, "hijos.no_saluda",
            "arranco pero no saludo MCP en {0} s",
            "it started but did not greet over MCP within {0} s");
        // {0} is the error answer from the child server.
        Par(es, en, "hijos.saludo_con_error",
            "arranco y contesto al saludo con un error: {0}",
            "it started and answered the greeting with an error: {0}");
        // Wraps another reason: {0} is the first message and {1} what stderr held. For example,
        // "<reason>. It wrote on stderr: <text>".
        Par(es, en, "hijos.escribio_en_stderr",
            "{0}. Escribio en stderr: {1}",
            "{0}. It wrote on stderr: {1}");
        // A reason with no slots. "hijos.sin_catalogo_porque" can put it in {0} with a cause in
        // {1}.
        Par(es, en, "hijos.sin_catalogo",
            "saludo pero no dio su catalogo",
            "it greeted but gave no catalog");
        // The same "{0}: {1}" shape in both languages, so it only joins two pieces that are
        // already in the right language.
        Par(es, en, "hijos.sin_catalogo_porque",
            "{0}: {1}",
            "{0}: {1}");
        // Three slots: server, tool count, published count.
        Par(es, en, "hijos.linea_de_banner",
            "{0}   {1} tools, {2} publicadas",
            "{0}   {1} tools, {2} published");
        // Adds a fourth slot, the count hidden by --allow. With 5, 3, 2 the English reads "NAME
        // 5 tools, 3 published, 2 hidden by --allow".
        Par(es, en, "hijos.linea_de_banner_ocultas",
            "{0}   {1} tools, {2} publicadas, {3} fuera de --allow",
            "{0}   {1} tools, {2} published, {3} hidden by --allow");
        // {0} sits inside parentheses after the heading, where the count of servers goes.
        Par(es, en, "banner.mcp_cabecera",
            "  Servidores MCP ({0}):",
            "  MCP servers ({0}):");
        // Indented six spaces, deeper than "banner.mcp_rechazado", which is indented four.
        Par(es, en, "banner.mcp_no_publicada",
            "      {0} NO PUBLICADA {1}: {2}",
            "      {0} NOT PUBLISHED {1}: {2}");
        // Three slots: marker, name, reason, in the same order as "banner.mcp_no_publicada".
        Par(es, en, "banner.mcp_rechazado",
            "    {0} RECHAZADO {1}: {2}",
            "    {0} TURNED DOWN {1}: {2}");
        // {1} is the length limit, which is passed in by the caller.
        Par(es, en, "toolsdehijos.nombre_largo",
            "'{0}' pasa de {1} caracteres, que es lo que cabe contando el prefijo que le pondra el cliente. No se trunca: renombrala en el servidor",
            "'{0}' goes over {1} characters, which is what fits once the client adds its own prefix. It is not truncated: rename it on the server");
        // {0} is the tool name and {1} the reason, inside parentheses.
        Par(es, en, "toolsdehijos.nombre_invalido",
            "'{0}' no vale como nombre de tool ({1})",
            "'{0}' will not do as a tool name ({1})");
        // The first registration wins, and later duplicates are reported with this text.
        Par(es, en, "toolsdehijos.ya_registrado",
            "ya habia una tool llamada '{0}': se queda la de antes",
            "there was already a tool called '{0}': the earlier one stays");

        // -------------------------------------------------------------------
        // El tunel, los avisos de los --allow y lo que leen los diagnosticos
        // -------------------------------------------------------------------
        Par(es, en, "tunel.sin_cloudflared",
            "--tunnel necesita {0}, y no esta ni junto a golem.exe ({1}) ni en el PATH.",
            "--tunnel needs {0}, and it is neither next to golem.exe ({1}) nor on the PATH.");
        // {0} is where to download it from.
        Par(es, en, "tunel.sin_cloudflared_salida",
            "Descargalo de {0} y dejalo junto a golem.exe, o arranca sin --tunnel.",
            "Download it from {0} and leave it next to golem.exe, or start without --tunnel.");
        // {0} is the program and {1} the reason.
        Par(es, en, "tunel.no_arranca",
            "no se pudo arrancar {0}: {1}",
            "{0} could not be started: {1}");
        // The follow-up to "tunel.no_arranca". It has no slots.
        Par(es, en, "tunel.no_arranca_salida",
            "Comprueba que el fichero se puede ejecutar en esta maquina.",
            "Check that the file can be run on this machine.");
        // {0} is the program that ended.
        Par(es, en, "tunel.sin_url",
            "{0} termino sin llegar a dar una URL.",
            "{0} finished without ever giving a URL.");
        Par(es, en, "tunel.sin_url_salida",
            "Lanzalo a mano para ver que dice: cloudflared tunnel --url http://127.0.0.1:{0}",
            "Run it by hand to see what it says: cloudflared tunnel --url http://127.0.0.1:{0}");
        // {0} takes what the program printed.
        Par(es, en, "tunel.dijo",
            "Lo que dijo: {0}",
            "What it said: {0}");
        // The codes 429 and 1015 are written into the text itself.
        Par(es, en, "tunel.limitado",
            "{0} se quedo sin tunel: Cloudflare esta limitando los tuneles rapidos que se piden desde la IP publica de esta maquina (HTTP 429, error 1015).",
            "{0} got no tunnel: Cloudflare is rate limiting the quick tunnels requested from this machine's public IP (HTTP 429, error 1015).");
        // The follow-up to "tunel.limitado". It has no slots.
        Par(es, en, "tunel.limitado_salida",
            "Es temporal y les pasa a todas las maquinas que salen por esa IP. Espera unos minutos antes de reintentar: cada intento cuenta para el limite.",
            "It is temporary and it happens to every machine that goes out through that IP. Wait a few minutes before retrying: every attempt counts towards the limit.");
        // The plain 429 case, as opposed to the 1015 case in "tunel.limitado".
        Par(es, en, "tunel.rechazado_429",
            "{0} se quedo sin tunel: el servicio de tuneles rapidos de Cloudflare contesto HTTP 429.",
            "{0} got no tunnel: Cloudflare's quick tunnel service answered HTTP 429.");
        // The follow-up to "tunel.rechazado_429".
        Par(es, en, "tunel.rechazado_429_salida",
            "Es cosa de Cloudflare y no de esta maquina. Vuelve a intentarlo en unos minutos.",
            "It is on Cloudflare's side, not this machine's. Try again in a few minutes.");
        // {0} is the program and {1} the seconds waited.
        Par(es, en, "tunel.plazo",
            "{0} no dio ninguna URL en {1} s.",
            "{0} gave no URL within {1} s.");
        // The follow-up to "tunel.plazo".
        Par(es, en, "tunel.plazo_salida",
            "Suele ser que esta maquina no llega a Cloudflare. Comprueba la salida a internet.",
            "Usually it means this machine cannot reach Cloudflare. Check its way out to the internet.");
        // There are separate singular and plural texts; {0} is the patterns that matched nothing
        // and {1} the available tools.
        Par(es, en, "permiso.huerfano",
            "--allow trae un patron que no casa con ninguna tool: {0}. Las que hay son: {1}.",
            "--allow carries one pattern that matches no tool: {0}. The ones on offer are: {1}.");
        // The plural form of "permiso.huerfano", with the same two slots.
        Par(es, en, "permiso.huerfanos",
            "--allow trae patrones que no casan con ninguna tool: {0}. Las que hay son: {1}.",
            "--allow carries patterns that match no tool: {0}. The ones on offer are: {1}.");
        // The "diag.*" texts are short, with {0} for the error detail, and go in front of more
        // detail elsewhere.
        Par(es, en, "diag.auditoria", "no se pudo escribir: {0}", "could not write: {0}");
        // Short, with {0} for the detail, like the other "diag.*" texts. cp1252 is the name of a
        // code page and stays the same in both languages.
        Par(es, en, "diag.cp1252", "no se pudo registrar cp1252: {0}", "cp1252 could not be registered: {0}");
        // {0} is the detail.
        Par(es, en, "diag.volcar_salida", "no se pudo volcar la salida: {0}", "the output could not be flushed: {0}");
        // {0} is the detail.
        Par(es, en, "diag.interfaces", "no se pudieron leer las interfaces: {0}", "the network interfaces could not be read: {0}");
        // {0} is the detail.
        Par(es, en, "diag.monitores", "no se pudieron enumerar los monitores: {0}", "the monitors could not be enumerated: {0}");
        // Two slots: {0} where, {1} the detail.
        Par(es, en, "diag.dpi", "DPI no cuadrado en {0}: {1}", "DPI is not square on {0}: {1}");
        // Job Object is a Windows term and is kept as it is in both languages.
        Par(es, en, "diag.job_object", "no se pudo crear el Job Object: {0}", "the Job Object could not be created: {0}");
        // The flag name KILL_ON_JOB_CLOSE stays the same in both languages.
        Par(es, en, "diag.kill_on_job_close", "no se pudo fijar KILL_ON_JOB_CLOSE: {0}", "KILL_ON_JOB_CLOSE could not be set: {0}");
        // {0} is the detail.
        Par(es, en, "diag.asignar_proceso", "no se pudo asignar el proceso: {0}", "the process could not be assigned: {0}");

        // -------------------------------------------------------------------
        // El guardian, la cerradura y las credenciales
        // -------------------------------------------------------------------
        Par(es, en, "cerradura.version",
            "la version es {0} y este guardian solo entiende la {1}.",
            "the version is {0} and this guardian only understands {1}.");
        // From here on, each pair sits on a single line. That is only a layout choice; Par treats
        // these the same as the multi-line ones.
        Par(es, en, "cerradura.sin_isv", "falta 'isv': sin el no se sabe de que ISV son las llaves que abren.", "'isv' is missing: without it there is no telling which ISV holds the keys.");
        // Three slots: the value found and the two accepted mode names.
        Par(es, en, "cerradura.modo", "'mode' es '{0}' y tiene que ser '{1}' o '{2}'.", "'mode' is '{0}' and it must be '{1}' or '{2}'.");
        // The lock-file counterpart of "ajustes.allow_vacio", with the same rule that an empty
        // list would publish nothing.
        Par(es, en, "cerradura.allow_vacio", "'allow' llego vacio. Para todas las tools, quita 'allow'; una lista vacia no publicaria ninguna.", "'allow' is empty. For every tool, leave 'allow' out; an empty list would publish none.");
        // {0} is the rejected pattern, and the accepted characters are listed in the text.
        Par(es, en, "cerradura.allow_patron", "'allow' lleva '{0}', que no es un patron de tool (letras, digitos, - y _, con * y ?).", "'allow' holds '{0}', which is not a tool pattern (letters, digits, - and _, with * and ?).");
        // {0} is the value found, and {1} and {2} the inclusive limits, in the style of
        // "cerradura.yield_minutes".
        Par(es, en, "cerradura.idle_minutes", "'idle_minutes' es {0} y tiene que ir de {1} a {2}.", "'idle_minutes' is {0} and it must be between {1} and {2}.");
        // {0} is the value found, in quotes.
        Par(es, en, "cerradura.portal", "'portal' es '{0}' y tiene que ser una URL http o https.", "'portal' is '{0}' and it must be an http or https URL.");
        // {0} is the file and {1} the reason.
        Par(es, en, "cerradura.ilegible", "no se puede leer {0}: {1}", "{0} cannot be read: {1}");
        // {0} is the key that appears twice.
        Par(es, en, "cerradura.clave_repetida", "la clave '{0}' esta dos veces.", "the key '{0}' appears twice.");
        // {0} is the parser detail.
        Par(es, en, "cerradura.json_invalido", "no es JSON valido: {0}", "it is not valid JSON: {0}");
        // A message with no slots.
        Par(es, en, "cerradura.no_es_objeto", "no es un objeto JSON.", "it is not a JSON object.");
        // {0} names the field.
        Par(es, en, "cerradura.tipo", "el campo '{0}' tiene un valor del tipo equivocado.", "the field '{0}' holds a value of the wrong type.");
        // The same wording as "cerradura.ilegible".
        Par(es, en, "credencial.ilegible", "no se puede leer {0}: {1}", "{0} cannot be read: {1}");
        // A message with no slots.
        Par(es, en, "credencial.vacia", "el fichero de la credencial esta vacio.", "the credential file is empty.");
        // {0} is the expiry date, which the caller supplies already formatted.
        Par(es, en, "credencial.caducada", "la credencial caduco el {0}. Si en /portal/team sale vigente, este fichero es una copia anterior: la fecha de alli es la de la ultima credencial emitida, y cada reemision deja las copias de antes con su fecha. Usa la ultima, o reemitela.", "the credential expired on {0}. If /portal/team shows it as valid, this file is an older copy: the date there is the one of the latest credential issued, and each reissue leaves the earlier copies with their own date. Use the latest one, or issue it again.");
        // These "credencial.*" sentences end with a period, which suits the {0} of
        // "guardian.credencial_rechazada".
        Par(es, en, "credencial.firma", "la firma no es valida: el fichero esta tocado o no es una credencial de Golem.", "the signature is not valid: the file was altered or it is not a Golem credential.");
        // A full sentence with no slots.
        Par(es, en, "credencial.otro_producto", "es de otro producto, no de Golem.", "it belongs to another product, not to Golem.");
        // A full sentence with no slots.
        Par(es, en, "credencial.sin_clave", "este binario no trae la clave para comprobarla. Es un fallo de empaquetado nuestro.", "this binary does not carry the key to check it. That is a packaging fault on our side.");
        // A full sentence with no slots.
        Par(es, en, "credencial.sin_forma", "no tiene la forma de una credencial.", "it does not have the shape of a credential.");
        // {0} is detail on the license found in place of a credential.
        Par(es, en, "credencial.no_es_de_guardian", "es una licencia de Golem ({0}), no una credencial de tecnico. Las credenciales las emite la cuenta Golem Empresa en el portal.", "it is a Golem license ({0}), not a technician credential. Credentials are issued by the Golem Company account on the portal.");
        // A full sentence with no slots.
        Par(es, en, "credencial.perpetua", "dice ser perpetua, y una credencial de tecnico caduca siempre.", "it claims to be perpetual, and a technician credential always expires.");
        // A full sentence with no slots.
        Par(es, en, "credencial.sin_exp", "no lleva fecha de caducidad, y una credencial de tecnico la lleva siempre.", "it carries no expiry date, and a technician credential always does.");
        // 'isv' is written in quotes as a field name in both languages.
        Par(es, en, "credencial.sin_isv", "no dice de que ISV es (falta 'isv').", "it does not say which ISV it belongs to ('isv' is missing).");
        // A full sentence with no slots.
        Par(es, en, "credencial.sin_huella", "no lleva la huella de la clave del tecnico.", "it does not carry the fingerprint of the technician's key.");
        // A message with no slots.
        Par(es, en, "guardian.falta_orden", "Falta la orden del guardian.", "The guardian command is missing.");
        // {0} is the unknown command, echoed in quotes.
        Par(es, en, "guardian.orden_desconocida", "No conozco la orden '{0}' del guardian.", "I do not know the guardian command '{0}'.");
        // {0} is the command and {1} what was received.
        Par(es, en, "guardian.sin_opciones", "'guardian {0}' no lleva opciones, y llego '{1}'.", "'guardian {0}' takes no options, and '{1}' arrived.");
        // {0} is the option name, as in the --host and --lang texts.
        Par(es, en, "guardian.sin_valor", "{0} se ha quedado sin valor.", "{0} was left without a value.");
        // {0} is the option and {1} the value received.
        Par(es, en, "guardian.no_es_numero", "{0} espera un numero y llego '{1}'.", "{0} expects a number and '{1}' arrived.");
        // {0} is the unknown option.
        Par(es, en, "guardian.opcion_desconocida", "No conozco la opcion '{0}' del guardian.", "I do not know the guardian option '{0}'.");
        // --credential is written in as typed.
        Par(es, en, "guardian.sin_credencial", "Falta --credential: el fichero de la credencial de tecnico con la que se instala.", "--credential is missing: the file of the technician credential that installs it.");
        // The option names and the words tunnel, direct, install, remove and status are the same
        // in both texts, because they are what gets typed.
        Par(es, en, "guardian.uso", "Uso: golem guardian install --credential <fichero> [--mode tunnel|direct] [--port N] [--portal <url>] [--poll-seconds N] [--public-host <nombre o IP>] [--allow a,b] [--read-only] [--idle-minutes N] [--yield-minutes N] | remove | status  (install y remove, en una consola elevada)", "Usage: golem guardian install --credential <file> [--mode tunnel|direct] [--port N] [--portal <url>] [--poll-seconds N] [--public-host <name or IP>] [--allow a,b] [--read-only] [--idle-minutes N] [--yield-minutes N] | remove | status  (install and remove, from an elevated console)");
        // {0} is a full sentence, such as one of the "credencial.*" texts, which end with a
        // period. That is why no punctuation comes before "No se ha instalado nada".
        Par(es, en, "guardian.credencial_rechazada", "La credencial no vale: {0} No se ha instalado nada.", "The credential is not valid: {0} Nothing was installed.");
        // A full message with no slots. "Run as administrator" appears in the Spanish as "Ejecutar
        // como administrador".
        Par(es, en, "guardian.sin_elevacion", "El guardian es un servicio de Windows y registrarlo necesita una consola elevada (Ejecutar como administrador). No se ha instalado nada.", "The guardian is a Windows service and registering it needs an elevated console (Run as administrator). Nothing was installed.");
        // The removal counterpart of "guardian.sin_elevacion".
        Par(es, en, "guardian.sin_elevacion_quitar", "Quitar el servicio del guardian necesita una consola elevada (Ejecutar como administrador). No se ha quitado nada.", "Removing the guardian service needs an elevated console (Run as administrator). Nothing was removed.");
        // {0} is the service name. The command to remove it is written as typed.
        Par(es, en, "guardian.ya_instalado", "Ya hay un servicio {0} en esta maquina. Quitalo antes con: golem guardian remove", "There is already a {0} service on this computer. Remove it first with: golem guardian remove");
        // {0} is what could not be written and {1} the reason.
        Par(es, en, "guardian.no_se_pudo_escribir", "No se pudo escribir {0}: {1}", "{0} could not be written: {1}");
        // {0} is the reason.
        Par(es, en, "guardian.no_se_pudo_crear", "No se pudo registrar el servicio: {0}. No se ha dejado nada instalado.", "The service could not be registered: {0}. Nothing was left installed.");
        // {0} is a status and {1} the place where the reason is written.
        Par(es, en, "guardian.no_arranco", "El servicio no llego a arrancar ({0}); el motivo esta en {1}. No queda ni servicio, ni cerradura, ni certificado.", "The service did not start ({0}); the reason is in {1}. No service, lock or certificate was left behind.");
        // {0} is the slot, and the 90 days are written into the text.
        Par(es, en, "guardian.ranura_huerfana", "La ranura {0} ya se habia registrado en el portal y se queda sin usar: se recicla sola a los 90 dias.", "Slot {0} had already been registered with the portal and stays unused: it is recycled by itself after 90 days.");
        // {0} is the port, and "--port <otro>" appears as "--port <another>" in English.
        Par(es, en, "guardian.puerto_ocupado", "El puerto {0} ya lo usa otro programa en esta maquina; lo mas probable es una ventana de 'golem serve'. Cierrala (o Ctrl+C en ella) y vuelve a ejecutar install, o instala con --port <otro>. No se ha tocado nada.", "Port {0} is already in use by another program on this computer, most likely a 'golem serve' window. Close it (or press Ctrl+C in it) and run install again, or install with --port <another>. Nothing was changed.");
        // {0} is when the failure started and {1} the reason.
        Par(es, en, "guardian.status.no_arranca", "servicio  : NO ARRANCA desde {0}: {1}. Windows lo reintenta solo cada minuto (cada 5 a partir del tercero); el motivo tambien esta en golem-audit.log.", "service   : DOES NOT START since {0}: {1}. Windows retries it by itself every minute (every 5 from the third on); the reason is also in golem-audit.log.");
        // Placeholders in order: service, ISV, installer, mode, and lock path.
        Par(es, en, "guardian.instalado", "Guardian instalado: servicio {0}, ISV {1}, instalado por {2}, modo {3}. La cerradura es {4}; para revocarlo todo: golem guardian remove", "Guardian installed: service {0}, ISV {1}, installed by {2}, mode {3}. The lock is {4}; to revoke everything: golem guardian remove");
        // A message with no slots.
        Par(es, en, "guardian.nada_que_quitar", "No hay guardian en esta maquina: ni servicio ni cerradura. No hay nada que quitar.", "There is no guardian on this computer: no service and no lock. Nothing to remove.");
        // {0} is the reason.
        Par(es, en, "guardian.no_se_pudo_quitar", "No se pudo quitar: {0}", "It could not be removed: {0}");
        // A message with no slots.
        Par(es, en, "guardian.quitado", "Guardian quitado: ni servicio ni cerradura. Este servidor vuelve a ser uno sin guardian.", "Guardian removed: no service and no lock. This server is back to having no guardian.");
        // The first of the status lines. Each label is padded to a 12-character column before the
        // value, such as "golem     : " and "lock      : ".
        Par(es, en, "guardian.status.version", "golem     : {0}", "golem     : {0}");
        // {0} goes inside parentheses, after "none".
        Par(es, en, "guardian.status.sin_cerradura", "cerradura : no hay ({0})", "lock      : none ({0})");
        // {0} is the lock path and {1} the reason.
        Par(es, en, "guardian.status.cerradura_invalida", "cerradura : {0} NO VALE: {1}", "lock      : {0} IS NOT VALID: {1}");
        // {0} is the lock path.
        Par(es, en, "guardian.status.cerradura", "cerradura : {0}", "lock      : {0}");
        // Both slots are filled with no separator between them, so any space has to come with the
        // value in {1}.
        Par(es, en, "guardian.status.isv", "ISV       : {0}{1}", "ISV       : {0}{1}");
        // {0} is who installed it and {1} when.
        Par(es, en, "guardian.status.instalada", "instalado : por {0}, el {1}", "installed : by {0}, on {1}");
        // {0} is the mode and {1} the portal.
        Par(es, en, "guardian.status.modo", "modo      : {0}, portal {1}", "mode      : {0}, portal {1}");
        // {0} takes "guardian.status.todas" or the list; {1} takes "guardian.status.solo_lectura",
        // which starts with a space, or nothing.
        Par(es, en, "guardian.status.allow", "tools     : {0}{1}", "tools     : {0}{1}");
        // The word for "all tools", which fills {0} of "guardian.status.allow".
        Par(es, en, "guardian.status.todas", "todas", "all of them");
        // With "guardian.status.todas" in {0} and this text in {1}, the English reads "tools     :
        // all of them (only the ones that look)".
        Par(es, en, "guardian.status.solo_lectura", " (solo las que miran)", " (only the ones that look)");
        // "inactividad" is one letter longer than the other labels, so its colon comes one column
        // later.
        Par(es, en, "guardian.status.inactividad", "inactividad: la sesion se cierra a los {0} min sin peticiones", "idle      : the session closes after {0} min without requests");
        // {0} is in minutes.
        Par(es, en, "guardian.status.cesion", "cesion    : si alguien espera, la sesion se le cede a los {0} min sin peticiones", "yield     : with someone waiting, the session is handed over after {0} min without requests");
        // Used instead of "guardian.status.cesion" when yield_minutes is 0.
        Par(es, en, "guardian.status.sin_cesion", "cesion    : nunca (yield_minutes = 0): quien espera, espera a la inactividad", "yield     : never (yield_minutes = 0): whoever waits, waits for the idle timeout");
        // {0} is the service name.
        Par(es, en, "guardian.status.sin_servicio", "servicio  : {0} no esta instalado", "service   : {0} is not installed");
        // {0} is the service name and {1} its state.
        Par(es, en, "guardian.status.servicio", "servicio  : {0}, {1}", "service   : {0}, {1}");
        // A message with no slots.
        Par(es, en, "guardian.run_desde_consola", "'guardian run' lo ejecuta el administrador de servicios de Windows, no una persona. Para instalarlo: golem guardian install --credential <fichero>", "'guardian run' is run by the Windows service manager, not by a person. To install it: golem guardian install --credential <file>");
        // A shutdown reason phrase like the other "apagado.*" texts, so it can fill the {0} of
        // "arranque.apagado".
        Par(es, en, "apagado.guardian_scm", "lo pidio el administrador de servicios (servicio parado)", "the service manager asked for it (service stopped)");
        // The range 1 to 65535 is written into the text itself, not passed in as a value.
        Par(es, en, "cerradura.port", "'port' es {0} y tiene que ir de 1 a 65535.", "'port' is {0} and it must be between 1 and 65535.");
        // {0} is the port and {1} the certificate. {1} can take "guardian.status.sin_certificado".
        Par(es, en, "guardian.status.escucha", "escucha   : el toque directo en el puerto {0}, certificado {1}", "listens   : the direct knock on port {0}, certificate {1}");
        // A parenthesised phrase with no slots, for the {1} of "guardian.status.escucha".
        Par(es, en, "guardian.status.sin_certificado", "(aun no creado: lo crea el servicio al arrancar)", "(not created yet: the service creates it when it starts)");
        // {0} is where the key is.
        Par(es, en, "tecnico.clave_creada", "clave del tecnico creada: {0}", "technician key created: {0}");
        // The counterpart of "tecnico.clave_creada", for a key that was already there.
        Par(es, en, "tecnico.clave_existente", "clave del tecnico (ya existia): {0}", "technician key (already there): {0}");
        // {0} is the public key in base64.
        Par(es, en, "tecnico.spki", "clave publica (SPKI, base64): {0}", "public key (SPKI, base64): {0}");
        // {0} is the fingerprint, with an arrow note after it.
        Par(es, en, "tecnico.huella", "huella: {0}   <- esta es la que va en la credencial", "fingerprint: {0}   <- this is the one the credential carries");
        // {0} is the reason.
        Par(es, en, "tecnico.clave_ilegible", "La clave del tecnico no se puede leer ni crear: {0}", "The technician key cannot be read or created: {0}");
        // The usage is written out with the --guardian-cred option as typed.
        Par(es, en, "tecnico.falta_fichero", "Falta el fichero: golem-client --guardian-cred <fichero>", "The file is missing: golem-client --guardian-cred <file>");
        // Names the --guardian-key option as typed.
        Par(es, en, "tecnico.sin_clave", "este equipo no tiene clave de tecnico. Creala antes con golem-client --guardian-key.", "this computer has no technician key. Create it first with golem-client --guardian-key.");
        // {1} appears twice: once as this computer's key, and again in the request for a new
        // credential.
        Par(es, en, "tecnico.otra_clave", "la credencial es de la clave {0} y la de este equipo es {1}. Pide una credencial para {1}.", "the credential belongs to key {0} and this computer's key is {1}. Ask for a credential for {1}.");
        // Three slots: who, ISV, expiry.
        Par(es, en, "tecnico.credencial_guardada", "credencial guardada: {0}, ISV {1}, caduca el {2}", "credential installed: {0}, ISV {1}, expires on {2}");
        // {1} and {2} are the allowed range, and the text itself states that 0 means never yield.
        Par(es, en, "cerradura.yield_minutes", "'yield_minutes' es {0} y tiene que ir de {1} a {2} (0 = no ceder nunca).", "'yield_minutes' is {0} and it must be between {1} and {2} (0 = never yield).");
        // {0} is the value found, and {1} and {2} the inclusive limits.
        Par(es, en, "cerradura.poll_seconds", "'poll_seconds' es {0} y tiene que ir de {1} a {2}.", "'poll_seconds' is {0} and it must be between {1} and {2}.");
        // {0} is the value found, in quotes.
        Par(es, en, "cerradura.public_host", "'public_host' es '{0}' y no es un nombre ni una IP (sin https://, sin puerto y sin ruta).", "'public_host' is '{0}' and it is not a host name or an IP (no https://, no port and no path).");
        // {0} is the slot and {1} the portal.
        Par(es, en, "guardian.ranura_registrada", "Ranura del portal: {0}. Con esos ocho digitos entra un tecnico de este ISV (portal {1}).", "Portal slot: {0}. A technician of this ISV gets in with those eight digits (portal {1}).");
        // {0} is the portal and {1} the reason it gave no answer.
        Par(es, en, "guardian.sin_ranura_al_instalar", "SIN RANURA: el portal {0} no contesto ({1}). El guardian queda instalado, pero nadie puede entrar con ocho digitos (en modo direct si se puede tocar directo; en modo tunnel no queda ningun camino). Cuando el portal responda: golem guardian remove y despues install otra vez.", "NO SLOT: the portal {0} did not answer ({1}). The guardian is installed, but nobody can get in with eight digits (in direct mode the direct knock still works; in tunnel mode there is no way in). When the portal answers: golem guardian remove and then install again.");
        // {0} is the host name or IP.
        Par(es, en, "guardian.status.host", "host      : {0} (el que va en la linea que se publica por el portal)", "host      : {0} (the one in the line published through the portal)");
        // {0} is the slot and {1} the polling interval in seconds.
        Par(es, en, "guardian.status.ranura", "ranura    : {0} (sondeo cada {1} s)", "slot      : {0} (polled every {1} s)");
        // Has no slots. It is the status counterpart of "guardian.sin_ranura_al_instalar".
        Par(es, en, "guardian.status.sin_ranura", "ranura    : SIN RANURA, nadie puede tocar por los ocho digitos. Vuelve a ejecutar install (golem guardian remove y despues install) con el portal alcanzable.", "slot      : NO SLOT, nobody can knock with the eight digits. Run install again (golem guardian remove and then install) with the portal reachable.");
        // {0} is when it started, and the status code 401 is written into the text.
        Par(es, en, "guardian.status.portal_401", "portal    : NO RECONOCE LA RANURA desde {0} (401): ya no es de este guardian. Vuelve a ejecutar install (golem guardian remove y despues install).", "portal    : DOES NOT RECOGNISE THE SLOT since {0} (401): it no longer belongs to this guardian. Run install again (golem guardian remove and then install).");
        // {0} is when it started.
        Par(es, en, "guardian.status.portal_caido", "portal    : sin respuesta desde {0}; el guardian sigue y reintenta solo", "portal    : no answer since {0}; the guardian keeps running and retries on its own");
        // {0} is the guardian's identity.
        Par(es, en, "guardian.identidad_instalada", "Identidad del guardian: {0}. Anotala en el inventario: es la que fija el tecnico la primera vez que entra por el portal.", "Guardian identity: {0}. Write it down in the inventory: it is the one the technician pins the first time they come in through the portal.");
        // The counterpart of "guardian.identidad_instalada" for when the identity does not exist
        // yet.
        Par(es, en, "guardian.identidad_pendiente", "Identidad del guardian: aun no creada (la crea el servicio al arrancar); mirala con golem guardian status.", "Guardian identity: not created yet (the service creates it when it starts); see it with golem guardian status.");
        // {0} is the identity.
        Par(es, en, "guardian.status.identidad", "identidad : {0} (la clave del guardian: es la que fija el tecnico; no es la huella del certificado)", "identity  : {0} (the guardian's key: the one the technician pins; it is not the certificate fingerprint)");
        // The "eventos.*" texts are written as whole sentences, each ending with a period.
        Par(es, en, "eventos.instalado", "Guardian de Golem instalado. ISV: {0}. Instalado por: {1}. Modo: {2}. Identidad del guardian: {3}.", "Golem Guardian installed. ISV: {0}. Installed by: {1}. Mode: {2}. Guardian identity: {3}.");
        // A whole sentence with no slots, and the 90 days are written into the text.
        Par(es, en, "eventos.quitado", "Guardian de Golem quitado: sin servicio, sin cerradura y sin certificado. La ranura del portal se recicla sola a los 90 dias.", "Golem Guardian removed: no service, no lock and no certificate. The portal slot is recycled on its own after 90 days.");
        // Four slots: technician, ISV, via, session.
        Par(es, en, "eventos.sesion_abierta", "Sesion abierta. Tecnico: {0}. ISV: {1}. Via: {2}. Sesion: {3}.", "Session opened. Technician: {0}. ISV: {1}. Via: {2}. Session: {3}.");
        // {0} is the session and {1} the reason.
        Par(es, en, "eventos.sesion_cerrada", "Sesion {0} cerrada: {1}. El guardian sigue esperando toques.", "Session {0} closed: {1}. The guardian keeps waiting for knocks.");
        // {0} is the reason and {1} the technician.
        Par(es, en, "eventos.toque_rechazado", "Toque rechazado: {0}. Tecnico: {1}.", "Knock refused: {0}. Technician: {1}.");
        // Same three slots as "tecnico.credencial_guardada".
        Par(es, en, "tecnico.credencial_renovada", "credencial renovada: {0}, ISV {1}, caduca el {2}", "credential renewed: {0}, ISV {1}, expires on {2}");
        // The renewal failures in this group are all full sentences without slots.
        Par(es, en, "tecnico.renovar.sin_credencial", "este equipo no tiene credencial de tecnico que renovar. Instalala antes con golem-client --guardian-cred <fichero>.", "this computer has no technician credential to renew. Install one first with golem-client --guardian-cred <file>.");
        // A full sentence with no slots.
        Par(es, en, "tecnico.renovar.baja", "la empresa te ha dado de baja como tecnico. Si es un error, que te vuelvan a dar de alta en /portal/team.", "your company has removed you as a technician. If that is a mistake, ask them to add you again in /portal/team.");
        // A full sentence with no slots.
        Par(es, en, "tecnico.renovar.sin_licencia", "la licencia Golem Empresa de tu empresa no esta activa. Hasta que la renueven no se emiten credenciales.", "your company's Golem Company license is not active. No credentials are issued until it is renewed.");
        // The 7 days are written into the text.
        Par(es, en, "tecnico.renovar.caducada", "la credencial caduco hace mas de 7 dias y ya no se renueva. Pide una nueva en /portal/team e instalala con --guardian-cred.", "the credential expired more than 7 days ago and can no longer be renewed. Ask for a new one in /portal/team and install it with --guardian-cred.");
        // A full sentence with no slots.
        Par(es, en, "tecnico.renovar.firma", "el portal no reconoce la firma de esta credencial. Pide una nueva en /portal/team.", "the portal does not recognise this credential's signature. Ask for a new one in /portal/team.");
        // A full sentence with no slots.
        Par(es, en, "tecnico.renovar.desconocida", "el portal no encuentra esta credencial: se reemitio otra despues, o no es de un tecnico de alta. Pide la ultima en /portal/team.", "the portal cannot find this credential: another one was issued after it, or it is not from an active technician. Ask for the latest one in /portal/team.");
        // A full sentence with no slots.
        Par(es, en, "tecnico.renovar.sin_portal", "el portal no contesto. La credencial que tienes sigue valiendo hasta que caduque; vuelve a intentarlo mas tarde.", "the portal did not answer. Your current credential stays valid until it expires; try again later.");
        // A full sentence with no slots.
        Par(es, en, "tecnico.renovar.otro", "el portal no pudo renovarla. La credencial que tienes sigue valiendo hasta que caduque; vuelve a intentarlo mas tarde.", "the portal could not renew it. Your current credential stays valid until it expires; try again later.");
        // The guardian help lines continue across "_2" to "_4" and must stay in step between the
        // two languages.
        Par(es, en, "ayuda.guardian", "  golem guardian install|status|remove   el Guardian (Golem Empresa): servidores sin nadie delante", "  golem guardian install|status|remove   the Guardian (Golem Company): servers with nobody in front");
        // Continues "ayuda.guardian". The option list runs on into "ayuda.guardian_3".
        Par(es, en, "ayuda.guardian_2", "      install --credential <fichero> [--mode tunnel|direct] [--port N] [--portal <url>] [--poll-seconds N]", "      install --credential <file> [--mode tunnel|direct] [--port N] [--portal <url>] [--poll-seconds N]");
        // Middle line of the guardian option list.
        Par(es, en, "ayuda.guardian_3", "              [--public-host <nombre o IP>] [--allow a,b] [--read-only] [--idle-minutes N]", "              [--public-host <name or IP>] [--allow a,b] [--read-only] [--idle-minutes N]");
        // Ends the guardian option list.
        Par(es, en, "ayuda.guardian_4", "              [--yield-minutes N]   (elevado)", "              [--yield-minutes N]   (elevated)");
        // A single line with no continuation. The three options are given as typed.
        Par(es, en, "ayuda.tecnico", "  golem-client --guardian-key | --guardian-cred <fichero> | --guardian-renew   la clave y la credencial del tecnico", "  golem-client --guardian-key | --guardian-cred <file> | --guardian-renew   the technician's key and credential");
        }
    }
}
