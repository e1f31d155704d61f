using System.Text.Json.Nodes;
using Talvivio.Mcp.Server;

namespace Golem;

/// <summary>
/// Las tools del escritorio: la captura de pantalla, las ventanas y controles (UI Automation), actuar
/// sobre un control por su patron, y llevar la sesion a la consola. En <c>serve</c> el agente ya esta en
/// la sesion del usuario y corren aqui; en el guardian van por la <see cref="ViaDelAyudante"/> al
/// ayudante, que corre este mismo <see cref="Ejecutar"/> en la sesion del usuario.
/// </summary>
public static class ToolsDeEscritorio {

    public const string CAPTURA = "screenshot";
    public const string ARBOL = "ui_tree";
    public const string ACTUAR = "ui_act";
    public const string A_LA_CONSOLA = "session_to_console";

    /// <summary>Las cuatro, para que un script no se publique con el nombre de una de ellas.</summary>
    public static readonly string[] NOMBRES = { CAPTURA, ARBOL, ACTUAR, A_LA_CONSOLA };

    // Lo mas que se cuenta del arbol en una llamada: mas no cabe en la cabeza de nadie.
    public const int TOPE_DE_NODOS = 400;
    public const int TOPE_DE_PROFUNDIDAD = 12;

    public static int Publicar(McpServer mcp, Auditoria log, Permiso permiso, ToolsDelAgente tools, Manifiesto manifiesto) {
        return Publicar(mcp, log, permiso, tools, manifiesto, null);
    }

    /// <summary>Registra las tools por el permiso. Con via, cada llamada va al ayudante; sin ella, corre aqui.</summary>
    public static int Publicar(McpServer mcp, Auditoria log, Permiso permiso, ToolsDelAgente tools, Manifiesto manifiesto, ViaDelAyudante via) {
        int antes = mcp.Tools().Count;
        Registrar(mcp, log, permiso, via, CAPTURA,
            "Takes a screenshot of this machine's desktop as seen by the logged-on user, as a PNG image. "
            + "Without 'monitor', the whole desktop (every monitor); with it, that monitor only (1 is the first). "
            + "Refuses when the session is locked or when no monitor is drawing (an RDP session that was closed): "
            + "then call '" + A_LA_CONSOLA + "'.",
            "{\"type\":\"object\",\"properties\":{"
            + "\"monitor\":{\"type\":\"integer\",\"description\":\"Which monitor, from 1; all of them if absent.\"}}}");
        Registrar(mcp, log, permiso, via, ARBOL,
            "The windows and controls on the desktop, from UI Automation: name, type, class, automation_id, whether "
            + "it is enabled, whether it hides what is typed (password), its rectangle and the actions it takes "
            + "(invoke, value, select, toggle). Without 'window', the top-level windows with their 'window' handle; "
            + "with it, the controls inside that window.",
            "{\"type\":\"object\",\"properties\":{"
            + "\"window\":{\"type\":\"integer\",\"description\":\"The window handle that a previous ui_tree gave.\"},"
            + "\"depth\":{\"type\":\"integer\",\"description\":\"How many levels down (1 without window, 4 with it; at most "
            + TOPE_DE_PROFUNDIDAD + ").\"}}}");
        Registrar(mcp, log, permiso, via, ACTUAR,
            "Acts on a control of a window through UI Automation, as ui_tree lists it: 'invoke' presses it, 'value' "
            + "writes 'value' into it, 'select' selects it (a list item, a tab), 'toggle' flips a check box. "
            + "The control is found inside 'window' by its automation_id and/or name.",
            "{\"type\":\"object\",\"properties\":{"
            + "\"window\":{\"type\":\"integer\",\"description\":\"The window handle from ui_tree.\"},"
            + "\"automation_id\":{\"type\":\"string\",\"description\":\"The control's automation_id.\"},"
            + "\"name\":{\"type\":\"string\",\"description\":\"The control's name.\"},"
            + "\"action\":{\"type\":\"string\",\"enum\":[\"invoke\",\"value\",\"select\",\"toggle\"]},"
            + "\"value\":{\"type\":\"string\",\"description\":\"What to write, with action=value.\"}},"
            + "\"required\":[\"window\",\"action\"]}");
        Registrar(mcp, log, permiso, via, A_LA_CONSOLA,
            "Moves this agent's Windows session to the console (tscon <id> /dest:console), so that the desktop keeps "
            + "drawing after an RDP client disconnects. The RDP client is disconnected by it. Needs the agent elevated.",
            "{\"type\":\"object\",\"properties\":{}}");

        // Un script con el nombre de una tool propia no se publica: la del agente gana, tambien la que
        // el permiso oculta.
        if (manifiesto != null) {
            List<string> nativas = new(NOMBRES);
            foreach (McpTool t in mcp.Tools()) nativas.Add(t.Name);
            if (permiso != null) nativas.AddRange(permiso.Vistas);
            manifiesto.SaltarNativas(nativas);
        }
        return mcp.Tools().Count - antes;
    }

    private static void Registrar(McpServer mcp, Auditoria log, Permiso permiso, ViaDelAyudante via,
                                  string nombre, string descripcion, string esquema) {
        ToolAuditada.Registrar(mcp, log, nombre, descripcion, esquema,
            (args, ct) => via != null ? via.LlamarAsync(nombre, args, ct) : Task.Run(() => Ejecutar(nombre, args, log), ct),
            permiso);
    }

    /// <summary>Corre una tool del escritorio aqui mismo y da su resultado. Es lo que corre el ayudante.</summary>
    public static JsonNode Ejecutar(string nombre, JsonNode args, Auditoria log) {
        try {
            switch (nombre) {
                case CAPTURA: return Captura(args);
                case ARBOL: return Arbol(args);
                case ACTUAR: return Actuar(args);
                case A_LA_CONSOLA: return ALaConsola(log);
                default:
                    return Fallo.De("tool_desconocida", $"'{nombre}' is not a desktop tool.",
                        "The desktop tools are: " + string.Join(", ", NOMBRES) + ".");
            }
        } catch (Exception e) when (e is PlatformNotSupportedException || e is DllNotFoundException || e is EntryPointNotFoundException) {
            return Fallo.De("sin_escritorio", $"'{nombre}' needs the Windows desktop, and this machine does not give it: {e.Message}",
                "It only works on Windows, with someone logged on to the desktop.");
        } catch (Exception e) {
            return Fallo.De("fallo_del_escritorio", $"'{nombre}' failed: {e.Message}",
                "Look at ui_tree or a screenshot again: the window may have changed or closed.");
        }
    }

    // -- screenshot -------------------------------------------------------------

    private static JsonNode Captura(JsonNode args) {
        JsonNode mal = Entero(args, "monitor", out int? cual);
        if (mal != null) return mal;
        if (Escritorio.Bloqueado())
            return Fallo.De("sesion_bloqueada", "The session is locked: there is only the lock screen, and it is not captured.",
                "Ask the person at the machine to unlock it, or try again later.");
        IEscritorio escritorio = new Escritorio();
        if (!escritorio.Renderizado())
            return Fallo.De("nada_en_pantalla", "No monitor of this session is drawing (a closed RDP session, or no monitor at all): a capture would come out black.",
                $"Call '{A_LA_CONSOLA}' to move the session to the console, then try again.");

        List<Monitor> monitores = Pantalla.Monitores();
        int izquierda, arriba, derecha, abajo;
        if (cual.HasValue) {
            if (cual.Value < 1 || cual.Value > monitores.Count)
                return Fallo.Invalido("monitor", cual.Value.ToString(), "has to be between 1 and " + monitores.Count);
            Monitor m = monitores[cual.Value - 1];
            izquierda = m.Izquierda; arriba = m.Arriba; derecha = m.Izquierda + m.Ancho; abajo = m.Arriba + m.Alto;
        } else {
            // El escritorio entero: el rectangulo que cubre todos los monitores.
            izquierda = int.MaxValue; arriba = int.MaxValue; derecha = int.MinValue; abajo = int.MinValue;
            foreach (Monitor m in monitores) {
                izquierda = Math.Min(izquierda, m.Izquierda); arriba = Math.Min(arriba, m.Arriba);
                derecha = Math.Max(derecha, m.Izquierda + m.Ancho); abajo = Math.Max(abajo, m.Arriba + m.Alto);
            }
        }
        int ancho = derecha - izquierda, alto = abajo - arriba;
        byte[] png = Png.Codificar(ancho, alto, Pantalla.Capturar(izquierda, arriba, ancho, alto));

        JsonObject datos = new() {
            ["width"] = ancho, ["height"] = alto, ["left"] = izquierda, ["top"] = arriba,
            ["monitors"] = monitores.Count, ["bytes"] = png.Length
        };
        if (cual.HasValue) datos["monitor"] = cual.Value;
        JsonObject imagen = new() { ["type"] = "image", ["data"] = Convert.ToBase64String(png), ["mimeType"] = "image/png" };
        JsonObject texto = new() { ["type"] = "text", ["text"] = datos.ToJsonString() };
        return new JsonObject { ["content"] = new JsonArray(imagen, texto) };
    }

    // -- ui_tree ------------------------------------------------------------------

    private static JsonNode Arbol(JsonNode args) {
        JsonNode mal = Entero(args, "window", out int? ventana);
        if (mal != null) return mal;
        mal = Entero(args, "depth", out int? hondo);
        if (mal != null) return mal;
        int profundidad = Math.Clamp(hondo ?? (ventana.HasValue ? 4 : 1), 1, TOPE_DE_PROFUNDIDAD);

        IUIAutomation motor = Uia.Motor();
        IUIAutomationElement raiz = ventana.HasValue ? motor.ElementFromHandle(new IntPtr(ventana.Value)) : motor.GetRootElement();
        IUIAutomationCondition todos = motor.CreateTrueCondition();
        int nodos = 0;
        JsonObject arbol = Nodo(raiz, todos, profundidad, ref nodos);
        JsonObject r = new() { ["tree"] = arbol, ["nodes"] = nodos, ["truncated"] = nodos >= TOPE_DE_NODOS };
        return McpToolResult.Json(r);
    }

    private static JsonObject Nodo(IUIAutomationElement e, IUIAutomationCondition todos, int quedan, ref int nodos) {
        nodos++;
        JsonObject n = Describir(e);
        if (quedan <= 0 || nodos >= TOPE_DE_NODOS) return n;
        IUIAutomationElementArray hijos = e.FindAll(Uia.TreeScope_Children, todos);
        int cuantos = hijos == null ? 0 : hijos.get_Length();
        if (cuantos == 0) return n;
        JsonArray lista = new();
        for (int i = 0; i < cuantos && nodos < TOPE_DE_NODOS; i++)
            lista.Add(Nodo(hijos.GetElement(i), todos, quedan - 1, ref nodos));
        n["children"] = lista;
        return n;
    }

    /// <summary>Lo que se sabe de un control, y lo que se puede hacer con el.</summary>
    private static JsonObject Describir(IUIAutomationElement e) {
        JsonObject n = new();
        n["name"] = Texto(e, Uia.UIA_NamePropertyId);
        n["type"] = Uia.Tipo(Numero(e, Uia.UIA_ControlTypePropertyId));
        n["class"] = Texto(e, Uia.UIA_ClassNamePropertyId);
        string id = Texto(e, Uia.UIA_AutomationIdPropertyId);
        if (id.Length > 0) n["automation_id"] = id;
        int ventana = Numero(e, Uia.UIA_NativeWindowHandlePropertyId);
        if (ventana != 0) n["window"] = ventana;
        n["pid"] = Numero(e, Uia.UIA_ProcessIdPropertyId);
        n["enabled"] = Logico(e, Uia.UIA_IsEnabledPropertyId);
        if (Logico(e, Uia.UIA_IsOffscreenPropertyId)) n["offscreen"] = true;
        bool oculto = Logico(e, Uia.UIA_IsPasswordPropertyId);
        if (oculto) n["password"] = true;
        if (e.GetCurrentPropertyValue(Uia.UIA_BoundingRectanglePropertyId) is double[] r && r.Length == 4)
            n["rect"] = new JsonArray((int)r[0], (int)r[1], (int)r[2], (int)r[3]);

        JsonArray acciones = new();
        if (Uia.Patron(e, Uia.UIA_InvokePatternId) != null) acciones.Add("invoke");
        if (Uia.Patron(e, Uia.UIA_ValuePatternId) is IUIAutomationValuePattern valor) {
            acciones.Add("value");
            // Lo que esconde lo que se escribe no se lee.
            if (!oculto) n["value"] = valor.get_CurrentValue();
        }
        if (Uia.Patron(e, Uia.UIA_SelectionItemPatternId) is IUIAutomationSelectionItemPattern elegible) {
            acciones.Add("select");
            n["selected"] = elegible.get_CurrentIsSelected() != 0;
        }
        if (Uia.Patron(e, Uia.UIA_TogglePatternId) is IUIAutomationTogglePattern casilla) {
            acciones.Add("toggle");
            n["toggle"] = Uia.EstadoDeToggle(casilla.get_CurrentToggleState());
        }
        if (acciones.Count > 0) n["actions"] = acciones;
        return n;
    }

    // -- ui_act -------------------------------------------------------------------

    private static JsonNode Actuar(JsonNode args) {
        JsonNode mal = Entero(args, "window", out int? ventana);
        if (mal != null) return mal;
        if (!ventana.HasValue) return Fallo.Invalido("window", "(nothing)", "has to be the window handle that ui_tree gave");
        string accion = ToolsDeScripts.Cadena(ToolsDeScripts.Dado(args, "action"));
        string id = ToolsDeScripts.Cadena(ToolsDeScripts.Dado(args, "automation_id"));
        string nombre = ToolsDeScripts.Cadena(ToolsDeScripts.Dado(args, "name"));
        string valor = ToolsDeScripts.Cadena(ToolsDeScripts.Dado(args, "value"));
        int patron = accion switch {
            "invoke" => Uia.UIA_InvokePatternId,
            "value" => Uia.UIA_ValuePatternId,
            "select" => Uia.UIA_SelectionItemPatternId,
            "toggle" => Uia.UIA_TogglePatternId,
            _ => 0
        };
        if (patron == 0) return Fallo.Invalido("action", ToolsDeScripts.Crudo(ToolsDeScripts.Dado(args, "action")), "has to be invoke, value, select or toggle");
        if (string.IsNullOrEmpty(id) && string.IsNullOrEmpty(nombre))
            return Fallo.Invalido("automation_id", "(nothing)", "has to be given, or 'name': they say which control");
        if (accion == "value" && valor == null) return Fallo.Invalido("value", ToolsDeScripts.Crudo(ToolsDeScripts.Dado(args, "value")), "has to be the text to write");

        IUIAutomation motor = Uia.Motor();
        IUIAutomationElement raiz = motor.ElementFromHandle(new IntPtr(ventana.Value));
        IUIAutomationCondition condicion = null;
        if (!string.IsNullOrEmpty(id)) condicion = motor.CreatePropertyCondition(Uia.UIA_AutomationIdPropertyId, id);
        if (!string.IsNullOrEmpty(nombre)) {
            IUIAutomationCondition porNombre = motor.CreatePropertyCondition(Uia.UIA_NamePropertyId, nombre);
            condicion = condicion == null ? porNombre : motor.CreateAndCondition(condicion, porNombre);
        }
        IUIAutomationElement control = raiz.FindFirst(Uia.TreeScope_Subtree, condicion);
        if (control == null)
            return Fallo.De("control_no_encontrado", $"No control in window {ventana.Value} has " + Quien(id, nombre) + ".",
                "Call ui_tree with that window to see its controls as they are now.");

        object p = Uia.Patron(control, patron);
        if (p == null) {
            JsonObject cuerpo = Fallo.Cuerpo("accion_no_admitida", $"The control with {Quien(id, nombre)} does not take '{accion}'.",
                "Use one of the actions that ui_tree lists for it.");
            cuerpo["control"] = Describir(control);
            return McpToolResult.ErrorJson(cuerpo);
        }
        switch (accion) {
            case "invoke": ((IUIAutomationInvokePattern)p).Invoke(); break;
            case "value": ((IUIAutomationValuePattern)p).SetValue(valor); break;
            case "select": ((IUIAutomationSelectionItemPattern)p).Select(); break;
            case "toggle": ((IUIAutomationTogglePattern)p).Toggle(); break;
        }
        // Como quedo, leido otra vez: un invoke puede haber cerrado la ventana, y entonces no hay nada que leer.
        JsonObject r = new() { ["done"] = accion };
        try { r["control"] = Describir(control); } catch (Exception) { }
        return McpToolResult.Json(r);
    }

    private static string Quien(string id, string nombre) {
        if (string.IsNullOrEmpty(nombre)) return $"automation_id '{id}'";
        if (string.IsNullOrEmpty(id)) return $"name '{nombre}'";
        return $"automation_id '{id}' and name '{nombre}'";
    }

    // -- session_to_console -------------------------------------------------------

    private static JsonNode ALaConsola(Auditoria log) {
        ResultadoDeConsola r = new Consola(new Terminal(), log).Reasignar(Maquina.Elevado());
        bool bien = r.Decision == Consola.REASIGNAR || r.Decision == Consola.YA_EN_CONSOLA;
        JsonObject cuerpo = bien ? new JsonObject { ["decision"] = r.Decision, ["message"] = r.Nota }
            : Fallo.Cuerpo(r.Decision, r.Nota, Recuperacion(r.Decision));
        cuerpo["session"] = r.Id;
        cuerpo["before"] = r.Antes;
        cuerpo["after"] = r.Despues;
        cuerpo["on_console"] = r.EnLaConsola;
        if (r.Salida.Length > 0) cuerpo["output"] = r.Salida;
        return bien ? McpToolResult.Json(cuerpo) : McpToolResult.ErrorJson(cuerpo);
    }

    private static string Recuperacion(string decision) => decision switch {
        Consola.SIN_PERMISO => "Start the agent elevated (as administrator), or through the guardian service.",
        Consola.SIN_HERRAMIENTA => "This needs Windows with query.exe and tscon.exe (Remote Desktop Services); there is no other way.",
        Consola.TSCON_FALLO => "Read tscon's output above: usually the session is already being moved, or the console is in use.",
        _ => "Nothing was touched. Check with host_info which session the agent runs in."
    };

    // -- ayudas ---------------------------------------------------------------------

    /// <summary>Un entero opcional: null si no viene; el fallo si viene y no es un entero.</summary>
    private static JsonNode Entero(JsonNode args, string nombre, out int? valor) {
        valor = null;
        JsonNode nodo = ToolsDeScripts.Dado(args, nombre);
        if (nodo == null) return null;
        if (!ToolsDeScripts.Entero(nodo, out string texto) || !int.TryParse(texto, out int v))
            return Fallo.Invalido(nombre, ToolsDeScripts.Crudo(nodo), "has to be a whole number");
        valor = v;
        return null;
    }

    private static string Texto(IUIAutomationElement e, int propiedad) => e.GetCurrentPropertyValue(propiedad) as string ?? "";

    private static int Numero(IUIAutomationElement e, int propiedad) => e.GetCurrentPropertyValue(propiedad) is int n ? n : 0;

    private static bool Logico(IUIAutomationElement e, int propiedad) => e.GetCurrentPropertyValue(propiedad) is bool b && b;
}
