namespace Golem;

/// <summary>Lo que <see cref="Clixml.Diagnosticar"/> saca de un stderr de PowerShell.</summary>
public class Diagnostico
{
    /// <summary>El stderr en texto llano.</summary>
    public string Stderr { get; set; } = "";
    /// <summary>"error" si PowerShell dejo algun error; null si no dejo nada.</summary>
    public string Como { get; set; }
    /// <summary>La linea del guion del primer error; 0 si no se sabe.</summary>
    public int Linea { get; set; }
    public string Mensaje { get; set; }
}
