namespace Golem;

/// <summary>A quien se le pregunta como esta un servicio.</summary>
public interface IEstadoDeServicios
{
    /// <summary>Su estado ("Running", "Stopped"…), o null si no existe o no se sabe.</summary>
    string Estado(string nombre);
}
