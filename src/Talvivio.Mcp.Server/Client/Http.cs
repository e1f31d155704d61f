using System.Security.Cryptography.X509Certificates;
using Talvivio.Mcp.Server;

namespace Talvivio.Mcp;

/// <summary>Huellas SHA-256 de certificados: 64 hex en mayusculas, sin separadores.</summary>
public static class Http
{
    public static string Fingerprint(X509Certificate2 cert) => EphemeralCertificate.Fingerprint(cert);

    /// <summary>The pin without ':', '-' or blanks, in uppercase; "" when it is not 64 hex digits.</summary>
    public static string NormalizeFingerprint(string pin)
    {
        string limpio = (pin ?? "").Replace(":", "").Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
        return limpio.Length == 64 && limpio.All(Uri.IsHexDigit) ? limpio : "";
    }
}
