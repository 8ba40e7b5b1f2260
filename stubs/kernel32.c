/* Stand-in for Windows' kernel32.dll under Mono, which has no LCMapStringW: it exports only
   that call, for the two flags HanCut's TextConvert passes (simplified <-> traditional Chinese),
   and hands the conversion on to OpenCC (its s2t and t2s configurations). Built with gcc by
   HanCut.csproj off Windows; HanCut.exe.config (stubs/App.config) maps kernel32.dll to it. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <opencc/opencc.h>

#define LCMAP_SIMPLIFIED_CHINESE  0x02000000
#define LCMAP_TRADITIONAL_CHINESE 0x04000000

/* Converts n bytes of in between encodings into a new zero-ended buffer; *outLen gets its byte count. */
static char *recode(const char *to, const char *from, const char *in, size_t n, size_t *outLen)
{
    iconv_t cd = iconv_open(to, from);
    if (cd == (iconv_t)-1) return NULL;
    size_t cap = n * 2 + 4, left = cap;
    char *out = malloc(cap), *p = out, *src = (char *)in;
    if (out && iconv(cd, &src, &n, &p, &left) == (size_t)-1) { free(out); out = NULL; }
    iconv_close(cd);
    if (!out) return NULL;
    *outLen = cap - left;
    memset(p, 0, left < 2 ? left : 2);
    return out;
}

/* Maps cchSrc UTF-16 characters of src into dst (room for cchDst); returns the characters
   written, or 0 on failure, like the Windows call. */
int LCMapStringW(int locale, uint32_t flags, const uint16_t *src, int cchSrc, uint16_t *dst, int cchDst)
{
    static opencc_t s2t = (opencc_t)-1, t2s = (opencc_t)-1;
    opencc_t *cc = flags == LCMAP_TRADITIONAL_CHINESE ? &s2t : flags == LCMAP_SIMPLIFIED_CHINESE ? &t2s : NULL;
    (void)locale;
    if (!cc || !src || !dst || cchSrc < 0) return 0;
    if (*cc == (opencc_t)-1) *cc = opencc_open(cc == &s2t ? "s2t.json" : "t2s.json");
    if (*cc == (opencc_t)-1) return 0;

    size_t len8 = 0, len16 = 0;
    char *utf8 = recode("UTF-8", "UTF-16LE", (const char *)src, (size_t)cchSrc * 2, &len8);
    char *mapped = utf8 ? opencc_convert_utf8(*cc, utf8, len8) : NULL;
    char *utf16 = mapped ? recode("UTF-16LE", "UTF-8", mapped, strlen(mapped), &len16) : NULL;
    int n = (int)(len16 / 2);
    if (utf16 && n <= cchDst) {
        memcpy(dst, utf16, len16);
        if (n < cchDst) dst[n] = 0; /* Mono reads a StringBuilder back up to a terminator */
    } else n = 0;
    free(utf16);
    if (mapped) opencc_convert_utf8_free(mapped);
    free(utf8);
    return n;
}
