namespace Golem {
    // LO QUE PUEDE DURAR UNA LLAMADA. Por el tunel, Cloudflare corta a los 125 s: el techo se
    // queda por debajo mientras haya tunel
    public static class Plazos {
        public const int TECHO = 240;
        public const int TECHO_POR_TUNEL = 110;

        private static volatile bool _tunel;

        public static void Fijar(bool tunel) {
            _tunel = tunel;
        }

        // segundos por llamada
        public static int Techo() {
            return _tunel ? TECHO_POR_TUNEL : TECHO;
        }
    }
}
