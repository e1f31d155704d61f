using System;

namespace Golem;

/// <summary>Cloudflare no da tunel (HTTP 429): no se pide otro hasta dentro de <see cref="Segundos"/>.</summary>
public class TunelLimitadoException : Exception
{
    public int Segundos { get; }
    public bool PorIp { get; }
    public string Motivo { get; }

    public TunelLimitadoException(string mensaje, int segundos, bool porIp, string motivo)
        : base(mensaje)
    {
        Segundos = segundos;
        PorIp = porIp;
        Motivo = motivo;
    }
}

/// <summary>Sigue la pausa tras un 429: ni se intento abrir el tunel.</summary>
public class TunelEnPausaException : TunelLimitadoException
{
    public TunelEnPausaException(string mensaje, int segundos, bool porIp, string motivo)
        : base(mensaje, segundos, porIp, motivo)
    {
    }
}

/// <summary>El tunel no se abrio por algo que no es un 429.</summary>
public class TunelNoAbreException : Exception
{
    public TunelNoAbreException(string mensaje)
        : base(mensaje)
    {
    }
}
