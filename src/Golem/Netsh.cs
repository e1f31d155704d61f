using System;
using System.Diagnostics;
using System.IO;

namespace Golem;

/// <summary>netsh de Windows, para las reglas del cortafuegos (<c>netsh advfirewall firewall …</c>).</summary>
public class Netsh
{
    /// <summary>Lo que se le deja tardar a cada orden.</summary>
    public const int SEGUNDOS = 15;

    /// <summary>Donde esta netsh.exe, o null si esta maquina no lo tiene.</summary>
    public string Ruta()
    {
        string sistema = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe");
        if (Environment.GetFolderPath(Environment.SpecialFolder.System).Length > 0 && File.Exists(sistema)) return sistema;
        foreach (string carpeta in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (carpeta.Length == 0) continue;
            try
            {
                string ruta = Path.Combine(carpeta.Trim('"'), "netsh.exe");
                if (File.Exists(ruta)) return ruta;
            }
            catch (Exception) { }
        }
        return null;
    }

    /// <summary><c>netsh advfirewall firewall</c> con lo que siga. Devuelve su codigo de salida y deja lo que dijo en <paramref name="salida"/>.</summary>
    public int Firewall(out string salida, params string[] argumentos)
    {
        ProcessStartInfo psi = new ProcessStartInfo(Ruta() ?? "netsh.exe");
        psi.ArgumentList.Add("advfirewall");
        psi.ArgumentList.Add("firewall");
        foreach (string a in argumentos) psi.ArgumentList.Add(a);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using (Process p = Process.Start(psi))
        {
            var error = p.StandardError.ReadToEndAsync();
            salida = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(SEGUNDOS * 1000))
            {
                try { p.Kill(true); } catch (Exception) { }
                salida += " (timeout)";
                return -1;
            }
            salida = (salida + error.Result).Trim();
            return p.ExitCode;
        }
    }
}
