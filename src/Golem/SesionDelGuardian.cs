using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Golem
{
    /// <summary>La sesión viva del guardián, su cola de espera y las caídas recordadas.</summary>
    public class SesionDelGuardian
    {
        private VigenciaDelGuardian _vigente;
        private readonly object _candado;
        private Auditoria _log;
        private int _minutos;

        /// <summary>Lo que dura el derecho de relevo tras una cesión.</summary>
        public const int MINUTOS_DEL_RELEVO = 10;



        /// <summary>Lo que el resumen dice de cada caída.</summary>
        public const string MOTIVO_INACTIVIDAD = "idle timeout";
        public const string MOTIVO_SUSTITUIDA = "replaced by a new knock from the same technician";
        public const string MOTIVO_SIN_TUNEL = "the tunnel could not be opened";
        public const string MOTIVO_SIN_RESPUESTA = "the answer to the knock could not be encrypted";
        public const string MOTIVO_NO_ESCUCHA = "the guardian did not start listening";
        public const string MOTIVO_SERVICIO_PARADO = "the service is stopping";
        public const string MOTIVO_FIN_DE_MCP = "closed by the technician (MCP session ended)";

        /// <summary>Cuántas caídas se recuerdan, y durante cuánto.</summary>
        public const int CIERRES_RECORDADOS = 8;
        public const int MINUTOS_DEL_RECUERDO = 30;

        /// <summary>El comienzo del motivo cuando la sesión pasa a otro.</summary>
        public const string MOTIVO_CEDIDA = "yielded to ";
        public const string MOTIVO_RELEVADA = "taken over by ";

        /// <summary>Lo que se hace al cerrarse la sesión.</summary>
        public Action AlCerrar { get; set; }

        /// <summary>A quién va el aviso si la sesión se cae.</summary>
        public RegistroDeEventos Eventos { get; set; }

        /// <summary>Los jobs pendientes; el reloj de cada vigencia también los usa.</summary>
        public Pendientes Pendientes { get; set; }

        /// <summary>La cola de espera: quién aguarda a que la sesión quede libre.</summary>
        public ColaDeEspera Cola { get; private set; }

        /// <summary>Los mensajes a esperantes y al titular.</summary>
        public BuzonDelGuardian Buzon { get; private set; }

        /// <summary>El plazo que cada vigencia pasa a su reloj, si es mayor que cero.</summary>
        public int SegundosDePlazo { get; set; }

        /// <summary>Cada cuánto barre el reloj.</summary>
        public int SegundosDeBarrido { get; set; }

        /// <summary>Lo que la sesión puede quedar sin peticiones antes de cederse a la cola: 0 apaga la cesión.</summary>
        public int SegundosDeCesion { get; set; }

        /// <summary>La última cesión, para reconocer el relevo de quien la recibió.</summary>
        public CesionDelGuardian UltimaCesion { get; private set; }

        /// <summary>Las caídas recordadas, la más reciente primero.</summary>
        private List<CierreRecordado> _cerradas = new List<CierreRecordado>();

        public SesionDelGuardian(Auditoria log, int minutos)
        {
            _candado = new object();
            _log = log;
            _minutos = minutos;
            _vigente = null;
            Cola = new ColaDeEspera();
            Cola.AlCaducar = delegate (EsperanteDelGuardian e) { AnotarCaducado(e); };
            Buzon = new BuzonDelGuardian();
            SegundosDeCesion = 300;
        }

        /// <summary>Anota que un esperante cayó de la cola por caducar.</summary>
        private void AnotarCaducado(EsperanteDelGuardian e)
        {
            if (_log != null)
            {
                _log.Nota("queue: " + e.Titular + " left the queue: " + ColaDeEspera.MINUTOS + " min without a knock");
            }
        }

        /// <summary>La cesión que esta huella recibió hace menos de <c>MINUTOS_DEL_RELEVO</c> minutos, o null.</summary>
        public CesionDelGuardian RelevoPara(string huella, DateTimeOffset ahora)
        {
            // The field is copied once so that the three checks all see the same cesión even if
            // another thread replaces it.
            CesionDelGuardian cesion = UltimaCesion;
            if (cesion != null
                && string.Equals(cesion.HuellaDeA, huella, StringComparison.Ordinal)
                && (ahora - cesion.Cuando).TotalMinutes < MINUTOS_DEL_RELEVO)
            {
                return cesion;
            }
            return null;
        }

        /// <summary>Lo mismo, atómico, y consumiendo la cesión: un segundo relevo ya no la encuentra.</summary>
        public CesionDelGuardian TomarRelevo(string huella, DateTimeOffset ahora)
        {
            lock (_candado)
            {
                CesionDelGuardian cesion = RelevoPara(huella, ahora);
                if (cesion != null)
                {
                    // Cleared under the lock so two concurrent takeovers by the same fingerprint
                    // cannot both succeed.
                    UltimaCesion = null;
                }
                return cesion;
            }
        }

        /// <summary>Añade al resultado la cola (<c>waiting</c>) y las notas del titular (<c>notes</c>): dentro del JSON del primer texto de <c>content</c> si lo hay; si no, como un texto más en <c>content</c>.</summary>
        public JsonNode ConEspera(JsonNode resultado)
        {
            try
            {
                // Everything in here is best-effort: any failure returns the result untouched, so
                // piggybacked queue data can never break the tool reply.
                VigenciaDelGuardian vigente = _vigente;
                if (resultado == null || vigente == null)
                {
                    return resultado;
                }
                JsonArray content = resultado["content"] as JsonArray;
                if (content == null)
                {
                    return resultado;
                }
                JsonObject añadido = new JsonObject();
                DateTimeOffset ahora = DateTimeOffset.UtcNow;
                List<EsperanteDelGuardian> lista = Cola.Lista(ahora);
                if (lista.Count > 0)
                {
                    añadido.Add("waiting", Esperan(lista, ahora));
                }
                // Taking the notes removes them from the mailbox, so each note reaches the holder
                // in exactly one result.
                List<NotaDelGuardian> notas = Buzon.TomarNotas(BuzonDelGuardian.ClaveDelTitular(vigente.Id));
                if (notas.Count > 0)
                {
                    JsonArray cobradas = new JsonArray();
                    foreach (NotaDelGuardian nota in notas)
                    {
                        cobradas.Add(nota.ParaFuera());
                    }
                    añadido.Add("notes", cobradas);
                }
                if (añadido.Count == 0)
                {
                    return resultado;
                }
                // When the first text item is a JSON object, the fields are merged into it;
                // otherwise, including when it fails to parse, they travel as a separate text
                // item.
                if (content.Count > 0 && content[0]["type"] != null && content[0]["type"].ToString() == "text")
                {
                    JsonObject texto;
                    try
                    {
                        texto = JsonNode.Parse(content[0]["text"].GetValue<string>()) as JsonObject;
                    }
                    catch (Exception)
                    {
                        texto = null;
                    }
                    if (texto != null)
                    {
                        foreach (string campo in new string[] { "waiting", "notes" })
                        {
                            if (añadido[campo] != null)
                            {
                                // DeepClone is needed because a JsonNode can have only one parent,
                                // and añadido still owns the original.
                                texto[campo] = añadido[campo].DeepClone();
                            }
                        }
                        content[0]["text"] = JsonValue.Create(texto.ToJsonString());
                        return resultado;
                    }
                }
                JsonObject aviso = new JsonObject();
                aviso.Add("type", JsonValue.Create("text"));
                aviso.Add("text", JsonValue.Create(añadido.ToJsonString()));
                content.Add(aviso);
                return resultado;
            }
            catch (Exception)
            {
                return resultado;
            }
        }

        /// <summary>La cola en la forma de <c>waiting</c>, contada desde ahora.</summary>
        public static JsonArray Esperan(List<EsperanteDelGuardian> lista)
        {
            return Esperan(lista, DateTimeOffset.UtcNow);
        }

        /// <summary>Cada esperante con su técnico, desde cuándo espera, su id, su <c>session_ref</c> y cuánto lleva en silencio (<c>last_seen_s</c>).</summary>
        public static JsonArray Esperan(List<EsperanteDelGuardian> lista, DateTimeOffset ahora)
        {
            JsonArray espera = new JsonArray();
            foreach (EsperanteDelGuardian e in lista)
            {
                JsonObject uno = new JsonObject();
                uno.Add("technician", JsonValue.Create(e.Titular));
                uno.Add("since", JsonValue.Create(BuzonDelGuardian.Iso(e.Desde)));
                uno.Add("id", JsonValue.Create(e.Id));
                uno.Add("session_ref", e.SessionRef == null ? null : JsonValue.Create(e.SessionRef));
                uno.Add("last_seen_s", JsonValue.Create(e.SegundosSinSenal(ahora)));
                espera.Add(uno);
            }
            return espera;
        }

        /// <summary>Apunta en la cola a quien pide turno.</summary>
        public EsperanteDelGuardian Apuntar(string huella, string titular, string sessionRef, DateTimeOffset ahora)
        {
            return Apuntar(huella, titular, sessionRef, ahora, true);
        }

        /// <summary>Lo mismo, diciendo si espera turno; si entra alguien nuevo en la cola, el titular recibe el aviso <c>waiting</c>.</summary>
        public EsperanteDelGuardian Apuntar(string huella, string titular, string sessionRef, DateTimeOffset ahora, bool espera)
        {
            bool entra;
            // Read before Cola.Apuntar changes the queue, so the log below can tell a waiter who
            // drops out from one who was never queued.
            bool yaHabiaEsperado = Cola.Posicion(huella, ahora) > 0;
            EsperanteDelGuardian esperante = Cola.Apuntar(huella, titular, sessionRef, ahora, espera, out entra);
            Buzon.Registrar(esperante);
            VigenciaDelGuardian vigente = _vigente;
            // Only a newcomer to the queue makes the holder hear a "waiting" notice; a repeat
            // knock from someone already queued stays silent.
            if (entra && vigente != null)
            {
                JsonObject aviso = new JsonObject();
                aviso.Add("type", JsonValue.Create("waiting"));
                aviso.Add("waiting", Esperan(Cola.Lista(ahora), ahora));
                Buzon.Avisar(BuzonDelGuardian.ClaveDelTitular(vigente.Id), aviso);
            }
            if (_log != null)
            {
                if (entra)
                {
                    _log.Nota("queue: " + titular + " is waiting for the session (#" + Cola.Posicion(huella, ahora) + " of " + Cola.Cuantos(ahora) + ")");
                }
                else if (yaHabiaEsperado && !espera)
                {
                    _log.Nota("queue: " + titular + " knocked without waiting and left the queue (" + Cola.Cuantos(ahora) + " still waiting)");
                }
                else if (!yaHabiaEsperado && !espera)
                {
                    _log.Nota("queue: " + titular + " knocked without waiting; not queued, and the holder is not told");
                }
            }
            return esperante;
        }

        /// <summary>Quién lee el buzón con este token: el titular de la vigente o un esperante, o null.</summary>
        public LectorDelBuzon Lector(string presentado, DateTimeOffset ahora)
        {
            if (string.IsNullOrEmpty(presentado))
            {
                return null;
            }
            VigenciaDelGuardian vigente = _vigente;
            if (vigente != null && vigente.Secreto.Coincide(presentado))
            {
                LectorDelBuzon lector = new LectorDelBuzon();
                lector.Clave = BuzonDelGuardian.ClaveDelTitular(vigente.Id);
                lector.Titular = vigente.Titular;
                lector.Id = vigente.Id;
                lector.EsTitular = true;
                return lector;
            }
            EsperanteDelGuardian espera = Buzon.EsperantePorToken(presentado, ahora);
            if (espera != null)
            {
                espera.Visto = ahora;
                LectorDelBuzon lector = new LectorDelBuzon();
                lector.Clave = BuzonDelGuardian.ClaveDelEsperante(espera.Id);
                lector.Titular = espera.Titular;
                lector.Id = espera.Id;
                lector.EsTitular = false;
                return lector;
            }
            return null;
        }

        /// <summary>Una nota de uno al otro: el titular escribe a un esperante (<paramref name="para"/> = su id, o vacío para el primero); un esperante, al titular (<paramref name="para"/> vacío o "holder").</summary>
        public ResultadoDeNota DejarNota(LectorDelBuzon lector, string para, string texto, DateTimeOffset ahora)
        {
            ResultadoDeNota resultado = new ResultadoDeNota();
            if (string.IsNullOrWhiteSpace(texto))
            {
                resultado.Estado = 400;
                resultado.Error = BuzonDelGuardian.ERROR_SIN_TEXTO;
                return resultado;
            }
            // The limit counts UTF-8 bytes, not characters: 2048 bytes can be as few as 512
            // four-byte characters.
            if (Encoding.UTF8.GetByteCount(texto) > BuzonDelGuardian.TOPE_TEXTO)
            {
                resultado.Estado = 413;
                resultado.Error = BuzonDelGuardian.ERROR_GRANDE;
                return resultado;
            }
            string clave = null;
            VigenciaDelGuardian vigente = _vigente;
            if (lector.EsTitular)
            {
                if (vigente != null && vigente.Id == lector.Id)
                {
                    EsperanteDelGuardian esperante;
                    if (string.IsNullOrWhiteSpace(para))
                    {
                        // With no recipient named, the holder writes to the first waiter who is
                        // waiting their turn, and falls back to anyone in the queue.
                        esperante = Cola.Primero(ahora);
                        if (esperante == null)
                        {
                            List<EsperanteDelGuardian> lista = Cola.Todos(ahora);
                            if (lista.Count > 0)
                            {
                                esperante = lista[0];
                            }
                        }
                    }
                    else
                    {
                        esperante = Cola.PorId(para.Trim(), ahora);
                    }
                    if (esperante != null)
                    {
                        clave = BuzonDelGuardian.ClaveDelEsperante(esperante.Id);
                    }
                }
            }
            else if (vigente != null && (string.IsNullOrWhiteSpace(para) || para.Trim() == BuzonDelGuardian.PARA_TITULAR) && Cola.PorId(lector.Id, ahora) != null)
            {
                clave = BuzonDelGuardian.ClaveDelTitular(vigente.Id);
            }
            if (clave == null)
            {
                resultado.Estado = 404;
                resultado.Error = BuzonDelGuardian.ERROR_DESTINATARIO;
                return resultado;
            }
            // The cap counts the sender's own undelivered notes, 20 at most, whoever they went to.
            if (Buzon.PendientesDe(lector.Clave) >= BuzonDelGuardian.TOPE_PENDIENTES)
            {
                resultado.Estado = 429;
                resultado.Error = BuzonDelGuardian.ERROR_DEMASIADAS;
                return resultado;
            }
            NotaDelGuardian nota = new NotaDelGuardian();
            nota.Id = BuzonDelGuardian.IdNuevo();
            nota.De = lector.Titular;
            nota.DeId = lector.Id;
            nota.Hora = ahora;
            nota.Texto = texto;
            nota.Emisor = lector.Clave;
            Buzon.Dejar(clave, nota);
            if (_log != null)
            {
                _log.Nota("nota de " + lector.Titular + (lector.EsTitular ? " (titular)" : " (en espera)") + " para " + clave + ", " + Encoding.UTF8.GetByteCount(texto) + " bytes");
            }
            resultado.Estado = 202;
            resultado.Nota = nota;
            return resultado;
        }

        /// <summary>Hay sesión.</summary>
        public bool Viva()
        {
            return _vigente != null;
        }

        /// <summary>El reloj de la sesión viva, o null.</summary>
        public Reloj RelojVivo()
        {
            VigenciaDelGuardian vigente = _vigente;
            return vigente == null ? null : vigente.Reloj;
        }

        /// <summary>El identificador de la sesión viva, o null.</summary>
        public string IdViva()
        {
            VigenciaDelGuardian vigente = _vigente;
            return vigente == null ? null : vigente.Id;
        }

        /// <summary>La vigencia viva, o null.</summary>
        public VigenciaDelGuardian VigenteAhora()
        {
            return _vigente;
        }

        /// <summary>Huella del titular de la sesión viva, o null.</summary>
        public string HuellaViva()
        {
            VigenciaDelGuardian vigente = _vigente;
            return vigente == null ? null : vigente.Huella;
        }

        /// <summary>Abre una sesión nueva; si ya había una, la cierra como sustituida.</summary>
        public Secreto Abrir(string huella, string titular)
        {
            return Abrir(huella, titular, null);
        }

        /// <summary>Lo mismo, con el sessionRef del nudo.</summary>
        public Secreto Abrir(string huella, string titular, string sessionRef)
        {
            lock (_candado)
            {
                if (_vigente != null)
                {
                    // The old session is closed under the same lock, so its waiters are told and
                    // the queue is emptied before the new holder appears.
                    CerrarSinCandado(MOTIVO_SUSTITUIDA, null);
                }
                VigenciaDelGuardian v = new VigenciaDelGuardian();
                v.Secreto = Secreto.Nuevo();
                v.Huella = huella;
                v.Titular = titular;
                v.Cancelar = new CancellationTokenSource();
                // 4 random bytes give an 8-character hex id, for example "1A2B3C4D"; it only keys
                // the holder's mailbox and events, while the secret does the authenticating.
                v.Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
                v.Abierta = DateTimeOffset.UtcNow;
                v.SessionRef = sessionRef;
                Apagado apagado = new Apagado(null);
                // The idle timeout closes only this vigencia; if a newer one has taken its place,
                // the callback is ignored.
                apagado.AlApagar(delegate { CerrarSi(v, MOTIVO_INACTIVIDAD); });
                v.Reloj = new Reloj(_minutos, apagado);
                v.Reloj.Pendientes = this.Pendientes;
                v.Reloj.Log = _log;
                if (SegundosDePlazo > 0)
                {
                    v.Reloj.SegundosDePlazo = SegundosDePlazo;
                }
                if (SegundosDeBarrido > 0)
                {
                    v.Reloj.SegundosDeBarrido = SegundosDeBarrido;
                }
                v.Reloj.SegundosDeCesion = SegundosDeCesion;
                // The check runs against the queue at each sweep, with a liveness window taken
                // from SegundosDeCesion, so a waiter who stopped polling does not keep the session
                // from closing on idle.
                v.Reloj.HayCola = delegate { return Cola.HayVivos(DateTimeOffset.UtcNow, ColaDeEspera.VentanaDeVida(SegundosDeCesion)); };
                // Both delegates capture this vigencia, not the field; Ceder and CerrarSi compare
                // it with _vigente so a late timer from a replaced session does nothing.
                v.Reloj.AlCeder = delegate { return Ceder(v); };
                // Published before the timer starts, so a tick that fires at once already finds
                // this session as the current one.
                _vigente = v;
                v.Reloj.VigilarAsync(v.Cancelar.Token);
                if (_log != null)
                {
                    _log.Nota("sesion de " + titular + " abierta (huella " + huella + ", token " + v.Secreto.Prefijo() + "...)");
                }
                return v.Secreto;
            }
        }

        /// <summary>El cerrojo: si el token es el de la vigente, da paso y refresca el reloj (es tráfico).</summary>
        public bool Admitir(string presentado)
        {
            VigenciaDelGuardian v = _vigente;
            if (v == null || !v.Secreto.Coincide(presentado))
            {
                return false;
            }
            // Marking the timer here counts as activity, which resets both the idle close and the
            // yield countdown; EsLaVigente checks without touching it.
            v.Reloj.Marcar();
            return true;
        }

        /// <summary>Reconoce al titular sin tocar el reloj.</summary>
        public bool EsLaVigente(string presentado)
        {
            VigenciaDelGuardian v = _vigente;
            return v != null && v.Secreto.Coincide(presentado);
        }

        /// <summary>Cierre con confirmación: si el que picó es el titular, se cierra y se devuelve true; si no, false.</summary>
        public bool CerrarSiEs(string presentado, string motivo)
        {
            lock (_candado)
            {
                VigenciaDelGuardian v = _vigente;
                if (v == null || !v.Secreto.Coincide(presentado))
                {
                    return false;
                }
                CerrarSinCandado(motivo, null);
                return true;
            }
        }

        /// <summary>¿Es el token de una sesión que se cerró hace poco? El motivo lo da <see cref="PorQueSeCerro"/>.</summary>
        public bool EraDeLaUltimaCerrada(string presentado)
        {
            return PorQueSeCerro(presentado, DateTimeOffset.UtcNow) != null;
        }

        /// <summary>La caída recordada de este token, de hace menos de <c>MINUTOS_DEL_RECUERDO</c> minutos, o null.</summary>
        public CierreRecordado PorQueSeCerro(string presentado, DateTimeOffset ahora)
        {
            if (string.IsNullOrEmpty(presentado))
            {
                return null;
            }
            // _cerradas is locked on its own so that token lookups do not contend with _candado.
            lock (_cerradas)
            {
                foreach (CierreRecordado c in _cerradas)
                {
                    // The stored secret is compared rather than the id, so a closed token can say
                    // why it stopped working for up to 30 minutes.
                    if ((ahora - c.Cuando).TotalMinutes < MINUTOS_DEL_RECUERDO && c.Secreto.Coincide(presentado))
                    {
                        return c;
                    }
                }
            }
            return null;
        }

        private void Recordar(VigenciaDelGuardian v, string motivo)
        {
            CierreRecordado c = new CierreRecordado();
            c.Secreto = v.Secreto;
            c.Motivo = motivo ?? "";
            c.Cuando = DateTimeOffset.UtcNow;
            lock (_cerradas)
            {
                _cerradas.Insert(0, c);
                // The newest closure sits at the front; once there are more than 8, the oldest
                // falls off the end.
                if (_cerradas.Count > CIERRES_RECORDADOS)
                {
                    _cerradas.RemoveAt(_cerradas.Count - 1);
                }
            }
        }

        /// <summary>Cierra la sesión viva con este motivo.</summary>
        public void Cerrar(string motivo)
        {
            lock (_candado)
            {
                CerrarSinCandado(motivo, null);
            }
        }

        /// <summary>Lo llama el reloj al cumplirse el plazo de actividad: si hay quien esté en la cola con vida, se cede al primero en vez del cierre.</summary>
        private bool Ceder(VigenciaDelGuardian v)
        {
            lock (_candado)
            {
                // Si la vigente ya es otra, no hay nada que ceder.
                if (!object.ReferenceEquals(_vigente, v))
                {
                    return false;
                }
                DateTimeOffset ahora = DateTimeOffset.UtcNow;
                EsperanteDelGuardian primero = Cola.PrimeroVivo(ahora, ColaDeEspera.VentanaDeVida(SegundosDeCesion));
                if (primero == null)
                {
                    return false;
                }
                CederSinCandado(v, primero, ahora);
                return true;
            }
        }

        /// <summary>Cede la sesión al que pica, esperando turno.</summary>
        public bool CederAlQueToca(string huella, string titular, string sessionRef, DateTimeOffset ahora)
        {
            return CederAlQueToca(huella, titular, sessionRef, ahora, true);
        }

        /// <summary>True si no hay sesión o es del que pica. Si la vigente lleva <c>SegundosDeCesion</c> sin peticiones, se apunta al que pica y se le cede: esperando turno, solo si es el primero vivo de la cola; sin esperar, solo si en la cola no hay nadie vivo.</summary>
        public bool CederAlQueToca(string huella, string titular, string sessionRef, DateTimeOffset ahora, bool espera)
        {
            lock (_candado)
            {
                VigenciaDelGuardian vigente = _vigente;
                if (vigente == null || string.Equals(vigente.Huella, huella, StringComparison.Ordinal))
                {
                    return true;
                }
                // Zero turns yielding off. Otherwise the holder keeps the session until the timer
                // reports SegundosDeCesion seconds with no requests.
                if (SegundosDeCesion <= 0 || vigente.Reloj == null || vigente.Reloj.SegundosQuieto() < SegundosDeCesion)
                {
                    return false;
                }
                EsperanteDelGuardian esperante = Apuntar(huella, titular, sessionRef, ahora, espera);
                // Read after Apuntar so that a knocker who has just been queued can be the first
                // one alive.
                EsperanteDelGuardian primero = Cola.PrimeroVivo(ahora, ColaDeEspera.VentanaDeVida(SegundosDeCesion));
                if (esperante == null)
                {
                    return false;
                }
                if (espera)
                {
                    if (primero == null || !object.ReferenceEquals(primero, esperante))
                    {
                        return false;
                    }
                }
                else if (primero != null)
                {
                    return false;
                }
                CederSinCandado(vigente, esperante, ahora, espera);
                return true;
            }
        }

        /// <summary>La sustitución ya decidida: anotar la cesión y cerrar con su motivo.</summary>
        private void CederSinCandado(VigenciaDelGuardian v, EsperanteDelGuardian primero, DateTimeOffset ahora)
        {
            CederSinCandado(v, primero, ahora, true);
        }

        private void CederSinCandado(VigenciaDelGuardian v, EsperanteDelGuardian primero, DateTimeOffset ahora, bool esperaba)
        {
            int jobsMatados = 0;
            try
            {
                if (Pendientes != null)
                {
                    // Counted before the close, which cancels the session; a failed count is
                    // logged as 0 jobs.
                    jobsMatados = Pendientes.JobsVivos().Count;
                }
            }
            catch (Exception)
            {
            }
            CesionDelGuardian cesion = new CesionDelGuardian();
            cesion.De = v.Titular;
            cesion.A = primero.Titular;
            cesion.HuellaDeA = primero.Huella;
            cesion.Cuando = ahora;
            cesion.JobsMatados = jobsMatados;
            // Recorded before the close, so that the receiver's next knock finds its takeover
            // right already in place.
            UltimaCesion = cesion;
            if (_log != null)
            {
                int quieto = 0;
                if (v.Reloj != null)
                {
                    quieto = v.Reloj.SegundosQuieto();
                }
                if (esperaba)
                {
                    _log.Nota("sesion de " + v.Titular + " cedida a " + primero.Titular + " tras " + quieto + " s sin peticiones; jobs matados: " + jobsMatados);
                }
                else
                {
                    _log.Nota("sesion de " + v.Titular + " relevada por " + primero.Titular + ", que toco sin esperar turno y sin nadie en la cola, tras " + quieto + " s sin peticiones; jobs matados: " + jobsMatados);
                }
            }
            CerrarSinCandado((esperaba ? MOTIVO_CEDIDA : MOTIVO_RELEVADA) + primero.Titular, primero);
        }

        /// <summary>El aviso a cada esperante al caer la vigencia: cedida, <c>session_yielded</c> con a quién (<c>to</c>, <c>to_id</c>, <c>to_you</c>); cerrada sin más, <c>session_released</c> con el titular y el motivo.</summary>
        private void AvisarDelCierre(VigenciaDelGuardian v, string motivo, EsperanteDelGuardian cedidaA)
        {
            DateTimeOffset ahora = DateTimeOffset.UtcNow;
            foreach (EsperanteDelGuardian esperante in Cola.Todos(ahora))
            {
                JsonObject aviso = new JsonObject();
                if (cedidaA != null)
                {
                    aviso.Add("type", JsonValue.Create("session_yielded"));
                    aviso.Add("from", JsonValue.Create(v.Titular));
                    aviso.Add("to", JsonValue.Create(cedidaA.Titular));
                    aviso.Add("to_id", JsonValue.Create(cedidaA.Id));
                    // Every waiter gets a notice; only the one who received the session sees
                    // to_you as true.
                    aviso.Add("to_you", JsonValue.Create(object.ReferenceEquals(esperante, cedidaA)));
                }
                else
                {
                    aviso.Add("type", JsonValue.Create("session_released"));
                    aviso.Add("holder", JsonValue.Create(v.Titular));
                    aviso.Add("reason", JsonValue.Create(motivo ?? ""));
                }
                Buzon.Avisar(BuzonDelGuardian.ClaveDelEsperante(esperante.Id), aviso);
            }
            // El buzón del titular se olvida con su sesión.
            Buzon.Olvidar(BuzonDelGuardian.ClaveDelTitular(v.Id));
        }

        private void CerrarSi(VigenciaDelGuardian v, string motivo)
        {
            lock (_candado)
            {
                if (object.ReferenceEquals(_vigente, v))
                {
                    CerrarSinCandado(motivo, null);
                }
            }
        }

        private void CerrarSinCandado(string motivo, EsperanteDelGuardian cedidaA)
        {
            VigenciaDelGuardian v = _vigente;
            if (v == null)
            {
                return;
            }
            // Cleared first and inside the caller's lock, so anything that runs later in this
            // method, or on another thread, already sees no session.
            _vigente = null;
            Recordar(v, motivo ?? "");
            try
            {
                // A failure while notifying is only logged, so the queue is still emptied and the
                // session still cancelled.
                AvisarDelCierre(v, motivo, cedidaA);
            }
            catch (Exception err)
            {
                if (_log != null)
                {
                    _log.Nota("al avisar del cierre a la cola fallo algo: " + err.Message);
                }
            }
            if (_log != null)
            {
                int cuantos = Cola.Cuantos(DateTimeOffset.UtcNow);
                if (cuantos > 0)
                {
                    _log.Nota("queue: emptied with the session (" + cuantos + " waiting); nothing is reserved, whoever knocks first gets in");
                }
            }
            // The queue does not outlive its session: after any close, the next knock gets in with
            // no reservation.
            Cola.Vaciar();
            try
            {
                v.Cancelar.Cancel();
            }
            catch (Exception)
            {
            }
            try
            {
                if (AlCerrar != null)
                {
                    AlCerrar();
                }
            }
            catch (Exception err)
            {
                if (_log != null)
                {
                    _log.Nota("al cerrar la sesion fallo algo: " + err.Message);
                }
            }
            if (_log != null)
            {
                _log.Nota("sesion de " + v.Titular + " cerrada por " + motivo + "; el guardian sigue escuchando");
            }
            if (this.Eventos != null)
            {
                // Called outside any try, so an exception here reaches the caller after the close
                // has already happened.
                this.Eventos.SesionCerrada(v.Id, motivo);
            }
        }
    }
}
