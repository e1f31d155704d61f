using System.Collections.Concurrent;
using System.Text;

namespace Talvivio.Mcp.Server;

/// <summary>
/// Transporte stdio: una linea JSON-RPC por mensaje en stdin, una por respuesta en stdout.
/// stdout es el cable: nada mas escribe alli, los logs van a stderr.
///
/// Cada peticion se atiende en su propia tarea (una tool puede tardar mientras otras
/// llegan); las escrituras en stdout van de una en una. Las notificaciones del servidor
/// (tools/list_changed) salen por el mismo cable.
/// </summary>
public class StdioTransport
{
    private readonly McpServer _server;
    private readonly TextReader _entrada;
    private readonly TextWriter _salida;
    private readonly SemaphoreSlim _escritura = new(1, 1);

    public StdioTransport(McpServer servidor)
        : this(servidor,
               new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false)),
               new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\n" })
    {
    }

    public StdioTransport(McpServer servidor, TextReader entrada, TextWriter salida)
    {
        _server = servidor ?? throw new ArgumentNullException(nameof(servidor));
        _entrada = entrada;
        _salida = salida;
    }

    /// <summary>
    /// Bloquea hasta que stdin se acaba (vuelve normal, tras contestar lo que estaba en curso)
    /// o hasta que se cancela ct (OperationCanceledException).
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var enCurso = new ConcurrentDictionary<Task, bool>();
        Func<string, Task> aviso = EscribirAsync;
        _server.Aviso = aviso;
        try
        {
            while (true)
            {
                // The read itself cannot be cancelled; the wait around it can.
                string linea = await _entrada.ReadLineAsync().WaitAsync(ct);
                if (linea == null)
                {
                    break;
                }

                if (string.IsNullOrWhiteSpace(linea))
                {
                    continue;
                }

                Task tarea = Task.Run(() => AtenderAsync(linea, ct));
                enCurso[tarea] = true;
                _ = tarea.ContinueWith(t => enCurso.TryRemove(t, out _), TaskScheduler.Default);
            }

            await Task.WhenAll(enCurso.Keys).WaitAsync(ct);
        }
        finally
        {
            if (_server.Aviso == aviso)
            {
                _server.Aviso = null;
            }
        }
    }

    private async Task AtenderAsync(string linea, CancellationToken ct)
    {
        string respuesta = await _server.ProcessLineAsync(linea, ct);
        if (!string.IsNullOrEmpty(respuesta))
        {
            await EscribirAsync(respuesta);
        }
    }

    private async Task EscribirAsync(string linea)
    {
        await _escritura.WaitAsync();
        try
        {
            await _salida.WriteLineAsync(linea);
            await _salida.FlushAsync();
        }
        finally
        {
            _escritura.Release();
        }
    }
}
