using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Golem;

/// <summary>
/// Cifrado de Windows (DPAPI) con <c>CryptProtectData</c> y <c>CryptUnprotectData</c>.
///
/// <c>Proteger</c> sella con la sesión del usuario; <c>ProtegerParaLaMaquina</c> sella con esta
/// máquina, para que pueda leerse sin una sesión de usuario abierta.
/// </summary>
public static class Dpapi
{
    /// <summary>
    /// Without a user interface: DPAPI fails instead of prompting, so it can be called from a
    /// service.
    /// </summary>
    private const uint CRYPTPROTECT_UI_FORBIDDEN = 0x1;
    /// <summary>Ligado a la máquina, no a la sesión.</summary>
    private const uint CRYPTPROTECT_LOCAL_MACHINE = 0x4;

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref DATA_BLOB entrada, string descripcion, nint entropia, nint reservado, nint aviso, uint banderas, ref DATA_BLOB salida);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB entrada, nint descripcion, nint entropia, nint reservado, nint aviso, uint banderas, ref DATA_BLOB salida);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memoria);

    /// <summary>Sella <paramref name="datos"/> para que solo este mismo usuario pueda desencriptarlos.</summary>
    public static byte[] Proteger(byte[] datos) => Llamar(datos, cifrar: true, banderas: CRYPTPROTECT_UI_FORBIDDEN);

    /// <summary>Como <see cref="Proteger"/>, pero ligado a la MÁQUINA y no a la sesión de Windows: lo puede leer <see cref="Desproteger"/> sin un usuario con la sesión abierta, por ejemplo desde un servicio.</summary>
    public static byte[] ProtegerParaLaMaquina(byte[] datos) => Llamar(datos, cifrar: true, banderas: CRYPTPROTECT_UI_FORBIDDEN | CRYPTPROTECT_LOCAL_MACHINE);

    /// <summary>Desencripta algo sellado con <see cref="Proteger"/> o <see cref="ProtegerParaLaMaquina"/>.</summary>
    public static byte[] Desproteger(byte[] datos) => Llamar(datos, cifrar: false, banderas: CRYPTPROTECT_UI_FORBIDDEN);

    private static byte[] Llamar(byte[] datos, bool cifrar, uint banderas)
    {
        // An empty array is allowed; only null is refused.
        if (datos is null) throw new ArgumentNullException(nameof(datos));

        var entrada = default(DATA_BLOB);
        var salida = default(DATA_BLOB);
        // Pinned so the address handed to crypt32 stays valid for the whole native call.
        var alfiler = GCHandle.Alloc(datos, GCHandleType.Pinned);
        try
        {
            entrada.cbData = (uint)datos.Length;
            entrada.pbData = alfiler.AddrOfPinnedObject();

            var ok = cifrar
                ? CryptProtectData(ref entrada, null, nint.Zero, nint.Zero, nint.Zero, banderas, ref salida)
                : CryptUnprotectData(ref entrada, nint.Zero, nint.Zero, nint.Zero, nint.Zero, banderas, ref salida);

            // Read right after the call, because SetLastError keeps the error only until the next
            // P/Invoke.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());

            var resultado = new byte[salida.cbData];
            // DPAPI allocates the output buffer with LocalAlloc; it is copied into managed memory
            // before being released below.
            Marshal.Copy(salida.pbData, resultado, 0, (int)salida.cbData);
            return resultado;
        }
        finally
        {
            // Runs on both success and failure. The output buffer is freed only if DPAPI actually
            // allocated one.
            alfiler.Free();
            if (salida.pbData != nint.Zero) LocalFree(salida.pbData);
        }
    }
}
