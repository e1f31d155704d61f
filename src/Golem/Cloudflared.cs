using System;
using System.Diagnostics;
using System.IO;

namespace Golem;

/// <summary>cloudflared de verdad: junto a golem.exe, o en el PATH.</summary>
public class Cloudflared : ICloudflared
{
    public string Nombre { get { return OperatingSystem.IsWindows() ? "cloudflared.exe" : "cloudflared"; } }

    public string Ruta()
    {
        string junto = Path.Combine(Arranque.CarpetaDelExe(), Nombre);
        if (File.Exists(junto)) return junto;
        foreach (string carpeta in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (carpeta.Length == 0) continue;
            try
            {
                string ruta = Path.Combine(carpeta.Trim('"'), Nombre);
                if (File.Exists(ruta)) return ruta;
            }
            catch (Exception) { }
        }
        return null;
    }

    public Process Lanzar(string ruta, int puerto)
    {
        ProcessStartInfo psi = new ProcessStartInfo(ruta);
        psi.ArgumentList.Add("tunnel");
        psi.ArgumentList.Add("--no-autoupdate");
        psi.ArgumentList.Add("--url");
        psi.ArgumentList.Add("http://127.0.0.1:" + puerto);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        return Process.Start(psi);
    }
}
