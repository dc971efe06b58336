/*
 * Stand-in for the Win32 functions that Mono cannot resolve on Linux (user32.dll FindWindow and
 * ShowWindow, shlwapi.dll PathIsNetworkPath, kernel32.dll AllocConsole, coredll.dll keybd_event of
 * Windows CE). Built as libwin32stubs.so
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
