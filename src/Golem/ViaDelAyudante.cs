using System.Text;
using System.Text.Json.Nodes;

namespace Golem;

/// <summary>
/// El camino del guardian a su ayudante del escritorio: el guardian vive en la sesion 0, que no ve el
/// escritorio de nadie, y las tools del escritorio corren en un ayudante arrancado en la sesion del
/// usuario. Se arranca en la primera llamada; <see cref="Soltar"/> lo para, y la siguiente llamada
/// lo vuelve a arrancar.
/// </summary>
public class ViaDelAyudante {

    private readonly ILanzadorDelAyudante _lanzador;
    private readonly Auditoria _log;
    // Una peticion cada vez: el ayudante contesta linea a linea, en orden.
    private readonly SemaphoreSlim _turno = new(1, 1);
    private readonly object _candado = new();
    private IDisposable _ayudante;
    private StreamWriter _escritor;
    private StreamReader _lector;

    public ViaDelAyudante(ILanzadorDelAyudante lanzador, Auditoria log) {
        _lanzador = lanzador;
        _log = log;
    }

    /// <summary>Si hay un ayudante en marcha.</summary>
    public bool Vivo { get { lock (_candado) return _ayudante != null; } }

    /// <summary>
    /// Corre la tool en el ayudante y devuelve su resultado tal cual. Si el ayudante no arranca o se
    /// cae, el fallo <c>ayudante_caido</c>, y la siguiente llamada arranca otro.
    /// </summary>
    public async Task<JsonNode> LlamarAsync(string tool, JsonNode args, CancellationToken ct) {
        await _turno.WaitAsync(ct);
        try {
            StreamWriter escritor;
            StreamReader lector;
            lock (_candado) {
                if (_ayudante == null) Arrancar();
                escritor = _escritor;
                lector = _lector;
            }
            JsonObject peticion = new() { ["tool"] = tool, ["args"] = args?.DeepClone() };
            // ToJsonString escapa lo que no es ASCII: la linea pasa igual por cualquier pagina de codigos.
            await escritor.WriteLineAsync(peticion.ToJsonString());
            await escritor.FlushAsync();
            string linea = await lector.ReadLineAsync(ct);
            if (linea == null) throw new EndOfStreamException("the helper closed its output");
            return JsonNode.Parse(linea);
        } catch (OperationCanceledException) {
            // La respuesta que quedo a medias desordenaria la siguiente: ese ayudante ya no vale.
            Soltar();
            throw;
        } catch (Exception e) {
            Soltar();
            return Fallo.De("ayudante_caido",
                $"The desktop helper in the user's session did not answer '{tool}': {e.Message}",
                "Call again: a new helper is started. If it keeps failing, nobody may be logged on to this machine's desktop.");
        } finally {
            _turno.Release();
        }
    }

    private void Arrancar() {
        IDisposable ayudante = _lanzador.Lanzar(out Stream entrada, out Stream salida);
        _escritor = new StreamWriter(entrada, new UTF8Encoding(false));
        _lector = new StreamReader(salida, new UTF8Encoding(false));
        _ayudante = ayudante;
        Anotar("ayudante del escritorio arrancado");
    }

    /// <summary>Para el ayudante, si lo hay. Vale llamarlo dos veces y desde cualquier hilo; nunca lanza.</summary>
    public void Soltar() {
        IDisposable ayudante;
        StreamWriter escritor;
        StreamReader lector;
        lock (_candado) {
            ayudante = _ayudante; escritor = _escritor; lector = _lector;
            _ayudante = null; _escritor = null; _lector = null;
        }
        if (ayudante == null) return;
        try { escritor.Dispose(); } catch (Exception) { }
        try { lector.Dispose(); } catch (Exception) { }
        try { ayudante.Dispose(); } catch (Exception) { }
        Anotar("ayudante del escritorio soltado");
    }

    private void Anotar(string texto) {
        if (_log == null) return;
        try { _log.Nota(texto); } catch (Exception) { }
    }
}
