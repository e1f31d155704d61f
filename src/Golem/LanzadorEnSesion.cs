using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Golem;

/// <summary>
/// Arranca el ayudante del escritorio (<c>golem --desktop-helper</c>) en la sesion del usuario que
/// esta delante. El guardian es un servicio: corre como LocalSystem en la sesion 0, y un proceso normal
/// suyo no veria ningun escritorio. Se copia su propio token, se le cambia la sesion a la activa y se
/// arranca con el en <c>winsta0\default</c>, sin ventana. Si no se puede (no hay Windows, o este proceso
/// no es el servicio y no puede cambiar de sesion), el ayudante es un hijo normal en la sesion propia.
/// </summary>
public class LanzadorEnSesion : ILanzadorDelAyudante {

    private const int TOKEN_SESSION_ID = 12;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const uint TOKEN_DUPLICATE_QUERY_ADJUST = 0x0002 | 0x0008 | 0x0001 | 0x0080 | 0x0100; // duplicate, query, assign primary, adjust default, adjust sessionid
    private const int SECURITY_IMPERSONATION = 2;
    private const int TOKEN_PRIMARY = 1;
    private const uint STARTF_USESTDHANDLES = 0x100;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint HANDLE_FLAG_INHERIT = 1;
    private const int WTS_ACTIVE = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct SECURITY_ATTRIBUTES { public int nLength; public IntPtr lpSecurityDescriptor; public bool bInheritHandle; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO {
        public int cb; public string lpReserved; public string lpDesktop; public string lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute;
        public uint dwFlags; public short wShowWindow; public short cbReserved2; public IntPtr lpReserved2;
        public IntPtr hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO { public int SessionId; public IntPtr pWinStationName; public int State; }

    [DllImport("kernel32.dll")] private static extern int WTSGetActiveConsoleSessionId();
    [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSEnumerateSessionsW(IntPtr servidor, int reservado, int version, out IntPtr sesiones, out int cuantas);
    [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr memoria);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr proceso, uint acceso, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(IntPtr token, uint acceso, IntPtr atributos, int nivel, int tipo, out IntPtr nuevo);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool SetTokenInformation(IntPtr token, int clase, ref int valor, int largo);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(IntPtr token, string aplicacion, System.Text.StringBuilder linea, IntPtr atributosProceso,
        IntPtr atributosHilo, bool heredar, uint flags, IntPtr entorno, string carpeta, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CreatePipe(out IntPtr lectura, out IntPtr escritura, ref SECURITY_ATTRIBUTES sa, int tamano);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetHandleInformation(IntPtr mango, uint mascara, uint flags);
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr proceso, uint codigo);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr mango);

    public string RutaDelExe { get; }

    public LanzadorEnSesion(string rutaDelExe) { RutaDelExe = rutaDelExe; }

    /// <summary>
    /// Lo que va detras del exe: la palabra del ayudante. Si el exe es el host de dotnet
    /// (<c>dotnet golem.dll</c>), delante va golem.dll.
    /// </summary>
    public List<string> Argumentos() {
        List<string> a = new();
        if (string.Equals(Path.GetFileNameWithoutExtension(RutaDelExe), "dotnet", StringComparison.OrdinalIgnoreCase))
            a.Add(typeof(LanzadorEnSesion).Assembly.Location);
        a.Add(AyudanteDeEscritorio.ORDEN);
        return a;
    }

    public IDisposable Lanzar(out Stream entrada, out Stream salida) {
        if (OperatingSystem.IsWindows()) {
            AyudanteEnMarcha enSesion = EnLaSesionActiva(out entrada, out salida);
            if (enSesion != null) return enSesion;
        }
        return Hijo(out entrada, out salida);
    }

    // Un hijo normal, en la sesion de este proceso, con stdin y stdout por tuberias.
    private AyudanteEnMarcha Hijo(out Stream entrada, out Stream salida) {
        ProcessStartInfo si = new(RutaDelExe) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        foreach (string a in Argumentos()) si.ArgumentList.Add(a);
        Process p = Process.Start(si);
        entrada = p.StandardInput.BaseStream;
        salida = p.StandardOutput.BaseStream;
        AyudanteEnMarcha ayudante = new() { Proceso = p, Trabajo = Trabajo() };
        if (ayudante.Trabajo != null) ayudante.Trabajo.Asignar(p);
        return ayudante;
    }

    /// <summary>
    /// Con el token propio en la sesion activa. Null si no se puede cambiar de sesion (hace falta
    /// SE_TCB, que solo tiene el servicio) o no hay sesion activa: entonces va de hijo normal.
    /// </summary>
    private AyudanteEnMarcha EnLaSesionActiva(out Stream entrada, out Stream salida) {
        entrada = null; salida = null;
        int sesion = SesionActiva();
        if (sesion < 0 || sesion == Process.GetCurrentProcess().SessionId) return null;
        IntPtr propio = IntPtr.Zero, token = IntPtr.Zero;
        IntPtr suLectura = IntPtr.Zero, miEscritura = IntPtr.Zero, miLectura = IntPtr.Zero, suEscritura = IntPtr.Zero;
        try {
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_DUPLICATE_QUERY_ADJUST, out propio)) return null;
            if (!DuplicateTokenEx(propio, MAXIMUM_ALLOWED, IntPtr.Zero, SECURITY_IMPERSONATION, TOKEN_PRIMARY, out token)) return null;
            if (!SetTokenInformation(token, TOKEN_SESSION_ID, ref sesion, sizeof(int))) return null;

            SECURITY_ATTRIBUTES sa = new() { nLength = Marshal.SizeOf<SECURITY_ATTRIBUTES>(), bInheritHandle = true };
            if (!CreatePipe(out suLectura, out miEscritura, ref sa, 0) || !CreatePipe(out miLectura, out suEscritura, ref sa, 0))
                throw new IOException("CreatePipe: " + Marshal.GetLastPInvokeErrorMessage());
            // Los extremos de aca no se heredan: si el hijo los tuviera, nunca veria el fin de la entrada.
            SetHandleInformation(miEscritura, HANDLE_FLAG_INHERIT, 0);
            SetHandleInformation(miLectura, HANDLE_FLAG_INHERIT, 0);

            STARTUPINFO si = new() {
                cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default", dwFlags = STARTF_USESTDHANDLES,
                hStdInput = suLectura, hStdOutput = suEscritura
            };
            System.Text.StringBuilder linea = new("\"" + RutaDelExe + "\"");
            foreach (string a in Argumentos()) linea.Append(" \"").Append(a).Append('"');
            // Sin CREATE_NO_WINDOW saldria una consola en el escritorio del usuario, y en cada captura.
            // El entorno (null) es el de este proceso: asi llegan GOLEM_UI_LOCKED y los demas.
            if (!CreateProcessAsUserW(token, null, linea, IntPtr.Zero, IntPtr.Zero, true, CREATE_NO_WINDOW,
                    IntPtr.Zero, Path.GetDirectoryName(RutaDelExe), ref si, out PROCESS_INFORMATION pi))
                throw new IOException("CreateProcessAsUser: " + Marshal.GetLastPInvokeErrorMessage());
            CloseHandle(pi.hThread);
            entrada = new FileStream(new SafeFileHandle(miEscritura, true), FileAccess.Write, 1);
            salida = new FileStream(new SafeFileHandle(miLectura, true), FileAccess.Read, 1);
            miEscritura = IntPtr.Zero; miLectura = IntPtr.Zero;
            AyudanteEnMarcha ayudante = new() { Mango = pi.hProcess, Trabajo = Trabajo() };
            if (ayudante.Trabajo != null) ayudante.Trabajo.Asignar(pi.hProcess);
            return ayudante;
        } finally {
            foreach (IntPtr h in new[] { propio, token, suLectura, suEscritura, miEscritura, miLectura })
                if (h != IntPtr.Zero) CloseHandle(h);
        }
    }

    /// <summary>La sesion con alguien delante: la primera activa (una RDP tambien vale), si no la de la consola.</summary>
    private static int SesionActiva() {
        if (WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out IntPtr lista, out int cuantas)) {
            try {
                int tamano = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (int i = 0; i < cuantas; i++) {
                    WTS_SESSION_INFO s = Marshal.PtrToStructure<WTS_SESSION_INFO>(lista + i * tamano);
                    if (s.State == WTS_ACTIVE && s.SessionId != 0) return s.SessionId;
                }
            } finally { WTSFreeMemory(lista); }
        }
        return WTSGetActiveConsoleSessionId();
    }

    // El ayudante muere con este proceso aunque este caiga sin soltarlo.
    private static TrabajoDeWindows Trabajo() {
        try { return new TrabajoDeWindows(); } catch (Exception) { return null; }
    }

    /// <summary>Un ayudante arrancado: al soltarlo se para, y con el su trabajo.</summary>
    private sealed class AyudanteEnMarcha : IDisposable {
        public Process Proceso;
        public IntPtr Mango;
        public TrabajoDeWindows Trabajo;

        public void Dispose() {
            if (Proceso != null) {
                try { if (!Proceso.HasExited) Proceso.Kill(true); } catch (Exception) { }
                Proceso.Dispose();
            }
            if (Mango != IntPtr.Zero) {
                TerminateProcess(Mango, 1);
                CloseHandle(Mango);
                Mango = IntPtr.Zero;
            }
            if (Trabajo != null) { try { Trabajo.Dispose(); } catch (Exception) { } }
        }
    }
}
