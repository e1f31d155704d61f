using System.IO;

namespace Golem;

/// <summary>Lo que se hace con un fichero antes de escribir encima de el.</summary>
public static class Escritor
{
    /// <summary>
    /// Una copia del fichero a su lado, con el sello en el nombre (<c>fichero.bak-AAAAMMDD-HHMMSS</c>),
    /// como las de <see cref="Instantanea"/>. Devuelve donde quedo, o null si no habia fichero.
    /// </summary>
    public static string Copiar(string ruta)
    {
        if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return null;
        // Dos escrituras en el mismo segundo: la segunda copia toma el numero libre siguiente y la primera queda.
        string sello = Instantanea.Sello();
        string copia = Instantanea.NombreDeCopia(ruta, sello);
        for (int n = 2; File.Exists(copia); n++) copia = Instantanea.NombreDeCopia(ruta, sello + "-" + n);
        File.Copy(ruta, copia, overwrite: true);
        return copia;
    }
}
