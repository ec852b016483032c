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
#include "../utf16.h"

int nvdaController_testIfRunning(void) { return 0; }

int nvdaController_speakText(const uint16_t *text)
{
    Dl_info info;
    if (!dladdr((void *)nvdaController_speakText, &info)) return 1;
    const char *slash = strrchr(info.dli_fname, '/');
    size_t dir_len = slash ? (size_t)(slash - info.dli_fname + 1) : 0;
    char *path = malloc(dir_len + sizeof "speech.log");
    memcpy(path, info.dli_fname, dir_len);
    strcpy(path + dir_len, "speech.log");

    size_t n;
    char *line = utf16_to_utf8(text, 1, &n); /* one line per text */
    line[n++] = '\n';

    int fd = open(path, O_WRONLY | O_CREAT | O_APPEND, 0644);
    if (fd >= 0) { write(fd, line, n); close(fd); }
    free(line);
    free(path);
    return fd >= 0 ? 0 : 1;
}
