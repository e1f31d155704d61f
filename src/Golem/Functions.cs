using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Golem;
using Talvivio.Mcp.Server;

public static partial class Functions {

    // de cada modo, su codigo de salida
    public static int Start(string[] args) {
        // The language is fixed before the error check so that argument errors are already printed
        // in the chosen language.
        Ajustes ajustes = Ajustes.Leer(args, Arranque.NombreDelExe());
        Textos.Fijar(ajustes.Lengua.Codigo);
        if (ajustes.Fallo()) {
            Console.Error.WriteLine("[GOLEM] " + ajustes.Error);
            Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("arranque.ayuda_los_lista"));
            // Exit code 2 means the arguments could not be read; nothing has started yet.
            return 2;
        }
        switch (ajustes.Modo) {
        case Modo.Version:
            Console.Out.WriteLine("golem " + Arranque.Version());
            return 0;

        case Modo.Ayuda:
            Banner.Ayuda(Arranque.Version());
            return 0;

        case Modo.MaquinaId:
            Console.Out.WriteLine(Maquina.ConGuiones(Maquina.IdDeEstaMaquina()));
            return 0;

        case Modo.Proxy:
            return Proxy(ajustes);

        case Modo.Servir:
            return Servir(ajustes);

        case Modo.Guardian:
            return Guardian.Ejecutar(args);

        case Modo.ClaveDelTecnico:
            return TecnicoDelGuardian.ComandoClave(TecnicoDelGuardian.Carpeta(), Console.Out, Console.Error, Textos.Activa());

        case Modo.CredencialDelTecnico:
            return TecnicoDelGuardian.ComandoCredencial(TecnicoDelGuardian.Carpeta(), args.Length > 1 ? args[1] : null, Console.Out, Console.Error, Textos.Activa());

        case Modo.RenovarDelTecnico:
            return TecnicoDelGuardian.ComandoRenovar(TecnicoDelGuardian.Carpeta(), TecnicoDelGuardian.PortalDeCredenciales(), Console.Out, Console.Error, Textos.Activa());

        case Modo.EscuchaDelTecnico:
            // The second argument is optional and passes as null when it is absent.
            return EscuchaDelTecnico.Ejecutar(args.Length > 1 ? args[1] : null);

        case Modo.Ayudante:
            return AyudanteDeEscritorio.Servir(Console.In);

        case Modo.RegistroMcp:
            return RegistroMcp.Ejecutar(args);

        // Any mode not listed here prints the help and exits with 0, the same as asking for help.
        default:
            Banner.Ayuda(Arranque.Version());
            return 0;
        }
    }

    // el proxy por stdio: comprueba la licencia, publica sus tools y vive hasta que se le apague
    public static int Proxy(Ajustes ajustes) {
        // Encodings are registered before anything writes to the console or the log.
        Codificaciones.Registrar();

        int codigo;
        string rutaLog = Path.Combine(Arranque.CarpetaDelExe(), "golem-proxy.log");
        Auditoria log = new Auditoria(rutaLog, "proxy");
        Textos.ConLog(log);

        // The licence is checked against this machine's id before any tool exists. If it refuses,
        // the proxy exits with 8 without publishing anything.
        Licencia licencia = Licencia.Comprobar(Arranque.CarpetaDelExe(), Maquina.IdDeEstaMaquina(), "2026-12-01");
        foreach (string linea in Banner.LineasDeLicencia(licencia)) {
            Console.Error.WriteLine("[GOLEM] " + linea);
        }
        if (!string.IsNullOrEmpty(licencia.Detalle)) {
            log.Nota("licencia, detalle de la libreria: " + licencia.Detalle);
        }
        if (!licencia.Arranca) {
            log.Nota("arranque abortado por la licencia: " + licencia.Motivo);
            return 8;
        }
        log.Nota("licencia: " + licencia.NombreDelModo() + " (" + licencia.IdDeLicencia + ")");

        McpServerInfo info = new McpServerInfo("golem", Instrucciones.DelProxy());
        info.Version = Arranque.Version();
        // Clients are told when the tool list changes, so they can list the tools again.
        info.AnnounceToolsListChanged = true;

        McpServer mcp = new McpServer(info);
        Puente puente = new Puente(mcp, log);
        new ToolsDelProxy(mcp, puente, licencia).Registrar(log);
        new ToolsDeFicheros(mcp, puente).Registrar(log);

        Apagado apagado = new Apagado(log);
        apagado.Enganchar();
        // On shutdown the bridge connections are closed first, and only then is the stdio loop
        // cancelled.
        apagado.AlApagar(() => CerrarTodo(puente));

        CancellationTokenSource cts = new CancellationTokenSource();
        apagado.AlApagar(() => Parar(cts));

        Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("proxy.por_stdio", Arranque.Version(), rutaLog));

        codigo = 0;
        try {
            // This blocks until stdin ends or the token is cancelled. Cancellation arrives as
            // OperationCanceledException and still gives exit code 0.
            new StdioTransport(mcp).RunAsync(cts.Token).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) {
            // el apagado normal
        }
        catch (Exception e) {
            Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("proxy.detenido", e.Message));
            log.Nota("el proxy se detuvo: " + e.Message);
            // Exit code 4 means the transport stopped with an error rather than on request.
            codigo = 4;
        }

        // This runs on every path out of the loop, so the shutdown hooks always fire once the loop
        // has started.
        apagado.Apagar(Textos.Activa().T("apagado.fin_del_proxy"));
        return codigo;
    }

    // codigo de salida propio del programa.
    public static int Servir(Ajustes ajustes) {

        // Con --eventos el programa habla en eventos; si no, se queda mudo. Va lo primero de todo
        // porque de aqui en adelante pueden salir lineas.
        if (ajustes.ConEventos) { Eventos.Encender(); Eventos.Emitir(
            "arranque",
            "version", Arranque.Version(),
            "modo", ajustes.Tunel ? "tunel" : "directo"); }

        Codificaciones.Registrar();

        // aspnetcore anuncia la ruta de mcp en cada arranque con dos lineas a stdout, donde viven los
        // eventos. se apagan antes de que se construya nada
        Environment.SetEnvironmentVariable("Logging__LogLevel__Microsoft.AspNetCore", "Warning");
        Environment.SetEnvironmentVariable("Logging__LogLevel__Microsoft.Hosting.Lifetime", "Warning");

        // antes de que nada mire la pantalla: sin DPI consciente los tamanos salen encogidos y los
        // clics fallan
        Pantalla.PrepararDpi();

        Codificaciones.Registrar();

        int codigo;

        // el secreto se calcula antes de nada, para que el fichero de registro ya nazca con el
        // prefijo justo
        Secreto secreto = Secreto.Nuevo();
        string rutaLog = Path.Combine(Arranque.CarpetaDelExe(), "golem-audit.log");
        Auditoria log = new Auditoria(rutaLog, secreto.Prefijo());
        Textos.ConLog(log);
        Apagado apagado = new Apagado(log);
        // The shutdown hooks are attached early so that every later abort can go through
        // apagado.Apagar.
        apagado.Enganchar();

        Pendientes pendientes = new Pendientes(new EstadoDeServicios());

        // The clock knows apagado so that inactivity or the hour limit can end the process.
        Reloj reloj = new Reloj(ajustes.MinutosDeInactividad, apagado, ajustes.TopeDeHoras);
        reloj.Pendientes = pendientes;
        reloj.Log = log;

        McpServerInfo info = new McpServerInfo("golem", Instrucciones.DelAgente(ajustes.MinutosDeInactividad));
        info.Version = Arranque.Version();

        McpServer mcp = new McpServer(info);

        // The permission is built before any tool is registered, because every later registration
        // receives this same object.
        Permiso permiso;
        if (ajustes.SoloLectura) {
            permiso = new PermisoDeSoloMirar(ajustes.Permitidas);
            log.Nota("arranque con --read-only: solo las tools que miran");
        }
        else {
            permiso = new Permiso(ajustes.Permitidas);
        }
        ToolsDelAgente tools = new ToolsDelAgente(ajustes, reloj);
        tools.Pendientes = pendientes;
        // Pending work and the tools share a single Trabajos instance, so the clock sees the jobs
        // the tools start.
        pendientes.Trabajos = tools.Trabajos;
        tools.Permiso = permiso;
        tools.Registrar(mcp, log);

        // los scripts de la carpeta scripts, cada uno es su propia tool
        string carpetaDelExe = Arranque.CarpetaDelExe();
        // This blocks startup until the scripts folder has been read. Rejected scripts are only
        // counted and logged here.
        Manifiesto manifiesto = Manifiesto.LeerAsync(Path.Combine(carpetaDelExe, Manifiesto.CARPETA), new Powershell(Manifiesto.SALIDA_KB, ajustes.Pwsh), CancellationToken.None, log).GetAwaiter().GetResult();
        if (manifiesto.Scripts.Count > 0 || manifiesto.Rechazados.Count > 0) {
            log.Nota("manifiesto de scripts: " + manifiesto.Scripts.Count + " publicables, " + manifiesto.Rechazados.Count + " rechazados");
        }
        ToolsDeEscritorio.Publicar(mcp, log, permiso, tools, manifiesto);

        ToolsDeScripts scripts = new ToolsDeScripts(manifiesto, tools.Ps, carpetaDelExe, permiso);
        scripts.Trabajos = tools.Trabajos;
        scripts.Registrar(mcp, log);

        // los servidores MCP de los que este agente hace de cliente
        string carpetaDelJson = ConfiguracionMcp.CarpetaPara(ajustes);
        ConfiguracionMcp configHijos = ConfiguracionMcp.Leer(carpetaDelJson);
        string errorDelJson = "";
        if (configHijos.Fallo) {
            Console.Error.WriteLine("[GOLEM] golem.mcp.json: " + configHijos.ErrorMotivo);
            // With events on, a broken golem.mcp.json does not stop the agent. Without events, the
            // agent exits with 9.
            if (!ajustes.ConEventos) {
                Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("arranque.corrige_el_fichero"));
                log.Nota("arranque abortado por golem.mcp.json: " + configHijos.ErrorMotivo);
                apagado.Apagar(Textos.Activa().T("apagado.fichero_ilegible", "golem.mcp.json"));
                return 9;
            }

            Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("arranque.sigue_sin_hijos"));
            log.Nota("arranque sin hijos: golem.mcp.json: " + configHijos.ErrorMotivo);
            // The reason is kept and placed on hijosMcp below, so it can still be reported after
            // startup continues with an empty configuration.
            errorDelJson = configHijos.ErrorMotivo;
            configHijos = new ConfiguracionMcp(carpetaDelJson);
        }
        HijosMcp hijosMcp = HijosMcp.ArrancarAsync(configHijos, log).GetAwaiter().GetResult();
        hijosMcp.ErrorDelFichero = errorDelJson;
        // Child servers are closed on shutdown from here on, including the early aborts that
        // follow.
        apagado.AlApagar(() => hijosMcp.Cerrar());
        if (hijosMcp.Vivos.Count > 0) {
            log.Nota("mcp: " + hijosMcp.Vivos.Count + " hijo(s) vivos, " + hijosMcp.TotalDeTools() + " tools en total");
        }
        ToolsDeHijos toolsDeHijos = new ToolsDeHijos(hijosMcp, permiso);
        int publicadas = toolsDeHijos.Registrar(mcp, log);
        if (publicadas > 0) {
            log.Nota("mcp: " + publicadas + " tools de hijos publicadas");
        }

        tools.Hijos = hijosMcp;

        hijosMcp.Vigilar(mcp, toolsDeHijos, log);
        toolsDeHijos.RegistrarRecarga(mcp, log, carpetaDelJson);
        toolsDeHijos.AvisarALaPantalla();

        // This check waits until the agent, script and child tools are all registered, because the
        // allow list is matched against what was actually published. An unmatched entry gives exit
        // code 7.
        string sinCasar = permiso.ErrorDeArranque();
        if (sinCasar != null) {
            Console.Error.WriteLine("[GOLEM] " + sinCasar);
            Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("arranque.corrige_allow"));
            log.Nota("arranque abortado: " + sinCasar);
            apagado.Apagar(Textos.Activa().T("apagado.allow_sin_casar"));
            return 7;
        }

        Plazos.Fijar(ajustes.Tunel);

        // A busy requested port may be replaced by another one, unless the port was given by hand.
        // Failure gives exit code 8, the same code the proxy uses for the licence.
        ResultadoDePuerto reserva = new Puertos(new EscuchasDeWindows()).Elegir(ajustes.Puerto, ajustes.PuertoAMano);
        if (!reserva.Ok()) {
            Console.Error.WriteLine("[GOLEM] " + reserva.Error);
            Console.Error.WriteLine("[GOLEM] " + reserva.Recuperacion);
            log.Nota("arranque abortado: " + reserva.Error);
            apagado.Apagar(Textos.Activa().T("apagado.puerto_ocupado"));
            return 8;
        }
        if (reserva.Movido) {
            // The settings take the real port, so the tunnel, the firewall and the transport below
            // all use the port that was reserved.
            ajustes.MoverPuerto(reserva.Puerto);
            log.Nota("el puerto " + reserva.Pedido + " estaba ocupado; este agente escucha en el " + reserva.Puerto);
        }

        // el tunel se abre antes que el cortafuegos y antes que el transporte, pero despues de la
        // reserva del puerto: cloudflared nace apuntando al puerto reservado.
        string url = null;
        if (ajustes.Tunel) {
            Tunel tunel = new Tunel(new Cloudflared(), log);
            ResultadoDeTunel resultado = tunel.Abrir(ajustes.Puerto, 60);
            if (!resultado.Ok()) {
                Console.Error.WriteLine("[GOLEM] " + resultado.Error);
                Console.Error.WriteLine("[GOLEM] " + resultado.Recuperacion);
                log.Nota("no se pudo abrir el tunel: " + resultado.Error);
                apagado.Apagar(Textos.Activa().T("apagado.sin_tunel"));
                // Exit code 6 means the tunnel could not be opened.
                return 6;
            }
            url = resultado.Url;
            // The tunnel is stopped on shutdown, and Vigilar lets the tunnel itself trigger a
            // shutdown.
            apagado.AlApagar(() => tunel.Parar());
            tunel.Vigilar(apagado);
        }

        // el cortafuegos despues del tunel y del puerto, nunca antes
        Cortafuegos cortafuegos = new Cortafuegos(new Netsh(), log, new EscuchasDeWindows());
        ResultadoDeCortafuegos aviso = cortafuegos.Asegurar(
            ajustes.Host,
            ajustes.Puerto,
            Maquina.Elevado());

        // The firewall result is handed to the tools whether or not it succeeded; a failed rule
        // does not stop startup.
        tools.Cortafuegos = aviso;
        apagado.AlApagar(() => cortafuegos.Retirar());

        // Hooks are registered in this order: firewall rule removal, then killing running jobs,
        // then cancelling the transport.
        apagado.AlApagar(() => tools.Trabajos.MatarTodos());

        HttpTransportOptions options = new HttpTransportOptions(ajustes.Host, ajustes.Puerto);

        Sesiones sesiones = new Sesiones(log);
        sesiones.VersionDelAgente = Arranque.Version();
        sesiones.Consola = texto => Console.Error.WriteLine(texto);
        sesiones.Titulo = texto => PonerTituloDeConsola(texto);

        Portero portero = new Portero(secreto, reloj, log);
        portero.Sesiones = sesiones;
        // Every HTTP request passes through the gatekeeper, which checks the secret and reports
        // activity to the clock.
        options.Authorize = ctx => portero.Revisar(ctx);

        if (ajustes.Tls) {
            // With TLS the certificate covers the machine name and the local addresses, so clients
            // can connect by either.
            options.Certificate = EphemeralCertificate.Generate(Environment.MachineName, EphemeralCertificate.DIAS_POR_DEFECTO, Red.Direcciones().ToArray());
        }

        HttpTransport transport = new HttpTransport(mcp, options);

        // Las rutas de los ficheros, a este transporte.
        (new RutasDeFicheros(log)).Registrar(transport);

        // y la de las conversaciones, a este mismo transporte
        sesiones.Registrar(transport);

        tools.Sesiones = sesiones;

        CancellationTokenSource cts = new CancellationTokenSource();
        apagado.AlApagar(() => Parar(cts));

        string huella = "";
        if (ajustes.Tls) {
            // The fingerprint is only shown with TLS; otherwise it stays empty.
            huella = EphemeralCertificate.Fingerprint(options.Certificate);
        }
        log.Nota($"arranque en {options.Url()}, inactividad {ajustes.MinutosDeInactividad} min");

        codigo = 0;
        // The watcher starts before the transport and stops on the same token.
        Task vigilante = reloj.VigilarAsync(cts.Token);

        // hasta que alguien apague: RunAsync no vuelve solo
        Task mcpEnMarcha = transport.RunAsync(cts.Token);

        // No se anuncia nada hasta que algo contesta de verdad en el puerto: Kestrel sujeta el
        // socket un poco despues.
        if (!EsperarAEscuchar(ajustes.Puerto, mcpEnMarcha, ajustes.Host)) {
            Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("arranque.no_llego_a_escuchar", ajustes.Puerto));
            if (mcpEnMarcha.IsFaulted && mcpEnMarcha.Exception != null) {
                Console.Error.WriteLine("[GOLEM] " + mcpEnMarcha.Exception.GetBaseException().Message);
            }
            log.Nota("no pudo escuchar en el puerto " + ajustes.Puerto);
            apagado.Apagar(Textos.Activa().T("apagado.no_pudo_escuchar"));
            return 5;
        }

        // el portapapeles solo cuando no se habla en eventos
        IPortapapeles portapapeles = null;
        // The clipboard is left out when events are on; the banner receives null.
        if (!ajustes.ConEventos) {
            portapapeles = new Portapapeles();
        }

        Banner.DelAgente(ajustes, secreto, huella, Arranque.Version(), rutaLog, mcp.Tools().Count, tools.Interprete, manifiesto, aviso, url, permiso, portapapeles, hijosMcp);

        sesiones.ActualizarTitulo();

        // La pantalla, en un hilo aparte.
        Thread pantalla = new Thread(() => EscucharALaPantalla(apagado, ajustes.ConEventos));
        pantalla.IsBackground = true;
        pantalla.Start();

        // Auditoría del cortafuegos, en un hilo aparte.
        Thread mira = new Thread(() => cortafuegos.Barrer());
        mira.IsBackground = true;
        mira.Start();

        try {
            // This blocks until cancellation. Cancellation is the normal way out and keeps exit
            // code 0.
            mcpEnMarcha.GetAwaiter().GetResult();
        }
        catch (OperationCanceledException) {
            // el apagado normal: pidieron parar
        }
        catch (Exception e) {
            Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("arranque.agente_detenido", e.Message));
            log.Nota("se detuvo con error: " + e.Message);
            codigo = 4;
        }

        // El vigilante se espera solo acotado.
        try { vigilante.Wait(1000); } catch (Exception) { /* ignorado */ }

        apagado.Apagar(Textos.Activa().T("apagado.fin_de_runasync"));

        // el proceso no muere hasta que todo lo contado ha soltado, con techo, por si uno no
        // soltara nunca
        if (!apagado.EsperarASoltar(8000)) {
            Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("apagado.no_dio_tiempo"));
            log.Nota("el apagado no termino en 8 s: puede quedar algo sin soltar");
        }

        log.Nota("apagado (" + apagado.Motivo + ")");
        Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("arranque.apagado", apagado.Motivo ?? Textos.Activa().T("arranque.fin")));
        return codigo;
    }

    // Apaga a base de cancelar: lo mira el bucle de Kestrel
    public static void Parar(CancellationTokenSource cts) {
        // Cancelling twice during shutdown is harmless. Any exception, such as one from an already
        // disposed source, is ignored.
        try { cts.Cancel(); }
        catch (Exception) {
            // si ya estaba parandose no hay nada que hacer
        }
    }

    // Espera a que algo conteste en el puerto, o a que el transporte haya caido.
    public static bool EsperarAEscuchar(int puerto, Task enMarcha, string host = null) {
        // Each attempt opens a TCP connection to the host asked for (loopback for none or an
        // any-address form) and closes it at once; only the connection matters, not any reply.
        HttpTransportOptions escucha = new HttpTransportOptions(host, puerto);
        string destino = escucha.EscuchaEnTodo() ? "127.0.0.1" : escucha.Host.Trim();
        for (int i = 0; i < 100; i++) {
            if (enMarcha.IsFaulted || enMarcha.IsCanceled) {
                return false;
            }
            try {
                using System.Net.Sockets.TcpClient tcp = new System.Net.Sockets.TcpClient();
                tcp.Connect(destino, puerto);
                tcp.Close();
                return true;
            }
            catch (System.Net.Sockets.SocketException) {
                // todavia nadie escucha: a esperar
            }
            catch (Exception) {
                // idem
            }
            Thread.Sleep(50);
        }
        return false;
    }

    // la orden de una linea: sin lo que va delante de la primera letra, recortada y en minusculas
    public static string Orden(string linea) {
        if (linea == null) {
            return "";
        }
        string recortada = linea.Trim();
        int i = 0;
        // Skips every leading non-letter, digits and symbols included. "  > Parar " becomes
        // "parar" and "1. stop" becomes "stop".
        while (i < recortada.Length && !char.IsLetter(recortada[i])) {
            i++;
        }
        return recortada.Substring(i).Trim().ToLowerInvariant();
    }

    public static void EscucharALaPantalla(Apagado apagado, bool conPantalla) {
        try {
            for (
                string line = Console.In.ReadLine();
                line != null;
                line = Console.In.ReadLine()
            ) {
                // Only "parar" has an effect. Any other non-blank line gets a "not understood"
                // reply and the loop keeps reading.
                switch (Orden(line)) {
                case "parar":
                    apagado.Apagar(Textos.Activa().T("apagado.orden_de_la_pantalla"));
                    return;

                default:
                    // en blanco no se dice nada
                    if (!string.IsNullOrWhiteSpace(line)) {
                        Console.Error.WriteLine("[GOLEM] "
                                + Textos.Activa().T("ordenes.no_la_entiendo", Orden(line)));
                    }
                    break;
                }
            }

            // EOF: se fue la pantalla
            if (conPantalla) {
                apagado.Apagar(Textos.Activa().T("apagado.se_fue_la_pantalla"));
            }
        }
        catch (Exception) {
            // consola desconectada: Console.In revienta y no queda nadie escuchando nada
            if (conPantalla) {
                apagado.Apagar(Textos.Activa().T("apagado.se_fue_la_pantalla"));
            }
        }
    }

    public static void PonerTituloDeConsola(string texto) {
        try {
            Console.Title = texto;
        }
        catch (Exception) {
            // sin consola (por ejemplo bajo un canal) no hay titulo que poner y no pasa nada
        }
    }

    public static void CerrarTodo(Puente puente) {
        try {
            foreach (Conexion c in puente.Conexiones()) {
                c.Cerrar();
            }
        }
        catch (Exception) {
            // cerrando no hay nada que hacer
        }
    }
}
