using System;
using System.Collections.Generic;
// ENUMERACIÓN COM
//
// Lo que sale de recorrer las raíces: las entradas leídas y, por su nombre,
// las raíces que no se dejaron leer.
namespace Golem
{
    public class EnumeracionCom
    {
        public List<EntradaCom> Entradas { get; set; }
        public List<string> Ilegibles { get; set; }
        public EnumeracionCom()
        {
            Entradas = new List<EntradaCom>();
            Ilegibles = new List<string>();
        }
    }
}
