using System.Runtime.InteropServices;

namespace Golem;

// -----------------------------------------------------------------------------
// La pantalla de esta sesion: que monitores hay, con que DPI, y lo que se ve en
// ellos. Todo es user32/gdi32/shcore: fuera de Windows no hay monitores y la
// captura no llega a hacerse (Escritorio.Renderizado dice que no se pinta nada).
// -----------------------------------------------------------------------------

/// <summary>Los monitores y la captura.</summary>
public static class Pantalla {

    // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2: cada monitor con su escala, en pixeles de verdad.
    private static readonly IntPtr POR_MONITOR_V2 = new IntPtr(-4);
    private const int PROCESS_PER_MONITOR_DPI_AWARE = 2;
    private const int MDT_EFFECTIVE_DPI = 0;
    private const uint MONITORINFOF_PRIMARY = 1;
    private const uint DISPLAY_DEVICE_ACTIVE = 1;
    // SRCCOPY, con CAPTUREBLT para que salgan tambien las ventanas en capas.
    private const int SRCCOPY_CAPTUREBLT = 0x00CC0020 | 0x40000000;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX {
        public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER {
        public int biSize; public int biWidth; public int biHeight; public short biPlanes; public short biBitCount;
        public int biCompression; public int biSizeImage; public int biXPelsPerMeter; public int biYPelsPerMeter;
        public int biClrUsed; public int biClrImportant;
    }

    private delegate bool MonitorEnumProc(IntPtr monitor, IntPtr dc, IntPtr rect, IntPtr dato);

    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr valor);
    [DllImport("shcore.dll")] private static extern int SetProcessDpiAwareness(int valor);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr recorte, MonitorEnumProc proc, IntPtr dato);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool GetMonitorInfoW(IntPtr monitor, ref MONITORINFOEX info);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool EnumDisplayDevicesW(string dispositivo, uint numero, ref DISPLAY_DEVICE dd, uint flags);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int tipo, out uint dpiX, out uint dpiY);
    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr ventana);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr ventana, IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int ancho, int alto);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr dc, IntPtr objeto);
    [DllImport("gdi32.dll", SetLastError = true)] private static extern bool BitBlt(IntPtr destino, int x, int y, int ancho, int alto, IntPtr origen, int ox, int oy, int operacion);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr dc, IntPtr mapa, uint primera, uint filas, byte[] bits, ref BITMAPINFOHEADER info, uint uso);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr objeto);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr dc);

    /// <summary>
    /// Que el proceso vea pixeles de verdad: sin esto Windows le miente con un escritorio escalado y
    /// las capturas salen encogidas. Del mas nuevo al mas viejo; si no hay ninguno (o no hay Windows)
    /// se sigue sin el, que nunca para nada.
    /// </summary>
    public static void PrepararDpi() {
        try { if (SetProcessDpiAwarenessContext(POR_MONITOR_V2)) return; } catch (Exception) { }
        try { if (SetProcessDpiAwareness(PROCESS_PER_MONITOR_DPI_AWARE) == 0) return; } catch (Exception) { }
        try { SetProcessDPIAware(); } catch (Exception) { }
    }

    /// <summary>Los monitores de esta sesion, el principal donde Windows lo ponga. Vacia si no se pueden contar.</summary>
    public static List<Monitor> Monitores() {
        List<Monitor> lista = new();
        try {
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (h, dc, r, d) => { lista.Add(Leer(h)); return true; }, IntPtr.Zero);
        } catch (Exception e) {
            Console.Error.WriteLine("[PANTALLA] " + Textos.Activa().T("diag.monitores", e.Message));
            lista.Clear();
        }
        return lista;
    }

    private static Monitor Leer(IntPtr h) {
        MONITORINFOEX info = new() { cbSize = Marshal.SizeOf<MONITORINFOEX>() };
        Monitor m = new();
        if (GetMonitorInfoW(h, ref info)) {
            m.Nombre = info.szDevice ?? "";
            m.Izquierda = info.rcMonitor.Left;
            m.Arriba = info.rcMonitor.Top;
            m.Ancho = info.rcMonitor.Right - info.rcMonitor.Left;
            m.Alto = info.rcMonitor.Bottom - info.rcMonitor.Top;
            m.Principal = (info.dwFlags & MONITORINFOF_PRIMARY) != 0;
        }
        try {
            if (GetDpiForMonitor(h, MDT_EFFECTIVE_DPI, out uint x, out uint y) == 0) { m.DpiX = (int)x; m.DpiY = (int)y; }
        } catch (Exception) { }
        if (m.DpiX != m.DpiY)
            Console.Error.WriteLine("[PANTALLA] " + Textos.Activa().T("diag.dpi", m.Nombre, m.DpiX + "x" + m.DpiY));
        // El primer monitor colgado de ese adaptador: si esta pero no activo, no hay nadie mirando (una
        // sesion RDP desconectada) y lo que se capture sale negro. Si no se sabe, se intenta.
        DISPLAY_DEVICE dd = new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        m.Desconectado = EnumDisplayDevicesW(m.Nombre, 0, ref dd, 0) && (dd.StateFlags & DISPLAY_DEVICE_ACTIVE) == 0;
        return m;
    }

    /// <summary>
    /// Lo que se ve en ese rectangulo del escritorio virtual, en BGRA de arriba abajo. Lanza si GDI no
    /// lo da (una sesion sin escritorio, un escritorio seguro).
    /// </summary>
    public static byte[] Capturar(int izquierda, int arriba, int ancho, int alto) {
        IntPtr pantalla = GetDC(IntPtr.Zero);
        if (pantalla == IntPtr.Zero) throw new InvalidOperationException("GetDC gave no screen device context");
        IntPtr memoria = CreateCompatibleDC(pantalla);
        IntPtr mapa = CreateCompatibleBitmap(pantalla, ancho, alto);
        IntPtr antes = SelectObject(memoria, mapa);
        try {
            if (!BitBlt(memoria, 0, 0, ancho, alto, pantalla, izquierda, arriba, SRCCOPY_CAPTUREBLT))
                throw new InvalidOperationException("BitBlt failed: " + Marshal.GetLastPInvokeErrorMessage());
            SelectObject(memoria, antes);
            // Alto en negativo: las filas salen de arriba abajo, como las quiere el PNG.
            BITMAPINFOHEADER cabecera = new() {
                biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = ancho, biHeight = -alto, biPlanes = 1, biBitCount = 32
            };
            byte[] bits = new byte[ancho * alto * 4];
            if (GetDIBits(memoria, mapa, 0, (uint)alto, bits, ref cabecera, 0) != alto)
                throw new InvalidOperationException("GetDIBits did not give every row");
            return bits;
        } finally {
            SelectObject(memoria, antes);
            DeleteObject(mapa);
            DeleteDC(memoria);
            ReleaseDC(IntPtr.Zero, pantalla);
        }
    }
}
