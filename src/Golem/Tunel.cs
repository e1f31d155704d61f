using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Golem;

/// <summary>
/// El tunel rapido de Cloudflare: cloudflared apuntando al puerto del agente, y la URL
/// https://….trycloudflare.com que da en su salida. Vive lo que viva cloudflared.
/// </summary>
public class Tunel
{
    /// <summary>De donde se descarga cloudflared.</summary>
    public const string DESCARGA = "https://developers.cloudflare.com/cloudflare-one/connections/connect-networks/downloads/";

    private static readonly Regex Url = new Regex(@"https://[a-z0-9-]+\.trycloudflare\.com");

    private ICloudflared _cloudflared;
    private Auditoria _log;
    private Process _proceso;
    private volatile bool _parado;

    public Tunel(ICloudflared cloudflared, Auditoria log)
    {
        _cloudflared = cloudflared;
        _log = log;
    }

    public ResultadoDeTunel Abrir(int puerto, int segundos)
    {
        return Abrir(puerto, segundos, Textos.Activa());
    }

    /// <summary>Lanza cloudflared y espera su URL hasta <paramref name="segundos"/>. Si no la da, lo mata.</summary>
    public ResultadoDeTunel Abrir(int puerto, int segundos, Textos textos)
    {
        ResultadoDeTunel r = new ResultadoDeTunel();
        string nombre = _cloudflared.Nombre;
        string ruta = _cloudflared.Ruta();
        if (ruta == null)
        {
            r.Error = textos.T("tunel.sin_cloudflared", nombre, Arranque.CarpetaDelExe());
            r.Recuperacion = textos.T("tunel.sin_cloudflared_salida", DESCARGA);
            return r;
        }
        Process proceso;
        try
        {
            proceso = _cloudflared.Lanzar(ruta, puerto);
        }
        catch (Exception e)
        {
            r.Error = textos.T("tunel.no_arranca", nombre, e.Message);
            r.Recuperacion = textos.T("tunel.no_arranca_salida");
            return r;
        }

        // cloudflared lo cuenta todo por stderr; se mira tambien stdout por si acaso.
        TaskCompletionSource<string> url = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        ConcurrentQueue<string> dijo = new ConcurrentQueue<string>();
        DataReceivedEventHandler leer = (emisor, e) =>
        {
            if (e.Data == null) return;
            dijo.Enqueue(e.Data.Trim());
            while (dijo.Count > 3) dijo.TryDequeue(out _);
            // 429 es el "demasiados"; 1015 es el mismo limite puesto a la IP publica.
            if (e.Data.Contains("429") || e.Data.Contains("1015"))
            {
                r.Limitado = true;
                r.PorIp = r.PorIp || e.Data.Contains("1015");
                r.Motivo = e.Data.Trim();
            }
            Match m = Url.Match(e.Data);
            if (m.Success) url.TrySetResult(m.Value);
        };
        proceso.OutputDataReceived += leer;
        proceso.ErrorDataReceived += leer;
        proceso.BeginOutputReadLine();
        proceso.BeginErrorReadLine();

        Task fin = proceso.WaitForExitAsync();
        Task gana = Task.WhenAny(url.Task, fin, Task.Delay(TimeSpan.FromSeconds(segundos))).GetAwaiter().GetResult();
        if (gana == url.Task)
        {
            _proceso = proceso;
            r.Url = url.Task.Result;
            r.Limitado = false;
            if (_log != null) _log.Nota("tunel abierto: " + r.Url + " (pid " + proceso.Id + ")");
            return r;
        }

        Matar(proceso);
        if (r.Limitado)
        {
            r.Error = textos.T(r.PorIp ? "tunel.limitado" : "tunel.rechazado_429", nombre);
            r.Recuperacion = textos.T(r.PorIp ? "tunel.limitado_salida" : "tunel.rechazado_429_salida");
        }
        else if (gana == fin)
        {
            r.Error = textos.T("tunel.sin_url", nombre);
            if (!dijo.IsEmpty) r.Error += " " + textos.T("tunel.dijo", string.Join(" | ", dijo));
            r.Recuperacion = textos.T("tunel.sin_url_salida", puerto);
        }
        else
        {
            r.Error = textos.T("tunel.plazo", nombre, segundos);
            r.Recuperacion = textos.T("tunel.plazo_salida");
        }
        return r;
    }

    /// <summary>Si cloudflared sigue en marcha.</summary>
    public bool Vivo()
    {
        try { return _proceso != null && !_parado && !_proceso.HasExited; }
        catch (Exception) { return false; }
    }

    /// <summary>Si cloudflared se cae por su cuenta, el agente se apaga: sin tunel nadie le llega.</summary>
    public void Vigilar(Apagado apagado)
    {
        Process proceso = _proceso;
        if (proceso == null) return;
        Task.Run(async () =>
        {
            await proceso.WaitForExitAsync();
            if (_parado) return;
            if (_log != null) _log.Nota("cloudflared termino por su cuenta: sin tunel");
            apagado.Apagar(Textos.Activa().T("apagado.sin_tunel"));
        });
    }

    public void Parar()
    {
        _parado = true;
        if (_proceso != null) Matar(_proceso);
    }

    private static void Matar(Process proceso)
    {
        try { if (!proceso.HasExited) proceso.Kill(true); } catch (Exception) { }
    }
}
