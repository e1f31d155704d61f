/* Stand-in for Windows' crypt32.dll on Linux (built as crypt32.dll.so beside golem.dll).
 * DPAPI has no Linux counterpart: CryptProtectData and CryptUnprotectData, as Dpapi.cs declares them,
 * are a plain pass-through that copies the bytes into a new buffer, which the caller releases with
 * LocalFree (kernel32 stand-in: free). Nothing is sealed: it only lets the code around DPAPI run here. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>

typedef struct { uint32_t cbData; unsigned char *pbData; } DATA_BLOB;

static int copiar(const DATA_BLOB *entrada, DATA_BLOB *salida)
{
    if (entrada == NULL || salida == NULL || (entrada->cbData > 0 && entrada->pbData == NULL)) { errno = EINVAL; return 0; }
    /* At least one byte, so that an empty input still gives a buffer to free. */
    salida->pbData = malloc(entrada->cbData > 0 ? entrada->cbData : 1);
    if (salida->pbData == NULL) { errno = ENOMEM; return 0; }
    if (entrada->cbData > 0) memcpy(salida->pbData, entrada->pbData, entrada->cbData);
    salida->cbData = entrada->cbData;
    return 1;
}

int CryptProtectData(DATA_BLOB *entrada, const void *descripcion, void *entropia, void *reservado, void *aviso,
                     uint32_t banderas, DATA_BLOB *salida)
{
    (void)descripcion; (void)entropia; (void)reservado; (void)aviso; (void)banderas;
    return copiar(entrada, salida);
}

int CryptUnprotectData(DATA_BLOB *entrada, void **descripcion, void *entropia, void *reservado, void *aviso,
                       uint32_t banderas, DATA_BLOB *salida)
{
    (void)descripcion; (void)entropia; (void)reservado; (void)aviso; (void)banderas;
    return copiar(entrada, salida);
}
