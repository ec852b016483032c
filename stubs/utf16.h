/* UTF-16 text, as the Windows functions receive it, to UTF-8 for Linux; shared by the stand-ins.
   Returns a malloc'ed string; *length gets its byte count. With one_line, line breaks become spaces. */
#include <stdint.h>
#include <stdlib.h>

static char *utf16_to_utf8(const uint16_t *text, int one_line, size_t *length)
{
    size_t n = 0;
    while (text[n]) n++;
    char *utf8 = malloc(n * 4 + 2), *o = utf8;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (one_line && (c == '\r' || c == '\n')) c = ' ';
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    if (length) *length = o - utf8;
    return utf8;
}
