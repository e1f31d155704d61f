namespace Golem;

/// <summary>Un toque a una ranura del portal que sigue en camino: desde cuando, y la tarea que lo lleva.
/// La siguiente llamada con los mismos digitos espera esta misma tarea en vez de tocar otra vez.</summary>
public class ToqueEnCurso
{
    public DateTimeOffset Desde { get; set; }

    public Task<ToqueDelTecnico> Tarea { get; set; }

    public ToqueEnCurso() { }
}
