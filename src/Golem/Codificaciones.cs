using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Golem;

/// <summary>
/// Etiquetas de codificación y decodificación a prueba de errores.
///
/// El problema que justifica esta clase: los programas Win32 del otro lado escriben
/// lo suyo en una página OEM, a menudo cp850. Una lectura ingenua en UTF-8 deja
/// replacement characters, y un replacement character en medio de un nombre de
/// fichero es justamente el tipo de cosa que confunde a un modelo al construir la
/// ruta siguiente. Devolver bytes sin tocar tampoco sirve de mucho: el modelo no
/// decodifica cp850 de cabeza.
/// </summary>
public static class Codificaciones
{
    /// <summary>
    /// These lowercase labels are the only values Decodificar and ParaEscribir resolve; callers
    /// compare after Trim and ToLowerInvariant.
    /// </summary>
    public const string AUTO = "auto";
    public const string UTF8 = "utf8";
    public const string UTF8BOM = "utf8bom";
    public const string CP1252 = "cp1252";
    public const string UTF16LE = "utf16le";
    public const string OEM = "oem";

    /// <summary>
    /// Not synchronized: two threads may both register, which only repeats a registration.
    /// </summary>
    private static bool _registrado;

    /// <summary>
    /// Registra el proveedor de páginas de código una sola vez. Sin esto,
    /// <c>Encoding.GetEncoding</c> lanza <c>NotSupportedException</c> para todo lo
    /// que no sea UTF-8 y UTF-16.
    /// </summary>
    public static void Registrar()
    {
        if (_registrado)
        {
            return;
        }
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[CODIFICACION] " + Textos.Activa().T("diag.cp1252", e.Message));
        }
        // Set even when registration failed, so the failure is logged once and later GetEncoding
        // calls throw on their own.
        _registrado = true;
    }

    public static Encoding Cp1252()
    {
        Registrar();
        return Encoding.GetEncoding(1252);
    }

    /// <summary>
    /// La página OEM de la cultura actual. Si no se puede obtener como
    /// codificación, se cae a cp1252.
    /// </summary>
    public static Encoding Oem()
    {
        Registrar();
        try
        {
            // OEMCodePage comes from the current culture, not from the console, so the result
            // follows the process culture settings.
            int pagina = CultureInfo.CurrentCulture.TextInfo.OEMCodePage;
            return Encoding.GetEncoding(pagina);
        }
        catch (Exception)
        {
            return Cp1252();
        }
    }

    /// <summary>
    /// Decodifica un bloque línea a línea: cada línea en UTF-8 estricto y, si no
    /// lo es, en la página OEM.
    ///
    /// Por qué por líneas y no todo UTF-8 o todo OEM. En un mismo bloque pueden
    /// convivir líneas en UTF-8 y líneas en la página OEM; decodificado todo junto,
    /// un solo byte que no vale como UTF-8 arrastraría el bloque entero a la página
    /// OEM y estropearía las líneas que sí eran UTF-8.
    /// </summary>
    public static string DecodificarMezclado(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return "";
        }
        // The second argument makes invalid bytes throw DecoderFallbackException instead of
        // producing U+FFFD, which is what lets UnaLinea switch to the OEM page.
        UTF8Encoding estricto = new UTF8Encoding(false, true);
        Encoding respaldo = Oem();
        StringBuilder texto = new StringBuilder();
        int inicio = 0;
        for (int i = 0; i < bytes.Length; i++)
        {
            // Splitting on byte 10 is safe for UTF-8 and single-byte pages, but would cut UTF-16
            // text in half.
            if (bytes[i] != 10)
            {
                continue;
            }
            // La línea sin el fin de línea, y el fin de línea como estaba: un
            // \r\n que pasara a \n cambiaría el texto devuelto.
            int fin = i;
            // fin > inicio keeps an empty line from reading the byte before its own start.
            if (fin > inicio && bytes[fin - 1] == 13)
            {
                fin = fin - 1;
            }
            texto.Append(UnaLinea(bytes, inicio, fin - inicio, estricto, respaldo));
            texto.Append(fin < i ? "\r\n" : "\n");
            inicio = i + 1;
        }
        // The last piece without a trailing newline is still decoded, with no line end added after
        // it.
        if (inicio < bytes.Length)
        {
            texto.Append(UnaLinea(bytes, inicio, bytes.Length - inicio, estricto, respaldo));
        }
        return texto.ToString();
    }

    /// <summary>
    /// Por líneas un flujo entero. Vacío si la lectura falla.
    /// </summary>
    public static string DecodificarFlujo(Stream flujo)
    {
        try
        {
            // The whole stream is copied into memory; an unreadable or null stream returns an
            // empty string instead of throwing.
            MemoryStream memoria = new MemoryStream();
            flujo.CopyTo(memoria);
            return DecodificarMezclado(memoria.ToArray());
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Una sola línea por el mismo criterio: UTF-8 estricto con la página OEM
    /// detrás.
    /// </summary>
    public static string DecodificarLinea(byte[] bytes, int desde, int cuantos)
    {
        return UnaLinea(bytes, desde, cuantos, new UTF8Encoding(false, true), Oem());
    }

    private static string UnaLinea(byte[] bytes, int desde, int cuantos, Encoding estricto, Encoding respaldo)
    {
        if (cuantos <= 0)
        {
            return "";
        }
        try
        {
            return estricto.GetString(bytes, desde, cuantos);
        }
        catch (DecoderFallbackException)
        {
            // The OEM page is single-byte for the common pages, so this second GetString normally
            // does not throw.
            return respaldo.GetString(bytes, desde, cuantos);
        }
        catch (Exception)
        {
            return respaldo.GetString(bytes, desde, cuantos);
        }
    }

    /// <summary>
    /// Si <paramref name="nombre"/> es una etiqueta que <see cref="Decodificar"/> sabe
    /// resolver. Vacía o <c>auto</c> cuentan: son válidas y significan lo mismo.
    /// Para los sitios que aceptan una etiqueta del que llama y tienen que rechazar
    /// una inventada antes de hacer nada.
    /// </summary>
    public static bool EsConocida(string nombre)
    {
        string etiqueta = (nombre ?? "").Trim().ToLowerInvariant();
        if (etiqueta == AUTO || etiqueta == UTF8 || etiqueta == UTF8BOM ||
            etiqueta == CP1252 || etiqueta == UTF16LE || etiqueta == OEM)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Adivina la codificación de un bloque. Orden:
    ///  1. BOM, que no admite discusión.
    ///  2. ¿es UTF-8 válido? Si lo es, UTF-8: los ficheros modernos sin BOM casi
    ///     siempre lo son.
    ///  3. cp1252. Cualquier secuencia de bytes decodifica como cp1252, así que es
    ///     el respaldo final y no produce excepción nunca.
    /// No intenta detectar OEM automáticamente: no hay forma fiable de distinguir
    /// cp850 de cp1252.
    /// </summary>
    public static string Detectar(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return UTF8;
        }
        if (EmpiezaPor(bytes, 0xEF, 0xBB, 0xBF))
        {
            return UTF8BOM;
        }
        // Only the little-endian BOM is recognized; big-endian UTF-16 falls to the UTF-8 check and
        // then to cp1252.
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
        {
            return UTF16LE;
        }
        // This decodes the whole block once just to validate it; Decodificar then decodes it a
        // second time.
        if (EsUtf8Valido(bytes))
        {
            return UTF8;
        }
        return CP1252;
    }

    /// <summary>
    /// Decodifica <paramref name="bytes"/>. <paramref name="pedida"/> es una etiqueta
    /// o vacío/auto. Devuelve el texto y deja en <paramref name="usada"/> la
    /// etiqueta resuelta; una etiqueta desconocida se decodifica como UTF-8.
    /// </summary>
    public static string Decodificar(byte[] bytes, string pedida, out string usada)
    {
        // The label is resolved before the empty check, so usada is set even when there are no
        // bytes; with no bytes auto resolves to utf8.
        string etiqueta = (pedida ?? AUTO).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(etiqueta) || etiqueta == AUTO)
        {
            etiqueta = Detectar(bytes);
        }
        // usada holds the label as requested after trimming, so an unknown label comes back
        // unchanged while the bytes are decoded as UTF-8.
        usada = etiqueta;
        if (bytes == null || bytes.Length == 0)
        {
            return "";
        }
        switch (etiqueta)
        {
            case CP1252:
                return Cp1252().GetString(bytes);
            case OEM:
                return Oem().GetString(bytes);
            case UTF16LE:
                return Encoding.Unicode.GetString(SinBom(bytes, 2));
            case UTF8BOM:
                return Encoding.UTF8.GetString(SinBom(bytes, 3));
            default:
                return Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Codificador para escribir con una etiqueta, no para leer. Para modificar un
    /// fichero hay que reescribirlo en la codificación que ya tenía: decodificar en
    /// cp1252 y volver a escribir en UTF-8 lo corrompe igual que leerlo mal. Una
    /// etiqueta desconocida cae a UTF-8 sin BOM.
    /// </summary>
    public static Encoding ParaEscribir(string nombre)
    {
        switch ((nombre ?? "").Trim().ToLowerInvariant())
        {
            case CP1252:
                return Cp1252();
            case OEM:
                return Oem();
            case UTF8BOM:
                // true emits a BOM, so the rewritten file keeps the utf8bom label Detectar would
                // give it.
                return new UTF8Encoding(true);
            case UTF16LE:
                // Little-endian with BOM, matching the FF FE that Detectar uses to recognize
                // utf16le.
                return new UnicodeEncoding(false, true);
            default:
                return new UTF8Encoding(false);
        }
    }

    private static bool EsUtf8Valido(byte[] bytes)
    {
        UTF8Encoding estricto = new UTF8Encoding(false, true);
        try
        {
            estricto.GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool EmpiezaPor(byte[] bytes, byte a, byte b, byte c)
    {
        return bytes.Length >= 3 && bytes[0] == a && bytes[1] == b && bytes[2] == c;
    }

    /// <summary>
    /// Descarta el BOM de cabeza antes de decodificar: <c>Encoding.GetString</c> lo
    /// conservaría como \uFEFF delante de la primera palabra. Si el BOM no está,
    /// devuelve los bytes tal cual.
    /// </summary>
    private static byte[] SinBom(byte[] bytes, int cuantos)
    {
        if (bytes.Length < cuantos)
        {
            return bytes;
        }
        // Only lengths 3 and 2 are checked against a BOM; any other count is cut without checking.
        if (cuantos == 3 && !EmpiezaPor(bytes, 0xEF, 0xBB, 0xBF))
        {
            return bytes;
        }
        if (cuantos == 2 && (bytes[0] != 0xFF || bytes[1] != 0xFE))
        {
            return bytes;
        }
        byte[] sin = new byte[bytes.Length - cuantos];
        Array.Copy(bytes, cuantos, sin, 0, sin.Length);
        return sin;
    }
}
