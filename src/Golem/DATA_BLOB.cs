using System.Runtime.InteropServices;

namespace Golem;

/// <summary>
/// El <c>DATA_BLOB</c> de crypt32 que usa <see cref="Dpapi"/>: cuántos bytes y dónde están.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct DATA_BLOB
{
    public uint cbData;
    public nint pbData;
}
