namespace Golem;

using System;
using System.Runtime.InteropServices;


// Cómo salió una copia al portapapeles: si quedó copiada y, si no, el motivo
// estable y el detalle.
public class ResultadoDePortapapeles
{
    public bool Copiado { get; set; }
    public string Motivo { get; set; }
    public string Detalle { get; set; }

    public ResultadoDePortapapeles(bool copiado, string motivo, string detalle)
    {
        Copiado = copiado;
        Motivo = motivo ?? "";
        Detalle = detalle ?? "";
    }

    public static ResultadoDePortapapeles Bien()
    {
        return new ResultadoDePortapapeles(true, "", "");
    }

    public static ResultadoDePortapapeles Mal(string motivo, string detalle)
    {
        return new ResultadoDePortapapeles(false, motivo, detalle);
    }
}


// Poner texto en el portapapeles del SO. Es ADEMÁS del banner, no en su lugar:
// copiar es una comodidad y no puede ser lo que deja al Golem sordo si algo de
// la máquina se niega a dejarlo tocar.
public class Portapapeles : IPortapapeles
{
    // Motivos estables. Nunca se localizan.
    public const string SIN_TEXTO = "sin_texto";
    public const string OCUPADO = "ocupado";
    public const string SIN_VENTANA = "sin_ventana";
    public const string NO_PUDO = "no_pudo";
    public const string NO_QUEDO = "no_quedo";
    public const string EXCEPCION = "excepcion";

    // OpenClipboard falla cuando otro tiene el portapapeles abierto. Son cinco
    // intentos con 80 ms entre medias.
    public const int INTENTOS = 5;
    public const int ESPERA_MS = 80;

    private const uint CF_UNICODETEXT = 13;
    private const uint GMEM_MOVEABLE = 0x0002;


    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(IntPtr ventana);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetClipboardData(uint formato, IntPtr asa);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr GetClipboardData(uint formato);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool IsClipboardFormatAvailable(uint formato);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int estiloEx, string clase, string titulo, int estilo,
        int x, int y, int ancho, int alto, IntPtr padre, IntPtr menu, IntPtr instancia, IntPtr parametro);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyWindow(IntPtr ventana);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalAlloc(uint banderas, IntPtr tamano);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalLock(IntPtr asa);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(IntPtr asa);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GlobalFree(IntPtr asa);


    public virtual ResultadoDePortapapeles Copiar(string texto)
    {
        // A null or empty text returns sin_texto without opening the clipboard.
        if (string.IsNullOrEmpty(texto))
        {
            return ResultadoDePortapapeles.Mal(SIN_TEXTO, Textos.Activa().T("portapapeles.sin_texto"));
        }

        try
        {
            ResultadoDePortapapeles pone = Escribir(texto);
            // No basta con no haber recibido error: lo que no se lee de vuelta
            // no cuenta como copiado.
            if (!pone.Copiado)
            {
                return pone;
            }
            string queda = Leer();
            // The comparison is ordinal. If another program rewrites the clipboard between the
            // write and the read, the result is no_quedo with both lengths.
            if (!string.Equals(queda ?? "", texto, StringComparison.Ordinal))
            {
                return ResultadoDePortapapeles.Mal(NO_QUEDO,
                    Textos.Activa().T("portapapeles.no_quedo", (queda ?? "").Length, texto.Length));
            }
            return ResultadoDePortapapeles.Bien();
        }
        catch (Exception e)
        {
            // Por si acaso algo se sale.
            return ResultadoDePortapapeles.Mal(EXCEPCION, e.Message);
        }
    }

    // Pone el texto sin leerlo de vuelta: eso lo hace Copiar.
    //
    // El portapapeles se abre a nombre de una ventana propia, solo de mensajes.
    public virtual ResultadoDePortapapeles Escribir(string texto)
    {
        IntPtr ventana = IntPtr.Zero;
        try
        {
            // The parent HWND_MESSAGE makes this a message-only window. It gives OpenClipboard an
            // owner, because EmptyClipboard hands ownership to whichever window opened the
            // clipboard.
            ventana = CreateWindowEx(0, "STATIC", "", 0, 0, 0, 0, 0,
                HwndMessage(), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (ventana == IntPtr.Zero)
            {
                return ResultadoDePortapapeles.Mal(SIN_VENTANA,
                    Textos.Activa().T("portapapeles.sin_ventana", Marshal.GetLastWin32Error()));
            }

            if (!Abrir(ventana))
            {
                // The error code comes from the last OpenClipboard attempt in Abrir.
                return ResultadoDePortapapeles.Mal(OCUPADO,
                    Textos.Activa().T("portapapeles.ocupado", INTENTOS, Marshal.GetLastWin32Error()));
            }

            try
            {
                // Emptying must come before SetClipboardData; it also makes this window the owner.
                if (!EmptyClipboard())
                {
                    return ResultadoDePortapapeles.Mal(NO_PUDO,
                        Textos.Activa().T("portapapeles.empty_clipboard", Marshal.GetLastWin32Error()));
                }

                // UTF-16 plus the terminator: "abc" gives (3+1)*2 = 8 bytes.
                int bytes = (texto.Length + 1) * 2;

                // Memoria movible: dos bytes por carácter más el cero final.
                IntPtr bloque = GlobalAlloc(GMEM_MOVEABLE, new IntPtr(bytes));
                if (bloque == IntPtr.Zero)
                {
                    return ResultadoDePortapapeles.Mal(NO_PUDO,
                        Textos.Activa().T("portapapeles.global_alloc", bytes));
                }

                IntPtr donde = GlobalLock(bloque);
                if (donde == IntPtr.Zero)
                {
                    // The block has not been handed to the system yet, so it is freed here.
                    GlobalFree(bloque);
                    return ResultadoDePortapapeles.Mal(NO_PUDO,
                        Textos.Activa().T("portapapeles.global_lock", Marshal.GetLastWin32Error()));
                }

                try
                {
                    // Se copia como char[], con el cero final incluido.
                    char[] caracteres = new char[texto.Length + 1];
                    texto.CopyTo(0, caracteres, 0, texto.Length);
                    caracteres[texto.Length] = '\0';
                    Marshal.Copy(caracteres, 0, donde, caracteres.Length);
                }
                finally
                {
                    // The block must be unlocked before SetClipboardData takes it over.
                    GlobalUnlock(bloque);
                }

                // Si el sistema lo acepta, el bloque pasa a ser suyo y no se
                // libera; si no, se libera aquí.
                if (SetClipboardData(CF_UNICODETEXT, bloque) == IntPtr.Zero)
                {
                    // The error is read before GlobalFree, which could overwrite the last error.
                    int error = Marshal.GetLastWin32Error();
                    GlobalFree(bloque);
                    return ResultadoDePortapapeles.Mal(NO_PUDO,
                        Textos.Activa().T("portapapeles.set_clipboard_data", error));
                }

                return ResultadoDePortapapeles.Bien();
            }
            finally
            {
                // This is in a finally so the clipboard is closed on every return after a
                // successful open; left open, it would block other programs.
                CloseClipboard();
            }
        }
        finally
        {
            if (ventana != IntPtr.Zero)
            {
                // The inner finally has already closed the clipboard by the time the window is
                // destroyed.
                DestroyWindow(ventana);
            }
        }
    }

    // El texto que hay en el portapapeles, o vacío si no hay texto o no se
    // pudo leer.
    public virtual string Leer()
    {
        try
        {
            // This is checked before opening, so an empty or non-text clipboard returns "" without
            // spending the retries.
            if (!IsClipboardFormatAvailable(CF_UNICODETEXT))
            {
                return "";
            }
            // Reading needs no owner window.
            if (!Abrir(IntPtr.Zero))
            {
                return "";
            }
            try
            {
                IntPtr bloque = GetClipboardData(CF_UNICODETEXT);
                if (bloque == IntPtr.Zero)
                {
                    return "";
                }
                IntPtr donde = GlobalLock(bloque);
                if (donde == IntPtr.Zero)
                {
                    return "";
                }
                try
                {
                    // Cadena terminada en cero.
                    return Marshal.PtrToStringUni(donde) ?? "";
                }
                finally
                {
                    GlobalUnlock(bloque);
                }
            }
            finally
            {
                CloseClipboard();
            }
        }
        catch (Exception)
        {
            return "";
        }
    }

    // Varios intentos: otro programa tiene el portapapeles abierto de vez en
    // cuando. INTENTOS intentos con ESPERA_MS entre medias.
    private static bool Abrir(IntPtr ventana)
    {
        for (int i = 0; i < INTENTOS; i++)
        {
            if (OpenClipboard(ventana))
            {
                return true;
            }
            // There is no sleep after the last attempt, so the worst case waits 4 × 80 = 320 ms.
            if (i < INTENTOS - 1)
            {
                Thread.Sleep(ESPERA_MS);
            }
        }
        return false;
    }

    // HWND_MESSAGE: el padre de las ventanas solo de mensajes.
    private static IntPtr HwndMessage()
    {
        return new IntPtr(-3);
    }
}
