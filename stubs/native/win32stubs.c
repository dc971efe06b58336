/*
 * Stand-in for the Win32 functions that Mono cannot resolve on Linux (user32.dll FindWindow and
 * ShowWindow, shlwapi.dll PathIsNetworkPath, kernel32.dll AllocConsole, coredll.dll keybd_event and
 * VkKeyScan of Windows CE, shell32.dll SHChangeNotify, fusion.dll CreateAssemblyCache). Built as libwin32stubs.so
 * (linked with libX11) by Win32Stubs.targets; a program maps the DLL names to it with <dllmap> in its App.config.
 * Mono passes strings as UTF-8 char* with the default CharSet.
 */

/* user32.dll FindWindow and ShowWindow: the windows are the X11 top-level windows of the display named by
 * DISPLAY (children of the root window, or their children under a reparenting window manager). The handle is the
 * X window id; the class name is not looked at. */
#include <X11/Xlib.h>
#include <string.h>

static void utf16_to_utf8(const unsigned short *text, char *out, size_t size);

static int ignore_x_error(Display *display, XErrorEvent *error)
{
    (void)display;
    (void)error;
    return 0;
}

/* 1 when the window's _NET_WM_NAME (UTF-8) or WM_NAME is the title. */
static int has_title(Display *display, Window window, const char *title)
{
    Atom type;
    int format, found = 0;
    unsigned long count, after;
    unsigned char *name = 0;
    char *wmName = 0;
    if (XGetWindowProperty(display, window, XInternAtom(display, "_NET_WM_NAME", False), 0, 1024, False,
                           XInternAtom(display, "UTF8_STRING", False), &type, &format, &count, &after, &name) == Success && name != 0)
    {
        found = format == 8 && count == strlen(title) && memcmp(name, title, count) == 0;
        XFree(name);
    }
    if (!found && XFetchName(display, window, &wmName) && wmName != 0)
    {
        found = strcmp(wmName, title) == 0;
        XFree(wmName);
    }
    return found;
}

static Window find_child(Display *display, Window parent, const char *title, int depth)
{
    Window root, up, *children = 0, found = 0;
    unsigned int count, i;
    if (!XQueryTree(display, parent, &root, &up, &children, &count))
        return 0;
    for (i = 0; i < count && found == 0; i++)
        if (has_title(display, children[i], title))
            found = children[i];
    for (i = 0; i < count && found == 0 && depth > 1; i++)
        found = find_child(display, children[i], title, depth - 1);
    if (children != 0)
        XFree(children);
    return found;
}

/* Returns the X window id of the top-level window with that title, 0 when there is none (or no display). */
long FindWindow(const char *cls, const char *title)
{
    Display *display;
    XErrorHandler previous;
    Window found;
    (void)cls;
    if (title == 0 || (display = XOpenDisplay(0)) == 0)
        return 0;
    previous = XSetErrorHandler(ignore_x_error);
    found = find_child(display, DefaultRootWindow(display), title, 2);
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return (long)found;
}

long FindWindowA(const char *cls, const char *title)
{
    return FindWindow(cls, title);
}

/* The W forms get UTF-16 strings (CharSet.Unicode). */
long FindWindowW(const unsigned short *cls, const unsigned short *title)
{
    char text[1024];
    (void)cls;
    if (title == 0)
        return 0;
    utf16_to_utf8(title, text, sizeof text);
    return FindWindow(0, text);
}

/* SW_HIDE (0) unmaps the window; any other command maps it and raises it above its siblings. Returns the
 * previous visibility: nonzero when the window was viewable. */
int ShowWindow(unsigned int hWnd, int nCmdShow)
{
    Display *display;
    XErrorHandler previous;
    XWindowAttributes attributes;
    int visible = 0;
    if ((display = XOpenDisplay(0)) == 0)
        return 0;
    previous = XSetErrorHandler(ignore_x_error);
    if (XGetWindowAttributes(display, hWnd, &attributes))
        visible = attributes.map_state == IsViewable;
    if (nCmdShow == 0)
        XUnmapWindow(display, hWnd);
    else
        XMapRaised(display, hWnd);
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return visible;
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

/* coredll.dll VkKeyScan: the key that types a character on a US keyboard, in the low byte, with 0x100 when it
 * takes Shift; -1 for a character no key types. */
short VkKeyScan(unsigned short c)
{
    static const char digitsShifted[] = ")!@#$%^&*(", oem[] = ";=,-./`[\\]'", oemShifted[] = ":+<_>?~{|}\"";
    static const unsigned char oemKeys[] = { 0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE };
    const char *p;
    if (c >= 'a' && c <= 'z')
        return c - 'a' + 'A';
    if (c >= 'A' && c <= 'Z')
        return c | 0x100;
    if ((c >= '0' && c <= '9') || c == ' ')
        return c;
    if (c == 0 || c > 127)
        return -1;
    if ((p = strchr(digitsShifted, c)) != 0)
        return ('0' + (p - digitsShifted)) | 0x100;
    if ((p = strchr(oem, c)) != 0)
        return oemKeys[p - oem];
    if ((p = strchr(oemShifted, c)) != 0)
        return oemKeys[p - oemShifted] | 0x100;
    return -1;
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

