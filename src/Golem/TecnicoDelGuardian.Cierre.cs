// Guardián — el cierre de la sesión del guardián y su razón.

using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

namespace Golem;

// :: Pedir al guardián que cierre una sesión, y preguntarle por qué la cerró.

public static partial class TecnicoDelGuardian
{
    /// <summary>Soltar la sesión que abrió un toque cuya identidad no casó: se le pide al
    /// guardián que la cierre; si no se puede, se cerrará por inactividad.</summary>
    public static async Task SoltarSesionAsync(ToqueArmado armado, string publicado, Auditoria log)
    {
        // Every failure is caught and only logged, so a failed close never surfaces to the caller;
        // the log notes say the session will then close by inactivity.
        try
        {
            // The published answer is decrypted with the knock's own key and nonce to recover the
            // connection line, which carries the URL, token and fingerprint that the close request
            // needs.
            var linea = LineaDeConexion.Repartir(Descifrar(armado.Clave, publicado, armado.Nonce), null, null);
            // Without an https line or a token there is nothing to close, and the method returns
            // without writing any log note.
            if (!linea.EsHttps() || string.IsNullOrEmpty(linea.Token)) return;
            var r = await PedirCierreAsync(linea.Url, linea.Token, linea.Huella, MOTIVO_IDENTIDAD);
            if (log != null)
            {
                // A positive Estado is whatever HTTP status the guardian returned, including 404
                // or 5xx; otherwise Motivo says why the request did not get through.
                if (r.Estado > 0) log.Nota("sesion del toque rechazado: cierre pedido al guardian, HTTP " + r.Estado);
                else log.Nota("sesion del toque rechazado: no se pudo pedir el cierre ("
                     + r.Motivo + "); se cerrara por inactividad");
            }
        }
        catch (Exception e)
        {
            if (log != null) log.Nota("sesion del toque rechazado: no se pudo pedir el cierre ("
                 + e.GetBaseException().Message + "); se cerrara por inactividad");
        }
    }

    /// <summary>Pide al guardián que cierre la sesión de este token, con su motivo. Con huella,
    /// solo vale el certificado que la lleva; sin ella, uno válido.</summary>
    public static async Task<CierreDelGuardian> PedirCierreAsync(string url, string token, string huella, string motivo)
    {
        var fuera = new CierreDelGuardian();
        try
        {
            var raiz = (url ?? "").TrimEnd('/');
            if (raiz.EndsWith("/mcp", StringComparison.OrdinalIgnoreCase))
                raiz = raiz.Substring(0, raiz.Length - 4);

            var handler = new HttpClientHandler();
            // With a fingerprint, only a certificate whose fingerprint matches it, ignoring case,
            // is accepted, even if the chain has errors. Without one, the normal chain and name
            // checks must pass with no errors.
            handler.ServerCertificateCustomValidationCallback = (mensaje, certificado, cadena, errores) =>
                string.IsNullOrEmpty(huella)
                    ? errores == SslPolicyErrors.None
                    : certificado != null && string.Equals(EphemeralCertificate.Fingerprint(certificado), huella, StringComparison.OrdinalIgnoreCase);

            using (var http = new HttpClient(handler))
            {
                http.Timeout = TimeSpan.FromSeconds(SEGUNDOS_CIERRE);
                var peticion = new HttpRequestMessage(HttpMethod.Post, raiz + "/guardian/close");
                // The token goes in as a raw Bearer header, without the header parser checking its
                // format.
                peticion.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                var cuerpo = new JsonObject();
                cuerpo["reason"] = motivo;
                peticion.Content = new StringContent(cuerpo.ToJsonString(), Encoding.UTF8, "application/json");
                using (var respuesta = await http.SendAsync(peticion))
                {
                    // Estado keeps any status, while Soltada is true only for a 2xx status.
                    fuera.Estado  = (int)respuesta.StatusCode;
                    fuera.Soltada = respuesta.IsSuccessStatusCode;
                    // A 404 gets its own explanation because it means the guardian no longer holds
                    // a session for this token.
                    if (fuera.Estado == 404)
                        fuera.Motivo = "The guardian has no session with this connection's token (HTTP 404): it had already closed it, or another knock replaced it.";
                    else if (!fuera.Soltada)
                        fuera.Motivo = "The guardian answered HTTP " + fuera.Estado + " to the close request.";
                }
            }
        }
        catch (Exception ex)
        {
            fuera.Soltada = false;
            // When the HttpClient timeout of SEGUNDOS_CIERRE runs out, it shows up here as a
            // TaskCanceledException.
            fuera.Motivo = ex is TaskCanceledException
                ? "The guardian did not answer the close request in " + SEGUNDOS_CIERRE + " s."
                : "Could not reach the guardian to close its session: " + ex.GetBaseException().Message;
            // Line breaks are flattened so the reason fits on a single log line.
            fuera.Motivo = fuera.Motivo.Replace("\r", " ").Replace("\n", " ");
        }
        return fuera;
    }

    /// <summary>Pregunta al guardián por qué cerró la sesión de este token. null si no lo dice.</summary>
    public static async Task<string> PorQueSeCerroAsync(string url, string token, string huella)
    {
        try
        {
            // The root is built the same way as in PedirCierreAsync, but the call is a GET on the
            // same path, with a shorter SEGUNDOS_POR_QUE timeout.
            var raiz = (url ?? "").TrimEnd('/');
            if (raiz.EndsWith("/mcp", StringComparison.OrdinalIgnoreCase))
                raiz = raiz.Substring(0, raiz.Length - 4);

            var handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = (mensaje, certificado, cadena, errores) =>
                string.IsNullOrEmpty(huella)
                    ? errores == SslPolicyErrors.None
                    : certificado != null && string.Equals(EphemeralCertificate.Fingerprint(certificado), huella, StringComparison.OrdinalIgnoreCase);

            using (var http = new HttpClient(handler))
            {
                http.Timeout = TimeSpan.FromSeconds(SEGUNDOS_POR_QUE);
                var peticion = new HttpRequestMessage(HttpMethod.Get, raiz + "/guardian/close");
                peticion.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                using (var respuesta = await http.SendAsync(peticion))
                {
                    // A non-2xx status gives null, just as a network error or a timeout does
                    // through the catch.
                    if (!respuesta.IsSuccessStatusCode) return null;
                    var texto = await respuesta.Content.ReadAsStringAsync();
                    // A body that is not a JSON object becomes null through `as`, and
                    // TextoDelCierre then returns null.
                    return TextoDelCierre(JsonNode.Parse(texto) as JsonObject);
                }
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>El motivo del cierre en una línea, con la hora si la trae.</summary>
    public static string TextoDelCierre(JsonObject o)
    {
        try
        {
            if (o == null || o["reason"] == null) return null;
            // GetValue<string> throws if reason is not a JSON string; the catch turns that into
            // null.
            var texto = o["reason"].GetValue<string>().Replace("\r", " ").Replace("\n", " ");
            if (string.IsNullOrWhiteSpace(texto)) return null;
            if (o["closed_at"] != null)
            {
                // A closed_at value that cannot be parsed throws, which discards the whole text,
                // not just the time. With a parseable value, "14:30" at offset +02:00 becomes "
                // (closed at 12:30 UTC)".
                var cerrada = DateTimeOffset.Parse(o["closed_at"].GetValue<string>(), CultureInfo.InvariantCulture);
                texto = texto + " (closed at " + cerrada.ToUniversalTime().ToString("HH:mm", CultureInfo.InvariantCulture) + " UTC)";
            }
            return texto;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
