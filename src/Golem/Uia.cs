using System.Runtime.InteropServices;

namespace Golem;

// -----------------------------------------------------------------------------
// La ventana, mirada desde dentro.
//
// No es capturar lo que se ve: es el arbol de lo que hay, con su nombre, su clase,
// si esta activo y si muestra o esconde lo que escribas. Lo cuenta Windows, por
// UI Automation, y no la imagen.
// -----------------------------------------------------------------------------

/// <summary>El motor de la automatizacion: el que sabe mirar lo de dentro de las ventanas.</summary>
public static class Uia {

    /// <summary>El de siempre: <c>CUIAutomation</c>.</summary>
    public const string CLSID_CUIAutomation = "ff48dba4-60ef-4201-aa87-54103eef594e";

    // Los ids de las propiedades, por numero, para leerlas con
    // GetCurrentPropertyValue.
    public const int UIA_BoundingRectanglePropertyId = 30001;
    /// <summary>
    /// These ids are passed as plain ints to GetCurrentPropertyValue. A wrong value reads a
    /// different property without raising any error.
    /// </summary>
    public const int UIA_ProcessIdPropertyId         = 30002;
    public const int UIA_ControlTypePropertyId       = 30003;
    public const int UIA_NamePropertyId              = 30005;
    public const int UIA_IsEnabledPropertyId         = 30010;
    public const int UIA_AutomationIdPropertyId      = 30011;
    public const int UIA_ClassNamePropertyId         = 30012;
    public const int UIA_IsPasswordPropertyId        = 30019;
    public const int UIA_NativeWindowHandlePropertyId= 30020;
    public const int UIA_IsOffscreenPropertyId       = 30022;

    // Los patrones. Veinte y pico; estos cuatro dicen lo que se puede hacer con un
    // control sin mirarle el nombre a mano: Invoke pulsa, Value escribe,
    // SelectionItem marca cual esta elegido (uno en una lista, tambien en un Tab) y
    // Toggle alterna una casilla.
    public const int UIA_InvokePatternId       = 10000;
    public const int UIA_ValuePatternId        = 10002;
    public const int UIA_SelectionItemPatternId= 10010;
    public const int UIA_TogglePatternId       = 10015;

    // Por donde se recorre el arbol. Son bits, no numeros seguidos: 1, 2 y 4
    // suman 7 (Subtree) sin pisarse.
    public const int TreeScope_Element     = 1;             // solo el propio
    public const int TreeScope_Children    = 2;             // los directos (los hijos crudos)
    public const int TreeScope_Descendants = 4;             // todo lo de debajo
    /// <summary>
    /// A combined scope of 7 covers the element itself plus everything below it. Flags can also be
    /// combined individually, for example Element | Children = 3.
    /// </summary>
    public const int TreeScope_Subtree     = TreeScope_Element | TreeScope_Children | TreeScope_Descendants; // = 7

    /// <summary>El tipo de control de la barra de titulo.</summary>
    public const int UIA_TitleBarControlTypeId = 50037;

    /// <summary>El primer id de los tipos de control: 50000 es un Button, y asi seguido hasta AppBar en 50040.</summary>
    public const int PRIMER_TIPO = 50000;

    /// <summary>Los tipos de control, por su nombre, en orden. UIAutomationClient no los da: solo la constante de cada uno.</summary>
    public static string[] TIPOS = {
        "Button", "Calendar", "CheckBox", "ComboBox", "Edit", "Hyperlink",
        "Image", "ListItem", "List", "Menu", "MenuBar", "MenuItem",
        "ProgressBar", "RadioButton", "ScrollBar", "Slider", "Spinner",
        "StatusBar", "Tab", "TabItem", "Text", "ToolBar", "ToolTip", "Tree",
        "TreeItem", "Custom", "Group", "Thumb", "DataGrid", "DataItem",
        "Document", "SplitButton", "Window", "Pane", "Header", "HeaderItem",
        "Table", "TitleBar", "Separator", "SemanticZoom", "AppBar"
    };

    /// <summary>El motor. Se crea una vez y se guarda.</summary>
    /// <remarks>Se pide al sistema como <c>CUIAutomation</c> por su <c>CLSID</c> y se recibe como <see cref="IUIAutomation"/>.</remarks>
    private static IUIAutomation _motor;
    /// <summary>
    /// The lock guarantees the COM object is created only once, even when several threads ask for
    /// it at the same time.
    /// </summary>
    private static readonly object _candado = new();

    /// <summary>Lo crea si no lo tiene, y lo devuelve. <exception cref="Exception">Si el sistema no lo da, que en una maquina sana no pasa.</exception></summary>
    public static IUIAutomation Motor() {
        lock (_candado) {
            if (_motor != null) return _motor;
            // With throwOnError set to true, an unregistered CLSID throws immediately here,
            // instead of returning null and failing later.
            Type tipo = Type.GetTypeFromCLSID(new Guid(CLSID_CUIAutomation), throwOnError: true);
            if (Activator.CreateInstance(tipo) is not IUIAutomation motor)
                throw new InvalidOperationException("CUIAutomation does not give IUIAutomation.");
            _motor = motor;
            return motor;
        }
    }

    /// <summary>El nombre del tipo de un control, sin tener que saberse la tabla. Lo que no figure, el numero, que es mas dato que un "?".</summary>
    public static string Tipo(int id) {
        // The index into TIPOS relies on the ids being consecutive from 50000. For example, 50037
        // - 50000 = 37, which is "TitleBar", matching UIA_TitleBarControlTypeId. Inserting or
        // reordering a name would shift every later entry.
        int indice = id - PRIMER_TIPO;
        // Ids outside the table, including negative offsets, come back as their number in text.
        return indice >= 0 && indice < TIPOS.Length ? TIPOS[indice] : id.ToString();
    }

    /// <summary>El patron de un control, sin desempaquetarlo. Lo que no tiene no esta: <c>null</c>, y no una excepcion rara.</summary>
    public static object Patron(IUIAutomationElement elemento, int patron) {
        // GetCurrentPattern returns a raw interface pointer, and a zero pointer means the control
        // does not support that pattern.
        IntPtr puntero = elemento.GetCurrentPattern(patron);
        if (puntero == IntPtr.Zero) return null;
        // GetObjectForIUnknown takes its own reference, so releasing the raw pointer in finally
        // balances the reference GetCurrentPattern returned, while the wrapper stays usable.
        try { return Marshal.GetObjectForIUnknown(puntero); }
        finally { Marshal.Release(puntero); }
    }

    /// <summary>El numero de un estado de Toggle, en palabras, porque el numero no lo entiende nadie que no se lea el enum.</summary>
    public static string EstadoDeToggle(int estado) => estado switch {
        0 => "Off",
        1 => "On",
        2 => "Indeterminate",
        _ => estado.ToString()
    };
}
