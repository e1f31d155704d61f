using System;

namespace Golem
{
    /// <summary>
    /// Uno que espera la siguiente sesión en la cola del guardián.
    /// </summary>
    public class EsperanteDelGuardian
    {
        /// <summary>Identificador del esperante en la cola y en el buzón.</summary>
        public string Id { get; set; }

        /// <summary>Huella del técnico que espera.</summary>
        public string Huella { get; set; }

        public string Titular { get; set; }

        public string SessionRef { get; set; }

        /// <summary>Cuándo se apuntó.</summary>
        public DateTimeOffset Desde { get; set; }

        /// <summary>La última señal recibida de él.</summary>
        public DateTimeOffset Ultimo { get; set; }

        /// <summary>La última vez que leyó su buzón.</summary>
        public DateTimeOffset Visto { get; set; }

        /// <summary>El token con el que lee su buzón.</summary>
        public Secreto WaitToken { get; set; }

        /// <summary>Si pidió esperar turno.</summary>
        public bool Espera { get; set; } = true;

        /// <summary>Cuántos segundos enteros lleva callado, contando desde la más reciente de <c>Ultimo</c> y <c>Visto</c>.</summary>
        public int SegundosSinSenal(DateTimeOffset ahora)
        {
            // Whichever is later, a knock or a mailbox read, counts as the last sign of life; time
            // running backwards gives 0.
            DateTimeOffset reciente = Visto > Ultimo ? Visto : Ultimo;
            return (int)Math.Max(0, Math.Floor((ahora - reciente).TotalSeconds));
        }

        public bool Vivo(DateTimeOffset ahora)
        {
            // Without an explicit window, a waiter is alive for 150 seconds after the last sign.
            return Vivo(ahora, ColaDeEspera.SEGUNDOS_VIVO);
        }

        public bool Vivo(DateTimeOffset ahora, int ventanaSegundos)
        {
            DateTimeOffset reciente = Visto > Ultimo ? Visto : Ultimo;
            // The comparison is strict: at exactly the window size the waiter is no longer alive.
            return (ahora - reciente).TotalSeconds < ventanaSegundos;
        }
    }
}
