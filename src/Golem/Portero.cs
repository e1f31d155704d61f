using System;
using Microsoft.AspNetCore.Http;
using Talvivio.Mcp.Server;

namespace Golem
{
    /// <summary>
    /// El portero: los clientes mandan el token en la cabecera Authorization; el que no lo sabe no
    /// pasa.
    /// </summary>
    public class Portero
    {
        /// <summary>La identidad de quien pasa con el token correcto.</summary>
        public const string OPERADOR = "operador";

        private Secreto _secreto;
        private Reloj _reloj;
        private Auditoria _log;
        private Sesiones _sesiones;
        private SesionDelGuardian _sesion;

        /// <summary>Donde se anota cada peticion admitida. Lo enchufa el host.</summary>
        public Sesiones Sesiones { get { return _sesiones; } set { _sesiones = value; } }

        /// <param name="reloj">Opcional: cada peticion admitida lo marca. Sin reloj, admitir no marca nada.</param>
        public Portero(Secreto secreto, Reloj reloj, Auditoria log)
        {
            // Required only on this path. The guardian constructor leaves _secreto null, and
            // Admitir then never reaches it.
            if (secreto == null) throw new ArgumentNullException("secreto", "Sin token no hay servidor.");
            _secreto = secreto;
            _reloj = reloj;
            _log = log;
        }

        /// <summary>Con la sesion del guardian: se admite lo que la sesion admita.</summary>
        public Portero(SesionDelGuardian sesion, Auditoria log)
        {
            if (sesion == null) throw new ArgumentNullException("sesion");
            _sesion = sesion;
            _log = log;
        }

        /// <summary>
        /// Puerta de paso. Devuelve la identidad, o null si no se admite. Cada peticion aceptada se
        /// anota en el registro de sesiones; en un DELETE de cierre se cierra ademas la sesion al
        /// acabar la respuesta.
        /// </summary>
        public McpIdentity Revisar(HttpContext ctx)
        {
            // Computed before Admitir, which uses it to pick the log line when a rejected token
            // belongs to the session that was already closed.
            bool cierre = EsCierreDeMcp(ctx);
            McpIdentity id = Admitir(CabeceraDe(ctx), RemotoDe(ctx), cierre);
            // Only admitted requests are recorded in Sesiones.
            if (id != null && Sesiones != null) Sesiones.Anotar(ctx);
            if (id != null && cierre && _sesion != null)
            {
                // This applies only in guardian mode. The header is read again, which gives the
                // same token Admitir checked.
                SoltarAlCerrarLaSesionMcp(ctx, Secreto.TokenDeCabecera(CabeceraDe(ctx)));
            }
            return id;
        }

        /// <summary>
        /// Con una <see cref="SesionDelGuardian"/> enchufada el portero acepta lo que la sesion acepte;
        /// sin ella, el token del secreto, y marca el reloj.
        /// </summary>
        public McpIdentity Admitir(string cabecera, string remoto)
        {
            return Admitir(cabecera, remoto, false);
        }

        public McpIdentity Admitir(string cabecera, string remoto, bool cierreDeMcp)
        {
            string presentado = Secreto.TokenDeCabecera(cabecera);
            if (_sesion != null)
            {
                // In guardian mode the reloj is never marked, because this constructor sets none.
                if (!_sesion.Admitir(presentado))
                {
                    if (_log != null)
                    {
                        if (cierreDeMcp && _sesion.EraDeLaUltimaCerrada(presentado))
                        {
                            // Un cierre con el token de la sesion que ya se cerro: no se atiende.
                            _log.Nota("DELETE /mcp con el token de la sesion del guardian ya cerrada: no hacia falta, y no se atiende");
                        }
                        else
                        {
                            _log.Nota("401 desde " + (remoto ?? "(desconocido)"));
                        }
                    }
                    // A null identity is the only rejection signal. Nothing is thrown.
                    return null;
                }
                return new McpIdentity(OPERADOR);
            }
            if (!_secreto.Coincide(presentado))
            {
                if (_log != null) _log.Nota("401 desde " + (remoto ?? "(desconocido)"));
                return null;
            }
            // Only the secret-token path resets the idle timer.
            if (_reloj != null) _reloj.Marcar();
            return new McpIdentity(OPERADOR);
        }

        /// <summary>
        /// Un DELETE a la ruta del MCP con la cabecera <c>Mcp-Session-Id</c>: el protocolo MCP usa ese
        /// verbo para cerrar la sesion.
        /// </summary>
        public static bool EsCierreDeMcp(HttpContext ctx)
        {
            try
            {
                // A null Method becomes empty, so the call does not fail. Any exception from the
                // request makes this count as not a close.
                return string.Equals((ctx.Request.Method ?? "").Trim(), "DELETE", StringComparison.OrdinalIgnoreCase)
                    && Sesiones.EsDeMcp(ctx.Request.Path.Value)
                    && !string.IsNullOrWhiteSpace(ctx.Request.Headers["Mcp-Session-Id"].ToString());
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Al acabar la respuesta del DELETE, se cierra la sesion del guardian si el token
        /// presentado es el suyo.</summary>
        private void SoltarAlCerrarLaSesionMcp(HttpContext ctx, string presentado)
        {
            try
            {
                // OnCompleted runs after the response has been sent, so the status code checked
                // there is the final one.
                ctx.Response.OnCompleted(() => TrasElCierreDeMcp(ctx, presentado));
            }
            catch (Exception)
            {
                // El OnCompleted no se pudo enganchar: la sesion no se cierra desde aqui.
            }
        }

        private Task TrasElCierreDeMcp(HttpContext ctx, string presentado)
        {
            try
            {
                // Solo si el DELETE salio bien y la sesion era la del token presentado.
                if (ctx.Response.StatusCode >= 200 && ctx.Response.StatusCode < 300
                    && _sesion.CerrarSiEs(presentado, "closed by the technician (MCP session ended)")
                    && _log != null)
                {
                    _log.Nota("DELETE /mcp: closed by the technician (MCP session ended)");
                }
            }
            catch (Exception)
            {
                // Anotar el cierre no es imprescindible.
            }
            return Task.CompletedTask;
        }

        private static string CabeceraDe(HttpContext ctx)
        {
            try
            {
                // A missing header converts to a null string, which goes on to TokenDeCabecera as
                // it is.
                return (string)ctx.Request.Headers["Authorization"];
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static string RemotoDe(HttpContext ctx)
        {
            try
            {
                // RemoteIpAddress can be null, for example on connections that are not over IP. In
                // that case the text "(desconocido)" is used.
                if (ctx.Connection.RemoteIpAddress != null) return ctx.Connection.RemoteIpAddress.ToString();
            }
            catch (Exception)
            {
            }
            return "(desconocido)";
        }
    }
}
