using System;
using System.Collections.Generic;
using System.IO;

namespace Golem;

/// <summary>
/// Lectura de ficheros por rangos y del final, y nada más.
///
/// Nunca se carga un fichero entero: todo lo que sigue solo abre los bytes
/// pedidos, a través de <c>FileStream.Seek</c>, y lo que se devuelve siempre lleva
/// dicho cuánto queda.
/// </summary>
public static class Lector
{
    public const int BLOQUE = 8192;

    /// <summary>
    /// Hasta <paramref name="longitud"/> bytes a partir de <paramref name="desplazamiento"/>,
    /// nunca más que <paramref name="tope"/>. Lee del tirón y decodifica al final:
    /// decodificar un trozo de un fichero UTF-8 a mitad de un carácter lo rompe.
    /// </summary>
    public static Lectura Rango(string ruta, long desplazamiento, int longitud, string codificacion, int tope)
    {
        Lectura salida = new Lectura();
        FileInfo info = new FileInfo(ruta);
        salida.Tamano = info.Length;
        salida.Desplazamiento = desplazamiento;
        // An offset at or past the end returns empty text with the next offset set to the file
        // size, so a reader looping on the next offset stops.
        if (desplazamiento >= info.Length)
        {
            salida.SiguienteDesplazamiento = info.Length;
            return salida;
        }
        int cuantos = longitud;
        // A length of zero or less means "as much as allowed": it becomes tope.
        if (cuantos <= 0 || cuantos > tope)
        {
            cuantos = tope;
        }
        if (cuantos > info.Length - desplazamiento)
        {
            // The cast is safe: the value is already capped below cuantos, an int.
            cuantos = (int)(info.Length - desplazamiento);
        }
        byte[] bytes = new byte[cuantos];
        int leidos;
        using (FileStream flujo = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            flujo.Seek(desplazamiento, SeekOrigin.Begin);
            leidos = LeerDelTodo(flujo, bytes, cuantos);
        }
        // Si se leyó menos de lo pedido, solo cuenta lo leído: el resto del
        // buffer son ceros que no son texto.
        if (leidos < cuantos)
        {
            byte[] sinSobrante = new byte[leidos];
            Array.Copy(bytes, sinSobrante, leidos);
            bytes = sinSobrante;
        }
        string efectiva;
        salida.Texto = Codificaciones.Decodificar(bytes, codificacion, out efectiva);
        salida.Codificacion = efectiva;
        salida.BytesLeidos = bytes.Length;
        salida.SiguienteDesplazamiento = desplazamiento + bytes.Length;
        // Truncado means bytes remain after this range, not that the text was cut inside a line.
        salida.Truncado = salida.SiguienteDesplazamiento < info.Length;
        return salida;
    }

    /// <summary>
    /// Las últimas <paramref name="lineas"/> líneas. Acota retrocediendo por bloques
    /// hasta tener más de <paramref name="lineas"/> saltos de línea o llegar al
    /// principio del fichero, así que aunque el fichero sea enorme solo paga la cola.
    /// </summary>
    public static Lectura Cola(string ruta, int lineas, string codificacion, int tope)
    {
        Lectura salida = new Lectura();
        salida.Lineas = new List<string>();
        FileInfo info = new FileInfo(ruta);
        salida.Tamano = info.Length;
        if (info.Length == 0)
        {
            return salida;
        }
        // Detection uses only the first 4096 bytes, so a BOM or an early non-UTF-8 byte decides
        // the label for the whole tail.
        byte[] cabecera = Cabecera(ruta, 4096);
        string general = (codificacion ?? Codificaciones.AUTO).Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(general) || general == Codificaciones.AUTO)
        {
            general = Codificaciones.Detectar(cabecera);
        }
        long inicio = BuscarHaciaAtras(ruta, info.Length, lineas, general == Codificaciones.UTF16LE);
        // The range is capped at tope bytes from inicio, so with long lines the tail may end
        // before the end of the file: then it says so, and where the next read starts.
        Lectura rango = Rango(ruta, inicio, tope, general, tope);
        salida.Codificacion = general;
        salida.BytesLeidos = rango.BytesLeidos;
        salida.Desplazamiento = inicio;
        salida.Texto = rango.Texto;
        salida.SiguienteDesplazamiento = rango.SiguienteDesplazamiento;
        salida.Truncado = rango.Truncado;
        string[] partes = rango.Texto.Replace("\r\n", "\n").Split('\n');
        foreach (string parte in partes)
        {
            salida.Lineas.Add(parte);
        }
        // A final newline leaves an empty last piece; dropping it keeps "a\nb\n" at two lines.
        if (salida.Lineas.Count > 0 && salida.Lineas[salida.Lineas.Count - 1].Length == 0)
        {
            salida.Lineas.RemoveAt(salida.Lineas.Count - 1);
        }
        // The backward scan stops after seeing lineas+1 newlines, so extra leading lines are
        // trimmed here.
        while (salida.Lineas.Count > lineas)
        {
            salida.Lineas.RemoveAt(0);
        }
        return salida;
    }

    /// <summary>
    /// Los primeros bytes del fichero, para decidir la codificación. Lee como
    /// máximo los que pida, nunca el fichero entero.
    /// </summary>
    public static byte[] Cabecera(string ruta, int cuantos)
    {
        using (FileStream flujo = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            int pedir = (int)Math.Min(cuantos, flujo.Length);
            byte[] bytes = new byte[pedir];
            int leidos = LeerDelTodo(flujo, bytes, pedir);
            if (leidos == pedir)
            {
                return bytes;
            }
            byte[] sin = new byte[leidos];
            Array.Copy(bytes, sin, leidos);
            return sin;
        }
    }

    private static long BuscarHaciaAtras(string ruta, long tamano, int lineas, bool utf16)
    {
        long posicion = tamano;
        int visto = 0;
        using (FileStream flujo = new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            while (posicion > 0)
            {
                int cuantos = (int)Math.Min(BLOQUE, posicion);
                long inicioBloque = posicion - cuantos;
                posicion = inicioBloque;
                byte[] bloque = new byte[cuantos];
                flujo.Seek(inicioBloque, SeekOrigin.Begin);
                int leidos = LeerDelTodo(flujo, bloque, cuantos);
                for (int i = leidos - 1; i >= 0; i--)
                {
                    if (!EsSaltoDeLinea(bloque, i, inicioBloque, utf16))
                    {
                        continue;
                    }
                    visto++;
                    // Needing more than lineas newlines skips the file's own trailing newline;
                    // example: lineas=2 on "a\nb\nc\n" starts right after the newline following a.
                    if (visto > lineas)
                    {
                        // Starting after the newline means the range begins on a full line; in
                        // UTF-16 the newline takes two bytes.
                        return inicioBloque + i + (utf16 ? 2 : 1);
                    }
                }
            }
        }
        return 0;
    }

    private static bool EsSaltoDeLinea(byte[] bloque, int i, long inicioBloque, bool utf16)
    {
        if (bloque[i] != 0x0A)
        {
            return false;
        }
        if (!utf16)
        {
            return true;
        }
        // En UTF-16 el salto son dos bytes: solo cuenta en posición par y
        // seguido de un 0.
        if ((inicioBloque + i) % 2 != 0)
        {
            return false;
        }
        // A 0x0A that is the last byte of a block is not counted, because its high byte lives in
        // the next block read.
        return i + 1 < bloque.Length && bloque[i + 1] == 0;
    }

    private static int LeerDelTodo(FileStream flujo, byte[] destino, int cuantos)
    {
        int leidos = 0;
        while (leidos < cuantos)
        {
            int n = flujo.Read(destino, leidos, cuantos - leidos);
            if (n <= 0)
            {
                break;
            }
            leidos += n;
        }
        return leidos;
    }
}
