using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Talvivio.Mcp.Server;

namespace Golem {
    // QUE TOOLS SE PUBLICAN (--allow). Sin patrones, todas. Cada tool que se ofrece pasa por aqui
    // al registrarse (ToolAuditada): se apunta como vista y, si no casa, como oculta. Al acabar
    // de registrar, un patron que no case con ninguna vista es un error de arranque
    public class Permiso {
        private readonly object _candado = new object();
        private readonly List<string> _patrones;
        private readonly List<Regex> _casan;
        private readonly HashSet<string> _vistas = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _ocultas = new HashSet<string>(StringComparer.Ordinal);

        // null: todas
        public Permiso(List<string> permitidas) {
            _patrones = permitidas;
            _casan = new List<Regex>();
            foreach (string p in permitidas ?? new List<string>()) {
                _casan.Add(new Regex("^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    RegexOptions.CultureInvariant));
            }
        }

        public virtual bool SoloLectura { get { return false; } }

        public bool Todas { get { return _patrones == null; } }

        public IEnumerable<string> Patrones { get { return _patrones ?? new List<string>(); } }

        // todas las que se ofrecieron, tambien las ocultas
        public ICollection<string> Vistas { get { lock (_candado) { return _vistas.ToList(); } } }

        public int Ocultas { get { lock (_candado) { return _ocultas.Count; } } }

        /// <summary>Si el permiso oculto esa tool: la que ya no esta (un hijo que se fue al recargar) no lo esta.</summary>
        public bool Oculta(string nombreDeTool) { lock (_candado) { return _ocultas.Contains(nombreDeTool); } }

        // lo que se le hace a cada resultado antes de devolverlo (el guardian le pega la espera)
        public Func<JsonNode, JsonNode> Posdata { get; set; }

        // si el nombre casa con algun patron, con * y ? de comodin
        public bool Casa(string nombreDeTool) {
            if (Todas) return true;
            foreach (Regex r in _casan) {
                if (r.IsMatch(nombreDeTool ?? "")) return true;
            }
            return false;
        }

        // se ofrece una tool: true si se publica. nativa: la nombra este programa; si no, es de
        // un hijo y la describen sus pistas
        public bool Publica(string nombreDeTool, bool nativa, McpToolAnnotations pistas) {
            bool publica = Casa(nombreDeTool) && Deja(nombreDeTool, nativa, pistas);
            lock (_candado) {
                _vistas.Add(nombreDeTool);
                if (publica) _ocultas.Remove(nombreDeTool);
                else _ocultas.Add(nombreDeTool);
            }
            return publica;
        }

        // lo que anade el modo de solo mirar al publicar
        protected virtual bool Deja(string nombreDeTool, bool nativa, McpToolAnnotations pistas) {
            return true;
        }

        // null si la llamada pasa; si no, el fallo que se contesta en su lugar
        public virtual JsonNode Llamada(string nombreDeTool, bool nativa, JsonNode args) {
            return null;
        }

        // null si todo patron casa con alguna de las que se ofrecieron; va tras el ultimo registro
        public string ErrorDeArranque() {
            if (Todas) return null;
            List<string> vistas = Vistas.OrderBy(v => v, StringComparer.Ordinal).ToList();
            List<string> huerfanos = new List<string>();
            for (int i = 0; i < _patrones.Count; i++) {
                if (!vistas.Any(v => _casan[i].IsMatch(v))) huerfanos.Add(_patrones[i]);
            }
            if (huerfanos.Count == 0) return null;
            return Textos.Activa().T(huerfanos.Count == 1 ? "permiso.huerfano" : "permiso.huerfanos",
                string.Join(", ", huerfanos), string.Join(", ", vistas));
        }
    }
}
