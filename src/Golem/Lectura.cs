using System.Collections.Generic;

namespace Golem;

/// <summary>
/// Lo que devuelve una lectura acotada.
///
/// Siempre lleva el desplazamiento de la siguiente: un fichero que no cabe se lee
/// por partes y cada llamada dice dónde seguir, en vez de recortarlo en silencio y
/// dejar al modelo atado a esa ventana para siempre.
/// </summary>
public class Lectura
{
    /// <summary>
    /// Lineas stays null for Rango results; only Cola fills it.
    /// </summary>
    public string Texto { get; set; }
    public string Codificacion { get; set; }
    public long Desplazamiento { get; set; }
    public int BytesLeidos { get; set; }
    public long Tamano { get; set; }
    public bool Truncado { get; set; }
    public long SiguienteDesplazamiento { get; set; }
    public List<string> Lineas { get; set; }

    public Lectura()
    {
        Texto = "";
        Codificacion = Codificaciones.UTF8;
    }
}
