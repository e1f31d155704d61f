// Guardián — saber si la sesión del guardián sigue viva.

using System;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Golem;

// :: Preguntar al guardián por la sesión de un token.

public static partial class TecnicoDelGuardian
{
    /// <summary>El estado HTTP con que el guardián contesta por la sesión de este token, o 0 si
    /// no contesta en el plazo (nunca menos de un segundo).</summary>
    public static async Task<int> SesionVivaAsync(string url, string token, string huella, int plazoMs)
    {
        try
        {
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
                // A timeout of zero or a negative one becomes one second.
                http.Timeout = TimeSpan.FromMilliseconds(Math.Max(1000, plazoMs));
                var peticion = new HttpRequestMessage(HttpMethod.Get, raiz + "/guardian/session");
                peticion.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                using (var respuesta = await http.SendAsync(peticion))
                    return (int)respuesta.StatusCode;
            }
        }
        catch (Exception)
        {
            return 0;
        }
    }
}
