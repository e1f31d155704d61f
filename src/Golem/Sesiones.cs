using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Talvivio.Mcp.Server;

namespace Golem;

/// <summary>
/// Las conversaciones MCP abiertas con este agente: quien abrio cada una (lo que el proxy declara en
/// las cabeceras X-Golem-License-*), cuando, y cuando se cerro. Lo cuenta por la consola y en el
/// titulo de la ventana, y lo sirve en GET /sessions.
/// </summary>
public class Sesiones
{
    public const string RUTA_MCP = "/mcp";
    public const string RUTA = "/sessions";
    private const string CABECERA_SESION = "Mcp-Session-Id";
    /// <summary>El modo que declara un cliente en evaluacion (<see cref="Licencia.NombreDelModo"/>).</summary>
    private const string MODO_EVALUACION = "evaluacion";

    private class Abierta
    {
        public DeclaracionDeCliente Cliente;
        public DateTimeOffset Desde;
    }

    private Dictionary<string, Abierta> _abiertas;
    private object _candado;
    private Auditoria _log;
    private HttpTransport _transporte;

    public Sesiones(Auditoria log)
    {
        _abiertas = new Dictionary<string, Abierta>(StringComparer.Ordinal);
        _candado = new object();
        _log = log;
    }

    /// <summary>La version que va en el titulo.</summary>
    public string VersionDelAgente { get; set; }
    /// <summary>Donde se cuenta cada apertura y cierre. Lo enchufa el host.</summary>
    public Action<string> Consola { get; set; }
    /// <summary>Quien pone el titulo de la ventana. Lo enchufa el host.</summary>
    public Action<string> Titulo { get; set; }
    /// <summary>Lo que se hace cuando se cierra la ultima.</summary>
    public Action AlQuedarseSinSesiones { get; set; }

    /// <summary>Si la ruta es la del MCP (<c>/mcp</c>, con o sin barra final).</summary>
    public static bool EsDeMcp(string path)
    {
        return string.Equals((path ?? "").TrimEnd('/'), RUTA_MCP, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Cuantas hay abiertas.</summary>
    public int Cuantas()
    {
        if (_transporte != null) return _transporte.SessionCount();
        lock (_candado) return _abiertas.Count;
    }

    /// <summary>
    /// Mira cada peticion admitida: un initialize abre una sesion cuando su respuesta sale con el
    /// Mcp-Session-Id; un DELETE que sale bien la cierra.
    /// </summary>
    public void Anotar(HttpContext ctx)
    {
        if (!EsDeMcp(ctx.Request.Path.Value)) return;
        string id = ctx.Request.Headers[CABECERA_SESION].ToString();
        if (string.Equals(ctx.Request.Method, "DELETE", StringComparison.OrdinalIgnoreCase))
        {
            if (id.Length == 0) return;
            ctx.Response.OnCompleted(() =>
            {
                if (ctx.Response.StatusCode >= 200 && ctx.Response.StatusCode < 300) Cerrar(id);
                return Task.CompletedTask;
            });
            return;
        }
        if (id.Length > 0) return;
        DeclaracionDeCliente cliente = Declaracion(ctx.Request.Headers);
        ctx.Response.OnStarting(() =>
        {
            string nueva = ctx.Response.Headers[CABECERA_SESION].ToString();
            if (nueva.Length > 0) Abrir(nueva, cliente);
            return Task.CompletedTask;
        });
    }

    /// <summary>Lo que el cliente dice de si mismo en las cabeceras de la licencia.</summary>
    public static DeclaracionDeCliente Declaracion(IHeaderDictionary cabeceras)
    {
        DeclaracionDeCliente d = new DeclaracionDeCliente();
        d.Id = cabeceras[Licencia.CABECERA_ID].ToString().Trim();
        d.Hash = cabeceras[Licencia.CABECERA_HASH].ToString().Trim();
        d.ModoDeclarado = cabeceras[Licencia.CABECERA_MODO].ToString().Trim();
        d.Titular = Licencia.DecodificarTitular(cabeceras[Licencia.CABECERA_TITULAR].ToString());
        return d;
    }

    /// <summary>Las sesiones, en GET /sessions, por el mismo portero que el MCP.</summary>
    public void Registrar(HttpTransport transporte)
    {
        _transporte = transporte;
        transporte.AddRoute("GET", RUTA, ctx => ListarAsync(ctx));
    }

    public void ActualizarTitulo()
    {
        if (Titulo == null) return;
        Textos textos = Textos.Activa();
        int n = Cuantas();
        string titulo;
        if (n == 0) titulo = textos.T("titulo.sin_sesion", VersionDelAgente);
        else if (n == 1) titulo = textos.T("titulo.una", VersionDelAgente, QuienEsLaUnica(textos));
        else titulo = textos.T("titulo.varias", VersionDelAgente, n);
        try { Titulo(titulo); } catch (Exception) { }
    }

    private void Abrir(string id, DeclaracionDeCliente cliente)
    {
        lock (_candado) _abiertas[id] = new Abierta { Cliente = cliente, Desde = DateTimeOffset.Now };
        Textos textos = Textos.Activa();
        string hora = DateTime.Now.ToString("HH:mm:ss");
        // El proxy sin licencia tambien manda un id ("(ninguna)"), con el modo de evaluacion.
        string linea = string.IsNullOrEmpty(cliente.Id) || cliente.ModoDeclarado == MODO_EVALUACION
            ? textos.T("sesion.abierta_evaluacion", hora)
            : textos.T("sesion.abierta", hora, Quien(cliente, textos), cliente.Id, cliente.ModoDeclarado);
        Contar(linea);
        if (_log != null) _log.Nota("sesion " + Corto(id) + " abierta: " + Quien(cliente, textos) + ", licencia '" + cliente.Id + "', modo '" + cliente.ModoDeclarado + "'");
        ActualizarTitulo();
    }

    private void Cerrar(string id)
    {
        Abierta sesion;
        bool vacias;
        lock (_candado)
        {
            if (!_abiertas.Remove(id, out sesion)) return;
            vacias = _abiertas.Count == 0;
        }
        Textos textos = Textos.Activa();
        Contar(textos.T("sesion.cerrada", DateTime.Now.ToString("HH:mm:ss"), Quien(sesion.Cliente, textos)));
        if (_log != null) _log.Nota("sesion " + Corto(id) + " cerrada");
        ActualizarTitulo();
        if (vacias && AlQuedarseSinSesiones != null)
        {
            try { AlQuedarseSinSesiones(); } catch (Exception) { }
        }
    }

    private async Task ListarAsync(HttpContext ctx)
    {
        JsonArray lista = new JsonArray();
        Textos textos = Textos.Activa();
        lock (_candado)
        {
            foreach (KeyValuePair<string, Abierta> par in _abiertas)
            {
                JsonObject o = new JsonObject();
                o["session"] = Corto(par.Key);
                o["holder"] = Quien(par.Value.Cliente, textos);
                o["license"] = par.Value.Cliente.Id;
                o["mode"] = par.Value.Cliente.ModoDeclarado;
                o["since"] = par.Value.Desde.ToString("o");
                lista.Add(o);
            }
        }
        JsonObject cuerpo = new JsonObject();
        cuerpo["sessions"] = lista;
        ctx.Response.StatusCode = 200;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(cuerpo.ToJsonString());
    }

    private string QuienEsLaUnica(Textos textos)
    {
        lock (_candado)
        {
            foreach (Abierta a in _abiertas.Values) return Quien(a.Cliente, textos);
        }
        return textos.T("sesion.sin_identificar");
    }

    private static string Quien(DeclaracionDeCliente cliente, Textos textos)
    {
        return string.IsNullOrEmpty(cliente.Titular) ? textos.T("sesion.sin_identificar") : cliente.Titular;
    }

    // Del id de sesion basta el principio para reconocerla; entero sirve para colarse en ella.
    private static string Corto(string id)
    {
        return id.Length > 8 ? id.Substring(0, 8) : id;
    }

    private void Contar(string linea)
    {
        if (Consola == null) return;
        try { Consola(linea); } catch (Exception) { }
    }
}
