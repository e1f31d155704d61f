/*
 * Turns the `golem guardian` arguments into one object holding defaults, given values and an
 * optional error. args[1] is the command and options start at args[2]; only install accepts
 * options other than --lang. Parsing stops at the first problem and reports it through Error
 * instead of throwing, with the fields read so far kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Golem
{
    /// <summary>
    /// install / remove / status / run y sus opciones.
    /// </summary>
    public class OpcionesDelGuardian
    {
        public string Orden { get; set; }
        public string RutaDeLaCredencial { get; set; }
        /// <summary>tunnel (sale hacia el portal: lo de siempre) o direct (escucha).</summary>
        public string Modo { get; set; }
        public List<string> Permitidas { get; set; }
        public bool SoloLectura { get; set; }
        public int MinutosDeInactividad { get; set; }
        /// <summary>Minutos de plazo para la cesión (0: sin ella).</summary>
        public int MinutosDeCesion { get; set; }
        public string Portal { get; set; }
        public int Puerto { get; set; }
        public int SegundosDeSondeo { get; set; }
        /// <summary>El host por el que se llega al equipo.</summary>
        public string HostPublico { get; set; }
        public string Error { get; set; }

        public OpcionesDelGuardian()
        {
            Orden = "";
            RutaDeLaCredencial = null;
            Modo = "tunnel";
            // Null means no --allow was given, which status shows as all commands; this is
            // distinct from an empty list.
            Permitidas = null;
            SoloLectura = false;
            MinutosDeInactividad = 30;
            MinutosDeCesion = Cerradura.CESION_POR_DEFECTO;
            Portal = Golem.Portal.Donde();
            Puerto = 8797;
            SegundosDeSondeo = Cerradura.SONDEO_POR_DEFECTO;
            HostPublico = "";
            Error = null;
        }

        public static OpcionesDelGuardian Leer(string[] args, Textos textos)
        {
            var o = new OpcionesDelGuardian();
            if (args == null || args.Length < 2) { o.Error = textos.T("guardian.falta_orden"); return o; }
            // The command is trimmed and case-insensitive; an unknown one is reported with its
            // original text.
            o.Orden = args[1].Trim().ToLowerInvariant();
            if (o.Orden != "install" && o.Orden != "remove" && o.Orden != "status" && o.Orden != "run")
            {
                o.Error = textos.T("guardian.orden_desconocida", args[1]);
                return o;
            }
            for (int i = 2; i < args.Length; i++)
            {
                string k = args[i].Trim().ToLowerInvariant();
                // --lang skips its value too, and is allowed for every command.
                if (k == "--lang") { i++; continue; } // lo lee quien decide el idioma
                // Any option other than --lang after remove, status or run is an error.
                if (o.Orden != "install") { o.Error = textos.T("guardian.sin_opciones", o.Orden, args[i]); return o; }
                if (k == "--read-only") { o.SoloLectura = true; continue; }
                // Keys are lowercased, so --PORT matches, while values are only trimmed.
                if (k != "--credential" && k != "--mode" && k != "--port" && k != "--allow" && k != "--portal"
                    && k != "--idle-minutes" && k != "--poll-seconds" && k != "--yield-minutes" && k != "--public-host")
                { o.Error = textos.T("guardian.opcion_desconocida", args[i]); return o; }
                // Every remaining option needs a value; "install --port" with nothing after it
                // fails here.
                if (i + 1 >= args.Length) { o.Error = textos.T("guardian.sin_valor", k); return o; }
                string v = args[++i].Trim();
                if (k == "--credential") o.RutaDeLaCredencial = v;
                else if (k == "--mode") o.Modo = v.ToLowerInvariant();
                else if (k == "--allow")
                {
                    // A repeated --allow replaces the earlier list; "a, ,b" gives ["a","b"].
                    o.Permitidas = new List<string>();
                    foreach (string orden in v.Split(','))
                        if (!string.IsNullOrWhiteSpace(orden)) o.Permitidas.Add(orden.Trim());
                }
                else if (k == "--portal") o.Portal = v;
                else if (k == "--port") { if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) { o.Error = textos.T("guardian.no_es_numero", k, v); return o; } o.Puerto = n; }
                else if (k == "--poll-seconds") { if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) { o.Error = textos.T("guardian.no_es_numero", k, v); return o; } o.SegundosDeSondeo = n; }
                else if (k == "--public-host") o.HostPublico = v;
                else { if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) { o.Error = textos.T("guardian.no_es_numero", k, v); return o; } if (k == "--idle-minutes") o.MinutosDeInactividad = n; else o.MinutosDeCesion = n; }
            }
            // The credential is checked after the loop, so its position among the options does not
            // matter.
            if (o.Orden == "install" && string.IsNullOrWhiteSpace(o.RutaDeLaCredencial))
            { o.Error = textos.T("guardian.sin_credencial"); return o; }
            return o;
        }
    }
}
