using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;
using Talvivio.Mcp.Server;

namespace Golem
{
    // Los servidores MCP hijos.
    //
    // No son "ordenes": son subprocesos que se dejan vivos mientras el puente
    // sirve, porque hablan un protocolo de sesion (initialize, despues tools
    // especificas) y levantarlos por orden cada vez seria un disparate.
    //
    // Al salirse un hijo no se muere el puente: sigue con los que queden. Los que se
    // encuentran, responden exactos; los que faltan, son un error claro.
    public class HijosMcp
    {
        /// <summary>
        /// These codes are stored in ServidorRechazado. NO_SALUDA covers both a failed greeting and
        /// a missing catalogue.
        /// </summary>
        public const string NO_ARRANCA = "no_arranca";
        public const string NO_SALUDA = "no_saluda";

        // El trabajo con KILL_ON_JOB_CLOSE: una sola copia, no una por proceso.
        private TrabajoDeWindows _trabajo;

        // Cada cuanto mira el vigia si le ha entrado un list_changed a un hijo.
        public const int VIGIA_MS = 250;

        // Lo que un hijo manda cuando su catalogo ha cambiado de verdad:
        // "yo ya no soy el que era; vuelve a mirar".
        public const string LIST_CHANGED = "notifications/tools/list_changed";

        // El barrido. Un list_changed le entra al hijo, no al puente: sin
        // esto quedaria escrito en su cola y no pasaria nada.
        private Task _vigilante;
        private CancellationTokenSource _parar;

        // Los hijos que han arrancado. Es lo que el servidor unido le ofrece al mundo.
        public List<HijoMcp> Vivos { get; private set; }

        // Los servidores del fichero que se han quedado fuera, y por que.
        public List<ServidorRechazado> Rechazados { get; private set; }

        // Si el fichero existia.
        public bool Habia { get; private set; }

        // La ruta del fichero de configuracion que se lee, exista o no.
        public string Fichero { get; private set; }

        // Si el fichero existia pero no se pudo leer o no era un objeto JSON valido.
        public string ErrorDelFichero { get; set; }

        // La tabla de textos de los avisos de esta puesta en marcha.
        public Textos Tabla { get; set; }

        // Si un proceso es de los que cuelgan de nuestro trabajo con
        // KILL_ON_JOB_CLOSE. Sin trabajo o sin el proceso metido en el, no hay
        // pertenencia.
        public bool EnElJob(Process proceso)
        {
            // False when there is no job, which includes the case where creating it failed.
            return null != _trabajo && _trabajo.Contiene(proceso);
        }

        public HijosMcp()
        {
            Vivos = new List<HijoMcp>();
            Rechazados = new List<ServidorRechazado>();
            Habia = false;
            Fichero = "";
            ErrorDelFichero = "";
            Tabla = Textos.Activa();
        }

        // El vigia: un hilo en segundo plano que mira si hay algun hijo que ha
        // pedido list_changed y, si lo hay, lo resincroniza. No se lanza si ya
        // esta en marcha o si no hay hijos.
        public void Vigilar(McpServer servidor, ToolsDeHijos tools, Auditoria log)
        {
            // A second call while the loop runs is ignored. With no children it also does nothing,
            // so a later reload that adds children needs another call.
            if (null != _vigilante || 0 == Vivos.Count)
            {
                return;
            }
            _parar = new CancellationTokenSource();
            CancellationToken ct = _parar.Token;
            // The token is copied before the task starts. PararVigia nulls _parar, and that must
            // not reach a loop that is still running.
            _vigilante = Task.Run(() => BucleDelVigiaAsync(servidor, tools, log, ct));
        }

        // Giro tras giro: si un hijo pidio list_changed, lo resincroniza.
        // El bucle tolera el fallo de una vuelta --no debe caerse con un hijo
        // muerto-- y duerme VIGIA_MS entre vueltas.
        private async Task BucleDelVigiaAsync(
            McpServer servidor, ToolsDeHijos tools, Auditoria log, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Navega por la lista y resincroniza los que marcaron list_changed.
                    foreach (HijoMcp hijo in Vivos)
                    {
                        if (HayQueResincronizar(hijo))
                        {
                            await tools.ResincronizarAsync(hijo, servidor, log);
                        }
                    }
                }
                catch (Exception)
                {
                    // Una vuelta fallida no mata el vigia.
                }
                // Task.Delay with the token is where cancellation usually lands. It throws
                // OperationCanceledException and the loop leaves through the break below.
                try
                {
                    await Task.Delay(VIGIA_MS, ct);
                }
                catch (Exception)
                {
                    break;  // el cancel ha llegado
                }
            }
        }

        // Baja entera la cola de notificaciones del hijo y dice si entre ellas
        // hay un list_changed. Sin hijo o sin sesion devuelve false. No se envia
        // nada, solo se lee.
        public static bool HayQueResincronizar(HijoMcp hijo)
        {
            if (null == hijo || null == hijo.Sesion)
            {
                return false;
            }

            bool cambio = false;
            string linea;
            // Drains the whole queue even after a match. Several list_changed lines queued between
            // sweeps cause one resync, not one per notice.
            while (hijo.Sesion.Notifications.TryDequeue(out linea))
            {
                if (EsListChanged(linea))
                {
                    cambio = true;
                }
            }
            return cambio;
        }

        // Reconoce la notificacion inequivoca: el metodo tiene que ser EXACTO Y LITERAL
        // "notifications/tools/list_changed". Una linea que no se pueda leer o sin
        // metodo no es ella.
        public static bool EsListChanged(string linea)
        {
            if (string.IsNullOrWhiteSpace(linea))
            {
                return false;
            }
            try
            {
                JsonNode doc = JsonNode.Parse(linea);
                if (null == doc)
                {
                    return false;
                }
                // Only an exact, case-sensitive match counts. Any other method, or a line whose
                // JSON is not an object with "method", returns false.
                return Puente.Texto(doc, "method") == LIST_CHANGED;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Pide parar el vigia y espera un rato a que salga. Tolera el fallo.
        // Deja las variables a null para que Vigilar pueda relanzarlo.
        public void PararVigia()
        {
            try
            {
                if (null != _parar)
                {
                    _parar.Cancel();
                }
                if (null != _vigilante)
                {
                    _vigilante.Wait(2000);
                }
            }
            catch (Exception)
            {
                // no bloquear el ciclo al parar el vigia
            }
            // Cleared even if Wait timed out or threw. Vigilar only checks these fields, so a null
            // _vigilante is what lets it start a new loop.
            _vigilante = null;
            _parar = null;
        }

        // Las tools que dan todos juntos --lo que anuncia el `tools/list` del servidor unido,
        // sin contar las propias--.
        public int TotalDeTools()
        {
            // Counts only children that are alive. Rejected servers and the bridge's own tools are
            // not included.
            int total = 0;
            foreach (HijoMcp hijo in Vivos)
            {
                total += hijo.Tools;
            }
            return total;
        }

        // Levanta todos los que hay en la configuracion. Sin configuracion devuelve un
        // HijosMcp sin hijos: el servidor arranca igual, solo con sus propias herramientas.
        // Los textos del aviso salen de la tabla activa.
        public static async Task<HijosMcp> ArrancarAsync(ConfiguracionMcp config, Auditoria log)
        {
            return await ArrancarAsync(config, log, Textos.Activa());
        }

        public static async Task<HijosMcp> ArrancarAsync(
            ConfiguracionMcp config, Auditoria log, Textos textos)
        {
            HijosMcp hijos = new HijosMcp();
            hijos.Tabla = textos;  // la pasada y los mensajes de aviso
            // A null configuration gives an empty set of children, and the bridge serves only its
            // own tools.
            if (null == config)
            {
                return hijos;
            }
            await hijos.LlenarAsync(config, log);
            return hijos;
        }

        // Baja los que haya y vuelve a llenar con lo que ponga ahora la configuracion,
        // sin reiniciar nada.
        public async Task RecargarAsync(ConfiguracionMcp config, Auditoria log)
        {
            // El vigia mira la lista Vivos: se para antes de tocarla.
            PararVigia();
            foreach (HijoMcp hijo in Vivos)
            {
                // Retirado antes de cerrar: que no se tome como "cayo y
                // hay que relanzarlo" lo que aqui es un cierre a proposito.
                hijo.Retirado = true;
                hijo.Cerrar();
            }
            // The old children are closed but the job is kept. New children join the same job.
            await LlenarAsync(config, log);
        }

        // La mecanica comun a la de arriba: lanzar los que diga config y guardar el resultado.
        // Va por partes --LevantarAsync--, asi relanzar uno caido no obliga a repetirla entera.
        private async Task LlenarAsync(ConfiguracionMcp config, Auditoria log)
        {
            List<HijoMcp> vivos = new List<HijoMcp>();
            List<ServidorRechazado> rechazados = new List<ServidorRechazado>();
            // Los que ya venian rechazados al leer el fichero se quedan rechazados.
            foreach (ServidorRechazado rechazo in config.Rechazados)
            {
                rechazados.Add(rechazo);
            }

            // Un trabajo para todos: atan los hijos al puente aunque
            // este muera sin verlo.
            if (config.Servidores.Count > 0 && null == _trabajo)
            {
                try
                {
                    _trabajo = new TrabajoDeWindows();
                }
                catch (Exception)
                {
                    // Sin trabajo el puente sigue.
                }
            }

            foreach (ServidorMcp servidor in config.Servidores)
            {
                // Servers start one after another, each waiting up to two 30-second calls. A slow
                // or hung child delays all the servers after it.
                HijoLevantado hola = await LevantarAsync(servidor, log, _trabajo, Tabla);
                if (hola.Ok())
                {
                    vivos.Add(hola.Hijo);
                }
                else
                {
                    // Failures caused by launching or greeting go into Rechazados, together with
                    // entries already rejected while reading the file. The bridge still serves the
                    // children that started.
                    rechazados.Add(new ServidorRechazado(servidor.Alias, hola.Codigo, hola.Motivo));
                }
            }

            // The lists are replaced, not mutated. Code that iterates the old Vivos keeps a
            // consistent snapshot of it.
            Vivos = vivos;
            Rechazados = rechazados;
            Habia = config.Habia;
            // La ruta del fichero, sin importar si hubo algo o no.
            Fichero = ConfiguracionMcp.Ruta(config.Carpeta);
            // The file error is reset on every fill, so a value from an earlier load does not
            // outlive a reload.
            ErrorDelFichero = "";
        }

        // Relanza un hijo al que se le cayo el proceso, con la misma presentacion: no es
        // otro hijo, es el mismo que volvio a la vida. Si el arranque falla devuelve el
        // motivo y el hijo queda muerto.
        public async Task<string> RelanzarAsync(HijoMcp hijo, Auditoria log)
        {
            // Uses the shared _trabajo and Tabla, so a relaunched child is tied to the same job as
            // the first launch. If the job has been released, the child runs unattached.
            HijoLevantado hola = await LevantarAsync(
                hijo.Servidor, log, _trabajo, Tabla);
            if (!hola.Ok())
            {
                Anotar(log, "mcp " + hijo.Alias + ": no se pudo relanzar: " + hola.Motivo);
                return hola.Motivo;
            }
            // El cambio vive en el HijoMcp, no en Vivos: el indice no se mueve.
            hijo.Reemplazar(hola.Hijo);
            Anotar(log, "mcp " + hijo.Alias + ": relanzado (" + hijo.Relanzamientos + ")");
            // Null means success. Otherwise the caller receives the reason text.
            return null;
        }

        private void Anotar(Auditoria log, string texto)
        {
            if (null == log)
            {
                return;
            }
            try
            {
                log.Nota(texto);
            }
            catch (Exception)
            {
                // La nota sobra: el relanzamiento ya paso.
            }
        }

        // Arranca un hijo y lo prepara. El resultado sale en el HijoLevantado, con el
        // por que si no arranco. `trabajo` es el trabajo de Windows al que se ata el proceso.
        private static async Task<HijoLevantado> LevantarAsync(
            ServidorMcp servidor, Auditoria log, TrabajoDeWindows trabajo, Textos textos)
        {
            TransporteStdio transporte = new TransporteStdio(servidor, log);
            if (!transporte.Open())
            {
                return new HijoLevantado(NO_ARRANCA,
                    textos.T("hijos.no_arranca", servidor.Command, transporte.LastError));
            }

            // Atar al trabajo: sus descendientes tambien caen dentro.
            if (null != trabajo && trabajo.Disponible && null != transporte.Proceso)
            {
                try
                {
                    trabajo.Asignar(transporte.Proceso);
                }
                catch (Exception)
                {
                }
            }

            McpSession sesion = new McpSession(transporte);
            // The reader must run before Initialize, because the response to the greeting arrives
            // through it.
            sesion.StartReader();

            RpcResponse saludo = await Task.Run(
                () => sesion.Initialize("golem", Arranque.Version(), 30000));
            // All three checks are needed. A non-error reply can still leave the session
            // uninitialized.
            if (null == saludo || saludo.IsError || !sesion.Initialized)
            {
                string motivo = PorQueNoSaludo(saludo, transporte, textos);
                // Every failure path closes both the session and the transport, so no half-started
                // process is left behind.
                Cerrar(sesion, transporte);
                return new HijoLevantado(NO_SALUDA, motivo);
            }

            McpToolList catalogo = await Task.Run(
                () => McpTools.List(sesion, 30000));
            if (null == catalogo || !catalogo.Ok)
            {
                string motivo = textos.T("hijos.sin_catalogo");
                if (null != catalogo && !string.IsNullOrWhiteSpace(catalogo.Reason))
                {
                    motivo = textos.T("hijos.sin_catalogo_porque", motivo, catalogo.Reason);
                }
                Cerrar(sesion, transporte);
                return new HijoLevantado(NO_SALUDA, motivo);
            }

            HijoMcp hijo = new HijoMcp(servidor, transporte, sesion);
            // Clamped to zero so that a negative count from the child cannot lower TotalDeTools.
            hijo.Tools = Math.Max(catalogo.Count, 0);
            hijo.Catalogo = catalogo.ToolsJson ?? "";
            if (null != log)
            {
                try
                {
                    log.Nota("mcp " + servidor.Alias + " arrancado: " + hijo.Tools + " tools");
                }
                catch (Exception)
                {
                }
            }
            return new HijoLevantado(hijo);
        }

        // El motivo de que un hijo no haya saludado, con lo que haya sacado por el camino.
        // Si hay letras en stderr entran enteras en el motivo, porque es lo primero que
        // hace falta cuando un servidor no responde.
        private static string PorQueNoSaludo(RpcResponse saludo, TransporteStdio transporte, Textos textos)
        {
            // 30 is the greeting timeout in seconds and matches the 30000 ms passed to Initialize.
            // Change both together.
            string motivo = textos.T("hijos.no_saluda", 30);
            if (null != saludo && saludo.IsError)
            {
                motivo = textos.T("hijos.saludo_con_error", saludo.ErrorMessage ?? "");
            }
            string stderrTexto = transporte.UltimoError();
            if (!string.IsNullOrWhiteSpace(stderrTexto))
            {
                motivo = textos.T("hijos.escribio_en_stderr", motivo,
                    stderrTexto.Replace(Environment.NewLine, " | "));
            }
            return motivo;
        }

        // No puede dejar a nadie colgado.
        private static void Cerrar(McpSession sesion, TransporteStdio transporte)
        {
            // Each step has its own try block, so a failure in StopReader still lets Close run.
            try
            {
                if (null != sesion)
                {
                    sesion.StopReader();
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (null != transporte)
                {
                    transporte.Close();
                }
            }
            catch (Exception)
            {
            }
        }

        // Para todos los hijos.
        public void Cerrar()
        {
            // El vigia primero: no quiero que vuelva a mirar un hijo al que
            // estoy cerrando a proposito.
            PararVigia();
            // Children are closed while the job still exists. Releasing the job first would kill
            // them through KILL_ON_JOB_CLOSE in the middle of closing.
            foreach (HijoMcp hijo in Vivos)
            {
                hijo.Cerrar();
            }
            // El trabajo se suelta al final: asi el KILL_ON_JOB_CLOSE no se nos
            // adelanta y mata a un hijo al que todavia le estabamos hablando.
            try
            {
                if (null != _trabajo)
                {
                    _trabajo.Dispose();
                    // Nulled so that a later fill creates a new job instead of using a disposed
                    // one.
                    _trabajo = null;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
