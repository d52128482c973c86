/* Stand-in for the Win32 DLLs the host calls (user32, dwmapi, shcore, shell32,
 * kernel32, xinput1_4) on Linux under Mono. One X screen is the one monitor at
 * 96 DPI; window state is kept per handle and mirrored on the Mono X11 toplevel
 * the way a window manager would, so WinForms sees the change. XInputGetState
 * reads the pads from the file named by XINPUT_STANDIN. */
#include <dlfcn.h>
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <stdlib.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef unsigned long XID;
typedef struct { int Left, Top, Right, Bottom; } RECT;
typedef struct { int X, Y; } POINT;
typedef struct { int cbSize; RECT rcMonitor, rcWork; unsigned dwFlags; } MONITORINFO;

#define SW_SHOWNORMAL 1
#define SW_SHOWMINIMIZED 2
#define SW_MAXIMIZE 3
#define SW_MINIMIZE 6
#define SW_SHOWMINNOACTIVE 7
#define SW_RESTORE 9
#define SW_FORCEMINIMIZE 11
#define MONITOR ((void *)0x10001)

/* ---- libX11, loaded on first use ---- */
static void *dpy;
static int scr_w = 1920, scr_h = 1080;
static pthread_once_t xonce = PTHREAD_ONCE_INIT;
static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;
static int (*pQueryTree)(void *, XID, XID *, XID *, XID **, unsigned *);
static int (*pGetGeometry)(void *, XID, XID *, int *, int *, unsigned *, unsigned *, unsigned *, unsigned *);
static int (*pMoveResize)(void *, XID, int, int, unsigned, unsigned);
static int (*pChangeProperty)(void *, XID, XID, XID, int, int, const void *, int);
static XID (*pInternAtom)(void *, const char *, int);
static int (*pFree)(void *);
static int (*pSync)(void *, int);
static void *(*pSetErrorHandler)(void *);
static XID root, active;

static void x11_open(void)
{
    void *l = dlopen("libX11.so.6", RTLD_NOW);
    void *(*open)(const char *) = l ? dlsym(l, "XOpenDisplay") : 0;
    if (open && (dpy = open(NULL))) {
        int (*def)(void *) = dlsym(l, "XDefaultScreen");
        int (*w)(void *, int) = dlsym(l, "XDisplayWidth");
        int (*h)(void *, int) = dlsym(l, "XDisplayHeight");
        XID (*r)(void *, int) = dlsym(l, "XRootWindow");
        int s = def(dpy);
        scr_w = w(dpy, s);
        scr_h = h(dpy, s);
        root = r(dpy, s);
        pQueryTree = dlsym(l, "XQueryTree");
        pGetGeometry = dlsym(l, "XGetGeometry");
        pMoveResize = dlsym(l, "XMoveResizeWindow");
        pChangeProperty = dlsym(l, "XChangeProperty");
        pInternAtom = dlsym(l, "XInternAtom");
        pFree = dlsym(l, "XFree");
        pSync = dlsym(l, "XSync");
        pSetErrorHandler = dlsym(l, "XSetErrorHandler");
    }
}

static int x11(void)
{
    pthread_once(&xonce, x11_open);
    return dpy != 0;
}

/* Mono's Form.Handle is the client window; its parent is the toplevel. */
static XID toplevel(void *h)
{
    XID r, parent = 0, *kids = 0;
    unsigned n;
    if (!h || !pQueryTree(dpy, (XID)h, &r, &parent, &kids, &n))
        return 0;
    if (kids)
        pFree(kids);
    return parent && parent != r ? parent : (XID)h;
}

static void set_atoms(XID w, const char *prop, const char *type, const XID *v, int n)
{
    pChangeProperty(dpy, w, pInternAtom(dpy, prop, 0), pInternAtom(dpy, type, 0), 32, 0 /* PropModeReplace */, v, n);
}

/* ---- window state per handle ---- */
enum { NORMAL, MINIMIZED, MAXIMIZED };
struct win { void *h; int state, before_min, saved, x, y; unsigned w, hgt; };
static struct win wins[64];
static void *foreground, *focus;

static struct win *find(void *h, int add)
{
    if (!h)
        return 0;
    for (int i = 0; i < 64; i++)
        if (wins[i].h == h)
            return &wins[i];
    if (add)
        for (int i = 0; i < 64; i++)
            if (!wins[i].h) {
                wins[i].h = h;
                return &wins[i];
            }
    return 0;
}

/* What a window manager would do, so Mono's X11 driver notices: it reacts to
 * _NET_WM_STATE on the toplevel (WM_WINDOWPOSCHANGED, so OnSizeChanged), to
 * ConfigureNotify, and to the root's _NET_ACTIVE_WINDOW (WM_ACTIVATE). */
static int ignore(void *d, void *e) { return 0; } /* a stale handle is no reason to exit */

static void show(struct win *s, int from)
{
    XID top, v[2], b;
    unsigned u;
    pthread_mutex_lock(&xlock);
    if (x11()) {
        void *old = pSetErrorHandler(ignore);
        if ((top = toplevel(s->h))) {
            v[0] = pInternAtom(dpy, s->state == MINIMIZED ? "_NET_WM_STATE_HIDDEN" : "_NET_WM_STATE_MAXIMIZED_VERT", 0);
            v[1] = pInternAtom(dpy, "_NET_WM_STATE_MAXIMIZED_HORZ", 0);
            if (s->state != from)
                set_atoms(top, "_NET_WM_STATE", "ATOM", v, s->state == NORMAL ? 0 : s->state == MINIMIZED ? 1 : 2);
            if (s->state == MAXIMIZED && (from == NORMAL || (from == MINIMIZED && s->before_min == NORMAL)))
                s->saved = pGetGeometry(dpy, top, &b, &s->x, &s->y, &s->w, &s->hgt, &u, &u);
            if (s->state == MAXIMIZED && from != MAXIMIZED)
                pMoveResize(dpy, top, 0, 0, scr_w, scr_h);
            else if (s->state == NORMAL && s->saved && from != NORMAL)
                pMoveResize(dpy, top, s->x, s->y, s->w, s->hgt);
            if ((v[0] = toplevel(foreground)) != active)
                set_atoms(root, "_NET_ACTIVE_WINDOW", "WINDOW", v, 1);
            active = v[0];
        }
        pSync(dpy, 0);
        pSetErrorHandler(old);
    }
    pthread_mutex_unlock(&xlock);
}

int ShowWindow(void *h, int cmd)
{
    struct win *s = find(h, 1);
    if (!s)
        return 0;
    int from = s->state;
    if (cmd == SW_MINIMIZE || cmd == SW_SHOWMINIMIZED || cmd == SW_SHOWMINNOACTIVE || cmd == SW_FORCEMINIMIZE) {
        if (from != MINIMIZED)
            s->before_min = from;
        s->state = MINIMIZED;
    } else if (cmd == SW_MAXIMIZE) {
        s->state = MAXIMIZED;
    } else if (cmd == SW_RESTORE || cmd == SW_SHOWNORMAL) {
        s->state = from == MINIMIZED && cmd == SW_RESTORE ? s->before_min : NORMAL;
    } else {
        return from != MINIMIZED;
    }
    if (s->state != MINIMIZED)
        foreground = h;
    else if (foreground == h)
        foreground = 0;
    show(s, from);
    return from != MINIMIZED;
}

int IsIconic(void *h) { struct win *s = find(h, 0); return s && s->state == MINIMIZED; }
int IsZoomed(void *h) { struct win *s = find(h, 0); return s && s->state == MAXIMIZED; }
void *GetForegroundWindow(void) { return foreground; }
int SetForegroundWindow(void *h)
{
    struct win *s = find(h, 1);
    foreground = h;
    if (s)
        show(s, s->state);
    return 1;
}

void *SetFocus(void *h) { void *old = focus; focus = h; return old; }
void *GetFocus(void) { return focus; }
int BringWindowToTop(void *h) { return 1; }
int IsChild(void *parent, void *h) { return 0; }
int AttachThreadInput(unsigned a, unsigned b, int attach) { return 1; }
unsigned GetWindowThreadProcessId(void *h, unsigned *pid) { if (pid) *pid = getpid(); return 0; }
unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }
int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
void *SetThreadDpiAwarenessContext(void *ctx) { return (void *)(long)-1; }
unsigned GetDpiForWindow(void *h) { return 96; }
void *MonitorFromRect(const RECT *r, unsigned flags) { return MONITOR; }
void *MonitorFromPoint(POINT pt, unsigned flags) { return MONITOR; }

int GetMonitorInfoW(void *mon, MONITORINFO *mi)
{
    if (mon != MONITOR || !mi)
        return 0;
    x11();
    RECT r = { 0, 0, scr_w, scr_h };
    mi->rcMonitor = mi->rcWork = r;
    mi->dwFlags = 1; /* MONITORINFOF_PRIMARY */
    return 1;
}

/* dwmapi, shcore, shell32 */
int DwmExtendFrameIntoClientArea(void *h, const void *margins) { return 0; }
int DwmSetWindowAttribute(void *h, unsigned attr, const void *value, unsigned size) { return 0; }
int GetDpiForMonitor(void *mon, int type, unsigned *x, unsigned *y) { *x = *y = 96; return 0; }
unsigned long SHAppBarMessage(unsigned msg, void *data) { return 0; }

/* ---- xinput1_4 ---- */
typedef struct {
    unsigned dwPacketNumber;
    unsigned short wButtons;
    unsigned char bLeftTrigger, bRightTrigger;
    short sThumbLX, sThumbLY, sThumbRX, sThumbRY;
} XINPUT_STATE;

static const struct { const char *name; unsigned short bit; } buttons[] = {
    { "DPAD_UP", 0x0001 }, { "DPAD_DOWN", 0x0002 }, { "DPAD_LEFT", 0x0004 }, { "DPAD_RIGHT", 0x0008 },
    { "START", 0x0010 }, { "BACK", 0x0020 }, { "LEFT_THUMB", 0x0040 }, { "RIGHT_THUMB", 0x0080 },
    { "LEFT_SHOULDER", 0x0100 }, { "RIGHT_SHOULDER", 0x0200 },
    { "A", 0x1000 }, { "B", 0x2000 }, { "X", 0x4000 }, { "Y", 0x8000 },
};

unsigned XInputGetState(unsigned slot, XINPUT_STATE *st)
{
    static unsigned short last[4];
    static unsigned packet[4];
    const char *path = getenv("XINPUT_STANDIN");
    FILE *f = path ? fopen(path, "r") : 0;
    memset(st, 0, sizeof *st);
    char line[512], *p;
    int found = 0;
    unsigned short held = 0;
    while (f && !found && fgets(line, sizeof line, f)) {
        char *tok = strtok_r(line, " \t\r\n", &p);
        if (!tok || strtoul(tok, 0, 10) != slot || *tok < '0' || *tok > '9')
            continue;
        found = 1;
        while ((tok = strtok_r(NULL, " \t\r\n", &p)))
            for (unsigned i = 0; i < sizeof buttons / sizeof *buttons; i++)
                if (!strcmp(tok, buttons[i].name))
                    held |= buttons[i].bit;
    }
    if (f)
        fclose(f);
    if (!found || slot > 3)
        return 1167; /* ERROR_DEVICE_NOT_CONNECTED */
    if (held != last[slot] || !packet[slot])
        packet[slot]++;
    last[slot] = held;
    st->wButtons = held;
    st->dwPacketNumber = packet[slot];
    return 0;
}
