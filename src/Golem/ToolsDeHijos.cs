using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;
using Talvivio.Mcp.Server;
using Talvivio.Mcp.Server.Core;

namespace Golem
{
    // Las tools que un hijo MCP ofrece, publicadas en el servidor propio con un
    // prefijo salido de su alias, y el camino que las atiende: viva la sesión se le
    // pide la llamada; caída, se intenta levantarla UNA vez y se repite UNA sola;
    // si vuelve a fallar, se da por caída. Si ya estaba caído y se le acaba de
    // relanzar, se publica lo que responda sin reintentar.
    public class ToolsDeHijos
    {
        // el error de un hijo caído y los valores de `relaunch` que lo acompañan
        public const string SERVIDOR_CAIDO = "servidor_caido";
        public const string YA_REGISTRADO = "nombre_ya_registrado";
        public const string DEMASIADO_PRONTO = "too_soon";
        public const string FALLO = "failed";
        public const string RELANZADO = "done";
        // el hijo SÍ contestó, pero con un error JSON-RPC. Es contestación, no caída:
        // se devuelve tal cual y no se relanza el servidor.
        // Contestarlo con `servidor_caido` llevaba al cliente a reintentar algo que
        // fallaría igual.
        public const string ERROR_DEL_HIJO = "rpc_error";
        // el hijo sí está, pero no contestó a aquella llamada dentro del plazo. No se
        // repite: pudo haber hecho parte de su trabajo. Va aparte
        // de `servidor_caido`, que sí invita a reintentar.
        public const string PLAZO_AGOTADO = "call_timeout";

        // golem.mcp.json mal escrito al recargar: nada toca, el hijo que corría sigue
        public const string FICHERO_MAL = "mcp_config_invalid";

        // lo que recibe una llamada cuyo hijo retiró mcp_reload mientras iba de camino
        public const string RECARGADO = "mcp_reloaded";

        // la tool con la que el modelo recarga la configuración sin reiniciar el agente
        public const string TOOL_RECARGA = "mcp_reload";

        private HijosMcp _hijos;
        private Permiso _permiso;
        // dos mcp_reload al mismo tiempo se aplastarían lo que el otro acababa de montar
        private SemaphoreSlim _recarga;

        public int PlazoMs { get; set; }

        public ToolsDeHijos(HijosMcp hijos, Permiso permiso)
        {
            _hijos = hijos;
            _permiso = permiso;
            _recarga = new SemaphoreSlim(1, 1);
            PlazoMs = 240000;
        }

        // Publica mcp_reload: relee golem.mcp.json y relanza los hijos sin reiniciar
        // el agente (RecargarAsync)
        public void RegistrarRecarga(McpServer servidor, Auditoria log, string carpeta)
        {
            if (_hijos == null || servidor == null) return;

            ToolAuditada.Registrar(
                servidor, log, TOOL_RECARGA,
                "Reads golem.mcp.json again and restarts the MCP servers it lists, without restarting the agent: use it after writing or changing that file (host_info says where it is, in 'mcp_config'). EVERY server is restarted, also the ones that did not change, so anything they were holding is gone. If the file is not valid NOTHING changes and the answer says why. Afterwards the new tools are published with the alias as prefix ('foxstack__...'); a client that does not refresh its catalog sees them through golem_tools.",
                "{\"type\":\"object\",\"properties\":{},\"required\":[]}",
                (args, ct) => RecargarAsync(servidor, log, carpeta),
                _permiso);
        }

        // Relee golem.mcp.json y relanza los hijos que lista, sin reiniciar el agente.
        // Un fichero mal escrito no toca NADA: lo que corría sigue.
        public async Task<JsonNode> RecargarAsync(McpServer servidor, Auditoria log, string carpeta)
        {
            // Taken before reading the file so a second mcp_reload reads it only after the first
            // has finished retiring, relaunching and publishing.
            await _recarga.WaitAsync();
            try
            {
                var conf = ConfiguracionMcp.Leer(carpeta);
                var ruta = ConfiguracionMcp.Ruta(carpeta);

                // The file error is returned before anything is retired or relaunched, so a bad
                // file leaves every running helper and its tools in place.
                if (conf.Fallo)
                {
                    Anotar(log, "mcp_reload: golem.mcp.json mal escrito (" + conf.Error + "), no se toca nada");
                    // Only the reason is recorded on the helper set; the helpers themselves are
                    // not touched.
                    _hijos.ErrorDelFichero = conf.ErrorMotivo;
                    return McpToolResult.ErrorJson(new JsonObject
                    {
                        ["error"] = FICHERO_MAL,
                        ["file"] = ruta,
                        ["code"] = conf.Error,
                        ["reason"] = conf.ErrorMotivo,
                        ["recovery"] = "Nothing was changed: the MCP servers that were running are still running. Fix the file and call mcp_reload again.",
                    });
                }

                // los servidores se relanzan TODOS, también los que no han cambiado -- así
                // lo dice la tool.
                // quién corría antes: si ahora no queda nadie, la pantalla se entera
                // igualmente del cambio
                var habiaAntes = _hijos.Vivos.Count > 0;

                // las tools que estos hijos tenían publicadas se retiran antes de relanzarlos:
                // un alias que ya no está en el fichero no deja tools publicadas
                foreach (var h in _hijos.Vivos)
                    foreach (var publicada in PublicadasDe(h, servidor))
                        Retirar(h, servidor, publicada.Key);

                await _hijos.RecargarAsync(conf, log);

                // Publishing comes after the helpers are relaunched, since it reads the catalogue
                // each running helper remembers.
                var publicadas = Registrar(servidor, log);
                // Watching is set up again on the new helpers, after their tools are published.
                _hijos.Vigilar(servidor, this, log);

                Anotar(log, "mcp_reload: " + _hijos.Vivos.Count + " hijo(s) vivos, " + publicadas + " tools publicadas, " + _hijos.Rechazados.Count + " rechazados");

                // el catálogo ya ha cambiado: se avisa a los clientes
                await servidor.NotifyToolsChanged();

                AvisarALaPantalla(habiaAntes);

                return McpToolResult.Json(ResumenDeRecarga(_hijos, ruta));
            }
            finally { _recarga.Release(); }
        }

        // lo que devuelve mcp_reload cuando el fichero se leyó bien. `found` dice si el
        // fichero existe
        public static JsonObject ResumenDeRecarga(HijosMcp hijos, string ruta)
        {
            var r = new JsonObject();
            r["file"] = ruta;
            // found is false when the file is missing, which empties the helper list rather than
            // failing; the note below tells the model so.
            r["found"] = hijos.Habia;
            r["mcp_servers"] = ParaHostInfo(hijos);
            var rechazados = new JsonArray();
            foreach (var rechazado in hijos.Rechazados)
            {
                var j = new JsonObject();
                j["alias"] = rechazado.Alias;
                j["code"] = rechazado.Codigo;
                j["reason"] = rechazado.Motivo;
                rechazados.Add(j);
            }
            r["rejected"] = rechazados;
            if (!hijos.Habia)
                r["note"] = "There is no golem.mcp.json at that path, so this agent now runs no MCP servers. Write the file there and call mcp_reload again.";
            else r["note"] = "Every server in the file was started again: anything the previous ones were holding is gone. Their tools carry the alias as prefix.";
            return r;
        }

        // aviso a la pantalla con los alias de los hijos vivos
        public void AvisarALaPantalla()
        {
            AvisarALaPantalla(false);
        }

        public void AvisarALaPantalla(bool habiaAntes)
        {
            // no avisar si no queda nadie y antes tampoco había
            if (_hijos == null || (_hijos.Vivos.Count == 0 && !habiaAntes)) return;
            var nombres = new List<string>();
            foreach (var h in _hijos.Vivos) nombres.Add(h.Alias);
            Eventos.Emitir("mcp", new[] { "servidores", string.Join(", ", nombres) });
        }

        // la llamada llegó a un hijo que mcp_reload ya había retirado
        private static JsonNode Retirado(HijoMcp hijo, string tool)
        {
            var o = new JsonObject();
            o["error"] = RECARGADO;
            o["alias"] = hijo.Alias;
            o["tool"] = tool ?? "";
            o["recovery"] = "mcp_reload restarted the MCP servers while this call was on its way, so it may not have run. Call golem_tools (or list the tools again) and repeat it against the new server if it is still there.";
            return McpToolResult.ErrorJson(o);
        }

        // Publica en golem las tools que recuerda cada hijo vivo.
        // CUÁNTAS quedaron publicadas: a mcp_status le interesa contarlas por hijo
        public int Registrar(McpServer servidor, Auditoria log)
        {
            int n = 0;
            if (_hijos == null) return 0;
            foreach (var h in _hijos.Vivos)
            {
                // se republican: lo que dejara el catálogo viejo sale de la cuenta
                h.Publicadas = 0;
                h.Rechazadas.Clear();
                h.Ocultadas.Clear();
                foreach (JsonNode r in Catalogo(h))
                    if (Publicar(h, servidor, log, r)) n = n + 1;
            }
            return n;
        }

        // Publica UNA tool remota y la suma a las publicadas del hijo. El descuento va
        // aparte (Retirar).
        private bool Publicar(HijoMcp hijo, McpServer servidor, Auditoria log, JsonNode remota)
        {
            var nombre = Puente.Texto(remota, "name");
            string motivo;
            // 46 is the length limit for the composed name; an empty result means it could not be
            // composed, with the reason in motivo.
            string publicado = NombreDeTool.Componer(hijo.Alias, nombre, 46, out motivo);
            if (publicado.Length == 0)
            {
                // nombre que no se puede componer: se anota como rechazada
                hijo.Rechazadas.Add(new ServidorRechazado(nombre, motivo, PorQue(motivo, hijo.Alias, nombre)));
                return false;
            }

            // el nombre ya lo usa otra tool
            if (servidor.FindTool(publicado) != null)
            {
                hijo.Rechazadas.Add(new ServidorRechazado(nombre, YA_REGISTRADO, Textos.Activa().T("toolsdehijos.ya_registrado", publicado)));
                return false;
            }

            // las pistas de la remota se copian a la publicada
            ToolAuditada.Registrar(
                servidor, log, publicado,
                Puente.Texto(remota, "description"), Puente.Esquema(remota),
                (args, ct) => ReenviarAsync(hijo, nombre, args, ct, servidor, log),
                _permiso, false, Puente.Pistas(remota));

            // Registrar falla en silencio: si tras el intento el nombre no está, no se
            // cuenta como publicada.
            if (servidor.FindTool(publicado) == null)
            {
                // se cuenta como oculta
                hijo.Ocultadas.Add(nombre);
                return false;
            }

            hijo.Publicadas = hijo.Publicadas + 1;
            return true;
        }

        // Vuelve a pedir el catálogo al hijo y, si ha cambiado, retira lo que ya no trae o
        // trae distinto, publica lo nuevo y avisa a los clientes (tools/list_changed).
        // Nunca dos a la vez por hijo.
        public async Task<bool> ResincronizarAsync(HijoMcp hijo, McpServer servidor, Auditoria log)
        {
            if (hijo == null || servidor == null) return false;
            // If a resynchronization is already running for this helper, this one gives up at once
            // and returns false instead of waiting.
            if (!hijo.EntraASincronizar()) return false;

            try
            {
                // Runs on the pool with a 30 s limit, so a helper that is slow to list does not
                // block the caller's thread.
                var resCat = await Task.Run(() => McpTools.List(hijo.Sesion, 30000));

                // sin catálogo no se sabe si cambió: no se toca nada
                if (resCat == null || !resCat.Ok)
                {
                    Anotar(log, "mcp " + hijo.Alias + ": aviso de catalogo cambiado, pero no contesto al pedirselo (" + Motivo(resCat) + "). No se retira nada");
                    return false;
                }

                var publicadas = PublicadasDe(hijo, servidor);
                var nuevasPorNombre = PorNombre(DelTexto(resCat.ToolsJson));

                int retiradas = 0;
                int anadidas = 0;
                int cambiadas = 0;

                // lo que el catálogo NUEVO ya no trae, o trae distinto, se quita antes, y lo
                // que queda igual se deja quieto
                foreach (var kv in publicadas)
                {
                    bool siguePeroCambio = nuevasPorNombre.ContainsKey(kv.Key);
                    // A tool still present and unchanged is left published, so calls already going
                    // to it are not disturbed.
                    if (siguePeroCambio && IgualQueLaPublicada(kv.Value, nuevasPorNombre[kv.Key])) continue;
                    if (Retirar(hijo, servidor, kv.Key))
                    {
                        // A tool still listed but with different contents counts as changed, not
                        // removed, and is published again below.
                        if (siguePeroCambio) cambiadas++; else retiradas++;
                    }
                }

                // los rechazos se vuelven a contar con este catálogo
                hijo.Rechazadas.Clear();

                // las que ESTE catálogo ya no trae dejan de contarse como ocultas
                foreach (var desterrada in hijo.Ocultadas.ToArray())
                    if (!nuevasPorNombre.ContainsKey(desterrada)) hijo.Ocultadas.Remove(desterrada);

                foreach (var kv in nuevasPorNombre)
                {
                    if (hijo.Ocultadas.Contains(kv.Key)) continue;
                    string motivo;
                    string publicado = NombreDeTool.Componer(hijo.Alias, kv.Key, 46, out motivo);
                    // las que siguen publicadas sin cambios no se vuelven a publicar
                    if (publicado.Length > 0 && servidor.FindTool(publicado) != null) continue;

                    // sólo cuenta como añadida la que no estaba publicada antes
                    if (Publicar(hijo, servidor, log, kv.Value) && !publicadas.ContainsKey(kv.Key)) anadidas++;
                }

                // el catálogo que se recuerda en adelante
                hijo.Catalogo = resCat.ToolsJson ?? "";
                // A negative count from the listing is stored as 0.
                hijo.Tools = Math.Max(resCat.Count, 0);

                // With no difference there is no list_changed notice, and clients keep their
                // catalogue.
                if (anadidas == 0 && retiradas == 0 && cambiadas == 0) return false;

                Anotar(log, "mcp " + hijo.Alias + ": catalogo cambiado, +" + anadidas + " -" + retiradas + " ~" + cambiadas);
                // Clients are notified only after the tools are retired and published, so a client
                // that lists again right away sees the final set.
                await servidor.NotifyToolsChanged();
                return true;
            }
            catch (Exception ex)
            {
                Anotar(log, "mcp " + hijo.Alias + ": fallo al resincronizar: " + ex.Message);
                return false;
            }
            finally
            {
                hijo.SaleDeSincronizar();
            }
        }

        // Las tools que este alias tiene publicadas en ESTE servidor, por su nombre remoto.
        // Sale del catálogo vivo del servidor.
        private static Dictionary<string, McpTool> PublicadasDe(HijoMcp hijo, McpServer servidor)
        {
            var resultado = new Dictionary<string, McpTool>(StringComparer.Ordinal);
            if (hijo == null || servidor == null) return resultado;
            // The double underscore after the alias is the separator used when names are composed;
            // matching on it keeps one alias from picking up tools of another whose alias merely
            // begins the same way.
            var prefijo = hijo.Alias + "__";
            foreach (var tool in servidor.Tools())
            {
                if (tool == null || tool.Name == null) continue;
                if (!tool.Name.StartsWith(prefijo, StringComparison.Ordinal)) continue;
                string nombreRemoto = NombreDeTool.ToolDe(tool.Name);
                if (nombreRemoto.Length == 0) continue;
                // If two published names decode to the same remote name, the last one found wins.
                resultado[nombreRemoto] = tool;
            }
            return resultado;
        }

        // si la publicada coincide con la remota
        private static bool IgualQueLaPublicada(McpTool publicada, JsonNode remota)
        {
            return Puente.IgualQueLaPublicada(publicada, remota);
        }

        // Retira una tool publicada y la descuenta; si no estaba publicada no descuenta nada
        private static bool Retirar(HijoMcp hijo, McpServer servidor, string nombreRemoto)
        {
            // busco por el nombre completo, el único con el que se publicó
            string motivo;
            string publicado = NombreDeTool.Componer(hijo.Alias, nombreRemoto, 46, out motivo);
            // A name that cannot be composed, or is not published, subtracts nothing, so the count
            // cannot drop for tools that were never counted.
            if (publicado.Length == 0 || servidor.FindTool(publicado) == null) return false;
            servidor.RemoveTool(publicado);
            // Kept at 0 or more even if the count and the catalogue have drifted apart.
            hijo.Publicadas = Math.Max(hijo.Publicadas - 1, 0);
            return true;
        }

        // indexada por nombre; si se repite, vale la primera
        public static Dictionary<string, JsonNode> PorNombre(JsonArray tools)
        {
            var indice = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
            if (tools == null) return indice;
            foreach (var r in tools)
            {
                var nombre = Puente.Texto(r, "name");
                if (string.IsNullOrWhiteSpace(nombre)) continue;
                // With a repeated name the first entry is kept and later ones are ignored.
                if (!indice.ContainsKey(nombre)) indice[nombre] = r;
            }
            return indice;
        }

        // Compara descripción, el ESQUEMA ENTERO y las pistas
        public static bool IgualQue(JsonNode vieja, JsonNode nueva)
        {
            return Puente.Texto(vieja, "description") == Puente.Texto(nueva, "description")
                && Puente.Esquema(vieja) == Puente.Esquema(nueva)
                && Puente.TextoDePistas(Puente.Pistas(vieja)) == Puente.TextoDePistas(Puente.Pistas(nueva));
        }

        // el texto de un catálogo como array; vacío, JSON roto o raíz que no sea array = array vacío
        public static JsonArray DelTexto(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return new JsonArray();
            // A root that is valid JSON but not an array is treated the same as broken text: an
            // empty catalogue.
            try { return JsonNode.Parse(texto) as JsonArray ?? new JsonArray(); }
            catch (Exception) { return new JsonArray(); }
        }

        private static string Motivo(McpToolList catalogo)
        {
            if (catalogo == null) return "sin respuesta";
            return string.IsNullOrWhiteSpace(catalogo.Reason) ? "sin motivo" : catalogo.Reason;
        }

        private static void Anotar(Auditoria log, string texto)
        {
            if (log == null) return;
            // A failure while logging is swallowed so it never turns a tool call or a reload into
            // an error.
            try { log.Nota(texto); } catch (Exception) { }
        }

        // El catálogo que RECUERDA el hijo
        public static JsonArray Catalogo(HijoMcp hijo)
        {
            if (hijo == null) return new JsonArray();
            return DelTexto(hijo.Catalogo);
        }

        // Mensaje que ve el modelo según por qué no se pudo componer el nombre
        private static string PorQue(string motivo, string alias, string tool)
        {
            var t = Textos.Activa();
            return motivo == "nombre_demasiado_largo"
                ? t.T("toolsdehijos.nombre_largo", alias + "__" + tool, 46)
                : t.T("toolsdehijos.nombre_invalido", tool, motivo);
        }

        // Atiende una llamada a una tool del hijo: vivo, se le pasa; caído, o si la
        // llamada lo da por caído, sigue TrasLaCaidaAsync.
        public async Task<JsonNode> ReenviarAsync(HijoMcp hijo, string tool, JsonNode args, CancellationToken ct, McpServer servidor, Auditoria log)
        {
            // Without arguments the call is sent with an empty object.
            var cuerpo = "{}";
            if (args != null) cuerpo = args.ToJsonString();

            // el hijo ya lo retiró mcp_reload
            if (hijo.Retirado) return Retirado(hijo, tool);

            McpToolCall llamada = null;

            if (hijo.Vivo)
            {
                llamada = await LlamarAsync(hijo, tool, cuerpo, PlazoMs);
                // A successful first call is returned without a relaunched flag.
                if (llamada != null && llamada.Ok) return Respuesta(llamada, false);
                // A reply that is an error but not a fall is returned as it is; the helper is not
                // relaunched and the call is not repeated.
                if (!EsCaida(hijo, llamada))
                {
                    AnotarDesenlace(log, hijo, tool, Desenlace(llamada, PlazoMs));
                    return SinCaida(hijo, tool, llamada, false);
                }
                AnotarDesenlace(log, hijo, tool, "caido: " + Desenlace(llamada, PlazoMs));
            }

            // Also reached when the helper was already not alive, without any first call; llamada
            // is then null and Caido reports no answer.
            return await TrasLaCaidaAsync(hijo, tool, cuerpo, llamada, servidor, log);
        }

        // Con el hijo caído: se relanza UNA vez bajo su turno (salvo que otro ya lo
        // relanzara mientras se esperaba, o que sea demasiado pronto) y la llamada se
        // repite UNA vez.
        private async Task<JsonNode> TrasLaCaidaAsync(HijoMcp hijo, string tool, string cuerpo, McpToolCall llamada, McpServer servidor, Auditoria log)
        {
            // Checked again because mcp_reload may have retired the helper while the first call
            // was running.
            if (hijo.Retirado) return Retirado(hijo, tool);

            // Read before taking the turn on purpose: if it is read after, a relaunch done by the
            // caller ahead in the queue would be invisible and the helper would be relaunched
            // twice.
            int relanzamientoAntes = hijo.Relanzamientos;
            await hijo.PedirTurnoAsync();
            try
            {
                // Only the caller that still sees the relaunch count it read before waiting
                // relaunches; anyone who queued behind a relaunch that already happened skips
                // straight to repeating the call, so a burst of failing calls relaunches the
                // helper once, not once per call.
                if (hijo.Relanzamientos == relanzamientoAntes)
                {
                    // The wait before a new relaunch is checked only by the caller that would
                    // relaunch; the answer returns the seconds still to go.
                    int faltan = hijo.SegundosParaPoderRelanzar();
                    if (faltan > 0)
                    {
                        AnotarDesenlace(log, hijo, tool, SERVIDOR_CAIDO + ", " + DEMASIADO_PRONTO + " (" + faltan + " s)");
                        return Caido(hijo, tool, llamada, DEMASIADO_PRONTO, faltan, null);
                    }
                    // The attempt is recorded before relaunching, so the wait before the next
                    // relaunch counts from here even if this one fails.
                    hijo.MarcarIntento();
                    var motivo = await _hijos.RelanzarAsync(hijo, log);
                    // A failed relaunch answers straight away with its reason; the call is not
                    // repeated.
                    if (motivo != null) return Caido(hijo, tool, llamada, FALLO, 0, motivo);
                    // el catálogo del hijo pudo cambiar
                    await ResincronizarAsync(hijo, servidor, log);
                }
            }
            finally { hijo.SoltarTurno(); }

            // The repeat runs outside the turn, so a slow second call does not hold back other
            // callers waiting to relaunch or call the same helper.
            var llamada2 = await LlamarAsync(hijo, tool, cuerpo, PlazoMs);
            if (llamada2 != null && llamada2.Ok) return Respuesta(llamada2, true);
            if (!EsCaida(hijo, llamada2))
            {
                AnotarDesenlace(log, hijo, tool, Desenlace(llamada2, PlazoMs) + ", relanzado");
                return SinCaida(hijo, tool, llamada2, true);
            }
            AnotarDesenlace(log, hijo, tool, "servidor_caido tras relanzar: " + Desenlace(llamada2, PlazoMs));
            return Caido(hijo, tool, llamada2, RELANZADO, 0, null);
        }

        // Plazo agotado = hijo corriendo, pero sin respuesta a ESTA llamada (-32001 sin
        // contestación)
        public static bool EsPlazoAgotado(McpToolCall llamada)
        {
            // All three conditions are needed: a -32001 that the helper did answer is an ordinary
            // error reply, not a time limit.
            return llamada != null && llamada.Reason == ERROR_DEL_HIJO && llamada.RpcCode == JsonRpc.TIMEOUT && !llamada.Answered;
        }

        public static string Desenlace(McpToolCall llamada, int plazoMs)
        {
            if (llamada == null) return "sin respuesta";
            if (EsPlazoAgotado(llamada)) return PLAZO_AGOTADO + " (" + plazoMs + " ms)";
            if (llamada.Reason == ERROR_DEL_HIJO)
                return llamada.Answered ? ERROR_DEL_HIJO + " " + llamada.RpcCode : "cable " + llamada.RpcCode;
            return string.IsNullOrEmpty(llamada.Reason) ? "sin motivo" : llamada.Reason;
        }

        private static void AnotarDesenlace(Auditoria log, HijoMcp hijo, string tool, string que)
        {
            Anotar(log, "mcp " + hijo.Alias + ": " + tool + " -> " + que);
        }

        // Si la llamada da al hijo por caído. Un hijo que contestó, aunque con error, no
        // lo está; sin contestación, sólo `-32000` cuenta como caída.
        public static bool EsCaida(HijoMcp hijo, McpToolCall llamada)
        {
            // A helper that is not alive counts as fallen even if the call object says otherwise;
            // a null call (no result at all) is also a fall.
            if (llamada == null || !hijo.Vivo) return true;
            if (llamada.Ok) return false;
            if (llamada.Reason == ERROR_DEL_HIJO)
            {
                if (llamada.Answered) return false; // el hijo contestó: rechazo (`-32602` de tools/call, p. ej.), aunque `Ok` sea false
                // Without an answer only -32000 is a fall; -32001 without an answer is the time
                // limit, handled by SinCaida and never repeated.
                return llamada.RpcCode == JsonRpc.CONNECTION_LOST;
            }
            // Any other failure reason is taken as a fall, except an invalid tool name, which
            // repeating after a relaunch would not change.
            return llamada.Reason != "invalid_tool_name";
        }

        private JsonNode SinCaida(HijoMcp hijo, string tool, McpToolCall llamada, bool relanzado)
        {
            var o = new JsonObject();
            if (EsPlazoAgotado(llamada))
            {
                // Rounded up so the message never promises less than was waited: 240000 ms gives
                // 240 s, 1500 ms would give 2 s.
                int segundos = (int)Math.Ceiling(PlazoMs / 1000.0);
                o["error"] = PLAZO_AGOTADO;
                o["alias"] = hijo.Alias;
                o["tool"] = tool ?? "";
                o["timeout_ms"] = PlazoMs;
                o["reason"] = "the MCP server '" + hijo.Alias + "' is running but did not answer in " + segundos + " s";
                o["recovery"] = "The call was not retried, because it may have done part of its work before the time ran out: check whether it did before calling it again. The server is still running and its other tools answer. If this tool keeps timing out, ask the person at that machine to look at it.";
            }
            else
            {
                // el hijo rechazó la llamada: se devuelve su mensaje, o el motivo si no lo trae
                string motivo = llamada.RpcMessage;
                if (string.IsNullOrWhiteSpace(motivo)) motivo = llamada.Reason;
                o["error"] = ERROR_DEL_HIJO;
                o["alias"] = hijo.Alias;
                o["tool"] = tool ?? "";
                o["code"] = llamada.RpcCode;
                o["reason"] = motivo;
                o["recovery"] = "The MCP server '" + hijo.Alias + "' is running and rejected this call with a JSON-RPC error; it was not relaunched and the call was not retried. Read the reason: an unknown tool or invalid arguments are fixed by changing the call, not by repeating it.";
            }
            if (relanzado) o["relaunched"] = true;
            return McpToolResult.ErrorJson(o);
        }

        // la llamada va en un hilo propio (EnHiloPropio)
        private static async Task<McpToolCall> LlamarAsync(HijoMcp hijo, string tool, string cuerpo, int plazoMs)
        {
            // Runs on a dedicated thread so that a call lasting up to PlazoMs does not hold a pool
            // thread.
            return await EnHiloPropio(() => McpTools.Call(hijo.Sesion, tool, cuerpo, plazoMs));
        }

        // hilo propio LongRunning: una llamada que tarda no se queda aparcada en el pool
        public static Task<T> EnHiloPropio<T>(Func<T> trabajo)
        {
            return Task.Factory.StartNew(trabajo, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        private static JsonNode Respuesta(McpToolCall llamada, bool relanzado)
        {
            var o = new JsonObject();

            // El hijo devuelve la respuesta como TEXTO JSON de los content. Se parsea para
            // publicarla como content tipado y no como texto.
            o["content"] = Contenido(llamada.ContentJson);
            // The helper's own isError is passed through, so a tool-level error that was answered
            // still reaches the client as an error.
            o["isError"] = llamada.IsError;
            if (relanzado)
            {
                o["relaunched"] = true;
                o["note"] = "That MCP server had fallen and was relaunched before this call: it is a NEW process, so anything it was holding -- sessions, connections, caches -- is gone. If this tool needed state from an earlier call, set it up again.";
            }
            return o;
        }

        public static JsonNode Contenido(string crudo)
        {
            return Puente.Contenido(crudo);
        }

        // Respuesta de servidor caído; `relanzamiento` dice qué se hizo: done, too_soon o failed.
        private static JsonNode Caido(HijoMcp hijo, string tool, McpToolCall llamada,
            string relanzamiento, int faltan, string motivo)
        {
            string razon = "no answer";
            if (llamada != null && !string.IsNullOrWhiteSpace(llamada.Reason)) razon = llamada.Reason;
            // el mensaje JSON-RPC, si lo hay, se añade al motivo; el del fallo al relanzar manda
            if (llamada != null && !string.IsNullOrEmpty(llamada.RpcMessage)) razon = razon + ": " + llamada.RpcMessage;
            // A reason from a failed relaunch replaces the call's reason entirely.
            if (!string.IsNullOrWhiteSpace(motivo)) razon = motivo;

            var o = new JsonObject();
            o["error"] = SERVIDOR_CAIDO;
            o["alias"] = hijo.Alias;
            o["tool"] = tool ?? "";
            o["reason"] = razon;
            o["relaunch"] = relanzamiento;

            if (relanzamiento == RELANZADO)
            {
                o["relaunched"] = true;
                o["recovery"] = "the MCP server '" + hijo.Alias + "' had fallen and WAS relaunched (it is a new process, so anything it was holding is gone), but the repeated call failed again; it was not repeated a third time. Its other tools may answer. If this one keeps failing, ask the person at that machine to look at it.";
            }
            else if (relanzamiento == DEMASIADO_PRONTO)
            {
                o["retry_in_s"] = faltan;
                o["recovery"] = "the MCP server '" + hijo.Alias + "' has just been relaunched and is down again; it is only relaunched once a minute, so try the same call again in " + faltan + " s. If it keeps falling, ask the person at that machine to look at it.";
            }
            else
            {
                o["recovery"] = "the MCP server '" + hijo.Alias + "' on the remote machine is not answering, and relaunching it did not work either; ask the person at that machine to look at it. Its tools stay published, so this call can be tried again later.";
            }

            return McpToolResult.ErrorJson(o);
        }

        // Resumen por hijo para host_info y mcp_reload.
        public static JsonArray ParaHostInfo(HijosMcp hijos)
        {
            var arr = new JsonArray();
            if (hijos == null) return arr;
            foreach (var h in hijos.Vivos)
            {
                var o = new JsonObject();

                o["alias"] = h.Alias;

                o["tools"] = h.Tools;

                o["published"] = h.Publicadas;

                o["hidden"] = h.Ocultadas.Count;

                o["relaunches"] = h.Relanzamientos;

                o["alive"] = h.Vivo;

                o["pid"] = h.Pid;

                // relaunch_on_next_call = si la siguiente llamada que lo encuentre caído
                // lo relanzará ya
                o["relaunch_on_next_call"] = !h.Vivo && h.SegundosParaPoderRelanzar() == 0;
                o["relaunch_wait_s"] = h.Vivo ? 0 : h.SegundosParaPoderRelanzar();

                arr.Add(o);
            }
            return arr;
        }
    }
}
