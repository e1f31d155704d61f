using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Golem;

/// <summary>
/// Envuelve los procesos que lanzamos en un Job Object de Windows.
///
/// Por qué existe. Matar solo por nombre deja vivos a los hijos de un hijo; con el
/// Job, todo lo que nace de un proceso envuelto cae con él.
///
/// El Job se crea con <c>KILL_ON_JOB_CLOSE</c>: al cerrarse su handle, también
/// cuando el proceso que lo creó se cae, los procesos asignados mueren con él.
/// Si el Job no se puede crear o configurar, <c>Disponible</c> da falso.
/// </summary>
public class TrabajoDeWindows : IDisposable
{
    /// <summary>
    /// 9 is the JobObjectExtendedLimitInformation class; the struct passed must match it.
    /// </summary>
    private const int INFO_LIMITES_EXTENDIDOS = 9;
    private const int MATAR_AL_CERRAR = 0x00002000;

    private IntPtr _mango;
    private bool _vivo;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsProcessInJob(nint proceso, nint job, out bool dentro);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateJobObject(nint atributos, string nombre);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(nint job, int clase, nint info, uint tamano);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(nint job, nint proceso);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint mango);

    public bool Disponible
    {
        get { return _vivo; }
    }

    public TrabajoDeWindows()
    {
        _mango = IntPtr.Zero;
        _vivo = false;
        // An unnamed job with default attributes; no other process can open it by name.
        _mango = CreateJobObject(IntPtr.Zero, null);
        if (_mango == IntPtr.Zero)
        {
            Console.Error.WriteLine("[TRABAJO] " + Textos.Activa().T("diag.job_object", Marshal.GetLastWin32Error()));
            return;
        }
        if (!FijarMatarAlCerrar())
        {
            Console.Error.WriteLine("[TRABAJO] " + Textos.Activa().T("diag.kill_on_job_close", Marshal.GetLastWin32Error()));
            // The handle is closed here so a job without kill-on-close is never used.
            CloseHandle(_mango);
            _mango = IntPtr.Zero;
            return;
        }
        _vivo = true;
    }

    public bool Asignar(IntPtr mango)
    {
        if (!_vivo || mango == IntPtr.Zero)
        {
            return false;
        }
        // AssignProcessToJobObject fails if the handle lacks the required access or the process
        // cannot join this job; the false result is passed back.
        return AssignProcessToJobObject(_mango, mango);
    }

    public bool Asignar(Process proceso)
    {
        if (!_vivo || proceso == null)
        {
            return false;
        }
        try
        {
            return AssignProcessToJobObject(_mango, proceso.Handle);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("[TRABAJO] " + Textos.Activa().T("diag.asignar_proceso", e.Message));
            return false;
        }
    }

    /// <summary>
    /// Si un proceso ya está en este trabajo; falso si no se puede saber.
    /// </summary>
    public bool Contiene(Process proceso)
    {
        if (!_vivo || proceso == null)
        {
            return false;
        }
        try
        {
            bool dentro;
            if (!IsProcessInJob(proceso.Handle, _mango, out dentro))
            {
                return false;
            }
            return dentro;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (_mango == IntPtr.Zero)
        {
            return;
        }
        // Closing the last handle kills every assigned process, because of the limit set in
        // FijarMatarAlCerrar.
        CloseHandle(_mango);
        _mango = IntPtr.Zero;
        _vivo = false;
    }

    private bool FijarMatarAlCerrar()
    {
        JOBOBJECT_EXTENDED_LIMIT_INFORMATION info = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
        info.BasicLimitInformation.LimitFlags = MATAR_AL_CERRAR;
        int tamano = Marshal.SizeOf(typeof(JOBOBJECT_EXTENDED_LIMIT_INFORMATION));
        IntPtr puntero = Marshal.AllocHGlobal(tamano);
        try
        {
            // false: the fresh block holds no earlier structure whose contents would need freeing.
            Marshal.StructureToPtr(info, puntero, false);
            return SetInformationJobObject(_mango, INFO_LIMITES_EXTENDIDOS, puntero, (uint)tamano);
        }
        finally
        {
            Marshal.FreeHGlobal(puntero);
        }
    }
}
