/* Stand-in for the Windows calls that the launcher's Native class makes (kernel32, user32, gdi32),
   built as libwin32.so and mapped in by "Welvotro Welnoto.exe.config": processes come from /proc,
   windows from the X display, and bitmaps are the libgdiplus images that Mono's GetHbitmap hands back. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t size, usage, processId; uintptr_t defaultHeapId; uint32_t moduleId, threads, parentProcessId; int32_t priority; uint32_t flags; uint16_t executable[260]; } ProcessEntry;
typedef struct { int left, top, right, bottom; } Rect;
typedef struct { int x, y; } Point;
typedef struct { int width, height; } Size;
typedef struct { uint8_t blendOp, blendFlags, sourceConstantAlpha, alphaFormat; } Blend;
typedef struct { void *bitmap; } MemoryDC;
typedef int (*EnumWindowsCallback)(void *window, void *parameter);

int GdipCreateFromXDrawable_linux(Drawable drawable, Display *display, void **graphics);
int GdipDrawImageI(void *graphics, void *image, int x, int y);
int GdipDeleteGraphics(void *graphics);
int GdipDisposeImage(void *image);

static char stockBitmap;
static Display *display;

static Display *Connection(void)
{
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t processId)
{
    DIR *snapshot = opendir("/proc");
    return snapshot ? (void *)snapshot : (void *)-1;
}

int Process32NextW(void *snapshot, ProcessEntry *entry)
{
    struct dirent *item;
    while ((item = readdir(snapshot)))
    {
        char path[64], stat[512], *name, *end;
        int pid = atoi(item->d_name), ppid, i;
        FILE *file;
        if (pid <= 0) continue;
        snprintf(path, sizeof path, "/proc/%d/stat", pid);
        if (!(file = fopen(path, "r"))) continue;
        stat[fread(stat, 1, sizeof stat - 1, file)] = 0;
        fclose(file);
        if (!(name = strchr(stat, '(')) || !(end = strrchr(stat, ')')) || sscanf(end + 1, " %*c %d", &ppid) != 1) continue;
        entry->processId = (uint32_t)pid;
        entry->parentProcessId = (uint32_t)ppid;
        for (i = 0; name + 1 + i < end && i < 259; i++) entry->executable[i] = (uint8_t)name[1 + i];
        entry->executable[i] = 0;
        return 1;
    }
    return 0;
}

int Process32FirstW(void *snapshot, ProcessEntry *entry)
{
    rewinddir(snapshot);
    return Process32NextW(snapshot, entry);
}

int CloseHandle(void *handle) { return closedir(handle) == 0; }

int SetProcessDPIAware(void) { return 1; }
void *GetDC(void *window) { return &stockBitmap; }
int ReleaseDC(void *window, void *dc) { return 1; }

int IsWindowVisible(void *window)
{
    XWindowAttributes attributes;
    return XGetWindowAttributes(Connection(), (Window)window, &attributes) && attributes.map_state == IsViewable;
}

int EnumWindows(EnumWindowsCallback callback, void *parameter)
{
    Window root, parent, *children;
    unsigned int count, i;
    if (!Connection() || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) return 0;
    for (i = 0; i < count && callback((void *)children[i], parameter); i++) ;
    if (children) XFree(children);
    return 1;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *processId)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *value = NULL;
    *processId = 0;
    if (Connection() && XGetWindowProperty(display, (Window)window, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                           &type, &format, &count, &after, &value) == Success && value && count == 1)
        *processId = (uint32_t)*(unsigned long *)value;
    if (value) XFree(value);
    return *processId;
}

int GetWindowRect(void *window, Rect *rect)
{
    XWindowAttributes attributes;
    Window child;
    if (!XGetWindowAttributes(Connection(), (Window)window, &attributes) ||
        !XTranslateCoordinates(display, (Window)window, attributes.root, 0, 0, &rect->left, &rect->top, &child)) return 0;
    rect->right = rect->left + attributes.width;
    rect->bottom = rect->top + attributes.height;
    return 1;
}

void *CreateCompatibleDC(void *dc)
{
    MemoryDC *memory = malloc(sizeof *memory);
    if (memory) memory->bitmap = &stockBitmap;
    return memory;
}

void *SelectObject(void *dc, void *item)
{
    void *previous = ((MemoryDC *)dc)->bitmap;
    ((MemoryDC *)dc)->bitmap = item;
    return previous;
}

int DeleteObject(void *item) { return item != &stockBitmap && GdipDisposeImage(item) == 0; }
int DeleteDC(void *dc) { free(dc); return 1; }

int UpdateLayeredWindow(void *window, void *destinationDC, Point *destination, Size *size, void *sourceDC, Point *source,
                        uint32_t colorKey, Blend *blend, uint32_t flags)
{
    Window top = (Window)window, root, parent, *children;
    unsigned int count;
    unsigned long opacity = blend->sourceConstantAlpha * 0x01010101UL;
    void *graphics, *bitmap = ((MemoryDC *)sourceDC)->bitmap;
    if (!Connection()) return 0;
    if (bitmap != &stockBitmap && GdipCreateFromXDrawable_linux((Window)window, display, &graphics) == 0)
    {
        GdipDrawImageI(graphics, bitmap, 0, 0);
        GdipDeleteGraphics(graphics);
    }
    while (XQueryTree(display, top, &root, &parent, &children, &count))
    {
        if (children) XFree(children);
        if (parent == root) break;
        top = parent;
    }
    XChangeProperty(display, top, XInternAtom(display, "_NET_WM_WINDOW_OPACITY", False), XA_CARDINAL, 32, PropModeReplace,
                    (unsigned char *)&opacity, 1);
    XFlush(display);
    return 1;
}
