/* Stand-in for the Windows host on Linux: the entry points of user32.dll, gdi32.dll (pixel format
 * and SwapBuffers), opengl32.dll (wgl*) and kernel32.dll (MoveFileEx) that the saver and setup call,
 * done over X11 and GLX. A window handle is an X11 window id, and a device context is that same
 * window. opengl32.dll's GL 1.1 entry points resolve through libGL, which this library links.
 * Registered with Mono by build.sh; not part of the product. */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/glx.h>

typedef struct { int32_t l, t, r, b; } RECT;

static Display *dpy;
static int failed;
static int (*program_handler)(Display *, XErrorEvent *);

/* X11 errors on this library's own connection (a window that is gone) are noted, not reported;
 * those of the program's connection still go to its handler. */
static int note_error(Display *d, XErrorEvent *e)
{
    if (d != dpy) return program_handler ? program_handler(d, e) : 0;
    failed = 1;
    return 0;
}

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL))) program_handler = XSetErrorHandler(note_error);
    return dpy;
}

/* Window attributes, or 0 when the window does not exist. */
static int attributes(uintptr_t w, XWindowAttributes *wa)
{
    if (!w || !display()) return 0;
    XSync(dpy, False);
    failed = 0;
    Status ok = XGetWindowAttributes(dpy, (Window)w, wa);
    XSync(dpy, False);
    return ok && !failed;
}

/* ---- user32 ---- */
uintptr_t GetDC(uintptr_t hwnd) { return display() ? hwnd : 0; }
int ReleaseDC(uintptr_t hwnd, uintptr_t dc) { return hwnd == dc; }

int GetClientRect(uintptr_t hwnd, RECT *r)
{
    XWindowAttributes wa;
    memset(r, 0, sizeof *r);
    if (!attributes(hwnd, &wa)) return 0;
    r->r = wa.width; r->b = wa.height;
    return 1;
}

int IsWindow(uintptr_t hwnd) { XWindowAttributes wa; return attributes(hwnd, &wa); }

/* Moves the top-level window that holds child (its X11 parent, under Mono) into parent. */
uintptr_t SetParent(uintptr_t child, uintptr_t parent)
{
    XWindowAttributes wa;
    Window root, up, *kids; unsigned n;
    if (!attributes(child, &wa) || !XQueryTree(dpy, (Window)child, &root, &up, &kids, &n)) return 0;
    if (kids) XFree(kids);
    Window top = up == root ? (Window)child : up;
    XReparentWindow(dpy, top, (Window)parent, 0, 0);
    XSync(dpy, False);
    return up;
}

/* Window styles have no X11 counterpart: the reparented window already has no frame. */
int32_t SetWindowLong(uintptr_t hwnd, int32_t idx, int32_t v) { (void)hwnd; (void)idx; (void)v; return 0; }

int SetProcessDPIAware(void) { return 1; }

/* The screensaver wait and on/off switch map onto the X server's own screen saver. */
int SystemParametersInfo(uint32_t action, uint32_t param, void *pv, uint32_t winIni)
{
    int timeout, interval, blank, expose;
    (void)pv; (void)winIni;
    if (!display()) return 0;
    XGetScreenSaver(dpy, &timeout, &interval, &blank, &expose);
    if (action == 15) timeout = (int)param;                 /* SPI_SETSCREENSAVETIMEOUT */
    else if (action == 17) { if (!param) timeout = 0; }     /* SPI_SETSCREENSAVEACTIVE */
    else return 0;
    XSetScreenSaver(dpy, timeout, interval, blank, expose);
    XSync(dpy, False);
    return 1;
}

/* ---- gdi32: any window can take GL through its own visual, so every format is accepted ---- */
int ChoosePixelFormat(uintptr_t dc, const void *pfd) { (void)pfd; return dc ? 1 : 0; }
int SetPixelFormat(uintptr_t dc, int f, const void *pfd) { (void)pfd; return dc && f == 1; }
int SwapBuffers(uintptr_t dc) { glXSwapBuffers(dpy, (Window)dc); return 1; }

/* ---- opengl32 ---- */
void *wglCreateContext(uintptr_t dc)
{
    XWindowAttributes wa;
    XVisualInfo tmpl, *vi;
    int n;
    if (!attributes(dc, &wa)) return NULL;
    tmpl.visualid = XVisualIDFromVisual(wa.visual);
    vi = XGetVisualInfo(dpy, VisualIDMask, &tmpl, &n);
    if (!vi) return NULL;
    GLXContext ctx = glXCreateContext(dpy, vi, NULL, True);
    XFree(vi);
    return ctx;
}

int wglMakeCurrent(uintptr_t dc, void *ctx) { return display() && glXMakeCurrent(dpy, (Window)dc, (GLXContext)ctx); }

/* GLX has no wgl extensions, so WGL_EXT_swap_control and the NV DX interop are absent. */
void *wglGetProcAddress(const char *name)
{
    if (!strncmp(name, "wgl", 3)) return NULL;
    return (void *)glXGetProcAddressARB((const GLubyte *)name);
}

/* ---- kernel32: a delete at the next reboot is accepted; Linux keeps no such list ---- */
int MoveFileEx(const uint16_t *from, const uint16_t *to, int flags) { (void)from; return !to && (flags & 4); }
