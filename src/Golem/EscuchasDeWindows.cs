using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;

namespace Golem;

/// <summary>
/// Las escuchas TCP del sistema, las mismas que da <c>netstat -ano</c> en estado LISTENING. Si no se
/// pueden leer, no hay ninguna: el arranque ya dira si el puerto estaba ocupado al no poder escuchar.
/// </summary>
public class EscuchasDeWindows : IEscuchas
{
    public ISet<int> Ocupados()
    {
        HashSet<int> puertos = new HashSet<int>();
        try
        {
            foreach (IPEndPoint punto in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                puertos.Add(punto.Port);
        }
        catch (Exception) { }
        return puertos;
    }
}
