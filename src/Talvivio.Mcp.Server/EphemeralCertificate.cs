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
        if (string.IsNullOrWhiteSpace(h))
        {
            h = "localhost";
        }
        if (dias <= 0)
        {
            dias = DIAS_POR_DEFECTO;
        }


        // A fresh 2048-bit RSA key is made on each call, so two certificates never share a key or
        // a fingerprint.
        System.Security.Cryptography.RSA rsa = System.Security.Cryptography.RSA.Create(2048);
        System.Security.Cryptography.X509Certificates.CertificateRequest peticion = new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=" + h, rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        // Marks the certificate as a leaf, not a CA, so it cannot be used to sign other
        // certificates.
        peticion.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension(false, false, 0, true));
        peticion.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509KeyUsageExtension(System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.KeyEncipherment | System.Security.Cryptography.X509Certificates.X509KeyUsageFlags.DigitalSignature, true));


        System.Security.Cryptography.OidCollection oid = new System.Security.Cryptography.OidCollection();
        // Server-authentication EKU, which limits the certificate to TLS server use.
        oid.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
        peticion.CertificateExtensions.Add(new System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension(oid, false));

        System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder san = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        if (nombresAlternativos != null)
        {
            foreach (string item in nombresAlternativos)
            {
                if (!string.IsNullOrWhiteSpace(item))
                {
                    System.Net.IPAddress ip = null;

                    if (System.Net.IPAddress.TryParse(item.Trim(), out ip))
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


        // Validity starts five minutes in the past to allow for clock skew between client and
        // server. With the default of 90 days, it lasts from now minus 5 minutes to now plus 90
        // days.
        System.Security.Cryptography.X509Certificates.X509Certificate2 crudo = peticion.CreateSelfSigned(System.DateTimeOffset.UtcNow.AddMinutes(-5.0), System.DateTimeOffset.UtcNow.AddDays(dias));



        // Round-tripping through PFX gives a certificate whose private key Kestrel can use for
        // TLS.
        return new System.Security.Cryptography.X509Certificates.X509Certificate2(crudo.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pfx));
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the DER bytes, always 64 characters. A null certificate gives an
    /// empty string.
    /// </summary>
    public static string Fingerprint(X509Certificate2 cert)
    {
        if (cert == null)
        {
            return "";
        }
        byte[] h;
        System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create();
        h = hash.ComputeHash(cert.GetRawCertData());
        System.Text.StringBuilder hexa = new System.Text.StringBuilder();
        foreach (byte item in h)
        {
            hexa.Append(item.ToString("X2"));
        }
        return hexa.ToString();
    }
}
