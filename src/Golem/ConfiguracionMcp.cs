/*
 * Reads golem.mcp.json from a folder and turns each entry under "mcpServers" into a ServidorMcp,
 * with an absolute command path, an argument list, environment variables and a working directory,
 * or else into a ServidorRechazado that carries a code and a message. Leer is the entry point. A
 * missing file gives an empty result with Habia false and no error. Whole-file problems
 * (unreadable, bad JSON, a repeated key, a root that is not an object, no mcpServers object) are
 * stored once through Marcar and stop the read. Entry problems go through Entrada and reject only
 * that entry, so the other entries still load. Entrada resolves relative paths against Carpeta and
 * builds its messages from Tabla, and Resumen reduces the whole outcome to one line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Golem
{
    public class ConfiguracionMcp
    {
        /// <summary>
        /// Ruta joins this file name onto the folder, so the file is always looked for directly
        /// inside Carpeta.
        /// </summary>
        public const string FICHERO = "golem.mcp.json";
        public const string RAIZ = "mcpServers";

        /// <summary>
        /// These codes describe the whole file and go into Error; Fallo is true whenever Error is
        /// non-empty.
        /// </summary>
        public const string JSON_INVALIDO = "json_invalido";
        public const string SIN_MCPSERVERS = "sin_mcpServers";
        public const string NO_SE_PUEDE_LEER = "no_se_puede_leer";

        /// <summary>
        /// These codes describe a single rejected entry. COMMAND_AUSENTE also covers an entry that
        /// is not an object, and CWD_NO_EXISTE also covers a cwd that is not a string or cannot be
        /// resolved.
        /// </summary>
        public const string ALIAS_INVALIDO = "alias_invalido";
        public const string COMMAND_AUSENTE = "command_ausente";
        public const string COMMAND_SIN_RUTA = "command_sin_ruta";
        public const string COMMAND_NO_EXISTE = "command_no_existe";
        public const string ARGS_INVALIDO = "args_invalido";
        public const string ENV_INVALIDO = "env_invalido";
        public const string CWD_NO_EXISTE = "cwd_no_existe";
        public const string CWD_SIN_RUTA = "cwd_sin_ruta";

        public string Carpeta { get; private set; }
        /// <summary>
        /// Habia becomes true once the file is found, or when checking or reading it throws. It
        /// stays false only when the file is absent, which makes Resumen return an empty string.
        /// </summary>
        public bool Habia { get; private set; }
        public List<ServidorMcp> Servidores { get; private set; }
        public List<ServidorRechazado> Rechazados { get; private set; }
        public string Error { get; private set; }
        public string ErrorMotivo { get; private set; }

        public bool Fallo { get { return !string.IsNullOrEmpty(Error); } }

        /// <summary>
        /// Entrada takes its messages from Tabla, and Leer overwrites it with the Textos it was
        /// given.
        /// </summary>
        public Textos Tabla { get; set; }

        public ConfiguracionMcp(string carpeta)
        {
            // A null folder becomes the empty string, so relative paths later resolve against the
            // process's current directory through Path.Combine and GetFullPath.
            Carpeta = carpeta ?? "";
            Tabla = Textos.Activa();
            Servidores = new List<ServidorMcp>();
            Rechazados = new List<ServidorRechazado>();
            Error = "";
            ErrorMotivo = "";
            Habia = false;
        }

        public static string Ruta(string carpeta)
        {
            return Path.Combine(carpeta ?? "", FICHERO);
        }

        public static string CarpetaPara(Ajustes ajustes)
        {
            // A blank or whitespace-only CarpetaMcp counts as unset and falls back to the
            // executable's folder.
            if (ajustes != null && !string.IsNullOrWhiteSpace(ajustes.CarpetaMcp))
                return ajustes.CarpetaMcp;

            return Arranque.CarpetaDelExe();
        }

        public static ConfiguracionMcp Leer(string carpeta)
        {
            return Leer(carpeta, Textos.Activa());
        }

        public static ConfiguracionMcp Leer(string carpeta, Textos textos)
        {
            ConfiguracionMcp resultado = new ConfiguracionMcp(carpeta);
            resultado.Tabla = textos;

            string ruta = Ruta(carpeta);

            string texto;

            // The existence check and the read share one try, so any IO or permission exception
            // becomes NO_SE_PUEDE_LEER with Habia set to true.
            try
            {
                if (!File.Exists(ruta))
                    return resultado;

                resultado.Habia = true;
                texto = File.ReadAllText(ruta);
            }
            catch (Exception ex)
            {
                resultado.Habia = true;
                resultado.Marcar(NO_SE_PUEDE_LEER, textos.T("mcpjson.no_se_puede_leer", ruta, ex.Message));
                return resultado;
            }

            JsonNode raiz;

            try
            {
                raiz = JsonNode.Parse(texto);
            }
            catch (JsonException ex)
            {
                // A JsonException carries a position, which Donde turns into text. Any other
                // exception is reported with an empty position.
                string donde = Donde(ex, textos);
                resultado.Marcar(JSON_INVALIDO, textos.T("mcpjson.json_invalido", donde, ex.Message));
                return resultado;
            }
            catch (Exception ex)
            {
                resultado.Marcar(JSON_INVALIDO, textos.T("mcpjson.json_invalido", "", ex.Message));
                return resultado;
            }

            // ClaveRepetida parses the text again with JsonDocument, which keeps every property. A
            // name repeated inside any object, at any depth, fails the whole file before the root
            // shape is checked. For example, {"mcpServers":{"a":{},"a":{}}} reports "a".
            string repetida = ClaveRepetida(texto);
            if (repetida != null)
            {
                resultado.Marcar(JSON_INVALIDO, textos.T("mcpjson.clave_repetida", repetida));
                return resultado;
            }

            // The literal JSON null parses to a null node and fails here, the same way an array or
            // a scalar does.
            JsonObject objeto = raiz as JsonObject;
            if (objeto == null)
            {
                resultado.Marcar(JSON_INVALIDO, textos.T("mcpjson.no_es_objeto", RAIZ));
                return resultado;
            }

            // The indexer gives null for a missing key, so a missing mcpServers and a non-object
            // mcpServers both end as SIN_MCPSERVERS.
            JsonObject servidores = objeto[RAIZ] as JsonObject;
            if (servidores == null)
            {
                resultado.Marcar(SIN_MCPSERVERS, textos.T("mcpjson.sin_mcpservers", RAIZ));
                return resultado;
            }

            // Entries are handed to Entrada in document order. If enumeration throws partway, the
            // servers already accepted stay in Servidores but the result is still marked failed.
            try
            {
                foreach (KeyValuePair<string, JsonNode> par in servidores)
                {
                    resultado.Entrada(par.Key, par.Value);
                }
            }
            catch (Exception ex)
            {
                resultado.Marcar(JSON_INVALIDO, textos.T("mcpjson.no_se_pudo_recorrer", RAIZ, ex.Message));
            }

            return resultado;
        }

        private static string Donde(JsonException ex, Textos textos)
        {
            if (ex == null || !ex.LineNumber.HasValue)
                return "";

            long linea = ex.LineNumber.Value + 1;
            if (ex.BytePositionInLine.HasValue)
                return textos.T("mcpjson.donde_linea_columna", linea, ex.BytePositionInLine.Value + 1);

            return textos.T("mcpjson.donde_linea", linea);
        }

        private void Marcar(string codigo, string motivo)
        {
            // Each call overwrites the last one, so only one whole-file error survives.
            Error = codigo;
            ErrorMotivo = motivo;
        }

        private void Rechazar(string alias, string codigo, string motivo)
        {
            Rechazados.Add(new ServidorRechazado(alias, codigo, motivo));
        }

        /// <summary>
        /// The checks run in a fixed order, and the first one that fails rejects the entry with one
        /// code and returns. Only an entry that passes every check reaches Servidores, at the end.
        /// </summary>
        private void Entrada(string alias, JsonNode nodo)
        {
            if (!NombreDeTool.AliasValido(alias))
            {
                Rechazar(alias, ALIAS_INVALIDO, Tabla.T("mcpjson.alias_invalido", alias ?? ""));
                return;
            }

            JsonObject objeto = nodo as JsonObject;
            if (objeto == null)
            {
                Rechazar(alias, COMMAND_AUSENTE, Tabla.T("mcpjson.entrada_no_objeto"));
                return;
            }

            // Cadena returns null for a missing command and also for a non-string one such as 5,
            // so both are reported as absent.
            string commandTal = Cadena(objeto, "command");
            if (string.IsNullOrWhiteSpace(commandTal))
            {
                Rechazar(alias, COMMAND_AUSENTE, Tabla.T("mcpjson.command_ausente"));
                return;
            }

            // The command must contain a slash or a backslash. A bare "node" is rejected here,
            // while "./node" passes.
            if (!LlevaRuta(commandTal))
            {
                Rechazar(alias, COMMAND_SIN_RUTA, Tabla.T("mcpjson.command_pelado", commandTal));
                return;
            }

            // A path that is rooted but not fully qualified, such as \tools\x.exe or C:x.exe on
            // Windows, depends on the current drive and is rejected. On Unix this check never
            // fires.
            if (RaizSinUnidad(commandTal))
            {
                Rechazar(alias, COMMAND_SIN_RUTA, Tabla.T("mcpjson.command_sin_unidad", commandTal));
                return;
            }

            string command;
            try
            {
                // Resolver can throw on malformed paths, and that becomes COMMAND_SIN_RUTA. With
                // Carpeta C:\golem, "bin\srv.exe" resolves to C:\golem\bin\srv.exe.
                command = Resolver(Carpeta, commandTal);
            }
            catch (Exception ex)
            {
                Rechazar(alias, COMMAND_SIN_RUTA, Tabla.T("mcpjson.command_no_es_ruta", commandTal, ex.Message));
                return;
            }

            // File.Exists is false for a directory, so a command that names a folder is rejected
            // as well.
            if (!File.Exists(command))
            {
                Rechazar(alias, COMMAND_NO_EXISTE, Tabla.T("mcpjson.command_no_existe", command));
                return;
            }

            List<string> args = new List<string>();
            // The indexer gives null both for a missing args and for an explicit JSON null, and
            // either leaves an empty list. Every element must be a JSON string: a number such as 3
            // rejects the whole entry rather than being converted.
            JsonNode nodoArgs = objeto["args"];
            if (nodoArgs != null)
            {
                JsonArray lista = nodoArgs as JsonArray;
                if (lista == null)
                {
                    Rechazar(alias, ARGS_INVALIDO, Tabla.T("mcpjson.args_no_lista"));
                    return;
                }

                foreach (JsonNode elemento in lista)
                {
                    string argumento = Texto(elemento);
                    if (argumento == null)
                    {
                        Rechazar(alias, ARGS_INVALIDO, Tabla.T("mcpjson.args_no_cadena"));
                        return;
                    }
                    args.Add(argumento);
                }
            }

            // Environment names are compared case-insensitively, so "Path" and "PATH" in the same
            // entry are rejected as a repeat. ComoSeLlamaba reports the spelling that was stored
            // first.
            Dictionary<string, string> env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            JsonNode nodoEnv = objeto["env"];
            if (nodoEnv != null)
            {
                JsonObject objetoEnv = nodoEnv as JsonObject;
                if (objetoEnv == null)
                {
                    Rechazar(alias, ENV_INVALIDO, Tabla.T("mcpjson.env_no_objeto"));
                    return;
                }

                foreach (KeyValuePair<string, JsonNode> par in objetoEnv)
                {
                    string valor = Texto(par.Value);
                    if (valor == null)
                    {
                        Rechazar(alias, ENV_INVALIDO, Tabla.T("mcpjson.env_valor_no_cadena", par.Key));
                        return;
                    }

                    if (env.ContainsKey(par.Key))
                    {
                        Rechazar(alias, ENV_INVALIDO, Tabla.T("mcpjson.env_repetida", ComoSeLlamaba(env, par.Key), par.Key));
                        return;
                    }

                    env[par.Key] = valor;
                }
            }

            // A cwd that is present but not a string, such as a number, is rejected. An explicit
            // JSON null or a blank string counts as missing.
            string cwdTal = Cadena(objeto, "cwd");
            if (objeto["cwd"] != null && cwdTal == null)
            {
                Rechazar(alias, CWD_NO_EXISTE, Tabla.T("mcpjson.cwd_no_cadena"));
                return;
            }

            string cwd;
            if (string.IsNullOrWhiteSpace(cwdTal))
            {
                // The default working directory is the command's own folder. GetDirectoryName
                // returns null only for a root path, and then Carpeta is used instead.
                cwd = Path.GetDirectoryName(command) ?? Carpeta;
            }
            else
            {
                // cwd follows the same rooted-without-drive rule as command and is resolved
                // against Carpeta, not against the command's folder.
                if (RaizSinUnidad(cwdTal))
                {
                    Rechazar(alias, CWD_SIN_RUTA, Tabla.T("mcpjson.cwd_sin_unidad", cwdTal));
                    return;
                }

                try
                {
                    cwd = Resolver(Carpeta, cwdTal);
                }
                catch (Exception ex)
                {
                    Rechazar(alias, CWD_NO_EXISTE, Tabla.T("mcpjson.cwd_no_es_ruta", cwdTal, ex.Message));
                    return;
                }

                if (!Directory.Exists(cwd))
                {
                    Rechazar(alias, CWD_NO_EXISTE, Tabla.T("mcpjson.cwd_no_existe", cwd));
                    return;
                }
            }

            ServidorMcp servidor = new ServidorMcp();
            servidor.Alias = alias;
            servidor.Command = command;
            servidor.Args = args;
            servidor.Env = env;
            servidor.Cwd = cwd;
            Servidores.Add(servidor);
        }

        public static bool LlevaRuta(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return false;

            // Only separators are checked. Any string containing / or \ counts as carrying a path,
            // and null or whitespace returns false.
            return command.IndexOf('\\') >= 0 || command.IndexOf('/') >= 0;
        }

        public static bool RaizSinUnidad(string ruta)
        {
            if (string.IsNullOrWhiteSpace(ruta))
                return false;

            // True only for a rooted path that still depends on the current drive.
            return Path.IsPathRooted(ruta) && !Path.IsPathFullyQualified(ruta);
        }

        private static string ComoSeLlamaba(Dictionary<string, string> env, string clave)
        {
            // This linear search recovers the stored spelling of a key that matched ignoring case.
            // If nothing matches, it returns the key as given.
            foreach (string existente in env.Keys)
            {
                if (string.Equals(existente, clave, StringComparison.OrdinalIgnoreCase))
                    return existente;
            }
            return clave;
        }

        public static string ClaveRepetida(string texto)
        {
            // Returns the first repeated name, or null. It also returns null when the text fails
            // to parse, so parse errors are left to the caller; Leer has already caught those
            // before calling this.
            try
            {
                JsonDocumentOptions opciones = new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow
                };

                using (JsonDocument doc = JsonDocument.Parse(texto, opciones))
                {
                    return RepetidaEn(doc.RootElement);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The search is depth-first, with a fresh set for each object, so the same name in sibling
        /// objects is not a repeat. Names compare ordinally, so "a" and "A" are different here,
        /// unlike in env.
        /// </summary>
        private static string RepetidaEn(JsonElement elemento)
        {
            switch (elemento.ValueKind)
            {
                case JsonValueKind.Object:
                    HashSet<string> vistas = new HashSet<string>(StringComparer.Ordinal);
                    foreach (JsonProperty propiedad in elemento.EnumerateObject())
                    {
                        if (!vistas.Add(propiedad.Name))
                            return propiedad.Name;

                        string dentro = RepetidaEn(propiedad.Value);
                        if (dentro != null)
                            return dentro;
                    }
                    break;

                case JsonValueKind.Array:
                    foreach (JsonElement hijo in elemento.EnumerateArray())
                    {
                        string dentro = RepetidaEn(hijo);
                        if (dentro != null)
                            return dentro;
                    }
                    break;
            }
            return null;
        }

        public static string Resolver(string carpeta, string ruta)
        {
            // GetFullPath collapses ".." segments. C:\golem combined with ..\srv\x.exe gives
            // C:\srv\x.exe.
            if (Path.IsPathFullyQualified(ruta))
                return Path.GetFullPath(ruta);

            return Path.GetFullPath(Path.Combine(carpeta ?? "", ruta));
        }

        /// <summary>
        /// Only JSON string values yield text. Numbers, booleans, objects, arrays and null all give
        /// null, and callers treat null as an invalid type.
        /// </summary>
        private static string Texto(JsonNode nodo)
        {
            if (nodo == null)
                return null;

            JsonValue valor = nodo as JsonValue;
            if (valor == null)
                return null;

            string cadena;
            if (valor.TryGetValue<string>(out cadena))
                return cadena;

            return null;
        }

        private static string Cadena(JsonObject objeto, string clave)
        {
            return Texto(objeto[clave]);
        }

        /// <summary>
        /// A whole-file error takes precedence, and an absent file gives an empty string. Otherwise
        /// the result is a count such as "3 en golem.mcp.json, 1 rechazado(s)".
        /// </summary>
        public string Resumen()
        {
            if (Fallo)
                return "golem.mcp.json: " + ErrorMotivo;

            if (!Habia)
                return "";

            string texto = Servidores.Count.ToString() + " en golem.mcp.json";
            if (Rechazados.Count > 0)
                texto += ", " + Rechazados.Count.ToString() + " rechazado(s)";

            return texto;
        }
    }
}
