/* Stand-in for the parts of Windows' user32, gdi32 and opengl32 that the saver calls, over X11
 * and GLX, so that the saver runs under Mono on Linux and Mesa really renders. It is not part of
 * the saver and is never built on Windows. A window handle is its X window id, a window is its
 * own DC, and the GL 1.1 calls into opengl32.dll land in libGL, which this library links. */
#include <stdint.h>
#include <X11/Xlib.h>
#include <GL/glx.h>

typedef struct { int l, t, r, b; } RECT;
typedef struct {
    unsigned short nSize, nVersion; unsigned int dwFlags;
    unsigned char iPixelType, cColorBits, cRedBits, cRedShift, cGreenBits, cGreenShift, cBlueBits, cBlueShift;
    unsigned char cAlphaBits, cAlphaShift, cAccumBits, cAccumRedBits, cAccumGreenBits, cAccumBlueBits, cAccumAlphaBits;
    unsigned char cDepthBits, cStencilBits, cAuxBuffers, iLayerType, bReserved;
    unsigned int dwLayerMask, dwVisibleMask, dwDamageMask;
} PFD;

#define PFD_DOUBLEBUFFER 1
#define PFD_TYPE_RGBA 0
#define MAXWIN 64

static Display *dpy;
/* What Windows keeps per window: its words (GWL_STYLE and the like, by index mod 32) and the
 * config of its pixel format. */
static struct { Window w; long style[32]; GLXFBConfig format; } wins[MAXWIN];

static Display *D(void) { if (!dpy) dpy = XOpenDisplay(NULL); return dpy; }

static int slot(Window w)
{
    for (int i = 0; i < MAXWIN; i++) if (wins[i].w == w) return i;
    for (int i = 0; i < MAXWIN; i++) if (!wins[i].w) { wins[i].w = w; return i; }
    return 0;
}

static int failed;
static int on_error(Display *d, XErrorEvent *e) { (void)d; (void)e; failed = 1; return 0; }

/* Runs an X request with errors caught, as a Win32 call that fails and returns FALSE. */
static int attrs(Window w, XWindowAttributes *a)
{
    XSync(D(), False);
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(on_error);
    failed = 0;
    Status ok = XGetWindowAttributes(dpy, w, a);
    XSync(dpy, False);
    XSetErrorHandler(old);
    return ok && !failed;
}

intptr_t GetDC(intptr_t h) { return h; }
int ReleaseDC(intptr_t h, intptr_t dc) { (void)h; (void)dc; return 1; }
int SetProcessDPIAware(void) { return 1; }
int SetProcessDpiAwarenessContext(intptr_t v) { (void)v; return 1; }

int IsWindow(intptr_t h) { XWindowAttributes a; return h && attrs(h, &a); }

int GetClientRect(intptr_t h, RECT *r)
{
    XWindowAttributes a;
    if (!attrs(h, &a)) return 0;
    r->l = r->t = 0; r->r = a.width; r->b = a.height;
    return 1;
}

/* Mono's WinForms draws a form in a client window (its Handle) inside a top-level window of its
 * own; the top-level one moves, so that the form moves whole, as a Windows window does. */
intptr_t SetParent(intptr_t child, intptr_t parent)
{
    Window root, up, *kids, w = child; unsigned int n;
    for (;;) {
        if (!XQueryTree(D(), w, &root, &up, &kids, &n)) return 0;
        if (kids) XFree(kids);
        if (up == root) break;
        w = up;
    }
    XReparentWindow(dpy, w, parent ? (Window)parent : root, 0, 0);
    XSync(dpy, False);
    return root;
}

int GetWindowLong(intptr_t h, int idx) { return (int)wins[slot(h)].style[idx & 31]; }
int SetWindowLong(intptr_t h, int idx, int v)
{
    int s = slot(h), old = (int)wins[s].style[idx & 31];
    wins[s].style[idx & 31] = v;
    return old;
}

/* GLX configs that fit the descriptor and draw to the window's visual; *n is their count. */
static GLXFBConfig *configs(intptr_t dc, const PFD *p, int *n)
{
    XWindowAttributes a;
    if (!attrs(dc, &a)) { *n = 0; return NULL; }
    /* 32 colour bits are asked for as 24: a window's 24-bit visual has no alpha. */
    int want[] = {
        GLX_DRAWABLE_TYPE, GLX_WINDOW_BIT, GLX_X_RENDERABLE, True,
        GLX_RENDER_TYPE, p->iPixelType == PFD_TYPE_RGBA ? GLX_RGBA_BIT : GLX_COLOR_INDEX_BIT,
        GLX_DOUBLEBUFFER, (p->dwFlags & PFD_DOUBLEBUFFER) ? True : False,
        GLX_BUFFER_SIZE, p->cColorBits < 24 ? p->cColorBits : 24, GLX_DEPTH_SIZE, p->cDepthBits, None };
    GLXFBConfig *all = glXChooseFBConfig(dpy, XScreenNumberOfScreen(a.screen), want, n);
    VisualID vis = XVisualIDFromVisual(a.visual);
    int m = 0;
    for (int i = 0; i < *n; i++) {
        XVisualInfo *vi = glXGetVisualFromFBConfig(dpy, all[i]);
        if (vi && vi->visualid == vis) all[m++] = all[i];
        if (vi) XFree(vi);
    }
    *n = m;
    return all;
}

/* A pixel format is a 1-based index into the fitting configs; 0 means none fits. */
int ChoosePixelFormat(intptr_t dc, const PFD *p)
{
    int n; GLXFBConfig *c = configs(dc, p, &n);
    if (c) XFree(c);
    return n > 0 ? 1 : 0;
}

int SetPixelFormat(intptr_t dc, int f, const PFD *p)
{
    int n, s = slot(dc); GLXFBConfig *c = configs(dc, p, &n);
    int ok = f >= 1 && f <= n && !wins[s].format;
    if (ok) wins[s].format = c[f - 1];
    if (c) XFree(c);
    return ok;
}

int SwapBuffers(intptr_t dc) { glXSwapBuffers(D(), dc); return 1; }

intptr_t wglCreateContext(intptr_t dc)
{
    GLXFBConfig f = wins[slot(dc)].format;
    return f ? (intptr_t)glXCreateNewContext(D(), f, GLX_RGBA_TYPE, NULL, True) : 0;
}

int wglMakeCurrent(intptr_t dc, intptr_t rc)
{
    return glXMakeCurrent(D(), rc ? (GLXDrawable)dc : None, (GLXContext)rc);
}

int wglDeleteContext(intptr_t rc) { glXDestroyContext(D(), (GLXContext)rc); return 1; }

void *wglGetProcAddress(const char *name) { return (void *)glXGetProcAddress((const GLubyte *)name); }
