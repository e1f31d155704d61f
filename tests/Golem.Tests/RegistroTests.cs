using System.Diagnostics;

namespace Golem.Tests;

// golem in the COM registry mode as a child process, started as golem.mcp.json starts it.
public class RegistroTests
{
    [Fact]
    public async Task ComMcp_AsAChildServer_ListsItsToolsAndAnswers()
    {
        string golem = Path.Combine(AppContext.BaseDirectory, "golem.dll");
        using Process p = ArranqueTests.Golem(RegistroMcp.ORDEN);
        Task<string> errores = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(RegistroMcpTests.Peticiones(golem));
        p.StandardInput.Close();
        string salida = await p.StandardOutput.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000), await errores);
        Assert.True(p.ExitCode == 0, await errores);
        RegistroMcpTests.Comprobar(salida, golem);
    }
}
