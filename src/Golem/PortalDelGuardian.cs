/*
 * Wraps the portal's guardian HTTP endpoints: registering with a credential, polling a slot,
 * touching it, publishing a blob, renewing the credential and claiming a slot. Each public method
 * goes through LlamarAsync, and the synchronous ones block on it. LlamarAsync joins the trimmed
 * base with the route, adds the slot-secret header and a JSON-labelled body when given, and turns
 * every outcome into a RespuestaDelGuardian instead of throwing. Estado 0 means no HTTP response
 * was obtained at all.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace Golem
{
    public class PortalDelGuardian
    {
        /// <summary>
        /// Sent only by calls that pass a non-null secret, here Sondear and PublicarBlob.
        /// </summary>
        public const string CABECERA_SECRETO = "X-Golem-Slot-Secret";
        /// <summary>
        /// Response header whose first value is copied, unparsed, into SondeoOrdenado.
        /// </summary>
        public const string CABECERA_SONDEO = "X-Golem-Poll-Seconds";
        public const int SEGUNDOS = 15;
        private string _base;
        /// <summary>
        /// Read on every call, so changing it affects the next request's timeout.
        /// </summary>
        public int Segundos { get; set; }

        public PortalDelGuardian(string @base)
        {
            // Trailing slashes are trimmed because every route starts with '/'. For example,
            // "base/" becomes "base", and adding "/guardian/slots" leaves no double slash.
            _base = (@base ?? "").Trim().TrimEnd('/');
            Segundos = SEGUNDOS;
        }

        public string Base { get { return _base; } }

        public RespuestaDelGuardian Registrar(string jwt)
        {
            JsonObject cuerpo = new JsonObject();
            cuerpo["credential"] = jwt;
            // The body is {"credential": jwt} in UTF-8, with no secret header.
            return Llamar(HttpMethod.Post, "/guardian/slots", System.Text.Encoding.UTF8.GetBytes(cuerpo.ToJsonString()), null);
        }

        public RespuestaDelGuardian Sondear(string ranura, string secreto)
        {
            // ranura is inserted into the path exactly as given.
            return Llamar(HttpMethod.Get, "/guardian/slots/" + ranura + "/toque", null, secreto);
        }

        public RespuestaDelGuardian Tocar(string ranura, string toque)
        {
            return TocarAsync(ranura, toque).GetAwaiter().GetResult();
        }

        public Task<RespuestaDelGuardian> TocarAsync(string ranura, string toque)
        {
            // toque is sent as its raw UTF-8 text rather than wrapped in a JSON object, so it must
            // already be the body the portal expects.
            return LlamarAsync(HttpMethod.Post, "/guardian/slots/" + ranura + "/toque", System.Text.Encoding.UTF8.GetBytes(toque), null);
        }
 
        public RespuestaDelGuardian PublicarBlob(string ranura, string secreto, string blob)
        {
            // The blob text is sent as is, with the slot secret in the header.
            return Llamar(HttpMethod.Post, "/guardian/slots/" + ranura + "/blob", System.Text.Encoding.UTF8.GetBytes(blob), secreto);
        }

        // pide al Portal que renueve la credencial
        public async System.Threading.Tasks.Task<RespuestaDelGuardian> RenovarAsync(string jwt)
        {
            JsonObject cuerpo = new JsonObject();
            cuerpo["credential"] = jwt;
            return await LlamarAsync(HttpMethod.Post, "/guardian/credentials/renew",
                System.Text.Encoding.UTF8.GetBytes(cuerpo.ToJsonString()), null).ConfigureAwait(false);
        }

        // envía el nonce de un toque para reclamar la ranura
        public RespuestaDelGuardian Reclamar(string ranura, string nonce)
        {
            return ReclamarAsync(ranura, nonce).GetAwaiter().GetResult();
        }

        public async Task<RespuestaDelGuardian> ReclamarAsync(string ranura, string nonce)
        {
            JsonObject cuerpo = new JsonObject();
            cuerpo["nonce"] = nonce;
            // The body is {"nonce": nonce}, with no secret header.
            return await LlamarAsync(HttpMethod.Post, "/guardian/slots/" + ranura + "/reclamar", System.Text.Encoding.UTF8.GetBytes(cuerpo.ToJsonString()), null).ConfigureAwait(false);
        }

        private RespuestaDelGuardian Llamar(HttpMethod metodo, string ruta, byte[] cuerpo, string secreto)
        {
            return LlamarAsync(metodo, ruta, cuerpo, secreto).GetAwaiter().GetResult();
        }

        private async Task<RespuestaDelGuardian> LlamarAsync(HttpMethod metodo, string ruta, byte[] cuerpo, string secreto)
        {
            RespuestaDelGuardian fuera = new RespuestaDelGuardian();
            try
            {
                // A new client per call lets each request take the current Segundos as its
                // timeout.
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(Segundos);
                    using (HttpRequestMessage peticion = new HttpRequestMessage(metodo, _base + ruta))
                    {
                        // A null secret adds no header, but an empty string still adds an empty
                        // one.
                        if (secreto != null) peticion.Headers.TryAddWithoutValidation(CABECERA_SECRETO, secreto);
                        if (cuerpo != null)
                        {
                            ByteArrayContent contenido = new ByteArrayContent(cuerpo);
                            // ByteArrayContent carries no content type of its own, so every body
                            // is labelled JSON here.
                            contenido.Headers.TryAddWithoutValidation("Content-Type", "application/json; charset=utf-8");
                            peticion.Content = contenido;
                        }
                        using (HttpResponseMessage r = await http.SendAsync(peticion).ConfigureAwait(false))
                        {
                            // Non-success codes are recorded, not thrown, so callers must check
                            // Estado.
                            fuera.Estado = (int)r.StatusCode;
                            IEnumerable<string> sondeoOrdenado;
                            if (r.Headers.TryGetValues(CABECERA_SONDEO, out sondeoOrdenado))
                                foreach (string s in sondeoOrdenado) { fuera.SondeoOrdenado = s; break; }
                            string texto = await r.Content.ReadAsStringAsync().ConfigureAwait(false);
                            // Defaults to "http_" plus the code, for example "http_404". It is
                            // replaced only when the body is a JSON object with a "message" field.
                            fuera.Mensaje = "http_" + fuera.Estado;
                            try
                            {
                                // An empty body parses as "null" and a non-object JSON gives null,
                                // so both keep the defaults. Invalid JSON throws and is ignored
                                // the same way.
                                JsonObject o = JsonNode.Parse(string.IsNullOrWhiteSpace(texto) ? "null" : texto) as JsonObject;
                                if (o != null)
                                {
                                    // For a JSON string value, ToString yields the bare text.
                                    // Other node kinds yield their JSON text.
                                    if (o["message"] != null) fuera.Mensaje = o["message"].ToString();
                                    // Null when "data" is missing or is not an object.
                                    fuera.Datos = o["data"] as JsonObject;
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // Raised when the client timeout expires. The message equals
                // EstadoDelPortal.SIN_RESPUESTA.
                fuera.Estado = 0;
                fuera.Mensaje = "sin_respuesta";
            }
            catch (Exception ex)
            {
                fuera.Estado = 0;
                // Any other failure, such as name resolution, connection or an invalid base
                // address, is reported with the innermost exception's message.
                fuera.Mensaje = "sin_portal: " + ex.GetBaseException().Message;
            }
            return fuera;
        }
    }
}
