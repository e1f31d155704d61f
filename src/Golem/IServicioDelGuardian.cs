namespace Golem
{
    /// <summary>
    /// El servicio de Windows del guardián visto desde el instalador: saber si
    /// está y en qué estado, crearlo, arrancarlo, pararlo y borrarlo.
    /// <see cref="ServicioDeWindowsDelGuardian"/> lo hace con el administrador de
    /// servicios; una prueba pone otro en su lugar.
    /// </summary>
    public interface IServicioDelGuardian
    {
        /// <summary>Si el servicio está registrado.</summary>
        bool Existe();

        /// <summary>El nombre de su estado ("Running", "Stopped"...), o null si no está.</summary>
        string Estado();

        /// <summary>Lo registra para que arranque <paramref name="rutaDelExe"/>. null, o el motivo del fallo.</summary>
        string Crear(string rutaDelExe);

        /// <summary>null solo si queda en marcha; si no, el motivo.</summary>
        string Arrancar();

        /// <summary>null, o el motivo del fallo.</summary>
        string Parar();

        /// <summary>null, o el motivo del fallo.</summary>
        string Borrar();
    }
}
