/*
 * Records a server entry that was not accepted, with a code and a reason.
 */
namespace Golem;

public class ServidorRechazado
{
    public string Alias { get; set; }
    public string Codigo { get; set; }
    public string Motivo { get; set; }

    public ServidorRechazado(string alias, string codigo, string motivo)
    {
        // A null alias is stored as an empty string. Code and reason are stored as given.
        Alias = alias ?? "";
        Codigo = codigo;
        Motivo = motivo;
    }
}
