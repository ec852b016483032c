/* Stand-in for NVDA's controller client (nvdaControllerClient64.dll), the screen reader's
   side that Announcer loads. Built under that name next to the exe on non-Windows builds.
   nvdaController_testIfRunning answers 0 (running); nvdaController_speakText appends each
   spoken text (UTF-16, as Windows passes it) as one UTF-8 line to speech.log beside this
   library, so every announcement can be read back. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int nvdaController_testIfRunning(void) { return 0; }

int nvdaController_speakText(const uint16_t *text)
{
    Dl_info info;
    if (!dladdr((void *)nvdaController_speakText, &info)) return 1;
    const char *slash = strrchr(info.dli_fname, '/');
    size_t dir = slash ? (size_t)(slash - info.dli_fname + 1) : 0;
    char *path = malloc(dir + sizeof "speech.log");
    memcpy(path, info.dli_fname, dir);
    strcpy(path + dir, "speech.log");

    size_t n = 0;
    while (text[n]) n++;
    char *line = malloc(n * 4 + 2), *o = line;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c == '\r' || c == '\n') c = ' '; /* one line per text */
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o++ = '\n';

    int fd = open(path, O_WRONLY | O_CREAT | O_APPEND, 0644);
    if (fd >= 0) { write(fd, line, o - line); close(fd); }
    free(line);
    free(path);
    return fd >= 0 ? 0 : 1;
}
