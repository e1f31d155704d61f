namespace Golem
{
    /// <summary>
    /// El estado actual de un servicio, tal como lo da Servicios.Estado.
    /// </summary>
    public class EstadoDeServicios : IEstadoDeServicios
    {
        /// <summary>
        /// Passes through whatever Servicios.Estado gives. Pendientes treats null as an unknown
        /// state and stops counting that service as stopped.
        /// </summary>
        public string Estado(string nombre)
        {
            return Servicios.Estado(nombre);
        }
    }
}
