using System.Security.Cryptography;

namespace Golem;

/// <summary>
/// La huella de esta máquina: los primeros 8 bytes del SHA-256 del SPKI de la clave pública,
/// en 16 caracteres hexadecimales.
/// </summary>
public static class Huella
{
    /// <summary>Los bytes del SHA-256 que se conservan.</summary>
    public const int BYTES = 8;

    /// <summary>Huella de 16 dígitos hex a partir del SPKI DER de la clave pública. Vacía si no hay nada que hashear.</summary>
    public static string DeSpki(byte[] spki)
    {
        // Null and empty input give "", which EsHuella then refuses because its length is 0.
        if (spki is null || spki.Length == 0) return "";
        var resumen = SHA256.HashData(spki);
        var hex = new System.Text.StringBuilder();
        // Takes the first 8 digest bytes in order, as uppercase hex. For example, bytes 0A 1B...
        // give "0A1B...", 16 characters in all.
        for (var i = 0; i < BYTES; i++) hex.Append(resumen[i].ToString("X2"));
        return hex.ToString();
    }
}
