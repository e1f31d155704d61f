using System;
using System.Collections.Generic;
using System.Text;

namespace Golem
{
    /// <summary>
    /// Lo que golem deja pendiente: los servicios que paro y siguen parados y los jobs que no han
    /// acabado.
    /// </summary>
    public class Pendientes
    {
        /// <summary>El estado con el que Windows da por vivo a un servicio.</summary>
        public const string CORRIENDO = "Running";

        private Dictionary<string, string> _parados; // por nombre
        private object _candado;
        private IEstadoDeServicios _servicios;
        private Trabajos _trabajos;

        public Pendientes()
            : this(null)
        {
        }

        /// <summary>
        /// Con el lector de estados con que se comprueba si un servicio sigue parado.
        /// </summary>
        public Pendientes(IEstadoDeServicios servicios)
        {
            // Names are compared ignoring case and stored trimmed. " Spooler" and "spooler" are
            // one entry, and a repeated Paro only overwrites it.
            _parados = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _candado = new object();
            _servicios = servicios;
        }

        /// <summary>Los trabajos de los que salen los jobs vivos.</summary>
        public Trabajos Trabajos
        {
            get { return _trabajos; }
            set { _trabajos = value; }
        }

        /// <summary>Con que se le pregunta el estado a los servicios.</summary>
        public IEstadoDeServicios Servicios
        {
            get { return _servicios; }
            set { _servicios = value; }
        }

        /// <summary>Se llama cuando golem para un servicio.</summary>
        public void Paro(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return;
            lock (_candado) { _parados[nombre.Trim()] = nombre.Trim(); }
        }

        /// <summary>Se llama cuando el servicio vuelve a marcha: ya no hace falta llevarlo al cierre.</summary>
        public void Arranco(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return;
            lock (_candado) { _parados.Remove(nombre.Trim()); }
        }

        public List<string> ServiciosParados()
        {
            List<string> copia;
            // The copy is taken under the lock so that the slower state queries run outside it.
            // Arranco takes the lock again on its own for each removal.
            lock (_candado) { copia = new List<string>(_parados.Values); }
            List<string> aun = new List<string>();
            foreach (string nombre in copia)
            {
                // With no state reader, every recorded name counts as stopped and is never dropped
                // here.
                if (_servicios != null)
                {
                    string estado = _servicios.Estado(nombre);
                    // Se mira lo que hay ahora: el servicio que ya corre, o cuyo estado no se sabe,
                    // deja de contarse como parado.
                    if (estado == null || string.Equals(estado, CORRIENDO, StringComparison.OrdinalIgnoreCase))
                    {
                        // Reading the list also changes it: a service that is running again, or
                        // whose state came back null, is removed for good.
                        Arranco(nombre);
                        continue;
                    }
                }
                aun.Add(nombre);
            }
            // Sorted so that Resumen gives the same text for the same set. That text is what
            // Reloj.HayQueAvisar compares.
            aun.Sort(StringComparer.OrdinalIgnoreCase);
            return aun;
        }

        /// <summary>
        /// Los ids de los jobs que aun no han acabado, ordenados.
        /// </summary>
        public List<string> JobsVivos()
        {
            List<string> vivos = new List<string>();
            if (_trabajos == null) return vivos;
            foreach (Trabajo t in _trabajos.Todos())
            {
                if (!t.Acabado()) vivos.Add(t.Id);
            }
            vivos.Sort(StringComparer.Ordinal);
            return vivos;
        }

        /// <summary>
        /// Each call queries every service again and may remove entries, so two calls in a row can
        /// disagree.
        /// </summary>
        public bool Hay() { return JobsVivos().Count > 0 || ServiciosParados().Count > 0; }

        public string Resumen()
        {
            List<string> jobs = JobsVivos();
            List<string> servicios = ServiciosParados();
            // Empty text only when nothing is pending. Otherwise it reads, for example, "2 job(s)
            // vivos (a, b); servicios parados por Golem: ninguno".
            if (jobs.Count == 0 && servicios.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            sb.Append(jobs.Count.ToString()).Append(" job(s) vivos");
            if (jobs.Count > 0) sb.Append(" (").Append(string.Join(", ", jobs)).Append(")");
            sb.Append("; servicios parados por Golem: ");
            if (servicios.Count == 0) sb.Append("ninguno");
            else sb.Append(string.Join(", ", servicios));
            return sb.ToString();
        }
    }
}
