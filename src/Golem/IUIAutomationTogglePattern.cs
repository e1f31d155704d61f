using System.Runtime.InteropServices;

namespace Golem;

/// <summary>Toggle: alterna una casilla. El estado, en palabras, con <see cref="Uia.EstadoDeToggle"/>.</summary>
[ComImport, Guid("94cf8058-9b8d-4ab9-8bfd-4cd0a33c8c70"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationTogglePattern {
    void Toggle();
    int get_CurrentToggleState();
}
