using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Golem;

/// <summary>
/// Lo que PowerShell deja en stderr, en limpio. powershell.exe con la salida redirigida escribe sus
/// errores en CLIXML (<c>#&lt; CLIXML</c> y luego XML con los registros); pwsh los escribe en texto
/// con el cuadro de "Line |". De los dos se saca el texto, la linea del error y su mensaje.
/// </summary>
public static class Clixml
{
    public const string CABECERA = "#< CLIXML";

    private static readonly Regex Error = new Regex("<S S=\"Error\">(.*?)</S>", RegexOptions.Singleline);
    private static readonly Regex Escape = new Regex("_x([0-9A-Fa-f]{4})_");
    // "At line:3 char:1" de powershell.exe, o "   3 |  Get-Item ..." del cuadro de pwsh.
    private static readonly Regex Linea = new Regex(@"(?:At line:|^\s*)(\d+)(?: char:| \|)", RegexOptions.Multiline);

    public static Diagnostico Diagnosticar(string stderr)
    {
        Diagnostico d = new Diagnostico();
        string texto = stderr ?? "";
        if (texto.TrimStart().StartsWith(CABECERA, StringComparison.Ordinal))
        {
            StringBuilder sb = new StringBuilder();
            foreach (Match m in Error.Matches(texto))
            {
                // _x000D__x000A_ y compañia son los caracteres que el XML no deja escribir tal cual.
                string trozo = Escape.Replace(m.Groups[1].Value, x => ((char)Convert.ToInt32(x.Groups[1].Value, 16)).ToString());
                sb.Append(WebUtility.HtmlDecode(trozo));
            }
            texto = sb.ToString();
        }
        d.Stderr = texto;
        if (texto.Trim().Length == 0) return d;

        d.Como = "error";
        Match linea = Linea.Match(texto);
        if (linea.Success) d.Linea = int.Parse(linea.Groups[1].Value);
        d.Mensaje = Mensaje(texto);
        return d;
    }

    /// <summary>
    /// El mensaje del primer error: en el cuadro de pwsh, la linea de "|" que va tras la de las
    /// tildes; si no, la primera linea que no es de posicion ni de adorno.
    /// </summary>
    private static string Mensaje(string texto)
    {
        List<string> lineas = new List<string>(texto.Replace("\r", "").Split('\n'));
        for (int i = 0; i < lineas.Count; i++)
        {
            string l = lineas[i].Trim();
            if (l.StartsWith("|") && l.TrimStart('|', ' ').StartsWith("~") && i + 1 < lineas.Count)
                return lineas[i + 1].Trim().TrimStart('|').Trim();
        }
        foreach (string crudo in lineas)
        {
            string l = crudo.Trim();
            if (l.Length == 0 || l.StartsWith("At line:") || l.StartsWith("+") || l.StartsWith("Line |")) continue;
            return l;
        }
        return "";
    }
}
