// Guardián — qué hacer con el rechazo de un toque: ocupado, relevo y consejo.

using System;
using System.Globalization;
using System.Net.Http;
using System.Text.Unicode;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem;

// :: El detalle del rechazo — descifrado, y con su firma comprobada antes de usarlo.

public static partial class TecnicoDelGuardian
{
    /// <summary>Un guardián anterior a 1.6.5 contesta guardian_sin_tunel también cuando
    /// Cloudflare le niega el túnel rápido; se añade al consejo, salvo que ya lo diga.</summary>
    public static string RecuperacionDelRechazo(string error, string recovery)
    {
        if (error != "guardian_sin_tunel") return recovery;
        // Checked by text so the advice is not added twice when the guardian already gives it.
        if (recovery != null && recovery.Contains("not an HTTP 429 from Cloudflare")) return recovery;
        return (recovery + " A guardian older than 1.6.5 also answers this when Cloudflare refuses the quick tunnel with HTTP 429: its rate limit for the server's public IP (error 1015; other guardians behind that IP then fail at the same time) or its tunnel service refusing for a while. Both are temporary and the server is fine: wait a few minutes before knocking again. A guardian 1.6.5 or later says so itself with guardian_tunnel_rate_limited.").Trim();
    }

    /// <summary>De dónde viene la identidad cuando se tocó por el portal.</summary>
    public static string ConfianzaPorElPortal(string pin, string conocida)
    {
        if (pin != null) return CONFIANZA_PIN;
        if (conocida != null) return CONFIANZA_PORTAL;
        return CONFIANZA_PRIMERA_VEZ;
    }

    /// <summary>El rechazo de un guardián ocupado: el detalle descifrado, si su firma casa con la
    /// del guardián el consejo se hace con él, y la espera queda para quien la quiera.</summary>
    public static JsonNode FalloOcupado(JsonObject o, string error, string recovery, ToqueArmado armado, byte[] spki, string confianza, out EsperaDelGuardian espera)
    {
        espera = null;
        JsonObject detalle = null;
        var verificado = false;
        try
        {
            // The detail is only trusted if its signature, over nonce plus canonical JSON, matches
            // the guardian's key.
            var claro = Descifrar(armado.Clave, o["detail_box"].ToJsonString(), armado.Nonce);
            detalle = JsonNode.Parse(claro) as JsonObject;
        }
        catch (Exception) { detalle = null; }

        if (detalle != null)
        {
            try
            {
                if (o["dsig"] != null && spki != null)
                {
                    var texto = PuertaDelGuardian.TextoDelDetalle(armado.Nonce64, PuertaDelGuardian.Canonico(detalle));
                    verificado = PuertaDelGuardian.FirmaValida(spki, texto, Convert.FromBase64String(o["dsig"].GetValue<string>()));
                }
            }
            catch (Exception) { verificado = false; }

            // The wait object is built even when the signature fails; its Confianza field and
            // detail_verified tell the caller that.
            espera = new EsperaDelGuardian();
            espera.WaitToken = TextoDe(detalle, "wait_token");
            espera.EventsUrl = TextoDe(detalle, "events_url");
            espera.SessionId = TextoDe(detalle, "session_id");
            espera.Hora      = DateTimeOffset.UtcNow;
            espera.Spki      = spki == null ? null : Convert.ToBase64String(spki);
            espera.Confianza = confianza;
            // El token de espera no sale en el detalle que se enseña.
            detalle.Remove("wait_token");
        }

        var cuerpo = Fallo.Cuerpo("guardian_toque_rechazado", "The guardian refused the knock: " + error + ".",
            verificado ? RecuperacionDeOcupado(detalle, recovery) : recovery);
        if (detalle != null) cuerpo["detail"] = detalle;
        cuerpo["detail_verified"] = verificado;
        cuerpo["detail_trust"]    = confianza;
        return McpToolResult.ErrorJson(cuerpo);
    }

    /// <summary>El consejo con quién tiene la sesión, desde cuándo, y el puesto en la cola; el
    /// genérico si el detalle no se deja leer.</summary>
    public static string RecuperacionDeOcupado(JsonObject d, string generico)
    {
        try
        {
            var abierta = DateTimeOffset.Parse(d["opened_at"].GetValue<string>(), CultureInfo.InvariantCulture);
            var quieto  = d["idle_for_s"].GetValue<int>() / 60;
            // Rounded up: 61 s is 2 min, so it never shows 0 while time is left. The idle time
            // rounds down.
            var caduca  = (d["expires_in_s"].GetValue<int>() + 59) / 60;
            var quien = d["holder"].GetValue<string>() + " holds the session on this server since "
                + abierta.ToUniversalTime().ToString("HH:mm", CultureInfo.InvariantCulture)
                + " UTC and has been idle for " + quieto + " min; it expires in " + caduca + " min unless they call again. ";
            // Position 0 means the knock did not join the queue, which is what happens without
            // wait=true.
            if (d["queue_position"].GetValue<int>() == 0)
                return quien + "You are not in the queue (" + d["queue"].GetValue<int>()
                    + " waiting) and the holder has not been told that you knocked. To wait for your turn, call golem_connect again with wait=true; to ask them, golem_notify; or try again later.";
            return quien + "You are #" + d["queue_position"].GetValue<int>() + " of " + d["queue"].GetValue<int>()
                + " waiting. Ask them, or try again later.";
        }
        catch (Exception)
        {
            return generico;
        }
    }

    /// <summary>El relevo que firmó el guardián: de quién tomó la sesión y cuántos trabajos
    /// terminó. null si no lo hay o su firma no casa.</summary>
    public static JsonObject LeerRelevo(JsonObject o, ToqueArmado armado, byte[] spki)
    {
        try
        {
            if (o == null || o["takeover_box"] == null || o["tsig"] == null || spki == null) return null;
            var claro = Descifrar(armado.Clave, o["takeover_box"].ToJsonString(), armado.Nonce);
            var relevo = JsonNode.Parse(claro) as JsonObject;
            if (relevo == null) return null;
            // Signed the same way as the busy detail, bound to this knock's nonce.
            var texto = PuertaDelGuardian.TextoDelDetalle(armado.Nonce64, PuertaDelGuardian.Canonico(relevo));
            if (!PuertaDelGuardian.FirmaValida(spki, texto, Convert.FromBase64String(o["tsig"].GetValue<string>())))
                return null;
            var fuera = new JsonObject();
            fuera.Add("took_over_from", relevo["took_over_from"].GetValue<string>());
            fuera.Add("killed_jobs", relevo["killed_jobs"].GetValue<int>());
            return fuera;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string TextoDe(JsonObject o, string clave)
    {
        try { return o[clave] == null ? null : o[clave].GetValue<string>(); }
        catch (Exception) { return null; }
    }
}
