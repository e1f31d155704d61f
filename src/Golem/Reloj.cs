using System;
using System.Threading;
using System.Threading.Tasks;

namespace Golem
{
    /// <summary>
    /// Reloj de inactividad: que no se quede el servidor corriendo para siempre. Sin peticiones en el
    /// plazo se cierra solo.
    ///
    /// Al vencer el plazo se mira lo que quedo pendiente; si no hay nada se cierra, y si lo hay se
    /// espera un plazo mas, hasta el tope de horas. Con otro golem esperando se cede el sitio.
    /// </summary>
    public class Reloj
    {
        /// <summary>Cada cuanto mira si paso el plazo, en segundos.</summary>
        public const int SEGUNDOS_DE_BARRIDO = 30;

        /// <summary>Las horas que el reloj aguanta sin peticiones si queda trabajo pendiente.</summary>
        public const int TOPE_HORAS = 4;

        /// <summary>Hay que seguir: todavia no se vencio el plazo.</summary>
        public const string SEGUIR = "seguir";

        /// <summary>Se vencio el plazo y no queda trabajo pendiente: se cierra como siempre.</summary>
        public const string APAGAR = "apagar";

        /// <summary>Se vencio el plazo y quedaba trabajo: se espera otro plazo mas como el que paso.</summary>
        public const string APLAZAR = "aplazar";

        /// <summary>Se paso el tope de horas: se cierra aunque quedara trabajo (se registra).</summary>
        public const string TOPE = "tope";

        /// <summary>
        /// Se vencio el plazo efectivo y hay otro golem haciendo cola por el sitio: se le cede. No mira
        /// si quedaba trabajo: la cola corta la espera.
        /// </summary>
        public const string CEDER = "ceder";

        private int _minutos;
        private int _topeHoras;
        private long _ultima;       // ticks UTC de la ultima marca: lo que cuenta para cerrar
        private long _penultima;    // ticks UTC de la marca anterior

        private Apagado _apagado;
        private Pendientes _pendientes;
        private string _ultimoAviso; // lo ultimo que se aviso de pendientes, para no repetirlo a cada ronda

        /// <param name="minutos">Los minutos sin que entre nada para cerrar.</param>
        public Reloj(int minutos, Apagado apagado)
            : this(minutos, apagado, TOPE_HORAS)
        {
        }

        public Reloj(int minutos, Apagado apagado, int topeHoras)
        {
            // At least one minute. Zero or negative would make the timer expire on the first
            // sweep.
            if (minutos <= 0) throw new ArgumentException("El reloj necesita al menos un minuto.", "minutos");
            _minutos = minutos;
            _apagado = apagado;
            // A tope of zero or less falls back to TOPE_HORAS, so 0 means 4 hours and not "no
            // limit".
            _topeHoras = topeHoras > 0 ? topeHoras : TOPE_HORAS;
            _ultimoAviso = "";
            // For example, 5 minutes gives 300 seconds.
            SegundosDePlazo = minutos * 60;
            SegundosDeBarrido = SEGUNDOS_DE_BARRIDO;
            // The idle count starts when the object is created. On this first mark _penultima
            // receives 0, which means "no previous mark".
            Marcar();
        }

        /// <summary>Las horas que el reloj aguanta con trabajo pendiente antes de cerrar.</summary>
        public int TopeHoras { get { return _topeHoras; } }

        /// <summary>Lo que se mira al vencer el plazo para decidir si se aplaza el cierre. Lo enchufa el host.</summary>
        public Pendientes Pendientes { get { return _pendientes; } set { _pendientes = value; } }

        /// <summary>Donde se anotan el aplazamiento y el cierre por tope.</summary>
        public Auditoria Log { get; set; }

        /// <summary>
        /// El plazo de inactividad en segundos. Por defecto son los minutos del constructor; se puede
        /// cambiar despues.
        /// </summary>
        public int SegundosDePlazo { get; set; }

        /// <summary>Cada cuanto mira si paso el plazo, en segundos.</summary>
        public int SegundosDeBarrido { get; set; }

        /// <summary>
        /// El plazo, en segundos, con otro golem esperando. 0 desactiva la cesion: el cierre sigue por
        /// el plazo de siempre.
        /// </summary>
        public int SegundosDeCesion { get; set; }

        /// <summary>
        /// La pregunta de si hay otro golem haciendo cola por el sitio. La enchufa el host.
        /// </summary>
        public Func<bool> HayCola { get; set; }

        /// <summary>
        /// Lo que se hace al ceder. Lo enchufa el host. Devuelve false si no se pudo ceder: el reloj
        /// sigue esperando.
        /// </summary>
        public Func<bool> AlCeder { get; set; }

        public int Minutos { get { return _minutos; } }

        /// <summary>Se llama al llegar cada peticion: el reloj arranca de cero.</summary>
        public void Marcar()
        {
            long ahora = DateTime.UtcNow.Ticks;
            // La marca de antes queda como penultima.
            long anterior = Interlocked.Exchange(ref _ultima, ahora);
            // The two exchanges are not atomic as a pair. A reader in between can see the new
            // _ultima together with the old _penultima.
            Interlocked.Exchange(ref _penultima, anterior);
        }

        /// <summary>
        /// Cuanto se estuvo parado desde la marca anterior a la ultima; sin ella, desde la ultima.
        /// </summary>
        public int SegundosQuietoAntesDeEsta()
        {
            long penultima = Interlocked.CompareExchange(ref _penultima, 0L, 0L);
            // 0 means only the constructor's mark exists, so the count falls back to time since
            // the last mark.
            if (penultima == 0L) return SegundosQuieto();
            return (int)new TimeSpan(DateTime.UtcNow.Ticks - penultima).TotalSeconds;
        }

        public int SegundosQueQuedabanAntesDeEsta()
        {
            int restan = SegundosDePlazo - SegundosQuietoAntesDeEsta();
            return restan < 0 ? 0 : restan;
        }

        public int SegundosQuieto()
        {
            long ultima = Interlocked.CompareExchange(ref _ultima, 0L, 0L);
            // The cast drops fractions. 299.9 seconds idle counts as 299.
            return (int)new TimeSpan(DateTime.UtcNow.Ticks - ultima).TotalSeconds;
        }

        /// <summary>
        /// Cuanto falta para llegar al plazo en esta espera. A lo sumo el plazo entero, nunca negativo.
        /// </summary>
        public int SegundosQueQuedan()
        {
            int restan = SegundosDePlazo - SegundosQuieto();
            return restan < 0 ? 0 : restan;
        }

        public bool Vencido()
        {
            return SegundosQuieto() >= SegundosDePlazo;
        }

        /// <summary>Se paso el tope de horas: se cierra aunque quedara trabajo.</summary>
        public bool PasadoDeTope()
        {
            // The tope is measured from the last request, not from when the plazo ran out. 4 hours
            // means 14400 seconds of idleness.
            return SegundosQuieto() >= _topeHoras * 3600;
        }

        /// <summary>
        /// Cuando llegara el tope si no entra nadie: la ultima marca mas el tope en horas. Null si no
        /// hay trabajo pendiente.
        /// </summary>
        public string InstanteDelTope()
        {
            if (_pendientes == null || !_pendientes.Hay()) return null;
            long ultima = Interlocked.CompareExchange(ref _ultima, 0L, 0L);
            // The stored ticks come from UtcNow, so they are marked as UTC before the hours are
            // added and written in round-trip format.
            DateTimeOffset instante = new DateTimeOffset(DateTime.SpecifyKind(new DateTime(ultima), DateTimeKind.Utc));
            return instante.AddHours(_topeHoras).ToString("o");
        }

        /// <summary>
        /// La decision teniendo en cuenta la cola: con otro golem esperando y la cesion activada, se
        /// cede al vencer el plazo efectivo; si no, se decide como siempre.
        /// </summary>
        public static string DecidirConCola(int quietoSegundos, int plazoSegundos, int cesionSegundos,
            bool hayCola, bool hayPendientes, int topeSegundos)
        {
            // Con otro golem esperando (y la cesion activada) el plazo efectivo se achica: a lo sumo
            // `cesionSegundos`. Sin cola el flujo es el de siempre.
            if (hayCola && cesionSegundos > 0)
            {
                // For example, with a plazo of 600, a cesion of 120 and a peer waiting, this cedes
                // after 120 seconds whatever is pending.
                return quietoSegundos < PlazoEfectivo(plazoSegundos, cesionSegundos, hayCola) ? SEGUIR : CEDER;
            }
            return Decidir(quietoSegundos, plazoSegundos, hayPendientes, topeSegundos);
        }

        /// <summary>
        /// El plazo efectivo. Sin cola, o con cola pero sin cesión configurada, el plazo de siempre.
        /// Con cola y cesión, lo más corto de los dos.
        /// </summary>
        public static int PlazoEfectivo(int plazoSegundos, int cesionSegundos, bool hayCola)
        {
            if (hayCola && cesionSegundos > 0)
            {
                return Math.Min(plazoSegundos, cesionSegundos);
            }
            return plazoSegundos;
        }

        /// <summary>
        /// Lo que se decide al vencer: sin nada pendiente, apaga; con algo, espera un plazo mas salvo
        /// que ya se haya llegado al tope. El aplazamiento tiene su propia sentencia (APLAZAR), para
        /// que el llamador lo pueda anotar antes de esperar.
        /// </summary>
        public static string Decidir(int quietoSegundos, int plazoSegundos, bool hayPendientes, int topeSegundos)
        {
            // The order matters. SEGUIR comes first, an empty queue shuts down at once, and the
            // tope is checked before APLAZAR so that pending work cannot hold the server open
            // forever.
            if (quietoSegundos < plazoSegundos) return SEGUIR;
            if (!hayPendientes) return APAGAR;
            if (quietoSegundos >= topeSegundos) return TOPE;
            // Nothing resets the marks here. Every sweep after the plazo returns APLAZAR again
            // until the tope, which is why the notice is deduplicated.
            return APLAZAR;
        }

        /// <summary>Si hay otro golem esperando por el sitio ahora mismo. Una pregunta fallida cuenta
        /// como que no.</summary>
        public bool HayColaAhora()
        {
            // A query that throws counts as no queue, so a broken callback never makes the server
            // cede.
            try { return HayCola != null && HayCola(); }
            catch (Exception) { return false; }
        }

        /// <summary>Cuanto falta hasta el plazo efectivo, que con otro golem esperando lo achica la
        /// cesión. Nunca negativo.</summary>
        public int SegundosQueQuedanEfectivos()
        {
            int restan = PlazoEfectivo(SegundosDePlazo, SegundosDeCesion, HayColaAhora()) - SegundosQuieto();
            return restan < 0 ? 0 : restan;
        }

        /// <param name="ct">Cancelacion al apagarse el resto, para no quedarse colgado.</param>
        public async Task VigilarAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Cancellation during the wait ends the loop without a final decision, so
                    // nothing calls Apagar from here.
                    await Task.Delay(TimeSpan.FromSeconds(SegundosDeBarrido), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                Eventos.Emitir("inactividad",
                    "quedan_s", SegundosQueQuedan().ToString(),
                    "plazo_s", SegundosDePlazo.ToString());
                bool hayPendientes = _pendientes != null && _pendientes.Hay();
                // The tope is passed in seconds and compared with the same idle count as the
                // plazo.
                switch (DecidirConCola(SegundosQuieto(), SegundosDePlazo, SegundosDeCesion,
                    HayColaAhora(), hayPendientes, _topeHoras * 3600))
                {
                    case CEDER:
                        // Si no se pudo ceder se sigue como si no hubiera cola: pasado el plazo se
                        // apaga, se aplaza o se llega al tope como siempre.
                        if (AlCeder != null && AlCeder()) return;
                        string sinCola = Decidir(SegundosQuieto(), SegundosDePlazo, hayPendientes, _topeHoras * 3600);
                        if (sinCola == APLAZAR) goto case APLAZAR;
                        if (sinCola == TOPE) goto case TOPE;
                        if (sinCola == APAGAR) goto default;
                        break;
                    case APLAZAR:
                        // El plazo se cumplio y hay algo pendiente: se espera un plazo mas y se avisa.
                        AvisarDelAplazamiento();
                        break;
                    case TOPE:
                        // El tope se paso: se anota lo que quedaba y se cierra.
                        Anotar("apagado por inactividad al TOPE de " + _topeHoras + " h; quedaba pendiente: "
                            + _pendientes.Resumen());
                        if (_apagado != null) _apagado.Apagar(
                            "tope de " + _topeHoras + " h con trabajo pendiente");
                        return;
                    case SEGUIR:
                        break;
                    default:
                        // Only APAGAR reaches this branch.
                        if (_apagado != null) _apagado.Apagar(_minutos + " min sin peticiones");
                        return;
                }
            }
        }

        /// <summary>
        /// Se deja escrito en el log que el cierre se aplazo y cuanto es el tope, si lo pendiente
        /// cambio desde el ultimo aviso.
        /// </summary>
        private void AvisarDelAplazamiento()
        {
            string resumen = _pendientes.Resumen();
            if (!HayQueAvisar(resumen)) return;
            Anotar("apagado por inactividad aplazado: " + resumen + ". Tope: "
                + _topeHoras + " h desde la ultima peticion");
        }

        /// <summary>
        /// Para no repetir el aviso a cada ronda con lo mismo: se avisa cuando lo avisable cambia.
        /// </summary>
        public bool HayQueAvisar(string resumen)
        {
            // null and empty text count as the same thing. An empty summary after a non-empty one
            // is reported as a change.
            if (string.Equals(resumen ?? "", _ultimoAviso ?? "", StringComparison.Ordinal)) return false;
            _ultimoAviso = resumen ?? "";
            return true;
        }

        private void Anotar(string texto)
        {
            if (Log != null)
            {
                try { Log.Nota(texto); } catch (Exception) { }
            }
        }
    }
}
