using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace Golem.Tests;

// golem as a person starts it: the agent and the proxy as two processes, joined by the line the
// agent prints, and the modes that answer on their own.
public class ArranqueTests
{
    /// <summary>
    /// Runs the built golem.dll with all three streams redirected. GOLEM_LANG fixes English
    /// messages. The PATH gets ~/.dotnet/tools so --pwsh finds the tool; the ':' separator fits
    /// Unix only.
    /// </summary>
    internal static Process Golem(params string[] args)
    {
        var si = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        si.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "golem.dll"));
        foreach (string a in args) si.ArgumentList.Add(a);
        si.Environment["GOLEM_LANG"] = "en";
        si.Environment["PATH"] = Environment.GetEnvironmentVariable("PATH") + ":" + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools");
        return Process.Start(si);
    }


    // the agent's banner goes to stderr; the line to paste starts with golem_connect
    private static string LineaDelBanner(Process agente, List<string> leidas)
    {
        // Gives null if stderr closes before the golem_connect line appears.
        for (string l = agente.StandardError.ReadLine(); l != null; l = agente.StandardError.ReadLine())
        {
            leidas.Add(l);
            if (l.Trim().StartsWith("golem_connect ")) return l.Trim();
        }
        return null;
    }

    private static JsonNode Pedir(Process proxy, int id, string metodo, JsonObject parametros)
    {
        proxy.StandardInput.WriteLine(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = metodo, ["params"] = parametros }.ToJsonString());
        proxy.StandardInput.Flush();
        // Lines with another id or no id (notifications) are skipped until the answer to this
        // request arrives.
        for (string l = proxy.StandardOutput.ReadLine(); l != null; l = proxy.StandardOutput.ReadLine())
        {
            JsonNode n = JsonNode.Parse(l);
            if (n["id"] != null && (int)n["id"] == id) return n;
        }
        return null;
    }

    private static JsonNode Llamar(Process proxy, int id, string tool, JsonObject args)
    {
        JsonNode r = Pedir(proxy, id, "tools/call", new JsonObject { ["name"] = tool, ["arguments"] = args });
        return JsonNode.Parse((string)r["result"]["content"][0]["text"]);
    }

    private static Process Agente(out string linea, string host = "127.0.0.1")
    {
        Process agente = Golem("serve", "--pwsh", "--host", host, "--port", McpLibraryTests.PuertoLibre().ToString());
        var leidas = new List<string>();
        // The read runs in a task so the 90 s wait can give up; the lines read so far go into the
        // failure message.
        Task<string> buscar = Task.Run(() => LineaDelBanner(agente, leidas));
        Assert.True(buscar.Wait(90000), string.Join("\n", leidas));
        linea = buscar.Result;
        Assert.True(linea != null, string.Join("\n", leidas));
        // Keeps draining stderr so the agent never blocks on a full pipe.
        agente.StandardError.ReadToEndAsync();
        return agente;
    }

    [Fact]
    public void Proxy_ConnectsWithTheBannerLine_AndCallsTheAgent()
    {
        using Process agente = Agente(out string linea);
        using Process proxy = Golem("proxy");
        Task<string> errores = proxy.StandardError.ReadToEndAsync();
        try
        {
            Assert.NotNull(Pedir(proxy, 1, "initialize", new JsonObject { ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject(), ["clientInfo"] = new JsonObject { ["name"] = "test", ["version"] = "1" } })["result"]);
            // A notification has no id, so no answer is awaited.
            proxy.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");

            JsonNode conectado = Llamar(proxy, 2, "golem_connect", new JsonObject { ["url"] = linea });
            Assert.True(conectado["error"] == null, conectado.ToJsonString());

            JsonNode info = Llamar(proxy, 3, "golem_call", new JsonObject { ["tool"] = "host_info" });
            Assert.Equal(Environment.MachineName, (string)info["machine"]);

            // no golem.lic: the proxy runs in evaluation, where a tool that acts does nothing
            JsonNode ps = Llamar(proxy, 4, "golem_call", new JsonObject { ["tool"] = "run_powershell", ["args"] = new JsonObject { ["script"] = "'hola'" } });
            Assert.Equal("tope_de_evaluacion", (string)ps["error"]);
        }
        finally
        {
            // Closing stdin is what ends the proxy.
            proxy.StandardInput.Close();
            proxy.WaitForExit(30000);
            agente.Kill(true);
        }
    }

    [Fact]
    public void Serve_StopsOnParar()
    {
        using Process agente = Agente(out _);
        // "parar" on stdin stops serve with exit code 0.
        agente.StandardInput.WriteLine("parar");
        agente.StandardInput.Flush();
        Assert.True(agente.WaitForExit(30000));
        Assert.Equal(0, agente.ExitCode);
    }

    // with one address asked for, the probe goes there and not to 127.0.0.1; an IPv6 one is bracketed in the line
    [Theory]
    [InlineData("127.0.0.2", "127.0.0.2")]
    [InlineData("::1", "[::1]")]
    public void Serve_OnOneAddress_GetsToListen(string host, string enLaUrl)
    {
        using Process agente = Agente(out string linea, host);
        Assert.Contains("://" + enLaUrl + ":", linea);
        agente.Kill(true);
    }

    [Fact]
    public void SmallModes_AnswerWithTheirExitCodes()
    {
        using Process version = Golem("--version");
        Assert.StartsWith("golem ", version.StandardOutput.ReadToEnd());
        version.WaitForExit();
        Assert.Equal(0, version.ExitCode);

        // golem-client, which the help and the guardian's messages name, is the same program beside golem
        using Process cliente = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "golem-client"), "--version") { RedirectStandardOutput = true });
        Assert.StartsWith("golem ", cliente.StandardOutput.ReadToEnd());
        cliente.WaitForExit();
        Assert.Equal(0, cliente.ExitCode);

        using Process id = Golem("--machine-id");
        Assert.NotEmpty(id.StandardOutput.ReadToEnd().Trim());
        id.WaitForExit();
        Assert.Equal(0, id.ExitCode);

        using Process malo = Golem("serve", "--port", "x");
        malo.StandardError.ReadToEnd();
        malo.WaitForExit();
        // A bad option value gives exit code 2.
        Assert.Equal(2, malo.ExitCode);
    }
}
