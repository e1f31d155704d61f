namespace Golem;

using System;
using System.Collections.Generic;
using Talvivio.Mcp.Server;


// Lo que el Golem le muestra a la persona que lo acaba de arrancar: la línea
// que hay que compartir y cómo pararlo, y a continuación lo que limita o
// compromete la puerta que dice haber abierto.
//
// Se escribe por stderr y no por stdout: en modo stdio stdout es el cable
// JSON-RPC, y un deliverable que ensucia su propio protocolo no es válido.
public static class Banner
{
    // La línea entera que la IA a la otra punta pasa a 'golem_connect': url,
    // token y, si la hay, la huella del certificado.
    public static string LineaDeConexion(string url, string token, string huella)
    {
        // The line is space-separated: url, token and an optional third word. The proxy
        // instructions tell the AI to read it exactly that way.
        string resultado = "golem_connect " + url + " " + token;
        // A blank or whitespace-only fingerprint counts as none, so the line then has only two
        // words after the command.
        if (!string.IsNullOrWhiteSpace(huella))
        {
            resultado = resultado + " " + huella;
        }
        return resultado;
    }

    // Por túnel, la línea lleva la dirección del túnel y va sin huella. Si no,
    // la dirección de esta máquina con el esquema que toca y la huella.
    public static string LineaDelAgente(Ajustes ajustes, Secreto secreto, string huella,
        string tunel, List<string> direcciones)
    {
        if (!string.IsNullOrEmpty(tunel))
        {
            // Through the tunnel the line never carries a fingerprint.
            return LineaDeConexion(tunel, secreto.Token, "");
        }
        string esquema = ajustes.Tls ? "https" : "http";
        return LineaDeConexion(esquema + "://"
            + Destino(direcciones, ajustes.Host, ajustes.Puerto) + ":" + ajustes.Puerto.ToString(),
            secreto.Token, huella);
    }

    // Cómo salió de soltar la línea al portapapeles, y qué hacer cuando salió
    // mal. Vacía si no hubo intento.
    public static List<string> LineasDelPortapapeles(ResultadoDePortapapeles copia)
    {
        return Banner.LineasDelPortapapeles(copia, Textos.Activa());
    }

    public static List<string> LineasDelPortapapeles(ResultadoDePortapapeles copia, Textos textos)
    {
        List<string> lineas = new List<string>();
        if (copia == null)
        {
            return lineas;
        }
        if (copia.Copiado)
        {
            lineas.Add(textos.T("banner.ya_copiada"));
            return lineas;
        }
        // Motivo is the stable, unlocalized code from Portapapeles.
        lineas.Add(textos.T("banner.no_copiada", copia.Motivo));

        // Detrás, qué hacer sin el portapapeles, y el detalle si lo hay.
        lineas.Add(textos.T("banner.no_copiada_2"));
        if (!string.IsNullOrEmpty(copia.Detalle))
        {
            lineas.Add("  " + copia.Detalle);
        }
        return lineas;
    }

    // El aviso de que no hay TLS, en el idioma activo.
    public static string SIN_TLS
    {
        get
        {
            return Textos.Activa().T("banner.sin_tls");
        }
    }

    // El aviso del cortafuegos; vacío si solo se escucha en loopback.
    public static string AvisoDeFirewall(string host, int puerto)
    {
        return Banner.AvisoDeFirewall(host, puerto, Textos.Activa());
    }

    public static string AvisoDeFirewall(string host, int puerto, Textos textos)
    {
        if (new HttpTransportOptions(host, puerto).SoloLoopback())
        {
            return "";
        }
        return textos.T("banner.aviso_de_firewall");
    }

    // Lo que dice la licencia: a quién está puesta, en qué modo arranca y en
    // qué máquina vale. Una licencia que no arranca Golem se cuenta con su
    // motivo y su salida.
    public static List<string> LineasDeLicencia(Licencia licencia)
    {
        return Banner.LineasDeLicencia(licencia, Textos.Activa());
    }

    public static List<string> LineasDeLicencia(Licencia licencia, Textos textos)
    {
        List<string> lineas = new List<string>();
        if (licencia == null)
        {
            return lineas;
        }
        if (!licencia.Arranca)
        {
            // A licence that does not start Golem gets only its reason and exit text; no mode or
            // machine lines follow.
            lineas.Add(textos.T("banner.licencia_no_valida", licencia.Motivo));
            lineas.Add(licencia.Salida);
            return lineas;
        }
        if (licencia.Modo == ModoDeLicencia.Licenciado)
        {
            lineas.Add(textos.T("banner.licencia_ok", licencia.Titular,
                licencia.Clase, licencia.Puestos,
                licencia.IdDeLicencia, licencia.HashCorto,
                licencia.Mantenimiento, licencia.FechaDeBuild));
        }
        else
        {
            if (licencia.SoloMirar())
            {
                lineas.Add(textos.T("banner.licencia_solo_mirar", licencia.EtiquetaDelModo(textos), 1));
            }
            else
            {
                lineas.Add(textos.T("banner.licencia_modo", licencia.EtiquetaDelModo(textos), 1));
            }
            // Si hay una licencia leída, se dice de quién es aunque no cambie el modo.
            if (!string.IsNullOrEmpty(licencia.Ruta) && !string.IsNullOrEmpty(licencia.HashCorto))
            {
                lineas.Add(textos.T("banner.licencia_de", licencia.Titular,
                    licencia.IdDeLicencia, licencia.HashCorto));
            }
        }
        if (!string.IsNullOrEmpty(licencia.Aviso))
        {
            // Va después de la línea del modo.
            lineas.Add(licencia.Aviso);
        }

        // El identificador de la máquina con guiones.
        string esta = Maquina.ConGuiones(licencia.MaquinaDeAqui);
        // With no licence file, only this machine's id is shown. With one, the line also says
        // where the licence is valid: "any" when it names no machine.
        if (string.IsNullOrEmpty(licencia.Ruta))
        {
            lineas.Add(textos.T("banner.esta_maquina", esta));
        }
        else
        {
            string pedida = textos.T("banner.licencia_cualquiera");
            if (!string.IsNullOrEmpty(licencia.MaquinaDeLaLicencia))
            {
                pedida = Maquina.ConGuiones(licencia.MaquinaDeLaLicencia);
            }
            lineas.Add(textos.T("banner.esta_maquina_vale_en", esta, pedida));
        }
        return lineas;
    }

    // El panel: quién es, dónde está, con qué cifra, qué puede hacer y la
    // línea para conectarse.
    public static void DelAgente(Ajustes ajustes, Secreto secreto, string huella,
        string version, string auditoria, int tools, string interprete, Manifiesto scripts, ResultadoDeCortafuegos cortafuegos,
        string tunel, Permiso permiso, IPortapapeles portapapeles,
        HijosMcp hijos)
    {
        // The addresses are read once, so the multiple-IP warning and the connection line use the
        // same list.
        List<string> direcciones = Red.Direcciones();

        string esquema = ajustes.Tls ? "https" : "http";
        bool porTunel = !string.IsNullOrEmpty(tunel);
        Textos textos = ajustes.Textos();

        Linea("");
        Linea(textos.T("banner.cabecera", version, Environment.MachineName));
        Linea("  " + Raya());
        Linea(textos.T("banner.maquina", Environment.MachineName, Environment.UserName));
        Linea(textos.T("banner.escuchando",
            esquema + "://" + new HttpTransportOptions(ajustes.Host, ajustes.Puerto).HostEnUrl() + ":" + ajustes.Puerto.ToString()));

        // El idioma pedido que no se pudo usar.
        if (ajustes.Lengua.HuboIgnorado())
        {
            Linea(textos.T("banner.lang_ignorado", ajustes.Lengua.Ignorado, ajustes.Lengua.Codigo));
        }

        // El puerto pedido que estaba ocupado, y el que se usa en su lugar.
        if (ajustes.PuertoMovidoDe > 0)
        {
            Linea(textos.T("banner.puerto_movido", ajustes.PuertoMovidoDe));
            Linea(textos.T("banner.puerto_movido_2", ajustes.Puerto));
        }

        Linea(textos.T("banner.inactividad", ajustes.MinutosDeInactividad));
        Linea(textos.T("banner.inactividad_tope", ajustes.TopeDeHoras));
        Linea(textos.T("banner.auditoria", auditoria));
        Linea(textos.T("banner.tools", tools, interprete));

        string linea;
        ResultadoDePortapapeles copia;
        List<string> avisoDeCopia;

        foreach (string l in Banner.LineasDeLaLista(permiso, textos))
        {
            Linea(l);
        }
        foreach (string l in Banner.LineasDeScripts(scripts, textos))
        {
            Linea(l);
        }
        foreach (string l in Banner.LineasDeHijosMcp(hijos, textos))
        {
            Linea(l);
        }

        // Through the tunnel, the TLS, firewall and address lines are skipped because the shared
        // line points at the tunnel, not at this machine.
        if (porTunel)
        {
            Linea(textos.T("banner.tunel", tunel));
            Linea(textos.T("banner.tunel_cifra"));
            Linea(textos.T("banner.tunel_sin_huella"));

            // El tope del túnel.
            Linea(textos.T("banner.tunel_tope", Plazos.Techo(), Plazos.TECHO));
            Linea(textos.T("banner.tunel_tope_2"));
            Linea(textos.T("banner.tunel_tope_3"));
        }
        else if (!ajustes.Tls)
        {
            Linea("  " + textos.T("banner.sin_tls"));
            Linea(textos.T("banner.sin_tls_lo_pediste"));
            Linea(textos.T("banner.sin_tls_cifrado"));
        }
        else
        {
            Linea(textos.T("banner.tls"));
        }

        if (!porTunel)
        {
            foreach (string l in Banner.LineasDeCortafuegos(cortafuegos, textos))
            {
                Linea(l);
            }
        }

        if (!porTunel)
        {
            if (direcciones.Count == 0)
            {
                Linea(textos.T("banner.sin_ip"));
            }
            else if (direcciones.Count > 1
                && new HttpTransportOptions(ajustes.Host, ajustes.Puerto).EscuchaEnTodo())
            {
                Linea(textos.T("banner.varias_ips", direcciones.Count));
                Linea(textos.T("banner.varias_ips_2", string.Join(", ", direcciones)));
            }
        }

        linea = Banner.LineaDelAgente(ajustes, secreto, huella, tunel, direcciones);

        // The copy is attempted before the line is printed so its result can be shown right below
        // it. Without a clipboard, copia stays null and no copy lines are printed.
        copia = null;
        if (portapapeles != null)
        {
            copia = portapapeles.Copiar(linea);
        }

        // La línea sale como evento y por la consola.
        Eventos.Emitir("url", "linea", linea);
        Linea("");
        Linea(textos.T("banner.consentimiento"));
        Linea(textos.T("banner.pega_esta_linea"));
        Linea("");
        Linea(linea);
        Linea("");
        avisoDeCopia = Banner.LineasDelPortapapeles(copia, textos);
        foreach (string l in avisoDeCopia)
        {
            Linea(l);
        }
        if (avisoDeCopia.Count > 0)
        {
            Linea("");
        }

        Linea(textos.T("banner.ctrl_c"));
        Linea(textos.T("banner.ctrl_c_2"));
        Linea("");
    }

    // Lo que permiten la lista de tools y el modo de solo lectura.
    public static List<string> LineasDeLaLista(Permiso permiso)
    {
        return Banner.LineasDeLaLista(permiso, Textos.Activa());
    }

    public static List<string> LineasDeLaLista(Permiso permiso, Textos textos)
    {
        List<string> lineas = new List<string>();
        if (permiso == null)
        {
            return lineas;
        }

        // Solo lectura: cuántas tools se ven y cuántas quedan ocultas.
        if (permiso.SoloLectura)
        {
            lineas.Add(textos.T("banner.read_only"));
            // Visible = Vistas.Count - Ocultas: with 20 seen and 6 hidden, the line says 14 and 6.
            lineas.Add(textos.T("banner.read_only_cuentas", permiso.Vistas.Count - permiso.Ocultas, permiso.Ocultas));
            lineas.Add(textos.T("banner.read_only_service"));
        }

        // With every tool allowed there are no patterns to list; the run_powershell note appears
        // only in read-only mode.
        if (permiso.Todas)
        {
            if (permiso.SoloLectura)
            {
                lineas.Add(textos.T("banner.allow_run_powershell"));
            }
            return lineas;
        }

        // Hay lista: los patrones y, fuera de solo lectura, la cuenta.
        lineas.Add(textos.T("banner.allow", string.Join(", ", permiso.Patrones)));
        if (!permiso.SoloLectura)
        {
            lineas.Add(textos.T("banner.allow_cuentas", permiso.Vistas.Count - permiso.Ocultas, permiso.Ocultas));
        }

        // The run_powershell note appears whenever the pattern list does not match it.
        if (!permiso.Casa("run_powershell"))
        {
            lineas.Add(textos.T("banner.allow_run_powershell"));
        }

        return lineas;
    }

    // Qué ha pasado con la apertura del puerto en el cortafuegos.
    public static List<string> LineasDeCortafuegos(ResultadoDeCortafuegos cortafuegos)
    {
        return Banner.LineasDeCortafuegos(cortafuegos, Textos.Activa());
    }

    public static List<string> LineasDeCortafuegos(ResultadoDeCortafuegos cortafuegos, Textos textos)
    {
        List<string> lineas = new List<string>();
        if (cortafuegos == null)
        {
            return lineas;
        }

        lineas.Add(textos.T("banner.firewall", cortafuegos.Nota));

        // Sin regla creada y fuera de loopback, cómo abrirlo a mano.
        if (!cortafuegos.Creada && cortafuegos.Decision != "loopback")
        {
            lineas.Add(textos.T("banner.firewall_cuadro"));
            lineas.Add(textos.T("banner.firewall_cuadro_2"));
        }

        // Reglas que no son de este Golem: se cuentan y no se tocan.
        if (cortafuegos.Ajenas > 0)
        {
            lineas.Add(textos.T("banner.firewall_ajenas", cortafuegos.Ajenas, "Golem"));
            lineas.Add(textos.T("banner.firewall_ajenas_2"));
            lineas.Add(textos.T("banner.firewall_ajenas_3", "Golem"));
        }
        return lineas;
    }

    // Los scripts cargados y los rechazados. Nada si no hay ninguno.
    public static List<string> LineasDeScripts(Manifiesto scripts)
    {
        return Banner.LineasDeScripts(scripts, Textos.Activa());
    }

    public static List<string> LineasDeScripts(Manifiesto scripts, Textos textos)
    {
        List<string> lineas = new List<string>();
        if (scripts == null)
        {
            return lineas;
        }
        if (scripts.Scripts.Count == 0 && scripts.Rechazados.Count == 0)
        {
            return lineas;
        }

        lineas.Add(textos.T("banner.scripts", scripts.Resumen(textos)));

        foreach (ScriptRechazado r in scripts.Rechazados)
        {
            lineas.Add(textos.T("banner.script_rechazado", r.Fichero, r.Motivo));
        }
        return lineas;
    }

    // Los servidores MCP hijos: los vivos, lo que no publicaron y los rechazados.
    public static List<string> LineasDeHijosMcp(HijosMcp hijos)
    {
        return Banner.LineasDeHijosMcp(hijos, Textos.Activa());
    }

    public static List<string> LineasDeHijosMcp(HijosMcp hijos, Textos textos)
    {
        List<string> lineas = new List<string>();
        if (hijos == null || !hijos.Habia)
        {
            return lineas;
        }
        // El fichero está puesto y no hay nada válido: el Golem arranca igual.
        if (hijos.Vivos.Count == 0 && hijos.Rechazados.Count == 0)
        {
            return lineas;
        }

        lineas.Add(textos.T("banner.mcp_cabecera", "golem.mcp.json"));
        foreach (HijoMcp hijo in hijos.Vivos)
        {
            lineas.Add("    " + hijo.LineaDeBanner(textos));
            foreach (ServidorRechazado rechazada in hijo.Rechazadas)
            {
                lineas.Add(textos.T("banner.mcp_no_publicada", rechazada.Alias, rechazada.Codigo, rechazada.Motivo));
            }
        }
        foreach (ServidorRechazado r in hijos.Rechazados)
        {
            lineas.Add(textos.T("banner.mcp_rechazado", r.Alias, r.Codigo, r.Motivo));
        }
        return lineas;
    }

    // El host de la línea. Si se escucha en todas las interfaces, la primera
    // dirección de la máquina o, sin ninguna, su nombre; si no, el host tal cual.
    public static string Destino(List<string> direcciones, string host, int puerto)
    {
        // When not listening on all interfaces, the host goes into the line as configured,
        // whatever it is; an IPv6 address between brackets, as a URL needs it.
        HttpTransportOptions opciones = new HttpTransportOptions(host, puerto);
        if (!opciones.EscuchaEnTodo())
        {
            return opciones.HostEnUrl();
        }
        if (direcciones != null && direcciones.Count > 0)
        {
            return direcciones[0];
        }
        return Environment.MachineName;
    }

    public static void Ayuda(string version)
    {
        Banner.Ayuda(version, Textos.Activa());
    }

    public static void Ayuda(string version, Textos textos)
    {
        Linea(textos.T("ayuda.cabecera", version));
        Linea("");
        Linea(textos.T("ayuda.serve"));
        Linea(textos.T("ayuda.proxy"));
        Linea(textos.T("ayuda.version"));
        Linea(textos.T("ayuda.machine_id"));
        Linea(textos.T("ayuda.machine_id_2"));
        Linea("");
        Linea(textos.T("ayuda.opciones_de_serve"));
        Linea(textos.T("ayuda.host"));
        Linea(textos.T("ayuda.host_2"));
        Linea(textos.T("ayuda.host_3"));
        Linea(textos.T("ayuda.port", Ajustes.PUERTO));
        Linea(textos.T("ayuda.idle_cap_hours", Ajustes.TOPE_DE_HORAS));
        Linea(textos.T("ayuda.idle_minutes", Ajustes.MINUTOS_DE_INACTIVIDAD));
        Linea(textos.T("ayuda.max_output_kb", Ajustes.MAX_SALIDA_KB));
        Linea(textos.T("ayuda.tls"));
        Linea(textos.T("ayuda.tls_2"));
        Linea(textos.T("ayuda.tls_3"));
        Linea(textos.T("ayuda.tunnel"));
        Linea(textos.T("ayuda.tunnel_2"));
        Linea(textos.T("ayuda.tunnel_3"));
        Linea(textos.T("ayuda.allow"));
        Linea(textos.T("ayuda.allow_2"));
        Linea(textos.T("ayuda.allow_ejemplo"));
        Linea(textos.T("ayuda.read_only"));
        Linea(textos.T("ayuda.read_only_2"));
        Linea(textos.T("ayuda.read_only_3"));
        Linea(textos.T("ayuda.eventos"));
        Linea(textos.T("ayuda.eventos_2"));
        Linea(textos.T("ayuda.eventos_3"));
        Linea(textos.T("ayuda.mcp_dir"));
        Linea(textos.T("ayuda.pwsh"));
        Linea(textos.T("ayuda.lang"));
        Linea(textos.T("ayuda.lang_2"));
        Linea(textos.T("ayuda.lang_3"));
        Linea("");
        Linea(textos.T("ayuda.guardian"));
        Linea(textos.T("ayuda.guardian_2"));
        Linea(textos.T("ayuda.guardian_3"));
        Linea(textos.T("ayuda.guardian_4"));
        Linea(textos.T("ayuda.tecnico"));
        Linea("");
        Linea(textos.T("ayuda.token"));
    }

    private static string Raya()
    {
        return "----------------------------------------------------------------";
    }

    private static void Linea(string texto)
    {
        // Siempre a stderr; nunca a stdout.
        Console.Error.WriteLine(texto);
    }
}
