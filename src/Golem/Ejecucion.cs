namespace Golem;

/// <summary>La foto de un PowerShell: lo que dijo, como acabo y cuanto tardo.</summary>
public class Ejecucion
{
    public int ExitCode { get; set; }
    public string Cwd { get; set; }
    /// <summary>Lo que se quedo a la vista de cada flujo, hasta el tope.</summary>
    public string Stdout { get; set; }
    public string Stderr { get; set; }
    public int StdoutBytes { get; set; }
    public int StderrBytes { get; set; }
    /// <summary>Si la vista se corto: lo entero esta en <see cref="RutaCompleta"/>.</summary>
    public bool Truncado { get; set; }
    /// <summary>Por que termino: "killed" si se le mato, "error" si PowerShell dejo un error, null si no.</summary>
    public string TerminadoPor { get; set; }
    /// <summary>La linea del guion donde salto el primer error; 0 si no se sabe.</summary>
    public int LineaDeError { get; set; }
    public string MensajeDeError { get; set; }
    public string RutaCompleta { get; set; }
    public long DuracionMs { get; set; }
    public bool TiempoAgotado { get; set; }
    /// <summary>Si no se llego a leer su salida hasta el final.</summary>
    public bool SalidaPerdida { get; set; }

    public Ejecucion()
    {
        Stdout = "";
        Stderr = "";
    }
}
