using System.Diagnostics;

namespace Golem;

/// <summary>El programa que abre el tunel rapido de Cloudflare: donde esta y como se lanza.</summary>
public interface ICloudflared
{
    /// <summary>Su nombre de fichero, para los mensajes.</summary>
    string Nombre { get; }

    /// <summary>Donde esta, o null si no esta en esta maquina.</summary>
    string Ruta();

    /// <summary>Lo lanza apuntando a <c>http://127.0.0.1:puerto</c>, con stdout y stderr redirigidos.</summary>
    Process Lanzar(string ruta, int puerto);
}
