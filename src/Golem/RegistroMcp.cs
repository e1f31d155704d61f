using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;
// REGISTRO COM POR MCP
//
// El servidor MCP por stdio de RegistroCom: lo arranca golem.mcp.json como
// hijo con la orden de abajo. Publica lo que RegistroCom ya sabe hacer: qué
// clases apuntan a un fichero y en qué estado están, y registrar o quitar un
// servidor con su regsvr32 o su RegAsm, confirmándolo después en el registro.
//
// Los códigos de la respuesta son los de RegistroCom y EstadoCom, tal cual.
namespace Golem
{
    public static class RegistroMcp
    {
        // la palabra del modo en la línea de órdenes
        public const string ORDEN = "--com-mcp";

        private const string ESQUEMA_ENTRADAS =
            "{\"type\":\"object\",\"properties\":{"
            + "\"path\":{\"type\":\"string\",\"description\":\"Absolute path of the COM server file (DLL or EXE).\"}},"
            + "\"required\":[\"path\"]}";

        private const string ESQUEMA_REGISTRAR =
            "{\"type\":\"object\",\"properties\":{"
            + "\"path\":{\"type\":\"string\",\"description\":\"Absolute path of the COM server file (DLL or .NET assembly).\"},"
            + "\"unregister\":{\"type\":\"boolean\",\"description\":\"true to unregister it instead.\"}},"
            + "\"required\":[\"path\"]}";

        // el modo entero: sus tools, el apagado y el stdio hasta que se acabe
        public static int Ejecutar(string[] args)
        {
            int codigo;
            string rutaLog = Path.Combine(Arranque.CarpetaDelExe(), "golem-com.log");
            Auditoria log = new Auditoria(rutaLog, "com");
            Textos.ConLog(log);

            McpServer mcp = Servidor(log);

            Apagado apagado = new Apagado(log);
            apagado.Enganchar();
            CancellationTokenSource cts = new CancellationTokenSource();
            apagado.AlApagar(() => cts.Cancel());

            Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("registro.por_stdio", Arranque.Version(), rutaLog));

            codigo = 0;
            try
            {
                new StdioTransport(mcp).RunAsync(cts.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                // el apagado normal
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[GOLEM] " + Textos.Activa().T("registro.detenido", e.Message));
                log.Nota("el registro COM se detuvo: " + e.Message);
                // como el proxy: 4 es un transporte que se paro con error
                codigo = 4;
            }

            apagado.Apagar(Textos.Activa().T("apagado.fin_del_registro"));
            return codigo;
        }

        // El servidor con sus dos tools, sin transporte.
        public static McpServer Servidor(Auditoria log)
        {
            McpServerInfo info = new McpServerInfo("golem-com",
                "The COM class registrations of this Windows machine: which ones point at a file and in what state, and registering or unregistering a COM server file.");
            info.Version = Arranque.Version();
            McpServer mcp = new McpServer(info);
            ToolAuditada.Registrar(mcp, log, "com_entries",
                "The COM class registrations (HKLM and HKCU, 32- and 64-bit views, as HKCR shows them) whose server is this file, through the default value or the CodeBase ('matched')."
                + " Each comes with its state: the resolved file, whether it exists, its version, date and PE bits, 'kind' (dotnet, native, unknown) and 'problems' (orphan, bits_mismatch, only_64, duplicate_progid, user_scope)."
                + " 'unreadable' lists the registry roots that could not be read; entries from them are missing.",
                ESQUEMA_ENTRADAS,
                new McpToolHandler((JsonNode args, CancellationToken ct) => Task.FromResult(Entradas(args))),
                null, true, new McpToolAnnotations { ReadOnlyHint = true });
            ToolAuditada.Registrar(mcp, log, "com_register",
                "Registers a COM server file, or unregisters it with 'unregister': true, using the tool its PE header calls for: regsvr32 of its bits for a native DLL, RegAsm /codebase of its bits for a .NET assembly."
                + " Then it reads the registry again and confirms: after registering some registration must point at the file, after unregistering none. 'progids' are the ProgIDs that point at it now.",
                ESQUEMA_REGISTRAR,
                new McpToolHandler((JsonNode args, CancellationToken ct) => RegistrarAsync(args, ct)));
            return mcp;
        }

        // -- com_entries -----------------------------------------------------

        public static JsonNode Entradas(JsonNode args)
        {
            string ruta = McpArgs.Str(args, "path", null);
            if (string.IsNullOrWhiteSpace(ruta))
            {
                return Fallo.Falta("path");
            }
            EnumeracionCom todas = RegistroCom.Enumera();
            List<EntradaCom> suyas = RegistroCom.EntradasDe(ruta, todas.Entradas);
            JsonArray entradas = new JsonArray();
            // El estado se deriva sobre todas: only_64 y duplicate_progid
            // miran las demás entradas del mismo nombre.
            foreach (EstadoDeEntrada estado in EstadoCom.DelProceso().Derivar(todas))
            {
                if (suyas.Contains(estado.Entrada))
                {
                    entradas.Add(Estado(estado));
                }
            }
            JsonObject cuerpo = new JsonObject();
            cuerpo["path"] = ruta;
            cuerpo["unreadable"] = JsonSerializer.SerializeToNode(todas.Ilegibles);
            cuerpo["entries"] = entradas;
            return McpToolResult.Json(cuerpo);
        }

        private static JsonObject Estado(EstadoDeEntrada estado)
        {
            EntradaCom entrada = estado.Entrada;
            JsonObject fila = new JsonObject();
            fila["clsid"] = entrada.Clsid;
            fila["view"] = entrada.Vista;
            fila["scope"] = entrada.Ambito;
            fila["server_type"] = entrada.TipoServidor;
            fila["server"] = entrada.Servidor;
            fila["codebase"] = entrada.CodeBase;
            fila["assembly"] = entrada.Ensamblado;
            fila["threading_model"] = entrada.ThreadingModel;
            fila["matched"] = entrada.Donde;
            fila["description"] = entrada.Descripcion;
            fila["progid"] = entrada.ProgId;
            fila["version_independent_progid"] = entrada.ProgIdSinVersion;
            fila["typelib"] = entrada.TypeLib;
            fila["file"] = estado.Ruta;
            fila["exists"] = estado.Existe;
            fila["file_version"] = estado.VersionDeFichero;
            fila["file_date"] = estado.FechaDeFichero;
            fila["pe_bits"] = estado.BitsPe;
            fila["kind"] = estado.Tipo;
            fila["system"] = estado.EsDelSistema;
            fila["problems"] = JsonSerializer.SerializeToNode(estado.Problemas);
            return fila;
        }

        // -- com_register ----------------------------------------------------

        public static async Task<JsonNode> RegistrarAsync(JsonNode args, CancellationToken ct)
        {
            string ruta = McpArgs.Str(args, "path", null);
            if (string.IsNullOrWhiteSpace(ruta))
            {
                return Fallo.Falta("path");
            }
            bool quitar = McpArgs.Bool(args, "unregister", false);
            FicheroCom fichero = EstadoCom.LeerFichero(ruta);
            if (!fichero.Existe)
            {
                return Fallo.De("fichero_no_existe", "'" + ruta + "' does not exist.",
                    "regsvr32 and RegAsm need the file itself, also to unregister it. Check the path with com_entries.");
            }
            // la cabecera PE elige la herramienta y sus bits
            string herramienta;
            List<string> argumentos = new List<string>();
            if (fichero.EsDotNet)
            {
                herramienta = RegistroCom.Regasm(fichero.Bits);
                if (herramienta == null)
                {
                    return Fallo.De("regasm_no_encontrado", "'" + ruta + "' is a .NET assembly and there is no RegAsm.exe of .NET Framework 4 for its bits on this machine.",
                        "Install .NET Framework 4.x, or register the assembly by hand.");
                }
                argumentos.Add(ruta);
                argumentos.Add(quitar ? "/u" : "/codebase");
            }
            else
            {
                herramienta = RegistroCom.Regsvr32(fichero.Bits);
                argumentos.Add("/s");
                if (quitar)
                {
                    argumentos.Add("/u");
                }
                argumentos.Add(ruta);
            }
            int salida;
            string texto;
            try
            {
                ProcessStartInfo si = new ProcessStartInfo(herramienta);
                foreach (string a in argumentos)
                {
                    si.ArgumentList.Add(a);
                }
                si.UseShellExecute = false;
                si.CreateNoWindow = true;
                si.RedirectStandardOutput = true;
                si.RedirectStandardError = true;
                using (Process p = Process.Start(si))
                {
                    Task<string> salidaEstandar = p.StandardOutput.ReadToEndAsync(ct);
                    Task<string> errores = p.StandardError.ReadToEndAsync(ct);
                    await p.WaitForExitAsync(ct);
                    texto = await salidaEstandar + await errores;
                    salida = p.ExitCode;
                }
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                return Fallo.De("herramienta_no_arranca", "'" + herramienta + "' could not be started: " + e.Message,
                    "regsvr32 and RegAsm are tools of Windows: check that this one is there.");
            }
            EnumeracionCom todas = RegistroCom.Enumera();
            List<EntradaCom> despues = RegistroCom.EntradasDe(ruta, todas.Entradas);
            JsonObject cuerpo;
            bool confirmado = RegistroCom.Confirma(despues, quitar);
            if (confirmado)
            {
                cuerpo = new JsonObject();
            }
            else
            {
                cuerpo = Fallo.Cuerpo("registro_sin_confirmar",
                    quitar ? "Registrations still point at '" + ruta + "'." : "No registration points at '" + ruta + "'.",
                    "Look at 'exit_code' and 'output', and at 'unreadable': an unreadable registry root cannot confirm anything.");
            }
            cuerpo["path"] = ruta;
            cuerpo["tool"] = herramienta;
            cuerpo["arguments"] = JsonSerializer.SerializeToNode(argumentos);
            cuerpo["exit_code"] = salida;
            cuerpo["output"] = texto;
            cuerpo["confirmed"] = confirmado;
            cuerpo["progids"] = JsonSerializer.SerializeToNode(RegistroCom.ProgIdsDe(despues));
            cuerpo["unreadable"] = JsonSerializer.SerializeToNode(todas.Ilegibles);
            return confirmado ? McpToolResult.Json(cuerpo) : McpToolResult.ErrorJson(cuerpo);
        }
    }
}
