using System;
using System.IO;
using System.Reflection.PortableExecutable;
// CABECERA PE
//
// Lo que el estado COM necesita de un binario: si es un PE, si es .NET y
// de cuántos bits es (PE32 = 32, PE32+ = 64). Se lee con el lector PE del
// marco, sin cargar el fichero.
namespace Golem
{
    public class Pe
    {
        public bool Valido { get; set; }
        public bool EsDotNet { get; set; }
        public int Bits { get; set; }
        // Un fichero que no es PE, o que no se deja leer, da Valido = false.
        public static Pe Leer(string ruta)
        {
            Pe resultado = new Pe();
            try
            {
                using (FileStream flujo = File.OpenRead(ruta))
                using (PEReader lector = new PEReader(flujo))
                {
                    PEHeaders cabeceras = lector.PEHeaders;
                    if (cabeceras.PEHeader == null)
                    {
                        return resultado;
                    }
                    resultado.Valido = true;
                    // la cabecera CLI solo la lleva un ensamblado .NET
                    resultado.EsDotNet = cabeceras.CorHeader != null;
                    resultado.Bits = cabeceras.PEHeader.Magic == PEMagic.PE32Plus ? 64 : 32;
                }
            }
            catch (Exception)
            {
                // no es un PE: queda sin validar
            }
            return resultado;
        }
    }
}
