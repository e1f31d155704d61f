using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Talvivio.Mcp;
using Talvivio.Mcp.Server;
using HttpTransport = Talvivio.Mcp.HttpTransport;

namespace Golem.Tests;

// The MCP library through both transports: stdio, and Streamable HTTP with the client session.
public class McpLibraryTests
{
    /// <summary>
    /// Two tools: echo returns its arguments, and reload adds a third tool and announces the
    /// change.
    /// </summary>
    private static McpServer Servidor()
    {
        var servidor = new McpServer(new McpServerInfo("prueba", "solo pruebas") { Version = "1.2.3.4", AnnounceToolsListChanged = true });
        servidor.AddTool(new McpTool("echo", "devuelve los argumentos", "{\"type\":\"object\"}", null,
            (args, ct) => Task.FromResult(McpToolResult.Json(args))));
        servidor.AddTool(new McpTool("reload", "anade una tool y avisa", "{\"type\":\"object\"}", null, async (args, ct) =>
        {
            // "nueva" always throws, to exercise the isError path.
            servidor.AddTool(new McpTool("nueva", "", "{}", null, (a, c) => throw new InvalidOperationException("rota")));
            // This sends notifications/tools/list_changed, which the stdio test expects among its
            // output lines.
            await servidor.NotifyToolsChanged();
            return McpToolResult.Json(new JsonObject());
        }));
        return servidor;
    }

    [Fact]
    public async Task Stdio_AnswersInitializeListCallAndUnknownTool()
    {
        // Seven input lines: five requests with ids, one notification and one malformed line. The
        // answers are 5 responses, 1 list_changed and 1 parse error, which makes 7.
        var entrada = new StringReader(string.Join("\n",
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\"}}",
            "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
            "{\"jsonrpc\":\"2.0\",\"id\":\"tres\",\"method\":\"tools/call\",\"params\":{\"name\":\"echo\",\"arguments\":{\"x\":1}}}",
            "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"nada\"}}",
            "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"tools/call\",\"params\":{\"name\":\"reload\"}}",
            "{roto"));
        var salida = new StringWriter();
        McpServer servidor = Servidor();
        await new StdioTransport(servidor, entrada, salida).RunAsync(CancellationToken.None);

        var lineas = salida.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)).ToList();
        // Ids are compared as JSON text, so the number 1 matches "1" and the string id matches
        // "\"tres\"".
        JsonNode Respuesta(string id) => lineas.Single(l => l["id"]?.ToJsonString() == id);
        Assert.Equal(7, lineas.Count); // the notification is not answered; list_changed goes out
        Assert.Equal("2025-06-18", (string)Respuesta("1")["result"]["protocolVersion"]);
        Assert.True((bool)Respuesta("1")["result"]["capabilities"]["tools"]["listChanged"]);
        Assert.Equal("prueba", (string)Respuesta("1")["result"]["serverInfo"]["name"]);
        Assert.Equal("echo", (string)Respuesta("2")["result"]["tools"][0]["name"]);
        Assert.Equal("{\"x\":1}", (string)Respuesta("\"tres\"")["result"]["content"][0]["text"]);
        // An unknown tool is a protocol error (-32602). A handler that throws is a tool failure
        // instead.
        Assert.Equal(-32602, (int)Respuesta("4")["error"]["code"]);
        Assert.Contains("Unknown tool", (string)Respuesta("4")["error"]["message"]);
        Assert.Contains(lineas, l => (string)l["method"] == "notifications/tools/list_changed");
        // The malformed "{roto" line gets a -32700 parse error.
        Assert.Contains(lineas, l => (int?)l["error"]?["code"] == -32700);

        // A handler that throws is a tool failure (isError), not a protocol error.
        JsonNode fallo = JsonNode.Parse(await servidor.ProcessLineAsync(
            "{\"jsonrpc\":\"2.0\",\"id\":6,\"method\":\"tools/call\",\"params\":{\"name\":\"nueva\"}}", CancellationToken.None));
        Assert.True((bool)fallo["result"]["isError"]);
        // A notification yields null, so nothing is written back.
        Assert.Null(await servidor.ProcessLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", CancellationToken.None));
    }

    [Fact]
    public async Task Http_ClientSessionListsAndCallsWithTheToken_AndAWrongTokenIsRefused()
    {
        int puerto = PuertoLibre();
        var opciones = new HttpTransportOptions("127.0.0.1", puerto) { AuthToken = "secreto" };
        using var parar = new CancellationTokenSource();
        var http = new Talvivio.Mcp.Server.HttpTransport(Servidor(), opciones);
        Task servidor = http.RunAsync(parar.Token);
        string endpoint = "http://127.0.0.1:" + puerto + "/mcp";
        // Waits up to 100 × 100 ms = 10 s for /health. If the server never comes up, the failure
        // shows in the asserts that follow.
        await Sano("http://127.0.0.1:" + puerto + "/health");

        var transporte = new HttpTransport(endpoint, new Dictionary<string, string> { ["Authorization"] = "Bearer secreto" }, 30);
        Assert.True(transporte.Open());
        var sesion = new McpSession(transporte);
        sesion.StartReader();
        RpcResponse saludo = sesion.Initialize("pruebas", "1.0", 10000);
        Assert.False(saludo.IsError);
        Assert.True(sesion.Initialized);
        Assert.Equal("prueba", (string)JsonNode.Parse(sesion.ServerInfo)["name"]);
        Assert.Equal(1, http.SessionCount());

        McpToolList lista = McpTools.List(sesion, 10000);
        Assert.True(lista.Ok);
        Assert.Equal(2, lista.Count);
        McpToolCall llamada = McpTools.Call(sesion, "echo", "{\"x\":2}", 10000);
        Assert.True(llamada.Ok);
        Assert.False(llamada.IsError);
        Assert.Equal("{\"x\":2}", (string)JsonNode.Parse(llamada.ContentJson)[0]["text"]);
        McpToolCall desconocida = McpTools.Call(sesion, "nada", "{}", 10000);
        Assert.Equal("rpc_error", desconocida.Reason);
        Assert.True(desconocida.Answered);
        Assert.Equal(-32602, desconocida.RpcCode);
        sesion.StopReader();
        transporte.Close();
        Assert.Equal(0, http.SessionCount()); // Close sent DELETE /mcp with the session id

        var intruso = new HttpTransport(endpoint, new Dictionary<string, string> { ["Authorization"] = "Bearer otro" }, 30);
        // Open succeeds even with a wrong token. The 401 only appears on the first request, as
        // -32000 with Answered false.
        Assert.True(intruso.Open());
        var rechazada = new McpSession(intruso);
        rechazada.StartReader();
        RpcResponse respuesta = rechazada.Initialize("pruebas", "1.0", 10000);
        Assert.True(respuesta.IsError);
        Assert.Equal(-32000, respuesta.ErrorCode);
        Assert.False(respuesta.Answered);
        Assert.Contains("401", intruso.LastError);
        Assert.False(rechazada.Initialized);
        rechazada.StopReader();
        intruso.Close();

        parar.Cancel();
        await servidor;
    }

    [Fact]
    public async Task Https_PinnedFingerprintPasses_AndAnotherIsATlsFailure()
    {
        int puerto = PuertoLibre();
        var certificado = EphemeralCertificate.Generate("localhost");
        var opciones = new HttpTransportOptions("127.0.0.1", puerto) { Certificate = certificado };
        using var parar = new CancellationTokenSource();
        Task servidor = new Talvivio.Mcp.Server.HttpTransport(Servidor(), opciones).RunAsync(parar.Token);
        string endpoint = "https://127.0.0.1:" + puerto + "/mcp";

        var otra = new HttpTransport(endpoint, null, 30);
        // Malformed text is refused as a pin. Sixty-four hex characters, the length of a SHA-256
        // fingerprint, are accepted even though they don't match this server.
        Assert.False(otra.PinCertificate("no es una huella"));
        Assert.True(otra.PinCertificate(new string('A', 64)));
        // Open doesn't connect yet, so a wrong pin only fails on the first Send.
        Assert.True(otra.Open());
        var bien = new HttpTransport(endpoint, null, 30);
        // A lowercase fingerprint passes, so pin matching ignores case.
        Assert.True(bien.PinCertificate(EphemeralCertificate.Fingerprint(certificado).ToLowerInvariant()));
        Assert.True(bien.Open());
        var sesion = new McpSession(bien);
        sesion.StartReader();
        // Retries up to 50 times, 100 ms apart.
        for (int i = 0; i < 50 && !sesion.Initialized; i++)
        {
            if (sesion.Initialize("pruebas", "1.0", 10000).IsError) await Task.Delay(100); // until Kestrel listens
        }
        Assert.True(sesion.Initialized);
        sesion.StopReader();
        bien.Close();

        Assert.False(otra.Send("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}"));
        Assert.Contains("AuthenticationException", otra.LastError);
        otra.Close();
        parar.Cancel();
        await servidor;
    }

    [Fact]
    public void Http_AnAgentThatNeverAnswersTimesOutWithinTheDeadline()
    {
        var mudo = new TcpListener(IPAddress.Loopback, 0); // takes the connection, never answers
        mudo.Start();
        var transporte = new HttpTransport("http://127.0.0.1:" + ((IPEndPoint)mudo.LocalEndpoint).Port + "/mcp", null, 250);
        Assert.True(transporte.Open());
        var sesion = new McpSession(transporte);
        sesion.StartReader();
        RpcResponse respuesta = sesion.Initialize("pruebas", "1.0", 1000);
        // Initialize must give up within its 1000 ms deadline with -32001 and Answered false.
        Assert.Equal((-32001, false), (respuesta.ErrorCode, respuesta.Answered));
        sesion.StopReader();
        transporte.Close();
        mudo.Stop();
    }

    // a free port on 127.0.0.1, for the servers the tests start
    internal static int PuertoLibre()
    {
        // Port 0 lets the OS pick a port. Stopping the listener frees it again, and until the test
        // binds it another process could take it.
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    private static async Task Sano(string url)
    {
        using var cliente = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                if ((await cliente.GetAsync(url)).IsSuccessStatusCode) return;
            }
            catch (HttpRequestException)
            {
            }
            await Task.Delay(100);
        }
    }
}
