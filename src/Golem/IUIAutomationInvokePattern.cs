using System.Runtime.InteropServices;

namespace Golem;

/// <summary>Invoke: pulsa (un boton, un menu, un enlace).</summary>
[ComImport, Guid("fb377fbe-8ea6-46d5-9c73-6499642d3059"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationInvokePattern {
    void Invoke();
}
