using System;
// ENTRADA DE REGISTRO COM
//
// Una clase con uno de sus servidores (InprocServer32 o LocalServer32), tal
// como la deja RegistroCom al recorrer una raíz: los valores crudos del
// registro, sin tocar el disco.
namespace Golem
{
    public class EntradaCom
    {
        // inproc | local
        public string TipoServidor { get; set; }
        // el valor por defecto sin expandir y expandido
        public string Servidor { get; set; }
        public string ServidorExpandido { get; set; }
        public string CodeBase { get; set; }
        public string Ensamblado { get; set; }
        public string ThreadingModel { get; set; }
        // de dónde sale la ruta: CodeBase | default
        public string Donde { get; set; }
        public string Clsid { get; set; }
        // la vista del registro: 32 | 64
        public int Vista { get; set; }
        // machine | user
        public string Ambito { get; set; }
        public string Descripcion { get; set; }
        public string ProgId { get; set; }
        public string ProgIdSinVersion { get; set; }
        // null cuando la clase no lo tiene
        public string TypeLib { get; set; }
        public EntradaCom()
        {
            TipoServidor = "";
            Servidor = "";
            ServidorExpandido = "";
            CodeBase = "";
            Ensamblado = "";
            ThreadingModel = "";
            Donde = "default";
            Clsid = "";
            Ambito = "";
            Descripcion = "";
            ProgId = "";
            ProgIdSinVersion = "";
            TypeLib = null;
        }
    }
}
