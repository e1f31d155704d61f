using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem;

/// <summary>
/// El certificado propio del guardián: el mismo en cada arranque, autofirmado, P-256, válido para localhost, la máquina y sus direcciones, y guardado junto al programa con la clave protegida con Dpapi.
/// </summary>
public static class CertificadoDelGuardian
{
    public const string FICHERO = "golem.guardian.cert.json";
    public const int DIAS = 3650;

    public static string Ruta(string carpeta) => Path.Combine(carpeta ?? "", FICHERO);

    /// <summary>El del guardián: se crea al primer arranque y queda guardado —clave y certificado—, con la clave sellada con Dpapi. En los arranques siguientes se carga el mismo; si no se puede leer o no es P-256, se crea otro.</summary>
    public static X509Certificate2 Cargar(string carpeta, Auditoria log)
    {
        var ruta = Ruta(carpeta);
        if (File.Exists(ruta))
        {
            try
            {
                var json = JsonNode.Parse(File.ReadAllText(ruta, Encoding.UTF8)) as JsonObject;
                // Any failure here, whether a missing key, bad Base64, failed unprotection or a
                // corrupt PFX, lands in the catch below and ends in a new certificate, so a broken
                // file never stops startup.
                var pfx = Dpapi.Desproteger(Convert.FromBase64String(json["pfx_dpapi"].GetValue<string>()));
                // Una RSA de una versión anterior se corrige creando otro: solo se admite P-256.
                var cargado = new X509Certificate2(pfx);
                var ec = cargado.GetECDsaPublicKey();
                // The public key object is disposed in every path, while the certificate itself is
                // disposed only when it is rejected, because the caller receives and owns it
                // otherwise.
                try
                {
                    if (ec != null) { return cargado; }
                    cargado.Dispose();
                    log?.Nota("el certificado del guardian era RSA (de antes de la F4b); se crea otro P-256");
                }
                finally { ec?.Dispose(); }
            }
            catch (Exception ex) { log?.Nota("el certificado del guardian no se pudo leer (" + ex.Message + "); se crea otro"); }
        }

        var bytes = Generar(Environment.MachineName, DIAS, Red.Direcciones().ToArray());
        var cert = new X509Certificate2(bytes);
        var guardado = new JsonObject();
        // Only the public certificate is kept readable, so the identity and fingerprint can be
        // read without unsealing the key.
        guardado["cert"] = Convert.ToBase64String(cert.Export(X509ContentType.Cert));
        guardado["pfx_dpapi"] = Convert.ToBase64String(Dpapi.Proteger(bytes));
        // The PFX bytes hold the private key in clear, so they are wiped once sealed; the
        // certificate was already built from them.
        CryptographicOperations.ZeroMemory(bytes);
        // Any existing file is overwritten, so a replaced certificate changes both the identity
        // and the fingerprint that IdentidadGuardada and HuellaGuardada report.
        File.WriteAllText(ruta, guardado.ToJsonString(), new UTF8Encoding(false));
        log?.Nota("certificado del guardian creado, huella " + EphemeralCertificate.Fingerprint(cert));
        return cert;
    }

    private static byte[] Generar(string nombre, int dias, string[] alternativos)
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + nombre, ec, HashAlgorithmName.SHA256);
        // This marks the certificate as not a CA, since it serves only as a TLS server
        // certificate, never as an issuer.
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        var usos = new OidCollection();
        usos.Add(new Oid("1.3.6.1.5.5.7.3.1")); // SERVERAUTH
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(usos, false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        san.AddIpAddress(System.Net.IPAddress.Loopback);
        san.AddDnsName(nombre);
        if (alternativos != null)
        {
            foreach (var a in alternativos)
            {
                // Blank entries are skipped, and each address is trimmed; text that parses as an
                // IP goes in as an IP entry, and anything else as a DNS name.
                if (string.IsNullOrWhiteSpace(a)) { continue; }
                System.Net.IPAddress ip = null;
                if (System.Net.IPAddress.TryParse(a.Trim(), out ip)) { san.AddIpAddress(ip); } else { san.AddDnsName(a.Trim()); }
            }
        }
        req.CertificateExtensions.Add(san.Build(false));
        // The start is backdated five minutes so a client whose clock runs slightly behind does
        // not reject the certificate as not yet valid; with DIAS it stays valid about ten years.
        using var raw = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(dias));
        return raw.Export(X509ContentType.Pfx);
    }

    /// <summary>La identidad del certificado del guardián: la huella de su clave pública (SPKI).</summary>
    public static string IdentidadDe(X509Certificate2 cert)
    {
        // The identity depends only on the public key, and is computed from the SPKI; a non-EC
        // certificate returns a null key here and throws.
        using (var ec = cert.GetECDsaPublicKey()) { return Huella.DeSpki(ec.ExportSubjectPublicKeyInfo()); }
    }

    /// <summary>La identidad del certificado guardado; vacía si no lo hay o no se puede leer.</summary>
    public static string IdentidadGuardada(string carpeta)
    {
        try
        {
            var ruta = Ruta(carpeta);
            if (!File.Exists(ruta)) { return ""; }
            var json = JsonNode.Parse(File.ReadAllText(ruta, Encoding.UTF8)) as JsonObject;
            // This reads only the "cert" field, never the sealed key, and any error gives an empty
            // string.
            using var cert = new X509Certificate2(Convert.FromBase64String(json["cert"].GetValue<string>()));
            return IdentidadDe(cert);
        }
        catch (Exception) { return ""; }
    }

    /// <summary>La huella del certificado guardado, calculada igual que la del certificado provisional; vacía si no lo hay o no se puede leer.</summary>
    public static string HuellaGuardada(string carpeta)
    {
        try
        {
            var ruta = Ruta(carpeta);
            if (!File.Exists(ruta)) { return ""; }
            var json = JsonNode.Parse(File.ReadAllText(ruta, Encoding.UTF8)) as JsonObject;
            var cert = Convert.FromBase64String(json["cert"].GetValue<string>());
            // This certificate is not disposed here.
            return EphemeralCertificate.Fingerprint(new X509Certificate2(cert));
        }
        catch (Exception) { return ""; }
    }
}

/// <summary>Un cierre recordado: el secreto, el motivo y cuándo se cerró.</summary>
public class CierreRecordado
{
    public Secreto Secreto { get; set; }
    public string Motivo { get; set; }
    public DateTimeOffset Cuando { get; set; }
}

/// <summary>
/// Apertura vigente del guardián: el secreto, su reloj, la huella y el titular, con su id y cuándo se abrió.
/// </summary>
public class VigenciaDelGuardian
{
    public Secreto Secreto { get; set; }
    public Reloj Reloj { get; set; }
    public string Huella { get; set; }
    public string Titular { get; set; }
    public CancellationTokenSource Cancelar { get; set; }
    public string Id { get; set; }              // el id de la apertura
    public DateTimeOffset Abierta { get; set; }
    public string SessionRef { get; set; }
}

/// <summary>Una cesión del guardián: de quién, a quién, la huella del nuevo, cuándo y cuántos trabajos se terminaron.</summary>
public class CesionDelGuardian
{
    public string De { get; set; }
    public string A { get; set; }
    public string HuellaDeA { get; set; }
    public DateTimeOffset Cuando { get; set; }
    public int JobsMatados { get; set; }
}
