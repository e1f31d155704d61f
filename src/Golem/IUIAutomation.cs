using System.Runtime.InteropServices;

namespace Golem;

// -----------------------------------------------------------------------------
// Las interfaces COM de UI Automation, como las da UIAutomationClient.h. El orden
// de los metodos es el de la vtable: un hueco o uno de mas y se llama a otro
// metodo sin ningun error. Los que no se usan se declaran igual, sin argumentos,
// para guardar el sitio.
// -----------------------------------------------------------------------------

/// <summary>El motor (<c>CUIAutomation</c>): la raiz, los elementos por ventana y las condiciones de busqueda.</summary>
[ComImport, Guid("30cbe57d-d9d0-452a-ab13-7ac5ac4825ee"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomation {
    void CompareElements();
    void CompareRuntimeIds();
    IUIAutomationElement GetRootElement();
    IUIAutomationElement ElementFromHandle(IntPtr hwnd);
    void ElementFromPoint();
    void GetFocusedElement();
    void GetRootElementBuildCache();
    void ElementFromHandleBuildCache();
    void ElementFromPointBuildCache();
    void GetFocusedElementBuildCache();
    void CreateTreeWalker();
    void get_ControlViewWalker();
    void get_ContentViewWalker();
    void get_RawViewWalker();
    void get_RawViewCondition();
    IUIAutomationCondition get_ControlViewCondition();
    void get_ContentViewCondition();
    void CreateCacheRequest();
    IUIAutomationCondition CreateTrueCondition();
    void CreateFalseCondition();
    IUIAutomationCondition CreatePropertyCondition(int propertyId, [MarshalAs(UnmanagedType.Struct)] object value);
    void CreatePropertyConditionEx();
    IUIAutomationCondition CreateAndCondition(IUIAutomationCondition condition1, IUIAutomationCondition condition2);
}

/// <summary>Una condicion de busqueda. No tiene metodos propios: se crea en el motor y se le pasa a FindFirst/FindAll.</summary>
[ComImport, Guid("352ffba8-0973-437c-a61f-f64cafd81df9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IUIAutomationCondition {
}
