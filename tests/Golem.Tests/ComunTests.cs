using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem.Tests;

// What every mode shares: the command line, the error body of a tool, the permission and the
// audited registration of tools, the names of tools.
public class ComunTests
{
    private static readonly EleccionDeIdioma EN = new EleccionDeIdioma("en", "--lang", "");

    private static Ajustes Leer(params string[] args) => Ajustes.Leer(args, "golem", EN);

    [Theory]
    [InlineData("serve", Modo.Servir)]
    [InlineData("proxy", Modo.Proxy)]
    [InlineData("--version", Modo.Version)]
    [InlineData("--help", Modo.Ayuda)]
    [InlineData("--machine-id", Modo.MaquinaId)]
    [InlineData("--guardian-key", Modo.ClaveDelTecnico)]
    [InlineData("--guardian-renew", Modo.RenovarDelTecnico)]
    [InlineData(AyudanteDeEscritorio.ORDEN, Modo.Ayudante)]
    [InlineData(RegistroMcp.ORDEN, Modo.RegistroMcp)]
    public void Ajustes_LaPrimeraPalabraEsElModo(string palabra, Modo modo)
    {
        Ajustes a = Leer(palabra);
        Assert.False(a.Fallo(), a.Error);
        Assert.Equal(modo, a.Modo);
    }

    [Fact]
    public void Ajustes_LoQueSigueAGuardianYAlFicheroLoLeeSuDueno()
    {
        // Everything after 'guardian' is left to the guardian to read, so 99999 is not checked
        // here.
        Assert.Equal(Modo.Guardian, Leer("guardian", "install", "--credential", "c.json", "--port", "99999").Modo);
        Assert.False(Leer("guardian", "install", "--port", "99999").Fallo());
        Assert.Equal(Modo.CredencialDelTecnico, Leer("--guardian-cred", "--raro").Modo);
        Assert.Equal(Modo.EscuchaDelTecnico, Leer("--guardian-listen", "f.json").Modo);
        Assert.Equal(Modo.Ayuda, Leer().Modo);
    }

    [Fact]
    public void Ajustes_ServeConLosValoresDeLaAyudaYConCadaOpcion()
    {
        Ajustes d = Leer("serve");
        // These are the defaults the help states; TLS is on unless turned off.
        Assert.Equal(("0.0.0.0", 8797, false, 30, 4, 64, true, false), (d.Host, d.Puerto, d.PuertoAMano, d.MinutosDeInactividad, d.TopeDeHoras, d.MaxSalidaKb, d.Tls, d.Tunel));
        Assert.Null(d.Permitidas);
        Assert.False(d.SoloLectura || d.ConEventos || d.Pwsh);

        Ajustes a = Leer("serve", "--host", "127.0.0.1", "--port", "9000", "--idle-minutes", "5", "--idle-cap-hours", "2",
            "--max-output-kb", "128", "--no-tls", "--allow", "host_info, file_*", "--read-only", "--eventos", "--pwsh",
            "--mcp-dir", "/tmp", "--lang", "en");
        Assert.False(a.Fallo(), a.Error);
        Assert.Equal(("127.0.0.1", 9000, true, 5, 2, 128, false), (a.Host, a.Puerto, a.PuertoAMano, a.MinutosDeInactividad, a.TopeDeHoras, a.MaxSalidaKb, a.Tls));
        // --allow is split on commas and each name is trimmed.
        Assert.Equal(new[] { "host_info", "file_*" }, a.Permitidas);
        Assert.True(a.SoloLectura && a.ConEventos && a.Pwsh);
        Assert.Equal(Path.GetFullPath("/tmp"), a.CarpetaMcp);

        Ajustes t = Leer("serve", "--tunnel");
        Assert.Equal(("127.0.0.1", false, true), (t.Host, t.Tls, t.Tunel));

        a.MoverPuerto(9001);
        // MoverPuerto keeps the port that was asked for in PuertoMovidoDe.
        Assert.Equal((9001, 9000), (a.Puerto, a.PuertoMovidoDe));
    }

    [Theory]
    [InlineData("ajustes.modo_desconocido", "nada", "nada")]
    [InlineData("ajustes.proxy_sin_opciones", "", "proxy", "--port", "1")]
    [InlineData("ajustes.opcion_desconocida", "--events", "serve", "--events")]
    [InlineData("ajustes.entero", "--port|1|65535|0", "serve", "--port", "0")]
    [InlineData("ajustes.entero", "--port|1|65535|x", "serve", "--port", "x")]
    [InlineData("ajustes.entero", "--idle-minutes|1|1440|nothing", "serve", "--idle-minutes")]
    [InlineData("ajustes.tunnel_con_host", "0.0.0.0", "serve", "--tunnel", "--host", "0.0.0.0")]
    [InlineData("ajustes.tunnel_con_tls", "", "serve", "--tls", "--tunnel")]
    [InlineData("ajustes.allow_vacio", "", "serve", "--allow", "")]
    [InlineData("ajustes.allow_sin_valor", "", "serve", "--allow", "--read-only")]
    [InlineData("ajustes.host_sin_valor", "", "serve", "--host")]
    [InlineData("ajustes.mcp_dir_sin_valor", "", "serve", "--mcp-dir")]
    [InlineData("ajustes.lang_sin_valor", "", "serve", "--lang")]
    public void Ajustes_RechazaConSuTexto(string clave, string valores, params string[] args)
    {
        Ajustes a = Leer(args);
        Assert.True(a.Fallo());
        // Values are split on '|' to fill the message's placeholders in order.
        Assert.Equal(Textos.De("en").T(clave, valores.Split('|')), a.Error);
    }

    [Fact]
    public void Ajustes_ElErrorSaleEnElIdiomaDeLang()
    {
        Assert.Equal(Textos.De("es").T("ajustes.opcion_desconocida", "--x"), Ajustes.Leer(new[] { "serve", "--x", "--lang", "es" }, "golem").Error);
        Assert.Equal("es", Ajustes.Leer(new[] { "serve", "--lang", "es" }, "golem").Textos().Codigo);
    }

    [Fact]
    public void Fallo_EsUnErrorDeMcpConElCuerpoDentro()
    {
        JsonNode r = Fallo.Invalido("offset", "abc", "has to be a whole number");
        Assert.True((bool)r["isError"]);
        JsonNode cuerpo = JsonNode.Parse((string)r["content"][0]["text"]);
        Assert.Equal("argumento_invalido", (string)cuerpo["error"]);
        Assert.Contains("abc", (string)cuerpo["message"]);
        Assert.Contains("whole number", (string)cuerpo["recovery"]);
        Assert.Equal("argumento_obligatorio", (string)JsonNode.Parse((string)Fallo.Falta("url")["content"][0]["text"])["error"]);
    }

    private static JsonNode Cuerpo(JsonNode resultado) => JsonNode.Parse((string)resultado["content"][0]["text"]);

    private static void Tres(McpServer mcp, Auditoria log, Permiso permiso, Func<int> corre)
    {
        const string ESQUEMA = "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\"}}}";
        foreach (string nombre in new[] { "host_info", "file_info", "run_powershell" })
            ToolAuditada.Registrar(mcp, log, nombre, "d", ESQUEMA,
                (args, ct) => { corre(); return Task.FromResult(McpToolResult.Json(new JsonObject { ["ok"] = true })); }, permiso);
    }

    [Fact]
    public async Task ToolAuditada_PublicaLoQueCasaAuditaYRechazaLoQueNoSeDeclara()
    {
        string ruta = Path.GetTempFileName();
        var log = new Auditoria(ruta, "ab12");
        var mcp = new McpServer(new McpServerInfo("prueba", ""));
        // '*' matches any run of characters and '?' matches one, so 'file_?nfo' matches file_info.
        var permiso = new Permiso(new List<string> { "host_*", "file_?nfo" });
        permiso.Posdata = r => { r["posdata"] = true; return r; };
        int corridas = 0;
        Tres(mcp, log, permiso, () => corridas++);

        Assert.Equal(new[] { "host_info", "file_info" }, mcp.Tools().Select(t => t.Name));
        // Vistas counts every registration, hidden or not; only run_powershell matched no pattern.
        Assert.Equal((3, 1), (permiso.Vistas.Count, permiso.Ocultas));
        Assert.False(permiso.Casa("run_powershell"));
        Assert.Null(permiso.ErrorDeArranque());

        // An undeclared argument is refused before the handler runs (corridas stays 0), and the
        // refusal is still audited.
        JsonNode mal = await mcp.FindTool("host_info").Handler(new JsonObject { ["pth"] = "C:\\" }, CancellationToken.None);
        Assert.Equal("argumento_desconocido", (string)Cuerpo(mal)["error"]);
        Assert.Equal(0, corridas);
        // additionalProperties as a sub-schema admits more arguments: nothing to check
        Assert.Empty(Argumentos.Desconocidos("{\"properties\":{\"path\":{}},\"additionalProperties\":{\"type\":\"string\"}}", new JsonObject { ["pth"] = "C:\\" }));
        JsonNode bien = await mcp.FindTool("host_info").Handler(new JsonObject { ["path"] = "C:\\" }, CancellationToken.None);
        Assert.Equal(1, corridas);
        // Posdata only touches the result of a call that ran.
        Assert.True((bool)bien["posdata"]);

        string[] lineas = File.ReadAllLines(ruta);
        Assert.Equal(2, lineas.Length);
        // An audit line holds the log prefix, the tool, the argument names and the outcome.
        Assert.Contains("[ab12] tool host_info (pth): error argumento_desconocido", lineas[0]);
        Assert.Contains("[ab12] tool host_info (path): ok", lineas[1]);
        File.Delete(ruta);
    }

    [Fact]
    public void Permiso_UnPatronQueNoCasaEsUnErrorDeArranque()
    {
        var mcp = new McpServer(new McpServerInfo("prueba", ""));
        var permiso = new Permiso(new List<string> { "host_info", "screenshot*", "ui_*" });
        Tres(mcp, null, permiso, () => 0);
        // Patterns that matched nothing are listed, followed by the known tools in sorted order.
        Assert.Equal(Textos.Activa().T("permiso.huerfanos", "screenshot*, ui_*", "file_info, host_info, run_powershell"), permiso.ErrorDeArranque());
        // A null list allows every tool and can never be a startup error.
        Assert.True(new Permiso(null).Todas && new Permiso(null).ErrorDeArranque() == null);
    }

    [Fact]
    public void NombreDeTool_ComponeConElAliasYSabeDeshacerlo()
    {
        Assert.Equal("fox__inspect", NombreDeTool.Componer("fox", "inspect", out string motivo));
        Assert.Equal("inspect", NombreDeTool.ToolDe("fox__inspect"));
        // "fox" + "__" + 42 characters makes 47, over the 46 limit, so the result is empty.
        Assert.Equal("", NombreDeTool.Componer("fox", new string('a', 42), 46, out motivo));
        Assert.Equal(NombreDeTool.DEMASIADO_LARGO, motivo);
        Assert.Equal("", NombreDeTool.Componer("fox", "with space", out motivo));
        Assert.Equal(NombreDeTool.CARACTERES, motivo);
        // An alias may contain '-' but not '_', and it cannot start with a digit.
        Assert.True(NombreDeTool.AliasValido("vps-2") && !NombreDeTool.AliasValido("vps_2") && !NombreDeTool.AliasValido("2vps"));
        // Spaces and dots become underscores; a name left with nothing valid gives "" and a note.
        Assert.Equal("Get_Disk_Info", NombreDeTool.SanearNombreLocal("Get Disk.Info", out string nota));
        Assert.Equal("", NombreDeTool.SanearNombreLocal("...", out nota));
        Assert.NotEqual("", nota);
    }

    [Fact]
    public async Task PermisoDeSoloMirar_PublicaLoQueMiraYServiceSoloConStatus()
    {
        var mcp = new McpServer(new McpServerInfo("prueba", ""));
        var permiso = new PermisoDeSoloMirar(null);
        const string ESQUEMA = "{\"type\":\"object\",\"properties\":{\"action\":{\"type\":\"string\"}}}";
        McpToolHandler ok = (args, ct) => Task.FromResult(McpToolResult.Json(new JsonObject()));
        foreach (string nombre in new[] { "host_info", "service", "run_powershell", "file_write" })
            ToolAuditada.Registrar(mcp, null, nombre, "d", ESQUEMA, ok, permiso);
        // Under read-only, a child tool is published only when its annotations say ReadOnlyHint.
        ToolAuditada.Registrar(mcp, null, "fox__inspect", "d", ESQUEMA, ok, permiso, false, new McpToolAnnotations { ReadOnlyHint = true });
        ToolAuditada.Registrar(mcp, null, "fox__kill", "d", ESQUEMA, ok, permiso, false, null);

        Assert.Equal(new[] { "host_info", "service", "fox__inspect" }, mcp.Tools().Select(t => t.Name));
        // Six registered and three hidden: run_powershell, file_write and fox__kill.
        Assert.Equal((6, 3), (permiso.Vistas.Count, permiso.Ocultas));
        McpToolHandler service = mcp.FindTool("service").Handler;
        Assert.Equal("solo_lectura", (string)Cuerpo(await service(new JsonObject { ["action"] = "stop" }, CancellationToken.None))["error"]);
        // The action is trimmed and compared without case, so " Status" passes.
        Assert.Null((await service(new JsonObject { ["action"] = " Status" }, CancellationToken.None))["isError"]);
    }

    [Fact]
    public void Alcance_ServiceActuaSalvoConStatusYUnHijoMiraSiSusPistasLoDicen()
    {
        Assert.False(Alcance.Actua("service", new JsonObject { ["action"] = "status" }));
        Assert.True(Alcance.Actua("service", new JsonObject { ["action"] = "stop" }));
        Assert.True(Alcance.Actua("run_powershell", null));
        Assert.False(Alcance.Actua("screenshot", null));
        Assert.True(Alcance.Actua("vps__peek", null));
        // The hint counts only for child names (alias__tool); it cannot make run_powershell a tool
        // that only looks.
        Alcance.PistasDeUnHijo("vps__peek", new McpToolAnnotations { ReadOnlyHint = true });
        Alcance.PistasDeUnHijo("run_powershell", new McpToolAnnotations { ReadOnlyHint = true });
        Assert.False(Alcance.Actua("vps__peek", null));
        Assert.True(Alcance.Actua("run_powershell", null));
        JsonNode pega = Alcance.PegaDeEvaluacion(new Licencia(), "service", new JsonObject { ["action"] = "stop" });
        Assert.Equal("tope_de_evaluacion", (string)Cuerpo(pega)["error"]);
    }

    [Fact]
    public void Eventos_MudosHastaEncenderseYLuegoUnaLineaJsonEnStderr_YLaAuditoriaNoRevienta()
    {
        TextWriter antes = Console.Error;
        var salida = new StringWriter();
        Console.SetError(salida);
        try
        {
            // Events stay silent until Encender is called.
            Eventos.Emitir("prueba_apagada", "k", "v");
            Eventos.Encender();
            // The trailing key "impar" has no value, so it is left out of the line.
            Eventos.Emitir("prueba", "linea", "golem_connect x", "impar");
            // An audit log in a missing folder writes an [AUDITORIA] line to stderr instead of
            // throwing.
            new Auditoria(Path.Combine(Path.GetTempPath(), "no-existe-" + Guid.NewGuid(), "a.log"), "t").Nota("x");
        }
        finally { Console.SetError(antes); }
        string texto = salida.ToString();
        Assert.DoesNotContain("prueba_apagada", texto);
        Assert.Contains("{\"evento\":\"prueba\",\"linea\":\"golem_connect x\"}", texto);
        Assert.Contains("[AUDITORIA] ", texto);
    }
}
