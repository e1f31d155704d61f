using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem.Tests;

// RegistroMcp's requests and what they must answer, which RegistroTests.cs sends to golem as a child
// process (as golem.mcp.json starts it); and com_register's choice of tool, in-process.
public class RegistroMcpTests
{
    private static string Llamada(int id, string tool, JsonObject argumentos) => new JsonObject {
        ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = "tools/call",
        ["params"] = new JsonObject { ["name"] = tool, ["arguments"] = argumentos } }.ToJsonString();

    internal static string Peticiones(string ruta) => string.Join("\n",
        "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\"}}",
        "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
        "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
        Llamada(3, "com_entries", new JsonObject { ["path"] = ruta }),
        Llamada(4, "com_entries", new JsonObject()),
        Llamada(5, "com_register", new JsonObject { ["unregister"] = true })) + "\n";

    private static JsonNode Texto(JsonNode resultado) => JsonNode.Parse((string)resultado["content"][0]["text"]);

    // No registry here: every root is unreadable, and the tools say so rather than failing.
    internal static void Comprobar(string salida, string ruta)
    {
        var lineas = salida.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonNode.Parse(l)).ToList();
        JsonNode Resultado(int id) => lineas.Single(l => (int?)l["id"] == id)["result"];
        Assert.Equal(new[] { "com_entries", "com_register" }, Resultado(2)["tools"].AsArray().Select(t => (string)t["name"]));
        // com_entries only reads: a parent (Alcance) judges a child's tool by this hint; com_register acts
        Assert.Equal(new bool?[] { true, null }, Resultado(2)["tools"].AsArray().Select(t => (bool?)t["annotations"]?["readOnlyHint"]));
        Assert.NotEqual(true, (bool?)Resultado(3)["isError"]);
        JsonNode entradas = Texto(Resultado(3));
        Assert.Equal(ruta, (string)entradas["path"]);
        Assert.Empty(entradas["entries"].AsArray());
        Assert.Equal(4, entradas["unreadable"].AsArray().Count);
        Assert.Contains("HKLM\\SOFTWARE\\Classes\\CLSID (64)", entradas["unreadable"].AsArray().Select(n => (string)n));
        foreach (int id in new[] { 4, 5 })
        {
            Assert.True((bool)Resultado(id)["isError"]);
            Assert.Contains("path", Texto(Resultado(id)).ToJsonString());
        }
    }

    // A header with no sections: enough for the PE reader to tell PE32 from PE32+.
    private static string PeNativo(string carpeta, bool de64)
    {
        byte[] b = new byte[0x58 + (de64 ? 240 : 224)];
        b[0] = (byte)'M'; b[1] = (byte)'Z'; b[0x3C] = 0x40; b[0x40] = (byte)'P'; b[0x41] = (byte)'E';
        BitConverter.GetBytes((ushort)(de64 ? 0x8664 : 0x14C)).CopyTo(b, 0x44);
        BitConverter.GetBytes((ushort)(de64 ? 240 : 224)).CopyTo(b, 0x54);
        BitConverter.GetBytes((ushort)(de64 ? 0x20B : 0x10B)).CopyTo(b, 0x58);
        string ruta = Path.Combine(carpeta, de64 ? "x64.dll" : "x86.dll");
        File.WriteAllBytes(ruta, b);
        return ruta;
    }

    [Fact]
    public async Task ComRegister_PicksItsToolFromThePeHeader()
    {
        string carpeta = Directory.CreateTempSubdirectory().FullName;
        async Task<JsonNode> Error(string ruta)
        {
            JsonNode r = await RegistroMcp.RegistrarAsync(new JsonObject { ["path"] = ruta }, CancellationToken.None);
            Assert.True((bool)r["isError"]);
            return Texto(r);
        }
        Assert.Equal("fichero_no_existe", (string)(await Error(Path.Combine(carpeta, "nada.dll")))["error"]);
        // a .NET assembly goes to RegAsm, which only a Windows with .NET Framework 4 has
        Assert.Equal("regasm_no_encontrado", (string)(await Error(Path.Combine(AppContext.BaseDirectory, "golem.dll")))["error"]);
        // a native DLL goes to the regsvr32 of its bits: SysWOW64 holds the 32-bit one
        JsonNode de64 = await Error(PeNativo(carpeta, true));
        JsonNode de32 = await Error(PeNativo(carpeta, false));
        Assert.Equal("herramienta_no_arranca", (string)de64["error"]);
        Assert.Contains(Path.Combine("System32", "regsvr32.exe"), (string)de64["message"]);
        Assert.Contains(Path.Combine("SysWOW64", "regsvr32.exe"), (string)de32["message"]);
    }
}
