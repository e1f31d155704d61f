using System;
using Microsoft.Win32;
// RAÍZ DE REGISTRO COM
//
// Dónde se buscan las clases: una colmena, una vista (32/64) y el camino a
// su CLSID. El ámbito (machine | user) pasa tal cual a cada entrada.
namespace Golem
{
    public class RaizCom
    {
        public RegistryHive Colmena { get; set; }
        public int Vista { get; set; }
        public string Camino { get; set; }
        public string Ambito { get; set; }
        public RaizCom(RegistryHive colmena, int vista, string camino, string ambito)
        {
            Colmena = colmena;
            Vista = vista;
            Camino = camino;
            Ambito = ambito;
        }
        // El nombre con que la raíz sale en la lista de ilegibles, por
        // ejemplo "HKLM\SOFTWARE\Classes\CLSID (64)".
        public string Nombre()
        {
            string colmena;
            if (Colmena == RegistryHive.LocalMachine)
            {
                colmena = "HKLM";
            }
            else if (Colmena == RegistryHive.CurrentUser)
            {
                colmena = "HKCU";
            }
            else
            {
                colmena = Colmena.ToString();
            }
            return colmena + "\\" + Camino + " (" + Vista + ")";
        }
    }
}
