/* Stands in for the Win32 user32, gdi32, kernel32, dwmapi and d3d11 calls the program P/Invokes, on Linux
   under Mono (mapped by App.config). A window handle is an X11 window id, as Mono's WinForms gives.
   Global hotkeys are X key grabs on the root window; their presses reach the window as WM_HOTKEY. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/XKBlib.h>
#include <X11/extensions/XRes.h>
#include <errno.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef int BOOL;
typedef intptr_t H;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { H hwnd; uint32_t message; uintptr_t w, l; uint32_t time; POINT pt; uint32_t priv; } MSG;
typedef H (*HOOKPROC)(int, uintptr_t, void *);

static pthread_mutex_t xl = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Display *dpy;
static int (*prev_handler)(Display *, XErrorEvent *), x_error;
static int on_error(Display *d, XErrorEvent *e) { if (d == dpy) x_error = e->error_code; return d == dpy || !prev_handler ? 0 : prev_handler(d, e); }
static Display *X(void)
{
    pthread_mutex_lock(&xl);
    if (!dpy && (dpy = XOpenDisplay(NULL))) prev_handler = XSetErrorHandler(on_error);
    return dpy;
}
#define UNX() pthread_mutex_unlock(&xl)
static uint32_t now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000 + t.tv_nsec / 1000000; }

static Window parent_of(Display *d, Window w)
{
    Window root, parent = 0, *kids = NULL; unsigned n;
    if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return parent == root ? 0 : parent;
}
/* The ancestor whose parent is the root: the top-level window (or its frame under a window manager). */
static Window top(Display *d, Window w)
{
    for (Window p; w && (p = parent_of(d, w)); w = p) {}
    return w;
}
/* A CARDINAL/WINDOW property of w; -1 when absent. */
static long prop(Display *d, Window w, const char *name, Atom type)
{
    Atom t; int f; unsigned long n, rest; unsigned char *v = NULL; long r = -1;
    if (XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, 1, False, type, &t, &f, &n, &rest, &v) == Success && v && n)
        r = f == 32 ? *(long *)v : 0;
    if (v) XFree(v);
    return r;
}
static void set_prop(Display *d, Window w, const char *name, long value)
{
    XChangeProperty(d, w, XInternAtom(d, name, False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&value, 1);
    XFlush(d);
}

static BOOL window_rect(Window w, RECT *r, int outer)
{
    Display *d = X(); XWindowAttributes a; Window c; BOOL ok = 0;
    if (d && (!outer || (w = top(d, w))) && XGetWindowAttributes(d, w, &a)) {
        XTranslateCoordinates(d, w, a.root, 0, 0, &r->left, &r->top, &c);
        if (!outer) r->left = r->top = 0;
        r->right = r->left + a.width; r->bottom = r->top + a.height; ok = 1;
    }
    UNX(); return ok;
}
BOOL GetWindowRect(H w, RECT *r) { return window_rect(w, r, 1); }
BOOL GetClientRect(H w, RECT *r) { return window_rect(w, r, 0); }
BOOL ClientToScreen(H w, POINT *p)
{
    Display *d = X(); Window c; BOOL ok = d && XTranslateCoordinates(d, w, DefaultRootWindow(d), p->x, p->y, &p->x, &p->y, &c);
    UNX(); return ok;
}
BOOL IsWindow(H w) { Display *d = X(); XWindowAttributes a; BOOL ok = w && d && XGetWindowAttributes(d, w, &a); UNX(); return ok; }
H GetAncestor(H w, unsigned type)
{
    Display *d = X(); Window r = d ? type == 1 ? parent_of(d, w) : top(d, w) : 0;
    UNX(); return r;
}
H WindowFromPoint(POINT p)
{
    Display *d = X(); Window w = 0, from, c;
    if (d) for (from = DefaultRootWindow(d); XTranslateCoordinates(d, from, from, p.x, p.y, &p.x, &p.y, &c) && c; from = c) {
        XTranslateCoordinates(d, from, c, p.x, p.y, &p.x, &p.y, &w); w = c;
    }
    UNX(); return w;
}
H GetForegroundWindow(void)
{
    Display *d = X(); Window w = 0; int rev;
    if (d) {
        long a = prop(d, DefaultRootWindow(d), "_NET_ACTIVE_WINDOW", XA_WINDOW);
        if (a > 0) w = a;
        else { XGetInputFocus(d, &w, &rev); w = w > PointerRoot ? top(d, w) : 0; }
    }
    UNX(); return w;
}
/* The process of the X client that made the window, from the X-Resource extension's client ids. */
uint32_t GetWindowThreadProcessId(H w, uint32_t *pid)
{
    Display *d = X(); XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK }; XResClientIdValue *ids = NULL; long n = 0; pid_t p = 0;
    if (d && w && XResQueryClientIds(d, 1, &spec, &n, &ids) == Success)
        for (long i = 0; i < n && p <= 0; i++) p = XResGetClientPid(&ids[i]);
    if (ids) XResClientIdsDestroy(n, ids);
    UNX(); if (p < 0) p = 0; if (pid) *pid = p;
    return p; /* the main thread's id equals the process id */
}
int GetWindowTextW(H w, uint16_t *out, int max)
{
    Display *d = X(); int n = 0;
    for (Window c = w; d && c && max > 0; c = parent_of(d, c)) {
        Atom t; int f; unsigned long len, rest; unsigned char *s = NULL;
        if (XGetWindowProperty(d, c, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False, AnyPropertyType, &t, &f, &len, &rest, &s) != Success || !s)
            XGetWindowProperty(d, c, XA_WM_NAME, 0, 1024, False, AnyPropertyType, &t, &f, &len, &rest, &s);
        if (!s) continue;
        for (unsigned char *p = s; *p && n < max - 2;) { /* UTF-8 to UTF-16 */
            uint32_t u = *p++; int more = u >= 0xF0 ? 3 : u >= 0xE0 ? 2 : u >= 0xC0 ? 1 : 0;
            u &= more ? 0x3F >> more : 0x7F;
            while (more-- && (*p & 0xC0) == 0x80) u = u << 6 | (*p++ & 0x3F);
            if (u >= 0x10000) { out[n++] = 0xD800 | (u - 0x10000) >> 10; u = 0xDC00 | (u & 0x3FF); }
            out[n++] = u;
        }
        XFree(s); break;
    }
    UNX(); if (max > 0) out[n] = 0;
    return n;
}

/* Virtual-key codes the callers ask about, and their X keysyms. */
static KeySym vk_sym(int vk)
{
    static const struct { int vk; KeySym s; } t[] = { {8, XK_BackSpace}, {9, XK_Tab}, {13, XK_Return}, {0x10, XK_Shift_L},
        {0x11, XK_Control_L}, {0x12, XK_Alt_L}, {27, XK_Escape}, {32, XK_space}, {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End},
        {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up}, {0x27, XK_Right}, {0x28, XK_Down}, {0x2D, XK_Insert}, {0x2E, XK_Delete},
        {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash},
        {0xC0, XK_grave}, {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe} };
    if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) return vk | 0x20 * (vk >= 'A');
    if (vk >= 0x60 && vk <= 0x6F) return vk < 0x6A ? XK_KP_0 + vk - 0x60 : XK_KP_Multiply + vk - 0x6A;
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + vk - 0x70;
    for (unsigned i = 0; i < sizeof t / sizeof *t; i++) if (t[i].vk == vk) return t[i].s;
    return 0;
}
static int key_down(Display *d, const char *keys, int vk)
{
    KeySym s = vk_sym(vk); KeyCode c = s ? XKeysymToKeycode(d, s) : 0, c2 = s >= XK_Shift_L && s <= XK_Alt_L ? XKeysymToKeycode(d, s + 1) : 0;
    return (c && keys[c / 8] >> c % 8 & 1) || (c2 && keys[c2 / 8] >> c2 % 8 & 1);
}
static unsigned buttons(Display *d, POINT *p)
{
    Window r, c; int x, y; unsigned m = 0;
    XQueryPointer(d, DefaultRootWindow(d), &r, &c, &p->x, &p->y, &x, &y, &m);
    return m;
}
short GetAsyncKeyState(int vk)
{
    Display *d = X(); char keys[32]; POINT p; int down = 0;
    if (d && vk >= 1 && vk <= 4 && vk != 3) down = buttons(d, &p) & (vk == 1 ? Button1Mask : vk == 2 ? Button3Mask : Button2Mask);
    else if (d) { XQueryKeymap(d, keys); down = key_down(d, keys, vk); }
    UNX(); return down ? (short)0x8000 : 0;
}

BOOL SetWindowPos(H w, H after, int x, int y, int cx, int cy, unsigned flags)
{
    Display *d = X(); Window t = d ? top(d, w) : 0;
    if (t) {
        XWindowChanges c = { .x = x, .y = y, .width = cx, .height = cy, .stack_mode = Above };
        XConfigureWindow(d, t, (flags & 2 ? 0 : CWX | CWY) | (flags & 1 ? 0 : CWWidth | CWHeight) | (flags & 4 ? 0 : CWStackMode), &c);
        if (flags & 0x40) XMapWindow(d, t);
        XSync(d, False);
    }
    UNX(); return t != 0;
}
BOOL ShowWindow(H w, int cmd)
{
    Display *d = X(); Window t = d ? top(d, w) : 0; XWindowAttributes a; BOOL was = t && XGetWindowAttributes(d, t, &a) && a.map_state == IsViewable;
    if (t) { if (cmd) XMapWindow(d, t); else XUnmapWindow(d, t); XFlush(d); }
    UNX(); return was;
}
BOOL SetForegroundWindow(H w)
{
    Display *d = X(); BOOL ok = d && IsWindow(w);
    if (ok) { XRaiseWindow(d, top(d, w)); XSetInputFocus(d, w, RevertToParent, CurrentTime); XSync(d, False); }
    UNX(); return ok;
}
H SetActiveWindow(H w) { H old = GetForegroundWindow(); return w && !SetForegroundWindow(w) ? 0 : old; }
BOOL ReleaseCapture(void) { Display *d = X(); if (d) { XUngrabPointer(d, CurrentTime); XFlush(d); } UNX(); return 1; }
H SendMessage(H w, unsigned msg, uintptr_t wp, uintptr_t lp) { return 0; }

/* Each hotkey is grabbed with and without CapsLock and NumLock; a thread takes the presses off the connection and
   posts WM_HOTKEY (wParam id, lParam mods | vk << 16) to the window as Mono's WinForms posts messages. */
static struct { H w; int id, down; unsigned mods, vk; } hot[16];
static unsigned x_mods(unsigned m) { return (m & 1 ? Mod1Mask : 0) | (m & 2 ? ControlMask : 0) | (m & 4 ? ShiftMask : 0) | (m & 8 ? Mod4Mask : 0); }
static void grab(Display *d, int i, int on)
{
    static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    KeyCode c = XKeysymToKeycode(d, vk_sym(hot[i].vk));
    for (int k = 0; k < 4; k++)
        if (on) XGrabKey(d, c, x_mods(hot[i].mods) | locks[k], DefaultRootWindow(d), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(d, c, x_mods(hot[i].mods) | locks[k], DefaultRootWindow(d));
}
static void *hotkey_loop(void *arg)
{
    for (XEvent e;; usleep(10000)) {
        Display *d = X();
        while (XPending(d) && !XNextEvent(d, &e))
            for (int i = 0; i < 16; i++) {
                if (!hot[i].w || (e.type != KeyPress && e.type != KeyRelease) || e.xkey.keycode != XKeysymToKeycode(d, vk_sym(hot[i].vk))) continue;
                if (e.type == KeyPress && (e.xkey.state & x_mods(15)) == x_mods(hot[i].mods) && !(hot[i].down && hot[i].mods & 0x4000)) {
                    XClientMessageEvent m = { ClientMessage, .window = hot[i].w, .message_type = XInternAtom(d, "_SWF_PostMessageAtom", False),
                        .format = 32, .data.l = { hot[i].w, 0x312, hot[i].id, (hot[i].mods & 15) | hot[i].vk << 16 } };
                    XSendEvent(d, hot[i].w, False, 0, (XEvent *)&m); XFlush(d);
                }
                hot[i].down = e.type == KeyPress; /* a held key repeats as presses alone (detectable auto-repeat) */
            }
        UNX();
    }
}
BOOL RegisterHotKey(H w, int id, unsigned mods, unsigned vk)
{
    static pthread_t t; Display *d = X(); int slot = -1, taken = !d || !vk_sym(vk);
    for (int i = 0; i < 16; i++)
        if (!hot[i].w) { if (slot < 0) slot = i; }
        else taken |= (hot[i].vk == vk && !((hot[i].mods ^ mods) & 15)) || (hot[i].w == w && hot[i].id == id);
    if (!taken && slot >= 0) {
        hot[slot] = (typeof(hot[0])){ w, id, 0, mods, vk };
        x_error = 0; grab(d, slot, 1); XSync(d, False);
        if (x_error) { grab(d, slot, 0); hot[slot].w = 0; }
        else if (!t) { XkbSetDetectableAutoRepeat(d, True, NULL); pthread_create(&t, NULL, hotkey_loop, NULL); }
    }
    BOOL ok = !taken && slot >= 0 && hot[slot].w;
    UNX(); if (!ok) errno = 1409; /* ERROR_HOTKEY_ALREADY_REGISTERED */
    return ok;
}
BOOL UnregisterHotKey(H w, int id)
{
    Display *d = X(); BOOL ok = 0;
    for (int i = 0; d && i < 16; i++)
        if (hot[i].w && hot[i].w == w && hot[i].id == id) { grab(d, i, 0); XFlush(d); hot[i].w = 0; ok = 1; }
    UNX(); return ok;
}

/* Window longs and display affinity are kept as properties on the window. */
H GetWindowLongPtrW(H w, int index)
{
    Display *d = X(); char name[32]; long v;
    snprintf(name, sizeof name, "_WIN32_LONG%d", index);
    v = d ? prop(d, w, name, XA_CARDINAL) : -1;
    UNX(); return v < 0 ? 0 : v;
}
H SetWindowLongPtrW(H w, int index, H value)
{
    H old = GetWindowLongPtrW(w, index); Display *d = X(); char name[32];
    snprintf(name, sizeof name, "_WIN32_LONG%d", index);
    if (d && IsWindow(w)) set_prop(d, w, name, value);
    UNX(); return old;
}
BOOL SetWindowDisplayAffinity(H w, uint32_t a)
{
    Display *d = X(); BOOL ok = d && IsWindow(w);
    if (ok) set_prop(d, w, "_WIN32_AFFINITY", a);
    UNX(); return ok;
}
BOOL GetWindowDisplayAffinity(H w, uint32_t *a)
{
    Display *d = X(); BOOL ok = d && IsWindow(w); long v = ok ? prop(d, w, "_WIN32_AFFINITY", XA_CARDINAL) : 0;
    UNX(); *a = v > 0 ? v : 0; return ok;
}
BOOL SetLayeredWindowAttributes(H w, uint32_t key, uint8_t alpha, uint32_t flags) { return IsWindow(w); }

/* DCs: the screen DC is the root window; a memory DC only remembers the object selected into it. */
typedef struct { H selected; } DC;
H GetDC(H w) { Display *d = X(); H r = d ? (w ? w : DefaultRootWindow(d)) : 0; UNX(); return r; }
int ReleaseDC(H w, H dc) { return 1; }
H CreateCompatibleDC(H dc) { return (H)calloc(1, sizeof(DC)); }
BOOL DeleteDC(H dc) { free((DC *)dc); return 1; }
H SelectObject(H dc, H obj) { H old = ((DC *)dc)->selected; ((DC *)dc)->selected = obj; return old; }
/* Mono's Bitmap.GetHbitmap hands out a libgdiplus bitmap: deleting it disposes that bitmap. */
typedef struct { unsigned w, h; int stride, format; void *scan0; char more[200]; } BitmapData; /* libgdiplus's is longer */
static void *gdip(const char *name)
{
    void *lib = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
    return lib ? dlsym(lib, name) : NULL;
}
BOOL DeleteObject(H obj)
{
    int (*dispose)(H) = gdip("GdipDisposeImage");
    return obj && dispose && dispose(obj) == 0;
}
/* Shows the DC's bitmap (premultiplied, so drawn over black) in the window at the given place; pixels
   under half alpha are cut out of the window's shape (libXext's XShapeCombineMask), so what lies beneath shows. */
BOOL UpdateLayeredWindow(H w, H screen, POINT *pos, SIZE *size, H mem, POINT *src, int key, void *blend, int flags)
{
    int (*lock)(H, int *, unsigned, int, BitmapData *) = gdip("GdipBitmapLockBits"), (*unlock)(H, BitmapData *) = gdip("GdipBitmapUnlockBits");
    Display *d = X(); Window t = d ? top(d, w) : 0; BitmapData b; BOOL ok = 0;
    int area[4] = { src->x, src->y, size->cx, size->cy };
    if (t && mem && lock && unlock && lock(((DC *)mem)->selected, area, 1, 0xE200B, &b) == 0) {
        XWindowChanges c = { .x = pos->x, .y = pos->y, .width = size->cx, .height = size->cy };
        XConfigureWindow(d, t, CWX | CWY | CWWidth | CWHeight, &c);
        XImage *img = XCreateImage(d, DefaultVisual(d, DefaultScreen(d)), 24, ZPixmap, 0, b.scan0, b.w, b.h, 32, b.stride);
        /* The image becomes the background of a child window over the form, which the X server shows on
           every expose; Mono's painting of its empty form into the window is clipped by the child. */
        long layer = prop(d, w, "_WIN32_LAYER", XA_CARDINAL);
        if (layer <= 0) { layer = XCreateSimpleWindow(d, w, 0, 0, b.w, b.h, 0, 0, 0); set_prop(d, w, "_WIN32_LAYER", layer); XMapWindow(d, layer); }
        Pixmap p = XCreatePixmap(d, w, b.w, b.h, 24); GC gc = XCreateGC(d, p, 0, NULL);
        XPutImage(d, p, gc, img, 0, 0, 0, 0, b.w, b.h); XResizeWindow(d, layer, b.w, b.h);
        XSetWindowBackgroundPixmap(d, layer, p); XClearWindow(d, layer);
        XFreeGC(d, gc); XFreePixmap(d, p); img->data = NULL; XDestroyImage(img);
        static void (*shape)(Display *, Window, int, int, int, Pixmap, int);
        void *xext = shape ? NULL : dlopen("libXext.so.6", RTLD_LAZY);
        if (xext) shape = dlsym(xext, "XShapeCombineMask");
        unsigned row = (b.w + 7) / 8; char *bits = calloc(row, b.h);
        for (unsigned y = 0; bits && y < b.h; y++)
            for (unsigned x = 0; x < b.w; x++)
                if (((unsigned char *)b.scan0)[y * b.stride + x * 4 + 3] > 127) bits[y * row + x / 8] |= 1 << (x % 8);
        if (shape && bits) { Pixmap m = XCreateBitmapFromData(d, t, bits, b.w, b.h); shape(d, t, 0, 0, 0, m, 0); XFreePixmap(d, m); }
        free(bits); XSync(d, False);
        unlock(((DC *)mem)->selected, &b); ok = 1;
    }
    UNX(); return ok;
}

/* Thread message queues and low-level hooks. Hooks are fed by polling the pointer and keyboard
   state while their thread waits in GetMessage. */
static pthread_mutex_t ql = PTHREAD_MUTEX_INITIALIZER;
static struct { uint32_t tid; MSG m; } queue[256];
static int queued;
static struct { int id; HOOKPROC proc; uint32_t tid; } hooks[16];
uint32_t GetCurrentThreadId(void) { return syscall(SYS_gettid); }
H GetModuleHandleW(const uint16_t *name) { return name ? 0 : (H)dlopen(NULL, RTLD_LAZY); }
BOOL PostThreadMessageW(uint32_t tid, uint32_t msg, uintptr_t w, uintptr_t l)
{
    pthread_mutex_lock(&ql);
    BOOL ok = queued < 256;
    if (ok) { queue[queued].tid = tid; queue[queued++].m = (MSG){ 0, msg, w, l, now_ms() }; }
    pthread_mutex_unlock(&ql); return ok;
}
BOOL PeekMessageW(MSG *m, H w, unsigned min, unsigned max, unsigned remove)
{
    uint32_t tid = GetCurrentThreadId(); BOOL found = 0;
    pthread_mutex_lock(&ql);
    for (int i = 0; i < queued && !found; i++)
        if (queue[i].tid == tid) {
            *m = queue[i].m; found = 1;
            if (remove & 1) memmove(queue + i, queue + i + 1, (--queued - i) * sizeof *queue);
        }
    pthread_mutex_unlock(&ql); return found;
}
H SetWindowsHookExW(int id, HOOKPROC proc, H instance, uint32_t thread)
{
    for (int i = 0; i < 16; i++)
        if (!__sync_val_compare_and_swap((void **)&hooks[i].proc, NULL, (void *)proc)) {
            hooks[i].id = id; hooks[i].tid = GetCurrentThreadId(); return i + 1;
        }
    return 0;
}
BOOL UnhookWindowsHookEx(H h) { if (h < 1 || h > 16) return 0; hooks[h - 1].proc = NULL; return 1; }
H CallNextHookEx(H h, int code, uintptr_t w, void *l) { return 0; }
H DispatchMessageW(MSG *m) { return 0; }
/* Polls the pointer buttons and the navigation keys, and calls this thread's hooks on each new press. */
static void run_hooks(unsigned *last)
{
    static const int watched[] = { 9, 27, 0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28 };
    struct { POINT pt; uint32_t data, flags, time; uintptr_t extra; } ms = { { 0, 0 }, 0, 0, now_ms(), 0 };
    struct { uint32_t vk, scan, flags, time; uintptr_t extra; } kb = { 0, 0, 0, ms.time, 0 };
    uint32_t tid = GetCurrentThreadId(); int mine = 0;
    for (int i = 0; i < 16; i++) mine |= hooks[i].proc && hooks[i].tid == tid;
    Display *d = mine ? X() : NULL; char keys[32]; unsigned now = 0, pressed;
    if (d) {
        now = buttons(d, &ms.pt) & 0x1F00; XQueryKeymap(d, keys);
        for (unsigned k = 0; k < sizeof watched / sizeof *watched; k++) now |= key_down(d, keys, watched[k]) << (k + 16);
        UNX();
    }
    pressed = now & ~*last; *last = now;
    for (int i = 0; i < 16 && pressed; i++) {
        HOOKPROC proc = hooks[i].proc;
        if (!proc || hooks[i].tid != tid) continue;
        if (hooks[i].id == 14) {
            if (pressed & Button1Mask) proc(0, 0x201, &ms);
            if (pressed & Button3Mask) proc(0, 0x204, &ms);
            if (pressed & (Button4Mask | Button5Mask)) { ms.data = (pressed & Button4Mask ? 120 : -120) << 16; proc(0, 0x20A, &ms); }
        } else if (hooks[i].id == 13)
            for (unsigned k = 0; k < sizeof watched / sizeof *watched; k++)
                if (pressed >> (k + 16) & 1) { kb.vk = watched[k]; proc(0, 0x100, &kb); }
    }
}
int GetMessageW(MSG *m, H w, unsigned min, unsigned max)
{
    unsigned last = ~0u;
    while (!PeekMessageW(m, w, min, max, 1)) { run_hooks(&last); usleep(5000); }
    return m->message != 0x12;
}

/* Waitable timers. A handle's first int stays 0 so Mono's SafeWaitHandle release ignores it. */
static struct { int zero, armed; struct timespec due; } timers[64];
static unsigned next_timer;
H CreateWaitableTimerExW(void *attr, const uint16_t *name, uint32_t flags, uint32_t access)
{
    H t = (H)&timers[__sync_fetch_and_add(&next_timer, 1) % 64];
    ((typeof(timers[0]) *)t)->armed = 0; return t;
}
BOOL SetWaitableTimer(H t, const int64_t *due, int period, void *routine, void *ctx, BOOL resume)
{
    typeof(timers[0]) *tm = (void *)t; struct timespec now, real;
    clock_gettime(CLOCK_MONOTONIC, &now); clock_gettime(CLOCK_REALTIME, &real);
    int64_t ns = *due < 0 ? -*due * 100 : (*due - 116444736000000000LL) * 100 - (real.tv_sec * 1000000000LL + real.tv_nsec);
    if (ns < 0) ns = 0;
    ns += now.tv_nsec;
    tm->due = (struct timespec){ now.tv_sec + ns / 1000000000, ns % 1000000000 };
    tm->armed = 1; return 1;
}
uint32_t WaitForSingleObject(H t, uint32_t ms)
{
    typeof(timers[0]) *tm = (void *)t; struct timespec end;
    clock_gettime(CLOCK_MONOTONIC, &end);
    end.tv_sec += ms / 1000; end.tv_nsec += ms % 1000 * 1000000L;
    if (end.tv_nsec >= 1000000000) { end.tv_sec++; end.tv_nsec -= 1000000000; }
    int fires = tm->armed && (tm->due.tv_sec < end.tv_sec || (tm->due.tv_sec == end.tv_sec && tm->due.tv_nsec <= end.tv_nsec));
    if (ms == 0xFFFFFFFF && !tm->armed) return 0xFFFFFFFF;
    while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, fires || ms == 0xFFFFFFFF ? &tm->due : &end, NULL)) {}
    if (fires) tm->armed = 0;
    return fires ? 0 : 0x102;
}

int DwmFlush(void) { Display *d = X(); if (d) XSync(d, False); UNX(); return d ? 0 : 0x80004005; }
int DwmSetWindowAttribute(H w, int attr, void *value, int size) { return IsWindow(w) ? 0 : 0x80070006; }
int DwmGetWindowAttribute(H w, int attr, RECT *value, int size)
{
    return attr != 9 || size < (int)sizeof(RECT) ? 0x80070057 : GetWindowRect(w, value) ? 0 : 0x80070006;
}

/* No Direct3D here: device creation fails with DXGI_ERROR_UNSUPPORTED and clears its outputs. */
int D3D11CreateDevice(H a, unsigned t, H s, unsigned f, H l, unsigned n, unsigned v, H *dev, unsigned *lvl, H *ctx) { *dev = *ctx = 0; *lvl = 0; return 0x887A0004; }
int CreateDirect3D11DeviceFromDXGIDevice(H dxgi, H *out) { *out = 0; return 0x887A0004; }
