using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Golem;

namespace Golem
{
    // La puerta del invitado (el punto 3 de docs/seguridad.md): empieza la
    // sesion remota con el toque de la credencial de un tecnico del ISV, y
    // pasa a exigir Authorization Bearer con el token que te dan. POST
    // /guardian/toque es la unica puerta sin token. Aqui vive el toque y la
    // respuesta cifrada; las rutas y el token de cada sesion, en MotorWeb.
    //
    // El toque es un JSON { v, credential, pubkey, nonce, ts, sig }. La
    // credencial y el ISV los declara el golem-client con el que se toca,
    // como el id_solicitante de /buho/invocar: el borde se guarda quien,
    // no prueba nada, porque no esta en el camino del agente. HTTPS es lo que
    // identifica al broker (por eso el comprador tiene que mirar a quien
    // entrega su guardian.srv que es de verdad). sig = ECDSA P-256 de
    // "<credential>|<nonce>|<ts>" con la misma clave que va en el DER. El
    // nonce se apunta diez minutos, mas que la ventana del plazo de ts: un
    // nonce repetido se rechaza antes de mirar su firma.
    //
    // Si manda otro, la credencial valida y dentro de plazo lo empuja a la
    // cola: detalle de la sesion y el tiempo que queda, con toque_ocupado.
    // Los distintos motivos de rechazo valen lo que su mensaje: el
    // diagnostico cuesta menos que la seguridad que se perderia no dandolos.
    //
    // Nunca se devuelve el token en claro: va cifrado con la clave que el
    // tecnico acaba de mandar (ECDH P-256 + HKDF-SHA256, util/lista.md).
    public class PuertaDelGuardian
    {
        public const string RUTA = "/guardian/toque";
        public const string RUTA_CERRAR = "/guardian/close"; // el dueño corta la sesion desde el portal: body {} = la del toque, {"session_id"} situa la que se esta viendo
        public const string RUTA_NOTAS = "/guardian/notes";  // el dueño anota en una sesion (body {"by", "text"}, session_id a lo que se esta viendo), con o sin su sesion activa
        public const string RUTA_SESION = "/guardian/session"; // el dueño de una sesion manual abre y cierra el puerto que da el broker (portal_open, portal_close)
        public const string RUTA_EVENTOS = "/guardian/events"; // los planos que el golem-client manda de vuelta (POST), y la conversacion del portal de la sesion (GET)
        public const int TOPE_SESSION_REF = 128;
        public const int VERSION_DEL_TOQUE = 1;
        public const int SEGUNDOS_DE_PLAZO = 120;
        public const int SEGUNDOS_EN_EL_PORTAL = 120; // el plazo de mas que tiene el toque que llega por el portal
        public const int MINUTOS_DE_NONCE = 10;
        public const int BYTES_DE_NONCE = 16;
        public const string INFO_HKDF = "golem-guardian-v1";
        // OID de curva P-256: el OID del SubjectPublicKeyInfo de la CLAVE (como
        // el 2.5.29.17 del SAN de hardware.cs: ahi el OID es de la extension,
        // aqui es el del AlgorithmIdentifier que va en la clave publica).
        public const string OID_P256 = "1.2.840.10045.3.1.7";
        public const int TOPE_CUERPO = 16384; // un referencia de sesion bien avisado cabe sobrado; mas es un valor que no es

        public const string FORMA = "toque_forma";                 // JSON roto, faltan campos, nonce de otro tamano, versión que no se entiende
        public const string ISV_NO_CASA = "toque_isv_no_casa";     // la cerradura es de otra empresa
        public const string HUELLA_NO_CASA = "toque_huella_no_casa"; // la credencial se dio para otra clave
        public const string FUERA_DE_PLAZO = "toque_fuera_de_plazo"; // adelantada o vieja: el ts y el reloj de aqui difieren
        public const string REPETIDO = "toque_repetido";           // el nonce ya se uso (ventana de diez minutos)
        public const string FIRMA = "toque_firma";                 // la firma no casa con la del DER
        public const string OCUPADO = "toque_ocupado";             // otra sesion abierta sigue y no cede
        public const string SIN_RESPUESTA = "guardian_answer_failed"; // el toque es bueno y la sesion se abrio, pero su respuesta no se pudo cifrar
        private Cerradura _cerradura;
        private SesionDelGuardian _sesion;
        private Auditoria _log;
        private Textos _textos;
        /// <summary>
        /// Only touched under _candado, in Tocar and Purgar.
        /// </summary>
        private Dictionary<string, DateTimeOffset> _vistos; // nonces de los toques aceptados, con cuando: una grabacion de uno no se acepta dos veces
        private object _candado;
        public const int TOPE_PENDIENTES = 256;
        public const int TOPE_IDS = 20;
        public Func<string> BaseDeEventos { get; set; } // el links.events del registro de planos (vacio si no ha hecho ese POST)
        /// <summary>
        /// Cifrador replaces Cifrar only for the accepted answer; the busy detail and takeover
        /// boxes always use Cifrar.
        /// </summary>
        public Func<byte[], byte[], string, JsonObject> Cifrador { get; set; } // pubkey y nonce del toque, texto: si el host lo pone, sustituye a Cifrar (tests)

        // El token del invitado no se guarda nunca.
        public Func<string, string, string> Linea { get; set; } // (host, token) -> la linea que manda la respuesta al invitado
        public Action AntesDeAbrir { get; set; } // el tope de sesiones por licencia (el host lo cuenta con ConEstado)
        public RegistroDeEventos Eventos { get; set; } // datos del embudo de venta (opcionales)
        public Func<X509Certificate2> Firmante { get; set; } // el cert del guardian, para firmar los detalles de ocupado

        public PuertaDelGuardian(Cerradura cerradura, SesionDelGuardian sesion, Auditoria log, Textos textos)
        {
            this._cerradura = cerradura;
            this._sesion = sesion;
            this._log = log;
            this._textos = textos;
            this._vistos = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
            this._candado = new object();
        }

        // El toque: toda la decision de la puerta (docs/seguridad.md, punto 3).
        // Acepta o rechaza con codigo y texto de recuperacion; si acepta,
        // respuesta con la clave de sesion personal.
        public ResultadoDelToque Tocar(string cuerpo, string host, DateTimeOffset ahora)
        {
            // A knock with no via given is treated as direct, with the 120 s window in both
            // directions.
            return this.Tocar(cuerpo, host, ahora, "direct");
        }

        // Y con la via por la que llego: el toque directo tiene un plazo de
        // 120 s; por el portal, el toque atrasado vale 120 s mas.
        public ResultadoDelToque Tocar(string cuerpo, string host, DateTimeOffset ahora, string via)
        {
            // ---- lo que se envia ----
            JsonObject o;
            string credencial, sessionRef;
            byte[] pubkey, nonceBytes, firma;
            // The base64url text is the replay key and is part of the signed text "<credential
            // id>|<nonce>|<ts>". The decoded bytes are used only for the size check, the HKDF salt
            // and AES key derivation.
            string nonce; // el texto del base64, no los bytes decodificados: eso es lo que se apunta, se verifica y se repite
            long ts;
            bool espera;
            try
            {
                // A null or empty body makes Parse throw, which is caught below as toque_forma
                // with the exception type as detail.
                o = JsonNode.Parse(cuerpo ?? "") as JsonObject;
                if (o == null || o["v"] == null || o["credential"] == null || o["pubkey"] == null
                    || o["nonce"] == null || o["ts"] == null || o["sig"] == null)
                    return this.Rechazo(FORMA, "", "faltan campos");
                int version = o["v"].GetValue<int>();
                credencial = o["credential"].GetValue<string>();
                pubkey = Convert.FromBase64String(o["pubkey"].GetValue<string>());
                nonce = o["nonce"].GetValue<string>();
                nonceBytes = DeBase64Url(nonce);
                ts = o["ts"].GetValue<long>();
                firma = Convert.FromBase64String(o["sig"].GetValue<string>());
                sessionRef = SessionRefDe(o); // el titulo de la sesion (null si no hay)
                espera = EsperaDe(o);         // si el tecnico acepta esperar en cola
                // The version is checked only after every field has parsed. A wrong type or bad
                // base64 in any field is reported as an exception name, not as a version mismatch.
                if (version != VERSION_DEL_TOQUE)
                    return this.Rechazo(FORMA, "", "v = " + version);
                if (nonceBytes == null || nonceBytes.Length != BYTES_DE_NONCE)
                    return this.Rechazo(FORMA, "", "nonce de otro tamano");
                // Antes de verificar la firma, la clave tiene que ser una P-256.
                if (!EsP256(pubkey))
                    return this.Rechazo(FORMA, "", "pubkey no es una P-256");
            }
            catch (Exception e)
            {
                return this.Rechazo(FORMA, "", e.GetType().Name);
            }

            // ---- la credencial y tu casa ----
            Credencial c = Credencial.Comprobar(credencial, this._textos);
            if (!c.Valida)
                return this.Rechazo(c.Codigo, QuienDe(credencial), c.Codigo);
            string quien = c.Titular + " (ISV " + c.Isv + ", credencial " + c.Id + ")";
            if (!string.Equals(c.Isv, this._cerradura.Isv, StringComparison.Ordinal))
                return this.Rechazo(ISV_NO_CASA, quien, "la cerradura es de " + this._cerradura.Isv);
            string huella = Huella.DeSpki(pubkey);
            if (!string.Equals(huella, c.Huella, StringComparison.Ordinal))
                return this.Rechazo(HUELLA_NO_CASA, quien, "llama la clave " + huella);

            // ---- el plazo: en los dos sentidos, y aqui se tiene el reloj del
            // servidor. Adelantada: alguien la apunta para venir mañana.
            // Vencida: un toque sacado de su sitio, o un reloj muy desordenado ----
            long diferencia = ts - ahora.ToUnixTimeSeconds();
            // Only the exact string "portal" gets the extra backward window; any other via value
            // is treated like a direct knock.
            int segundosAtras = SEGUNDOS_DE_PLAZO + (via == "portal" ? SEGUNDOS_EN_EL_PORTAL : 0);
            // Clock skew is ts minus server time. The forward limit is always 120 s. The backward
            // limit is 120 s, or 240 s when via is "portal". For example, a ts 100 s ahead passes
            // and 130 s ahead fails. A ts 200 s behind fails directly but passes through the
            // portal.
            if (diferencia > SEGUNDOS_DE_PLAZO || -diferencia > segundosAtras)
                return this.Rechazo(FUERA_DE_PLAZO, quien, (diferencia > 0 ? "+" : "") + diferencia + " s");

            // ---- el nonce: un toque repetido se rechaza antes de mirar su
            // firma. El lock tapa los nonces vistos y la apertura de la sesion ----
            lock (this._candado)
            {
                this.Purgar(ahora);
                if (this._vistos.ContainsKey(nonce))
                    return this.Rechazo(REPETIDO, quien, "");

                // ---- la firma: tu clave prueba que ha tocado a la puerta ----
                if (!FirmaValida(pubkey, c.Id + "|" + nonce + "|" + ts.ToString(CultureInfo.InvariantCulture), firma))
                    return this.Rechazo(FIRMA, quien, "");

                // ---- y el sitio: al mirar el ocupado se ve tu hueco y quien
                // cuenta o cede, asi que despues de probarte ----
                this._vistos[nonce] = ahora;
                if (this.AntesDeAbrir != null)
                    this.AntesDeAbrir();
                // A live session held by the same key fingerprint does not count as busy, so the
                // same technician knocking again goes straight on to reopen.
                string actual = this._sesion.HuellaViva();
                if (actual != null && !string.Equals(actual, huella, StringComparison.Ordinal)
                    && !this._sesion.CederAlQueToca(huella, c.Titular, sessionRef, ahora, espera))
                    return this.Ocupado(quien, huella, c.Titular, sessionRef, espera, pubkey, nonce, nonceBytes, ahora, host);

                // ---- la sesion ----
                CesionDelGuardian relevo = this._sesion.TomarRelevo(huella, DateTimeOffset.UtcNow);
                Secreto s = this._sesion.Abrir(huella, c.Titular, sessionRef);
                // The line built from the token is only ever sent inside the encrypted box. If
                // Linea is unset, the box holds the bare token.
                string linea = this.Linea != null ? this.Linea(host, s.Token) : s.Token; // el portal va dentro de la respuesta cifrada: un olisqueo del tunel no lo ve
                ResultadoDelToque r = new ResultadoDelToque();
                r.Ok = true;
                JsonObject cifrada;
                try
                {
                    cifrada = this.Cifrador != null
                        ? this.Cifrador(pubkey, nonceBytes, linea)
                        : Cifrar(pubkey, nonceBytes, linea);
                }
                catch (Exception e)
                {
                    // El toque era bueno y se abrio la sesion, pero nadie la conoce:
                    // se cierra.
                    this._sesion.Cerrar("the answer to the knock could not be encrypted");
                    if (this._log != null)
                        this._log.Nota("no se pudo cifrar la respuesta al toque de " + quien + ": " + Auditoria.Excepcion(e));
                    // Unlike the other rejections, this recovery text carries the exception type
                    // and message so the technician can pass them on.
                    return this.Rechazo(SIN_RESPUESTA, quien, e.GetType().Name, RecuperacionDe(SIN_RESPUESTA) + " (" + e.GetType().Name + ": " + e.Message + ")");
                }
                if (relevo != null)
                    this.AnadirRelevo(cifrada, relevo, pubkey, nonce, nonceBytes);
                r.Cuerpo = cifrada.ToJsonString();
                if (this._log != null)
                    this._log.Nota("toque de " + quien + " aceptado");
                if (this.Eventos != null)
                    this.Eventos.SesionAbierta(c.Titular, c.Isv, via, this._sesion.IdViva());
                return r;
            }
        }

        // El toque cayo en medio de otra sesion viva que no cede: se rechaza
        // como ocupado, se apunta en la cola, y si hay sesion vigente va el
        // detalle de quien la tiene.
        private ResultadoDelToque Ocupado(string quien, string huella, string titular, string sessionRef, bool espera, byte[] pubkey, string nonce, byte[] nonceBytes, DateTimeOffset ahora, string host)
        {
            ResultadoDelToque r = this.Rechazo(OCUPADO, quien, "");
            try
            {
                EsperanteDelGuardian esperante = this._sesion.Apuntar(huella, titular, sessionRef, ahora, espera);
                JsonObject detalle = this.Detalle(esperante, ahora, host);
                if (detalle == null)
                    return r;
                // The canonical text is computed once, and that exact string is both encrypted and
                // signed, so the decrypted box and dsig always match.
                string canonico = Canonico(detalle);
                // El detalle va cifrado con la clave del propio toque (la misma
                // caja del ok) y firmado el texto claro.
                r.CajaDelDetalle = Cifrar(pubkey, nonceBytes, canonico);
                r.FirmaDelDetalle = this.FirmarDetalle(nonce, canonico);
                // r.Cuerpo is the rejection JSON built just above, with error and recovery.
                // detail_box and dsig are added to it. dsig is left out when there is no signer
                // cert or private key.
                JsonObject o = JsonNode.Parse(r.Cuerpo) as JsonObject;
                o.Add("detail_box", r.CajaDelDetalle.DeepClone());
                if (r.FirmaDelDetalle != null)
                    o.Add("dsig", r.FirmaDelDetalle);
                r.Cuerpo = o.ToJsonString();
            }
            catch (Exception e)
            {
                if (this._log != null)
                    this._log.Nota("toque_ocupado sin detalle: " + e.Message);
            }
            return r;
        }

        // El detalle de quien tiene la sesion: titular, machine, segundos,
        // reloj de la sesion, pending y posicion en cola.
        private JsonObject Detalle(EsperanteDelGuardian esperante, DateTimeOffset ahora, string host)
        {
            VigenciaDelGuardian v = this._sesion.VigenteAhora();
            // With no current session there is nothing to describe, and the caller sends the busy
            // rejection without a detail.
            if (v == null)
                return null;
            JsonObject o = new JsonObject();
            o.Add("holder", v.Titular);
            // When the holder text has no trailing parenthesis, the key fingerprint is shown as
            // the machine.
            o.Add("machine", MaquinaDe(v.Titular) ?? v.Huella);
            o.Add("session_id", v.Id);
            o.Add("session_ref", v.SessionRef);
            o.Add("opened_at", v.Abierta.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            int quieto = 0, queQueda = 0;
            if (v.Reloj != null)
            {
                quieto = v.Reloj.SegundosQuieto();
                queQueda = v.Reloj.SegundosQueQuedanEfectivos();
            }
            o.Add("idle_for_s", quieto);
            o.Add("expires_in_s", queQueda);
            o.Add("pending", PendienteDelDetalle(this._sesion.Pendientes));
            o.Add("queue_position", this._sesion.Cola.Posicion(esperante.Huella, ahora));
            o.Add("queue", this._sesion.Cola.Cuantos(ahora));
            string base_ = null;
            // BaseDeEventos takes precedence even if it returns empty. In that case events_url is
            // null and the request host is not used.
            if (this.BaseDeEventos != null)
                base_ = this.BaseDeEventos();
            else if (!string.IsNullOrEmpty(host))
                base_ = "https://" + host;
            if (string.IsNullOrEmpty(base_))
                o.Add("events_url", null);
            else
                o.Add("events_url", base_.TrimEnd('/') + RUTA_EVENTOS);
            // El token de esta espera.
            o.Add("wait_token", esperante.WaitToken.Token);
            return o;
        }

        // El ok que cuelga un takeover: box y tsig del detalle firmado,
        // con la misma caja del ok y la firma del guardian sobre el texto
        // claro canonico. Un fallo aqui no tira el takeover.
        private void AnadirRelevo(JsonObject respuesta, CesionDelGuardian relevo, byte[] pubkey, string nonce, byte[] nonceBytes)
        {
            try
            {
                JsonObject d = new JsonObject();
                d.Add("took_over_from", relevo.De);
                d.Add("killed_jobs", relevo.JobsMatados);
                string canonico = Canonico(d);
                respuesta.Add("takeover_box", Cifrar(pubkey, nonceBytes, canonico));
                string firma = this.FirmarDetalle(nonce, canonico);
                if (firma != null)
                    respuesta.Add("tsig", firma);
            }
            catch (Exception e)
            {
                // el takeover cuenta aunque el detalle no llegue
                if (this._log != null)
                    this._log.Nota("toque tras una cesion sin takeover: " + e.Message);
            }
        }

        // El titulo de la sesion, sin probar: recortado, y null si falta,
        // esta vacio o pasa del tope.
        public static string SessionRefDe(JsonObject o)
        {
            try
            {
                string texto;
                JsonValue v = o["session_ref"] as JsonValue;
                if (v == null || !v.TryGetValue<string>(out texto) || String.IsNullOrWhiteSpace(texto))
                    return null;
                texto = texto.Trim();
                // Over-long titles are dropped, not truncated. The length is checked after
                // trimming, so 130 characters with two surrounding spaces pass as 128.
                return texto.Length > TOPE_SESSION_REF ? null : texto;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // El permiso de espera del toque, con el default de docs/protocolos/
        // guardian.md: si no lo ponen, true.
        public static bool EsperaDe(JsonObject o)
        {
            try
            {
                bool espera;
                JsonValue v = o["wait"] as JsonValue;
                if (v != null && v.TryGetValue<bool>(out espera))
                    return espera;
            }
            catch (Exception)
            {
            }
            // A missing wait field, a non-boolean value or an error all mean true, so a technician
            // waits unless they explicitly send false.
            return true;
        }

        private string FirmarDetalle(string nonce, string canonico)
        {
            X509Certificate2 cert = this.Firmante != null ? this.Firmante() : null;
            if (cert == null)
                return null;
            using (ECDsa ec = cert.GetECDsaPrivateKey())
            {
                if (ec == null)
                    return null;
                // ECDsa.SignData uses the IEEE P1363 format by default, which is the fixed 64-byte
                // r||s for P-256.
                return Convert.ToBase64String(ec.SignData(Encoding.UTF8.GetBytes(TextoDelDetalle(nonce, canonico)), HashAlgorithmName.SHA256));
            }
        }

        // El texto firmado del detalle: el nonce del toque y el JSON canonico.
        // El nonce es lo que hace que el dsig no valga la captura de otro toque.
        public static string TextoDelDetalle(string nonce, string canonico)
        {
            // Verifiers must rebuild "<nonce>|<canonical>" with the nonce as the base64url text
            // sent in the knock.
            return nonce + "|" + canonico;
        }

        // Canonico del detalle: las claves en orden ordinal, sin espacios
        // de mas. Lo firmado es este texto exacto; quien verifique lo
        // reconstruye igual.
        public static string Canonico(JsonNode nodo)
        {
            if (nodo == null)
                return "null";
            StringBuilder s = new StringBuilder();
            JsonObject o = nodo as JsonObject;
            JsonArray a = nodo as JsonArray;
            if (o != null)
            {
                List<string> claves = new List<string>();
                foreach (KeyValuePair<string, JsonNode> p in o)
                    claves.Add(p.Key);
                // Ordinal sort makes the output independent of culture and of insertion order. For
                // example, "queue" comes before "queue_position", and both come before
                // "session_id".
                claves.Sort(StringComparer.Ordinal);
                s.Append("{");
                for (int i = 0; i < claves.Count; i++)
                {
                    if (i > 0) s.Append(",");
                    // Keys are escaped through the same JSON writer as values, so a key containing
                    // quotes or non-ASCII characters serialises the same way on both sides.
                    s.Append(JsonValue.Create(claves[i]).ToJsonString());
                    s.Append(":");
                    s.Append(Canonico(o[claves[i]]));
                }
                s.Append("}");
                return s.ToString();
            }
            if (a != null)
            {
                s.Append("[");
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) s.Append(",");
                    s.Append(Canonico(a[i]));
                }
                s.Append("]");
                return s.ToString();
            }
            // los valores JSON (texto, numero, bool): el json de fabrica
            // no sangra, para producir y cuadrar lo mismo
            return nodo.ToJsonString();
        }

        // El machine del holder: "ISV · dueño · alias (MACHINE)", o sea el
        // ultimo parentesis del titular sin mirar la credencial; null si no hay.
        public static string MaquinaDe(string titular)
        {
            // Only a parenthesis at the very end counts, with no nested parentheses inside. "A · b
            // · c (PC-1)" gives "PC-1", "x (a) (b)" gives "b", and "x (a) y" gives null.
            Match m = Regex.Match(titular ?? "", @"\(([^()]+)\)\s*$");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        // Los pendientes del detalle: jobs vivos y servicios parados por
        // Golem. null si no hay nada (o si el host no pasa pendientes), que
        // el detalle no lleva la clave vacia.
        public static JsonNode PendienteDelDetalle(Pendientes pendientes)
        {
            if (pendientes == null)
                return null;
            JsonArray jobs = new JsonArray();
            JsonArray servicios = new JsonArray();
            try
            {
                foreach (string id in pendientes.JobsVivos())
                    if (jobs.Count < TOPE_IDS) jobs.Add(JsonValue.Create(id));
                foreach (string nombre in pendientes.ServiciosParados())
                    if (servicios.Count < TOPE_IDS) servicios.Add(JsonValue.Create(nombre));
            }
            catch (Exception) { }
            // No pending key is sent when both lists are empty, including when enumeration failed
            // before adding anything.
            if (jobs.Count == 0 && servicios.Count == 0)
                return null;
            JsonObject o = new JsonObject();
            o.Add("jobs", jobs);
            o.Add("services_stopped_by_golem", servicios);
            return o;
        }

        public static string Recortar(string texto, int tope)
        {
            if (texto == null || texto.Length <= tope)
                return texto;
            // The result is exactly tope characters long, with the ellipsis taking the last slot.
            // For example, "abcdefg" with tope 5 gives "abcd…". Tope must be at least 1.
            return texto.Substring(0, tope - 1) + "…";
        }

        // Los nonces de hace mas de diez minutos no se pueden repetir
        // (el ts de un toque aceptado ya lo habria cortado antes) y no
        // hay por que guardarlos mas.
        private void Purgar(DateTimeOffset ahora)
        {
            List<string> viejos = new List<string>();
            foreach (KeyValuePair<string, DateTimeOffset> par in this._vistos)
            {
                // Entries are kept for up to ten minutes inclusive. This is longer than the 240 s
                // widest ts window, so any nonce still able to pass the clock check is still
                // remembered.
                if ((ahora - par.Value).TotalMinutes > MINUTOS_DE_NONCE)
                    viejos.Add(par.Key);
            }
            foreach (string nonce in viejos)
                this._vistos.Remove(nonce);
        }

        private ResultadoDelToque Rechazo(string codigo, string quien, string detalle)
        {
            return this.Rechazo(codigo, quien, detalle, RecuperacionDe(codigo));
        }

        private ResultadoDelToque Rechazo(string codigo, string quien, string detalle, string recuperacion)
        {
            ResultadoDelToque r = new ResultadoDelToque();
            r.Ok = false;
            r.Codigo = codigo;
            r.Recuperacion = recuperacion;
            JsonObject o = new JsonObject();
            o.Add("error", codigo);
            o.Add("recovery", r.Recuperacion);
            r.Cuerpo = o.ToJsonString();
            if (this._log != null)
                this._log.Nota("toque " + (String.IsNullOrEmpty(quien) ? "" : "de " + quien + " ") + "rechazado: " + codigo
                    + (String.IsNullOrEmpty(detalle) || detalle == codigo ? "" : " (" + detalle + ")"));
            if (this.Eventos != null)
                this.Eventos.ToqueRechazado(codigo, quien);
            return r;
        }

        // El titular de una credencial que no hay ni que verificar: el
        // declarado, para decir quien es aunque no valga.
        private static string QuienDe(string jwt)
        {
            try
            {
                JsonNode carga = Licencia.CargaDe(jwt);
                if (carga != null && carga["holder"] != null)
                    return carga["holder"].GetValue<string>() + " (declarado, sin verificar)";
            }
            catch (Exception) { }
            return "";
        }

        // Los textos de recuperacion de docs/operacion.md.
        public static string RecuperacionDe(string codigo)
        {
            switch (codigo)
            {
                case FORMA:
                    return "The knock is malformed. Update golem-client and try again.";
                case ISV_NO_CASA:
                    return "This server's guardian was installed for another company's license. Use a credential issued by that company.";
                case HUELLA_NO_CASA:
                    return "The credential belongs to another key. Use the credential issued for this computer's key (golem-client --guardian-key).";
                case FUERA_DE_PLAZO:
                    return "Your clock and the server's differ by more than two minutes. Fix the time on this computer and try again.";
                case REPETIDO:
                    return "This knock was already used. Knock again: each knock carries a new nonce.";
                case FIRMA:
                    return "The knock signature does not verify. The key does not match; check golem-client --guardian-key.";
                case OCUPADO:
                    return "Another technician holds the session on this server. Try again when it closes.";
                case "credencial_caducada":
                    return "Your technician credential has expired. If /portal/team shows it as valid, this computer has an older copy (each reissue leaves the earlier ones with their own date, and they no longer renew): install the latest one with golem-client --guardian-cred, or issue it again.";
                case SIN_RESPUESTA:
                    return "The guardian accepted the knock but could not encrypt its answer, so knocking again will fail the same way. Someone at the server has to send its golem-audit.log to support.";
                default:
                    return "The technician credential is not valid. Get a new one from your company's Golem Company account on the portal.";
            }
        }

        // ---------------- criptografia del guardian ----------------

        // Clave publica de curva P-256: se importa entera y se mira el OID
        // de la curva.
        public static bool EsP256(byte[] spki)
        {
            try
            {
                using (ECDsa ec = ECDsa.Create())
                {
                    int leidos;
                    ec.ImportSubjectPublicKeyInfo(spki, out leidos);
                    // Trailing bytes after the key structure are rejected, so only an exact SPKI
                    // is accepted.
                    if (leidos != spki.Length)
                        return false;
                    ECCurve curva = ec.ExportParameters(false).Curve;
                    // Explicit-parameter curves have no OID and fail this check.
                    return curva.Oid != null && curva.Oid.Value == OID_P256;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // La firma del toque: ECDSA con SHA-256 sobre el texto en UTF-8,
        // con la clave del DER.
        public static bool FirmaValida(byte[] spki, string texto, byte[] firma)
        {
            try
            {
                using (ECDsa ec = ECDsa.Create())
                {
                    int leidos;
                    ec.ImportSubjectPublicKeyInfo(spki, out leidos);
                    // VerifyData expects the same IEEE P1363 r||s format. A DER-encoded signature
                    // does not verify.
                    return ec.VerifyData(Encoding.UTF8.GetBytes(texto), firma, HashAlgorithmName.SHA256);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // La clave de cifrado a partir de un secreto compartido: HKDF-SHA256
        // con el nonce de sal e info "golem-guardian-v1", 32 bytes.
        public static byte[] Clave(byte[] secretoCompartido, byte[] nonce)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, secretoCompartido, 32, nonce, Encoding.UTF8.GetBytes(INFO_HKDF));
        }

        // La clave entre las dos partes: el secreto ECDH pasado por HMAC-SHA256
        // con el nonce de clave (la extraccion de HKDF), y HKDF.Expand con la
        // info a 32 bytes. El intermedio se borra.
        public static byte[] ClaveCompartida(ECDiffieHellman mia, ECDiffieHellmanPublicKey suya, byte[] nonce)
        {
            // With the nonce as HMAC key and no prepend or append, this is the HKDF extract step
            // with the nonce as salt. That makes the result equal to Clave applied to the raw ECDH
            // secret.
            byte[] extraida = mia.DeriveKeyFromHmac(suya, HashAlgorithmName.SHA256, nonce);
            try
            {
                return HKDF.Expand(HashAlgorithmName.SHA256, extraida, 32, Encoding.UTF8.GetBytes(INFO_HKDF));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(extraida);
            }
        }

        // El cifrado entero: la caja que va en la respuesta y en el detalle
        // de ocupado (ECDH P-256 + HKDF-SHA256 y AES-GCM, IV azar de 12, tag 16).
        public static JsonObject Cifrar(byte[] spkiDelTecnico, byte[] nonce, string texto)
        {
            // A fresh ephemeral key is made for every box, and its public part goes out as epk.
            // Two boxes for the same knock therefore use different keys.
            using (ECDiffieHellman miClave = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
            using (ECDiffieHellman suyaClave = ECDiffieHellman.Create())
            {
                int leidos;
                suyaClave.ImportSubjectPublicKeyInfo(spkiDelTecnico, out leidos);
                byte[] clave = ClaveCompartida(miClave, suyaClave.PublicKey, nonce);
                byte[] iv = RandomNumberGenerator.GetBytes(12);
                byte[] abierto = Encoding.UTF8.GetBytes(texto);
                byte[] cifrado = new byte[abierto.Length];
                // The tag is 16 bytes, the largest AES-GCM allows.
                byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
                using (AesGcm aes = new AesGcm(clave, AesGcm.TagByteSizes.MaxSize))
                {
                    aes.Encrypt(iv, abierto, cifrado, tag);
                    // blob is the ciphertext followed by the tag. For example, 10 bytes of UTF-8
                    // text give a 26-byte blob.
                    byte[] blob = new byte[cifrado.Length + tag.Length];
                    Buffer.BlockCopy(cifrado, 0, blob, 0, cifrado.Length);
                    Buffer.BlockCopy(tag, 0, blob, cifrado.Length, tag.Length);
                    CryptographicOperations.ZeroMemory(clave);
                    JsonObject o = new JsonObject();
                    o.Add("v", VERSION_DEL_TOQUE);
                    o.Add("epk", Convert.ToBase64String(miClave.ExportSubjectPublicKeyInfo()));
                    o.Add("iv", Convert.ToBase64String(iv));
                    o.Add("blob", Convert.ToBase64String(blob));
                    return o;
                }
            }
        }

        public static byte[] DeBase64Url(string texto)
        {
            try
            {
                string s = (texto ?? "").Replace('-', '+').Replace('_', '/');
                // Restores the padding that base64url leaves out. A length with remainder 1 cannot
                // be valid, throws, and returns null.
                switch (s.Length % 4)
                {
                    case 2: s += "=="; break;
                    case 3: s += "="; break;
                }
                return Convert.FromBase64String(s);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    // La respuesta del broker. Estado en cero es que no hubo HTTP.

    public class RespuestaDelGuardian
    {
        /// <summary>
        /// Zero means no HTTP exchange happened, so Ok is false.
        /// </summary>
        public int Estado { get; set; }
        public string Mensaje { get; set; }
        public JsonObject Datos { get; set; }
        public string SondeoOrdenado { get; set; }

        public bool Ok() { return Estado >= 200 && Estado < 300; }

        public string Campo(string nombre)
        {
            try
            {
                if (this.Datos != null && this.Datos[nombre] != null)
                    return this.Datos[nombre].GetValue<string>();
            }
            catch (Exception) { }
            // A missing field, a non-string field or an error all give "", never null.
            return "";
        }

        // el campo decodificado de su base64, o null si falta o trae basura
        public string Decodificado(string nombre)
        {
            try
            {
                string b64 = this.Campo(nombre);
                if (b64.Length == 0) return null;
                // The strict decoder throws on invalid UTF-8, so bad bytes return null instead of
                // replacement characters.
                return new UTF8Encoding(false, true).GetString(Convert.FromBase64String(b64));
            }
            catch (Exception) { return null; }
        }
    }
}
