using System;
using System.Security.Cryptography;
using System.Text;

namespace Golem;

/// <summary>
/// El secreto del archivo bajo forma de un número corto.
/// Cada aparato usa las mismas líneas.
///
/// El secreto NO se guarda nunca: se rehace cada vez con la misma fórmula,
/// a partir del número que diste.
/// </summary>
public static class Cita
{
    /// <summary>Cifras de la ranura: el número con el que el portal guarda el blob.</summary>
    public const int RANURA = 4;
    /// <summary>El resto del número, lo que de verdad lleva el secreto.</summary>
    public const int CLAVE = 8;
    /// <summary>600.000: cuántas vueltas da la máquina para rehacer el
    /// secreto.</summary>
    public const int VUELTAS = 600000;
    /// <summary>Bytes de arena nueva que echa cada archivo (16 bytes =
    /// 128 bits).</summary>
    public const int SAL_BYTES = 16;
    /// <summary>Bytes del verificador y de la llave de cifrado.</summary>
    public const int VERIF_BYTES = 32;
    /// <summary>Bytes del nonce de cada cifrado.</summary>
    public const int NONCE_BYTES = 12;
    /// <summary>Bytes de la firma.</summary>
    public const int TAG_BYTES = 16;

    /// <summary>La arena fija del verificador, en hexadecimal (40 caracteres).</summary>
    public const string SAL_VERIF = "676F6C656D2D6173697374656E6369612D763031";

    /// <summary>
    /// La clave nueva de cada archivo: ocho cifras al azar.
    /// </summary>
    public static string ClaveNueva()
    {
        // Eight random decimal digits, each drawn on its own from 0 to 9 by the cryptographic
        // generator, so a fresh code carries about 26.6 bits and leading zeros are kept, as in
        // "00417302".
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < CLAVE; i++)
        {
            sb.Append(RandomNumberGenerator.GetInt32(0, 10));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Pone la ranura y la clave juntas de cuatro en cuatro y con un espacio en
    /// medio, para que la persona las copie sin perderse.
    /// </summary>
    public static string Numero(string ranura, string clave)
    {
        // Four-digit slot plus eight-digit code gives twelve characters grouped as "1234 5678
        // 9012"; a space goes before every index that is a multiple of four except zero.
        string a = ranura + clave;
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < a.Length; i++)
        {
            if (i > 0 && i % 4 == 0)
            {
                sb.Append(' ');
            }
            sb.Append(a[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Parte el número largo en sus dos pedazos: la ranura (cuatro primeras
    /// cifras) y la clave (las ocho restantes). Es al revés de Numero.
    /// También aquí se tira de SoloDigitos, así el número se puede copiar
    /// con lo que se quiera entre medias.
    /// Si no salen los doce, dice que no (false) y deja los dos
    /// resultados vacíos.
    /// </summary>
    public static bool Partir(string numero, out string ranura, out string clave)
    {
        ranura = "";
        clave = "";
        // Both outputs are set to empty before any check, so on a false return the caller never
        // sees a half-filled pair.
        string a = SoloDigitos(numero);
        if (a.Length != RANURA + CLAVE)
        {
            return false;
        }
        // The first four digits are the slot and the remaining eight the code, so "1234-5678-9012"
        // splits into "1234" and "56789012".
        ranura = a.Substring(0, RANURA);
        clave = a.Substring(RANURA);
        return true;
    }

    /// <summary>
    /// Se deja solo con las cifras, en el mismo orden en que iban.
    /// Así los guiones, los espacios, los puntos o las letras, si los hay,
    /// no molestan en nada.
    /// </summary>
    public static string SoloDigitos(string texto)
    {
        StringBuilder sb = new StringBuilder();
        foreach (char c in texto ?? "")
        {
            // char.IsDigit accepts Unicode decimal digits from other scripts too, so such
            // characters count toward the twelve and reach the key derivation as they are.
            if (char.IsDigit(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// "¿Esto que hay escrito es el número o el portal?" Quitando espacios,
    /// guiones, puntos y tabuladores tiene que quedar solo el número de doce
    /// cifras; si trae <c>://</c> u otra cosa, no es un número.
    /// </summary>
    public static bool EsNumero(string texto)
    {
        // A null or blank input is rejected here rather than by the length check, so a blank field
        // is never taken for a number.
        string t = (texto ?? "").Trim();
        if (t.Length == 0)
        {
            return false;
        }
        // A portal address may contain digits, dots and hyphens, so the scheme separator is tested
        // first to keep an address from being read as a code.
        if (t.IndexOf("://", StringComparison.Ordinal) >= 0)
        {
            return false;
        }
        foreach (char v in t)
        {
            // Only digits, spaces, hyphens, dots and tabs are allowed; any other character means
            // the text is not a code, even if twelve digits remain after filtering.
            if (!char.IsDigit(v) && v != ' ' && v != '-' && v != '.' && v != '\t')
            {
                return false;
            }
        }
        return SoloDigitos(t).Length == RANURA + CLAVE;
    }

    /// <summary>Una arena nueva para cada escrito: dieciséis bytes al azar,
    /// devueltos en hexadecimal.</summary>
    public static string SalNueva()
    {
        byte[] b = new byte[SAL_BYTES];
        RandomNumberGenerator.Fill(b);
        return Convert.ToHexString(b);
    }

    /// <summary>
    /// Deriva N bytes desde LA CLAVE y LA SAL (en hexadecimal). Siempre
    /// la misma máquina y las mismas vueltas; lo único que cambia es
    /// cuántos bytes se sacan.
    /// </summary>
    public static byte[] Derivar(string clave, string salHex, int bytes)
    {
        // A salt that is not valid hex makes FromHexString throw; Descifrar relies on that to turn
        // a bad salt into an empty result.
        byte[] sal = Convert.FromHexString(salHex ?? "");
        byte[] passw = Encoding.UTF8.GetBytes(clave ?? "");
        // With 600000 PBKDF2-SHA256 iterations each call is deliberately slow, and Descifrar and
        // Cifrar each pay it once per call.
        return Rfc2898DeriveBytes.Pbkdf2(passw, sal, VUELTAS, HashAlgorithmName.SHA256, bytes);
    }

    /// <summary>
    /// El verificador: la clave y la ranura derivadas con la arena fija,
    /// en hexadecimal.
    /// </summary>
    public static string Verificador(string clave, string ranura)
    {
        // The slot is mixed in with a separator, so the same eight-digit code in two different
        // slots yields two different verifiers under the fixed salt.
        string combinada = clave + "|" + ranura;
        return Convert.ToHexString(Derivar(combinada, SAL_VERIF, VERIF_BYTES));
    }

    /// <summary>
    /// Ranura nueva: cuatro cifras al azar entre el 0000 y el 9999.
    ///</summary>
    public static string RanuraNueva()
    {
        // The "0000" format pads to four digits, so 42 becomes "0042" and Partir always sees four
        // slot digits.
        return RandomNumberGenerator.GetInt32(0, 10000).ToString("0000");
    }

    /// <summary>
    /// Cifra el texto con AES-GCM y un nonce nuevo cada vez, y lo devuelve
    /// en base64.
    /// </summary>
    public static string Cifrar(string texto, string clave, string salHex)
    {
        // The cipher key comes from the code and the per-text salt, not the fixed salt, so it
        // differs from the verifier sent to the portal.
        byte[] claveCifrado = Derivar(clave, salHex, VERIF_BYTES);
        byte[] plano = Encoding.UTF8.GetBytes(texto ?? "");
        byte[] nonce = new byte[NONCE_BYTES];
        // A new random nonce per call means encrypting the same text twice with the same key gives
        // different blobs.
        RandomNumberGenerator.Fill(nonce);
        byte[] cifrado = new byte[plano.Length];
        byte[] tag = new byte[TAG_BYTES];
        AesGcm aes = new AesGcm(claveCifrado, TAG_BYTES);
        aes.Encrypt(nonce, plano, cifrado, tag);
        aes.Dispose();
        // Todo seguido: nonce, tag y cifrado.
        byte[] todo = new byte[NONCE_BYTES + TAG_BYTES + cifrado.Length];
        // Layout is nonce (12 bytes), tag (16), then ciphertext; Descifrar reads the same offsets,
        // so both must change together.
        Array.Copy(nonce, 0, todo, 0, NONCE_BYTES);
        Array.Copy(tag, 0, todo, NONCE_BYTES, TAG_BYTES);
        Array.Copy(cifrado, 0, todo, NONCE_BYTES + TAG_BYTES, cifrado.Length);
        return Convert.ToBase64String(todo);
    }

    /// <summary>
    /// Lo contrario: saca el texto del paquete.
    /// Si algo falla (base64 malo, arena mala, llave mal, manipulación) el
    /// resultado es un vacío; de esa manera la pantalla entiende el "no".
    /// </summary>
    public static string Descifrar(string blobBase64, string clave, string salHex)
    {
        try
        {
            byte[] todo = Convert.FromBase64String(blobBase64 ?? "");
            // A package of 28 bytes or fewer has no ciphertext, so empty plaintext is always
            // reported the same way as a failure.
            if (todo.Length <= NONCE_BYTES + TAG_BYTES)
            {
                // Un paquete sin nada detrás del nonce y la firma.
                return "";
            }
            byte[] nonce = new byte[NONCE_BYTES];
            byte[] tag = new byte[TAG_BYTES];
            byte[] cifrado = new byte[todo.Length - NONCE_BYTES - TAG_BYTES];
            Array.Copy(todo, 0, nonce, 0, NONCE_BYTES);
            Array.Copy(todo, NONCE_BYTES, tag, 0, TAG_BYTES);
            Array.Copy(todo, NONCE_BYTES + TAG_BYTES, cifrado, 0, cifrado.Length);
            byte[] claveCifrado = Derivar(clave, salHex, VERIF_BYTES);
            byte[] plano = new byte[cifrado.Length];
            AesGcm aes = new AesGcm(claveCifrado, TAG_BYTES);
            // Decrypt throws on a wrong key or any altered byte, which the catch below turns into
            // an empty string.
            aes.Decrypt(nonce, cifrado, tag, plano);
            aes.Dispose();
            return Encoding.UTF8.GetString(plano);
        }
        catch (Exception)
        {
            return "";
        }
    }
}
