namespace Golem;

/// <summary>Que paso con la regla del cortafuegos para el puerto del agente.</summary>
public class ResultadoDeCortafuegos
{
    /// <summary>Lo que se decidio: "loopback", "creada", "sin_netsh", "sin_permiso" o "netsh_fallo".</summary>
    public string Decision { get; set; }
    /// <summary>Si Golem creo la regla (y la borrara al salir).</summary>
    public bool Creada { get; set; }
    /// <summary>La regla, con su nombre.</summary>
    public string Regla { get; set; }
    /// <summary>La frase para el banner y host_info.</summary>
    public string Nota { get; set; }
    /// <summary>Reglas llamadas "Golem" que no son de Golem: las crea Windows al preguntar.</summary>
    public int Ajenas { get; set; }
}
