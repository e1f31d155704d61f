namespace Golem;

using System;
using System.Globalization;
using System.IO;
using System.Text;


// Qué le pasó al guardián la última vez que no arrancó a Golem.
//
// Un fichero junto al ejecutable en el que se anota desde cuándo falla el
// arranque y por qué. El que sí arranca lo lee y lo borra.
public static class EstadoDelArranque
{
    public const string FICHERO = "golem.guardian.arranque.txt";

    public static string Ruta(string carpeta)
    {
        return Path.Combine(carpeta ?? "", FICHERO);
    }

    // Anota un fallo. 'desde' se conserva cuando ya había un fallo anotado:
    // cuánto lleva fallando se lee de él.
    public static void Fallo(string carpeta, string motivo)
    {
        try
        {
            string desde;
            // Leer is called here only to recover 'desde'. A non-null result means a failure was
            // already recorded, so a repeated failure keeps the first start time.
            if (Leer(carpeta, out desde) == null)
            {
                // UTC with the invariant culture, in the form yyyy-MM-ddTHH:mm:ssZ, so the stamp
                // reads the same whatever the machine's locale.
                desde = DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",
                    CultureInfo.InvariantCulture);
            }

            // The file is "desde\nmotivo" and is split on the first newline. Line breaks in the
            // reason are turned into spaces so the reason always reads back as one line.
            string m = (motivo ?? "").Replace("\r", " ").Replace("\n", " ");
            File.WriteAllText(Ruta(carpeta), desde + "\n" + m, new UTF8Encoding(false));
        }
        catch (Exception)
        {
            // No poder anotarlo no impide nada más.
        }
    }

    // El último fallo anotado: cuándo empezó y por qué. Nulo si no hay nada
    // anotado o no se puede leer.
    public static string Leer(string carpeta, out string desde)
    {
        desde = "";
        try
        {
            string fichero = Ruta(carpeta);
            if (!File.Exists(fichero))
            {
                return null;
            }
            // There are at most two parts, so everything after the first newline is the reason. A
            // file with no newline at all reads as nothing recorded.
            string[] partes = File.ReadAllText(fichero).Split(new string[] { "\n" }, 2, StringSplitOptions.None);
            if (partes.Length < 2)
            {
                return null;
            }
            desde = partes[0].Trim();
            return partes[1].Trim();
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Borra el fallo anotado.
    public static void Borrar(string carpeta)
    {
        try
        {
            string fichero = Ruta(carpeta);
            if (File.Exists(fichero))
            {
                File.Delete(fichero);
            }
        }
        catch (Exception)
        {
        }
    }
}
