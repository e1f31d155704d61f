using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Golem
{
    /// <summary>Como paro de esperar un run_powershell largo.</summary>
    public class EstadoDeTrabajo
    {
        public const string CORRIENDO = "running";
        public const string TERMINADO = "done";
        public const string MATADO = "killed";
    }

    /// <summary>Como quedo un PowerShell que se deja correr y luego se le pide la foto.</summary>
    public class Trabajo
    {
        public string Id { get; set; }
        public string Script { get; set; }
        public string Cwd { get; set; }
        public string Estado { get; set; }
        public int ExitCode { get; set; }
        public string Salida { get; set; }
        public DateTimeOffset Inicio { get; set; }
        public DateTimeOffset Fin { get; set; }

        // Lo que se llevo lo que ha salido hasta ahora, para avisar cuando se pase del tope.
        public int StdoutBytes { get; set; }
        public int StderrBytes { get; set; }
        public bool Truncado { get; set; }

        // De lo que se puede recoger despues: el proceso y beberse el rastro de su salida hasta que salga.
        internal Process Proceso { get; set; }
        internal TrabajoDeWindows Encierro { get; set; }
        internal TaskCompletionSource<bool> Aviso { get; set; } // se marca cuando el proceso acaba o lo matan
        internal TaskCompletionSource<bool> Vaciado { get; set; } // se marca cuando se han leido sus dos salidas enteras

        // Lo que se va llevando mientras corre, para dar la foto.
        internal object Cerrojo { get; set; }
        internal int Tope { get; set; }
        internal StringBuilder Salidas { get; set; }
        internal StringBuilder Errores { get; set; }

        // El guion en fichero, si el script era largo. Se borra cuando sale, tambien matandolo.
        internal string Guion { get; set; }

        public Trabajo()
        {
            Estado = EstadoDeTrabajo.CORRIENDO;
            // -1 stays the exit code for any job that did not finish by itself.
            ExitCode = -1;

            // RunContinuationsAsynchronously, para que quien espera no se cole en el hilo del lector.
            Aviso = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Vaciado = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Cerrojo = new object();
        }

        /// <summary>La foto de lo que lleva: cabeza de la salida y capa de CLIXML aparte.</summary>
        public Ejecucion AEjecucion()
        {
            var e = new Ejecucion();
            e.ExitCode = ExitCode;
            e.Cwd = Cwd;

            string errores;
            lock (Cerrojo)
            {
                // The copy is taken under the same lock the readers use, so text and byte counts
                // match each other.
                e.Stdout = Salidas != null ? Salidas.ToString() : "";
                errores = Errores != null ? Errores.ToString() : "";
                e.StdoutBytes = StdoutBytes;
                e.StderrBytes = StderrBytes;
                e.Truncado = Truncado;
            }

            Diagnostico d = Clixml.Diagnosticar(errores);
            e.Stderr = d.Stderr;
            e.TerminadoPor = d.Como;
            e.LineaDeError = d.Linea;
            e.MensajeDeError = d.Mensaje;
            // A killed job always reports killed as its end reason, whatever the CLIXML analysis
            // said.
            if (Estado == EstadoDeTrabajo.MATADO) e.TerminadoPor = EstadoDeTrabajo.MATADO;

            // The path to the full output is given only when the preview was cut.
            if (e.Truncado) e.RutaCompleta = Salida;
            // While the job is running, the duration is measured up to now, so repeated snapshots
            // keep growing.
            DateTimeOffset hasta = Acabado() ? Fin : DateTimeOffset.Now;
            e.DuracionMs = (long)(hasta - Inicio).TotalMilliseconds;
            return e;
        }

        public bool Acabado()
        {
            return Estado != EstadoDeTrabajo.CORRIENDO;
        }

        public int SegundosVivo()
        {
            DateTimeOffset hasta = Acabado() ? Fin : DateTimeOffset.Now;
            return (int)(hasta - Inicio).TotalSeconds;
        }

        /// <summary>La fotografia de un trabajo, en el JSON que usan start_powershell y wait_powershell.</summary>
        public JsonObject AJson()
        {
            var salida = new JsonObject();
            salida["job_id"] = Id;
            salida["state"] = Estado;
            salida["seconds"] = SegundosVivo();
            salida["cwd"] = Cwd;
            salida["output_file"] = Salida;
            // exit_code is given only for a job that finished by itself. Running and killed jobs
            // report null.
            if (Acabado() && Estado == EstadoDeTrabajo.TERMINADO)
                salida["exit_code"] = ExitCode;
            else salida["exit_code"] = null;
            return salida;
        }
    }

    /// <summary>La coleccion. Lanza, espera, y mata. El vigilante, por cada trabajo.</summary>
    public class Trabajos
    {
        public const int TOPE_ESPERA = 240;
        public const int ESPERA_POR_DEFECTO = 60;

        /// <summary>Los ultimos kilos de la salida que se quedan a la vista, y lo que se queda guardado.</summary>
        public const int COLA_BYTES = 4096;
        public const string CORTE = "...[cut here: the whole output is in ";

        /// <summary>Por que dejo de esperar.</summary>
        public const string POR_EL_JOB = "termino";
        public const string POR_EL_PLAZO = "plazo";
        public const string POR_LA_CONEXION = "conexion";

        private Dictionary<string, Trabajo> _vivos;
        private object _candado;
        private Powershell _ps;
        private Auditoria _log;

        public Trabajos(Powershell ps, Auditoria log)
        {
            // Ids are matched without regard to case. Buscar also trims the id before the lookup.
            _vivos = new Dictionary<string, Trabajo>(StringComparer.OrdinalIgnoreCase);
            _candado = new object();
            _ps = ps;
            _log = log;
        }

        public Auditoria Log { get => _log; set => _log = value; }

        public static string NuevoId()
        {
            // This produces "job-" plus the first 8 hex characters of a new GUID.
            return "job-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static string RutaDeSalida(string id)
        {
            return Path.Combine(Powershell.CarpetaDeVolcados(), id + ".txt");
        }

        public List<Trabajo> Todos()
        {
            // A copy is returned so callers, such as MatarTodos, can loop over it while Matar
            // takes the lock.
            lock (_candado) return new List<Trabajo>(_vivos.Values);
        }

        public Trabajo Buscar(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            lock (_candado)
            {
                Trabajo t;
                if (_vivos.TryGetValue(id.Trim(), out t)) return t;
            }
            return null;
        }

        /// <summary>
        /// Lo lanza y empieza a vigilarlo. No espera: el agente coge aire cuando quiera con
        /// wait_powershell. Asi un script largo no se come el limite de tiempo de ninguna tool.
        ///
        /// Sin tope: la salida se vuelca entera al archivo y a la vista no va nada. Para los de
        /// cribarlo primero usese el otro.
        /// </summary>
        public Trabajo Lanzar(string script, string cwd)
        {
            return Lanzar(script, cwd, 0);
        }

        /// <summary>
        /// El mismo lanzamiento, pero con tope: superado, la salida a la vista se queda en la
        /// cabeza y el resto va cayendo solo al archivo. El archivo nunca se toca, que es lo que hay
        /// para leerlo entero despues.
        /// </summary>
        public Trabajo Lanzar(string script, string cwd, int tope)
        {
            string donde = cwd;
            // With no working folder given, the job runs in the executable's folder.
            if (string.IsNullOrWhiteSpace(donde)) donde = Arranque.CarpetaDelExe();

            var job = new Trabajo();
            job.Id = NuevoId();
            job.Script = script;
            job.Cwd = donde;
            job.Salida = RutaDeSalida(job.Id);
            job.Inicio = DateTimeOffset.Now;
            job.Tope = tope;
            if (tope > 0)
            {
                job.Salidas = new StringBuilder();
                job.Errores = new StringBuilder();
            }

            string guion;
            ProcessStartInfo psi = _ps.Preparar(script, donde, out guion);
            job.Guion = guion;
            job.Encierro = new TrabajoDeWindows();
            job.Proceso = new Process();
            job.Proceso.StartInfo = psi;
            // A start that fails (a working folder that is not there) leaves no job object or script behind.
            try { job.Proceso.Start(); }
            catch (Exception) { job.Encierro.Dispose(); Powershell.BorrarScript(guion); throw; }
            job.Encierro.Asignar(job.Proceso);
            // Closing stdin means a script that reads input gets end of file instead of waiting
            // forever.
            try { job.Proceso.StandardInput.Close(); } catch (Exception) { }

            lock (_candado)
            {
                // The job is registered only after Start succeeds. If Start throws, nothing is
                // added to the collection.
                _vivos[job.Id] = job;
            }

            if (_log != null) _log.Nota("job " + job.Id + " lanzado, pid " + job.Proceso.Id + ", salida en " + job.Salida);

            // The watcher runs in the background and Lanzar returns at once. The caller waits
            // through Aviso.
            Task.Run(() => VigilarAsync(job));
            return job;
        }

        /// <summary>
        /// Guarda TODA la salida en el archivo, que es lo que luego leen los ReadFileLines. Se leen los dos
        /// tubos a la vez, si no el que llena el tubo de fuera bloquea al otro y se para el script. El
        /// archivo y lo que se guarda para la vista avanzan en el mismo cerrojo.
        /// </summary>
        private async Task VigilarAsync(Trabajo job)
        {
            try
            {
                var escritor = new StreamWriter(job.Salida, false, new UTF8Encoding(false));
                escritor.AutoFlush = true;

                // Both pipes are drained at the same time. Reading one after the other would let
                // the unread pipe fill up, and the script would block on its next write.
                Task salida = VolcarAsync(new LectorDeLineas(job.Proceso.StandardOutput.BaseStream), escritor, job, false);
                Task error = VolcarAsync(new LectorDeLineas(job.Proceso.StandardError.BaseStream), escritor, job, true);
                // Exit is awaited first and the two readers after it. This way every line written
                // before exit reaches the file before the job is marked finished.
                await job.Proceso.WaitForExitAsync();
                await salida;
                await error;
                escritor.Dispose();
                // Vaciado is set only after the writer is disposed, so anyone waiting on it sees a
                // complete, closed file.
                job.Vaciado.TrySetResult(true);
                Powershell.BorrarScript(job.Guion);

                lock (_candado)
                {
                    // Only a job still running becomes done with a real exit code. A job already
                    // marked killed by Matar keeps that state and its ExitCode of -1.
                    if (job.Estado == EstadoDeTrabajo.CORRIENDO)
                    {
                        job.Estado = EstadoDeTrabajo.TERMINADO;
                        job.ExitCode = job.Proceso.ExitCode;
                    }
                    job.Fin = DateTimeOffset.Now;
                }
                if (_log != null) _log.Nota("job " + job.Id + " " + job.Estado + ", exit " + job.ExitCode + ", " + job.SegundosVivo() + " s");
            }
            catch (Exception ex)
            {
                lock (_candado)
                {
                    // Any failure while reading or writing ends the job as killed. It must never
                    // stay running with no reader behind it, so its process goes too.
                    if (job.Estado == EstadoDeTrabajo.CORRIENDO) job.Estado = EstadoDeTrabajo.MATADO;
                    job.Fin = DateTimeOffset.Now;
                }
                try { job.Encierro.Dispose(); } catch (Exception) { }
                try { if (!job.Proceso.HasExited) job.Proceso.Kill(true); } catch (Exception) { }
                Powershell.BorrarScript(job.Guion);
                if (_log != null) _log.Nota("job " + job.Id + " sin lector, matado: " + ex.Message);
            }
            finally
            {
                // The finally sets both signals on every path, so no waiter is left hanging after
                // an exception.
                job.Vaciado.TrySetResult(true);
                job.Aviso.TrySetResult(true);
            }
        }

        private static async Task VolcarAsync(LectorDeLineas origen, StreamWriter destino, Trabajo job, bool esError)
        {
            string linea;
            while ((linea = await origen.LineaAsync()) != null)
            {
                // El archivo va primero y lo de la vista se acumula al lado.
                lock (job.Cerrojo)
                {
                    destino.WriteLine(linea);
                    Acumular(job, linea, esError);
                }
            }
        }

        /// <summary>Lo que se lleva de cada linea para la vista, y levanta el aviso cuando se cruza el tope.</summary>
        private static void Acumular(Trabajo job, string linea, bool esError)
        {
            // With no cap, nothing is kept for the preview and Salidas and Errores stay null.
            // AEjecucion then reports empty text and zero byte counts.
            if (job.Tope <= 0) return;
            // The two extra bytes count the CRLF that AppendLine adds on Windows. For example,
            // "abc" counts 3 + 2 = 5 bytes.
            int suma = Encoding.UTF8.GetByteCount(linea ?? "") + 2;

            if (esError)
            {
                job.StderrBytes += suma;
                // Once the count passes Tope it never drops back. So the line that crosses the
                // limit, and every later line from this stream, goes only to the file.
                if (job.StderrBytes <= job.Tope) job.Errores.AppendLine(linea);
                else if (!job.Truncado) { job.Truncado = true; job.Errores.AppendLine(CORTE + job.Salida + "]"); }
                return;
            }
            job.StdoutBytes += suma;
            if (job.StdoutBytes <= job.Tope) job.Salidas.AppendLine(linea);
            else if (!job.Truncado) { job.Truncado = true; job.Salidas.AppendLine(CORTE + job.Salida + "]"); }
        }

        /// <summary>Justo lo justo: si no ha acabado en <paramref name="segundos"/>, se devuelve así como está.</summary>
        public async Task<bool> EsperarAsync(Trabajo job, int segundos, CancellationToken ct)
        {
            // A finished job returns at once without creating a timer.
            if (job.Acabado()) return true;
            // If ct is cancelled, the delay ends as cancelled, WhenAny returns it, and the result
            // is false, the same as a timeout.
            Task plazo = Task.Delay(TimeSpan.FromSeconds(segundos), ct);
            Task pasa = await Task.WhenAny(job.Aviso.Task, plazo);
            return pasa == job.Aviso.Task;
        }

        /// <summary>
        /// Lo mismo que EsperarAsync, pero dice tambien por que paro: porque el trabajo acabo (o lo
        /// requiso alguien), porque se corto la conexion o porque se le acabo el plazo.
        /// </summary>
        public async Task<string> PorQueDejoDeEsperarAsync(Trabajo job, int segundos, CancellationToken ct)
        {
            if (job.Acabado()) return POR_EL_JOB;

            // El temporizador de la espera es propio (suelta), para dejarlo quieto si es el trabajo el que
            // acaba primero, y el corte de la conexion nace del de Streamable sin baterse nunca.
            var suelta = new CancellationTokenSource();
            try
            {
                Task plazo = Task.Delay(TimeSpan.FromSeconds(segundos), suelta.Token);
                Task caida = CuandoSeCorte(ct, suelta.Token);
                Task pasa = await Task.WhenAny(job.Aviso.Task, plazo, caida);
                if (pasa == job.Aviso.Task) return POR_EL_JOB;
                if (pasa == caida) return POR_LA_CONEXION;
                return POR_EL_PLAZO;
            }
            finally
            {
                suelta.Cancel();
                suelta.Dispose();
            }
        }

        /// <summary>Una Task que no acaba nunca salvo que cancelen el de Streamable o el nuestro.</summary>
        private static Task CuandoSeCorte(CancellationToken ct, CancellationToken suelta)
        {
            var una = CancellationTokenSource.CreateLinkedTokenSource(ct, suelta);
            // A delay of -1 is infinite. This task ends only through cancellation of either linked
            // token.
            return Task.Delay(-1, una.Token);
        }

        /// <summary>
        /// Lo lanza y se queda aqui, pero con plazo: si da tiempo lo da entero, y si no lo mata y
        /// vuelve a medias. Si se corta la conexion, el trabajo sigue corriendo.
        /// </summary>
        public async Task<Encargo> CorrerYEsperarAsync(string script, string cwd, int segundos, CancellationToken ct)
        {
            // Here the cap comes from MaxBytes, so the preview stays bounded. With no Powershell
            // instance the cap is 0.
            Trabajo job = Lanzar(script, cwd, _ps != null ? _ps.MaxBytes : 0);
            string motivo = await PorQueDejoDeEsperarAsync(job, segundos, ct);

            switch (motivo)
            {
                // Solo si (de verdad) no pudo terminar a tiempo.
                case POR_EL_PLAZO:
                    Matar(job);
                    // After a kill, this waits at most 5 seconds for the pipes to drain, so the
                    // returned snapshot includes the last output. If draining takes longer, it
                    // returns anyway.
                    await Task.WhenAny(job.Vaciado.Task, Task.Delay(TimeSpan.FromSeconds(5)));
                    break;

                // Si solo se corta la conexion, el trabajo sigue corriendo a nuestras espaldas.
                case POR_LA_CONEXION:
                    if (_log != null) _log.Nota("conexion perdida con job " + job.Id + " en vuelo; sigue corriendo");
                    break;
            }
            return new Encargo(job, motivo);
        }

        /// <summary>
        /// Cuanto se espera: lo que pidan, con sentido comun: en segundos, hasta TOPE_ESPERA, y si no
        /// lo dan, los 60 de siempre.
        /// </summary>
        public static int Plazo(int pedidos)
        {
            // 0 or a negative value gives 60, 500 is capped to 240, and 30 stays 30.
            if (pedidos <= 0) return ESPERA_POR_DEFECTO;
            if (pedidos > TOPE_ESPERA) return TOPE_ESPERA;
            return pedidos;
        }

        /// <summary>Lo mata a mano: se lo lleva el proceso entero. Es lo que hay para pararlo de verdad.</summary>
        public bool Matar(Trabajo job)
        {
            // A job that is null or already finished returns false. MatarTodos relies on this to
            // count only the jobs it actually stopped.
            if (job == null || job.Acabado()) return false;
            lock (_candado)
            {
                // It may have ended by itself since the look above: then it keeps its own end.
                if (job.Acabado()) return false;
                job.Estado = EstadoDeTrabajo.MATADO;
                job.Fin = DateTimeOffset.Now;
            }
            // The Windows job object is released first, then the whole process tree is killed.
            // Each step is wrapped because the process may already be gone.
            try { job.Encierro.Dispose(); } catch (Exception) { }
            try { if (!job.Proceso.HasExited) job.Proceso.Kill(true); } catch (Exception) { }
            // Aviso is set here directly, so waiters wake at once instead of waiting for the pipes
            // to close in VigilarAsync.
            job.Aviso.TrySetResult(true);
            if (_log != null) _log.Nota("job " + job.Id + " matado a mano");
            return true;
        }

        /// <summary>Para lo que se este cociendo al cerrar Golem: no puede quedarse corriendo sin nadie detras.</summary>
        public int MatarTodos()
        {
            int n = 0;
            // Matar skips jobs that are already finished, so only running ones are counted.
            foreach (Trabajo job in Todos())
                if (Matar(job)) n++;
            if (n > 0 && _log != null) _log.Nota("apagado: " + n + " job(s) cortados");
            return n;
        }
    }

    /// <summary>Lo que devuelve CorrerYEsperarAsync: el trabajo y por que paro de esperar.</summary>
    public class Encargo
    {
        public Trabajo Job { get; set; }
        public string Motivo { get; set; }

        public Encargo(Trabajo job, string motivo)
        {
            Job = job;
            Motivo = motivo;
        }
    }

    /// <summary>Los parámetros de un script publicado, tal como los lee find_powershell.</summary>
    public class ParametroDeScript
    {
        public string Nombre { get; set; }
        public string Tipo { get; set; }
        public string TipoPs { get; set; }
        public bool Obligatorio { get; set; }
        public string Ayuda { get; set; }

        public ParametroDeScript()
        {
            Nombre = "";
            Tipo = "string";
            TipoPs = "";
            Ayuda = "";
        }
    }

    /// <summary>Un script publicado: su portada y sus parametros, que es lo unico que se enseña de entrada.</summary>
    public class ScriptPublicado
    {
        public string Nombre { get; set; }
        public string Fichero { get; set; }
        public string Ruta { get; set; }
        public string Sinopsis { get; set; }
        public string Descripcion { get; set; }
        public List<ParametroDeScript> Parametros { get; set; }

        public ScriptPublicado()
        {
            Parametros = new List<ParametroDeScript>();
            Sinopsis = "(no description)";
            Descripcion = "";
        }
    }

    /// <summary>Un .ps1 del taller que no se acepta, con su motivo.</summary>
    public class ScriptRechazado
    {
        public string Fichero { get; set; }
        public string Motivo { get; set; }

        public ScriptRechazado(string fichero, string motivo)
        {
            Fichero = fichero;
            Motivo = motivo;
        }
    }
}
