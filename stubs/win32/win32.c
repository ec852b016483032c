/* Stand-in for the Windows system DLLs user32, kernel32, shell32 and crypt32, which do not
   exist under Mono. Built into libwin32.so next to the exe on non-Windows builds and mapped
   by the <dllmap> lines in App.config. Only the functions the program imports: menus and hooks
   hand out handles and report success, window and focus calls report success, Shell_NotifyIcon
   reports success, GetModuleHandle returns 0, LoadLibraryW/GetProcAddress load through
   dlopen/dlsym, CryptProtectData/CryptUnprotectData copy the bytes (no real protection) into
   memory that LocalFree frees. Strings from CharSet.Unicode imports arrive as UTF-16. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "../utf16.h"

typedef struct { int cbData; unsigned char *pbData; } DataBlob;

static intptr_t next_handle = 0x1000;
static int next_message = 0xC000;
static intptr_t handle(void) { return __atomic_add_fetch(&next_handle, 1, __ATOMIC_SEQ_CST); }

/* user32: menus */
intptr_t CreateMenu(void) { return handle(); }
intptr_t CreatePopupMenu(void) { return handle(); }
int AppendMenuW(intptr_t menu, unsigned flags, intptr_t id, const uint16_t *text) { return 1; }
int SetMenu(intptr_t hwnd, intptr_t menu) { return 1; }
int DrawMenuBar(intptr_t hwnd) { return 1; }
int DestroyMenu(intptr_t menu) { return 1; }
int EndMenu(void) { return 1; }

/* user32: hooks */
intptr_t SetWindowsHookExW(int id, void *proc, intptr_t module, unsigned thread) { return handle(); }
int UnhookWindowsHookEx(intptr_t hook) { return 1; }
intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t wparam, intptr_t lparam) { return 0; }

/* user32: windows, focus, input, messages */
int PostMessageW(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 1; }
intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, void *lparam) { return 0; }
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra) { }
int SetForegroundWindow(intptr_t hwnd) { return 1; }
intptr_t SetFocus(intptr_t hwnd) { return hwnd; }
intptr_t GetForegroundWindow(void) { return 0; }
unsigned GetWindowThreadProcessId(intptr_t hwnd, intptr_t pid) { return 0; }
int AttachThreadInput(unsigned attach, unsigned to, int on) { return 1; }
int BringWindowToTop(intptr_t hwnd) { return 1; }
int AllowSetForegroundWindow(int pid) { return 1; }
int RegisterWindowMessage(const uint16_t *name) { return __atomic_fetch_add(&next_message, 1, __ATOMIC_SEQ_CST); }

/* shell32 */
int Shell_NotifyIcon(int message, void *data) { return 1; }

/* kernel32 */
unsigned GetCurrentThreadId(void) { return 1; }
intptr_t GetModuleHandle(const uint16_t *name) { return 0; }

void *LoadLibraryW(const uint16_t *path)
{
    char *utf8 = utf16_to_utf8(path, 0, NULL);
    void *h = dlopen(utf8, RTLD_NOW);
    free(utf8);
    return h;
}

void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

int VirtualProtect(void *address, size_t size, unsigned protect, unsigned *old)
{
    *old = protect;
    return 1;
}

/* crypt32 */
static int copy_blob(const DataBlob *in, DataBlob *out)
{
    out->pbData = malloc(in->cbData ? in->cbData : 1);
    memcpy(out->pbData, in->pbData, in->cbData);
    out->cbData = in->cbData;
    return 1;
}

int CryptProtectData(const DataBlob *in, const uint16_t *description, void *entropy, void *reserved,
                     void *prompt, int flags, DataBlob *out) { return copy_blob(in, out); }

int CryptUnprotectData(const DataBlob *in, void *description, void *entropy, void *reserved,
                       void *prompt, int flags, DataBlob *out) { return copy_blob(in, out); }

void *LocalFree(void *mem) { free(mem); return NULL; }
