/*
 * Runs an MCP server as a child process and exchanges lines with it over its standard input and
 * output, while collecting its standard error both as a short tail for banners and as capped audit
 * notes. TransporteStdio implements ITransport: Open starts the process, Send writes one line,
 * ReadLine waits up to a deadline for the next line, and Close shuts the process down. HijoMcp
 * pairs a ServidorMcp with its transport and McpSession, and adds tool counters, a one-at-a-time
 * sync flag, a single-slot turn semaphore and a 60-second relaunch clock. Reemplazar swaps in the
 * transport and session of a freshly started child. HijoLevantado carries either a started HijoMcp
 * or a failure code and reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;

namespace Golem
{
    public class TransporteStdio : ITransport
    {
        /// <summary>
        /// TOPE_STDERR caps the characters of stderr forwarded to the log for each transport
        /// instance. TOPE_BANNER caps the text returned by UltimoError.
        /// </summary>
        public const int TOPE_STDERR = 65536;
        public const int TOPE_BANNER = 300;

        /// <summary>
        /// Close waits this long after closing stdin before it kills the process tree.
        /// </summary>
        public const int ESPERA_DE_CIERRE_MS = 5000;

        private ServidorMcp _servidor;
        private Auditoria _log;

        private Process _proc;
        private StreamWriter _stdin;

        /// <summary>
        /// The pending read survives a timeout, so a late line is not lost and no second read is
        /// started on the same stream.
        /// </summary>
        private Task<string> _lecturaPendiente;

        private bool _timedOut;

        private string _lastError;

        /// <summary>
        /// _anotados counts stderr characters already forwarded. Once the cap is reached,
        /// _silenciado stops forwarding for good, but the tail in _ultimoError keeps updating.
        /// </summary>
        private int _anotados;
        private bool _silenciado;

        private StringBuilder _ultimoError;

        /// <summary>
        /// _candado guards the stderr state that the output-event thread also touches. _escritura
        /// serialises Send so lines from different threads do not interleave.
        /// </summary>
        private object _candado;
        private object _escritura;

        public TransporteStdio(ServidorMcp servidor, Auditoria log)
        {
            _servidor = servidor;
            _log = log;

            _lastError = "";
            _timedOut = false;

            _anotados = 0;
            _silenciado = false;

            _ultimoError = new StringBuilder();

            _candado = new object();
            _escritura = new object();
        }

        public Process Proceso { get { return _proc; } }

        public string Alias
        {
            get { return _servidor == null ? "" : _servidor.Alias; }
        }

        public bool TimedOut { get { return _timedOut; } }

        public string LastError { get { return _lastError; } }

        public bool IsOpen
        {
            get
            {
                // IsOpen is false before Open, after Close sets _proc to null, and whenever
                // HasExited throws.
                if (_proc == null)
                    return false;

                try { return !_proc.HasExited; }
                catch (Exception) { return false; }
            }
        }

        public string UltimoError()
        {
            lock (_candado)
            {
                string texto = _ultimoError.ToString().Trim();
                // For a trimmed tail of 450 characters, the result is "..." followed by the last
                // 300.
                if (texto.Length <= TOPE_BANNER)
                    return texto;

                return "..." + texto.Substring(texto.Length - TOPE_BANNER);
            }
        }

        /// <summary>
        /// Returns false and sets LastError instead of throwing. A Cwd that does not exist is
        /// silently ignored, so the child inherits this process's current directory.
        /// </summary>
        public bool Open()
        {
            try
            {
                if (_servidor == null || string.IsNullOrWhiteSpace(_servidor.Command))
                {
                    _lastError = "no hay comando que lanzar";
                    return false;
                }

                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = _servidor.Command;

                // ArgumentList passes each argument separately, so no quoting is needed. Env
                // entries override inherited variables of the same name.
                foreach (string argumento in _servidor.Args)
                    info.ArgumentList.Add(argumento);

                foreach (KeyValuePair<string, string> par in _servidor.Env)
                    info.Environment[par.Key] = par.Value;

                if (!string.IsNullOrWhiteSpace(_servidor.Cwd) && Directory.Exists(_servidor.Cwd))
                    info.WorkingDirectory = _servidor.Cwd;

                info.UseShellExecute = false;
                info.CreateNoWindow = true;

                info.RedirectStandardInput = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;

                // UTF-8 without a BOM, so no byte-order mark comes before the first JSON line in
                // either direction.
                info.StandardInputEncoding = new UTF8Encoding(false);
                info.StandardOutputEncoding = new UTF8Encoding(false);
                info.StandardErrorEncoding = new UTF8Encoding(false);

                _proc = new Process();
                _proc.StartInfo = info;
                _proc.EnableRaisingEvents = false;

                // The handler is attached before Start and runs on another thread, hence the lock
                // in Anotar. Data is null when the stream ends.
                _proc.ErrorDataReceived += delegate(object emisor, DataReceivedEventArgs datos)
                {
                    Anotar(datos.Data);
                };

                _proc.Start();

                _stdin = _proc.StandardInput;
                // With AutoFlush on, each write reaches the child immediately.
                _stdin.AutoFlush = true;

                // Stderr is drained asynchronously, so a child that writes a lot to stderr does
                // not stall on a full pipe.
                _proc.BeginErrorReadLine();

                return true;
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                return false;
            }
        }

        public bool Send(string linea)
        {
            try
            {
                lock (_escritura)
                {
                    // _stdin is null before Open and after Close. A write error, for example after
                    // the child has exited, returns false with the message kept in LastError.
                    if (_stdin == null)
                    {
                        _lastError = "el transporte no esta abierto";
                        return false;
                    }

                    _stdin.WriteLine(linea);
                    _stdin.Flush();

                    return true;
                }
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Null comes back in three cases. On a timeout TimedOut is true; at the end of the child's
        /// output TimedOut is false; on an error LastError is set. A plazoMs of -1 waits
        /// indefinitely.
        /// </summary>
        public string ReadLine(int plazoMs)
        {
            _timedOut = false;

            try
            {
                if (_proc == null)
                {
                    _lastError = "el transporte no esta abierto";
                    return null;
                }

                if (_lecturaPendiente == null)
                    _lecturaPendiente = _proc.StandardOutput.ReadLineAsync();

                // After a timeout, the same task stays pending and the next call resumes waiting
                // on it.
                if (!_lecturaPendiente.Wait(plazoMs))
                {
                    _timedOut = true;
                    return null;
                }

                string linea = _lecturaPendiente.Result;
                _lecturaPendiente = null;

                return linea;
            }
            catch (Exception ex)
            {
                _lecturaPendiente = null;
                _lastError = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Stdin is closed first so the child sees the end of its input and can exit by itself.
        /// After up to five seconds the whole process tree is killed, followed by a further
        /// two-second wait. Each step has its own try, so one failure does not skip the rest.
        /// </summary>
        public void Close()
        {
            try
            {
                if (_stdin != null)
                {
                    _stdin.Close();
                    _stdin = null;
                }
            }
            catch (Exception) { }

            try
            {
                if (_proc != null && !_proc.WaitForExit(ESPERA_DE_CIERRE_MS))
                {
                    _proc.Kill(true);
                    _proc.WaitForExit(2000);
                }
            }
            catch (Exception) { }

            try
            {
                if (_proc != null)
                {
                    _proc.Dispose();
                    _proc = null;
                }
            }
            catch (Exception) { }

            _lecturaPendiente = null;
        }

        /// <summary>
        /// Once the tail passes 1200 characters, only its last 600 are kept. A line that would push
        /// the forwarded total past TOPE_STDERR is not logged; a single silencing notice is logged
        /// in its place, and nothing is forwarded afterwards.
        /// </summary>
        private void Anotar(string texto)
        {
            if (texto == null)
                return;

            lock (_candado)
            {
                _ultimoError.AppendLine(texto);
                if (_ultimoError.Length > 1200)
                {
                    string recortado = _ultimoError.ToString();
                    _ultimoError.Clear();
                    _ultimoError.Append(recortado.Substring(recortado.Length - 600));
                }

                if (_silenciado)
                    return;

                if (_anotados + texto.Length > TOPE_STDERR)
                {
                    _silenciado = true;
                    AlLog("stderr de " + Alias + " silenciado a partir de aqui (mas de " + (TOPE_STDERR / 1024).ToString() + " KB en esta sesion)");
                    return;
                }

                _anotados += texto.Length;
            }

            AlLog("[mcp " + Alias + "] " + texto);
        }

        private void AlLog(string texto)
        {
            // Any exception from the log is swallowed, so the stderr handler never throws.
            if (_log == null)
                return;

            try { _log.Nota(texto); }
            catch (Exception) { }
        }
    }

    public class HijoMcp
    {
        public const int SEGUNDOS_ENTRE_INTENTOS = 60;

        public ServidorMcp Servidor { get; private set; }
        public TransporteStdio Transporte { get; private set; }
        public McpSession Sesion { get; private set; }

        /// <summary>
        /// Callers set Tools, Catalogo and Publicadas. Reemplazar copies Tools and Catalogo from
        /// the new child, but keeps Publicadas, Rechazadas and Ocultadas.
        /// </summary>
        public int Tools { get; set; }

        public string Catalogo { get; set; }

        public int Publicadas { get; set; }
        public List<ServidorRechazado> Rechazadas { get; private set; }

        public List<string> Ocultadas { get; private set; }
        private object _candado;

        private bool _sincronizando;

        private DateTime _ultimoIntento;

        /// <summary>
        /// A semaphore with one slot: PedirTurnoAsync waits until the current holder calls
        /// SoltarTurno.
        /// </summary>
        private SemaphoreSlim _turno;
        public bool Vivo
        {
            get { return Transporte != null && Transporte.IsOpen; }
        }

        public string Alias
        {
            get { return Servidor.Alias; }
        }

        public int Pid
        {
            get
            {
                try
                {
                    // Pid is 0 when there is no process, or when reading Id throws.
                    if (Transporte != null && Transporte.Proceso != null)
                        return Transporte.Proceso.Id;
                }
                catch (Exception) { }
                return 0;
            }
        }

        public int Relanzamientos { get; set; }

        public bool Retirado { get; set; }

        /// <summary>
        /// Ahora is a replaceable clock that defaults to UtcNow. MarcarIntento and
        /// SegundosParaPoderRelanzar both read it, so a replacement must be consistent between the
        /// two.
        /// </summary>
        public Func<DateTime> Ahora { get; set; }

        /// <summary>
        /// Test-and-set under the lock: only one caller gets true until SaleDeSincronizar runs, so
        /// a caller that got true must call it.
        /// </summary>
        public bool EntraASincronizar()
        {
            lock (_candado)
            {
                if (_sincronizando)
                    return false;

                _sincronizando = true;
                return true;
            }
        }

        public void SaleDeSincronizar()
        {
            lock (_candado)
            {
                _sincronizando = false;
            }
        }

        public HijoMcp(ServidorMcp servidor, TransporteStdio transporte, McpSession sesion)
        {
            Servidor = servidor;
            Transporte = transporte;
            Sesion = sesion;

            Tools = 0;
            Publicadas = 0;
            Catalogo = "";

            Rechazadas = new List<ServidorRechazado>();
            Ocultadas = new List<string>();

            _candado = new object();

            _sincronizando = false;
            _ultimoIntento = DateTime.MinValue;

            _turno = new SemaphoreSlim(1, 1);

            Relanzamientos = 0;
            Ahora = delegate { return DateTime.UtcNow; };
        }

        /// <summary>
        /// With the last attempt 45.3 seconds ago, the result is ceiling(14.7) = 15. It is 0 when
        /// no attempt has been recorded or when 60 or more seconds have passed.
        /// </summary>
        public int SegundosParaPoderRelanzar()
        {
            DateTime ultimo;
            lock (_candado)
            {
                ultimo = _ultimoIntento;
            }

            if (ultimo == DateTime.MinValue)
                return 0;

            double transcurrido = (Ahora() - ultimo).TotalSeconds;
            if (transcurrido >= SEGUNDOS_ENTRE_INTENTOS)
                return 0;

            return (int)Math.Ceiling(SEGUNDOS_ENTRE_INTENTOS - transcurrido);
        }

        public void MarcarIntento()
        {
            lock (_candado)
            {
                _ultimoIntento = Ahora();
            }
        }

        public async Task PedirTurnoAsync()
        {
            await _turno.WaitAsync();
        }

        public void SoltarTurno()
        {
            // A release beyond the single slot throws SemaphoreFullException, and that exception
            // is ignored.
            try { _turno.Release(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Closes the current session and transport first, then adopts the new child's transport
        /// and session. Servidor, the lists and the turn semaphore are kept, and Relanzamientos
        /// goes up by one.
        /// </summary>
        public void Reemplazar(HijoMcp nuevo)
        {
            if (nuevo == null)
                return;

            Cerrar();

            Transporte = nuevo.Transporte;
            Sesion = nuevo.Sesion;

            Tools = nuevo.Tools;
            Catalogo = nuevo.Catalogo;

            Relanzamientos = Relanzamientos + 1;
        }

        public string LineaDeBanner()
        {
            return LineaDeBanner(Textos.Activa());
        }

        public string LineaDeBanner(Textos textos)
        {
            // The variant with the hidden count is used only when some tools were hidden.
            if (Ocultadas.Count > 0)
                return textos.T("hijos.linea_de_banner_ocultas", Servidor.Resumen(), Tools, Publicadas, Ocultadas.Count);

            return textos.T("hijos.linea_de_banner", Servidor.Resumen(), Tools, Publicadas);
        }

        /// <summary>
        /// Stops the session's reader, then closes the transport. Each step has its own try, so the
        /// second step runs even if the first throws.
        /// </summary>
        public void Cerrar()
        {
            try
            {
                if (Sesion != null)
                    Sesion.StopReader();
            }
            catch (Exception) { }

            try
            {
                if (Transporte != null)
                    Transporte.Close();
            }
            catch (Exception) { }
        }
    }

    public class HijoLevantado
    {
        public HijoMcp Hijo { get; private set; }
        public string Codigo { get; private set; }
        public string Motivo { get; private set; }

        public HijoLevantado(HijoMcp hijo)
        {
            Hijo = hijo;
        }

        public HijoLevantado(string codigo, string motivo)
        {
            Codigo = codigo;
            Motivo = motivo;
        }

        /// <summary>
        /// True only for an instance built with a child. The failure constructor leaves Hijo null.
        /// </summary>
        public bool Ok()
        {
            return Hijo != null;
        }
    }
}
