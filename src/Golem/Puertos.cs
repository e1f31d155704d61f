using System.Collections.Generic;

namespace Golem;

/// <summary>
/// Elige el puerto del agente: el pedido si esta libre; si no, y no se pidio a mano, el primero libre
/// de los que le siguen. Con --port el usuario ha dicho cual quiere, y no se le cambia.
/// </summary>
public class Puertos
{
    /// <summary>Cuantos puertos tras el pedido se prueban antes de rendirse.</summary>
    public const int SIGUIENTES = 10;

    private IEscuchas _escuchas;

    public Puertos(IEscuchas escuchas)
    {
        _escuchas = escuchas;
    }

    public ResultadoDePuerto Elegir(int pedido, bool aMano)
    {
        Textos textos = Textos.Activa();
        ResultadoDePuerto r = new ResultadoDePuerto();
        r.Pedido = pedido;
        ISet<int> ocupados = _escuchas.Ocupados();
        if (!ocupados.Contains(pedido))
        {
            r.Puerto = pedido;
            return r;
        }
        if (aMano)
        {
            r.Error = textos.T("puertos.ocupado_a_mano", pedido);
            r.Recuperacion = textos.T("puertos.ocupado_a_mano_salida", pedido);
            return r;
        }
        for (int otro = pedido + 1; otro <= pedido + SIGUIENTES && otro <= 65535; otro++)
        {
            if (ocupados.Contains(otro)) continue;
            r.Puerto = otro;
            r.Movido = true;
            return r;
        }
        r.Error = textos.T("puertos.sin_hueco", pedido, SIGUIENTES);
        r.Recuperacion = textos.T("puertos.sin_hueco_salida");
        return r;
    }
}
