namespace Golem;

/// <summary>El puerto reservado para el agente, o por que no hubo ninguno.</summary>
public class ResultadoDePuerto
{
    /// <summary>El que se pidio.</summary>
    public int Pedido { get; set; }
    /// <summary>El que se queda; 0 si no hubo.</summary>
    public int Puerto { get; set; }
    /// <summary>Si el pedido estaba ocupado y se cogio otro.</summary>
    public bool Movido { get; set; }
    public string Error { get; set; }
    public string Recuperacion { get; set; }

    public bool Ok() { return Error == null; }
}
