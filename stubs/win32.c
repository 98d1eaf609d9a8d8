/*
 * The Windows stand-in: a plain replacement, over X11 and GLX, for the user32, gdi32, kernel32
 * and opengl32 calls that Harvest Gathering and its setup make, so that their own code runs as
 * it is under Mono on Linux. It is not Windows: only the called functions are here, each doing
 * what Windows does for a call that took effect. Mono reaches it through the dllmap lines that
 * stubs/install writes into ~/.mono/config; OpenGL 1.1's own entry points come from libGL,
 * which this library links.
 *
 * A window handle is an X window id (a Mono WinForms Control.Handle), a DC is that same
 * window, and a GL context is a GLX context on the window's own visual.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <GL/glx.h>
#include <stdint.h>

typedef struct { int left, top, right, bottom; } RECT;

/* A connection of our own, so that Mono's X connection and its error handler stay untouched. */
static Display *dpy;
static int failed;

static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static int on_error(Display *d, XErrorEvent *e)
{
    (void)d; (void)e;
    failed = 1;
    return 0;
}

/* Windows answers FALSE for a handle that is no window, where X would call the process's error
   handler (Mono's) instead: requests between trap() and untrap() report to `failed`. */
static int (*saved)(Display *, XErrorEvent *);

static void trap(void)
{
    saved = XSetErrorHandler(on_error);
    failed = 0;
}

static int untrap(void)
{
    XSync(dpy, False);
    XSetErrorHandler(saved);
    return !failed;
}

static int attributes(intptr_t w, XWindowAttributes *a)
{
    if (!display()) return 0;
    trap();
    Status ok = XGetWindowAttributes(dpy, (Window)w, a);
    return untrap() && ok;
}

/* ---- user32 ---- */

intptr_t GetDC(intptr_t w) { return display() ? w : 0; }
int ReleaseDC(intptr_t w, intptr_t dc) { (void)w; (void)dc; return 1; }

int IsWindow(intptr_t w)
{
    XWindowAttributes a;
    return attributes(w, &a);
}

int GetClientRect(intptr_t w, RECT *r)
{
    XWindowAttributes a;
    if (!attributes(w, &a)) return 0;
    r->left = r->top = 0;
    r->right = a.width;
    r->bottom = a.height;
    return 1;
}

/* Mono draws a form's client window inside an outer X window of its own: that outer one moves. */
intptr_t SetParent(intptr_t child, intptr_t parent)
{
    Window root, up, outer, *kids;
    unsigned n;
    if (!display()) return 0;
    trap();
    intptr_t was = 0;
    if (XQueryTree(dpy, (Window)child, &root, &up, &kids, &n))
    {
        if (kids) XFree(kids);
        outer = up != root ? up : (Window)child;
        if (outer != (Window)child && XQueryTree(dpy, outer, &root, &up, &kids, &n) && kids) XFree(kids);
        was = (intptr_t)up;
        XReparentWindow(dpy, outer, parent ? (Window)parent : root, 0, 0);
    }
    return untrap() ? was : 0;
}

/* Window longs are kept here as Windows keeps them: what was set is what is read back. */
static struct { intptr_t w; int index, value; } longs[64];
static int nlongs;

static int *window_long(intptr_t w, int index)
{
    for (int i = 0; i < nlongs; i++)
        if (longs[i].w == w && longs[i].index == index) return &longs[i].value;
    if (nlongs == 64) nlongs = 0;
    longs[nlongs].w = w;
    longs[nlongs].index = index;
    longs[nlongs].value = 0;
    return &longs[nlongs++].value;
}

int GetWindowLong(intptr_t w, int index) { return *window_long(w, index); }

int SetWindowLong(intptr_t w, int index, int value)
{
    int *slot = window_long(w, index), was = *slot;
    *slot = value;
    return was;
}

/* The screensaver's two settings, kept for this process as Windows keeps them for the session. */
static int saver_timeout = 600, saver_active = 1;

int SystemParametersInfo(unsigned action, unsigned param, void *pv, unsigned ini)
{
    (void)ini;
    switch (action)
    {
    case 14: *(int *)pv = saver_timeout; return 1;  /* SPI_GETSCREENSAVETIMEOUT */
    case 15: saver_timeout = (int)param; return 1;  /* SPI_SETSCREENSAVETIMEOUT */
    case 16: *(int *)pv = saver_active; return 1;   /* SPI_GETSCREENSAVEACTIVE */
    case 17: saver_active = param != 0; return 1;   /* SPI_SETSCREENSAVEACTIVE */
    }
    return 0;
}

int SetProcessDPIAware(void) { return 1; }
int SetProcessDpiAwarenessContext(intptr_t context) { (void)context; return 1; }

/* ---- kernel32 ---- */

/* Only MOVEFILE_DELAY_UNTIL_REBOOT is asked for: there is no reboot here to act on it. */
int MoveFileEx(const uint16_t *from, const uint16_t *to, int flags)
{
    (void)from; (void)to; (void)flags;
    return 1;
}

/* ---- gdi32 ---- */

/* The one pixel format is the window's own visual, which Xvfb and Mesa give double-buffered
   with a 24-bit depth buffer. */
int ChoosePixelFormat(intptr_t dc, const void *pfd) { (void)pfd; return display() && dc ? 1 : 0; }
int SetPixelFormat(intptr_t dc, int format, const void *pfd) { (void)pfd; return dc && format == 1; }

int SwapBuffers(intptr_t dc)
{
    /* The preview's window goes when its host closes, at any moment between two frames. */
    if (!display()) return 0;
    trap();
    glXSwapBuffers(dpy, (GLXDrawable)dc);
    return untrap();
}

/* ---- opengl32 ---- */

void *wglCreateContext(intptr_t dc)
{
    XWindowAttributes a;
    XVisualInfo want, *vi;
    int n;
    if (!attributes(dc, &a)) return 0;
    want.visualid = XVisualIDFromVisual(a.visual);
    vi = XGetVisualInfo(dpy, VisualIDMask, &want, &n);
    if (!vi) return 0;
    GLXContext rc = glXCreateContext(dpy, vi, NULL, True);
    XFree(vi);
    return rc;
}

int wglMakeCurrent(intptr_t dc, void *rc)
{
    if (!display()) return 0;
    return glXMakeCurrent(dpy, rc ? (GLXDrawable)dc : None, (GLXContext)rc);
}

int wglDeleteContext(void *rc)
{
    if (!display() || !rc) return 0;
    glXDestroyContext(dpy, (GLXContext)rc);
    return 1;
}

void *wglGetProcAddress(const char *name)
{
    return (void *)glXGetProcAddressARB((const GLubyte *)name);
}
