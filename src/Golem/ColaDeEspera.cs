using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Golem;

// COLA DE ESPERA. Quien entra en fila detrás no mira la fila. El titular
// saca de ella a quien más tiempo lleva, en orden, sin saltárselo: un agente
// que llevaba un minuto no cede a uno que acaba de llegar.
public class ColaDeEspera
{
    // Minutos sin preguntar para que el esperante se borre de la cola.
    // Sin caducidad la cola no se vacía nunca y cada puesto que no vuelve a
    // presentarse se queda para siempre, poniendo delante a gente que ya no está.
    public const int MINUTOS = 10;

    // Hasta este límite lo que decide es el agente, con su "volver". El
    // guardián no puede regalarse una espera más larga que esta: un esperante
    // que "vuelve" pasado este límite queda fuera.
    public const int SEGUNDOS_VIVO = 150;

    // Por debajo de esto no se ata la vida del esperante al sondeo: es el
    // mínimo en que un "volver" puede caducar, para no dejar inservibles las
    // esperas cortas.
    public const int SEGUNDOS_VIVO_MINIMOS = 60;

    // La ventana de vida es lo que el propio agente pidió en su sondeo,
    // acotado por [mínimo, máximo].
    public static int VentanaDeVida(int segundosDeCesion)
    {
        // Example: a poll asking for 30 seconds gets 60, one asking for 400 gets 150, and one
        // asking for 90 keeps 90.
        return Math.Min(SEGUNDOS_VIVO, Math.Max(SEGUNDOS_VIVO_MINIMOS, segundosDeCesion));
    }

    // Un esperante caducado no recibe nada. Se le avisa solo.
    public Action<EsperanteDelGuardian> AlCaducar { get; set; }
    /// <summary>
    /// Kept in arrival order. Position, the first in line and the order of the lists all read
    /// straight from this order, so it must never be sorted.
    /// </summary>
    private List<EsperanteDelGuardian> _lista;
    private object _candado;

    public ColaDeEspera()
    {
        _lista = new List<EsperanteDelGuardian>();
        _candado = new object();
    }

    // Apunta a alguien en la cola; si ya estaba, renueva su hora.
    // Devuelve al que queda apuntado.
    public EsperanteDelGuardian Apuntar(string huella, string titular, string sessionRef, DateTimeOffset ahora)
    {
        bool nuevo;
        return Apuntar(huella, titular, sessionRef, ahora, out nuevo);
    }

    // Igual, pero dice si quien llama acaba de entrar o ya estaba esperando.
    public EsperanteDelGuardian Apuntar(string huella, string titular,
                                        string sessionRef, DateTimeOffset ahora,
                                        out bool esNuevo)
    {
        return Apuntar(huella, titular, sessionRef, ahora, true, out esNuevo);
    }

    // Y esto también dice si quien toca la puerta está esperando de verdad o
    // solo está. "Está" ocupa sitio, pero no cuenta en la fila.
    // "Entra" dice si quien llama acaba de pasar a esperar, sea nuevo o no.
    public EsperanteDelGuardian Apuntar(string huella, string titular,
                                        string sessionRef, DateTimeOffset ahora,
                                        bool espera, out bool entra)
    {
        entra = false;
        lock (_candado)
        {
            // Expired entries are dropped before the search, so a footprint whose entry has lapsed
            // comes back as a new entry with a new Id and WaitToken.
            Purgar(ahora);

            foreach (EsperanteDelGuardian e in _lista)
            {
                if (string.Equals(e.Huella, huella, StringComparison.Ordinal))
                {
                    e.Titular = titular;
                    e.SessionRef = sessionRef;
                    e.Ultimo = ahora;
                    // Only the switch from present to waiting moves the entry. An entry that was
                    // already waiting keeps its place however often it checks in.
                    if (espera && !e.Espera)
                    {
                        entra = true;
                        e.Desde = ahora;
                        // Y baja a la cola: entre los que esperan de verdad
                        // no manda su antigüedad, manda cuándo pasó a esperar.
                        _lista.Remove(e);
                        _lista.Add(e);
                    }
                    e.Espera = espera;
                    return e;
                }
            }

            // A new entry counts as having just entered only when it arrives waiting. One that is
            // only present takes up a slot but reports false.
            entra = espera;
            EsperanteDelGuardian nuevo = new EsperanteDelGuardian();
            nuevo.Id = BuzonDelGuardian.IdNuevo();
            nuevo.Huella = huella;
            nuevo.Titular = titular;
            nuevo.SessionRef = sessionRef;
            nuevo.Desde = ahora;
            nuevo.Ultimo = ahora;
            nuevo.Espera = espera;
            // A fresh secret is issued only on creation. Re-registering the same footprint keeps
            // the token it already had.
            nuevo.WaitToken = Secreto.Nuevo();
            _lista.Add(nuevo);
            return nuevo;
        }
    }

    // Puesto en la fila (1 es el primero). 0 si no está. Solo cuentan los que
    // de verdad esperan a ser atendidos, no los que se han quedado mirando.
    public int Posicion(string huella, DateTimeOffset ahora)
    {
        lock (_candado)
        {
            Purgar(ahora);
            int donde = 0;
            foreach (EsperanteDelGuardian e in _lista)
            {
                // Someone who is only present is not counted. If it is the footprint being asked
                // about, 0 comes back, the same as for someone absent.
                if (!e.Espera)
                {
                    if (string.Equals(e.Huella, huella, StringComparison.Ordinal))
                    {
                        return 0;
                    }
                    continue;
                }
                donde++;
                if (string.Equals(e.Huella, huella, StringComparison.Ordinal))
                {
                    return donde;
                }
            }
            return 0;
        }
    }

    // Cuántos están esperando.
    public int Cuantos(DateTimeOffset ahora)
    {
        lock (_candado)
        {
            Purgar(ahora);
            int cuantos = 0;
            foreach (EsperanteDelGuardian e in _lista)
            {
                if (e.Espera)
                {
                    cuantos++;
                }
            }
            return cuantos;
        }
    }

    // El que lleva más tiempo esperando. Null si no hay nadie.
    public EsperanteDelGuardian Primero(DateTimeOffset ahora)
    {
        lock (_candado)
        {
            Purgar(ahora);
            foreach (EsperanteDelGuardian e in _lista)
            {
                if (e.Espera)
                {
                    return e;
                }
            }
            return null;
        }
    }

    // El que lleva más tiempo esperando y sigue vivo. Quien no se ha dejado
    // ver dentro de la ventana sigue en la fila en su sitio, pero no se le
    // atiende a él, sino al siguiente vivo.
    public EsperanteDelGuardian PrimeroVivo(DateTimeOffset ahora)
    {
        return PrimeroVivo(ahora, SEGUNDOS_VIVO);
    }

    // Igual, pero con la ventana de vida que se indique.
    public EsperanteDelGuardian PrimeroVivo(DateTimeOffset ahora, int ventanaSegundos)
    {
        lock (_candado)
        {
            Purgar(ahora);
            foreach (EsperanteDelGuardian e in _lista)
            {
                // A living entry is one that has checked in within the given window. A silent
                // entry earlier in the list is skipped but keeps its place.
                if (e.Espera && e.Vivo(ahora, ventanaSegundos))
                {
                    return e;
                }
            }
            return null;
        }
    }

    // Y si hay alguien vivo esperando.
    public bool HayVivos(DateTimeOffset ahora)
    {
        return HayVivos(ahora, SEGUNDOS_VIVO);
    }

    public bool HayVivos(DateTimeOffset ahora, int ventanaSegundos)
    {
        return PrimeroVivo(ahora, ventanaSegundos) != null;
    }

    // Los que están esperando, del que más tiempo lleva al que menos.
    public List<EsperanteDelGuardian> Lista(DateTimeOffset ahora)
    {
        lock (_candado)
        {
            Purgar(ahora);
            List<EsperanteDelGuardian> resultado = new List<EsperanteDelGuardian>();
            foreach (EsperanteDelGuardian e in _lista)
            {
                if (e.Espera)
                {
                    resultado.Add(e);
                }
            }
            return resultado;
        }
    }

    // Todos los que hay, estén o no esperando.
    public List<EsperanteDelGuardian> Todos(DateTimeOffset ahora)
    {
        lock (_candado)
        {
            Purgar(ahora);
            // This returns a copy of the list, so callers can walk it without the lock. The
            // entries themselves are shared.
            return new List<EsperanteDelGuardian>(_lista);
        }
    }

    public EsperanteDelGuardian PorId(string id, DateTimeOffset ahora)
    {
        lock (_candado)
        {
            Purgar(ahora);
            foreach (EsperanteDelGuardian e in _lista)
            {
                if (string.Equals(e.Id, id, StringComparison.Ordinal))
                {
                    return e;
                }
            }
            return null;
        }
    }

    // Todo fuera, sin avisar.
    public void Vaciar()
    {
        lock (_candado)
        {
            _lista.Clear();
        }
    }

    /// <summary>
    /// The caller must already hold the lock. The loop runs backwards so that RemoveAt does not
    /// skip the next element.
    /// </summary>
    private void Purgar(DateTimeOffset ahora)
    {
        for (int i = _lista.Count - 1; i >= 0; i--)
        {
            EsperanteDelGuardian e = _lista[i];
            // Example: an entry last seen at 12:00 is removed by any operation at 12:10 or later.
            // Expiry counts from Ultimo, not from Desde.
            if ((ahora - e.Ultimo).TotalMinutes >= MINUTOS)
            {
                _lista.RemoveAt(i);
                // The expiry callback fires only for entries that were waiting. Entries that were
                // only present disappear silently.
                if (e.Espera && AlCaducar != null)
                {
                    // Que un fallo del aviso no corte la purga.
                    try
                    {
                        AlCaducar(e);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
