using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;
using Talvivio.Mcp.Server;

namespace Golem
{
    /// <summary>
    /// El agregador: el servidor que esta maquina ofrece a Claude Desktop y las conexiones que
    /// abre con los agentes remotos.
    ///
    /// Cada herramienta que el agente publica, la publica tambien el servidor, prefijada con la
    /// etiqueta de su nodo (la fabrica NombreDeTool), de modo que se pueden quitar y poner las
    /// de un agente sin tocar las demas.
    /// </summary>
    public class Puente
    {
        /// <summary>Lo que puede tardar una llamada a un agente antes de darse por rota.</summary>
        public const int PLAZO_MS = 240000;

        /// <summary>Plazo corto para preguntas en las que el humano espera un Si/No.</summary>
        public const int PLAZO_CORTO_MS = 30000;

        /// <summary>Lo que se espera a que responda alguien que solo abre una conexion (golem_connect);
        /// corto, porque el que llama quiere su linea antes de que CC se canse a los 60 s.</summary>
        public const int PLAZO_DE_SONDEO_MS = 5000;

        /// <summary>
        /// Lo que una llamada puede tardar en el agente antes de contestar pending: el tiempo que ha
        /// demostrado que un cliente MCP tolera sin romperse.
        /// </summary>
        public int SegundosPorLlamada { get; set; } = Transferencia.PorLaVariable(SEGUNDOS_POR_LLAMADA);
        public Func<DateTimeOffset> Ahora { get; set; } = () => DateTimeOffset.UtcNow;
        public const int SEGUNDOS_POR_LLAMADA = 45;
        public const int MINUTOS_SIN_RECOGER = 10;

        /// <summary>
        /// Los avisos que el guardian tiene en espera, puerta a puerta: el de
        /// <paramref name="puerta"/>, o null si no hay ninguno.
        /// </summary>
        public EsperaDelGuardian EsperaDe(string puerta)
        {
            if (string.IsNullOrEmpty(puerta)) { return null; }
            lock (_candado)
            {
                EsperaDelGuardian espera;
                return _esperas.TryGetValue(puerta, out espera) ? espera : null;
            }
        }

        /// <summary>
        /// Los segundos que un Esperar debe cubrir para llegar al siguiente aviso completo.
        ///
        /// Con un aviso de detalle verificado, lo que le queda mas los segundos de margen, entre
        /// el minimo y el plazo de siempre; sin el, el plazo de siempre.
        /// </summary>
        public static int EsperaHastaElSiguiente(JsonNode respuesta)
        {
            // A missing content, text that is not JSON, or a field of the wrong type throws, and
            // the catch turns any of these into the default 60 seconds instead of an error.
            try
            {
                var raiz = JsonNode.Parse(respuesta["content"][0]["text"].GetValue<string>())
                    as JsonObject;
                // detail_verified must be present and true. An unverified detail is ignored even
                // when it carries expires_in_s.
                if (raiz == null || raiz["detail_verified"] == null
                    || !raiz["detail_verified"].GetValue<bool>() || raiz["detail"] == null)
                {
                    // Sin un aviso veraz no hay nada que calcular: el plazo de siempre.
                    return SEGUNDOS_SIN_RESUME;
                }
                // Example: with expires_in_s = 20 the result is 23 seconds. With 200 the cap gives
                // 60, and with 2 the floor gives 10, because the result always stays between
                // SEGUNDOS_MINIMOS_ENTRE_TOQUES and SEGUNDOS_SIN_RESUME.
                int hasta = raiz["detail"]["expires_in_s"].GetValue<int>() + SEGUNDOS_DE_MARGEN;
                return Math.Max(SEGUNDOS_MINIMOS_ENTRE_TOQUES, Math.Min(SEGUNDOS_SIN_RESUME, hasta));
            }
            catch (Exception)
            {
                return SEGUNDOS_SIN_RESUME;
            }
        }
        public void AnotarBuzon(string puerta, bool tieneBuzon)
        {
            if (string.IsNullOrEmpty(puerta)) { return; }
            lock (_sinBuzon)
            {
                if (tieneBuzon) { _sinBuzon.Remove(puerta); }
                else { _sinBuzon.Add(puerta); }
            }
        }
        public bool SinBuzon(string puerta)
        {
            if (string.IsNullOrEmpty(puerta)) { return false; }
            lock (_sinBuzon) { return _sinBuzon.Contains(puerta); }
        }

        public EsperaDeConexion EsperaPorId(string id)
        {
            lock (_esperasDeConexion)
            {
                EsperaDeConexion e;
                // Ids are trimmed before lookup, and null is treated as "", so an id with spaces
                // around it still finds its wait.
                return _esperasDeConexion.TryGetValue((id ?? "").Trim(), out e) ? e : null;
            }
        }

        public EsperaDeConexion EsperaPorPuerta(string puerta)
        {
            lock (_esperasDeConexion)
            {
                foreach (var par in _esperasDeConexion)
                {
                    // Doors are compared ignoring case, and the first match in dictionary order is
                    // returned.
                    if (string.Equals(par.Value.Puerta, puerta, StringComparison.OrdinalIgnoreCase))
                        return par.Value;
                }
                return null;
            }
        }

        public void GuardarEsperaDeConexion(EsperaDeConexion e)
        {
            lock (_esperasDeConexion) { _esperasDeConexion[e.CallId] = e; }
        }

        public void OlvidarEsperaDeConexion(EsperaDeConexion e, bool descartada)
        {
            lock (_esperasDeConexion)
            {
                _esperasDeConexion.Remove(e.CallId);
                // The door of a discarded wait is kept in _descartadas after the wait itself is
                // removed, so EsperaDescartada can still answer for that id later.
                if (descartada) { _descartadas[e.CallId] = e.Puerta; }
            }
            // The listener file for that door is released even when the wait is not discarded, so
            // no notice file outlives its connection wait.
            SoltarEscucha(ESCUCHA_PUERTA + e.Puerta);
        }

        // Claves de las escuchas del buzon: por alias o por puerta.
        public const string ESCUCHA_ALIAS = "alias:";
        public const string ESCUCHA_PUERTA = "door:";

        public string EscuchaDe(string clave)
        {
            lock (_escuchas) { string ruta; return _escuchas.TryGetValue(clave, out ruta) ? ruta : null; }
        }

        // Una clave tiene una sola escucha: la nueva sustituye a la de antes, cuyo fichero se borra.
        public void GuardarEscucha(string clave, string ruta)
        {
            lock (_escuchas)
            {
                string viejo;
                // The old file is deleted only when the path really changes, compared without
                // case. Saving the same path again keeps its file.
                if (_escuchas.TryGetValue(clave, out viejo) && !string.Equals(viejo, ruta, StringComparison.OrdinalIgnoreCase))
                    EscuchaDelTecnico.BorrarFichero(viejo);
                _escuchas[clave] = ruta;
            }
        }

        public void SoltarEscucha(string clave)
        {
            string ruta;
            lock (_escuchas)
            {
                // The entry is removed inside the lock, but the file is deleted outside it, so
                // slow disk work never blocks other users of _escuchas.
                if (!_escuchas.TryGetValue(clave, out ruta)) return;
                _escuchas.Remove(clave);
            }
            EscuchaDelTecnico.BorrarFichero(ruta);
        }

        public void OlvidarEspera(string puerta)
        {
            if (string.IsNullOrEmpty(puerta)) return;
            lock (_candado) { _esperas.Remove(puerta); }
            SoltarEscucha(ESCUCHA_PUERTA + puerta);
        }

        /// <summary>Si esta espera de conexion se olvido como descartada.</summary>
        public bool EsperaDescartada(string id)
        {
            lock (_esperasDeConexion) { return _descartadas.ContainsKey((id ?? "").Trim()); }
        }
        public void GuardarEspera(string puerta, EsperaDelGuardian espera)
        {
            if (string.IsNullOrEmpty(puerta) || espera == null) { return; }
            // The wait is stored before the listener is looked up. A listener registered at the
            // same time can still read it through EsperaDe even if it misses the file.
            lock (_candado) { _esperas[puerta] = espera; }

            // Si alguien ya escucha esta puerta, se le deja el aviso en su fichero.
            var escucha = EscuchaDe(ESCUCHA_PUERTA + puerta);
            var punto = PuntoDelBuzon.DeEspera(espera);
            if (escucha != null && punto != null)
            {
                // The write error is swallowed so that storing the wait never fails because of the
                // listener's file.
                try { EscuchaDelTecnico.GuardarFichero(null, punto, escucha); }
                catch (Exception) { /* si no se puede escribir, el que escucha no se entera */ }
            }
        }

        /// <summary>
        /// La licencia con la que se arranco: si solo deja mirar, las llamadas que actuan se
        /// contestan sin reenviarlas (PegaPorElAlcance).
        /// </summary>
        public Licencia Licencia { get; set; }

        private Dictionary<string, EsperaDeConexion> _esperasDeConexion
            = new Dictionary<string, EsperaDeConexion>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _descartadas
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private HashSet<string> _sinBuzon = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> _escuchas
            = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private McpServer _mcp;
        private Auditoria _log;

        /// <summary>alias -> conexion.</summary>
        private Dictionary<string, Conexion> _porAlias
            = new Dictionary<string, Conexion>(StringComparer.OrdinalIgnoreCase);
        private object _candado;

        /// <summary>
        /// Las llamadas que no han contestado a tiempo, a la espera de que alguien pregunte por
        /// ellas (golem_call con resume). Sin esto el proxy arrancaba cada llamada de cero por su
        /// cuenta mientras el agente seguia trabajando en la anterior.
        ///
        /// Las que llevan mas de MINUTOS_SIN_RECOGER desde que empezaron se dan por perdidas.
        /// </summary>
        private Dictionary<string, LlamadaEnVuelo> _enVuelo
            = new Dictionary<string, LlamadaEnVuelo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Los avisos que el guardian tiene en espera, por puerta.</summary>
        private Dictionary<string, EsperaDelGuardian> _esperas
            = new Dictionary<string, EsperaDelGuardian>(StringComparer.OrdinalIgnoreCase);

        /// <summary>El plazo de siempre para un Esperar, en s, cuando no hay un aviso verificado.</summary>
        public const int SEGUNDOS_SIN_RESUME = 60;

        public const int SEGUNDOS_ENTRE_TOQUES = 60;
        public const int MINUTOS_DE_ESPERA = 10;
        public const int SEGUNDOS_MINIMOS_ENTRE_TOQUES = 10;
        public const int SEGUNDOS_DE_MARGEN = 3;

        public Puente(McpServer mcp, Auditoria log)
        {
            _mcp = mcp;
            _log = log;
            _porAlias = new Dictionary<string, Conexion>(StringComparer.OrdinalIgnoreCase);
            _candado = new object();
            // The constructor creates new maps again, replacing the ones from the field
            // initialisers. _candado exists only from here on.
            _enVuelo = new Dictionary<string, LlamadaEnVuelo>(StringComparer.OrdinalIgnoreCase);
            _esperas = new Dictionary<string, EsperaDelGuardian>(StringComparer.OrdinalIgnoreCase);
        }

        public List<Conexion> Conexiones()
        {
            lock (_candado) { return new List<Conexion>(_porAlias.Values); }
        }

        public Conexion Buscar(string alias)
        {
            Conexion c = null;
            // A null alias is looked up as "". Lookups ignore case because of the dictionary's
            // comparer.
            lock (_candado) { _porAlias.TryGetValue(alias ?? "", out c); }
            return c;
        }

        public bool Ocupado(string alias) { return Buscar(alias) != null; }

        public int Cuantas() { lock (_candado) { return _porAlias.Count; } }

        /// <summary>
        /// La conexion sobre la que actuar en una llamada a una herramienta: la que pide
        /// <c>alias</c>, o la unica que hay.
        ///
        /// La regla con varias es no adivinar: Claude Desktop comparte este cliente entre todas
        /// sus conversaciones, y lo abierto por otra seguira ahi, asi que darlo por bueno seria
        /// actuar sobre un agente que nadie escogio.
        /// </summary>
        public Conexion Elegir(JsonNode args, out JsonNode fallo)
        {
            fallo = null;
            string alias = McpArgs.Str(args, "alias", null);
            if (!string.IsNullOrWhiteSpace(alias))
            {
                // Aliases are trimmed and lowercased before lookup. The lookup ignores case
                // anyway, so the lowercasing mainly affects the alias shown in the error message.
                alias = alias.Trim().ToLowerInvariant();
                var c = Buscar(alias);
                if (c == null)
                {
                    fallo = Fallo.De("alias_desconocido",
                        "There is no connection with the alias '" + alias + "'.",
                        "Call golem_status to see which ones there are.");
                }
                return c;
            }

            var todas = Conexiones();
            // With exactly one connection and no alias given, that connection is used. With
            // several, the caller must name one.
            if (todas.Count == 1) { return todas[0]; }
            if (todas.Count == 0)
            {
                fallo = Fallo.De("no_conectado",
                    "There is no connection open.",
                    "Ask the person there for the agent's 'golem_connect ...' line and call it.");
                return null;
            }

            fallo = FaltaElAlias(todas, "this call does not say which one");
            return null;
        }

        /// <summary>El error comun cuando hay mas de una conexion y la llamada no dice cual:
        /// lleva las conexiones que hay para poder escoger.</summary>
        public static JsonNode FaltaElAlias(List<Conexion> todas, string que)
        {
            var lista = new List<string>();
            foreach (var c in todas) { lista.Add("'" + c.Alias + "' -> " + c.Url); }
            return Fallo.De("alias_required",
                "There are " + todas.Count + " connections open (" + string.Join(", ", lista) + ") and " + que + ".",
                "Pass 'alias' with the connection YOU opened. In Claude Desktop every conversation "
                + "shares this client, so some of these may belong to another conversation: leave "
                + "those alone.");
        }

        /// <summary>La conexion que inicio la puerta <paramref name="puerta"/> en este servidor:
        /// la que un guardian en espera usa para preguntar al tecnico. null si ninguna la uso.</summary>
        public Conexion PorPuerta(string puerta)
        {
            if (string.IsNullOrEmpty(puerta)) { return null; }
            // The search runs over a snapshot from Conexiones(), so it does not hold the lock
            // while comparing.
            foreach (var c in Conexiones())
            {
                if (string.Equals(c.Puerta, puerta, StringComparison.OrdinalIgnoreCase)) { return c; }
            }
            return null;
        }

        /// <summary>
        /// Registra una conexion abierta y le publica el catalogo del agente.
        /// Devuelve el resumen de las herramientas NO publicadas; no lanza si una falla: el resto
        /// sigue sirviendose.
        /// </summary>
        public async Task<JsonArray> AnadirAsync(Conexion conexion, JsonArray remotas)
        {
            JsonArray saltadas = new JsonArray();
            // The connection is registered before its tools are published. If the alias already
            // exists, the new connection replaces the old one in _porAlias, but the old connection's
            // tools are not removed here.
            lock (_candado) { _porAlias[conexion.Alias] = conexion; }

            if (remotas != null)
            {
                foreach (var t in remotas) { Publicar(conexion, t, saltadas); }
            }

            // Clients are notified even when every tool was skipped, because the connection itself
            // is now registered.
            await _mcp.NotifyToolsChanged();
            return saltadas;
        }

        /// <summary>
        /// Publica una descripcion al MCP. Anade al registro de la conexion los nombres que
        /// publica y devuelve el nombre publicado, "" si se salta.
        /// </summary>
        private string Publicar(Conexion conexion, JsonNode remota, JsonArray saltadas)
        {
            string nombreRemoto = Texto(remota, "name");
            string motivo;
            string visible = NombreDeTool.Componer(conexion.Alias, nombreRemoto, out motivo);
            if (visible.Length == 0)
            {
                saltadas.Add(Saltada(nombreRemoto, motivo));
                return "";
            }

            // Choque con una herramienta ya registrada: gana la que ya estaba.
            if (_mcp.FindTool(visible) != null)
            {
                saltadas.Add(Saltada(nombreRemoto, "nombre_ya_registrado"));
                return "";
            }

            _mcp.AddTool(ToolAuditada.Envolver(new McpTool(
                visible,
                Texto(remota, "description"),
                Esquema(remota),
                Pistas(remota),
                (args, ct) => ReenviarConTopeAsync(conexion, nombreRemoto, args, ct)), _log));
            // Only names that were really published enter conexion.Nombres, so a later removal
            // never takes away another connection's tool with the same name.
            conexion.Nombres.Add(visible);
            return visible;
        }

        /// <summary>
        /// Vuelve a publicar lo que el agente dice que tiene, cambiando solo lo que de verdad cambio:
        ///  * lo que ya no existe, fuera;
        ///  * lo que sigue igual (mismo texto, mismo esquema y mismas pistas), se deja estar;
        ///  * lo que cambio, se retira y se publica otra vez.
        /// </summary>
        public async Task<JsonObject> SincronizarAsync(Conexion conexion, JsonArray remotas)
        {
            int anadidas = 0, quitadas = 0, iguales = 0, cambiadas = 0;
            JsonObject resumen = new JsonObject();
            if (conexion == null) { return resumen; }

            JsonArray saltadas = new JsonArray();
            // Lo que el agente publica ahora, ya con el nombre que ve Claude Desktop.
            List<string> queRemoto = new List<string>();
            if (remotas != null)
            {
                foreach (var t in remotas)
                {
                    string motivo;
                    string v = NombreDeTool.Componer(conexion.Alias, Texto(t, "name"), out motivo);
                    // Names that cannot be composed are left out here, so a tool already published
                    // under such a name counts as obsolete and is removed.
                    if (v.Length > 0) { queRemoto.Add(v); }
                }
            }

            // Obsoletas: publicadas y ya no estan. Salen antes de publicar las de ahora.
            List<string> obsoletas = new List<string>();
            foreach (string nombre in conexion.Nombres)
            {
                if (!queRemoto.Contains(nombre)) { obsoletas.Add(nombre); }
            }
            foreach (string nombre in obsoletas)
            {
                if (_mcp.RemoveTool(nombre)) { quitadas++; }
                conexion.Nombres.Remove(nombre);
            }

            if (remotas != null)
            {
                foreach (var t in remotas)
                {
                    string motivo;
                    string visible = NombreDeTool.Componer(conexion.Alias, Texto(t, "name"), out motivo);
                    if (visible.Length > 0 && conexion.Nombres.Contains(visible))
                    {
                        if (IgualQueLaPublicada(_mcp.FindTool(visible), t))
                        {
                            iguales++;
                        }
                        else
                        {
                            // A changed tool is removed and published again. If publishing fails,
                            // for example because the name now collides, it counts as removed, not
                            // as changed.
                            _mcp.RemoveTool(visible);
                            conexion.Nombres.Remove(visible);
                            if (Publicar(conexion, t, saltadas).Length > 0) { cambiadas++; }
                            else { quitadas++; }
                        }
                    }
                    else if (Publicar(conexion, t, saltadas).Length > 0)
                    {
                        anadidas++;
                    }
                }
            }

            // Sin tocar NADA no se re-notifica: no hay razon para que Claude Desktop recuente
            // herramientas que tenia y sigue teniendo tal como estaban.
            if (anadidas > 0 || quitadas > 0 || cambiadas > 0)
            {
                await _mcp.NotifyToolsChanged();
                if (_log != null)
                {
                    _log.Nota("catalogo republicado desde golem_tools (" + conexion.Alias + "): +"
                        + anadidas + " -" + quitadas + " ~" + iguales + (cambiadas > 0 ? " *" + cambiadas : ""));
                }
            }

            resumen["added"] = anadidas;
            resumen["removed"] = quitadas;
            resumen["kept"] = iguales;
            resumen["changed"] = cambiadas;
            if (saltadas.Count > 0) { resumen["skipped"] = saltadas; }
            return resumen;
        }

        /// <summary>
        /// Si la conexion sigue viva, o el motivo de que no, con el plazo que se pida.
        /// </summary>
        public async Task<Sondeo> SondearAsync(Conexion conexion, int plazoMs)
        {
            Sondeo s = new Sondeo();
            if (conexion == null) { s.Motivo = "there is no connection to probe"; return s; }
            // Con guardian, primero se le pregunta si la sesion sigue viva; si no da una respuesta
            // concluyente, se pide la lista de herramientas como a cualquier otro.
            if (conexion.Guardian != null)
            {
                int estado = await TecnicoDelGuardian.SesionVivaAsync(conexion.Url, TokenDe(conexion),
                    conexion.Huella, plazoMs);
                // Only 200, 401 and 0 settle the answer. Any other code from the guardian falls
                // through to the tool list probe.
                if (estado == 200) { s.Viva = true; return s; }
                if (estado == 401)
                {
                    s.Viva = false;
                    s.Motivo = "HTTP 401: the guardian no longer accepts this connection's token";
                    return s;
                }
                if (estado == 0)
                {
                    s.Viva = false;
                    // Integer division: a 5500 ms timeout reads as 5 s.
                    s.Motivo = "the guardian did not answer within " + (plazoMs / 1000) + " s";
                    return s;
                }
            }

            // A guardian connection without a session that gave no conclusive answer is reported
            // as having nothing to probe.
            if (conexion.Sesion == null) { s.Motivo = "there is no connection to probe"; return s; }
            try
            {
                // Task.Run keeps the blocking list call off the caller's thread. Its own timeout
                // is plazoMs.
                var res = await Task.Run(() => McpTools.List(conexion.Sesion, plazoMs));
                s.Viva = res.Ok;
                if (!res.Ok) { s.Motivo = res.Reason ?? "no reason given"; }
            }
            catch (Exception e)
            {
                s.Viva = false;
                s.Motivo = e.Message;
            }
            // Antes de darla por muerta, que diga por que: "connection refused" dice mucho mas
            // que "no responde", y el modelo lo aprovecha para avisar a quien toque.
            if (!s.Viva && conexion.Transporte != null && !string.IsNullOrEmpty(conexion.Transporte.LastError))
            {
                s.Motivo = s.Motivo + " (" + conexion.Transporte.LastError + ")";
            }
            return s;
        }

        /// <summary>
        /// Quita del catalogo del MCP las herramientas de esa conexion. Devuelve las quitadas.
        /// </summary>
        public async Task<int> QuitarAsync(string alias)
        {
            Retirada r = await RetirarAsync(alias);
            return r.Quitadas;
        }

        /// <summary>Lo mismo que QuitarAsync, pero sin soltar la sesion del guardian: para cuando la
        /// conexion ya esta caida. Razones en <see cref="RetirarAsync(string, bool)"/>.</summary>
        public async Task<int> QuitarMuertaAsync(string alias)
        {
            Retirada r = await RetirarAsync(alias, false);
            return r.Quitadas;
        }

        /// <summary>Retiro completo: catalogo, conexion y -salvo que no se pida- la sesion del
        /// guardian. Devuelve lo que hubo que quitar y que paso con la sesion, para que
        /// golem_disconnect pueda contarlo.</summary>
        public async Task<Retirada> RetirarAsync(string alias)
        {
            return await RetirarAsync(alias, true);
        }

        public async Task<Retirada> RetirarAsync(string alias, bool soltarGuardian)
        {
            Retirada r = new Retirada();
            Conexion c = Buscar(alias);
            if (c == null) { return r; }
            // The connection leaves _porAlias before its tools are removed, so Elegir can no longer
            // pick it while it is being taken apart.
            lock (_candado) { _porAlias.Remove(c.Alias); }

            foreach (var n in c.Nombres)
            {
                if (_mcp.RemoveTool(n)) { r.Quitadas++; }
            }

            // La sesion del guardian, cuando la hubo: un guardian tiene una sesion por maquina
            // tecnico, y sin soltarla una reapertura se encontraria con su propia sesion en uso.
            if (c.Guardian != null && soltarGuardian)
            {
                r.Cierre = await SoltarGuardianAsync(c);
            }

            // The connection is closed only after the guardian is released, because releasing it
            // uses the connection's URL, token and fingerprint.
            c.Cerrar();
            SoltarEscucha(ESCUCHA_ALIAS + c.Alias);
            await _mcp.NotifyToolsChanged();
            return r;
        }

        private async Task<CierreDelGuardian> SoltarGuardianAsync(Conexion c)
        {
            string token = TokenDe(c);
            CierreDelGuardian cierre = await TecnicoDelGuardian.PedirCierreAsync(c.Url, token,
                c.Huella, "disconnect");
            if (_log != null)
            {
                _log.Nota("golem_disconnect " + c.Alias + ": " + (cierre.Soltada
                    ? "sesion del guardian soltada"
                    : "la sesion del guardian no se solto (" + cierre.Motivo + ")"));
            }
            return cierre;
        }

        /// <summary>Lo que hay que decir en vez de actuar, o null si no toca: con una licencia que
        /// solo deja mirar, las llamadas que actuan no se reenvian.</summary>
        public JsonNode PegaPorElAlcance(string tool, JsonNode args)
        {
            // Without a licence, or with one that allows acting, nothing is blocked.
            if (this.Licencia == null || !this.Licencia.SoloMirar()) { return null; }
            if (!Alcance.Actua(tool, args)) { return null; }
            return Alcance.PegaDeEvaluacion(this.Licencia, tool, args);
        }

        public async Task<JsonNode> ReenviarAsync(Conexion conexion, string tool, JsonNode args, CancellationToken ct)
        {
            JsonNode pega = PegaPorElAlcance(tool, args);
            if (pega != null) { return pega; }

            string cuerpo = "{}";
            if (args != null) { cuerpo = args.ToJsonString(); }

            // The counters are updated before the call, so an attempt that fails also counts and
            // updates UltimaLlamada.
            conexion.Llamadas = conexion.Llamadas + 1;
            conexion.UltimaLlamada = DateTimeOffset.Now;
            // El plazo largo es el del agente; el tope corto lo pone ReenviarConTopeAsync.
            McpToolCall res = await ToolsDeHijos.EnHiloPropio(() =>
                McpTools.Call(conexion.Sesion, tool, cuerpo, PLAZO_MS));
            if (!res.Ok)
            {
                conexion.UltimoError = res.Reason;
                // Si la sesion del guardian se cerro, se le pregunta por que.
                JsonNode fallo = FalloDeRed(conexion, tool, res);
                // The guardian is asked why only when the failure already reads as a closed
                // session. If it gives no reason, the generic failure is returned.
                if (conexion.Guardian != null && EsSesionCerrada(fallo))
                {
                    string porQue = await TecnicoDelGuardian.PorQueSeCerroAsync(conexion.Url,
                        TokenDe(conexion), conexion.Huella);
                    if (porQue != null)
                    {
                        return SesionDelGuardianCerrada(conexion,
                            "Could not call '" + tool + "'", porQue);
                    }
                }
                return fallo;
            }
            // A successful call clears the last error, so UltimoError only shows a failure that
            // has not been followed by a success.
            conexion.UltimoError = null;

            JsonNode contenido = Contenido(res.ContentJson);
            JsonObject fuera = new JsonObject();
            fuera["content"] = contenido;
            fuera["isError"] = res.IsError;

            // Lo demas que trae la respuesta viaja tambien; el cliente ignora lo que no conoce.
            CopiarLoDemas(res.ResultJson, fuera);
            return fuera;
        }

        /// <summary>
        /// La llamada a una herramienta hija, con tope propio (SegundosPorLlamada) por debajo
        /// del que el cliente deja pasar. Si la respuesta no llega a tiempo se devuelve
        /// status=pending con un call_id: la tarea sigue corriendo, y se recoge con golem_call
        /// y resume con ese id.
        /// </summary>
        public Task<JsonNode> ReenviarConTopeAsync(Conexion conexion, string tool, JsonNode args, CancellationToken ct)
        {
            LlamadaEnVuelo llamada = new LlamadaEnVuelo();
            // The id is 12 hex characters from a new Guid, for example "call-3f9a0c1b7d2e".
            // _enVuelo compares keys ignoring case, so the id matches in any casing.
            llamada.Id = "call-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            llamada.Alias = conexion.Alias;
            llamada.Tool = tool;
            llamada.Desde = DateTimeOffset.UtcNow;
            // Desacoplado de ct a proposito: si el cliente corta, el trabajo sigue y se puede recoger.
            llamada.Tarea = ReenviarAsync(conexion, tool, args, CancellationToken.None);
            return EsperarConTopeAsync(llamada);
        }

        /// <summary>Contesta por el id de una llamada que no termino a tiempo.</summary>
        public Task<JsonNode> RecogerAsync(string id)
        {
            LlamadaEnVuelo llamada;
            bool hay;
            lock (_enVuelo)
            {
                // Calls older than MINUTOS_SIN_RECOGER are removed before the lookup. A call
                // started 11 minutes ago is forgotten even if its task is still running, and its
                // id answers unknown_call_id.
                OlvidarLasViejas();
                hay = _enVuelo.TryGetValue((id ?? "").Trim(), out llamada);
            }
            if (!hay) { return Task.FromResult(LlamadaDesconocida(id)); }
            return EsperarConTopeAsync(llamada);
        }

        /// <summary>Llamadas sin contestar aun en marcha, para golem_status.</summary>
        public int EnVuelo() { lock (_enVuelo) { return _enVuelo.Count; } }

        private async Task<JsonNode> EsperarConTopeAsync(LlamadaEnVuelo llamada)
        {
            // Whichever task finishes first decides the answer. A finished call is returned in
            // full, and an unfinished one is stored in _enVuelo and answered pending, while its
            // task keeps running.
            Task quien = await Task.WhenAny(llamada.Tarea,
                Task.Delay(Math.Max(1, SegundosPorLlamada) * 1000));
            if (quien == llamada.Tarea)
            {
                // A call that finishes in time is removed from _enVuelo, so a resume that already
                // got its answer is not kept. A later resume with the same id then gets
                // unknown_call_id.
                lock (_enVuelo) { _enVuelo.Remove(llamada.Id); }
                return await llamada.Tarea;
            }
            lock (_enVuelo)
            {
                OlvidarLasViejas();
                // The call is stored under its id only after the wait fails. Each resume that
                // times out stores it again under the same key, so the call is never duplicated.
                _enVuelo[llamada.Id] = llamada;
            }
            if (_log != null)
            {
                _log.Nota("llamada " + llamada.Id + " (" + llamada.Alias + "/" + llamada.Tool
                    + ") sigue en vuelo tras " + SegundosPorLlamada + " s: se contesta pending");
            }
            return Pendiente(llamada, SegundosPorLlamada);
        }

        private void OlvidarLasViejas()
        {
            List<string> caducadas = new List<string>();
            foreach (var par in _enVuelo)
            {
                // Age is measured from Desde, the moment the call started, not from the last
                // resume. A call that keeps being resumed still expires 10 minutes after it began.
                if ((DateTimeOffset.UtcNow - par.Value.Desde).TotalMinutes > MINUTOS_SIN_RECOGER)
                {
                    caducadas.Add(par.Key);
                }
            }
            foreach (var id in caducadas) { _enVuelo.Remove(id); }
        }

        public static JsonNode Pendiente(LlamadaEnVuelo llamada, int segundos)
        {
            // Elapsed seconds are rounded to the nearest second: 45.6 s shows as 46.
            int lleva = (int)Math.Round((DateTimeOffset.UtcNow - llamada.Desde).TotalSeconds);
            JsonObject fuera = new JsonObject();
            fuera["status"] = "pending";
            fuera["call_id"] = llamada.Id;
            fuera["alias"] = llamada.Alias;
            fuera["tool"] = llamada.Tool;
            fuera["elapsed_s"] = lleva;
            fuera["message"] = "'" + llamada.Tool + "' on '" + llamada.Alias + "' has not answered yet"
                + " (" + lleva + " s so far), and it keeps going on the agent. This proxy answers every "
                + segundos + " s on purpose: when the MCP client gives up on a call (60 s in Claude Code,"
                + " about 90 s in Claude Desktop) it restarts this proxy, and every connection is lost.";
            fuera["recovery"] = "Call golem_call now with alias '" + llamada.Alias + "' and resume '"
                + llamada.Id + "' (no 'tool', no 'args'): it waits for this SAME call, up to " + segundos
                + " s more, and does not run anything again. Repeat until the answer is not 'pending'.";
            return McpToolResult.Json(fuera);
        }

        public static JsonNode LlamadaDesconocida(string id)
        {
            return Fallo.De("unknown_call_id",
                "There is no call '" + id + "' waiting in this proxy: it was already picked up, it was "
                + "forgotten after " + MINUTOS_SIN_RECOGER + " minutes, or the proxy was restarted and "
                + "its connections were lost with it.",
                "Check golem_status. If the call was run_powershell, its command kept going on the agent "
                + "as a job: golem_call 'jobs' finds it and 'wait' with its job_id returns its result. "
                + "Otherwise call the tool again.");
        }

        /// <summary>
        /// Copia al resultado del puente lo que la respuesta del agente trae ademas de content e
        /// isError: el cliente MCP descarta las claves que no conoce, y quien las conoce las usa.
        /// </summary>
        public static void CopiarLoDemas(string crudo, JsonObject fuera)
        {
            if (string.IsNullOrWhiteSpace(crudo) || fuera == null) { return; }
            JsonNode nodo;
            try { nodo = JsonNode.Parse(crudo); }
            catch (Exception) { return; }

            JsonObject origen = nodo as JsonObject;
            if (origen == null) { return; }
            foreach (var par in origen)
            {
                if (par.Key == "content" || par.Key == "isError") { continue; }
                // A JSON null value is copied as null. Other values are cloned by serialising and
                // parsing them again, because a JsonNode can have only one parent.
                if (par.Value == null) { fuera[par.Key] = null; continue; }
                fuera[par.Key] = JsonNode.Parse(par.Value.ToJsonString());
            }
        }

        /// <summary>
        /// Si el agente contesto que no conoce la herramienta: se busca la frase en su mensaje,
        /// ciega a mayusculas.
        /// </summary>
        public static bool EsToolDesconocida(McpToolCall llamada)
        {
            if (llamada == null || string.IsNullOrEmpty(llamada.RpcMessage)) { return false; }
            return llamada.RpcMessage.IndexOf("Unknown tool", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static JsonNode FalloDeRed(Conexion conexion, string tool, McpToolCall llamada)
        {
            string motivo = llamada.Reason;
            // rpc_error with no answer is reported as a lost connection. An answered rpc_error
            // keeps its reason and is handled further down as an error from the agent.
            if (llamada.Reason == "rpc_error" && !llamada.Answered) { motivo = "connection lost"; }
            if (!string.IsNullOrEmpty(llamada.RpcMessage))
            {
                motivo = motivo + ": " + llamada.RpcMessage;
            }
            // "connection refused" o "connection reset by peer" dicen mucho mas que "connection
            // lost" y distinguen un corte duro de una mala red.
            if (conexion.Transporte != null && !string.IsNullOrEmpty(conexion.Transporte.LastError))
            {
                motivo = motivo + " (" + conexion.Transporte.LastError + ")";
            }

            // El nombre que quien llama le pidio al agente no esta en el catalogo que el agente
            // publica hoy mismo: no es un error de red, y lo que ayuda no es reconectar.
            if (EsToolDesconocida(llamada))
            {
                return Fallo.De("tool_retirada",
                    "'" + tool + "' is not in the catalog of '" + conexion.Alias + "': " + motivo,
                    "The agent is alive, but it does not publish that tool. Either the agent runs with "
                    + "--read-only or with an --allow list that leaves it out (host_info says so in "
                    + "read_only and hidden_tools; then it is not coming back), or a child MCP server "
                    + "restarted with a different set. Call golem_tools to read its catalog again -- it "
                    + "republishes what the agent has NOW -- and use the names it returns. Do NOT reconnect.");
            }

            // Con guardian, un 401 en el motivo es que la sesion se cerro.
            if (conexion.Guardian != null && (motivo ?? "").Contains("401"))
            {
                return SesionDelGuardianCerrada(conexion, "Could not call '" + tool + "'");
            }

            // El agente contesto, pero con un error JSON-RPC suyo: no es un corte de red.
            if (llamada.Reason == "rpc_error" && llamada.Answered)
            {
                return Fallo.De("rpc_error",
                    "'" + conexion.Alias + "' refused '" + tool + "' with a JSON-RPC error: " + motivo,
                    "The agent is alive and answered with an error: read the reason, and change the call "
                    + "instead of repeating it. Do NOT reconnect.");
            }

            // No respondio: la herramienta no se sabe si corrio, asi que no se manda repetir.
            return Fallo.De("red",
                "Could not call '" + tool + "' on '" + conexion.Alias + "': " + motivo,
                "No answer came back: the connection broke on the way, so the call may or may not have "
                + "run on that machine. The agent may still be up: try a harmless call such as host_info, "
                + "and check whether this one did its work before repeating anything that changes that "
                + "machine. If host_info fails too, the agent has shut down (it does so when idle): ask "
                + "the person at that machine to start it again, and call golem_connect with the new line.");
        }

        /// <summary>
        /// La sesion del guardian se cerro (401) y no se sabe por que.
        /// </summary>
        public static JsonNode SesionDelGuardianCerrada(Conexion conexion, string que)
        {
            return Fallo.De("guardian_session_closed",
                que + " on '" + conexion.Alias + "': the guardian closed this session (401). It was idle "
                + "for too long, it was handed over to another technician who was waiting (since 1.6), or "
                + "another connection from this computer knocked on the same server and took the session "
                + "over: a guardian holds one session per technician computer.",
                "Call golem_status. If another alias is connected to the same slot, that one holds the "
                + "session now: if it is not yours, it belongs to another conversation, so do not take it "
                + "over without asking the human. If there is none, call golem_disconnect with alias '"
                + conexion.Alias + "' and knock again with golem_connect. Nobody at the server has to "
                + "restart anything.");
        }

        /// <summary>
        /// La misma, con el porque que da el guardian: el remedio cambia si otro tecnico se la
        /// llevo o si se le cedio a quien esperaba.
        /// </summary>
        public static JsonNode SesionDelGuardianCerrada(Conexion conexion, string que, string porQue)
        {
            string remedio;
            // The prefix comparisons are ordinal and case-sensitive. Any other reason gets the
            // generic remedy.
            if (porQue.StartsWith("taken over by ", StringComparison.Ordinal))
            {
                // Nadie esperaba: otro tecnico llamo y se la llevo.
                remedio = "Your session went past the guardian's yield time without a call, and "
                    + "another technician knocked and took it over. Nobody was waiting in line, "
                    + "so there was no 'waiting' notice to see; any job you had running there "
                    + "was killed. If you still need the server, ask them first, then call "
                    + "golem_disconnect with alias '" + conexion.Alias + "' and knock again with "
                    + "golem_connect (wait=true to queue). Nobody at the server has to restart anything.";
            }
            else if (porQue.StartsWith("yielded to ", StringComparison.Ordinal))
            {
                remedio = "Another technician was waiting for this server and your session went past "
                    + "the guardian's yield time without a call, so it was handed over to them; any job "
                    + "you had running there was killed. If you still need the server, ask them first, "
                    + "then call golem_disconnect with alias '" + conexion.Alias + "' and knock again "
                    + "with golem_connect (wait=true to queue). Nobody at the server has to restart anything.";
            }
            else
            {
                remedio = "Call golem_disconnect with alias '" + conexion.Alias + "' and knock again with "
                    + "golem_connect if you still need the server. Nobody at the server has to restart "
                    + "anything.";
            }
            return Fallo.De("guardian_session_closed", que + " on '" + conexion.Alias + "': the guardian "
                + "closed this session: " + porQue + ".", remedio);
        }

        /// <summary>Si el fallo es el de una sesion del guardian cerrada.</summary>
        public static bool EsSesionCerrada(JsonNode fallo)
        {
            try
            {
                // This reads the error code from the JSON text of the first content item, which is
                // the same shape this class builds failures in. Any other shape counts as not a
                // closed session.
                var raiz = JsonNode.Parse(fallo["content"][0]["text"].GetValue<string>()) as JsonObject;
                return raiz != null && raiz["error"] != null
                    && raiz["error"].GetValue<string>() == "guardian_session_closed";
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>El token de la cabecera Authorization de la conexion, sin "Bearer "; "" si no hay.</summary>
        public static string TokenDe(Conexion conexion)
        {
            string valor;
            if (conexion.Cabeceras != null && conexion.Cabeceras.TryGetValue("Authorization", out valor) && valor != null)
            {
                // "Bearer " is matched without case and removed by its length, 7 characters. A
                // value without that prefix is returned unchanged.
                if (!valor.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) { return valor; }
                return valor.Substring(7);
            }
            return "";
        }

        /// <summary>
        /// El content de la respuesta: si es un array JSON, tal cual; si no, envuelto como un unico
        /// trozo de texto, para no perder lo que el agente mando.
        /// </summary>
        public static JsonNode Contenido(string crudo)
        {
            if (!string.IsNullOrWhiteSpace(crudo))
            {
                try
                {
                    var nodo = JsonNode.Parse(crudo);
                    // Only a JSON array is passed through. An object, a number or text that is not
                    // JSON is wrapped as one text item holding the raw string.
                    if (nodo != null && nodo is JsonArray) { return nodo; }
                }
                catch (Exception) { }
            }

            JsonObject trozo = new JsonObject();
            trozo["type"] = "text";
            trozo["text"] = crudo ?? "";
            JsonArray arr = new JsonArray();
            arr.Add(trozo);
            return arr;
        }

        /// <summary>
        /// Entrada de la lista "skipped": el nombre remoto y la razon.
        /// </summary>
        private static JsonObject Saltada(string tool, string motivo)
        {
            JsonObject o = new JsonObject();
            o["tool"] = tool ?? "";
            o["reason"] = motivo ?? "";
            return o;
        }

        /// <summary>
        /// Solo el texto, a prueba de que falten la clave o el tipo: un fragmento de catalogo con
        /// un campo de mas o de menos no ha de tirar a quien lo recibe. Si no es una cadena, su JSON.
        /// </summary>
        public static string Texto(JsonNode nodo, string clave)
        {
            if (nodo == null) { return ""; }
            JsonNode n = nodo[clave];
            if (n == null) { return ""; }
            // A non-string value, for example a number, is returned as its JSON text, so 5 becomes
            // "5".
            try { return n.GetValue<string>(); }
            catch (Exception) { return n.ToJsonString(); }
        }

        /// <summary>
        /// Las pistas que el agente declara para esta herramienta, pasadas por
        /// Alcance.PistasDeUnHijo. null si no hay herramienta.
        /// </summary>
        public static McpToolAnnotations Pistas(JsonNode remota)
        {
            if (remota == null) { return null; }
            // Annotations are passed through Alcance.PistasDeUnHijo, so the comparison in
            // IgualQueLaPublicada uses the same processed hints as the published tool.
            return Alcance.PistasDeUnHijo(Texto(remota, "name"), McpToolAnnotations.FromJson(remota["annotations"]));
        }

        /// <summary>Texto canonico de unas pistas, para el igual/cambiado al sincronizar.</summary>
        public static string TextoDePistas(McpToolAnnotations pistas)
        {
            if (pistas == null) { return ""; }
            return pistas.ToJson().ToJsonString();
        }

        /// <summary>Si la herramienta publicada es exactamente la que describe este fragmento
        /// remoto: mismo texto (descripcion y esquema) y mismas pistas. Solo entonces
        /// SincronizarAsync la deja estar en vez de retirarla y ponerla de nuevo.</summary>
        public static bool IgualQueLaPublicada(McpTool publicada, JsonNode remota)
        {
            if (publicada == null || remota == null) { return false; }
            if (!string.Equals(publicada.Description ?? "", Texto(remota, "description") ?? "", StringComparison.Ordinal))
            {
                return false;
            }
            // Schemas are compared as their exact JSON text. Reordered keys count as a change and
            // cause the tool to be published again.
            if (!string.Equals(publicada.SchemaJson ?? "", Esquema(remota) ?? "", StringComparison.Ordinal))
            {
                return false;
            }
            return string.Equals(TextoDePistas(publicada.Annotations), TextoDePistas(Pistas(remota)), StringComparison.Ordinal);
        }

        /// <summary>
        /// El esquema que se le da a la herramienta: el del agente si lo hay, o el trivial de siempre.
        /// </summary>
        public static string Esquema(JsonNode remota)
        {
            if (remota != null)
            {
                JsonNode s = remota["inputSchema"];
                if (s != null) { return s.ToJsonString(); }
            }
            // A tool without inputSchema gets an empty object schema, so the client always
            // receives a valid schema.
            return "{\"type\":\"object\",\"properties\":{},\"required\":[]}";
        }
    }
}
