using System.Runtime.InteropServices;

namespace Golem;

/// <summary>SelectionItem: marca este como el elegido (en una lista, en un Tab).</summary>
[ComImport, Guid("a8efa66a-0fda-421a-9194-38021f3578ea"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationSelectionItemPattern {
    void Select();
    void AddToSelection();
    void RemoveFromSelection();
    int get_CurrentIsSelected();
}
