/*
 * Finds the PowerShell scripts in one folder and turns their comment-based help and param blocks
 * into tool descriptions. Candidatos picks the usable top-level .ps1 files. LeerAsync sends all of
 * them to one PowerShell run of the script built by Guion and CuerpoDelGuion, then reads back one
 * JSON line per file. Every candidate ends up in exactly one of two lists: Scripts, through
 * Anadir, or Rechazados with a reason. SaltarNativas can later move entries from Scripts to
 * Rechazados. All messages come from the Textos table held in Tabla.
 */
using System;
using System.Collections.Generic;
using Talvivio.Mcp.Server.Core;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Golem;

public class Manifiesto
{
    /// <summary>
    /// Used by Anadir when a script's synopsis is missing or only whitespace.
    /// </summary>
    public const string SIN_DESCRIPCION = "(no description)";

    /// <summary>
    /// JSON schema type names; TipoJson returns one of these four for every PowerShell type.
    /// </summary>
    public const string TIPO_CADENA = "string";
    public const string TIPO_ENTERO = "integer";
    public const string TIPO_NUMERO = "number";
    public const string TIPO_LOGICO = "boolean";

    public const string CARPETA = "scripts";
    /// <summary>
    /// Time limit in seconds for the PowerShell run in LeerAsync; Coletilla also quotes it in the
    /// timeout message.
    /// </summary>
    public const int SEGUNDOS = 120;
    public const int SALIDA_KB = 8192;
    public const int PRUEBA_KB = 16;
    
    /// <summary>
    /// Stored exactly as given to the constructor; it is not turned into a full path.
    /// </summary>
    public string Carpeta { get; private set; }                              
    public List<ScriptPublicado> Scripts { get; private set; }               
    public List<ScriptRechazado> Rechazados { get; private set; }
    /// <summary>
    /// Message table; LeerAsync replaces the constructor's default with the Textos it was given.
    /// </summary>
    public Textos Tabla { get; set; }

    public Manifiesto(string carpeta)
    {                                                                  
        Carpeta = carpeta;                                                         
        Scripts = new List<ScriptPublicado>();                                     
        Rechazados = new List<ScriptRechazado>();
        Tabla = Textos.Activa();
    }

    public static bool EsEnlace(string ruta)
    {
        try
        {
            var attrs = File.GetAttributes(ruta);
            return (attrs & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }
        catch (Exception)
        {
            // If the attributes cannot be read, the file counts as a link, so Aceptable rejects
            // it.
            return true;
        }
    }                                                                  

    public static List<string> Candidatos(string carpeta)
    {                               
        var listado = new List<string>();
        // A null, blank or missing folder gives an empty list rather than an exception.
        if (string.IsNullOrWhiteSpace(carpeta) || !Directory.Exists(carpeta))
        {
            return listado;
        }
        string raiz;
        try
        {
            raiz = Path.GetFullPath(carpeta);
        }
        catch (Exception)
        {
            return listado;
        }
        try
        {
            foreach (var ruta in Directory.EnumerateFiles(raiz, "*.ps1", SearchOption.TopDirectoryOnly))
            {
                if (Aceptable(raiz, ruta))
                {
                    listado.Add(ruta);
                }
            }
        }
        catch (Exception)
        {
            // If enumeration fails partway, the files collected so far are returned unsorted.
            return listado;                                                   
        }
        // Sorting by file name with an ordinal comparison fixes the processing order. Anadir keeps
        // the first of two names that clash, so this order decides which file wins.
        listado.Sort((a, b) => string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b)));
        return listado;
    }

    public static bool Aceptable(string raiz, string ruta)
    {
        try
        {
            if (!string.Equals(Path.GetExtension(ruta), ".ps1", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!File.Exists(ruta))
            {
                return false;
            }
            if (EsEnlace(ruta))
            {
                return false;
            }
            var dir = Path.GetDirectoryName(Path.GetFullPath(ruta));
            // Trimming the trailing separator lets the root match GetDirectoryName's form. For
            // example, "C:\s\" becomes "C:\s", which equals the directory of "C:\s\a.ps1".
            var raizCompleta = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar);
            // Only files that sit directly in the root are accepted. Any exception on the way also
            // gives false.
            if (!string.Equals(dir, raizCompleta, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    public static string TipoJson(string tipoPs, out string nota)
    {                                       
        nota = "";
        // Matching is on the trimmed, lower-cased name, so "Int32" and "SwitchParameter" from the
        // param block both match.
        var t = (tipoPs ?? "").Trim().ToLowerInvariant();
        switch (t)
        {
            case "string":  return TIPO_CADENA;
            case "int":
            case "int32":
            case "int64":
            case "long":    return TIPO_ENTERO;
            case "double":
            case "single":
            case "float":
            case "decimal": return TIPO_NUMERO;
            case "switch":
            case "bool":
            case "boolean":
            case "switchparameter": return TIPO_LOGICO;
            default:
                // An empty type gives string with no note. An unknown one such as "DateTime" gives
                // string with the note "PowerShell type DateTime, passed as a string".
                if (t.Length > 0)
                {
                    nota = "PowerShell type " + tipoPs.Trim() + ", passed as a string";
                }
                return TIPO_CADENA;
        }
    }

    public static string Entrecomillar(string ruta)
    {
        var q = "\'";
        // Builds a PowerShell single-quoted literal with inner quotes doubled, so a'b.ps1 becomes
        // 'a''b.ps1'. A null path becomes ''.
        return q + (ruta ?? "").Replace(q, q + q) + q;
    }
    
    public static string Guion(List<string> rutas)
    {                                    
        var s = new StringBuilder();
        // Produces a first line such as $rutas = @('x.ps1','y.ps1'), which the loop from
        // CuerpoDelGuion then walks. An empty list gives @().
        s.Append("$rutas = @(");
        for (int i = 0; i < rutas.Count; i++)
        {
            if (i > 0 )
            {
                s.Append(",");
            }
            s.Append(Entrecomillar(rutas[i]));
        }
        s.AppendLine(")");
        s.Append(CuerpoDelGuion());
        return s.ToString();
    }

    public void Anadir(string fichero, string ruta, JsonObject o)
    {                           
        string nota;
        var nombre = NombreDeTool.SanearNombreLocal(Path.GetFileNameWithoutExtension(fichero), out nota);
        // An empty sanitized name rejects the file, using the note from SanearNombreLocal as the
        // reason.
        if (nombre.Length == 0)
        {                                                    
            Rechazados.Add(new ScriptRechazado(fichero, nota));       
            return;
        }
        foreach (var existente in Scripts)
        {                                                   
            // Names clash regardless of case. The earlier script keeps the name and the later file
            // is rejected, with a message naming both.
            if (string.Equals(existente.Nombre, nombre, StringComparison.OrdinalIgnoreCase))
            {
                Rechazados.Add(new ScriptRechazado(fichero, Tabla.T("manifiesto.nombre_ocupado", nombre, existente.Fichero)));
                return;
            }
        }
        var s = new ScriptPublicado();
        s.Nombre = nombre;
        s.Fichero = fichero;
        s.Ruta = ruta;
        var sinopsis = Texto(o, "synopsis");
        if (string.IsNullOrWhiteSpace(sinopsis))
        {                 
            s.Sinopsis = SIN_DESCRIPCION;
        }
        else
        {
            s.Sinopsis = sinopsis.Trim();
        }
        s.Descripcion = (Texto(o, "description") ?? "").Trim();
        var lista = o["params"] as JsonArray;
        if (lista != null)
        {
            foreach (var nodo in lista)
            {
                var p = nodo as JsonObject;
                // Entries in "params" that are not JSON objects are skipped without a rejection.
                if (p == null)
                {
                    continue;
                }
                var par = new ParametroDeScript();
                par.Nombre = Texto(p, "name") ?? "";
                par.TipoPs = Texto(p, "type") ?? "";
                par.Tipo = TipoJson(par.TipoPs, out nota);
                par.Obligatorio = Bandera(p, "required");
                var ayuda = (Texto(p, "help") ?? "").Trim();
                // The type note from TipoJson is added to the help text in parentheses, or becomes
                // the help text if there is none.
                if (nota.Length > 0)
                {
                    if (ayuda.Length > 0)
                    {
                        ayuda = ayuda + " (" + nota + ")";
                    }
                    else
                    {
                        ayuda = nota;
                    }
                }
                par.Ayuda = ayuda;
                s.Parametros.Add(par);
            }
        }
        Scripts.Add(s);
    }

    public int SaltarNativas(IEnumerable<string> nativas)
    {                                         
        int saltados = 0;
        if (nativas == null)
        {
            return 0;
        }
        // Native tool names are compared regardless of case. Matching scripts move to Rechazados
        // and Scripts is replaced by a new list of the rest. The return value counts the moved
        // scripts.
        var set = new HashSet<string>(nativas, StringComparer.OrdinalIgnoreCase);
        var resto = new List<ScriptPublicado>();
        foreach (var pieza in Scripts)
        {
            if (set.Contains(pieza.Nombre))
            {                                            
                Rechazados.Add(new ScriptRechazado(pieza.Fichero,
                    Tabla.T("manifiesto.saltado_por_nativa")));
                saltados++;
            }
            else
            {
                resto.Add(pieza);
            }
        }
        Scripts = resto;
        return saltados;
    }

    public string Resumen()
    {
        return this.Resumen(Tabla);
    }

    public string Resumen(Textos textos)
    {
        // Chooses among three messages by the number of rejections: none, one, or several.
        if (Rechazados.Count == 0)
        {
            return textos.T("manifiesto.resumen", Scripts.Count);
        }
        if (Rechazados.Count == 1)
        {
            return textos.T("manifiesto.resumen_rechazado", Scripts.Count, 1);
        }
        return textos.T("manifiesto.resumen_rechazados", Scripts.Count, Rechazados.Count);
    }

    public static async Task<Manifiesto> LeerAsync(string carpeta, Powershell ps, CancellationToken ct)
    {
        // Convenience overloads: no audit log, then the active Textos table.
        return await LeerAsync(carpeta, ps, ct, null);
    }

    public static async Task<Manifiesto> LeerAsync(string carpeta, Powershell ps, CancellationToken ct, Auditoria log)
    {
        return await LeerAsync(carpeta, ps, ct, log, Textos.Activa());
    }

    public static async Task<Manifiesto> LeerAsync(
        string carpeta, Powershell ps, CancellationToken ct,
        Auditoria log, Textos textos)
    {                         
        var fuera = new Manifiesto(carpeta);
        fuera.Tabla = textos;
        var rutas = Candidatos(carpeta);
        // With no candidates, PowerShell is never started and the result has two empty lists.
        if (rutas.Count == 0)
        {
            return fuera;                                  
        }
        Ejecucion fruto;
        try
        {
            fruto = await ps.EjecutarAsync(Guion(rutas),
                carpeta, Manifiesto.SEGUNDOS, ct);
        }
        catch (Exception e)
        {                                      
            // If the run itself throws, every candidate is rejected with the exception message and
            // nothing is published.
            foreach (var ruta in rutas)
            {
                fuera.Rechazados.Add(new ScriptRechazado(
                    Path.GetFileName(ruta),
                    textos.T("manifiesto.no_se_pudo_leer", e.Message)));
            }
            return fuera;
        }
        var porFichero = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        // Only lines that start with "{" and parse as a JSON object with a "file" string are kept.
        // Other output and unparsable lines are ignored. A later line for the same file, compared
        // regardless of case, replaces an earlier one.
        foreach (var materia in Lineas(fruto))
        {                                    
            string linea = materia.Trim();
            if (linea.Length == 0)
            {
                continue;
            }
            if (!linea.StartsWith("{"))
            {
                continue;
            }
            try
            {
                var o = JsonNode.Parse(linea) as JsonObject;
                if (o == null)
                {
                    continue;
                }
                var nombre = Texto(o, "file");
                if (!string.IsNullOrEmpty(nombre))
                {
                    porFichero[nombre] = o;
                }
            }
            catch (Exception)
            {
            }
        }
        var faltan = new List<string>();
        foreach (var ruta in rutas)
        {                                   
            if (!porFichero.ContainsKey(Path.GetFileName(ruta)))
            {
                faltan.Add(Path.GetFileName(ruta));
            }
        }
        // Raw diagnostics are written only when a log was given and at least one candidate got no
        // JSON line.
        if (faltan.Count > 0 && log != null)
        {                                  
            Apuntar(log, faltan, fruto);
        }
        foreach (var ruta in rutas)
        {                                      
            var fichero = Path.GetFileName(ruta);
            JsonObject o;
            if (!porFichero.TryGetValue(fichero, out o))
            {
                // The rejection reason is built from up to three parts: the base message, the
                // run's failure cause from Coletilla, and a pointer to the log when one exists.
                fuera.Rechazados.Add(new ScriptRechazado(fichero,
                    textos.T("manifiesto.sin_entrada")
                    + Coletilla(fruto, textos)
                    + (log != null ? textos.T("manifiesto.mira_el_log") : "")));
                continue;
            }
            // Only a JSON true in "ok" counts as success. The script's "error" text is used when
            // present, otherwise a generic parse message.
            if (!Bandera(o, "ok"))
            {
                fuera.Rechazados.Add(new ScriptRechazado(fichero,
                    Texto(o, "error") ?? textos.T("manifiesto.no_se_pudo_parsear")));
                continue;
            }
            fuera.Anadir(fichero, ruta, o);
        }
        return fuera;
    }

    private static string[] Lineas(Ejecucion fruto)
    {
        var materia = "";
        if (fruto != null && fruto.Stdout != null)
        {
            materia = fruto.Stdout;
        }
        // Splits on both CRLF and LF and drops empty pieces. Output that is null, or a missing run
        // result, gives no lines.
        return materia.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
    }

    private static void Apuntar(Auditoria log, List<string> faltan, Ejecucion fruto)
    {
        // Logging failures are swallowed so that diagnostics can never stop the manifest from
        // being read.
        try
        {
            log.Nota("manifiesto: sin entrada para " + faltan.Count + " fichero(s): " + string.Join(", ", faltan));
            if (fruto == null)
            {
                log.Nota("manifiesto: no hubo ni ejecucion");
                return;
            }
            log.Nota("manifiesto: exit=" + fruto.ExitCode + " plazo=" + fruto.TiempoAgotado + " truncado=" + fruto.Truncado + " salida_perdida=" + fruto.SalidaPerdida);
            log.Nota("manifiesto: stdout crudo >>" + Recortar(fruto.Stdout) + "<<");
            log.Nota("manifiesto: stderr crudo >>" + Recortar(fruto.Stderr) + "<<");
        }
        catch (Exception)
        {
        }
    }

    private static string Recortar(string texto)
    {
        // Limit of 16384 characters per logged stream. Longer text is cut there and marked as
        // trimmed.
        int tope = 16 * 1024;                                              
        if (string.IsNullOrEmpty(texto))
        {
            return "";
        }
        if (texto.Length <= tope)
        {
            return texto;
        }
        return texto.Substring(0, tope) + "...(recortado)";
    }

    public static string Coletilla(Ejecucion fruto, Textos textos)
    {                          
        // Gives one cause in fixed priority: lost output, then timeout, then truncation, then a
        // non-zero exit code. A clean run gives an empty string.
        if (fruto == null)
        {
            return "";
        }
        if (fruto.SalidaPerdida)
        {
            return textos.T("manifiesto.salida_perdida");
        }
        if (fruto.TiempoAgotado)
        {
            return textos.T("manifiesto.plazo", SEGUNDOS);
        }
        if (fruto.Truncado)
        {
            return textos.T("manifiesto.cortada");
        }
        if (fruto.ExitCode != 0)
        {
            return textos.T("manifiesto.exit", fruto.ExitCode);
        }
        return "";
    }

    public static string Texto(JsonObject o, string clave)
    {
        if (o == null)
        {
            return null;
        }
        var v = o[clave];
        if (v == null)
        {
            return null;
        }
        try
        {
            // Non-string values, such as numbers, objects or arrays, make GetValue throw, so they
            // read as null.
            return v.GetValue<string>();
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static bool Bandera(JsonObject o, string clave)
    {
        if (o == null)
        {
            return false;
        }
        var v = o[clave];
        if (v == null)
        {
            return false;
        }
        try
        {
            // Only a JSON boolean reads as a value. A string "true", a missing key or any other
            // kind of node gives false.
            return v.GetValue<bool>();
        }
        catch (Exception)
        {
            return false;
        }
    }       
    

    
    public static string CuerpoDelGuion()
    {   
        var s = new StringBuilder();
        s.AppendLine("foreach ($ruta in $rutas) {");
        s.AppendLine("  try {");
        s.AppendLine("    $tokens = $null; $errores = $null");
        // ParseFile only builds the syntax tree, so the scripts are read but not run. Only the
        // first parse error is reported, with its line number.
        s.AppendLine("    $ast = [System.Management.Automation.Language.Parser]::ParseFile($ruta, [ref]$tokens, [ref]$errores)");
        s.AppendLine("    if ($errores -and $errores.Count -gt 0) {");
        s.AppendLine("      $donde = $errores[0].Extent.StartLineNumber");
        s.AppendLine("      $que = $errores[0].Message");
        // Every branch pipes its object to ConvertTo-Json -Compress, which writes it on a single
        // line. LeerAsync depends on this, since it reads the output one line at a time.
        s.AppendLine("      [pscustomobject]@{ file = [IO.Path]::GetFileName($ruta); ok = $false;");
        s.AppendLine("        error = " + Comillas("linea $donde : $que") + " } | ConvertTo-Json -Compress -Depth 6");
        s.AppendLine("      continue");
        s.AppendLine("    }");
        s.AppendLine("    $ayuda = $ast.GetHelpContent()");
        s.AppendLine("    $lista = New-Object System.Collections.ArrayList");
        s.AppendLine("    if ($ast.ParamBlock) {");
        s.AppendLine("      foreach ($p in $ast.ParamBlock.Parameters) {");
        s.AppendLine("        $n = $p.Name.VariablePath.UserPath");
        // A parameter without a usable static type is reported as Object, which TipoJson turns
        // into a string with a note.
        s.AppendLine("        $t = if ($p.StaticType) { $p.StaticType.Name } else { 'Object' }");
        s.AppendLine("        $req = $false");
        s.AppendLine("        foreach ($a in $p.Attributes) {");
        s.AppendLine("          if ($a.TypeName -and $a.TypeName.Name -eq 'Parameter' -and $a.NamedArguments) {");
        s.AppendLine("            foreach ($na in $a.NamedArguments) {");
        s.AppendLine("              if ($na.ArgumentName -eq 'Mandatory') {");
        // Mandatory counts as set when it is written bare or with the literal text $true. Any
        // other expression leaves it false.
        s.AppendLine("                if ($na.ExpressionOmitted) { $req = $true }");
        s.AppendLine("                elseif ($na.Argument.Extent.Text -eq '$true') { $req = $true }");
        s.AppendLine("              }");
        s.AppendLine("            }");
        s.AppendLine("          }");
        s.AppendLine("        }");
        s.AppendLine("        $h = ''");
        s.AppendLine("        if ($ayuda -and $ayuda.Parameters) {");
        // Help for each parameter is looked up by its upper-cased name, the form used for the keys
        // here.
        s.AppendLine("          $clave = $n.ToUpperInvariant()");
        s.AppendLine("          if ($ayuda.Parameters.ContainsKey($clave)) { $h = $ayuda.Parameters[$clave] }");
        s.AppendLine("        }");
        s.AppendLine("        [void]$lista.Add([pscustomobject]@{ name = $n; type = $t; required = $req;");
        s.AppendLine("          help = " + Comillas("$h") + ".Trim() })");
        s.AppendLine("      }");
        s.AppendLine("    }");
        s.AppendLine("    [pscustomobject]@{");
        s.AppendLine("      file = [IO.Path]::GetFileName($ruta); ok = $true;");
        // The values are wrapped in double-quoted strings so they always turn into strings. When
        // the script has no help, they become empty strings, and Anadir then uses SIN_DESCRIPCION.
        s.AppendLine("      synopsis = " + Comillas("$($ayuda.Synopsis)") + ".Trim();");
        s.AppendLine("      description = " + Comillas("$($ayuda.Description)") + ".Trim();");
        s.AppendLine("      params = @($lista.ToArray())");
        s.AppendLine("    } | ConvertTo-Json -Compress -Depth 6");
        s.AppendLine("  } catch {");
        s.AppendLine("    [pscustomobject]@{ file = [IO.Path]::GetFileName($ruta); ok = $false;");
        s.AppendLine("      error = " + Comillas("$($_.Exception.Message)") + " } | ConvertTo-Json -Compress -Depth 6");
        s.AppendLine("  }");
        s.AppendLine("}");
        return s.ToString();
    }

    static string Comillas(string dentro)
    {
        // Character 0x22 is the double quote, so PowerShell expands the $ expressions inside the
        // resulting string.
        var c = Convert.ToChar(0x22).ToString();
        return c + dentro + c;
    }
}
