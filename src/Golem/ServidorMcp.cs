/*
 * Holds one MCP server entry: alias, command, arguments, environment and working folder. It can
 * produce a one-line summary that lists environment variable names but never their values.
 */
using System;
using System.Collections.Generic;

namespace Golem;

public class ServidorMcp
{                                  
    public string Alias { get; set; }
    public string Command { get; set; }
    public List<string> Args { get; set; }
    public Dictionary<string, string> Env { get; set; }
    public string Cwd { get; set; }

    public ServidorMcp()
    {                                               
        Alias = "";
        Command = "";
        Args = new List<string>();
        // Environment keys are compared regardless of case, so keys that differ only in case share
        // one entry.
        Env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Cwd = "";
    }

    public string Resumen()
    {
        // For example, alias "a", command "node", two arguments and keys PATH and Home give "a ->
        // node (2 arg) env: Home, PATH".
        var s = Alias + " -> " + Command;
        if (Args.Count > 0)
        {
            s = s + " (" + Args.Count + " arg)";
        }
        if (Env.Count > 0)
        {
            var claves = new List<string>();
            foreach (var kv in Env)
            {
                claves.Add(kv.Key);
            }
            claves.Sort(StringComparer.OrdinalIgnoreCase);
            s = s + " env: " + string.Join(", ", claves);
        }
        return s;
    }                                                                
}
