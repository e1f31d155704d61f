/*
 * Runs the `golem guardian` command. It parses the arguments, then either runs the service process
 * or builds a Guardian wired to the Windows service manager, the event log and the port listeners,
 * and hands off to install, remove or status. Install checks the credential and the settings,
 * elevation, any existing service and a busy port before touching anything. It then optionally
 * gets a portal slot, writes the cerradura file, and registers and starts the service, undoing its
 * files and service if creation or start fails. Remove and status work from the same folder,
 * service name and state files, and every command returns one of the SALIDA_ exit codes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Golem
{
    /// <summary>
    /// El guardián de Golem 1.4: un servicio que queda en el equipo mientras no
    /// hay técnico, y abre una sesión cuando uno llama con credencial válida.
    /// </summary>
    public class Guardian
    {
        public const string SERVICIO = "GolemGuardian";
        public const string NOMBRE_VISIBLE = "Golem Guardián";
        public const string DESCRIPCION = "Golem 1.4: abre una sesion de Golem solo cuando llama un tecnico con credencial valida. golem guardian remove lo quita.";
        /// <summary>
        /// Process exit codes: 2 for usage or rejected settings, 3 for a rejected credential, 4 for
        /// missing elevation, 5 for service or file failures, and 6 only from Estado when the
        /// cerradura file exists but does not validate.
        /// </summary>
        public const int SALIDA_OK = 0;
        public const int SALIDA_USO = 2;
        public const int SALIDA_CREDENCIAL = 3;
        public const int SALIDA_ELEVACION = 4;
        public const int SALIDA_SERVICIO = 5;
        public const int SALIDA_CERRADURA = 6;

        /// <summary>
        /// In Ejecutar this is the executable's folder; the cerradura, the certificate and the
        /// portal and start state files are all resolved against it.
        /// </summary>
        private readonly string _carpeta;
        private readonly string _exe;
        private readonly IServicioDelGuardian _servicio;
        /// <summary>
        /// Captured once at construction; Instalar always needs it, while Quitar needs it only when
        /// a service exists.
        /// </summary>
        private readonly bool _elevado;
        private readonly Auditoria _log;
        private readonly Textos _textos;
        /// <summary>
        /// Injectable writers; EnRojo adds console colour only when _salida is the real
        /// Console.Out.
        /// </summary>
        private readonly TextWriter _salida;
        private readonly TextWriter _errores;

        public Guardian(string carpeta, string exe, IServicioDelGuardian servicio, bool elevado,
            Auditoria log, Textos textos, TextWriter salida, TextWriter errores)
        {
            _carpeta = carpeta;
            _exe = exe;
            _servicio = servicio;
            _elevado = elevado;
            _log = log;
            _textos = textos;
            _salida = salida;
            _errores = errores;
        }

        /// <summary>El fichero que dice si el guardián está instalado y cómo.</summary>
        public string RutaDeLaCerradura { get { return Cerradura.Ruta(_carpeta); } }

        /// <summary>
        /// Si el install registra además la ranura en el portal.
        /// </summary>
        public bool ConPortal { get; set; }

        /// <summary>
        /// Cómo queda apuntado el install/remove en el Visor de eventos.
        /// </summary>
        public RegistroDeEventos Eventos { get; set; }
        /// <summary>
        /// When true, install registers the event source, and both remove and the rollback
        /// unregister it.
        /// </summary>
        public bool ConOrigenDeEventos { get; set; }

        /// <summary>Las escuchas del equipo: para saber si el puerto está ocupado.</summary>
        public IEscuchas Escuchas { get; set; }

        /// <summary>
        /// Punto de entrada de <c>golem guardian</c>. Devuelve el código de salida.
        /// </summary>
        public static int Ejecutar(string[] args)
        {
            // Texts are loaded before parsing so that parse errors are already localized.
            Textos textos = Textos.Activa();
            OpcionesDelGuardian opciones = OpcionesDelGuardian.Leer(args, textos);
            // A parse error prints the reason plus usage and returns 2 before any folder or log is
            // touched.
            if (opciones.Error != null)
            {
                Console.Error.WriteLine("[GOLEM] " + opciones.Error);
                Console.Error.WriteLine("[GOLEM] " + textos.T("guardian.uso"));
                return SALIDA_USO;
            }
            Codificaciones.Registrar();
            string carpeta = Arranque.CarpetaDelExe();
            var log = new Auditoria(Path.Combine(carpeta, "golem-audit.log"), "guardian");
            Textos.ConLog(log); // los avisos del servicio (falta la plantilla, la etiqueta sobrante) también al log
            // The service process skips the Guardian wiring: it needs no elevation flag, no
            // service controller and no console writers.
            if (opciones.Orden == "run") return Correr(carpeta, log, textos);

            // The current process path becomes the service binPath through Crear.
            var g = new Guardian(carpeta, Environment.ProcessPath, new ServicioDeWindowsDelGuardian(),
                Maquina.Elevado(), log, textos, Console.Out, Console.Error);
            g.ConPortal = true;
            g.Eventos = new RegistroDeEventos(new EscritorDeWindows(), log, textos);
            g.ConOrigenDeEventos = true;
            g.Escuchas = new EscuchasDeWindows();
            switch (opciones.Orden)
            {
                case "install": return g.Instalar(opciones);
                case "remove": return g.Quitar();
                // Only "status" reaches the default, because Leer lets just install, remove,
                // status and run through.
                default: return g.Estado();
            }
        }

        private void Error(string texto) { _errores.WriteLine("[GOLEM] " + texto); }
        /// <summary>
        /// A null log is allowed; notes are then dropped.
        /// </summary>
        private void Nota(string texto) { if (_log != null) _log.Nota(texto); }

        /// <summary>
        /// Checks run from least to most invasive: credential, settings, elevation, existing
        /// service, then busy port. Nothing on disk or in the service manager changes until all of
        /// them pass. The slot is requested before the file is written because it is stored inside
        /// the cerradura, and a slot failure only adds a warning to a successful install.
        /// </summary>
        public int Instalar(OpcionesDelGuardian opciones)
        {
            Credencial credencial = Credencial.Leer(opciones.RutaDeLaCredencial, _textos);
            if (!credencial.Valida)
            {
                Error(_textos.T("guardian.credencial_rechazada", credencial.Motivo));
                // The console gets the localized reason, while the log gets the code, with the
                // detail in parentheses only when it is non-empty.
                Nota("guardian install rechazado: " + credencial.Codigo +
                    (string.IsNullOrEmpty(credencial.Detalle) ? "" : " (" + credencial.Detalle + ")"));
                return SALIDA_CREDENCIAL;
            }

            // The UTC timestamp uses the invariant culture so it reads the same on any locale; a
            // null public host is stored as empty.
            var cerradura = new Cerradura
            {
                Isv = credencial.Isv,
                InstaladaPor = credencial.Titular,
                Instalada = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Portal = opciones.Portal,
                Modo = opciones.Modo,
                Permitidas = opciones.Permitidas,
                SoloLectura = opciones.SoloLectura,
                MinutosDeInactividad = opciones.MinutosDeInactividad,
                MinutosDeCesion = opciones.MinutosDeCesion,
                Puerto = opciones.Puerto,
                SegundosDeSondeo = opciones.SegundosDeSondeo,
                HostPublico = opciones.HostPublico ?? "",
            };
            string porQue;
            // Validar returns null when the settings are fine, otherwise a code with the localized
            // reason in porQue; such a rejection exits with usage code 2, not 5.
            string codigo = cerradura.Validar(_textos, out porQue);
            if (codigo != null) { Error(porQue); Nota("guardian install rechazado: " + codigo); return SALIDA_USO; }

            // Elevation is checked after validation so a bad credential or setting is reported
            // even from an unelevated shell.
            if (!_elevado) { Error(_textos.T("guardian.sin_elevacion")); return SALIDA_ELEVACION; }
            // An existing service blocks install; it must be removed first.
            if (_servicio.Existe()) { Error(_textos.T("guardian.ya_instalado", SERVICIO)); return SALIDA_SERVICIO; }
            // Un puerto que ya lo usa otro programa hace que el servicio no arranque nunca.
            if (Escuchas != null && Escuchas.Ocupados().Contains(cerradura.Puerto))
            {
                Error(_textos.T("guardian.puerto_ocupado", cerradura.Puerto));
                Nota("guardian install rechazado: el puerto " + cerradura.Puerto + " esta ocupado");
                return SALIDA_SERVICIO;
            }

            // El portal primero: la ranura va dentro de la cerradura.
            string porQueSinRanura = null;
            // On success this fills Ranura and SecretoDpapi on the cerradura; otherwise the reason
            // is kept for the final warning.
            if (ConPortal) porQueSinRanura = RegistrarRanura(cerradura, opciones.RutaDeLaCredencial);

            string ruta = RutaDeLaCerradura;
            // A write failure returns before the service is created, so there is no service to
            // undo.
            try { cerradura.Escribir(ruta); }
            catch (Exception e)
            {
                Error(_textos.T("guardian.no_se_pudo_escribir", ruta, e.Message));
                return SALIDA_SERVICIO;
            }
            // Sin esto el servicio deja sus líneas solo en el log.
            if (ConOrigenDeEventos)
            {
                // Failing to register the event source is only logged and does not stop the
                // install.
                string fallo = EscritorDeWindows.RegistrarOrigen();
                if (fallo != null) Nota("no se pudo registrar el origen GolemGuardian del Visor de eventos: " + fallo);
            }
            string porQueFallo = _servicio.Crear(_exe);
            // Creation failed, so there is no service to stop: the rollback deletes only the
            // cerradura and the state files, keeping the certificate.
            if (porQueFallo != null) { Deshacer(ruta, false); Error(_textos.T("guardian.no_se_pudo_crear", porQueFallo)); Nota("guardian install fallido al registrar el servicio: " + porQueFallo); return SALIDA_SERVICIO; }
            porQueFallo = _servicio.Arrancar();
            if (porQueFallo != null)
            {
                // The service exists but did not start, so the rollback also stops and deletes it
                // and removes the certificate file. A slot the portal already issued is reported
                // as left behind.
                Deshacer(ruta, true);
                Error(_textos.T("guardian.no_arranco", porQueFallo, RutaDelLog()));
                if (!string.IsNullOrEmpty(cerradura.Ranura)) Error(_textos.T("guardian.ranura_huerfana", Cerradura.RanuraLegible(cerradura.Ranura)));
                Nota("guardian install fallido al arrancar el servicio: " + porQueFallo);
                return SALIDA_SERVICIO;
            }
            Nota("guardian instalado por " + credencial.Titular + " (credencial " + credencial.Id + ", ISV " +
                credencial.Isv + "), modo " + cerradura.Modo + ", allow " + ListaParaElLog(cerradura.Permitidas) +
                (cerradura.SoloLectura ? ", solo lectura" : "") + ", inactividad " + cerradura.MinutosDeInactividad + " min");
            _salida.WriteLine(_textos.T("guardian.instalado", SERVICIO, credencial.Isv, credencial.Titular, cerradura.Modo, ruta));
            // La identidad del guardián, la que firma los eventos.
            string huella = CertificadoDelGuardian.IdentidadGuardada(_carpeta);
            // An empty identity prints a pending notice instead of a fingerprint; the install
            // still succeeds.
            if (string.IsNullOrEmpty(huella)) _salida.WriteLine(_textos.T("guardian.identidad_pendiente"));
            else { _salida.WriteLine(_textos.T("guardian.identidad_instalada", huella)); Nota("identidad del guardian: " + huella); }
            // The install event is recorded even when the identity is empty.
            if (Eventos != null) Eventos.Instalado(credencial.Isv, credencial.Titular, cerradura.Modo, huella);
            if (ConPortal)
            {
                // The slot outcome is reported last; a failure is shown in red, but the exit code
                // stays 0.
                if (porQueSinRanura == null) _salida.WriteLine(_textos.T("guardian.ranura_registrada", Cerradura.RanuraLegible(cerradura.Ranura), cerradura.Portal));
                else EnRojo(_textos.T("guardian.sin_ranura_al_instalar", cerradura.Portal, porQueSinRanura));
            }
            return SALIDA_OK;
        }

        /// <summary>
        /// Saca la ranura en el portal y apunta el resultado en la cerradura.
        /// Devuelve null si la dio, o el motivo por el que no.
        /// </summary>
        public string RegistrarRanura(Cerradura cerradura, string rutaCred)
        {
            // Every exception, such as an unreadable credential file, a network error or a
            // protection failure, becomes its message, so callers never see a throw.
            try
            {
                // The credential file's whole trimmed content is sent as the token.
                string token = File.ReadAllText(rutaCred).Trim();
                RespuestaDelGuardian respuesta = new PortalDelGuardian(cerradura.Portal).Registrar(token);
                if (!respuesta.Ok())
                {
                    // A status of 0 yields only the message; otherwise it is prefixed, for example
                    // "HTTP 403 " followed by the message.
                    string porQue = respuesta.Estado == 0 ? respuesta.Mensaje : "HTTP " + respuesta.Estado + " " + respuesta.Mensaje;
                    Nota("guardian install sin ranura: el portal " + cerradura.Portal + " no la dio (" + porQue + ")");
                    return porQue;
                }
                string slot = respuesta.Campo("slot");
                string secreto = respuesta.Campo("secret");
                // Accepted only when the slot is exactly 8 characters that are all digits
                // (SoloDigitos leaves it unchanged) and the secret is non-empty; "1234567a" is
                // rejected.
                if (slot.Length != 8 || Cita.SoloDigitos(slot) != slot || secreto.Length == 0)
                {
                    Nota("guardian install sin ranura: el portal contesto algo que no es una ranura");
                    return "respuesta_rara";
                }
                // The cerradura changes only after validation, so a rejected reply leaves Ranura
                // and SecretoDpapi empty.
                cerradura.Ranura = slot;
                // The secret is stored as base64 of machine-scope DPAPI-protected UTF-8 bytes;
                // MontarSondeo reverses exactly this.
                cerradura.SecretoDpapi = Convert.ToBase64String(Dpapi.ProtegerParaLaMaquina(System.Text.Encoding.UTF8.GetBytes(secreto)));
                Nota("ranura " + Cerradura.RanuraLegible(slot) + " registrada en " + cerradura.Portal);
                return null;
            }
            catch (Exception e) { Nota("guardian install sin ranura: " + e.Message); return e.Message; }
        }

        /// <summary>
        /// Rollback for a failed install; conServicio is true only when the service was created.
        /// File errors are swallowed so every later step still runs.
        /// </summary>
        private void Deshacer(string ruta, bool conServicio)
        {
            if (conServicio) { _servicio.Parar(); _servicio.Borrar(); } // si el arranque falló, sí está
            try { if (File.Exists(ruta)) File.Delete(ruta); } catch (Exception) { }
            if (conServicio) { try { string p = CertificadoDelGuardian.Ruta(_carpeta); if (File.Exists(p)) File.Delete(p); } catch (Exception) { } }
            EstadoDelPortal.Borrar(_carpeta);
            EstadoDelArranque.Borrar(_carpeta);
            if (ConOrigenDeEventos) EscritorDeWindows.QuitarOrigen();
        }

        private string RutaDelLog()
        {
            // Without a log, messages point at the default log file name.
            return _log != null ? _log.Ruta : "golem-audit.log";
        }

        private string ListaParaElLog(List<string> lista)
        {
            // Null means no --allow was given; an empty list, as from "--allow ,", prints as an
            // empty string.
            if (lista == null) return "(todas)";
            return string.Join(",", lista);
        }

        /// <summary>
        /// Works from whatever is present: service, cerradura file, both or neither. Elevation is
        /// demanded only when there is a service, so a leftover cerradura alone can be deleted from
        /// an unelevated shell.
        /// </summary>
        public int Quitar()
        {
            string ruta = RutaDeLaCerradura;
            bool servicio = _servicio.Existe();
            bool fichero = File.Exists(ruta);
            // Nothing installed is a successful no-op.
            if (!servicio && !fichero) { _salida.WriteLine(_textos.T("guardian.nada_que_quitar")); return SALIDA_OK; }
            if (servicio && !_elevado) { Error(_textos.T("guardian.sin_elevacion_quitar")); return SALIDA_ELEVACION; }
            if (servicio)
            {
                // Borrar runs only if Parar succeeded; the first failure returns 5 and leaves all
                // files in place.
                string porQue = _servicio.Parar();
                if (porQue == null) porQue = _servicio.Borrar();
                if (porQue != null)
                {
                    Error(_textos.T("guardian.no_se_pudo_quitar", porQue));
                    Nota("guardian remove fallido: " + porQue);
                    return SALIDA_SERVICIO;
                }
            }
            // The certificate and state files are removed on a best-effort basis, even when no
            // cerradura file was found.
            try { string p = CertificadoDelGuardian.Ruta(_carpeta); if (File.Exists(p)) File.Delete(p); } catch (Exception) { }
            EstadoDelPortal.Borrar(_carpeta);
            EstadoDelArranque.Borrar(_carpeta);
            if (fichero)
            {
                // Only the cerradura deletion reports a file error, and it returns 5 even though
                // the service may already be gone.
                try { File.Delete(ruta); }
                catch (Exception e) { Error(_textos.T("guardian.no_se_pudo_quitar", ruta + ": " + e.Message)); Nota("guardian remove fallido al borrar la cerradura: " + e.Message); return SALIDA_SERVICIO; }
            }
            Nota("guardian quitado: " + (servicio ? "servicio borrado" : "sin servicio") + ", " +
                (fichero ? "cerradura borrada" : "sin cerradura"));
            if (Eventos != null) Eventos.Quitado();
            if (ConOrigenDeEventos) { string fallo = EscritorDeWindows.QuitarOrigen(); if (fallo != null) Nota("no se pudo quitar el origen GolemGuardian del Visor de eventos: " + fallo); }
            _salida.WriteLine(_textos.T("guardian.quitado"));
            return SALIDA_OK;
        }

        /// <summary>
        /// Prints the version, then the cerradura details, then the service state. It returns 6
        /// only for an existing but invalid cerradura; a missing file or service still returns 0.
        /// </summary>
        public int Estado()
        {
            _salida.WriteLine(_textos.T("guardian.status.version", Arranque.Version()));
            LecturaDeCerradura lectura = Cerradura.Leer(RutaDeLaCerradura, _textos);
            if (!lectura.Existe)
                _salida.WriteLine(_textos.T("guardian.status.sin_cerradura", RutaDeLaCerradura));
            else if (!lectura.Vale())
                _salida.WriteLine(_textos.T("guardian.status.cerradura_invalida", RutaDeLaCerradura, lectura.Motivo));
            else
            {
                Cerradura c = lectura.Cerradura;
                _salida.WriteLine(_textos.T("guardian.status.cerradura", RutaDeLaCerradura));
                _salida.WriteLine(_textos.T("guardian.status.isv", c.Isv, string.IsNullOrEmpty(c.NombreDelIsv) ? "" : " (" + c.NombreDelIsv + ")"));
                _salida.WriteLine(_textos.T("guardian.status.instalada", c.InstaladaPor, c.Instalada));
                _salida.WriteLine(_textos.T("guardian.status.modo", c.Modo, c.Portal));
                _salida.WriteLine(_textos.T("guardian.status.allow", c.Permitidas == null ? _textos.T("guardian.status.todas") : string.Join(", ", c.Permitidas), c.SoloLectura ? _textos.T("guardian.status.solo_lectura") : ""));
                _salida.WriteLine(_textos.T("guardian.status.inactividad", c.MinutosDeInactividad));
                _salida.WriteLine(c.MinutosDeCesion > 0 ? _textos.T("guardian.status.cesion", c.MinutosDeCesion) : _textos.T("guardian.status.sin_cesion"));
                string cert = CertificadoDelGuardian.HuellaGuardada(_carpeta);
                // The listening port, certificate and host apply only to direct mode.
                if (c.Modo == "direct")
                {
                    _salida.WriteLine(_textos.T("guardian.status.escucha", c.Puerto, string.IsNullOrEmpty(cert) ? _textos.T("guardian.status.sin_certificado") : cert));
                    _salida.WriteLine(_textos.T("guardian.status.host", c.HostDeLaLinea()));
                }
                string huella = CertificadoDelGuardian.IdentidadGuardada(_carpeta);
                _salida.WriteLine(_textos.T("guardian.status.identidad", string.IsNullOrEmpty(huella) ? _textos.T("guardian.status.sin_certificado") : huella));
                if (string.IsNullOrEmpty(c.Ranura)) EnRojo(_textos.T("guardian.status.sin_ranura"));
                else
                {
                    _salida.WriteLine(_textos.T("guardian.status.ranura", Cerradura.RanuraLegible(c.Ranura), c.SegundosDeSondeo));
                    // El estado de la línea con el portal lo escribe el proceso del servicio.
                    string detalle;
                    string portal = EstadoDelPortal.Leer(_carpeta, out detalle);
                    // EstadoDelPortal holds what the service process last saw; any value other
                    // than these two prints nothing.
                    if (portal == "secreto_rechazado") EnRojo(_textos.T("guardian.status.portal_401", detalle));
                    else if (portal == "sin_respuesta") _salida.WriteLine(_textos.T("guardian.status.portal_caido", detalle));
                }
            }

            string estado = _servicio.Estado();
            if (estado == null) _salida.WriteLine(_textos.T("guardian.status.sin_servicio", SERVICIO));
            else
            {
                _salida.WriteLine(_textos.T("guardian.status.servicio", SERVICIO, estado));
                // The last start failure is shown only when the service is not Running; OnStart
                // clears that record after a successful start.
                if (estado != "Running")
                {
                    // Arranca y muere en segundos: es el servicio el que sabe por qué.
                    string cuando;
                    string porQue = EstadoDelArranque.Leer(_carpeta, out cuando);
                    if (porQue != null) EnRojo(_textos.T("guardian.status.no_arranca", cuando, porQue));
                }
            }
            return lectura.Existe && !lectura.Vale() ? SALIDA_CERRADURA : SALIDA_OK;
        }

        private void EnRojo(string texto)
        {
            // Colour is used only on the real, unredirected console, so captured output gets plain
            // text with the "!! " prefix.
            bool color = _salida == Console.Out && !Console.IsOutputRedirected;
            if (color) Console.ForegroundColor = ConsoleColor.Red;
            _salida.WriteLine("!! " + texto);
            if (color) Console.ResetColor();
        }

        /// <summary>
        /// <c>golem guardian run</c>: el proceso del servicio. No verifica la
        /// credencial: eso ya lo hizo el instalador.
        /// </summary>
        private static int Correr(string carpeta, Auditoria log, Textos textos)
        {
            // Started from a console rather than by the service manager, the process refuses with
            // usage code 2.
            if (Environment.UserInteractive)
            {
                Console.Error.WriteLine("[GOLEM] " + textos.T("guardian.run_desde_consola"));
                return SALIDA_USO;
            }
            var servicio = new ServicioGuardian(carpeta, log, textos);
            try { ServicioGuardian.Run(servicio); }
            catch (Exception e)
            {
                // If Run throws, the code OnStart set in ExitCode is returned, or
                // SALIDA_ARRANQUE_FALLIDO when it is still 0.
                log.Nota("guardian: el arranque fallido termina el proceso con " + servicio.ExitCode + " (" + e.Message + ")");
                return servicio.ExitCode != 0 ? servicio.ExitCode : ServicioGuardian.SALIDA_ARRANQUE_FALLIDO;
            }
            return servicio.ExitCode;
        }
    }
}
