namespace Golem;

/// <summary>
/// El ayudante de escritorio: el mismo golem, arrancado en la sesion del usuario con <see cref="ORDEN"/>,
/// que hace por el guardian lo que desde la sesion 0 no se ve (la pantalla, las ventanas, la consola).
/// Lee una peticion por linea, <c>{"tool":…,"args":…}</c>, y contesta una linea con el resultado de la
/// tool, el mismo que daria corriendo en el agente.
/// </summary>
public static partial class AyudanteDeEscritorio {

    /// <summary>La palabra del modo: <c>golem --desktop-helper</c>. La leen Ajustes y LanzadorEnSesion.</summary>
    public const string ORDEN = "--desktop-helper";
}
