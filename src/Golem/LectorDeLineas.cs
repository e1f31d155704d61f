using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Golem;

/// <summary>
/// Líneas sobre un flujo abierto, leídas por trozos de <see cref="TROZO"/> bytes.
///
/// <c>Stream</c> y no <c>FileStream</c>: sirve cualquier flujo.
/// </summary>
public class LectorDeLineas
{
    public const int TROZO = 8192;

    private Stream _flujo;
    private List<byte> _buffer;
    private bool _fin;

    public LectorDeLineas(Stream flujo)
    {
        _flujo = flujo;
        _buffer = new List<byte>();
        _fin = false;
    }

    /// <summary>
    /// La línea siguiente sin el salto, decodificada línea a línea con
    /// <see cref="Codificaciones"/>. <c>null</c> al final del flujo. Una lectura
    /// que no devuelve nada marca el fin; lo que quede sin salto se entrega como
    /// última línea.
    /// </summary>
    public async Task<string> LineaAsync()
    {
        while (true)
        {
            // Searching from the start each time rescans bytes already seen when a long line spans
            // several chunks.
            int corte = _buffer.IndexOf((byte)10);
            if (corte >= 0)
            {
                return Sacar(corte);
            }
            if (_fin)
            {
                if (_buffer.Count == 0)
                {
                    return null;
                }
                return Sacar(_buffer.Count);
            }
            byte[] trozo = new byte[TROZO];
            int leidos = await _flujo.ReadAsync(trozo, 0, TROZO);
            // A zero read only marks the end; the loop continues so bytes still buffered come out
            // as the last line.
            if (leidos <= 0)
            {
                _fin = true;
                continue;
            }
            for (int i = 0; i < leidos; i++)
            {
                _buffer.Add(trozo[i]);
            }
        }
    }

    private string Sacar(int corte)
    {
        int fin = corte;
        if (fin > 0 && _buffer[fin - 1] == 13)
        {
            fin--;
        }
        byte[] linea = _buffer.GetRange(0, fin).ToArray();
        // Math.Min covers the final line, where corte equals Count and no newline byte follows.
        _buffer.RemoveRange(0, Math.Min(corte + 1, _buffer.Count));
        return Codificaciones.DecodificarLinea(linea, 0, linea.Length);
    }
}
