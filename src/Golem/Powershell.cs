using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Golem;

/// <summary>
/// El PowerShell con el que corre todo lo del agente: powershell.exe, o pwsh si se pidio con --pwsh
/// y esta en esta maquina. Prepara el proceso; lanzarlo y vigilarlo es cosa de Trabajos.
/// </summary>
public class Powershell
{
    /// <summary>
    /// Por encima de este largo (ya en base64) el guion va a un fichero: la linea de ordenes de
    /// Windows no pasa de 32767 caracteres.
    /// </summary>
    public const int LARGO_EN_LINEA = 8000;

    private int _maxBytes;
    private string _interprete;

    /// <param name="kb">El tope de la salida que se queda a la vista, por flujo, en KB.</param>
    /// <param name="pwsh">pwsh en vez de powershell.exe, si lo hay.</param>
    public Powershell(int kb, bool pwsh)
    {
        _maxBytes = kb * 1024;
        _interprete = pwsh && Buscar("pwsh") != null ? "pwsh" : "powershell.exe";
    }

    /// <summary>El tope de lo que se queda a la vista de cada flujo, en bytes.</summary>
    public int MaxBytes { get { return _maxBytes; } }

    /// <summary>El nombre del interprete, tal como lo enseña el banner.</summary>
    public string Interprete { get { return _interprete; } }

    /// <summary>Donde van las salidas enteras de los trabajos (job-xxxxxxxx.txt) y los guiones largos.</summary>
    public static string CarpetaDeVolcados()
    {
        string carpeta = Path.Combine(Path.GetTempPath(), "golem-jobs");
        Directory.CreateDirectory(carpeta);
        return carpeta;
    }

    /// <summary>El proceso listo para lanzar, con los tres flujos redirigidos. Un guion largo va a
    /// un fichero, que se devuelve en <paramref name="guion"/> para borrarlo al acabar.</summary>
    /// <exception cref="ArranqueFallido">Si el interprete no esta en esta maquina.</exception>
    public ProcessStartInfo Preparar(string script, string cwd, out string guion)
    {
        guion = null;
        string ruta = Buscar(_interprete);
        if (ruta == null)
        {
            throw new ArranqueFallido(_interprete, $"'{_interprete}' was not found on this machine's PATH.");
        }
        ProcessStartInfo psi = new ProcessStartInfo(ruta);
        foreach (string a in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-OutputFormat", "Text" })
        {
            psi.ArgumentList.Add(a);
        }
        string codificado = Convert.ToBase64String(Encoding.Unicode.GetBytes(script ?? ""));
        if (codificado.Length <= LARGO_EN_LINEA)
        {
            psi.ArgumentList.Add("-EncodedCommand");
            psi.ArgumentList.Add(codificado);
        }
        else
        {
            // Con BOM: powershell.exe lee sin el como ANSI.
            guion = Path.Combine(CarpetaDeVolcados(), "script-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".ps1");
            File.WriteAllText(guion, script, new UTF8Encoding(true));
            psi.ArgumentList.Add("-File");
            psi.ArgumentList.Add(guion);
        }
        psi.WorkingDirectory = cwd ?? "";
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        // pwsh colorea los errores aunque la salida vaya a un tubo; asi llegan en texto llano.
        psi.Environment["NO_COLOR"] = "1";
        return psi;
    }

    /// <summary>Borra el guion en fichero de un trabajo, si lo tuvo. Que no se pueda no es un fallo.</summary>
    public static void BorrarScript(string guion)
    {
        if (string.IsNullOrEmpty(guion)) return;
        try { File.Delete(guion); } catch (Exception) { }
    }

    /// <summary>
    /// Lo corre hasta el final, o hasta <paramref name="segundos"/>, y devuelve lo que dio. Pasado el
    /// plazo, o cancelado, se mata el arbol entero.
    /// </summary>
    public async Task<Ejecucion> EjecutarAsync(string script, string cwd, int segundos, CancellationToken ct)
    {
        Trabajos trabajos = new Trabajos(this, null);
        Encargo encargo = await trabajos.CorrerYEsperarAsync(script, cwd, segundos, ct);
        if (encargo.Motivo == Trabajos.POR_LA_CONEXION)
        {
            // Aqui no queda nadie para recogerlo despues.
            trabajos.Matar(encargo.Job);
            await Task.WhenAny(encargo.Job.Vaciado.Task, Task.Delay(TimeSpan.FromSeconds(5)));
        }
        Ejecucion fruto = encargo.Job.AEjecucion();
        fruto.TiempoAgotado = encargo.Motivo == Trabajos.POR_EL_PLAZO;
        fruto.SalidaPerdida = !encargo.Job.Vaciado.Task.IsCompleted;
        // El volcado entero solo se guarda si hace falta para leer lo que no cupo a la vista.
        if (!fruto.Truncado && encargo.Job.Vaciado.Task.IsCompleted)
        {
            try { File.Delete(encargo.Job.Salida); } catch (Exception) { }
        }
        return fruto;
    }

    /// <summary>La ruta entera de un programa: tal cual si ya lo es, o el primero del PATH.</summary>
    private static string Buscar(string programa)
    {
        if (Path.IsPathFullyQualified(programa)) return File.Exists(programa) ? programa : null;
        string[] nombres = OperatingSystem.IsWindows() && !programa.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? new[] { programa + ".exe" } : new[] { programa };
        foreach (string carpeta in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            foreach (string nombre in nombres)
            {
                try
                {
                    string ruta = Path.Combine(carpeta.Trim('"'), nombre);
                    if (carpeta.Length > 0 && File.Exists(ruta)) return ruta;
                }
                catch (Exception) { }
            }
        }
        return null;
    }
}
