using System.Runtime.InteropServices;

namespace Golem;

/// <summary>
/// Un elemento del arbol: una ventana, un boton, una casilla. Se declara hasta GetCurrentPattern (el
/// hueco 16), que es lo que usa <see cref="Uia.Patron"/>: lo demas se lee por GetCurrentPropertyValue.
/// </summary>
[ComImport, Guid("d22108aa-8ac5-49a5-837b-37bbb3d7591e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationElement {
    void SetFocus();
    void GetRuntimeId();
    IUIAutomationElement FindFirst(int scope, IUIAutomationCondition condition);
    IUIAutomationElementArray FindAll(int scope, IUIAutomationCondition condition);
    void FindFirstBuildCache();
    void FindAllBuildCache();
    void BuildUpdatedCache();
    [return: MarshalAs(UnmanagedType.Struct)]
    object GetCurrentPropertyValue(int propertyId);
    void GetCurrentPropertyValueEx();
    void GetCachedPropertyValue();
    void GetCachedPropertyValueEx();
    void GetCurrentPatternAs();
    void GetCachedPatternAs();
    /// <summary>El puntero crudo (IUnknown) del patron, o cero si el control no lo tiene.</summary>
    IntPtr GetCurrentPattern(int patternId);
}

/// <summary>Lo que devuelve FindAll.</summary>
[ComImport, Guid("14314595-b4bc-4055-95f2-58f2e42c9855"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationElementArray {
    int get_Length();
    IUIAutomationElement GetElement(int index);
}
