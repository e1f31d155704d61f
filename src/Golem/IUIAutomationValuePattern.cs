using System.Runtime.InteropServices;

namespace Golem;

/// <summary>Value: escribe el texto de un control, o lo lee.</summary>
[ComImport, Guid("a94cd8b1-0844-4cd6-9d2d-640537ab39e9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationValuePattern {
    void SetValue([MarshalAs(UnmanagedType.BStr)] string val);
    [return: MarshalAs(UnmanagedType.BStr)]
    string get_CurrentValue();
    int get_CurrentIsReadOnly();
}
