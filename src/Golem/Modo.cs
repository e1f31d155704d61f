namespace Golem {
    // LO QUE SE HACE EN ESTE ARRANQUE. Lo decide la primera palabra de la linea de ordenes
    public enum Modo {
        Version,
        Ayuda,
        MaquinaId,
        Proxy,
        Servir,
        Guardian,
        ClaveDelTecnico,
        CredencialDelTecnico,
        RenovarDelTecnico,
        EscuchaDelTecnico,
        Ayudante,
        RegistroMcp
    }
}
