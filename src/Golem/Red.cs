using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Golem {
    // LAS DIRECCIONES DE ESTA MAQUINA
    public static class Red {

        // las IPv4 de las interfaces levantadas, sin la de bucle ni las que Windows se inventa
        // (169.254.x.x). Si no se pueden leer, ninguna
        public static List<string> Direcciones() {
            List<string> direcciones = new List<string>();
            try {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses) {
                        IPAddress ip = u.Address;
                        if (ip.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ip)) continue;
                        byte[] b = ip.GetAddressBytes();
                        if (b[0] == 169 && b[1] == 254) continue;
                        string texto = ip.ToString();
                        if (!direcciones.Contains(texto)) direcciones.Add(texto);
                    }
                }
            }
            catch (Exception e) {
                Console.Error.WriteLine("[RED] " + Textos.Activa().T("diag.interfaces", e.Message));
            }
            return direcciones;
        }
    }
}
