/*
 * Runs as the Windows service process. OnStart validates the cerradura, rechecks the port and
 * builds the agent, listening on all interfaces with a certificate in direct mode and on loopback
 * otherwise. It then sets up optional portal polling and a background thread that waits for the
 * stop signal. A failed start records its reason with EstadoDelArranque for status, sets ExitCode
 * and throws; a successful start clears that record. Stopping goes through the shutdown helper,
 * which releases the wait and stops the agent.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace Golem
{
    /// <summary>
    /// El servicio <c>GolemGuardian</c>: el proceso que corre todo el tiempo. Con
    /// la cerradura presente y válida abre el agente; los sondeos los hace el
    /// SondeoDelGuardian.
    /// </summary>
    public class ServicioGuardian : ServiceBase
    {
        /// <summary>La vuelta cuando no hay sondeo; con sondeo, manda él.</summary>
        public const int SEGUNDOS_DE_VUELTA = 60;
        /// <summary>
        /// Exit code set for failed starts; Correr falls back to it when ExitCode is still 0.
        /// </summary>
        public const int SALIDA_ARRANQUE_FALLIDO = 1064;

        private readonly string _carpeta;
        private readonly Auditoria _log;
        private readonly Textos _textos;
        /// <summary>
        /// Set by the shutdown callback; Esperar returns once it is set.
        /// </summary>
        private readonly ManualResetEventSlim _parar;
        private readonly Apagado _apagado;
        private Thread _hilo;
        private AgenteDelGuardian _agente;
        private SondeoDelGuardian _sondeo;

        public ServicioGuardian(string carpeta, Auditoria log, Textos textos)
        {
            ServiceName = Guardian.SERVICIO;
            CanStop = true;
            _carpeta = carpeta;
            _log = log;
            _textos = textos;
            _parar = new ManualResetEventSlim(false);
            _apagado = new Apagado(log);
            // Registered in the constructor so a stop releases the wait even if the agent never
            // started.
            _apagado.AlApagar(() => _parar.Set());
        }

        protected override void OnStart(string[] args)
        {
            LecturaDeCerradura lectura = Cerradura.Leer(Cerradura.Ruta(_carpeta), _textos);
            if (!lectura.Vale())
            {
                string porQue = lectura.Existe ? lectura.Codigo + ": " + lectura.Motivo : "no hay golem.guardian.json junto al exe";
                _log.Nota("guardian NO arranca: " + porQue);
                EstadoDelArranque.Fallo(_carpeta, porQue);
                ExitCode = SALIDA_ARRANQUE_FALLIDO;
                throw new InvalidOperationException(porQue);
            }
            Cerradura cerradura = lectura.Cerradura;
            _log.Nota("guardian en marcha, ISV " + cerradura.Isv + ", modo " + cerradura.Modo + ", instalado por " +
                cerradura.InstaladaPor + " el " + cerradura.Instalada);
            // Asks the service manager for 60 more seconds of start time; a refusal is ignored.
            try { RequestAdditionalTime(60 * 1000); } catch (Exception) { }
            Plazos.Fijar(false);
            string porQueNoArranca = null;
            // The port is checked again at start because it may have been taken since install; the
            // failed start leaves later attempts to the restart actions set up when the service
            // was created.
            if (new EscuchasDeWindows().Ocupados().Contains(cerradura.Puerto))
                porQueNoArranca = "el puerto " + cerradura.Puerto + " ya lo usa otro programa (lo mas probable, una ventana de 'golem serve'); cierralo y el servicio arranca solo en su siguiente reintento";
            if (porQueNoArranca == null)
            {
                try
                {
                    if (cerradura.Modo == "direct")
                    {
                        var certificado = CertificadoDelGuardian.Cargar(_carpeta, _log);
                        _agente = new AgenteDelGuardian(cerradura, _carpeta, _log, _textos, "0.0.0.0", cerradura.Puerto, certificado);
                    }
                    else
                    {
                        // Tunnel mode listens on loopback only.
                        _agente = new AgenteDelGuardian(cerradura, _carpeta, _log, _textos, "127.0.0.1", cerradura.Puerto, null);
                        _agente.Identidad = CertificadoDelGuardian.Cargar(_carpeta, _log); // firma los eventos
                    }
                    _log.Nota("identidad del guardian: " + CertificadoDelGuardian.IdentidadDe(_agente.Identidad));
                    porQueNoArranca = _agente.Arrancar();
                }
                catch (Exception e) { porQueNoArranca = e.GetType().Name + ": " + e.Message; }
            }
            if (porQueNoArranca != null)
            {
                _log.Nota("guardian NO arranca: " + porQueNoArranca);
                EstadoDelArranque.Fallo(_carpeta, porQueNoArranca);
                ExitCode = SALIDA_ARRANQUE_FALLIDO;
                throw new InvalidOperationException(porQueNoArranca);
            }
            // Clears an earlier failure so status stops reporting it.
            EstadoDelArranque.Borrar(_carpeta);
            // The agent stop is registered only after a successful start, so shutdown never calls
            // a null agent.
            _apagado.AlApagar(() => _agente.Parar("the service is stopping"));
            // Los avisos de la sesión y de la puerta van también al Visor de eventos.
            var eventos = new RegistroDeEventos(new EscritorDeWindows(), _log, _textos);
            _agente.Sesion.Eventos = eventos;
            _agente.Puerta.Eventos = eventos;
            // This may be null, in which case Esperar falls back to SEGUNDOS_DE_VUELTA.
            _sondeo = MontarSondeo(cerradura, _agente, _log, _carpeta);
            _hilo = new Thread(Esperar) { IsBackground = true };
            _hilo.Start();
        }

        /// <summary>
        /// Monta la línea hacia el portal si la cerradura trae ranura y su secreto.
        /// Sin una ni otra el equipo no entra a nadie y no hay nada que sondear.
        /// </summary>
        public static SondeoDelGuardian MontarSondeo(Cerradura cerradura, AgenteDelGuardian agente, Auditoria log, string carpeta)
        {
            // Both the slot and its protected secret are required to poll.
            if (string.IsNullOrEmpty(cerradura.Ranura) || string.IsNullOrEmpty(cerradura.SecretoDpapi))
            {
                log.Nota("sin ranura en el portal: nadie puede tocar por los ocho digitos. Se arregla volviendo a instalar (golem guardian remove e install) con el portal alcanzable");
                return null;
            }
            string secreto;
            // A decryption failure is logged and disables polling, but the service keeps running.
            try { secreto = System.Text.Encoding.UTF8.GetString(Dpapi.Desproteger(Convert.FromBase64String(cerradura.SecretoDpapi))); }
            catch (Exception e) { log.Nota("el secreto de la ranura " + Cerradura.RanuraLegible(cerradura.Ranura) + " no se descifra (" + e.Message + "); sin sondeo"); return null; }
            log.Nota("sondeando la ranura " + Cerradura.RanuraLegible(cerradura.Ranura) + " en " + cerradura.Portal + " cada " + cerradura.SegundosDeSondeo + " s");
            return new SondeoDelGuardian(cerradura, secreto, new PortalDelGuardian(cerradura.Portal), agente, log, carpeta);
        }

        /// <summary>
        /// Wait returns true once _parar is set, which ends the loop; each timeout only re-reads
        /// the interval, which is at least 1 s, so a Vuelta of 0 becomes 1.
        /// </summary>
        private void Esperar()
        {
            // el paso lo lleva el sondeo
            while (!_parar.Wait(TimeSpan.FromSeconds(Math.Max(1, _sondeo == null ? SEGUNDOS_DE_VUELTA : _sondeo.Vuelta()))))
            {
            }
        }

        protected override void OnStop()
        {
            // Shutdown runs first, setting the stop event and stopping the agent; the tunnel is
            // closed next, and the thread gets up to 5 s to finish.
            _apagado.Apagar(_textos.T("apagado.guardian_scm"));
            try { if (_sondeo != null) _sondeo.CerrarTunel(); } catch (Exception) { }
            try { if (_hilo != null) _hilo.Join(5000); } catch (Exception) { }
            _log.Nota("guardian parado");
        }
    }
}
