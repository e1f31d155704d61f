/*
 * Talks over HTTPS to an endpoint described by a PuntoDelBuzon. It can post notes, long-poll for
 * events and ask why a session closed. Every request builds its own HttpClient with the point's
 * certificate check and a per-call timeout, and adds the bearer token. It returns the status, the
 * parsed JSON object and a one-line failure reason, with status 0 when no reply arrived. The point
 * is saved to a listen file through a temporary file, and command lines that run the listener on
 * that file are built. EscucharAsync rereads the file on each cycle, writes every event as one
 * JSON line, and ends with a listen_ended line.
 */
using System;
using System.IO;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Golem
{
    public static class EscuchaDelTecnico
    {
        public const int SEGUNDOS_NOTA = 10;
        /// <summary>
        /// Added to the server-side wait so the client timeout outlasts the long poll; for example,
        /// a 30 s wait gets a 45 s timeout.
        /// </summary>
        public const int SEGUNDOS_DE_MARGEN = 15;
        /// <summary>
        /// With the 5 s pause that Ejecutar passes, twelve failures in a row mean eleven pauses, so
        /// there are at least 55 s of retries before giving up.
        /// </summary>
        public const int FALLOS_SEGUIDOS = 12;
        public const int SEGUNDOS_ENTRE_FALLOS = 5;

        public const string PREFIJO_FICHERO = "listen-";
        public const string EXTENSION_FICHERO = ".token";
        public const string ORDEN = "--guardian-listen";

        private static HttpClient Cliente(PuntoDelBuzon punto, int segundos)
        {
            HttpClientHandler handler = new HttpClientHandler();
            // Whether a server certificate is accepted depends only on punto.Vale, given the
            // certificate and the TLS policy errors.
            handler.ServerCertificateCustomValidationCallback =
                (HttpRequestMessage m, System.Security.Cryptography.X509Certificates.X509Certificate2 c, System.Security.Cryptography.X509Certificates.X509Chain ch, System.Net.Security.SslPolicyErrors e) =>
                    punto.Vale(c, e);
            HttpClient http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(segundos);
            return http;
        }

        public static async Task<RespuestaDelBuzon> MandarNotaAsync(PuntoDelBuzon punto, string texto, string para)
        {
            JsonObject caja = new JsonObject();
            // The recipient is sent trimmed, and only when one is given; a null text becomes an
            // empty string.
            if (!string.IsNullOrWhiteSpace(para)) caja.Add("to", JsonValue.Create(para.Trim()));
            caja.Add("text", JsonValue.Create(texto ?? ""));

            HttpRequestMessage peticion = new HttpRequestMessage(HttpMethod.Post, punto.Base + "/guardian/notes");
            peticion.Content = new StringContent(caja.ToJsonString(), Encoding.UTF8, "application/json");
            return await EnviarAsync(punto, peticion, SEGUNDOS_NOTA, CancellationToken.None);
        }

        public static async Task<RespuestaDelBuzon> EventosAsync(PuntoDelBuzon punto, int segundos, CancellationToken ct)
        {
            // The server is asked to hold the request for up to segundos, and the client timeout
            // adds SEGUNDOS_DE_MARGEN on top.
            HttpRequestMessage peticion = new HttpRequestMessage(HttpMethod.Get, punto.UrlDeEventos() + "?wait_s=" + segundos);
            return await EnviarAsync(punto, peticion, segundos + SEGUNDOS_DE_MARGEN, ct);
        }

        public static async Task<JsonObject> PorQueSeCerroAsync(PuntoDelBuzon punto)
        {
            HttpRequestMessage peticion = new HttpRequestMessage(HttpMethod.Get, punto.Base + "/guardian/close");
            RespuestaDelBuzon r = await EnviarAsync(punto, peticion, TecnicoDelGuardian.SEGUNDOS_POR_QUE, CancellationToken.None);
            // Returns null unless a 200 reply carries a reason; the result has the shape of an
            // event so it can go into the same output stream.
            if (r.Estado != 200 || r.Cuerpo == null || r.Cuerpo["reason"] == null) return null;
            JsonObject caja = new JsonObject();
            caja.Add("type", "session_closed");
            // A JsonNode can have only one parent, so values are cloned before being added to the
            // new object.
            caja.Add("reason", r.Cuerpo["reason"].DeepClone());
            if (r.Cuerpo["closed_at"] != null) caja.Add("closed_at", r.Cuerpo["closed_at"].DeepClone());
            return caja;
        }

        private static async Task<RespuestaDelBuzon> EnviarAsync(PuntoDelBuzon punto, HttpRequestMessage peticion, int segundos, CancellationToken ct)
        {
            RespuestaDelBuzon fuera = new RespuestaDelBuzon();
            try
            {
                using (HttpClient http = Cliente(punto, segundos))
                {
                    // The token is set on each request because every call uses a new client.
                    peticion.Headers.TryAddWithoutValidation("Authorization", "Bearer " + punto.Token);
                    using (HttpResponseMessage r = await http.SendAsync(peticion, ct))
                    {
                        fuera.Estado = (int)r.StatusCode;
                        string texto = await r.Content.ReadAsStringAsync();
                        // An empty body, invalid JSON or a non-object body leaves Cuerpo null
                        // without failing the call, so Cuerpo can be null even on a 200.
                        try { fuera.Cuerpo = string.IsNullOrWhiteSpace(texto) ? null : JsonNode.Parse(texto) as JsonObject; }
                        catch (Exception) { fuera.Cuerpo = null; }
                    }
                }
            }
            catch (Exception e)
            {
                fuera.Estado = 0;
                // Cancellation, including the HttpClient timeout, throws TaskCanceledException and
                // is reported as "no answer in N s". Line breaks are flattened so the reason fits
                // on one output line.
                fuera.Motivo = (e is TaskCanceledException ? "no answer in " + segundos + " s" : e.GetBaseException().Message).Replace("\r", " ").Replace("\n", " ");
            }
            return fuera;
        }

        public static bool SinLaRuta(RespuestaDelBuzon r)
        {
            // A 404 whose error is unknown_recipient means the route exists; any other 404 is
            // treated as the route being absent.
            return r.Estado == 404 && r.Error() != "unknown_recipient";
        }

        // === El fichero y el arranque ===

        public static string GuardarFichero(string carpeta, PuntoDelBuzon punto, string ruta)
        {
            // With no path given, a new name of the form listen-<lowercased id>.token is created
            // in carpeta.
            if (string.IsNullOrEmpty(ruta))
            {
                Directory.CreateDirectory(carpeta);
                ruta = Path.Combine(carpeta, PREFIJO_FICHERO + BuzonDelGuardian.IdNuevo().ToLowerInvariant() + EXTENSION_FICHERO);
            }
            // The content is written and restricted under .tmp first, and Move with overwrite
            // replaces the final path only after that is done.
            string temporal = ruta + ".tmp";
            File.WriteAllText(temporal, punto.ParaElFichero().ToJsonString(), new UTF8Encoding(false));
            SoloParaMi(temporal);
            File.Move(temporal, ruta, true);
            return ruta;
        }

        private static void SoloParaMi(string ruta)
        {
            try
            {
                FileInfo fichero = new FileInfo(ruta);
                FileSecurity permisos = new FileSecurity();
                // Inheritance is switched off and inherited rules are not copied, leaving only the
                // current user's full-control rule. Any error is ignored and the file keeps its
                // existing permissions.
                permisos.SetAccessRuleProtection(true, false);
                permisos.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
                fichero.SetAccessControl(permisos);
            }
            catch (Exception) { }
        }

        public static void BorrarFichero(string ruta)
        {
            try { if (!string.IsNullOrEmpty(ruta) && File.Exists(ruta)) File.Delete(ruta); }
            catch (Exception) { }
        }

        public static string Comando(string exe, string ruta)
        {
            return "\"" + exe + "\" " + ORDEN + " \"" + ruta + "\"";
        }

        public static string ComandoPowerShell(string exe, string ruta)
        {
            // PowerShell single-quoted strings escape a quote by doubling it, and & invokes the
            // quoted path as a command.
            return "& '" + exe.Replace("'", "''") + "' " + ORDEN + " '" + ruta.Replace("'", "''") + "'";
        }

        public static async Task<int> EscucharAsync(string ruta, TextWriter salida, int segundosDeEspera, int msEntreFallos, CancellationToken ct)
        {
            int fallos = 0;
            while (!ct.IsCancellationRequested)
            {
                // Reread on every cycle, so deleting the file stops the listener, and rewriting it
                // changes the token or endpoint for the next poll.
                PuntoDelBuzon punto = PuntoDelBuzon.DelFichero(ruta);
                if (punto == null) { Fin(salida, "stopped", "The listen file is gone: the connection or the wait was closed."); return 0; }

                RespuestaDelBuzon r = await EventosAsync(punto, segundosDeEspera, ct);
                // Cancellation exits with 0 and writes no listen_ended line.
                if (ct.IsCancellationRequested) break;

                if (r.Estado == 200)
                {
                    // A success resets the failure run, and the next poll starts without any
                    // pause. A body without an events array writes nothing.
                    fallos = 0;
                    try
                    {
                        JsonArray evs = r.Cuerpo["events"] as JsonArray;
                        if (evs != null)
                        {
                            foreach (JsonNode e in evs)
                            {
                                salida.WriteLine(e.ToJsonString());
                            }
                            salida.Flush();
                        }
                    }
                    catch (Exception) { }
                    continue;
                }

                if (r.Estado == 401)
                {
                    // On 401 the close reason is fetched as a best effort, the listen file is
                    // deleted, and the exit code is 0.
                    JsonObject por = await PorQueSeCerroAsync(punto);
                    if (por != null) { salida.WriteLine(por.ToJsonString()); salida.Flush(); }
                    BorrarFichero(ruta);
                    Fin(salida, "token_rejected", "The guardian no longer accepts this token: the session closed, or the wait token expired (10 minutes after the last knock).");
                    return 0;
                }
                if (SinLaRuta(r))
                {
                    Fin(salida, "guardian_too_old", "The guardian has no event route: it is older than 1.6.");
                    return 0;
                }
                fallos++;
                // Only the first failure of a run is reported, so retries do not add a line each.
                if (fallos == 1)
                {
                    JsonObject aviso = new JsonObject();
                    aviso.Add("type", "listen_error");
                    aviso.Add("message", r.Estado == 0 ? r.Motivo : "HTTP " + r.Estado);
                    salida.WriteLine(aviso.ToJsonString());
                    salida.Flush();
                }
                // This is the only path that returns 1.
                if (fallos >= FALLOS_SEGUIDOS)
                {
                    Fin(salida, "guardian_unreachable", "The guardian did not answer " + fallos + " times in a row.");
                    return 1;
                }
                try { await Task.Delay(msEntreFallos, ct); }
                catch (OperationCanceledException) { break; }
            }
            return 0;
        }

        private static void Fin(TextWriter salida, string motivo, string mensaje)
        {
            JsonObject caja = new JsonObject();
            caja.Add("type", "listen_ended");
            caja.Add("reason", motivo);
            caja.Add("message", mensaje);
            salida.WriteLine(caja.ToJsonString());
            salida.Flush();
        }

        public static int Ejecutar(string ruta)
        {
            if (string.IsNullOrWhiteSpace(ruta))
            {
                Console.Error.WriteLine("[GOLEM] " + ORDEN + " <file>: the listen file that golem_listen wrote.");
                return 2;
            }
            // Blocks until listening ends. It returns 2 when no path is given, 1 when the endpoint
            // is unreachable and 0 otherwise.
            return EscucharAsync(ruta, Console.Out, BuzonDelGuardian.SEGUNDOS_DE_ESPERA, SEGUNDOS_ENTRE_FALLOS * 1000, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
