using System;
using System.Collections.Generic;
using System.IO;

namespace Golem {
    // LO QUE PIDE LA LINEA DE ORDENES: el modo, que es la primera palabra, y las opciones de
    // 'serve'. Lo que sigue a 'guardian' o al fichero de --guardian-cred y --guardian-listen lo lee
    // quien lo usa. El error sale ya en el idioma elegido, que aun no esta fijado cuando se lee
    public class Ajustes {
        public const int PUERTO = 8797;
        public const int MINUTOS_DE_INACTIVIDAD = 30;
        public const int TOPE_DE_HORAS = 4;
        public const int MAX_SALIDA_KB = 64;

        public Modo Modo { get; private set; }
        public EleccionDeIdioma Lengua { get; private set; }
        public string Error { get; private set; }

        public string Host { get; private set; }
        public int Puerto { get; private set; }
        // el puerto lo escribio la persona: si esta ocupado no se busca otro
        public bool PuertoAMano { get; private set; }
        // el que se pidio, cuando se tuvo que escuchar en otro; 0 si no se movio
        public int PuertoMovidoDe { get; private set; }
        public int MinutosDeInactividad { get; private set; }
        public int TopeDeHoras { get; private set; }
        public int MaxSalidaKb { get; private set; }
        public bool Tls { get; private set; }
        public bool Tunel { get; private set; }
        // null: todas las tools
        public List<string> Permitidas { get; private set; }
        public bool SoloLectura { get; private set; }
        public bool ConEventos { get; private set; }
        // vacia: junto al exe
        public string CarpetaMcp { get; private set; }
        public bool Pwsh { get; private set; }

        private Ajustes(EleccionDeIdioma lengua) {
            Lengua = lengua;
            Modo = Modo.Ayuda;
            Host = "0.0.0.0";
            Puerto = PUERTO;
            MinutosDeInactividad = MINUTOS_DE_INACTIVIDAD;
            TopeDeHoras = TOPE_DE_HORAS;
            MaxSalidaKb = MAX_SALIDA_KB;
            Tls = true;
            CarpetaMcp = "";
        }

        // el idioma, de --lang, GOLEM_LANG o el sistema; el proxy solo mira GOLEM_LANG
        public static Ajustes Leer(string[] args, string nombreDelExe) {
            args = args ?? new string[0];
            bool esProxy = args.Length > 0 && args[0] == "proxy";
            return Leer(args, nombreDelExe, Idioma.Elegir(esProxy ? null : args));
        }

        public static Ajustes Leer(string[] args, string nombreDelExe, EleccionDeIdioma lengua) {
            args = args ?? new string[0];
            Ajustes a = new Ajustes(lengua);
            // sin nada, la ayuda
            if (args.Length == 0) return a;
            switch (args[0]) {
            case "serve": a.Modo = Modo.Servir; a.LeerServe(args); break;
            case "proxy":
                a.Modo = Modo.Proxy;
                if (args.Length > 1) a.Error = a.Textos().T("ajustes.proxy_sin_opciones");
                break;
            case "--version": a.Modo = Modo.Version; break;
            case "--help": a.Modo = Modo.Ayuda; break;
            case "--machine-id": a.Modo = Modo.MaquinaId; break;
            case "guardian": a.Modo = Modo.Guardian; break;
            case "--guardian-key": a.Modo = Modo.ClaveDelTecnico; break;
            case "--guardian-cred": a.Modo = Modo.CredencialDelTecnico; break;
            case "--guardian-renew": a.Modo = Modo.RenovarDelTecnico; break;
            case EscuchaDelTecnico.ORDEN: a.Modo = Modo.EscuchaDelTecnico; break;
            case AyudanteDeEscritorio.ORDEN: a.Modo = Modo.Ayudante; break;
            case RegistroMcp.ORDEN: a.Modo = Modo.RegistroMcp; break;
            default: a.Error = a.Textos().T("ajustes.modo_desconocido", args[0]); break;
            }
            return a;
        }

        public bool Fallo() {
            return Error != null;
        }

        // los textos del idioma elegido
        public Golem.Textos Textos() {
            return Golem.Textos.De(Lengua.Codigo);
        }

        // el puerto pedido estaba ocupado y se escucha en otro
        public void MoverPuerto(int nuevo) {
            if (nuevo == Puerto) return;
            PuertoMovidoDe = Puerto;
            Puerto = nuevo;
        }

        // las opciones de serve; se para en el primer error
        private void LeerServe(string[] args) {
            bool conHost = false, conTls = false;
            for (int i = 1; i < args.Length && Error == null; i++) {
                string opcion = args[i];
                switch (opcion) {
                case "--host":
                    Host = Valor(args, ref i);
                    if (string.IsNullOrWhiteSpace(Host)) Error = Textos().T("ajustes.host_sin_valor");
                    conHost = true;
                    break;
                case "--port":
                    Puerto = Entero(args, ref i, 1, 65535);
                    PuertoAMano = true;
                    break;
                case "--idle-minutes": MinutosDeInactividad = Entero(args, ref i, 1, 1440); break;
                case "--idle-cap-hours": TopeDeHoras = Entero(args, ref i, 1, 168); break;
                case "--max-output-kb": MaxSalidaKb = Entero(args, ref i, 1, 8192); break;
                case "--tls": Tls = true; conTls = true; break;
                case "--no-tls": Tls = false; break;
                case "--tunnel": Tunel = true; break;
                case "--read-only": SoloLectura = true; break;
                case "--eventos": ConEventos = true; break;
                case "--pwsh": Pwsh = true; break;
                case "--allow": LeerAllow(args, ref i); break;
                case "--mcp-dir": LeerMcpDir(args, ref i); break;
                // el valor ya lo tomo Idioma.Elegir; uno que no vale solo se avisa en el banner
                case Idioma.OPCION:
                    if (Valor(args, ref i) == null) Error = Textos().T("ajustes.lang_sin_valor");
                    break;
                default: Error = Textos().T("ajustes.opcion_desconocida", opcion); break;
                }
            }
            if (Error != null || !Tunel) return;
            // con tunel se escucha solo en 127.0.0.1 y cifra el tunel
            if (conHost) Error = Textos().T("ajustes.tunnel_con_host", Host);
            else if (conTls) Error = Textos().T("ajustes.tunnel_con_tls");
            Host = "127.0.0.1";
            Tls = false;
        }

        // "a,b" en una lista; vacia es error, que sin --allow ya son todas
        private void LeerAllow(string[] args, ref int i) {
            string valor = Valor(args, ref i);
            if (valor == null) { Error = Textos().T("ajustes.allow_sin_valor"); return; }
            List<string> lista = new List<string>();
            foreach (string trozo in valor.Split(',')) {
                if (trozo.Trim().Length > 0) lista.Add(trozo.Trim());
            }
            if (lista.Count == 0) { Error = Textos().T("ajustes.allow_vacio"); return; }
            Permitidas = lista;
        }

        private void LeerMcpDir(string[] args, ref int i) {
            string valor = Valor(args, ref i);
            if (string.IsNullOrWhiteSpace(valor)) { Error = Textos().T("ajustes.mcp_dir_sin_valor"); return; }
            try {
                if (valor.IndexOfAny(Path.GetInvalidPathChars()) >= 0) throw new ArgumentException(valor);
                CarpetaMcp = Path.GetFullPath(valor);
            }
            catch (Exception) {
                Error = Textos().T("ajustes.mcp_dir_invalida", valor);
            }
        }

        // el valor que sigue a la opcion, o null si no hay o lo que sigue es otra opcion
        private static string Valor(string[] args, ref int i) {
            if (i + 1 >= args.Length || Idioma.EsOtraOpcion(args[i + 1])) return null;
            i++;
            return args[i] ?? "";
        }

        private int Entero(string[] args, ref int i, int minimo, int maximo) {
            string opcion = args[i];
            string valor = Valor(args, ref i);
            int n;
            if (valor != null && int.TryParse(valor.Trim(), out n) && n >= minimo && n <= maximo) return n;
            Error = Textos().T("ajustes.entero", opcion, minimo, maximo,
                valor ?? Textos().T("ajustes.no_llego_nada"));
            return 0;
        }
    }
}
