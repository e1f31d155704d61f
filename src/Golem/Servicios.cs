using System;
using System.ServiceProcess;

namespace Golem;

/// <summary>Los servicios de Windows, por el administrador de servicios.</summary>
public static class Servicios
{
    /// <summary>Lo que se espera a que un servicio llegue al estado pedido.</summary>
    public const int SEGUNDOS = 30;

    /// <summary>
    /// "Running", "Stopped", "StartPending"…, o null si el servicio no existe o no se puede leer.
    /// Nunca lanza: lo leen el reloj y los pendientes sin red debajo.
    /// </summary>
    public static string Estado(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return null;
        try
        {
            using (ServiceController s = new ServiceController(nombre.Trim()))
            {
                return s.Status.ToString();
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Arranca ("start") o para ("stop") el servicio y espera a que llegue, hasta <see cref="SEGUNDOS"/>.
    /// Devuelve el estado en que quedo. Lanza si el servicio no existe o no se deja.
    /// </summary>
    public static string Operar(string nombre, string accion)
    {
        using (ServiceController s = new ServiceController(nombre.Trim()))
        {
            ServiceControllerStatus meta;
            if (accion == "start")
            {
                meta = ServiceControllerStatus.Running;
                if (s.Status != meta) s.Start();
            }
            else if (accion == "stop")
            {
                meta = ServiceControllerStatus.Stopped;
                if (s.Status != meta) s.Stop();
            }
            else
            {
                throw new ArgumentException("accion: 'start' o 'stop', no '" + accion + "'", "accion");
            }
            try { s.WaitForStatus(meta, TimeSpan.FromSeconds(SEGUNDOS)); }
            catch (System.ServiceProcess.TimeoutException) { }
            s.Refresh();
            return s.Status.ToString();
        }
    }
}
