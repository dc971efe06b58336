/*
 * Stand-in for the Win32 functions that Mono cannot resolve on Linux (user32.dll FindWindow and
 * ShowWindow, shlwapi.dll PathIsNetworkPath, kernel32.dll AllocConsole, coredll.dll keybd_event of
 * Windows CE, shell32.dll SHChangeNotify, fusion.dll CreateAssemblyCache). Built as libwin32stubs.so
 * by Win32Stubs.targets; a program maps the DLL names to it with <dllmap> in its App.config.
 * Mono passes strings as UTF-8 char* with the default CharSet.
 */

/* There are no Win32 windows here, so no window is ever found. */
int FindWindow(const char *cls, const char *title)
{
    (void)cls;
    (void)title;
    return 0;
}

int FindWindowA(const char *cls, const char *title)
{
    return FindWindow(cls, title);
}

/* The W forms get UTF-16 strings (CharSet.Unicode). */
int FindWindowW(const unsigned short *cls, const unsigned short *title)
{
    (void)cls;
    (void)title;
    return 0;
}

/* Returns the previous visibility: 0, the window was hidden. */
int ShowWindow(int hWnd, int nCmdShow)
{
    (void)hWnd;
    (void)nCmdShow;
    return 0;
}

/* 1 for UNC paths (\\server\share or //server/share), else 0. */
int PathIsNetworkPath(const char *path)
{
    if (path == 0)
        return 0;
    return (path[0] == '\\' && path[1] == '\\') || (path[0] == '/' && path[1] == '/');
}

int PathIsNetworkPathA(const char *path)
{
    return PathIsNetworkPath(path);
}

int PathIsNetworkPathW(const unsigned short *path)
{
    if (path == 0)
        return 0;
    return (path[0] == '\\' && path[1] == '\\') || (path[0] == '/' && path[1] == '/');
}

/* kernel32.dll AllocConsole: a Mono process already writes to the terminal it was started from,
 * so there is nothing to allocate; nonzero means success. */
int AllocConsole(void)
{
    return 1;
}

/* coredll.dll keybd_event: there is no keyboard to inject into; each key event is appended as
 * "<virtual key> <flags>" to the file named by KEYBD_EVENT_LOG, when it is set. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

void keybd_event(unsigned char vk, unsigned char scan, int flags, int extraInfo)
{
    const char *path = getenv("KEYBD_EVENT_LOG");
    FILE *file;
    (void)scan;
    (void)extraInfo;
    if (path == 0 || (file = fopen(path, "a")) == 0)
        return;
    fprintf(file, "%u %d\n", vk, flags);
    fclose(file);
}

/* shell32.dll SHChangeNotify: no shell here keeps file associations in memory, so there is nothing to tell. */
void SHChangeNotify(unsigned int eventId, unsigned int flags, void *item1, void *item2)
{
    (void)eventId;
    (void)flags;
    (void)item1;
    (void)item2;
}

/* fusion.dll CreateAssemblyCache: the GAC is the folder named by FUSION_GAC_DIR (default ~/.fusion-gac); the
 * IAssemblyCache object copies an assembly into it and deletes it from there. Strings come as UTF-16 (LPWStr). */
#define E_FAIL_HR ((long)0x80004005)

typedef struct AssemblyCache { void **vtbl; } AssemblyCache;

static void utf16_to_utf8(const unsigned short *text, char *out, size_t size)
{
    size_t n = 0;
    for (; text != 0 && *text && n + 4 < size; text++)
    {
        unsigned int c = *text;
        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* <GAC folder>/<file name of path, up to a ',' of a display name, with .dll> */
static void gac_file(const unsigned short *assembly, char *out, size_t size)
{
    char text[1024];
    const char *dir = getenv("FUSION_GAC_DIR");
    const char *home = getenv("HOME");
    char *name, *comma;
    utf16_to_utf8(assembly, text, sizeof text);
    if ((comma = strchr(text, ',')) != 0)
        *comma = 0;
    name = strrchr(text, '/');
    if (name == 0 || strrchr(text, '\\') > name)
        name = strrchr(text, '\\');
    name = name == 0 ? text : name + 1;
    if (strlen(name) < 4 || strcmp(name + strlen(name) - 4, ".dll") != 0)
        strcat(name, ".dll");
    if (dir != 0)
        snprintf(out, size, "%s/%s", dir, name);
    else
        snprintf(out, size, "%s/.fusion-gac/%s", home ? home : ".", name);
}

static long Cache_QueryInterface(AssemblyCache *self, const void *iid, void **object)
{
    (void)iid;
    *object = self;
    return 0;
}

static unsigned int Cache_AddRef(AssemblyCache *self)
{
    (void)self;
    return 1;
}

static unsigned int Cache_Release(AssemblyCache *self)
{
    (void)self;
    return 1;
}

static long Cache_UninstallAssembly(AssemblyCache *self, unsigned int flags, const unsigned short *name, void *refs, unsigned int *disposition)
{
    char file[2048];
    (void)self;
    (void)flags;
    (void)refs;
    gac_file(name, file, sizeof file);
    *disposition = remove(file) == 0 ? 1 : 3; /* UNINSTALLED, ALREADY_UNINSTALLED */
    return 0;
}

static long Cache_NotImplemented(void)
{
    return (long)0x80004001; /* E_NOTIMPL */
}

static long Cache_InstallAssembly(AssemblyCache *self, unsigned int flags, const unsigned short *path, void *refs)
{
    char source[1024], target[2048], buffer[8192], *slash;
    FILE *in, *out;
    size_t n;
    (void)self;
    (void)flags;
    (void)refs;
    utf16_to_utf8(path, source, sizeof source);
    gac_file(path, target, sizeof target);
    for (slash = strchr(target + 1, '/'); slash != 0; slash = strchr(slash + 1, '/'))
    {
        *slash = 0;
        mkdir(target, 0755);
        *slash = '/';
    }
    if ((in = fopen(source, "rb")) == 0)
        return E_FAIL_HR;
    if ((out = fopen(target, "wb")) == 0)
    {
        fclose(in);
        return E_FAIL_HR;
    }
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        fwrite(buffer, 1, n, out);
    fclose(in);
    fclose(out);
    return 0;
}

static void *cache_vtbl[] = {
    (void *)Cache_QueryInterface, (void *)Cache_AddRef, (void *)Cache_Release,
    (void *)Cache_UninstallAssembly, (void *)Cache_NotImplemented, (void *)Cache_NotImplemented,
    (void *)Cache_NotImplemented, (void *)Cache_InstallAssembly
};

static AssemblyCache cache = { cache_vtbl };

long CreateAssemblyCache(void **assemblyCache, unsigned int reserved)
{
    (void)reserved;
    *assemblyCache = &cache;
    return 0;
}

