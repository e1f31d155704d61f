using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem;

/// <summary>Lo que se sabe de la sesion anterior en el momento de decidir si volverla a abrir. El motivo de que no se use se explica entero en <see cref="Explicacion(Conexion)"/>.</summary>
public class Sondeo
{
    /// <summary>Si la sesion anterior sigue respondiendo.</summary>
    public bool Viva { get; set; }

    /// <summary>Por que no se ha podido volver a hablar con ella.</summary>
    public string Motivo { get; set; }

    public Sondeo()
    {
        // A fresh probe counts as a dead session with an empty reason, so PorElToken is false
        // until Motivo is set.
        Viva = false;
        Motivo = "";
    }

    /// <summary>Si el rechazo ha sido por el token (un 401).</summary>
    public bool PorElToken()
    {
        // A null Motivo counts as an empty string, so this returns false instead of throwing. Any
        // text holding "401", anywhere in it, counts as a token rejection.
        return (Motivo ?? "").Contains("401");
    }

    /// <summary>El motivo explicado sin la jerga del protocolo.</summary>
    public string Explicacion()
    {
        return Explicacion(null);
    }

    public string Explicacion(Conexion conexion)
    {
        // Only a token rejection with a guardian on the given connection gets this message. A null
        // connection, or one with no guardian, falls through to the plain token message.
        if (PorElToken() && conexion != null && conexion.Guardian != null)
        {
            return "401: the guardian closed this session (idle timeout, handed over to a technician who was waiting, or another connection from this computer knocked on the same server and took it over)";
        }
        if (PorElToken())
        {
            return "401: the token of the previous connection is no longer valid, so that agent restarted with a different one";
        }
        // Anything that is not a 401 ends up here, with Motivo appended unchanged. With the
        // defaults from the constructor the text ends after the colon.
        return "the previous agent does not answer: " + Motivo;
    }
}

/// <summary>Una llamada al dispositivo que todavia no ha vuelto.</summary>
public class LlamadaEnVuelo
{
    public string Id { get; set; }

    public string Alias { get; set; }

    public string Tool { get; set; }

    public DateTimeOffset Desde { get; set; }

    /// <summary>
    /// The pending reply; the call stays in flight until this task completes.
    /// </summary>
    public Task<JsonNode> Tarea { get; set; }

    public LlamadaEnVuelo() { }
}

/// <summary>
/// Lo que hay que recordar de una llamada al guardian que se ha ido por no ver todavia la maquina al otro lado.
/// </summary>
public class EsperaDeConexion
{
    /// <summary>
    /// Starts at 60 for each new wait.
    /// </summary>
    public int SegundosHastaElSiguiente { get; set; } = 60;

    public string CallId { get; set; }

    public string Puerta { get; set; }

    public string Alias { get; set; }

    public JsonObject Args { get; set; }

    public DateTimeOffset PrimerToque { get; set; }

    public DateTimeOffset UltimoToque { get; set; }

    public DateTimeOffset UltimaRespuesta { get; set; }

    public int Toques { get; set; }

    public bool EnCurso { get; set; }

    public EsperaDeConexion() { }
}

/// <summary>Lo que hay que decir cuando se le vuelve a dar un toque a un guardian que todavia no ha visto la maquina.</summary>
public class InformeDelToque
{
    public bool Ocupado { get; set; }

    public bool OcupadoSinDetalle { get; set; }

    public bool EnCurso { get; set; }

    public bool Espera { get; set; }

    public InformeDelToque() { }
}

/// <summary>Lo que se ha hecho para cerrar una sesion: cuantas se han dado por acabadas y los datos del cierre de la ultima.</summary>
public class Retirada
{
    public int Quitadas { get; set; }

    /// <summary>
    /// Holds the closing data of the last session removed, as the class summary says.
    /// </summary>
    public CierreDelGuardian Cierre { get; set; }

    public Retirada() { }
}
