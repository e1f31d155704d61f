namespace Golem {
    // LO QUE WINDOWS LLAMA con Ctrl+C, Ctrl+Break, el cierre de la ventana, el fin de sesion o el
    // apagado (SetConsoleCtrlHandler). Devuelve true si el aviso queda atendido
    public delegate bool ManejadorDeConsola(uint tipo);
}
