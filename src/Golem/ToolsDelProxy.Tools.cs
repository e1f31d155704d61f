/*
 * Implements the rest of the proxy's tools and the helpers that connect shares. AbrirAsync builds
 * an HTTP transport with the bearer token and licence headers, pins the certificate when a
 * fingerprint is given, initialises an MCP session, lists the catalog and registers it in the
 * Puente. A failed greeting is classified as token, fingerprint, TLS, protocol or network, each
 * with its own advice. golem_status probes every connection live, golem_call either forwards with
 * the Puente's time cap or dispatches a 'resume' to a connect wait or a pending call. golem_notify
 * and golem_listen resolve a guardian mailbox endpoint from an alias (as holder) or a slot (as
 * waiter).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using Talvivio.Mcp;
using Talvivio.Mcp.Server;
using HttpTransport = Talvivio.Mcp.HttpTransport;

namespace Golem
{
    public partial class ToolsDelProxy
    {
        // -- Segundos que quedan del plazo de la llamada --------------------
        // Lo que una llamada cede al toque en curso: su plazo menos lo que ya
        // gastó, nunca menos de un segundo.
        public static int SegundosQueQuedan(int segundos, long gastadoMs)
        {
            // Integer division drops partial seconds. Example: 45 s with 12800 ms spent gives 45 -
            // 12 = 33. With 50000 ms spent it gives -5, which becomes 1.
            long queda = segundos - (gastadoMs / 1000L);
            return queda < 1L ? 1 : (int)queda;
        }

        // -- La respuesta cuando el toque sigue en camino ------------------
        public static JsonNode EnCurso(string ranura, int segundos)
        {
            // No call_id here. Repeating the same eight digits finds the knock in _enCurso by slot
            // and pin.
            JsonObject salida = new JsonObject();
            salida["status"] = JsonValue.Create("pending");
            salida["slot"] = JsonValue.Create(Cerradura.RanuraLegible(ranura));
            salida["message"] = JsonValue.Create(
                "The knock is on its way but the guardian has not answered within " + segundos
                + " s: it picks knocks up on its next poll, then opens the tunnel."
                + " It keeps going in the background.");
            salida["recovery"] = JsonValue.Create(
                "Call golem_connect again now with the SAME eight digits: it picks up this"
                + " same knock, it does not send a new one. Do not wait for the person,"
                + " and do not change the digits.");
            return McpToolResult.Json(salida);
        }

        // -- Licencia ------------------------------------------------------

        // Las cabeceras de la licencia que viajan con cada conexion al agente.
        public static void PonerLicencia(Dictionary<string, string> cabeceras, Licencia licencia)
        {
            // Without headers or a licence nothing is added.
            if (cabeceras == null || licencia == null)
            {
                return;
            }
            // These headers go into the transport AbrirAsync builds, together with the bearer
            // token.
            cabeceras["X-Golem-License-Mode"] = licencia.NombreDelModo();
            cabeceras["X-Golem-License-Id"] = licencia.IdDeLicencia;
            if (!String.IsNullOrEmpty(licencia.HashCorto))
            {
                cabeceras["X-Golem-License-Hash"] = licencia.HashCorto;
            }

            // El titular solo va fuera del modo de evaluacion.
            if (!(licencia.EsEvaluacion()) && !(String.IsNullOrWhiteSpace(licencia.Titular)))
            {
                cabeceras["X-Golem-License-Holder"] =
                    Licencia.CodificarTitular(licencia.Titular);
            }
        }

        // El tope de evaluacion se mira al conectar, no al arrancar.
        public JsonNode PegaPorElTope()
        {
            // Only evaluation licences have a cap. Any other mode returns null and may open
            // connections freely.
            if (_licencia == null || !(_licencia.EsEvaluacion()))
            {
                return null;
            }
            // Example: MaxConexiones 1 and one connection held gives 1 < 1 false, so the refusal
            // is built.
            if (_puente.Cuantas() < _licencia.MaxConexiones())
            {
                return null;
            }

            // The refusal lists every held connection as "alias -> url", so Claude can pick one to
            // disconnect.
            List<string> tenidas = new List<string>();
            string aviso;
            foreach (Conexion dentro in _puente.Conexiones())
            {
                tenidas.Add(dentro.Alias + " -> " + dentro.Url);
            }
            // The extra sentence depends on look-only mode, which limits which tools work on the
            // single connection.
            if (_licencia.SoloMirar())
            {
                aviso = "In evaluation mode that one connection can only LOOK (host_info, files, screenshots,"
                    + " the windows and controls on the desktop, processes, services status, FoxAgent inspection);"
                    + " tools that act answer tope_de_evaluacion too.";
            }
            else
            {
                aviso = "Every tool works in this mode; the only thing you cannot do is"
                    + " hold two hosts connected at once.";
            }
            return Fallo.De("tope_de_evaluacion",
                "Mode " + _licencia.NombreDelModo() + " allows " + _licencia.MaxConexiones()
                + " live connection, and there already is one: " + String.Join(", ", tenidas)
                + ". " + aviso,
                "Call golem_disconnect to let go of the one in use, or buy a seat at "
                + "https://licencias.example"
                + " (the id of this machine comes out of 'golem-client --machine-id',"
                + " and golem_status says it too).");
        }

        // -- Lo que pasa cuando ya había un alias con ese nombre -----------
        private async Task<JsonNode> ResolverAliasAsync(
            Conexion vieja, LineaDeConexion linea, string alias,
            CancellationToken ct)
        {
            // The old connection is probed live, within PLAZO_DE_SONDEO_MS.
            Sondeo sondeo = await _puente.SondearAsync(vieja, Puente.PLAZO_DE_SONDEO_MS);
            if (sondeo.Viva)
            {
                // Viva: si es el MISMO agente se reusa; si es otro, se deja
                // todo como estaba y se avisa de quién manda en ese alias.
                if (!(vieja.MismoAgente(linea.Url, linea.Token, linea.Huella)))
                {
                    return Fallo.De("alias_en_uso",
                        "The alias '" + alias + "' is already taken by a LIVE connection to "
                        + vieja.Url + (String.IsNullOrEmpty(vieja.Huella) ? "" : " (fingerprint "
                        + vieja.Huella.Substring(0, Math.Min(12, vieja.Huella.Length)) + "...)")
                        + ", and the line you brought belongs to a different agent.",
                        "Use another alias, or call golem_disconnect on that one first if you know the connection is of no use to anybody any more.");
                }
                return await ReusadaAsync(vieja,
                    "You were already connected to that agent with that alias and that token:"
                    + " nothing was opened again, and the tools are still where they were.");
            }

            // Muerta de verdad: se suelta y se abre la nueva.
            await _puente.QuitarMuertaAsync(alias);
            _ultimoReemplazo = sondeo.Explicacion(vieja);
            return null;
        }

        // Ya hay una conexion por ese guardian: si esta viva no se toca otra
        // vez; si ha muerto, se suelta y se deja pasar.
        private async Task<JsonNode> YaHaySesionAsync(
            Conexion dentro, string alias)
        {
            Sondeo sondeo = await _puente.SondearAsync(dentro, Puente.PLAZO_DE_SONDEO_MS);
            if (!(sondeo.Viva))
            {
                // The explanation is kept only when the dead connection had the requested alias,
                // because replaced_dead refers to that alias.
                if (String.Equals(dentro.Alias, alias, StringComparison.OrdinalIgnoreCase))
                {
                    _ultimoReemplazo = sondeo.Explicacion(dentro);
                }
                // The dead connection is removed whatever its alias, and null lets the knock go
                // ahead.
                await _puente.QuitarMuertaAsync(dentro.Alias);
                return null;
            }
            // Alias is compared case-insensitively. A live connection under another alias is
            // refused, because a new knock would close its session.
            if (String.Equals(dentro.Alias, alias, StringComparison.OrdinalIgnoreCase))
            {
                return await ReusadaAsync(dentro,
                    "You already hold this guardian's session with that alias: nothing was knocked again,"
                    + " and the tools are still where they were.");
            }
            return Fallo.De("guardian_already_connected",
                "The connection '" + dentro.Alias + "' (" + dentro.Url
                + ") already holds the session on that guardian, and it is alive."
                + " Knocking again from this computer would close it on the spot:"
                + " a guardian holds one session per technician computer."
                + " Nothing was knocked.",
                "If you opened '" + dentro.Alias + "' yourself, use it (golem_call with alias '"
                + dentro.Alias + "'). If you did not, it belongs to another conversation"
                + " working on that server: tell the human, and only call golem_disconnect"
                + " on it if they say that work is over.");
        }

        // Una conexion reusada: sus datos, y el host preguntado otra vez.
        private async Task<JsonNode> ReusadaAsync(Conexion vieja, string mensaje)
        {
            // A reused connection reports no skipped tools and gets host_info asked again.
            JsonObject o = RespuestaDeConexion(vieja, new JsonArray());
            o["reused"] = JsonValue.Create(true);
            o["message"] = JsonValue.Create(mensaje);
            o["host"] = await HostRemotoAsync(vieja);
            return McpToolResult.Json(o);
        }

        // -- Abrir ---------------------------------------------------------
        private async Task<JsonNode> AbrirAsync(
            LineaDeConexion linea, string alias, CancellationToken ct)
        {
            // Keys are case-insensitive. The same dictionary is stored in the Conexion.
            Dictionary<string, string> cabeceras =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            cabeceras["Authorization"] = "Bearer " + linea.Token;
            PonerLicencia(cabeceras, _licencia);
            HttpTransport transporte = new HttpTransport(linea.Endpoint(), cabeceras, 250);

            bool anclada = false;
            if (!String.IsNullOrWhiteSpace(linea.Huella))
            {
                // A fingerprint the transport rejects is reported as an invalid cert_sha256, with
                // the transport's error.
                if (!transporte.PinCertificate(linea.Huella))
                {
                    return Fallo.Invalido("cert_sha256", linea.Huella, transporte.LastError);
                }
                // 'anclada' marks that a fingerprint was pinned, and it drives 'pinned' and the
                // trust level.
                anclada = true;
            }

            if (!transporte.Open())
            {
                return Fallo.De(FALLO_RED,
                    "Could not set up the connection: " + transporte.LastError,
                    "Check the URL in the line you were given.");
            }
            McpSession sesion = new McpSession(transporte);
            sesion.StartReader();
            // Initialize blocks for up to 30000 ms, so it runs on the thread pool.
            RpcResponse saludo = await Task.Run(
                () => sesion.Initialize("golem-proxy", Arranque.Version(), 30000));
            if (saludo == null || saludo.IsError || !sesion.Initialized)
            {
                // The failure is classified before the reader is stopped and the transport closed,
                // so it reads the greeting's own LastError.
                JsonNode porQue = PorQueNoSaludo(linea, transporte, saludo);
                sesion.StopReader();
                transporte.Close();
                return porQue;
            }

            // The catalog is listed only after a good greeting. A failure here closes everything
            // and nothing is registered.
            McpToolList lista = await Task.Run(
                () => McpTools.List(sesion, 30000));
            if (!lista.Ok)
            {
                sesion.StopReader();
                transporte.Close();
                return Fallo.De(FALLO_RED,
                    "The agent greeted back but gave no catalog: " + lista.Reason,
                    "Try again; if it keeps happening, restart the agent on that machine.");
            }

            Conexion conexion = new Conexion(
                alias, linea.Url, transporte, sesion, anclada, cabeceras,
                Confianza(linea.EsHttps(), anclada));
            conexion.Huella = linea.Huella ?? "";
            // ServerInfo is parsed once per field. OVacio turns a blank value into "{}", so the
            // parse gets an object.
            conexion.ServidorNombre = Puente.Texto(JsonNode.Parse(OVacio(sesion.ServerInfo)), "name");
            conexion.ServidorVersion = Puente.Texto(JsonNode.Parse(OVacio(sesion.ServerInfo)), "version");

            JsonArray todas = Array(lista.ToolsJson);
            // The Puente registers the remote tools under the alias and returns the ones it
            // skipped.
            JsonArray saltadas = await _puente.AnadirAsync(conexion, todas);

            JsonObject salida = RespuestaDeConexion(conexion, saltadas);
            // A pending replacement explanation is reported on this opening only, then cleared.
            if (!String.IsNullOrEmpty(_ultimoReemplazo))
            {
                salida["replaced_dead"] = JsonValue.Create(true);
                salida["replaced_reason"] = JsonValue.Create(_ultimoReemplazo);
                _ultimoReemplazo = null;
            }
            salida["host"] = await HostRemotoAsync(conexion);
            // other_sessions comes from host_info's 'sessions' and is null when host_info failed.
            salida["other_sessions"] = OtrasSesiones(salida["host"]);
            return McpToolResult.Json(salida);
        }

        // Qué se le cuenta a Claude de una conexión que ya está abierta y lista.
        private JsonObject RespuestaDeConexion(Conexion conexion, JsonArray saltadas)
        {
            JsonObject salida = new JsonObject();
            salida["alias"] = JsonValue.Create(conexion.Alias);
            salida["url"] = JsonValue.Create(conexion.Url);
            salida["pinned"] = JsonValue.Create(conexion.Anclada);
            salida["trust"] = JsonValue.Create(conexion.Confianza);

            JsonObject servidor = new JsonObject();
            servidor["name"] = JsonValue.Create(conexion.ServidorNombre);
            servidor["version"] = JsonValue.Create(conexion.ServidorVersion);
            salida["server"] = servidor;

            // Counts the names the Puente kept for this connection, which is not the catalog size.
            salida["tools_imported"] = JsonValue.Create(conexion.Nombres.Count);
            salida["tools"] = Nombres(conexion.Nombres);
            salida["tools_skipped"] = saltadas;
            return salida;
        }

        // Cuántas sesiones más tiene ese agente, ya descontada la de esta. Nunca
        // un negativo.
        public static JsonNode OtrasSesiones(JsonNode host)
        {
            if (host == null || host["sessions"] == null)
            {
                return null;
            }
            int otras;
            try
            {
                // Example: sessions 3 gives 2. Sessions 0 gives -1, clamped to 0. A value that is
                // not an int gives null.
                otras = host["sessions"].GetValue<int>() - 1;
            }
            catch (Exception)
            {
                return null;
            }
            return JsonValue.Create(Math.Max(0, otras));
        }

        // Por qué salió mal el saludo: protocolo, 401, TLS o red.
        public static string ClasificarSaludo(bool esHttps, bool conHuella, bool deTransporte, string detalle)
        {
            string donde = detalle ?? "";
            // Any error that is not from the transport is a protocol error, whatever the text
            // says.
            if (!(deTransporte))
            {
                return FALLO_PROTOCOLO;
            }
            // "401" anywhere in the text takes priority over TLS markers.
            if (donde.IndexOf("401", StringComparison.Ordinal) >= 0)
            {
                return FALLO_TOKEN;
            }
            // A TLS failure is a fingerprint mismatch when a fingerprint was given, and a missing
            // fingerprint when it was not. Over plain http it falls through to a network error.
            if (EsFalloDeTls(donde))
            {
                if (conHuella)
                {
                    return FALLO_HUELLA;
                }
                if (esHttps)
                {
                    return FALLO_SIN_HUELLA;
                }
            }
            return FALLO_RED;
        }

        // Cómo de confiada queda la conexion: con huella, "pin"; con https y
        // sin huella, la cadena; sin https, nada.
        public static string Confianza(bool esHttps, bool conHuella)
        {
            // A pinned fingerprint gives "pin" even over http. Otherwise https gives "chain" and
            // anything else "none".
            if (conHuella)
            {
                return "pin";
            }
            if (esHttps)
            {
                return "chain";
            }
            return "none";
        }

        // Si el error es de que la cadena del certificado no vale.
        public static bool EsCadenaNoValida(string detalle)
        {
            string donde = detalle ?? "";
            // All markers are matched case-sensitively except "certificate chain".
            return donde.IndexOf("RemoteCertificateChainErrors", StringComparison.Ordinal) >= 0
                || donde.IndexOf("RemoteCertificateNameMismatch", StringComparison.Ordinal) >= 0
                || donde.IndexOf("UntrustedRoot", StringComparison.Ordinal) >= 0
                || donde.IndexOf("PartialChain", StringComparison.Ordinal) >= 0
                || donde.IndexOf("NotTimeValid", StringComparison.Ordinal) >= 0
                || donde.IndexOf("certificate chain", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Si el error es de TLS.
        public static bool EsFalloDeTls(string detalle)
        {
            string donde = detalle ?? "";
            // Case-sensitive, so a lowercase "ssl" does not match.
            return donde.IndexOf("AuthenticationException", StringComparison.Ordinal) >= 0
                || donde.IndexOf("SSL", StringComparison.Ordinal) >= 0
                || donde.IndexOf("SslException", StringComparison.Ordinal) >= 0;
        }

        // Cuando el saludo sale mal se le dice a Claude por qué, y qué hacer,
        // en lugar de un error de red genérico.
        private static JsonNode PorQueNoSaludo(
            LineaDeConexion linea, HttpTransport transporte, RpcResponse saludo)
        {
            // No response, or one of these two error codes, counts as a transport failure. Any
            // other error code counts as a protocol answer.
            bool deTransporte = (saludo == null) || (saludo.ErrorCode == -32000)
                || (saludo.ErrorCode == -32001);
            string donde = transporte.LastError ?? "";
            if (saludo != null && !String.IsNullOrWhiteSpace(saludo.ErrorMessage))
            {
                // The RPC error message goes before the transport's last error, so both marker
                // checks see it.
                donde = saludo.ErrorMessage + " " + donde;
            }
            bool conHuella = !(String.IsNullOrWhiteSpace(linea.Huella));
            string que = ClasificarSaludo(linea.EsHttps(), conHuella, deTransporte, donde);
            switch (que)
            {
                case FALLO_TOKEN:
                    return Fallo.De(FALLO_TOKEN,
                        "The agent turned the token down (401).",
                        "The token changes on EVERY run of the agent: ask the person there for the new line.");
                case FALLO_HUELLA:
                    return Fallo.De(FALLO_HUELLA,
                        "The certificate the agent presents is not the one for the fingerprint it was given. " + donde,
                        "Ask for the line of the LATEST run: the certificate is made fresh every time, so an old fingerprint is no longer any good.");
                case FALLO_SIN_HUELLA:
                    // Sin huella, una cadena que no vale es el certificado
                    // autofirmado del agente.
                    if (EsCadenaNoValida(donde))
                    {
                        return Fallo.De(FALLO_SIN_HUELLA,
                            "The certificate the agent presents is SIGNED BY NOBODY KNOWN -- it is the self-signed one it makes on every run -- and no fingerprint was given to check it against. " + donde,
                            "Paste the WHOLE 'golem_connect ...' line: the fingerprint is at the end. (Through a tunnel with a certificate from a real CA, no fingerprint is needed.)");
                    }
                    // A TLS failure without chain markers breaks out and ends in the generic TLS
                    // message at the end.
                    break;
                case FALLO_PROTOCOLO:
                    return Fallo.De(FALLO_PROTOCOLO,
                        "The agent answered the greeting with an error: " + donde,
                        "Check that both sides are the same version of Golem.");
                default:
                    break;
            }

            // Only FALLO_RED reaches the default case, and it is answered here.
            if (que == FALLO_RED)
            {
                return Fallo.De(FALLO_RED,
                    "Could not talk to the agent at '" + linea.Url + "': " + donde,
                    "The agent is NOT answering. In order: that it is still running on that machine (it shuts itself down when idle); that the port can be reached from here (Test-NetConnection <host> -Port <port>); and that the machine's firewall -- or the provider's, if it is a VPS -- lets that port in.");
            }
            // Reached only by FALLO_SIN_HUELLA when the error showed no chain marker.
            return Fallo.De(FALLO_SIN_HUELLA,
                "TLS COULD NOT BE NEGOTIATED with the agent, and no fingerprint was given to check it against. " + donde,
                "Check that the agent was started WITH TLS -- if it was launched with --no-tls, its line starts with http:// and not https:// -- and paste the whole line.");
        }

        // Lo que contesta la máquina sobre SÍ misma. No es fatal si falla:
        // devuelve null y la conexion sigue.
        private async Task<JsonNode> HostRemotoAsync(Conexion conexion)
        {
            try
            {
                // host_info with a 30 s limit. A failed call, an error result or text that is not
                // JSON ends as null, and the caller keeps going.
                McpToolCall resultado = await Task.Run(
                    () => McpTools.Call(conexion.Sesion, "host_info", "{}", 30000));
                if (resultado.Ok && !resultado.IsError)
                {
                    // El texto del primer trozo es el JSON de host_info.
                    JsonNode contenido = Puente.Contenido(resultado.ContentJson);
                    JsonArray trozos = contenido as JsonArray;
                    if (trozos != null && trozos.Count > 0)
                    {
                        // Only the first content item is read, and its text is parsed as the host
                        // JSON.
                        string texto = Puente.Texto(trozos[0], "text");
                        return JsonNode.Parse(texto);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        // -- golem_disconnect ---------------------------------------------
        // Fuera una conexión --todas sus tools a la vez-- o todas, soltando
        // tambien la sesion del guardian si la habia.

        private async Task<JsonNode> DisconnectAsync(
            JsonNode args, CancellationToken ct)
        {
            string alias = McpArgs.Str(args, "alias", null);
            JsonArray cerradas = new JsonArray();
            // Lo que cada retirada dejó dicho de la sesión del guardian, por orden.
            List<Retirada> retiradas = new List<Retirada>();
            List<string> aliasDe = new List<string>();
            int quitadas = 0;

            if (String.IsNullOrWhiteSpace(alias))
            {
                // Sin alias, con varias conexiones, no se cierra nada salvo con
                // 'all': en Claude Desktop algunas pueden ser de otra conversacion.
                List<Conexion> tenidas = _puente.Conexiones();
                // More than one connection without 'all' closes nothing. With no connections the
                // loop adds nothing and the answer lists an empty 'disconnected'.
                if (tenidas.Count > 1 && !(McpArgs.Bool(args, "all", false)))
                {
                    return Puente.FaltaElAlias(tenidas,
                        "golem_disconnect without 'alias' would close all of them");
                }
                foreach (Conexion retirando in tenidas)
                {
                    cerradas.Add(JsonValue.Create(retirando.Alias));
                    retiradas.Add(await _puente.RetirarAsync(retirando.Alias));
                    aliasDe.Add(retirando.Alias);
                }
            }
            else
            {
                // The alias is normalised the same way connect does before it is looked up.
                alias = alias.Trim().ToLowerInvariant();
                if (_puente.Buscar(alias) == null)
                {
                    return Fallo.De("alias_desconocido",
                        "There is no connection with the alias '" + alias + "'.",
                        "Call golem_status to see which ones there are.");
                }
                cerradas.Add(JsonValue.Create(alias));
                retiradas.Add(await _puente.RetirarAsync(alias));
                aliasDe.Add(alias);
            }

            int guardianesCerrados = 0;
            int soltadas = 0;
            List<string> errores = new List<string>();
            // Tool removals are summed. Failed guardian releases are collected with their reasons.
            for (int g = 0; g < retiradas.Count; g++)
            {
                quitadas += retiradas[g].Quitadas;
                CierreDelGuardian d = retiradas[g].Cierre;
                if (d == null)
                {
                    continue;
                }
                guardianesCerrados++;
                if (d.Soltada)
                {
                    soltadas++;
                }
                else
                {
                    // The alias prefix is added only when more than one connection was retired.
                    errores.Add((retiradas.Count > 1 ? aliasDe[g] + ": " : "")
                        + (d.Motivo == null ? "unknown error" : d.Motivo));
                }
            }

            JsonObject salida = new JsonObject();
            salida["disconnected"] = cerradas;
            salida["tools_removed"] = JsonValue.Create(quitadas);
            salida["remaining"] = Alias(_puente.Conexiones());
            if (guardianesCerrados > 0)
            {
                // True only when every guardian connection closed here was released.
                salida["guardian_session_released"] = JsonValue.Create(soltadas == guardianesCerrados);
                if (errores.Count > 0)
                {
                    salida["guardian_release_error"] = JsonValue.Create(String.Join(" ", errores));
                }
            }
            return McpToolResult.Json(salida);
        }

        // -- golem_status --------------------------------------------------
        // Cuántas conexiones hay, desde cuándo, cuántas tools tiene cada una
        // y si el agente sigue vivo ahora mismo.

        private async Task<JsonNode> StatusConSondeoAsync(JsonNode args)
        {
            JsonArray arr = new JsonArray();
            // Connections are probed one after another, each within PLAZO_DE_SONDEO_MS.
            foreach (Conexion conexion in _puente.Conexiones())
            {
                JsonObject o = new JsonObject();
                o["alias"] = JsonValue.Create(conexion.Alias);
                o["url"] = JsonValue.Create(conexion.Url);
                o["pinned"] = JsonValue.Create(conexion.Anclada);
                o["trust"] = JsonValue.Create(conexion.Confianza);
                // Timestamps are formatted by Fecha. FechaONada gives null for a connection that
                // has made no call.
                o["connected_at"] = JsonValue.Create(Fecha(conexion.ConectadaEn));
                o["last_call"] = FechaONada(conexion.UltimaLlamada);
                o["calls"] = JsonValue.Create(conexion.Llamadas);
                o["tools"] = JsonValue.Create(conexion.Nombres.Count);
                if (conexion.Guardian != null)
                {
                    o["guardian"] = conexion.Guardian.DeepClone();
                }
                Sondeo sondeo = await _puente.SondearAsync(conexion, Puente.PLAZO_DE_SONDEO_MS);
                o["alive"] = JsonValue.Create(sondeo.Viva);
                o["alive_checked_at"] = JsonValue.Create(Fecha(DateTimeOffset.Now));
                if (!(sondeo.Viva))
                {
                    o["alive_reason"] = JsonValue.Create(sondeo.Explicacion(conexion));
                    // Si el guardian rechazo el token, se le pregunta por qué
                    // cerro la sesion.
                    if (conexion.Guardian != null && sondeo.PorElToken())
                    {
                        string motivo = await TecnicoDelGuardian.PorQueSeCerroAsync(
                            conexion.Url, Puente.TokenDe(conexion), conexion.Huella);
                        if (motivo != null)
                        {
                            o["alive_reason"] = JsonValue.Create(
                                "401: the guardian closed this session: " + motivo);
                        }
                    }
                }
                else
                {
                    // Set explicitly so the key is present with null for live connections.
                    o["alive_reason"] = null;
                }
                o["last_error"] = TextoONada(conexion.UltimoError);
                arr.Add(o);
            }
            JsonObject salida = new JsonObject();
            salida["connections"] = arr;
            salida["proxy_version"] = JsonValue.Create(Arranque.Version());
            salida["license"] = LicenciaJson(_licencia);
            return McpToolResult.Json(salida);
        }

        // La licencia tal como la ve golem_status.
        public static JsonNode LicenciaJson(Licencia licencia)
        {
            // A null licence is shown as a default Licencia.
            Licencia l = licencia ?? new Licencia();
            JsonObject o = new JsonObject();
            o["mode"] = JsonValue.Create(l.NombreDelModo());
            o["holder"] = JsonValue.Create(l.Titular);
            o["license_id"] = JsonValue.Create(l.IdDeLicencia);
            o["jwt_hash"] = TextoONada(l.HashCorto);
            o["maintenance"] = TextoONada(l.Mantenimiento);
            o["build_date"] = TextoONada(l.FechaDeBuild);
            o["machine_id"] = JsonValue.Create(Maquina.ConGuiones(l.MaquinaDeAqui));
            o["bound_to"] = TextoONada(Maquina.ConGuiones(l.MaquinaDeLaLicencia));
            // max_connections is a number only in evaluation mode and null in any other mode.
            if (l.EsEvaluacion())
            {
                o["max_connections"] = JsonValue.Create(l.MaxConexiones());
            }
            else
            {
                o["max_connections"] = null;
            }
            o["look_only"] = JsonValue.Create(l.SoloMirar());
            o["notice"] = TextoONada(l.Aviso);
            return o;
        }

        /// <summary>
        /// Cancellation is not passed on. Every probe runs to its own timeout.
        /// </summary>
        private Task<JsonNode> StatusAsync(JsonNode args, CancellationToken ct)
        {
            return StatusConSondeoAsync(args);
        }

        // -- golem_tools ---------------------------------------------------
        private async Task<JsonNode> ToolsAsync(
            JsonNode args, CancellationToken ct)
        {
            JsonNode mal;
            // Elegir picks the named connection, or the only one. On failure it hands back a ready
            // error in 'mal'.
            Conexion conexion = _puente.Elegir(args, out mal);
            if (conexion == null)
            {
                return mal;
            }

            // The catalog is read live, with a 30 s limit.
            McpToolList lista = await Task.Run(
                () => McpTools.List(conexion.Sesion, 30000));
            if (!lista.Ok)
            {
                return Fallo.De(FALLO_RED,
                    "Could not read the catalog of '" + conexion.Alias + "': " + lista.Reason,
                    "The remote agent shuts itself down. Ask for the new line and call golem_connect.");
            }

            JsonArray remotas = Array(lista.ToolsJson);
            // The Puente republishes the catalog and reports what it added and removed. The raw
            // remote schemas are returned alongside.
            JsonObject republicado = await _puente.SincronizarAsync(conexion, remotas);

            JsonObject salida = new JsonObject();
            salida["alias"] = JsonValue.Create(conexion.Alias);
            salida["tools"] = remotas;
            salida["republished"] = republicado;
            return McpToolResult.Json(salida);
        }

        // -- golem_call ----------------------------------------------------
        // Una llamada nunca bloquea mas que el tope del puente: pasado eso
        // contesta pending con un call_id, y 'resume' sigue esperando por la
        // misma llamada (o por la espera de un connect).
        private async Task<JsonNode> CallAsync(
            JsonNode args, CancellationToken ct)
        {
            string resume = McpArgs.Str(args, "resume", null);
            if (!String.IsNullOrWhiteSpace(resume))
            {
                // A resume id belonging to a connect wait, live or dropped, goes to
                // ReanudarEsperaAsync. Any other id is a pending remote call.
                if (_puente.EsperaPorId(resume) != null || _puente.EsperaDescartada(resume))
                {
                    return await ReanudarEsperaAsync(resume, false, ct);
                }
                // The Puente collects that same call. Nothing is sent again.
                return await _puente.RecogerAsync(resume);
            }

            JsonNode mal;
            Conexion conexion = _puente.Elegir(args, out mal);
            if (conexion == null)
            {
                return mal;
            }
            string tool = McpArgs.Str(args, "tool", null);
            if (String.IsNullOrWhiteSpace(tool))
            {
                return Fallo.Falta("tool");
            }
            // Missing args leave argumentos null, and the Puente forwards that as it is.
            JsonNode argumentos = null;
            if (args != null)
            {
                argumentos = args["args"];
            }
            return await _puente.ReenviarConTopeAsync(conexion, tool, argumentos, ct);
        }

        // -- El buzon del guardian -----------------------------------------

        private async Task<JsonNode> NotifyAsync(
            JsonNode args, CancellationToken ct)
        {
            JsonNode mal;
            string clave;
            // The text is checked before the target is resolved, so a missing text is reported
            // first.
            string texto = McpArgs.Str(args, "text", null);
            if (String.IsNullOrWhiteSpace(texto))
            {
                return Fallo.Falta("text");
            }
            PuntoDelBuzon punto = PuntoDelBuzonDe(args, out clave, out mal);
            if (punto == null)
            {
                return mal;
            }
            string para = McpArgs.Str(args, "to", null);

            RespuestaDelBuzon r = await EscuchaDelTecnico.MandarNotaAsync(punto, texto, para);
            // Only 202 counts as delivered. Any other status is mapped by FalloDelBuzon.
            if (r.Estado != 202)
            {
                return FalloDelBuzon(r, punto);
            }
            JsonObject salida = new JsonObject();
            salida["sent"] = JsonValue.Create(true);
            salida["id"] = r.Cuerpo == null || r.Cuerpo["id"] == null ? null : r.Cuerpo["id"].DeepClone();
            salida["as"] = JsonValue.Create(punto.Rol);
            // As holder, 'to' echoes the given id or "first waiting". As waiter, the note always
            // goes to the holder.
            salida["to"] = JsonValue.Create(punto.Rol == PuntoDelBuzon.ROL_TITULAR
                ? (String.IsNullOrWhiteSpace(para) ? "first waiting" : para.Trim())
                : "holder");
            return McpToolResult.Json(salida);
        }

        private async Task<JsonNode> ListenAsync(
            JsonNode args, CancellationToken ct)
        {
            JsonNode mal;
            string clave;
            PuntoDelBuzon punto = PuntoDelBuzonDe(args, out clave, out mal);
            if (punto == null)
            {
                return mal;
            }

            // Los eventos pendientes se leen ya (after=0), y de paso se
            // confirma que el token sirve.
            RespuestaDelBuzon r = await EscuchaDelTecnico.EventosAsync(punto, 0, ct);
            if (r.Estado != 200)
            {
                return FalloDelBuzon(r, punto);
            }

            // El token va a un fichero, nunca a la linea de comandos.
            string fichero;
            try
            {
                // The endpoint and token are written to a file in the technician folder. The file
                // already registered for this key is passed along.
                fichero = EscuchaDelTecnico.GuardarFichero(
                    CarpetaDelTecnico ?? TecnicoDelGuardian.Carpeta(), punto,
                    _puente.EscuchaDe(clave));
            }
            catch (Exception e)
            {
                return Fallo.De("listen_file",
                    "Could not write the listen file: " + e.Message,
                    "Check that %APPDATA%\\Golem can be written by this account.");
            }
            // The file is remembered under the same key, as ESCUCHA_ALIAS plus alias or
            // ESCUCHA_PUERTA plus door.
            _puente.GuardarEscucha(clave, fichero);

            string programa = Ejecutable ?? "golem-client.exe";
            JsonObject salida = new JsonObject();
            salida["command"] = JsonValue.Create(EscuchaDelTecnico.Comando(programa, fichero));
            salida["command_powershell"] = JsonValue.Create(EscuchaDelTecnico.ComandoPowerShell(programa, fichero));
            salida["events_url"] = JsonValue.Create(punto.UrlDeEventos());
            salida["as"] = JsonValue.Create(punto.Rol);
            if (punto.Rol == PuntoDelBuzon.ROL_ESPERA)
            {
                // Removing the ESCUCHA_PUERTA prefix gives back the door. Example: a wait stored
                // 130 s ago gives floor(600 - 130) = 470, and an unknown wait gives 0.
                EsperaDelGuardian espera = _puente.EsperaDe(
                    clave.Substring(Puente.ESCUCHA_PUERTA.Length));
                int queda = espera == null ? 0
                    : (int)Math.Floor(600d
                        - (Ahora() - espera.Hora).TotalSeconds);
                salida["expires_in_s"] = JsonValue.Create(Math.Max(0, queda));
            }
            else
            {
                salida["expires_in_s"] = null;
            }
            // Pending events already read are returned in the answer, or an empty array.
            salida["events"] = r.Cuerpo == null || r.Cuerpo["events"] == null
                ? new JsonArray() : r.Cuerpo["events"].DeepClone();
            salida["message"] = JsonValue.Create(
                "Run 'command' with your Monitor tool (in PowerShell, 'command_powershell')."
                + " It prints one JSON line per event and ends with a 'listen_ended' line when the "
                + (punto.Rol == PuntoDelBuzon.ROL_TITULAR ? "connection" : "wait") + " closes. "
                + (punto.Rol == PuntoDelBuzon.ROL_ESPERA
                    ? "On 'session_released' or 'session_yielded', knock again with golem_connect: nothing enters by itself."
                      + " Each knock while it is busy renews the wait token for another 10 minutes."
                    : "On 'note', answer with golem_notify (to = its 'from_id'); 'waiting' lists who is in line."));
            return McpToolResult.Json(salida);
        }

        // -- De qué guardian -----------------------------------------------
        // Con 'alias', una conexion abierta por un guardian (se escribe como
        // dueño); con 'slot', un guardian por el que se espera.
        private PuntoDelBuzon PuntoDelBuzonDe(JsonNode args, out string clave, out JsonNode fallo)
        {
            clave = null;
            fallo = null;
            string alias = McpArgs.Str(args, "alias", null);
            string slot = McpArgs.Str(args, "slot", null);
            // When both are given, 'alias' wins and 'slot' is ignored.
            if (!String.IsNullOrWhiteSpace(alias))
            {
                alias = alias.Trim().ToLowerInvariant();
                Conexion dentro = _puente.Buscar(alias);
                if (dentro == null)
                {
                    fallo = Fallo.De("alias_desconocido",
                        "There is no connection with the alias '" + alias + "'.",
                        "Call golem_status to see which ones there are.");
                    return null;
                }
                // Only connections opened through a guardian carry Guardian, and only those have a
                // mailbox.
                if (dentro.Guardian == null)
                {
                    fallo = Fallo.De("not_a_guardian",
                        "The connection '" + alias
                        + "' was not opened through a Golem Guardian, and only a guardian has a mailbox.",
                        "Notes and events exist only between technicians on a guardian"
                        + " (eight digits or guardian:https://...).");
                    return null;
                }
                clave = Puente.ESCUCHA_ALIAS + dentro.Alias;
                return PuntoDelBuzon.DeConexion(dentro);
            }
            if (!String.IsNullOrWhiteSpace(slot))
            {
                // The slot goes through the same normalisation as connect, so "3050 7712" and a
                // guardian address find the wait stored under their door.
                string puerta = PuertaDeLaUrl(slot);
                if (puerta == null)
                {
                    fallo = Fallo.Invalido("slot", slot,
                        "the eight digits of a guardian slot, or guardian:https://<server>:<port>");
                    return null;
                }
                EsperaDelGuardian espera = _puente.EsperaDe(puerta);
                // Un guardian de antes del 1.6 no tiene buzon, y se dice aqui.
                if ((espera == null || String.IsNullOrEmpty(espera.WaitToken))
                    && _puente.SinBuzon(puerta))
                {
                    fallo = GuardianViejo();
                    return null;
                }
                if (espera == null || String.IsNullOrEmpty(espera.WaitToken))
                {
                    fallo = Fallo.De("guardian_no_wait",
                        "You are not waiting for " + slot.Trim() + ": no knock from here was answered busy with a wait token.",
                        "Call golem_connect with that slot first; if the session is taken, the busy answer puts you in line.");
                    return null;
                }
                // A wait whose endpoint cannot be built is also treated as an old guardian.
                PuntoDelBuzon punto = PuntoDelBuzon.DeEspera(espera);
                if (punto == null)
                {
                    fallo = GuardianViejo();
                    return null;
                }
                clave = Puente.ESCUCHA_PUERTA + puerta;
                return punto;
            }
            fallo = Fallo.De("argumento_obligatorio",
                "Say which guardian: 'alias' of a connection you hold through it, or 'slot' of one you are waiting for.",
                "golem_status lists your connections; 'slot' is what you passed to golem_connect.");
            return null;
        }

        // Un ocupado del guardian: se anota si trajo detalle (buzon) o no.
        private void AnotarBuzon(string puerta, JsonNode fallo, bool conDetalle, InformeDelToque informe)
        {
            // Only the guardian's busy answer is recorded. Other failures leave the mailbox mark
            // and the report untouched.
            if (!EsOcupado(fallo))
            {
                return;
            }
            _puente.AnotarBuzon(puerta, conDetalle);
            if (informe != null)
            {
                // ConnectAsync uses this flag to answer wait=true on a guardian without a mailbox.
                informe.OcupadoSinDetalle = !conDetalle;
            }
        }

        // Si el fallo es el ocupado del guardian.
        public static bool EsOcupado(JsonNode fallo)
        {
            try
            {
                // Parses the first content text and looks for "toque_ocupado" inside 'message'.
                // Any other shape counts as not busy.
                string contenido = fallo["content"][0]["text"].GetValue<string>();
                JsonObject o = JsonNode.Parse(contenido) as JsonObject;
                return o != null && o["message"] != null
                    && o["message"].GetValue<string>().Contains("toque_ocupado");
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Con wait=true el guardian estaba ocupado, pero no hay donde ponerse
        // en espera: se avisa. Lo demás del ocupado se queda.
        public static JsonNode SinEsperaEnGuardianViejo(JsonNode respuesta)
        {
            try
            {
                string crudo = respuesta["content"][0]["text"].GetValue<string>();
                JsonObject interior = JsonNode.Parse(crudo) as JsonObject;
                if (interior == null)
                {
                    return respuesta;
                }
                // The 'wait' marker and the extra recovery sentence are added. The rest of the
                // busy answer stays, and it is returned as an error result.
                interior["wait"] = JsonValue.Create("guardian_too_old");
                string previa = interior["recovery"] == null ? "" : interior["recovery"].GetValue<string>() + " ";
                interior["recovery"] = JsonValue.Create(previa
                    + "Waiting in line (wait=true) needs a guardian 1.6 or later,"
                    + " and this one is older: there is no line, no notes and no events."
                    + " Knock again later, or ask the other technician another way.");
                return McpToolResult.ErrorJson(interior);
            }
            catch (Exception)
            {
                return respuesta;
            }
        }

        private static JsonNode GuardianViejo()
        {
            return Fallo.De("guardian_too_old",
                "The guardian on that server is older than 1.6: it has no mailbox and no events.",
                "Ask the other technician another way. Notes and events need the guardian updated to 1.6"
                + " ('golem guardian remove' and 'golem guardian install' with the new version).");
        }

        // Lo que se le dice a Claude cuando el buzon del guardian contesta mal.
        public static JsonNode FalloDelBuzon(RespuestaDelBuzon r, PuntoDelBuzon punto)
        {
            bool delTenedor = punto.Rol == PuntoDelBuzon.ROL_TITULAR;
            // Status 0 means no HTTP answer came back, and the reason is quoted.
            if (r.Estado == 0)
            {
                return Fallo.De("guardian_unreachable",
                    "Could not reach the guardian: " + r.Motivo,
                    "Check the connection to that server and try again.");
            }
            // A 401 has separate advice for a holder (session closed) and for a waiter (wait token
            // expired).
            if (r.Estado == 401)
            {
                return Fallo.De("guardian_token_rejected",
                    "The guardian no longer accepts "
                    + (delTenedor ? "this connection's token: its session closed."
                                  : "your wait token: it expires 10 minutes after your last knock."),
                    delTenedor ? "Call golem_disconnect on it and golem_connect again."
                               : "Knock again with golem_connect (wait=true keeps knocking while you resume): a busy answer brings a new one.");
            }
            // A missing route is checked before the status switch, so an old guardian's answer is
            // not read as a missing recipient.
            if (EscuchaDelTecnico.SinLaRuta(r))
            {
                return GuardianViejo();
            }
            switch (r.Estado)
            {
                case 404:
                    return Fallo.De("note_recipient_unknown",
                        "There is nobody to give that note to: "
                        + (delTenedor ? "no one with that id is waiting (or nobody is waiting at all)."
                                      : "the session is no longer held, or you are no longer in line."),
                        delTenedor ? "Use an 'id' from 'waiting' in your last tool result, or leave 'to' out for the first in line."
                                   : "Knock again with golem_connect: if the session is taken, the busy answer puts you back in line.");
                case 413:
                    return Fallo.De("note_too_large",
                        "The note is longer than " + BuzonDelGuardian.TOPE_TEXTO + " bytes.",
                        "Make it shorter: notes are for coordinating, not for files.");
                case 429:
                    return Fallo.De("too_many_notes",
                        "You already have " + BuzonDelGuardian.TOPE_PENDIENTES + " notes the other technician has not received.",
                        "Wait until they read them before sending more.");
                case 400:
                    return Fallo.De("note_invalid",
                        "The guardian did not accept the note (" + (r.Error() ?? "bad request") + ").",
                        "Send plain text in 'text'.");
                default:
                    // Any other status becomes a code with the HTTP number in it.
                    return Fallo.De("guardian_http_" + r.Estado,
                        "The guardian answered HTTP " + r.Estado + ".",
                        "Try again in a moment.");
            }
        }

        // -- Cosas de JSON -------------------------------------------------
        public static JsonArray Array(string crudo)
        {
            // Blank text, invalid JSON or a JSON value that is not an array all give an empty
            // array.
            if (String.IsNullOrWhiteSpace(crudo))
            {
                return new JsonArray();
            }
            try
            {
                JsonNode nodo = JsonNode.Parse(crudo);
                JsonArray arr = nodo as JsonArray;
                if (arr != null)
                {
                    return arr;
                }
            }
            catch (Exception)
            {
            }
            return new JsonArray();
        }

        private static string OVacio(string texto)
        {
            return String.IsNullOrWhiteSpace(texto) ? "{}" : texto;
        }

        private static JsonArray Nombres(List<string> cuales)
        {
            JsonArray arr = new JsonArray();
            foreach (string nombre in cuales)
            {
                arr.Add(JsonValue.Create(nombre));
            }
            return arr;
        }

        private static JsonArray Alias(List<Conexion> cuales)
        {
            JsonArray arr = new JsonArray();
            foreach (Conexion conexion in cuales)
            {
                arr.Add(JsonValue.Create(conexion.Alias));
            }
            return arr;
        }

        private static string Fecha(DateTimeOffset cuando)
        {
            // Seconds precision with the numeric offset, using the invariant culture.
            return cuando.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        private static JsonNode FechaONada(DateTimeOffset cuando)
        {
            // DateTimeOffset.MinValue is read as "never" and becomes null.
            return cuando == DateTimeOffset.MinValue ? null : JsonValue.Create(Fecha(cuando));
        }

        private static JsonNode TextoONada(string texto)
        {
            // Null or empty text becomes JSON null, so the key is present with no value.
            return String.IsNullOrEmpty(texto) ? null : JsonValue.Create(texto);
        }
    }
}
