// Guardián — el toque: cifrar, firmar, mandarlo por el portal, interpretar la respuesta.

using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Unicode;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace Golem;

// :: Armar el toque: cifrado, firmado, y la respuesta que vuelve por el portal.

public static partial class TecnicoDelGuardian
{
    /// <summary>
    /// This overload and the next one fill in sessionRef as null and the wait value as
    /// ESPERA_SIN_DECIR.
    /// </summary>
    public static ToqueArmado Armar(string carpeta, ToqueDelTecnico fuera)
        => Armar(carpeta, fuera, null);
    public static ToqueArmado Armar(string carpeta, ToqueDelTecnico fuera, string sessionRef)
        => Armar(carpeta, fuera, sessionRef, ESPERA_SIN_DECIR);
    /// <summary>Arma el toque con la clave y la credencial de esta carpeta, firmado con la clave
    /// del técnico.</summary>
    /// <returns>null si no se puede —y entonces en fuera.Fallo se dice qué falta—.</returns>
    public static ToqueArmado Armar(string carpeta, ToqueDelTecnico fuera, string sessionRef, int espera)
    {
        if (!HayClave(carpeta))
        {
            fuera.Fallo = Fallo.De("guardian_sin_clave",
                "This computer has no guardian key.",
                "Run 'golem-client --guardian-key' to create it, give the fingerprint it prints to your company, and install the credential they send you with 'golem-client --guardian-cred <file>'.");
            return null;
        }

        var cred = System.IO.Path.Combine(carpeta, FICHERO_CREDENCIAL);
        if (!File.Exists(cred))
        {
            fuera.Fallo = Fallo.De("guardian_sin_credencial",
                "This computer has a guardian key but no technician credential.",
                "Ask your company for a credential for this key (golem-client --guardian-key prints its fingerprint) and install it with 'golem-client --guardian-cred <file>'.");
            return null;
        }

        var pegada = File.ReadAllText(cred).Trim();
        // Texts in English because the failure ends up in the knock's English messages.
        var c = Credencial.Comprobar(pegada, Textos.De("en"));
        if (!c.Valida)
        {
            fuera.Fallo = Fallo.De("guardian_" + c.Codigo, "The technician credential is not valid: " + c.Motivo,
                c.Codigo == "credencial_caducada"
                  ? "Ask your company for a new credential and install it with 'golem-client --guardian-cred <file>'."
                  : "Install a valid credential with 'golem-client --guardian-cred <file>'.");
            return null;
        }

        ECDsa clave;
        try { clave = LeerClave(carpeta); }
        catch (Exception ex)
        {
            fuera.Fallo = Fallo.De("guardian_sin_clave",
                "The guardian key of this computer cannot be read (" + ex.Message + ").",
                "It only opens for the Windows account that created it. Create one for this account with 'golem-client --guardian-key'.");
            return null;
        }

        var spki    = clave.ExportSubjectPublicKeyInfo();
        var huellaC = Huella.DeSpki(spki);
        // Same check as ComandoCredencial: a credential copied in from another key is rejected
        // before anything is signed.
        if (!string.Equals(huellaC, c.Huella, StringComparison.Ordinal))
        {
            fuera.Fallo = Fallo.De("guardian_credencial_de_otra_clave",
                "The installed credential belongs to another key.",
                "Install the credential issued for this computer's key with 'golem-client --guardian-cred <file>'.");
            // The key is released here because no ToqueArmado will own it; on every later path its
            // owner is the caller.
            clave.Dispose();
            return null;
        }

        // El nonce lo pone el cliente y el guardián solo lo repite: eso es lo que lo hace
        // distinguible de una respuesta reciclada.
        var nonce  = RandomNumberGenerator.GetBytes(16);
        // Base64url without padding, e.g. 16 bytes give 22 characters. The portal claim and the
        // signature checks compare it as text, so the encoding must not change.
        var nonce64 = Convert.ToBase64String(nonce).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Seconds since the epoch, inside the signed text, so the guardian can judge how fresh the
        // knock is.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // Firmado con la clave de técnico: id de la credencial, nonce y hora.
        var firmado = c.Id + "|" + nonce64 + "|" + ts;
        var sig = clave.SignData(Encoding.UTF8.GetBytes(firmado), HashAlgorithmName.SHA256);

        var o = new JsonObject();
        o["v"] = 1;
        // The credential goes in exactly as read from the file (trimmed), not re-serialised.
        o["credential"] = pegada;
        o["pubkey"] = Convert.ToBase64String(spki);
        o["nonce"]  = nonce64;
        o["ts"]     = ts;
        o["sig"]    = Convert.ToBase64String(sig);

        // La referencia de sesión, si llega, va en el toque.
        if (!string.IsNullOrWhiteSpace(sessionRef))
            o["session_ref"] = sessionRef.Trim();

        // El campo wait solo va cuando se dice: ESPERA_SI es wait=true y ESPERA_NO wait=false.
        if (espera != ESPERA_SIN_DECIR)
            o["wait"] = (espera == ESPERA_SI);

        var armado = new ToqueArmado();
        armado.Clave      = clave;
        armado.Credencial = c;
        armado.Nonce      = nonce;
        armado.Nonce64    = nonce64;
        // From here on the caller owns armado.Clave and must dispose it; both knocks do so in
        // finally.
        armado.Cuerpo     = o.ToJsonString();
        return armado;
    }

    // ════════════════════════════════════════════════════════════════════════════════════
    //  LA IDENTIDAD, COMPROBADA ANTES DE FIARSE DE NADA
    // ════════════════════════════════════════════════════════════════════════════════════

    /// <summary>Toca el guardián de la ranura por el portal: el toque queda en el portal, se
    /// reclama la respuesta hasta que el guardián conteste o pase el plazo, y se comprueban la
    /// firma y la identidad de quien contesta antes de fiarse de nada. `pin`, si viene, es la
    /// huella que tecleó el técnico.</summary>
    public static Task<ToqueDelTecnico> TocarPorPortalAsync(string ranura, string pin, string carpeta, string portal, int segundosDeReclamo, int msEntreReclamos, Auditoria log, CancellationToken ct)
        => TocarPorPortalAsync(ranura, pin, carpeta, portal, segundosDeReclamo, msEntreReclamos, log, null, ct);

    /// <summary>
    /// Same as above, with the wait value left as ESPERA_SIN_DECIR.
    /// </summary>
    public static Task<ToqueDelTecnico> TocarPorPortalAsync(string ranura, string pin, string carpeta, string portal, int segundosDeReclamo, int msEntreReclamos, Auditoria log, string sessionRef, CancellationToken ct)
        => TocarPorPortalAsync(ranura, pin, carpeta, portal, segundosDeReclamo, msEntreReclamos, log, sessionRef, ESPERA_SIN_DECIR, ct);

    /// <summary>Toque por el portal con el wait tri-estado en `turno`.</summary>
    public static async Task<ToqueDelTecnico> TocarPorPortalAsync(string ranura, string pin, string carpeta, string portal, int segundosDeReclamo, int msEntreReclamos, Auditoria log, string sessionRef, int turno, CancellationToken ct)
    {
        var fuera = new ToqueDelTecnico();
        var armado = Armar(carpeta, fuera, sessionRef, turno);
        if (armado == null) return fuera;
        try
        {
            var p = new PortalDelGuardian(portal);
            var respuesta = await p.TocarAsync(ranura, armado.Cuerpo);
            if (!respuesta.Ok())
            {
                fuera.Fallo = FalloDelPortal(respuesta, ranura, p.Base);
                return fuera;
            }

            // El reclamo manda el nonce del toque; se reclama hasta que aparezca la respuesta o
            // llegue el plazo.
            string publicado = null;
            var reloj = System.Diagnostics.Stopwatch.StartNew();
            // The deadline is measured from the first claim, and each wait comes before its claim.
            // With 120 s and 2000 ms that is about 60 claims at most.
            while (reloj.ElapsedMilliseconds < segundosDeReclamo * 1000)
            {
                // Only this delay watches ct; the portal calls do not receive it.
                await Task.Delay(msEntreReclamos, ct);
                var reclamo = await p.ReclamarAsync(ranura, armado.Nonce64);
                if (reclamo.Estado == (int)HttpStatusCode.OK)
                {
                    // El campo viene en base64.
                    publicado = reclamo.Decodificado("blob");
                    if (publicado == null)
                    {
                        fuera.Fallo = Fallo.De("guardian_respuesta_ilegible",
                            "The portal handed over an answer that is not Base64 of UTF-8.",
                            "Knock again. If it keeps failing, the portal and this client do not speak the same version.");
                        return fuera;
                    }
                    break;
                }
                // 404 es «sin respuesta todavía»; 0, red o timeout; 5xx, el portal con
                // problemas. Ninguno es fatal: el guardián puede estar tardando.
                if (reclamo.Estado != 404 && reclamo.Estado != 0 && reclamo.Estado < 500)
                {
                    fuera.Fallo = FalloDelPortal(reclamo, ranura, p.Base);
                    return fuera;
                }
            }

            if (publicado == null)
            {
                // El portal llegó y el guardián no.
                fuera.Fallo = Fallo.De("guardian_sin_respuesta_del_guardian",
                    "The knock reached the portal, but the guardian of slot " + Cerradura.RanuraLegible(ranura) + " did not answer in " + segundosDeReclamo + " s.",
                    "The server is off, or the Golem Guardian service is not running there or cannot reach the portal; someone there has to look at 'golem guardian status'.");
                return fuera;
            }

            // Recado del guardián, no del portal: lo que lleva dentro lo firma el guardián, y lo
            // comprueba el cliente antes de decir «conecto».
            JsonObject respObj;
            try { respObj = JsonNode.Parse(publicado) as JsonObject; }
            catch (Exception) { respObj = null; }
            if (respObj == null)
            {
                fuera.Fallo = Fallo.De("guardian_respuesta_ilegible",
                    "The guardian's answer is not JSON.",
                    "Knock again. If it keeps failing, the guardian and this client do not speak the same version.");
                return fuera;
            }
            // The signature and the nonce are checked before the error field is read, so a refusal
            // the guardian did not sign is never shown as its own.
            var malos = VerificarFirma(respObj, armado.Nonce64, out var identidad);
            if (malos != null) { fuera.Fallo = malos; return fuera; }

            // La identidad de quien contesta, comprobada contra la huella que tecleó el técnico
            // o contra la que ya estaba anclada en este equipo.
            var conocida = IdentidadesConocidas.De(carpeta, ranura, log);
            // A typed PIN takes priority over the pinned identity: if they match it replaces the
            // pinned one, even when it differs.
            if (pin != null)
            {
                if (!string.Equals(pin, identidad, StringComparison.Ordinal))
                {
                    fuera.Fallo = Fallo.De("guardian_identidad_no_casa",
                        "The guardian of slot " + Cerradura.RanuraLegible(ranura) + " signed with identity " + identidad + ", not with the " + pin + " you asked for. Nothing was connected.",
                        "Check the fingerprint with 'golem guardian status' on the server. If it really is " + identidad + ", connect with 'golem_connect " + Cerradura.RanuraLegible(ranura) + " " + identidad + "'.");
                    // The guardian may already have opened a session for this knock; it is asked
                    // to close it so the seat is not held until it times out.
                    await SoltarSesionAsync(armado, publicado, log);
                    return fuera;
                }
            }
            else if (conocida != null && !string.Equals(conocida, identidad, StringComparison.Ordinal))
            {
                fuera.Fallo = Fallo.De("guardian_identidad_cambiada",
                    "The guardian of slot " + Cerradura.RanuraLegible(ranura) + " now signs as " + identidad + ", and this computer knows it as " + conocida + ". Nothing was connected: someone may be in the middle.",
                    "Have someone check on the server, with 'golem guardian status', which identity it has. If the change is legitimate (the guardian's certificate was recreated on that server), connect with 'golem_connect " + Cerradura.RanuraLegible(ranura) + " <new fingerprint>'.");
                await SoltarSesionAsync(armado, publicado, log);
                return fuera;
            }

            // Error answers are also signed (checked above), but they hold no connection line to
            // decrypt.
            if (respObj["error"] != null && !string.IsNullOrEmpty(respObj["error"].ToString()))
            {
                var error    = respObj["error"].ToString();
                var recovery = respObj["recovery"] == null ? "" : respObj["recovery"].ToString();

                // Ocupado, pero con detalle: el técnico recibe quién tiene la sesión y cómo
                // esperar su turno.
                if (error == "toque_ocupado" && respObj["detail_box"] != null)
                {
                    byte[] spkiDelGuardian;
                    // A missing or broken key leaves spki null, and FalloOcupado then marks the
                    // detail as not verified.
                    try { spkiDelGuardian = Convert.FromBase64String(respObj["guardian"].GetValue<string>()); }
                    catch (Exception) { spkiDelGuardian = null; }

                    EsperaDelGuardian espera;
                    fuera.Fallo = FalloOcupado(respObj, error, recovery, armado, spkiDelGuardian, ConfianzaPorElPortal(pin, conocida), out espera);
                    fuera.Espera = espera;
                    return fuera;
                }

                fuera.Fallo = Fallo.De("guardian_toque_rechazado",
                    "The guardian refused the knock: " + error + ".",
                    RecuperacionDelRechazo(error, recovery));
                return fuera;
            }

            string linea;
            try { linea = Descifrar(armado.Clave, publicado, armado.Nonce); }
            catch (Exception ex)
            {
                fuera.Fallo = Fallo.De("guardian_respuesta_ilegible",
                    "The guardian's answer could not be decrypted (" + ex.GetType().Name + ").",
                    "Knock again. If it keeps failing, the guardian and this client do not speak the same version.");
                return fuera;
            }
            // A valid decryption is not enough: only a connection line over https is accepted.
            if (!linea.StartsWith("golem_connect https://", StringComparison.Ordinal))
            {
                fuera.Fallo = Fallo.De("guardian_respuesta_ilegible",
                    "The guardian's answer is not a connection line.",
                    "Knock again. If it keeps failing, the guardian and this client do not speak the same version.");
                return fuera;
            }

            // Una identidad nueva, la de la primera vez o la que casó con la tecleada, se ancla
            // y se anuncia.
            var identidadDistinta = !string.Equals(conocida, identidad, StringComparison.Ordinal);
            if (identidadDistinta)
            {
                // The identity is stored only after decryption and the line check succeed, so a
                // failed knock never changes the pin.
                IdentidadesConocidas.Guardar(carpeta, ranura, identidad, HostDe(linea), log);
                fuera.Nota = pin != null
                    ? "The identity of the guardian of slot " + Cerradura.RanuraLegible(ranura) + " matched the fingerprint you gave (" + identidad + ") and is now pinned on this computer."
                    : "First connection to the guardian of slot " + Cerradura.RanuraLegible(ranura) + ": its identity " + identidad + " is now pinned on this computer. Check it against the one 'golem guardian install' printed (or 'golem guardian status' on the server); from now on a different identity is refused.";
            }

            var ident = new JsonObject();
            ident["fingerprint"] = identidad;
            ident["first_seen"]  = identidadDistinta;
            fuera.Identidad = ident;
            fuera.Linea     = linea;
            fuera.Guardian  = armado.ParaElEstado(CONFIANZA_PORTAL);
            fuera.Guardian.Add("identity", identidad);
            try { fuera.Relevo = LeerRelevo(respObj, armado, Convert.FromBase64String(respObj["guardian"].GetValue<string>())); }
            catch (Exception) { fuera.Relevo = null; }
            return fuera;
        }
        catch (OperationCanceledException)
        {
            fuera.Fallo = Fallo.De("guardian_cancelado", "The knock was cancelled.", "Knock again.");
            return fuera;
        }
        finally { armado.Clave.Dispose(); }
    }

    /// <summary>Comprueba que la respuesta que vino por el portal la firmó el guardián (P-256) y
    /// que contesta a este toque. Devuelve el fallo, o null y la huella del guardián.</summary>
    public static JsonNode VerificarFirma(JsonObject o, string nonce64, out string identidad)
    {
        identidad = null;
        // Missing signature fields produce their own error, separate from a signature that does
        // not verify.
        if (o["guardian"] == null || o["gsig"] == null)
            return Fallo.De("guardian_respuesta_sin_firma",
                "The answer that came through the portal is not signed by the guardian. Nothing was connected.",
                "The server's guardian is older than this client, or someone in the middle stripped the signature. Update the guardian (golem guardian remove and install with this version) and knock again.");
        try
        {
            var spki  = Convert.FromBase64String(o["guardian"].GetValue<string>());
            var firma = Convert.FromBase64String(o["gsig"].GetValue<string>());
            // Only P-256 keys are accepted before importing, so no other curve or algorithm gets
            // used.
            if (!PuertaDelGuardian.EsP256(spki))
                throw new CryptographicException("no es una P-256");
            using (var publica = ECDsa.Create())
            {
                publica.ImportSubjectPublicKeyInfo(spki, out _);
                var texto = SondeoDelGuardian.TextoFirmado(o);
                if (!publica.VerifyData(Encoding.UTF8.GetBytes(texto), firma, HashAlgorithmName.SHA256))
                    throw new CryptographicException("la firma no verifica");
                // The nonce is checked after the signature, so the value compared is one the
                // guardian signed; this rejects an old answer replayed from another knock.
                if (o["nonce"] == null || !string.Equals(o["nonce"].GetValue<string>(), nonce64, StringComparison.Ordinal))
                    throw new CryptographicException("es la respuesta a otro toque");
                // The returned identity is the fingerprint of the signing key, not any field the
                // answer claims.
                identidad = Huella.DeSpki(spki);
                return null;
            }
        }
        catch (Exception ex)
        {
            return Fallo.De("guardian_respuesta_firma",
                "The guardian's signature on the answer that came through the portal does not hold (" + ex.Message + "). Nothing was connected.",
                "Someone between the server and this computer changed the answer. Knock again; if it keeps happening, do not use the portal for this server and tell whoever runs it.");
        }
    }

    /// <summary>El host de la línea de conexión, o vacío.</summary>
    private static string HostDe(string linea)
    {
        try { return new Uri(linea.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]).Host; }
        catch (Exception) { return ""; }
    }

    /// <summary>Lo que dijo el portal, en palabras del técnico.</summary>
    private static JsonNode FalloDelPortal(RespuestaDelGuardian r, string ranura, string portal)
    {
        switch (r.Estado)
        {
            // 0 here means no HTTP answer at all: network error or timeout.
            case 0:
                return Fallo.De("guardian_portal_sin_respuesta",
                    "The portal " + portal + " did not answer (" + r.Mensaje + ").",
                    "Check this computer's connection and try again. If the server has a reachable address, 'golem_connect guardian:https://<server>:<port>' knocks without the portal.");
            case 404:
                return Fallo.De("guardian_ranura_desconocida",
                    "The portal has no guardian slot " + Cerradura.RanuraLegible(ranura) + ".",
                    "Check the eight digits with whoever installed the guardian ('golem guardian status' shows them).");
            case 409:
                return Fallo.De("guardian_ranura_ocupada",
                    "Another knock on slot " + Cerradura.RanuraLegible(ranura) + " is waiting for the guardian.",
                    "Someone else has just knocked on this server. Try again in a minute.");
            default:
                return Fallo.De("guardian_portal_" + r.Estado,
                    "The portal answered HTTP " + r.Estado + " (" + r.Mensaje + ").",
                    "Try again in a minute. If it keeps failing, the portal is having trouble.");
        }
    }

    /// <summary>Abre un sobre del guardián: ECDH con la clave del técnico y la efímera del
    /// sobre, y AES-GCM con la etiqueta en los últimos 16 bytes.</summary>
    public static string Descifrar(ECDsa clave, string respuesta, byte[] nonce)
    {
        var sobre = JsonNode.Parse(respuesta);
        // The signing key is reused for ECDH, so the private parameters are exported. The shared
        // key also depends on the knock's nonce.
        using (var propia = ECDiffieHellman.Create(clave.ExportParameters(true)))
        using (var efimera = ECDiffieHellman.Create())
        {
            efimera.ImportSubjectPublicKeyInfo(Convert.FromBase64String(sobre["epk"].GetValue<string>()), out _);
            var compartida = PuertaDelGuardian.ClaveCompartida(propia, efimera.PublicKey, nonce);
            var iv   = Convert.FromBase64String(sobre["iv"].GetValue<string>());
            var blob = Convert.FromBase64String(sobre["blob"].GetValue<string>());
            // The tag is the last 16 bytes; a blob shorter than 16 throws here and the caller
            // reports it as unreadable.
            var cifrado  = new byte[blob.Length - 16];
            var etiqueta = new byte[16];
            Buffer.BlockCopy(blob, 0, cifrado, 0, cifrado.Length);
            Buffer.BlockCopy(blob, cifrado.Length, etiqueta, 0, 16);
            var claro = new byte[cifrado.Length];
            using (var aes = new AesGcm(compartida, 16))
            {
                aes.Decrypt(iv, cifrado, etiqueta, claro);
                // Wiped only when decryption succeeds; if the tag fails, Decrypt throws before
                // this line.
                CryptographicOperations.ZeroMemory(compartida);
                return Encoding.UTF8.GetString(claro);
            }
        }
    }
}
