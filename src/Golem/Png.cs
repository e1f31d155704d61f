using System.IO.Compression;

namespace Golem;

/// <summary>
/// Un PNG escrito a mano: el framework no trae codificador de imagenes (System.Drawing no esta en el
/// runtime compartido) y para una captura basta lo minimo: RGB de 8 bits, sin filtro, comprimido con
/// ZLibStream.
/// </summary>
public static class Png {

    private static readonly byte[] FIRMA = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
    private static readonly uint[] _tablaCrc = TablaCrc();

    /// <summary>Los pixeles vienen como los da GDI: BGRA, fila a fila de arriba abajo. El alfa se tira.</summary>
    public static byte[] Codificar(int ancho, int alto, byte[] bgra) {
        byte[] cabecera = new byte[13];
        Escribir(cabecera, 0, (uint)ancho);
        Escribir(cabecera, 4, (uint)alto);
        cabecera[8] = 8;        // bits por muestra
        cabecera[9] = 2;        // color: RGB
        // compresion, filtro y entrelazado: 0, lo unico que hay (o lo mas sencillo).

        using MemoryStream datos = new();
        using (ZLibStream z = new(datos, CompressionLevel.Fastest, leaveOpen: true)) {
            byte[] fila = new byte[1 + ancho * 3];
            for (int y = 0; y < alto; y++) {
                // fila[0] es el filtro de la fila: 0, ninguno.
                int origen = y * ancho * 4;
                for (int x = 0; x < ancho; x++) {
                    fila[1 + x * 3] = bgra[origen + x * 4 + 2];
                    fila[2 + x * 3] = bgra[origen + x * 4 + 1];
                    fila[3 + x * 3] = bgra[origen + x * 4];
                }
                z.Write(fila, 0, fila.Length);
            }
        }

        using MemoryStream png = new();
        png.Write(FIRMA);
        Trozo(png, "IHDR", cabecera);
        Trozo(png, "IDAT", datos.ToArray());
        Trozo(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    // Cada trozo: largo, tipo, datos y el CRC de tipo y datos.
    private static void Trozo(Stream s, string tipo, byte[] datos) {
        byte[] cuatro = new byte[4];
        Escribir(cuatro, 0, (uint)datos.Length);
        s.Write(cuatro);
        byte[] nombre = System.Text.Encoding.ASCII.GetBytes(tipo);
        s.Write(nombre);
        s.Write(datos);
        uint crc = 0xFFFFFFFF;
        crc = Crc(crc, nombre);
        crc = Crc(crc, datos);
        Escribir(cuatro, 0, crc ^ 0xFFFFFFFF);
        s.Write(cuatro);
    }

    // Los numeros del PNG van en big-endian.
    private static void Escribir(byte[] b, int i, uint v) {
        b[i] = (byte)(v >> 24); b[i + 1] = (byte)(v >> 16); b[i + 2] = (byte)(v >> 8); b[i + 3] = (byte)v;
    }

    private static uint Crc(uint crc, byte[] datos) {
        foreach (byte b in datos) crc = _tablaCrc[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    // El CRC-32 de siempre (polinomio 0xEDB88320), el mismo que el de zip.
    private static uint[] TablaCrc() {
        uint[] t = new uint[256];
        for (uint n = 0; n < 256; n++) {
            uint c = n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            t[n] = c;
        }
        return t;
    }
}
