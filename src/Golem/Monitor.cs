namespace Golem;

/// <summary>
/// Un monitor del escritorio, como lo cuenta <see cref="Pantalla.Monitores"/>: donde esta, su DPI y si
/// de verdad hay algo conectado detras (una sesion RDP desconectada deja el monitor sin nadie que pinte).
/// </summary>
public class Monitor {
    /// <summary>El nombre del dispositivo, <c>\\.\DISPLAY1</c>.</summary>
    public string Nombre { get; set; }
    // El rectangulo en coordenadas del escritorio virtual: el principal empieza en 0,0 y los otros
    // pueden quedar en negativo.
    public int Izquierda { get; set; }
    public int Arriba { get; set; }
    public int Ancho { get; set; }
    public int Alto { get; set; }
    public bool Principal { get; set; }
    public int DpiX { get; set; }
    public int DpiY { get; set; }
    /// <summary>Sin dispositivo activo detras: lo que se capture ahi sale negro.</summary>
    public bool Desconectado { get; set; }

    public Monitor() { Nombre = ""; DpiX = 96; DpiY = 96; }
}
