namespace Golem;

/// <summary>Donde se deja la linea de conexion para pegarla.</summary>
public interface IPortapapeles
{
    ResultadoDePortapapeles Copiar(string texto);
}
