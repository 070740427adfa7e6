/* Stand-in for Windows' cabinet.dll: the compression API's buffer mode, LZMS (algorithm 5) only,
   with wimlib's LZMS codec doing the work. Only the six functions src/Lzms.cs calls. */
#include <errno.h>
#include <stdlib.h>
#include <string.h>
#include <wimlib.h>

#define LZMS 5
/* Header before each compressed buffer: the original size, then 1 for LZMS data or 0 for data
   stored as it is because LZMS did not shrink it. */
#define HDR 9

typedef struct { size_t max; struct wimlib_compressor *c; struct wimlib_decompressor *d; } handle;

static int create(unsigned alg, void **h)
{
    if (alg != LZMS || !h) { errno = EINVAL; return 0; }
    if (!(*h = calloc(1, sizeof(handle)))) { errno = ENOMEM; return 0; }
    return 1;
}

int CreateCompressor(unsigned alg, void *routines, void **h) { return create(alg, h); }
int CreateDecompressor(unsigned alg, void *routines, void **h) { return create(alg, h); }
int CloseCompressor(handle *h) { if (h) { if (h->c) wimlib_free_compressor(h->c); free(h); } return 1; }
int CloseDecompressor(handle *h) { if (h) { if (h->d) wimlib_free_decompressor(h->d); free(h); } return 1; }

int Compress(handle *h, const unsigned char *src, size_t srcLen, unsigned char *dst, size_t dstLen, size_t *outLen)
{
    size_t n = 0, room = dstLen > HDR ? dstLen - HDR : 0;
    *outLen = HDR + srcLen;
    /* wimlib's compressor is sized to the largest block it will take, so it is made anew for a
       larger input. Output that would not come out smaller than the input is not asked for. */
    if (srcLen > 1 && room > 0)
    {
        if (h->c && h->max < srcLen) { wimlib_free_compressor(h->c); h->c = NULL; }
        if (!h->c && wimlib_create_compressor(WIMLIB_COMPRESSION_TYPE_LZMS, h->max = srcLen, 0, &h->c)) { h->c = NULL; errno = EINVAL; return 0; }
        n = wimlib_compress(src, srcLen, dst + HDR, room < srcLen - 1 ? room : srcLen - 1, h->c);
    }
    if (!n && room < srcLen) { errno = ENOBUFS; return 0; }
    if (!n) memcpy(dst + HDR, src, srcLen);
    unsigned long long size = srcLen;
    memcpy(dst, &size, 8);
    dst[8] = n ? 1 : 0;
    *outLen = HDR + (n ? n : srcLen);
    return 1;
}

int Decompress(handle *h, const unsigned char *src, size_t srcLen, unsigned char *dst, size_t dstLen, size_t *outLen)
{
    unsigned long long size;
    if (srcLen < HDR || src[8] > 1) { errno = EBADMSG; return 0; }
    memcpy(&size, src, 8);
    *outLen = size;
    if (size > dstLen) { errno = ENOBUFS; return 0; }
    if (!src[8])
    {
        if (srcLen - HDR != size) { errno = EBADMSG; return 0; }
        memcpy(dst, src + HDR, size);
        return 1;
    }
    if (h->d && h->max < size) { wimlib_free_decompressor(h->d); h->d = NULL; }
    if (!h->d && wimlib_create_decompressor(WIMLIB_COMPRESSION_TYPE_LZMS, h->max = size, &h->d)) { h->d = NULL; errno = EBADMSG; return 0; }
    if (wimlib_decompress(src + HDR, srcLen - HDR, dst, size, h->d)) { errno = EBADMSG; return 0; }
    return 1;
}
