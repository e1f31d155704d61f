namespace Golem;

/// <summary>Las dos herramientas de Windows con que <see cref="Consola"/> mueve la sesion: query.exe y tscon.exe.</summary>
public interface ITerminal {
    /// <summary>Si estan las dos.</summary>
    bool Existe();
    /// <summary><c>query session</c>: su codigo de salida, y lo que escribio.</summary>
    int Consultar(out string salida);
    /// <summary><c>tscon id /dest:console</c>: su codigo de salida, y lo que escribio.</summary>
    int Reasignar(int id, out string salida);
}
