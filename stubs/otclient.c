/* Stand-in for the OTClient game client (otclient_gl_x64.exe, otclient_dx_x64.exe): in its working directory it
   logs to tibiaotcv8.log, exits 1 without init.lua, and else shows a window named after itself until it is closed. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <libgen.h>
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    FILE *log = fopen("tibiaotcv8.log", "a");
    char *name = basename(argv[0]);
    long pid = getpid();
    Display *display;
    Window window;
    Atom close;
    XEvent event;
    if (!log) return 1;
    setvbuf(log, NULL, _IOLBF, 0);
    fprintf(log, "%s[%ld]: starting\n", name, pid);
    if (access("init.lua", R_OK) != 0) { fprintf(log, "%s[%ld]: init.lua not found\n", name, pid); return 1; }
    if (!(display = XOpenDisplay(NULL))) { fprintf(log, "%s[%ld]: no display\n", name, pid); return 1; }
    window = XCreateSimpleWindow(display, DefaultRootWindow(display), 100, 100, 800, 600, 0, 0, 0);
    XStoreName(display, window, name);
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    close = XInternAtom(display, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(display, window, &close, 1);
    XSelectInput(display, window, StructureNotifyMask);
    XMapWindow(display, window);
    for (;;)
    {
        XNextEvent(display, &event);
        if (event.type == MapNotify) fprintf(log, "%s[%ld]: window shown\n", name, pid);
        if (event.type == ClientMessage && (Atom)event.xclient.data.l[0] == close) break;
    }
    fprintf(log, "%s[%ld]: closed\n", name, pid);
    return 0;
}
