/*
 * Stand-in for the Windows DLLs the installer calls (user32, shell32, kernel32 and the shortcut
 * helper HD-ShortcutHandler.dll), built by the build into libuser32.so, libshell32.so,
 * libkernel32.so and libHD-ShortcutHandler.so beside the exe, where Mono looks for them. Only the
 * functions the installer reaches. Strings of CharSet.Auto / Ansi imports arrive as UTF-8 under
 * Mono, those of CharSet.Unicode imports as UTF-16.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define CSIDL_COMMON_STARTMENU 0x16
#define CSIDL_COMMON_DESKTOPDIRECTORY 0x19
#define CSIDL_COMMON_DOCUMENTS 0x2e
#define CSIDL_COMMON_PICTURES 0x36
#define MOVEFILE_DELAY_UNTIL_REBOOT 4

/* No windows here: DPI awareness and class styles change nothing, no window is ever found. */
int SetProcessDPIAware(void) { return 1; }
unsigned int SetClassLong(void *hwnd, int index, unsigned int value) { return 0; }
void *FindWindow(const char *className, const char *windowName) { return NULL; }
void *FindWindowA(const char *className, const char *windowName) { return NULL; }
intptr_t SendMessage(void *hwnd, unsigned int msg, intptr_t wParam, intptr_t lParam) { return 0; }
intptr_t SendMessageA(void *hwnd, unsigned int msg, intptr_t wParam, intptr_t lParam) { return 0; }
int SHChangeNotify(int eventId, int flags, void *item1, void *item2) { return 0; }

/* SM_CXSCREEN / SM_CYSCREEN: the size of the X display's default screen (Xvfb under the start
 * command and the tests); 0, as Windows answers a failed query, where no display can be opened. */
int GetSystemMetrics(int which)
{
    void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
    if (!x11 || (which != 0 && which != 1))
    {
        return 0;
    }
    void *(*open_display)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
    int (*default_screen)(void *) = (int (*)(void *))dlsym(x11, "XDefaultScreen");
    int (*size)(void *, int) = (int (*)(void *, int))dlsym(x11, which == 0 ? "XDisplayWidth" : "XDisplayHeight");
    int (*close_display)(void *) = (int (*)(void *))dlsym(x11, "XCloseDisplay");
    void *display = open_display(NULL);
    if (!display)
    {
        return 0;
    }
    int pixels = size(display, default_screen(display));
    close_display(display);
    return pixels;
}

static void make_dirs(char *path)
{
    for (char *p = path + 1; *p; p++)
    {
        if (*p == '/')
        {
            *p = 0;
            mkdir(path, 0755);
            *p = '/';
        }
    }
    mkdir(path, 0755);
}

/* The all-users folders live under $HOME/Public and are created when missing. */
int SHGetFolderPath(void *hwnd, int folder, void *token, unsigned int flags, char *path)
{
    const char *name;
    switch (folder)
    {
        case CSIDL_COMMON_DESKTOPDIRECTORY: name = "Desktop"; break;
        case CSIDL_COMMON_STARTMENU: name = "Start Menu"; break;
        case CSIDL_COMMON_PICTURES: name = "Pictures"; break;
        case CSIDL_COMMON_DOCUMENTS: name = "Documents"; break;
        default: path[0] = 0; return (int)0x80070057; /* E_INVALIDARG */
    }
    const char *home = getenv("HOME");
    snprintf(path, 260, "%s/Public/%s", home ? home : "/root", name);
    make_dirs(path);
    return 0;
}
int SHGetFolderPathA(void *hwnd, int folder, void *token, unsigned int flags, char *path)
{
    return SHGetFolderPath(hwnd, folder, token, flags, path);
}

static void from_utf16(const uint16_t *src, char *dst, size_t size)
{
    size_t n = 0;
    for (; src && *src && n + 4 < size; src++)
    {
        uint32_t c = *src;
        if (c >= 0xD800 && c < 0xDC00 && src[1] >= 0xDC00 && src[1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++src - 0xDC00);
        }
        if (c < 0x80) dst[n++] = (char)c;
        else if (c < 0x800) { dst[n++] = 0xC0 | (c >> 6); dst[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { dst[n++] = 0xE0 | (c >> 12); dst[n++] = 0x80 | ((c >> 6) & 0x3F); dst[n++] = 0x80 | (c & 0x3F); }
        else { dst[n++] = 0xF0 | (c >> 18); dst[n++] = 0x80 | ((c >> 12) & 0x3F); dst[n++] = 0x80 | ((c >> 6) & 0x3F); dst[n++] = 0x80 | (c & 0x3F); }
    }
    dst[n] = 0;
}

/*
 * A delay-until-reboot move is recorded, as Windows records PendingFileRenameOperations, in
 * PendingFileRenameOperations.txt beside the HKLM registry files ($MONO_REGISTRY_PATH); other
 * moves happen at once.
 */
int MoveFileExW(const uint16_t *existing, const uint16_t *newName, unsigned int flags)
{
    char from[4096], to[4096];
    from_utf16(existing, from, sizeof from);
    from_utf16(newName, to, sizeof to);
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT)
    {
        const char *reg = getenv("MONO_REGISTRY_PATH");
        char record[4096];
        snprintf(record, sizeof record, "%s/PendingFileRenameOperations.txt", reg ? reg : "/etc/mono/registry");
        FILE *f = fopen(record, "a");
        if (!f) return 0;
        fprintf(f, "%s\t%s\n", from, to);
        fclose(f);
        return 1;
    }
    return rename(from, to) == 0;
}
int MoveFileEx(const uint16_t *existing, const uint16_t *newName, unsigned int flags)
{
    return MoveFileExW(existing, newName, flags);
}

/* Writes an Internet-shortcut style text file naming the target, its arguments and its icon. */
int CreateShortcut(const char *target, const char *shortcutName, const char *desc, const char *iconPath,
                   const char *targetArgs, int initializeCom)
{
    FILE *f = fopen(shortcutName, "w");
    if (!f) return errno ? errno : 1;
    fprintf(f, "[Shortcut]\nTarget=%s\nArguments=%s\nDescription=%s\nIcon=%s\n",
            target, targetArgs ? targetArgs : "", desc ? desc : "", iconPath ? iconPath : "");
    return fclose(f) == 0 ? 0 : 1;
}
