using System;

namespace Golem;

/// <summary>PowerShell no llego a arrancar: el interprete no esta, o no se deja lanzar.</summary>
public class ArranqueFallido : Exception
{
    /// <summary>El interprete que se intento lanzar.</summary>
    public string Interprete { get; }

    public ArranqueFallido(string interprete, string mensaje)
        : base(mensaje)
    {
        Interprete = interprete;
    }
}
