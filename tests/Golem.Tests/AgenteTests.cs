using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Golem;
using Talvivio.Mcp.Server;

namespace Golem.Tests;

/// <summary>
/// The agent (`golem serve`) as Functions.Servir joins it, on 127.0.0.1 with real pwsh: a scripts
/// folder, a golem.mcp.json with a child MCP server written in pwsh, the HTTP transport and the
/// Portero with its token. One agent serves every test of this class.
/// </summary>
public sealed class Agente : IDisposable
{
    /// <summary>
    /// The PowerShell .NET tool installs here; the PATH change in the constructor and the child
    /// server's command both rely on this path.
    /// </summary>
    public static readonly string Pwsh = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dotnet", "tools", "pwsh");

    // A stdio MCP server in a few lines of pwsh: one tool, 'eco'.
    const string Eco = """
        while ($null -ne ($linea = [Console]::In.ReadLine())) {
          $m = $linea | ConvertFrom-Json
          if ($null -eq $m.id) { continue }
          $r = switch ($m.method) {
            'initialize' { @{ protocolVersion = $m.params.protocolVersion; capabilities = @{ tools = @{} }; serverInfo = @{ name = 'eco'; version = '1.0' } } }
            'tools/list' { @{ tools = @(@{ name = 'eco'; description = 'Echoes'; inputSchema = @{ type = 'object'; properties = @{ texto = @{ type = 'string' } } } }) } }
            'tools/call' { @{ content = @(@{ type = 'text'; text = 'eco: ' + $m.params.arguments.texto }) } }
            default { @{} }
          }
          [Console]::Out.WriteLine((@{ jsonrpc = '2.0'; id = $m.id; result = $r } | ConvertTo-Json -Depth 10 -Compress))
          [Console]::Out.Flush()
        }
        """;

    /// <summary>
    /// Each fixture gets a fresh temp folder, so the scripts, golem.mcp.json, the audit log and the
    /// backups of one run never meet another's.
    /// </summary>
    public readonly string Carpeta = Directory.CreateTempSubdirectory("golem-agente-").FullName;
    public readonly Secreto Secreto = Secreto.Nuevo();
    public readonly int Puerto = McpLibraryTests.PuertoLibre();
    public readonly McpServer Mcp;
    /// <summary>
    /// Sesiones calls back from request threads while tests read this list, so every touch of it
    /// takes the lock.
    /// </summary>
    public readonly List<string> Consola = new();
    readonly CancellationTokenSource _cts = new();
    readonly HijosMcp _hijos;
    readonly ToolsDelAgente _tools;

    public Agente()
    {
        // as the README's export: pwsh is the PowerShell .NET tool
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(Pwsh) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Directory.CreateDirectory(Path.Combine(Carpeta, "scripts"));
        // The SYNOPSIS block and the mandatory $Nombre are what the manifest turns into the
        // 'saludo' tool and its 'Nombre' argument.
        File.WriteAllText(Path.Combine(Carpeta, "scripts", "saludo.ps1"),
            "<#\n.SYNOPSIS\nSays hello.\n#>\nparam([Parameter(Mandatory)][string]$Nombre)\n\"hola $Nombre\"\n");
        File.WriteAllText(Path.Combine(Carpeta, "eco.ps1"), Eco);
        // Child tools are named alias__tool, so this alias gives 'eco__eco'.
        EscribirMcpJson("eco");

        // --mcp-dir points at Carpeta, so golem.mcp.json is read from there; host_info's
        // mcp_config is checked against that path.
        Ajustes ajustes = Ajustes.Leer(new[] { "serve", "--host", "127.0.0.1", "--port", Puerto.ToString(), "--pwsh", "--mcp-dir", Carpeta }, "golem");
        Auditoria log = new Auditoria(Path.Combine(Carpeta, "golem-audit.log"), Secreto.Prefijo());
        Reloj reloj = new Reloj(ajustes.MinutosDeInactividad, null, ajustes.TopeDeHoras);
        Pendientes pendientes = new Pendientes(new EstadoDeServicios());
        Mcp = new McpServer(new McpServerInfo("golem", Instrucciones.DelAgente(ajustes.MinutosDeInactividad)));
        Permiso permiso = new Permiso(ajustes.Permitidas);
        _tools = new ToolsDelAgente(ajustes, reloj) { Pendientes = pendientes };
        // Pendientes gets the job list only after ToolsDelAgente exists, since that list belongs
        // to the tools.
        pendientes.Trabajos = _tools.Trabajos;
        _tools.Permiso = permiso;
        _tools.Registrar(Mcp, log);
        Manifiesto manifiesto = Manifiesto.LeerAsync(Path.Combine(Carpeta, "scripts"), new Powershell(8192, ajustes.Pwsh), CancellationToken.None, log).GetAwaiter().GetResult();
        // Script tools share the agent's Powershell and Trabajos, so Dispose's MatarTodos also
        // reaches jobs started by a script tool.
        new ToolsDeScripts(manifiesto, _tools.Ps, Carpeta, permiso) { Trabajos = _tools.Trabajos }.Registrar(Mcp, log);
        string carpetaDelJson = ConfiguracionMcp.CarpetaPara(ajustes);
        _hijos = HijosMcp.ArrancarAsync(ConfiguracionMcp.Leer(carpetaDelJson), log).GetAwaiter().GetResult();
        ToolsDeHijos toolsDeHijos = new ToolsDeHijos(_hijos, permiso);
        toolsDeHijos.Registrar(Mcp, log);
        _tools.Hijos = _hijos;
        // Vigilar and RegistrarRecarga come after the first Registrar, so the child tools are
        // already published when watching and mcp_reload begin.
        _hijos.Vigilar(Mcp, toolsDeHijos, log);
        toolsDeHijos.RegistrarRecarga(Mcp, log, carpetaDelJson);
        // No --allow is given, so no pattern can be left matching nothing; with one, serve stops
        // with exit 7 (see PermisoDelAgenteTests).
        Assert.Null(permiso.ErrorDeArranque());

        HttpTransportOptions options = new HttpTransportOptions(ajustes.Host, ajustes.Puerto);
        Sesiones sesiones = new Sesiones(log) { Consola = l => { lock (Consola) Consola.Add(l); } };
        Portero portero = new Portero(Secreto, reloj, log) { Sesiones = sesiones };
        // Every HTTP request, /mcp and /files alike, goes through the Portero; a wrong bearer
        // token gets 401.
        options.Authorize = ctx => portero.Revisar(ctx);
        HttpTransport transport = new HttpTransport(Mcp, options);
        new RutasDeFicheros(log).Registrar(transport);
        sesiones.Registrar(transport);
        _tools.Sesiones = sesiones;
        // until something answers on the port, as Servir waits
        Assert.True(Functions.EsperarAEscuchar(Puerto, transport.RunAsync(_cts.Token)));
    }

    /// <summary>
    /// This overwrites the one config file; mcp_reload then starts whatever alias it names.
    /// </summary>
    public void EscribirMcpJson(string alias) => File.WriteAllText(Path.Combine(Carpeta, ConfiguracionMcp.FICHERO),
        new JsonObject { ["mcpServers"] = new JsonObject { [alias] = new JsonObject {
            ["command"] = Pwsh, ["args"] = new JsonArray("-NoProfile", "-File", Path.Combine(Carpeta, "eco.ps1")) } } }.ToJsonString());

    public HttpClient Http(string token)
    {
        HttpClient http = new() { BaseAddress = new Uri($"http://127.0.0.1:{Puerto}") };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    /// <summary>Calls a tool over MCP with the token; gives whether it failed and the JSON of its text.</summary>
    public async Task<(bool Error, JsonNode Cuerpo)> Llamar(string tool, JsonObject args)
    {
        using HttpClient http = Http(Secreto.Token);
        JsonObject llamada = new() { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = "tools/call",
            ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = args } };
        HttpResponseMessage r = await http.PostAsync("/mcp", new StringContent(llamada.ToJsonString(), Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        string crudo = await r.Content.ReadAsStringAsync();
        JsonNode resultado = JsonNode.Parse(crudo)["result"];
        // A JSON-RPC error carries no "result"; the raw body becomes the failure message.
        Assert.True(resultado != null, crudo);
        string texto = resultado["content"][0]["text"].GetValue<string>();
        bool error = resultado["isError"]?.GetValue<bool>() ?? false;
        return (error, texto.StartsWith('{') ? JsonNode.Parse(texto) : JsonValue.Create(texto));
    }


    /// <summary>
    /// Cancelling stops the HTTP transport. Background jobs and child pwsh processes are then
    /// ended, so no process outlives the test run.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        _tools.Trabajos.MatarTodos();
        _hijos.Cerrar();
    }
}

/// <summary>
/// One Agente serves every test here, so state carries over: the sessions count, jobs, and the
/// alias mcp_reload leaves behind.
/// </summary>
public class AgenteTests : IClassFixture<Agente>
{
    readonly Agente _agente;

    public AgenteTests(Agente agente) { _agente = agente; }

    [Fact]
    public async Task HostInfo_TellsTheMachineTheChildrenTheSessionsAndTheLifeLeft()
    {
        using HttpClient http = _agente.Http(_agente.Secreto.Token);
        // as the proxy without golem.lic declares itself
        http.DefaultRequestHeaders.Add(Licencia.CABECERA_ID, new Licencia().IdDeLicencia);
        http.DefaultRequestHeaders.Add(Licencia.CABECERA_MODO, new Licencia().NombreDelModo());
        JsonObject saludo = new() { ["jsonrpc"] = "2.0", ["id"] = 0, ["method"] = "initialize", ["params"] = new JsonObject {
            ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject(), ["clientInfo"] = new JsonObject { ["name"] = "t", ["version"] = "1" } } };
        HttpResponseMessage abierta = await http.PostAsync("/mcp", new StringContent(saludo.ToJsonString(), Encoding.UTF8, "application/json"));
        Assert.True(abierta.Headers.Contains("Mcp-Session-Id"));
        lock (_agente.Consola) Assert.Contains(_agente.Consola, l => l.EndsWith(Textos.Activa().T("sesion.abierta_evaluacion", "").Trim()));
        var (error, host) = await _agente.Llamar("host_info", new JsonObject());
        // At least the session opened above; other tests in the class may have opened more.
        Assert.True(host["sessions"].GetValue<int>() >= 1);
        Assert.False(error);
        Assert.Equal(Environment.MachineName, host["machine"].GetValue<string>());
        // Exactly one child server, whether it is still 'eco' or already 'otro' after the reload
        // test.
        Assert.Single(host["mcp_servers"].AsArray());
        Assert.Equal(Path.Combine(_agente.Carpeta, ConfiguracionMcp.FICHERO), host["mcp_config"].GetValue<string>());
        Assert.True(host["agent_life"]["seconds_left"].GetValue<int>() > 0);
        Assert.False(host["read_only"].GetValue<bool>());
    }

    [Fact]
    public async Task RunPowershell_Foreground_GivesOutputAndANonZeroExitCodeAsAnAnswer()
    {
        // A non-zero exit code is a normal answer, not a tool error.
        var (error, r) = await _agente.Llamar("run_powershell", new JsonObject { ["script"] = "Write-Output 'hola'; exit 3" });
        Assert.False(error);
        Assert.Equal(3, r["exit_code"].GetValue<int>());
        Assert.Contains("hola", r["stdout"].GetValue<string>());
    }

    [Fact]
    public async Task RunPowershell_Background_ThenWaitAndJobs()
    {
        // The 300 ms sleep keeps the job running when the launch answers.
        var (_, lanzado) = await _agente.Llamar("run_powershell", new JsonObject { ["script"] = "Start-Sleep -Milliseconds 300; 'listo'", ["background"] = true });
        string id = lanzado["job_id"].GetValue<string>();
        Assert.Equal("running", lanzado["state"].GetValue<string>());
        // 60 s is only an upper bound; the wait returns when the job ends.
        var (_, esperado) = await _agente.Llamar("wait", new JsonObject { ["job_id"] = id, ["timeout_s"] = 60 });
        Assert.Equal("done", esperado["state"].GetValue<string>());
        Assert.Contains("listo", esperado["stdout"].GetValue<string>());
        var (_, jobs) = await _agente.Llamar("jobs", new JsonObject());
        Assert.Contains(jobs["jobs"].AsArray(), j => j["job_id"].GetValue<string>() == id);
    }

    [Fact]
    public async Task RunPowershell_PastItsTimeout_IsKilledAndAnsweredAsATimeout()
    {
        // A 10 s timeout against a 60 s sleep forces the kill; output written before the kill is
        // still returned.
        var (error, r) = await _agente.Llamar("run_powershell", new JsonObject { ["script"] = "'antes'; Start-Sleep 60", ["timeout_s"] = 10 });
        Assert.True(error);
        Assert.Equal("timeout", r["error"].GetValue<string>());
        Assert.Contains("antes", r["stdout"].GetValue<string>());
    }

    [Fact]
    public async Task Files_InfoWriteAndRead_KeepTheFilesEncodingAndABackup()
    {
        string ruta = Path.Combine(_agente.Carpeta, "notas.txt");
        File.WriteAllBytes(ruta, new byte[] { 0x63, 0x61, 0x66, 0xE9 }); // "café" in cp1252
        var (_, info) = await _agente.Llamar("file_info", new JsonObject { ["path"] = ruta });
        Assert.Equal("cp1252", info["encoding"].GetValue<string>());
        var (_, escrito) = await _agente.Llamar("file_write", new JsonObject { ["path"] = ruta, ["text"] = "señal" });
        Assert.True(File.Exists(escrito["backup"].GetValue<string>()));
        // "señal" is 5 characters; kept in cp1252 it is 5 bytes. In UTF-8 it would be 6, because ñ
        // takes two bytes.
        Assert.Equal(5, new FileInfo(ruta).Length);
        // Offsets count bytes: byte 2 is where ñ starts, and next_offset 5 is the end of the file.
        var (_, leido) = await _agente.Llamar("file_read", new JsonObject { ["path"] = ruta, ["offset"] = 2 });
        Assert.Equal("ñal", leido["text"].GetValue<string>());
        Assert.Equal(5, leido["next_offset"].GetValue<int>());
        // a piece of a UTF-16 file carries no BOM; the tail says where to go on
        File.WriteAllText(ruta, "señal", Encoding.Unicode);
        (_, leido) = await _agente.Llamar("file_read", new JsonObject { ["path"] = ruta, ["offset"] = 6 });
        Assert.Equal("ñal", leido["text"].GetValue<string>());
        (_, leido) = await _agente.Llamar("file_read", new JsonObject { ["path"] = ruta, ["tail_lines"] = 1 });
        // 2 bytes of BOM plus 5 characters at 2 bytes each gives 12, the file's length.
        Assert.Equal(12, leido["next_offset"].GetValue<int>());
        // a tail longer than the output cap is cut, and says so
        File.WriteAllText(ruta, "a\n" + new string('x', 70000) + "\n");
        (_, leido) = await _agente.Llamar("file_read", new JsonObject { ["path"] = ruta, ["tail_lines"] = 1 });
        Assert.True(leido["truncated"].GetValue<bool>());
        // two writes in one second keep both backups: the first still holds the state before either
        string datos = Directory.CreateDirectory(Path.Combine(_agente.Carpeta, "datos")).FullName;
        ruta = Path.Combine(datos, "a.txt");
        File.WriteAllText(ruta, "0");
        var (_, uno) = await _agente.Llamar("file_write", new JsonObject { ["path"] = ruta, ["text"] = "1", ["backup_folder"] = true });
        await _agente.Llamar("file_write", new JsonObject { ["path"] = ruta, ["text"] = "2", ["backup_folder"] = true });
        Assert.Equal("0", File.ReadAllText(Path.Combine((string)uno["folder_backup"]["backup"], "a.txt")));
        // Both the file backup and the folder backup of the first write hold "0", the content
        // before either write.
        Assert.Equal("0", File.ReadAllText((string)uno["backup"]));
    }

    [Fact]
    public async Task Files_ARelativePathOrABadArgument_AnswersInTheFalloShape()
    {
        var (error, r) = await _agente.Llamar("file_read", new JsonObject { ["path"] = "relativa.txt" });
        Assert.True(error);
        Assert.Equal("ruta_invalida", r["error"].GetValue<string>());
        // Every failure body carries a recovery hint next to its error code.
        Assert.NotNull(r["recovery"]);
        (error, r) = await _agente.Llamar("wait", new JsonObject { ["job_id"] = "job-nadie" });
        Assert.Equal("job_desconocido", r["error"].GetValue<string>());
    }

    [Fact]
    public async Task Service_Status_OfAServiceThatIsNotThere_SaysSo()
    {
        var (error, r) = await _agente.Llamar("service", new JsonObject { ["name"] = "golem-no-existe", ["action"] = "status" });
        Assert.True(error);
        Assert.Equal("servicio_no_existe", r["error"].GetValue<string>());
    }

    [Fact]
    public async Task ScriptTool_RunsTheScriptWithItsArguments()
    {
        var (error, r) = await _agente.Llamar("saludo", new JsonObject { ["Nombre"] = "Ana" });
        Assert.False(error);
        Assert.Contains("hola Ana", r["stdout"].GetValue<string>());
    }

    [Fact]
    public async Task ChildServer_ItsToolAnswers_AndMcpReloadStartsTheNewFile()
    {
        var (_, r) = await _agente.Llamar("eco__eco", new JsonObject { ["texto"] = "uno" });
        Assert.Contains("eco: uno", r.ToJsonString());
        _agente.EscribirMcpJson("otro");
        var (error, _) = await _agente.Llamar("mcp_reload", new JsonObject());
        Assert.False(error);
        Assert.NotNull(_agente.Mcp.FindTool("otro__eco"));
        Assert.Null(_agente.Mcp.FindTool("eco__eco"));
        // the tools of the server that went are gone, not hidden
        var (_, host) = await _agente.Llamar("host_info", new JsonObject());
        Assert.Empty(host["hidden_tools"].AsArray());
    }

    [Fact]
    public async Task FilesRoute_UploadThenDownload_AndAWrongTokenIs401()
    {
        string ruta = Path.Combine(_agente.Carpeta, "subido.bin");
        using HttpClient http = _agente.Http(_agente.Secreto.Token);
        // /files takes an absolute path in the query string; PUT stores the body and GET returns
        // it.
        HttpResponseMessage subida = await http.PutAsync("/files?path=" + Uri.EscapeDataString(ruta), new ByteArrayContent(new byte[] { 1, 2, 3 }));
        Assert.Equal(HttpStatusCode.OK, subida.StatusCode);
        Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync("/files?path=" + Uri.EscapeDataString(ruta)));
        using HttpClient intruso = _agente.Http("no-es-el-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await intruso.GetAsync("/files?path=" + Uri.EscapeDataString(ruta))).StatusCode);
    }
}

public class PermisoDelAgenteTests
{
    static (McpServer, Permiso) Publicar(params string[] opciones)
    {
        Ajustes ajustes = Ajustes.Leer(new[] { "serve" }.Concat(opciones).ToArray(), "golem");
        McpServer mcp = new McpServer(new McpServerInfo("golem", ""));
        // --read-only swaps in PermisoDeSoloMirar, which keeps only the tools that look.
        Permiso permiso = ajustes.SoloLectura ? new PermisoDeSoloMirar(ajustes.Permitidas) : new Permiso(ajustes.Permitidas);
        // No Reloj and no audit log are needed just to see what gets published.
        ToolsDelAgente tools = new ToolsDelAgente(ajustes, null) { Permiso = permiso };
        tools.Registrar(mcp, null);
        return (mcp, permiso);
    }

    [Fact]
    public void ReadOnly_HidesRunPowershell_AndKeepsTheToolsThatLook()
    {
        var (mcp, permiso) = Publicar("--read-only");
        Assert.Null(mcp.FindTool("run_powershell"));
        Assert.Null(mcp.FindTool("file_write"));
        Assert.NotNull(mcp.FindTool("host_info"));
        Assert.NotNull(mcp.FindTool("file_read"));
        Assert.Null(permiso.ErrorDeArranque());
    }

    [Fact]
    public void Allow_WithAPatternThatMatchesNothing_StopsServeWithExit7()
    {
        using System.Diagnostics.Process agente = ArranqueTests.Golem("serve", "--host", "127.0.0.1", "--allow", "host_info,nada_casa*");
        // Reading stderr to its end before waiting keeps the child from blocking on a full pipe.
        Assert.Contains("nada_casa*", agente.StandardError.ReadToEnd());
        Assert.True(agente.WaitForExit(30000));
        Assert.Equal(7, agente.ExitCode);
    }
}

public class PuertosTests
{
    [Fact]
    public void ATakenPort_MovesToTheNextFreeOne_UnlessItWasAskedForByHand()
    {
        // Port 0 lets the OS pick a free port; holding the listener open keeps it taken for the
        // test.
        TcpListener ocupado = new(IPAddress.Loopback, 0);
        ocupado.Start();
        int puerto = ((IPEndPoint)ocupado.LocalEndpoint).Port;
        try
        {
            // false means the port was not asked for by hand, so a higher free port is chosen.
            ResultadoDePuerto movido = new Puertos(new EscuchasDeWindows()).Elegir(puerto, false);
            Assert.True(movido.Ok() && movido.Movido && movido.Puerto > puerto);
            ResultadoDePuerto aMano = new Puertos(new EscuchasDeWindows()).Elegir(puerto, true);
            Assert.False(aMano.Ok());
            Assert.Contains(puerto.ToString(), aMano.Error);
        }
        finally { ocupado.Stop(); }
    }
}
