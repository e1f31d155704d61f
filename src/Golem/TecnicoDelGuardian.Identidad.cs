// Guardián — la identidad del técnico: su clave y su credencial; y el toque directo al guardián.

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem;

// :: Los papeles del técnico en su carpeta, y el toque directo al guardián.

public static partial class TecnicoDelGuardian
{
    /// <summary>La clave EC P-256 de este usuario y su credencial, en APPDATA\Golem: carpeta de
    /// usuario, así que un técnico no edita la de otro ni hace falta elevar. La cédula se
    /// guarda sin cifrar: lo secreto es la clave.</summary>
    public static string Carpeta()
    {
        // APPDATA comes first so the environment can move the folder; the system folder is only
        // used when it is missing or blank.
        var appData = Environment.GetEnvironmentVariable("APPDATA");
        if (string.IsNullOrWhiteSpace(appData))
            appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "Golem");
    }

    // ════════════════════════════════════════════════════════════════════════════════════
    //  QUÉ ES UN TECLAZO
    // ════════════════════════════════════════════════════════════════════════════════════

    /// <summary>Si lo tecleado es, sin añadidos, una ranura. Lo dice la misma PartirRanura que
    /// luego parte la de verdad, así no pueden divergir.</summary>
    public static bool EsRanura(string texto)
    {
        // The outputs are discarded: the only question is whether the text splits cleanly.
        string ranura, pin;
        return PartirRanura(texto, out ranura, out pin);
    }

    /// <summary>La ranura son ocho dígitos, que pueden venir partidos en grupos ("13 800 3511"),
    /// con guiones o puntos, y se aceptan. Detrás puede venir el PIN: 16 hex, también
    /// partido.</summary>
    public static bool PartirRanura(string texto, out string ranura, out string pin)
    {
        ranura = null;
        pin    = null;
        // Null counts as empty, so it gives no pieces and is rejected below because it has no
        // eight digits.
        var partes = (texto ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        string numero = "";
        var i = 0;
        // Pieces are taken until eight digits are reached. With "13 800 3511" this takes three
        // pieces; with "138003511" one piece gives nine digits and the check below fails.
        while (i < partes.Length && numero.Length < 8)
        {
            var parte = partes[i];
            foreach (var c in parte)
                if (!char.IsDigit(c) && c != '-' && c != '.')
                    return false;
            // Hyphens and dots are allowed in the slot, but only the digits count toward the
            // eight.
            numero += Cita.SoloDigitos(parte);
            i++;
        }
        // More than eight digits in the last piece taken, or fewer than eight in total, rejects
        // the whole text, so a long number is never cut short.
        if (numero.Length != 8) return false;

        // Detrás puede venir el PIN que se dicta de la tarjeta: 16 hex seguidos, y aceptado
        // también partido, que es como se dicta o se copia de un papel.
        var resto = string.Join("", partes, i, partes.Length - i).Replace("-", "").ToUpperInvariant();
        if (resto.Length > 0)
        {
            if (resto.Length != 16) return false;
            foreach (var c in resto)
                if (!Uri.IsHexDigit(c)) return false;
            pin = resto;
        }
        ranura = numero;
        return true;
    }

    /// <summary>Lo pegado es guardian:URL.</summary>
    public static bool EsGuardian(string pegado)
       => !string.IsNullOrWhiteSpace(pegado) && pegado.Trim().StartsWith(PREFIJO, StringComparison.OrdinalIgnoreCase);

    // ════════════════════════════════════════════════════════════════════════════════════
    //  CLAVE Y CÉDULA
    // ════════════════════════════════════════════════════════════════════════════════════

    /// <summary>Hay clave en esta carpeta. Solo tiene que existir: no se abre ni se desencripta
    /// aquí.</summary>
    public static bool HayClave(string carpeta)
        => File.Exists(System.IO.Path.Combine(carpeta, FICHERO_CLAVE));

    /// <summary>Guarda la clave cifrada con el DPAPI del usuario: solo él la destapa. La clave es
    /// de este PC y de este usuario a propósito.</summary>
    public static void GuardarClave(string carpeta, byte[] pkcs8)
    {
        Directory.CreateDirectory(carpeta);
        // Only the DPAPI-protected form is written; plain key bytes never reach the disk.
        File.WriteAllBytes(System.IO.Path.Combine(carpeta, FICHERO_CLAVE), Dpapi.Proteger(pkcs8));
    }

    /// <summary>Abre la clave del disco desencriptándola. El resultado es de uso y se tira (`using`);
    /// de paso se limpia la copia en claro: un secreto no se deja al GC. </summary>
    public static ECDsa LeerClave(string carpeta)
    {
        var path = System.IO.Path.Combine(carpeta, FICHERO_CLAVE);
        // Fails on another user or machine because of DPAPI; callers treat that as "key cannot be
        // read".
        var pkcs8 = Dpapi.Desproteger(File.ReadAllBytes(path));
        try
        {
            var clave = ECDsa.Create();
            clave.ImportPkcs8PrivateKey(pkcs8, out _);
            return clave;
        }
        finally
        {
            // The zeroing runs even when the import throws, so the plain PKCS#8 never stays in
            // memory.
            CryptographicOperations.ZeroMemory(pkcs8);
        }
    }

    /// <summary>Abre la clave si existe y la crea si no.</summary>
    public static ECDsa ClaveOCrearla(string carpeta)
    {
        // An existing key is never replaced: a new key would no longer match the credential
        // already issued.
        if (HayClave(carpeta)) return LeerClave(carpeta);

        var nueva = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pkcs8 = nueva.ExportPkcs8PrivateKey();
        try
        {
            GuardarClave(carpeta, pkcs8);
        }
        finally
        {
            // The key is wiped from the export buffer even if writing the file fails; the returned
            // ECDsa object still holds the key.
            CryptographicOperations.ZeroMemory(pkcs8);
        }
        return nueva;
    }

    /// <summary>--guardian-key. Crea la clave si falta y enseña lo que hay que pasarle a la
    /// empresa, o enseña lo que hay: cambiarla equivaldría a un alta nueva y a esperar otra
    /// cédula.</summary>
    public static int ComandoClave(string carpeta, TextWriter salida, TextWriter errores, Textos textos)
    {
        try
        {
            // Must be checked before ClaveOCrearla, which creates the file; otherwise every run
            // would report an existing key.
            var existia = HayClave(carpeta);
            using (var clave = ClaveOCrearla(carpeta))
            {
                var spki = clave.ExportSubjectPublicKeyInfo();
                salida.WriteLine(textos.T(existia ? "tecnico.clave_existente" : "tecnico.clave_creada", System.IO.Path.Combine(carpeta, FICHERO_CLAVE)));
                salida.WriteLine(textos.T("tecnico.spki", Convert.ToBase64String(spki)));
                // This fingerprint is what the issued credential must carry; ComandoCredencial and
                // Armar compare it exactly.
                salida.WriteLine(textos.T("tecnico.huella", Huella.DeSpki(spki)));
                return 0;
            }
        }
        catch (Exception ex)
        {
            errores.WriteLine("[GOLEM] " + textos.T("tecnico.clave_ilegible", ex.Message));
            return 3;
        }
    }

    /// <summary>--guardian-cred &lt;fichero&gt;. Las comprobaciones, TODAS antes de escribir
    /// nada: que haya clave; que la cédula sea válida; y que la huella que lleva sea la de
    /// ESTA clave.</summary>
    public static int ComandoCredencial(string carpeta, string origen, TextWriter salida, TextWriter errores, Textos textos)
    {
        // Exit code 2 means a usage error; 3 means a check failed.
        if (string.IsNullOrWhiteSpace(origen))
        {
            errores.WriteLine("[GOLEM] " + textos.T("tecnico.falta_fichero"));
            return 2;
        }
        if (!HayClave(carpeta))
        {
            errores.WriteLine("[GOLEM] guardian_sin_clave: " + textos.T("tecnico.sin_clave"));
            return 3;
        }

        // This is the full validation with user-facing texts; Armar calls Comprobar on the saved
        // text, with English texts.
        var cred = Credencial.Leer(origen, textos);
        if (!cred.Valida)
        {
            errores.WriteLine("[GOLEM] guardian_" + cred.Codigo + ": " + cred.Motivo);
            return 3;
        }

        string huella;
        try
        {
            using (var clave = LeerClave(carpeta))
                huella = Huella.DeSpki(clave.ExportSubjectPublicKeyInfo());
        }
        catch (Exception ex)
        {
            errores.WriteLine("[GOLEM] " + textos.T("tecnico.clave_ilegible", ex.Message));
            return 3;
        }
        // Ordinal comparison: the fingerprint in the credential has to match byte for byte, letter
        // case included.
        if (!string.Equals(cred.Huella, huella, StringComparison.Ordinal))
        {
            errores.WriteLine("[GOLEM] guardian_credencial_de_otra_clave: " + textos.T("tecnico.otra_clave", cred.Huella, huella));
            return 3;
        }

        Directory.CreateDirectory(carpeta);
        // The file is saved trimmed, just as Armar and RenovarAsync trim it when they read it
        // back.
        File.WriteAllText(System.IO.Path.Combine(carpeta, FICHERO_CREDENCIAL), File.ReadAllText(origen).Trim());
        salida.WriteLine(textos.T("tecnico.credencial_guardada", cred.Titular, cred.Isv, cred.Caduca));
        return 0;
    }

    // ════════════════════════════════════════════════════════════════════════════════════
    //  PORTAL DE CREDENCIALES
    // ════════════════════════════════════════════════════════════════════════════════════

    /// <summary>El portal desde una variable, o el de por defecto si no la hay.</summary>
    public static string PortalDeCredenciales()
        => PortalDeCredenciales(Environment.GetEnvironmentVariable("GOLEM_CREDENTIAL_PORTAL"));
    /// <summary>
    /// Without a variable or with a blank one, the built-in portal is used. A trailing slash is
    /// dropped so that paths can be appended with "/".
    /// </summary>
    public static string PortalDeCredenciales(string variable)
        => string.IsNullOrWhiteSpace(variable) ? "https://credenciales.example/api" : variable.Trim().TrimEnd('/');

    // ════════════════════════════════════════════════════════════════════════════════════
    //  EL TOQUE, VÍA EL PUERTO
    // ════════════════════════════════════════════════════════════════════════════════════

    /// <summary>Toca el guardián de guardian:URL y le pide la línea de conexión.</summary>
    public static Task<ToqueDelTecnico> TocarAsync(string pegado, string carpeta, CancellationToken ct)
        => TocarAsync(pegado, carpeta, null, ct);

    /// <summary>`session_ref` opcional: va dentro del toque.</summary>
    public static Task<ToqueDelTecnico> TocarAsync(string pegado, string carpeta, string sessionRef, CancellationToken ct)
        => TocarAsync(pegado, carpeta, sessionRef, ESPERA_SIN_DECIR, ct);

    /// <summary>Toca el guardián y pregunta. `turno` es el wait tri-estado: `ESPERA_SIN_DECIR`,
    /// `ESPERA_SI` o `ESPERA_NO`.</summary>
    public static async Task<ToqueDelTecnico> TocarAsync(string pegado, string carpeta, string sessionRef, int turno, CancellationToken ct)
    {
        var fuera = new ToqueDelTecnico();
        // Assumes EsGuardian already said yes; a text shorter than the prefix throws here.
        var url   = pegado.Trim().Substring(PREFIJO.Length).Trim().TrimEnd('/');
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            fuera.Fallo = Fallo.De("guardian_url",
                "'" + url + "' is not an https URL.",
                "Write it as guardian:https://<server>:<port>, with the port the guardian was installed on.");
            return fuera;
        }
        // When Armar returns null it has already filled in fuera.Fallo and holds no key, so there
        // is nothing to dispose.
        var armado = Armar(carpeta, fuera, sessionRef, turno);
        if (armado == null) return fuera;
        var clave = armado.Clave;
        var nonce = armado.Nonce;

        try
        {
            CertificadoVisto visto = new CertificadoVisto();

            var controlarCert = new HttpClientHandler();
            // Every certificate is accepted; visto only records it. Trust comes later, from the
            // fingerprint inside the encrypted answer.
            controlarCert.ServerCertificateCustomValidationCallback = (mensaje, certificado, cadena, errores) => visto.Mirar(certificado);

            using (var http = new HttpClient(controlarCert))
            {
                http.Timeout = TimeSpan.FromSeconds(SEGUNDOS);

                // Sin validación del certificado: la huella del guardián la lleva dentro
                // —cifrada— el mensaje que ese certificado le devuelve, y se compara con la
                // del certificado visto antes de fiarse de nada.
                int codigo;
                string cuerpo;
                try
                {
                    using (var respuesta = await http.PostAsync(url + "/guardian/toque", new StringContent(armado.Cuerpo, Encoding.UTF8, "application/json"), ct))
                    {
                        codigo = (int)respuesta.StatusCode;
                        cuerpo = await respuesta.Content.ReadAsStringAsync();
                    }
                }
                catch (Exception ex)
                {
                    fuera.Fallo = Fallo.De("guardian_sin_respuesta",
                        "The guardian at " + url + " did not answer: " + ex.GetBaseException().Message,
                        "Check the address and port, that the server is reachable from here (VPN?), and that the guardian service is running there ('golem guardian status').");
                    return fuera;
                }

                // A 403 carries the guardian's own error code in clear text; every other status
                // except 200 is treated as "not a guardian".
                if (codigo == 403)
                {
                    // El guardián ha dicho por qué.
                    string error = "(sin codigo)", recovery = "";
                    JsonObject o = null;
                    try
                    {
                        o = JsonNode.Parse(cuerpo) as JsonObject;
                        // If error is missing, parsing stops here: recovery stays empty and error
                        // keeps its placeholder.
                        error    = o["error"].GetValue<string>();
                        recovery = o["recovery"].GetValue<string>();
                    }
                    catch (Exception) { /* cuerpo que no es nuestro: se avisa con lo que hay */ }

                    // Ocupado y con detalle: el aviso lleva quién tiene la sesión y la espera.
                    if (o == null || !string.Equals(error, "toque_ocupado", StringComparison.Ordinal) || o["detail_box"] == null)
                    {
                        fuera.Fallo = Fallo.De("guardian_toque_rechazado", "The guardian refused the knock: " + error + ".", recovery);
                        return fuera;
                    }

                    EsperaDelGuardian espera;
                    // In the direct knock the guardian key to check the busy detail against is the
                    // one from the TLS certificate that was seen.
                    fuera.Fallo = FalloOcupado(o, error, recovery, armado, visto.Spki, CONFIANZA_TLS, out espera);
                    fuera.Espera = espera;
                    return fuera;
                }
                if (codigo != (int)HttpStatusCode.OK)
                {
                    fuera.Fallo = Fallo.De("guardian_sin_respuesta",
                        "The guardian at " + url + " answered HTTP " + codigo + ".",
                        "That address may not be a Golem guardian. Check the port.");
                    return fuera;
                }

                string linea;
                try { linea = Descifrar(clave, cuerpo, nonce); }
                catch (Exception ex)
                {
                    fuera.Fallo = Fallo.De("guardian_respuesta_ilegible",
                        "The guardian's answer could not be decrypted (" + ex.GetType().Name + ").",
                        "Knock again. If it keeps failing, the guardian and this client do not speak the same version.");
                    return fuera;
                }

                var partes = linea.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The fourth word of the decrypted line is the fingerprint the guardian declares.
                // A shorter line yields "" and is refused below.
                var huellaDeLaLinea = partes.Length >= 4 ? partes[3] : "";
                // With no certificate seen, or a different one, nothing is returned, even though
                // the line could be decrypted.
                if (string.IsNullOrEmpty(visto.Huella) || !string.Equals(huellaDeLaLinea, visto.Huella, StringComparison.OrdinalIgnoreCase))
                {
                    fuera.Fallo = Fallo.De("guardian_cert_no_casa",
                        "The TLS certificate seen when knocking is not the guardian's: something is in the middle.",
                        "Do not connect. Check the network path to the server (proxy, TLS inspection, wrong address).");
                    return fuera;
                }

                fuera.Linea    = linea;
                fuera.Guardian = armado.ParaElEstado("direct");
                // The takeover record is optional: if it is missing or unreadable, the knock still
                // succeeds.
                try { fuera.Relevo = LeerRelevo(JsonNode.Parse(cuerpo) as JsonObject, armado, visto.Spki); }
                catch (Exception) { fuera.Relevo = null; }
                return fuera;
            }
        }
        finally { clave.Dispose(); }
    }
}
