using System;
using System.Security.Cryptography;
using System.Text;

namespace Golem;

/// <summary>
/// El secreto que guarda el servidor y el que presenta cada llamada, comparados
/// en tiempo constante.
/// </summary>
public class Secreto
{
    public const int BYTES = 32;
    private string _token;
    private byte[] _bytes;
    private Secreto(string token)
    {
        _token = token;
        // Comparisons use these UTF-8 bytes, so a token with non-ASCII characters is compared byte
        // for byte.
        _bytes = Encoding.UTF8.GetBytes(token);
    }

    public string Token
    {
        get { return _token; }
    }

    /// <summary>
    /// Cuatro letras para el diagnóstico: bastan para reconocer un secreto sin llegar a verlo.
    /// </summary>
    public string Prefijo()
    {
        try
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(_bytes);
                // Four hex characters come from a SHA-256 of the token, never from the token
                // itself.
                return Convert.ToHexString(hash).Substring(0, 4).ToLowerInvariant();
            }
        }
        catch (Exception)
        {
            return "----";
        }
    }

    /// <summary>
    /// Si un texto tiene la forma de un secreto: <see cref="LARGO"/> caracteres de
    /// base64 seguro como URL, el mismo alfabeto que usa <see cref="Nuevo"/>.
    ///
    /// Solo decide sobre la forma. Que el valor sea bueno lo dice
    /// <see cref="Coincide"/>.
    /// </summary>
    public static bool PareceUnToken(string texto)
    {
        if (texto == null || texto.Length != LARGO)
        {
            return false;
        }
        for (int i = 0; i < texto.Length; i++)
        {
            char c = texto[i];
            if (c >= 'a' && c <= 'z') { continue; }
            if (c >= 'A' && c <= 'Z') { continue; }
            if (c >= '0' && c <= '9') { continue; }
            if (c == '-' || c == '_') { continue; }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Generado con el RNG del framework, no con <c>new Random()</c>: este secreto
    /// es la única barrera del canal.
    /// </summary>
    public static Secreto Nuevo()
    {
        byte[] crudo = new byte[BYTES];
        RandomNumberGenerator rng = RandomNumberGenerator.Create();
        rng.GetBytes(crudo);
        return new Secreto(ABase64Url(crudo));
    }

    /// <summary>
    /// El secreto a partir de un token que ya existe, para comprobar contra él lo
    /// que se presente. <see cref="Nuevo"/> fabrica uno distinto y no sirve para
    /// comprobar.
    /// </summary>
    public static Secreto De(string token)
    {
        if (string.IsNullOrEmpty(token))
        {
            throw new ArgumentException("Un secreto vacio no es un secreto.", "token");
        }
        return new Secreto(token);
    }

    public bool Coincide(string presentado)
    {
        if (string.IsNullOrEmpty(presentado))
        {
            return false;
        }
        byte[] otro = Encoding.UTF8.GetBytes(presentado);
        // The length check exits early and reveals only the length; FixedTimeEquals needs equal
        // lengths to run in constant time.
        if (otro.Length != _bytes.Length)
        {
            return false;
        }
        return CryptographicOperations.FixedTimeEquals(_bytes, otro);
    }

    /// <summary>
    /// El token de un valor de cabecera <c>Authorization</c>, o vacío si no lo hay
    /// o no es de <c>Bearer</c>.
    /// </summary>
    public static string TokenDeCabecera(string cabecera)
    {
        if (string.IsNullOrWhiteSpace(cabecera))
        {
            return "";
        }
        string limpio = cabecera.Trim();
        // The scheme must be followed by a space; "Bearer" on its own, after Trim, returns empty.
        if (!limpio.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return "";
        }
        // 7 is the length of "Bearer ", so the substring starts right after the space.
        return limpio.Substring(7).Trim();
    }

    private static string ABase64Url(byte[] crudo)
    {
        string base64 = Convert.ToBase64String(crudo);
        base64 = base64.Replace("+", "-");
        base64 = base64.Replace("/", "_");
        // 32 bytes encode to 44 characters with one '=' pad; trimming leaves the 43 that LARGO and
        // PareceUnToken expect.
        return base64.TrimEnd('=');
    }

    /// <summary>
    /// Largo del token que se entrega: los 32 bytes dan 44 caracteres en base64,
    /// 43 sin el <c>=</c> final.
    /// </summary>
    public const int LARGO = 43;
}
