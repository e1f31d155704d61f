using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Golem
{
    /// <summary>
    /// Apagado ordenado: cerrar lo que se abrio.
    ///
    /// Se detecta en dos sitios: la consola (Ctrl+C, cerrar la ventana, cerrar la sesion, apagar la
    /// maquina) y el fin del proceso. Lo primero que hace el apagado es avisar: se emite el evento y se
    /// apunta en la bitacora antes de cerrar nada.
    /// </summary>
    public class Apagado
    {
        /// <summary>
        /// Llega aqui la llamada de la consola (cierre de sesion, apagado de la maquina, cierre de la
        /// ventana). El delegado se guarda en un campo para que el colector de basura no lo tire.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(ManejadorDeConsola manejador, bool anadir);

        /// <summary>
        /// Tasks registered through AlApagar, guarded by _candado because registration and shutdown
        /// can come from different threads.
        /// </summary>
        private List<Action> _tareas;
        private object _candado;
        /// <summary>
        /// 0 until shutdown starts, then 1. Only touched through Interlocked, so both shutdown
        /// paths see the same value.
        /// </summary>
        private int _hecho;
        private string _motivo;
        private Auditoria _log;
        /// <summary>
        /// Holds the native console callback for the life of the object. A delegate kept only as a
        /// local could be collected while Windows still calls it.
        /// </summary>
        private ManejadorDeConsola _manejador;
        private ManualResetEventSlim _suelto;

        public Apagado(Auditoria log)
        {
            _tareas = new List<Action>();
            _candado = new object();
            _hecho = 0;
            _log = log;
            // Se suelta cuando las tareas del apagado han terminado.
            _suelto = new ManualResetEventSlim(false);
        }

        /// <summary>
        /// Espera a que el apagado acabe, a lo sumo este tiempo. Devuelve true si ya termino o si no
        /// hacia falta esperar porque el apagado no ha empezado.
        /// </summary>
        public bool EsperarASoltar(int ms)
        {
            // If shutdown has not started there is nothing to wait for, so this returns true at
            // once instead of blocking for the full time.
            if (!YaApagado()) return true;
            try
            {
                // Returns false if the time runs out before Apagar reaches Set at the end of its
                // tasks.
                return _suelto.Wait(ms);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Si el apagado ya se ha hecho.</summary>
        public bool YaApagado() { return Interlocked.CompareExchange(ref _hecho, 0, 0) != 0; }

        /// <summary>
        /// Por que se bajo (sesion cerrada, apagado de la maquina...), el mismo texto que se le dio al
        /// apagado.
        /// </summary>
        public string Motivo { get { return _motivo; } }

        /// <summary>Lo que se hace antes de apagar (cerrar listeners, parar servicios que arranco golem...).</summary>
        public void AlApagar(Action tarea)
        {
            if (tarea == null) return;
            // Tasks added after Apagar has taken its snapshot stay in the list but are never run,
            // because Apagar runs only once.
            lock (_candado) { _tareas.Add(tarea); }
        }

        /// <summary>
        /// Apaga una sola vez, aunque llegue por dos sitios a la vez (el proceso y la consola). Lo
        /// primero que hace es emitir el evento del apagado, antes de cerrar nada.
        /// </summary>
        public void Apagar(string motivo)
        {
            // Only the first caller gets 0 back. A second arrival, for example ProcessExit after
            // the console event, returns straight away without waiting for the first to finish.
            if (Interlocked.Exchange(ref _hecho, 1) != 0) return;
            _motivo = motivo;
            // El fin se hace visible antes de cerrar nada.
            Eventos.Emitir("apagado", "motivo", motivo ?? "");
            Action[] tareas;
            lock (_candado)
            {
                // The tasks are copied and cleared under the lock and run outside it, so a task
                // that calls AlApagar cannot deadlock.
                tareas = _tareas.ToArray();
                _tareas.Clear();
            }
            if (_log != null) _log.Nota("apagando: " + (motivo ?? Textos.Activa().T("apagado.sin_motivo")));
            // Lo ultimo que se hizo se deshace primero, sin que una tarea que falle pare a las demas.
            for (int i = tareas.Length - 1; i >= 0; i--)
            {
                try { tareas[i](); }
                catch (Exception ex) { Console.Error.WriteLine("[APAGADO] " + Textos.Activa().T("apagado.tarea_fallo", ex.Message)); }
            }
            // Y suelto a quien espera el fin del apagado.
            try { _suelto.Set(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Recoge las formas de marcharse: Ctrl+C, el fin del proceso y los eventos de consola (la
        /// ventana cerrada, el cierre de sesion de Windows y el apagado de la maquina).
        ///
        /// El delegado de SetConsoleCtrlHandler se guarda en un campo a proposito: si se perdiera, el
        /// colector de basura se lo cargaria.
        /// </summary>
        public void Enganchar()
        {
            // This only sees Ctrl+C and Ctrl+Break while the process reads the console. Window
            // close, logoff and shutdown arrive through the native handler below.
            Console.CancelKeyPress += (emisor, ev) =>
            {
                AlCtrlC(ev);
            };
            AppDomain.CurrentDomain.ProcessExit += (emisor, ev) => Apagar(Textos.Activa().T("apagado.fin_del_proceso"));
            // Assigned to the field before registration so the delegate stays alive as long as
            // this object does.
            _manejador = (uint tipo) => AlEventoDeConsola(tipo);
            try
            {
                // If registration fails, only the message is written. Ctrl+C and ProcessExit still
                // lead to Apagar.
                SetConsoleCtrlHandler(_manejador, true);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[APAGADO] " + Textos.Activa().T("apagado.sin_manejador", ex.Message));
            }
        }

        // El Ctrl+C no mata el proceso de golpe: se cancela y se apaga en orden.
        private void AlCtrlC(ConsoleCancelEventArgs ev)
        {
            // Cancelling the event keeps the runtime from ending the process, so the registered
            // tasks get to run.
            ev.Cancel = true;
            Apagar(Textos.Activa().T("apagado.ctrl_c"));
        }

        private bool AlEventoDeConsola(uint tipo)
        {
            Apagar(NombreDelEvento(tipo));
            // true tells Windows the event was handled, so the next handler in the chain is not
            // called.
            return true;
        }

        /// <summary>
        /// El texto con que se cuenta cada evento de consola: Ctrl+C, Ctrl+Break, la ventana cerrada,
        /// el cierre de sesion y el apagado de la maquina.
        /// </summary>
        public static string NombreDelEvento(uint tipo)
        {
            Textos t = Textos.Activa();
            // The numbers are the Windows console control codes the handler receives. Codes 3 and
            // 4 have no name of their own and fall to the default, which puts the number in the
            // text.
            switch ((int)tipo)
            {
                case 0: return t.T("apagado.ctrl_c");
                case 1: return t.T("apagado.ctrl_break");
                case 2: return t.T("apagado.ventana_cerrada");
                case 5: return t.T("apagado.cierre_de_sesion");
                case 6: return t.T("apagado.apagado_de_la_maquina");
                default: return t.T("apagado.evento_de_consola", (int)tipo);
            }
        }
    }
}
