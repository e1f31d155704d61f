/*
 * Builds a self-signed RSA 2048 certificate signed with SHA-256 for TLS, and computes a SHA-256
 * fingerprint of a certificate. Generate fills in defaults, adds the extensions and subject
 * alternative names, signs the request, then reloads the result from PFX bytes. Fingerprint lets
 * callers print or compare the certificate's identity.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
namespace Talvivio.Mcp.Server;

public static class EphemeralCertificate
{
    public const int DIAS_POR_DEFECTO = 90;

    public static X509Certificate2 Generate(string nombreComun)
    {
        return Generate(nombreComun, DIAS_POR_DEFECTO, null);
    }

    public static X509Certificate2 Generate(string nombreComun, int dias, string[] nombresAlternativos)
    {
        string h = nombreComun;
        // A null, empty or blank common name becomes "localhost", giving the subject
        // "CN=localhost".
        if (string.IsNullOrWhiteSpace(h))
        {
            h = "localhost";
        }
        // Zero or negative lifetimes fall back to 90 days, so Generate(name, -1, null) still gives
        // a certificate valid for about 90 days.
        if (dias <= 0)
        {
            dias = DIAS_POR_DEFECTO;
        }

        RSA rsa = RSA.Create(2048);
        CertificateRequest peticion = new CertificateRequest("CN=" + h, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the certificate as not a certificate authority, and flags the extension as
        // critical.
        peticion.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        peticion.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, true));

        OidCollection oid = new OidCollection();
        oid.Add(new Oid("1.3.6.1.5.5.7.3.1"));
        // A single enhanced key usage OID, added as non-critical.
        peticion.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(oid, false));

        SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(IPAddress.Loopback);
        if (nombresAlternativos != null)
        {
            foreach (string item in nombresAlternativos)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    if (IPAddress.TryParse(item.Trim(), out IPAddress ip))
                    {
                        san.AddIpAddress(ip);
                    }
                    else
                    {
                        san.AddDnsName(item.Trim());
                    }
                }
            }
        }
        peticion.CertificateExtensions.Add(san.Build(false));

        // Validity starts five minutes in the past, so a peer whose clock runs slightly behind
        // still sees the certificate as valid.
        X509Certificate2 crudo = peticion.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5.0), DateTimeOffset.UtcNow.AddDays(dias));

        // The PFX export includes the private key, and the returned certificate is loaded from
        // those bytes, so it carries its key.
        return new X509Certificate2(crudo.Export(X509ContentType.Pfx));
    }

    public static string Fingerprint(X509Certificate2 cert)
    {
        if (cert == null)
        {
            return "";
        }
        // The hash covers the raw DER bytes. The result is 64 uppercase hex characters with no
        // separators, and a null certificate gives "".
        byte[] h = SHA256.HashData(cert.GetRawCertData());
        StringBuilder hexa = new StringBuilder();
        foreach (byte item in h)
        {
            hexa.Append(item.ToString("X2"));
        }
        return hexa.ToString();
    }
}
