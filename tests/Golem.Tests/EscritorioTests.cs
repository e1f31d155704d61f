using System.Text.Json.Nodes;
using Golem;
using Talvivio.Mcp.Server;

namespace Golem.Tests;

// The desktop tools as ToolsDeEscritorio.Publicar registers them, and the guardian's way to them: the
// ViaDelAyudante and golem started as the desktop helper, a child process here.
public class EscritorioTests
{
    static readonly Auditoria Log = new(Path.Combine(Path.GetTempPath(), "golem-escritorio-tests.log"), "test");

    static List<string> Publicadas(Permiso permiso, ViaDelAyudante via = null, Manifiesto manifiesto = null)
    {
        McpServer mcp = new(new McpServerInfo("golem", "pruebas"));
        ToolsDeEscritorio.Publicar(mcp, Log, permiso, null, manifiesto, via);
        return mcp.Tools().Select(t => t.Name).Order().ToList();
    }

    [Fact]
    public void Publicar_BothForms_HiddenAndShownByThePermission()
    {
        Manifiesto manifiesto = new("scripts");
        manifiesto.Scripts.Add(new ScriptPublicado { Nombre = "screenshot", Fichero = "screenshot.ps1" });
        List<string> todas = ToolsDeEscritorio.NOMBRES.Order().ToList();

        Assert.Equal(todas, Publicadas(new Permiso(null), null, manifiesto));
        Assert.Equal(todas, Publicadas(new Permiso(null), new ViaDelAyudante(new LanzadorContado(), Log)));
        // A script named like a native tool is not published.
        Assert.Empty(manifiesto.Scripts);
        Assert.Single(manifiesto.Rechazados);
        // --read-only keeps the ones that look; --allow keeps what it names.
        Assert.Equal(new[] { "screenshot", "ui_tree" }, Publicadas(new PermisoDeSoloMirar(null)));
        Assert.Equal(new[] { "screenshot" }, Publicadas(new Permiso(new List<string> { "screenshot*" })));
    }

    // query or tscon that never closes its output is killed at Terminal.SEGUNDOS, not waited on
    [Fact]
    public void Terminal_AnExeThatHangs_IsKilledAtItsLimit()
    {
        Assert.Equal(-1, Terminal.Correr("sleep", new List<string> { "15" }, out string salida));
        Assert.Contains("no termino", salida);
    }

    [Fact]
    public async Task Via_CallsGoThroughTheHelper_AndAFreshOneStartsAfterSoltar()
    {
        LanzadorContado lanzador = new();
        ViaDelAyudante via = new(lanzador, Log);
        McpServer mcp = new(new McpServerInfo("golem", "pruebas"));
        ToolsDeEscritorio.Publicar(mcp, Log, new Permiso(null), null, null, via);

        // Here nothing is drawn: the helper answers the screenshot with the code's own refusal.
        JsonNode r = await mcp.FindTool("screenshot").Handler(new JsonObject(), CancellationToken.None);
        Assert.Contains("nada_en_pantalla", r.ToJsonString());
        Assert.Equal(1, lanzador.Veces);
        r = await via.LlamarAsync("ui_tree", null, CancellationToken.None);
        Assert.Contains("sin_escritorio", r.ToJsonString());
        Assert.Equal(1, lanzador.Veces);

        Parallel.Invoke(via.Soltar, via.Soltar);
        Assert.False(via.Vivo);
        r = await via.LlamarAsync("nada", null, CancellationToken.None);
        Assert.Contains("tool_desconocida", r.ToJsonString());
        Assert.Equal(2, lanzador.Veces);

        // A helper that dies: the call says so, and the next one starts another.
        lanzador.Matar();
        r = await via.LlamarAsync("screenshot", null, CancellationToken.None);
        Assert.Contains("ayudante_caido", r.ToJsonString());
        r = await via.LlamarAsync("screenshot", null, CancellationToken.None);
        Assert.Contains("nada_en_pantalla", r.ToJsonString());
        Assert.Equal(3, lanzador.Veces);
        via.Soltar();
    }

    // The launcher of the guardian itself, counted: here it starts `dotnet golem.dll --desktop-helper` as a child.
    sealed class LanzadorContado : ILanzadorDelAyudante
    {
        readonly LanzadorEnSesion _real = new("dotnet");
        IDisposable _ultimo;
        public int Veces;

        public IDisposable Lanzar(out Stream entrada, out Stream salida)
        {
            Veces++;
            return _ultimo = _real.Lanzar(out entrada, out salida);
        }

        // The helper dies behind the via's back.
        public void Matar() => _ultimo.Dispose();
    }
}
