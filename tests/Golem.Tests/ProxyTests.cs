using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Golem;
using Microsoft.AspNetCore.Builder;
using Talvivio.Mcp.Server;

// golem proxy: its classes joined as Functions.Proxy joins them, in evaluation mode (no golem.lic),
// against an agent served here by the real McpServer and HttpTransport with a bearer token and /files.
// GOLEM_PORTAL is process-wide: tests that set it share this collection, so they never run at once.
[Collection("GOLEM_PORTAL")]
public class ProxyTests : IClassFixture<ProxyTests.Agente>
{
    public class Agente : IDisposable
    {
        public const string TOKEN = "el-token-del-agente";
        public string Url;
        public string Linea;
        /// <summary>
        /// The pull test expects this folder to hold exactly the two files written below.
        /// </summary>
        public string Carpeta = Directory.CreateTempSubdirectory("golem-agente").FullName;
        private CancellationTokenSource _parar = new CancellationTokenSource();

        public Agente()
        {
            McpServer mcp = new McpServer(new McpServerInfo("golem", "agente de prueba"));
            mcp.AddTool(new McpTool("host_info", "", "{\"type\":\"object\"}", null,
                (args, ct) => Task.FromResult(McpToolResult.Json(new JsonObject { ["sessions"] = 1 }))));
            // Una tool que mira y tarda los segundos que se le pidan.
            mcp.AddTool(new McpTool("wait", "", "{\"type\":\"object\"}", null, async (args, ct) =>
            {
                // Seconds arrive as a string and are turned into milliseconds: "2.5" waits 2500
                // ms. The token lets a cancelled call stop waiting.
                await Task.Delay((int)(double.Parse(McpArgs.Str(args, "seconds", "0")) * 1000), ct);
                return McpToolResult.Json(new JsonObject { ["waited"] = true });
            }));
            int puerto = Golem.Tests.McpLibraryTests.PuertoLibre();
            HttpTransport http = new HttpTransport(mcp, new HttpTransportOptions("127.0.0.1", puerto) { AuthToken = TOKEN });
            new RutasDeFicheros(null).Registrar(http);
            // Hasta que escuche, para que el primer golem_connect no llegue antes.
            Assert.True(Functions.EsperarAEscuchar(puerto, http.RunAsync(_parar.Token)));
            Url = "http://127.0.0.1:" + puerto;
            Linea = Banner.LineaDeConexion(Url, TOKEN, "");
            File.WriteAllText(Path.Combine(Carpeta, "a.txt"), "uno");
            File.WriteAllText(Path.Combine(Carpeta, "b.txt"), "dos");
        }

        /// <summary>
        /// Cancelling stops the transport started in the constructor.
        /// </summary>
        public void Dispose() { _parar.Cancel(); }
    }

    private readonly Agente _agente;
    private readonly McpServer _proxy;
    private readonly Puente _puente;

    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh proxy and bridge with
    /// no connections carried over. The agent fixture is shared across the class.
    /// </summary>
    public ProxyTests(Agente agente)
    {
        _agente = agente;
        // Lo mismo que Functions.Proxy, sin el stdio.
        Auditoria log = new Auditoria(Path.Combine(Path.GetTempPath(), "golem-proxy-test.log"), "proxy");
        // No golem.lic sits beside the exe, so the check must start the proxy in look-only
        // evaluation mode.
        Licencia licencia = Licencia.Comprobar(Arranque.CarpetaDelExe(), Maquina.IdDeEstaMaquina(), "2026-12-01");
        Assert.True(licencia.Arranca);
        Assert.True(licencia.SoloMirar());
        McpServerInfo info = new McpServerInfo("golem", Instrucciones.DelProxy());
        // Connecting and disconnecting add and remove the agent's tools under the alias prefix, so
        // clients are told the list changed.
        info.AnnounceToolsListChanged = true;
        _proxy = new McpServer(info);
        _puente = new Puente(_proxy, log);
        new ToolsDelProxy(_proxy, _puente, licencia).Registrar(log);
        new ToolsDeFicheros(_proxy, _puente).Registrar(log);
    }

    private async Task<JsonNode> Llamar(string tool, JsonObject args)
    {
        JsonNode resultado = await _proxy.FindTool(tool).Handler(args, CancellationToken.None);
        // Assumes every tool answers with JSON text in its first content item.
        return JsonNode.Parse((string)resultado["content"][0]["text"]);
    }

    [Fact]
    public async Task PastedLine_Connects_ListsCallsStatusAndDisconnects()
    {
        JsonNode conectada = await Llamar("golem_connect", new JsonObject { ["url"] = _agente.Linea, ["alias"] = "uno" });
        Assert.Equal("uno", (string)conectada["alias"]);
        Assert.Equal(0, (int)conectada["other_sessions"]);
        // The agent's tools appear on the proxy as alias__tool.
        Assert.NotNull(_proxy.FindTool("uno__host_info"));

        JsonNode tools = await Llamar("golem_tools", new JsonObject());
        Assert.Contains("wait", tools.ToJsonString());

        JsonNode llamada = await Llamar("golem_call", new JsonObject { ["tool"] = "wait", ["args"] = new JsonObject { ["seconds"] = "0" } });
        Assert.True((bool)llamada["waited"]);

        JsonNode estado = await Llamar("golem_status", new JsonObject());
        Assert.True((bool)estado["connections"][0]["alive"]);
        Assert.Equal("evaluacion", (string)estado["license"]["mode"]);

        JsonNode fuera = await Llamar("golem_disconnect", new JsonObject());
        Assert.Equal("uno", (string)fuera["disconnected"][0]);
        Assert.Null(_proxy.FindTool("uno__host_info"));
    }

    [Fact]
    public async Task SlowCall_AnswersPending_AndResumeCollectsIt()
    {
        await Llamar("golem_connect", new JsonObject { ["url"] = _agente.Linea });
        // With one second per call and a 2.5 second wait, the first answer is always pending
        // rather than the result.
        _puente.SegundosPorLlamada = 1;
        JsonNode respuesta = await Llamar("golem_call", new JsonObject { ["tool"] = "wait", ["args"] = new JsonObject { ["seconds"] = "2.5" } });
        Assert.Equal("pending", (string)respuesta["status"]);
        string id = (string)respuesta["call_id"];
        // Resumes at most ten times and stops at the first answer that is no longer pending, so a
        // stuck call fails the test instead of hanging it.
        for (int i = 0; i < 10 && (string)respuesta["status"] == "pending"; i++)
        {
            respuesta = await Llamar("golem_call", new JsonObject { ["resume"] = id });
        }
        Assert.True((bool)respuesta["waited"]);
    }

    [Fact]
    public async Task PullAndPush_OfTwoFiles_AndPushIsRefusedInEvaluation()
    {
        await Llamar("golem_connect", new JsonObject { ["url"] = _agente.Linea });
        string aqui = Directory.CreateTempSubdirectory("golem-aqui").FullName;
        JsonNode traido = await Llamar("golem_pull", new JsonObject { ["remote"] = _agente.Carpeta, ["local"] = aqui });
        Assert.Equal(2, (int)traido["files"]);
        Assert.True((bool)traido["done"]);
        Assert.Equal("uno", File.ReadAllText(Path.Combine(aqui, "a.txt")));
        Assert.Equal("dos", File.ReadAllText(Path.Combine(aqui, "b.txt")));
        // one file already here travels no more; one that is not there (written with a final /) is named
        // as it was given and leaves no partial copy behind
        JsonNode otraVez = await Llamar("golem_pull", new JsonObject { ["remote"] = Path.Combine(_agente.Carpeta, "a.txt"), ["local"] = Path.Combine(aqui, "a.txt") });
        Assert.Equal(1, (int)otraVez["already_there"]);
        JsonNode nada = await Llamar("golem_pull", new JsonObject { ["remote"] = Path.Combine(_agente.Carpeta, "no.txt") + "/", ["local"] = aqui });
        Assert.Contains("'" + Path.Combine(_agente.Carpeta, "no.txt") + "'", (string)nada["failed"][0]["reason"]);
        // A failed pull must leave no file carrying the partial suffix.
        Assert.Empty(Directory.GetFiles(aqui, "*" + RutasDeFicheros.SUFIJO_PARCIAL));

        string alli = Path.Combine(_agente.Carpeta, "subida");
        JsonNode llevado = await Llamar("golem_push", new JsonObject { ["local"] = aqui, ["remote"] = alli });
        Assert.Equal("tope_de_evaluacion", (string)llevado["error"]);
        // The refused push must create nothing on the agent side.
        Assert.False(Directory.Exists(alli));
    }

    // sent together, as a client may send tool calls in parallel: one connects, the other meets the cap
    [Fact]
    public async Task EvaluationRefusesASecondConnection_EvenSentTogether()
    {
        JsonNode[] dos = await Task.WhenAll(
            Llamar("golem_connect", new JsonObject { ["url"] = _agente.Linea, ["alias"] = "uno" }),
            Llamar("golem_connect", new JsonObject { ["url"] = _agente.Linea, ["alias"] = "dos" }));
        // Of two connects sent together, exactly one must meet the evaluation cap. The count below
        // shows the winner was kept and nothing else slipped in.
        Assert.Single(dos, r => (string)r["error"] == "tope_de_evaluacion");
        Assert.Equal(1, _puente.Cuantas());
    }

    [Fact]
    public async Task TwelveDigitNumber_IsClaimedFromThePortal_AndAWrongOneIsRefused()
    {
        int puerto = Golem.Tests.McpLibraryTests.PuertoLibre();
        await using WebApplication portal = PortalDePrueba.Servidor.Construir(puerto);
        await portal.StartAsync();
        Environment.SetEnvironmentVariable("GOLEM_PORTAL", "http://127.0.0.1:" + puerto);
        string ranura = Cita.RanuraNueva();
        string clave = Cita.ClaveNueva();
        string sal = Cita.SalNueva();
        Assert.True(Portal.Publicar(ranura, Cita.Cifrar(_agente.Linea, clave, sal), sal, Cita.Verificador(clave, ranura)).Ok);

        // Always differs from clave, so the number is built with the right slot and a wrong key.
        string otraClave = clave == "00000000" ? "11111111" : "00000000";
        JsonNode mal = await Llamar("golem_connect", new JsonObject { ["url"] = Cita.Numero(ranura, otraClave) });
        Assert.Equal("numero_invalido", (string)mal["error"]);
        JsonNode bien = await Llamar("golem_connect", new JsonObject { ["url"] = Cita.Numero(ranura, clave) });
        Assert.Equal(_agente.Url, (string)bien["url"]);
        await Llamar("golem_disconnect", new JsonObject());
        // A number is spent once claimed. Disconnecting does not make it usable again.
        JsonNode gastado = await Llamar("golem_connect", new JsonObject { ["url"] = Cita.Numero(ranura, clave) });
        Assert.Equal("numero_caducado", (string)gastado["error"]);
    }

}
