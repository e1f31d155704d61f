using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Golem;

/// <summary>
/// La regla de entrada del cortafuegos de Windows para el puerto del agente: se crea al arrancar si
/// hace falta y se puede, y se borra al salir. Las que quedaron de un agente que no llego a borrarlas
/// las barre el siguiente, si su puerto ya no lo usa nadie.
/// </summary>
public class Cortafuegos
{
    /// <summary>Las reglas de Golem se llaman asi, con el puerto detras.</summary>
    public const string PREFIJO = "Golem-agent-";
    /// <summary>Las que crea Windows cuando el usuario deja pasar al programa.</summary>
    public const string DE_WINDOWS = "Golem";

    private static readonly Regex Nombre = new Regex(@"^[^:\r\n]+:\s*(\S.*?)\s*$", RegexOptions.Multiline);

    private Netsh _netsh;
    private Auditoria _log;
    private IEscuchas _escuchas;
    private string _creada;

    public Cortafuegos(Netsh netsh, Auditoria log, IEscuchas escuchas)
    {
        _netsh = netsh;
        _log = log;
        _escuchas = escuchas;
    }

    public ResultadoDeCortafuegos Asegurar(string host, int puerto, bool elevado)
    {
        Textos textos = Textos.Activa();
        ResultadoDeCortafuegos r = new ResultadoDeCortafuegos();
        r.Regla = PREFIJO + puerto;
        if (EsLoopback(host))
        {
            r.Decision = "loopback";
            r.Nota = textos.T("cortafuegos.loopback");
            return r;
        }
        if (_netsh.Ruta() == null)
        {
            r.Decision = "sin_netsh";
            r.Nota = textos.T("cortafuegos.sin_netsh");
            return r;
        }
        r.Ajenas = Reglas(DE_WINDOWS).Count;
        if (!elevado)
        {
            r.Decision = "sin_permiso";
            r.Nota = textos.T("cortafuegos.sin_permiso", r.Regla, puerto);
            return r;
        }
        try
        {
            string salida;
            int codigo = _netsh.Firewall(out salida, "add", "rule", "name=" + r.Regla, "dir=in", "action=allow",
                "protocol=TCP", "localport=" + puerto);
            if (codigo != 0)
            {
                r.Decision = "netsh_fallo";
                r.Nota = textos.T("cortafuegos.netsh_fallo", salida);
                return r;
            }
        }
        catch (Exception e)
        {
            r.Decision = "netsh_fallo";
            r.Nota = textos.T("cortafuegos.netsh_fallo", e.Message);
            return r;
        }
        _creada = r.Regla;
        r.Creada = true;
        r.Decision = "creada";
        r.Nota = textos.T("cortafuegos.creada", r.Regla);
        Anotar("cortafuegos: regla " + r.Regla + " creada");
        return r;
    }

    /// <summary>Borra la regla que creo este agente, si creo alguna.</summary>
    public void Retirar()
    {
        string regla = _creada;
        _creada = null;
        if (regla == null) return;
        Borrar(regla);
    }

    /// <summary>Borra las reglas de Golem que dejaron otros agentes y cuyo puerto ya no escucha nadie.</summary>
    public void Barrer()
    {
        try
        {
            if (_netsh.Ruta() == null) return;
            ISet<int> ocupados = _escuchas.Ocupados();
            foreach (string regla in Reglas("all"))
            {
                int puerto;
                if (!regla.StartsWith(PREFIJO, StringComparison.OrdinalIgnoreCase) || regla == _creada) continue;
                if (!int.TryParse(regla.Substring(PREFIJO.Length), out puerto) || ocupados.Contains(puerto)) continue;
                Borrar(regla);
            }
        }
        catch (Exception e)
        {
            Anotar("cortafuegos: no se pudo barrer: " + e.Message);
        }
    }

    public static bool EsLoopback(string host)
    {
        string h = (host ?? "").Trim().Trim('[', ']');
        if (string.Equals(h, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
        System.Net.IPAddress ip;
        return System.Net.IPAddress.TryParse(h, out ip) && System.Net.IPAddress.IsLoopback(ip);
    }

    /// <summary>Los nombres de las reglas que da <c>show rule name=…</c>; la primera linea de cada bloque es la del nombre.</summary>
    private List<string> Reglas(string nombre)
    {
        List<string> nombres = new List<string>();
        try
        {
            string salida;
            if (_netsh.Firewall(out salida, "show", "rule", "name=" + nombre) != 0) return nombres;
            foreach (string bloque in Regex.Split(salida.Replace("\r", ""), @"\n\s*\n"))
            {
                Match m = Nombre.Match(bloque.Trim());
                if (m.Success && (nombre == "all" || string.Equals(m.Groups[1].Value, nombre, StringComparison.OrdinalIgnoreCase)))
                    nombres.Add(m.Groups[1].Value);
            }
        }
        catch (Exception) { }
        return nombres;
    }

    private void Borrar(string regla)
    {
        try
        {
            string salida;
            int codigo = _netsh.Firewall(out salida, "delete", "rule", "name=" + regla);
            Anotar("cortafuegos: regla " + regla + (codigo == 0 ? " borrada" : " sin borrar: " + salida));
        }
        catch (Exception e)
        {
            Anotar("cortafuegos: regla " + regla + " sin borrar: " + e.Message);
        }
    }

    private void Anotar(string texto)
    {
        if (_log != null) _log.Nota(texto);
    }
}
