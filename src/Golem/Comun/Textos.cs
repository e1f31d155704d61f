namespace Golem.Comun;

/// <summary>
/// Los textos tal como los pide el guardián desde <c>Golem.Comun</c> (el túnel, en
/// SondeoDelGuardian): son los mismos de <see cref="Golem.Textos"/>.
/// </summary>
public static class Textos
{
    /// <summary>El escritor de los textos en un idioma, como <see cref="Golem.Textos.De"/>.</summary>
    public static Golem.Textos De(string codigo) => Golem.Textos.De(codigo);
}
