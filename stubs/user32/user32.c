/*
 * Stand-in for Windows' user32.dll on Linux: the user32 calls the project makes, answered over
 * X11 (Xlib, plus the X-Resource and MIT-SCREEN-SAVER extensions). Built as libuser32.so beside
 * the exe, where Mono's DllImport probing finds it for "user32.dll". Not used on Windows.
 *
 * A window handle (HWND) is the X window id. Calls with no X11 meaning answer as Windows does
 * when nothing handles them. Without a display (DISPLAY unset or unreachable) there is no window.
 * Mono passes Winapi calls with the platform's C convention, so plain C exports are right here.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/scrnsaver.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize; DWORD dwTime; } LASTINPUTINFO;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int failed;
static XErrorHandler chained;

/* X errors on our own connection (a window that has gone) only mark the call as failed; errors
   on any other connection in the process (Mono's Windows Forms) go to the handler it had. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { failed = 1; return 0; }
    return chained ? chained(d, e) : 0;
}

static Display *enter(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) dpy = XOpenDisplay(NULL);
    if (!dpy) { pthread_mutex_unlock(&lock); return NULL; }
    failed = 0;
    chained = XSetErrorHandler(on_error);
    return dpy;
}

/* Returns whether every request since enter() succeeded. */
static int leave(void)
{
    XSync(dpy, False);
    XSetErrorHandler(chained);
    int ok = !failed;
    pthread_mutex_unlock(&lock);
    return ok;
}

static unsigned char *property(Window w, const char *name, Atom type, unsigned long *count)
{
    Atom actual; int format; unsigned long after; unsigned char *data = NULL;
    *count = 0;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1 << 16, False, type,
                           &actual, &format, count, &after, &data) != Success || !data) return NULL;
    if (actual == None || *count == 0) { XFree(data); *count = 0; return NULL; }
    return data;
}

static long cardinal(Window w, const char *name, Atom type)
{
    unsigned long n; unsigned char *data = property(w, name, type, &n);
    long value = data ? ((long *)data)[0] : 0;
    if (data) XFree(data);
    return value;
}

/* The application's own window under a top-level one: with a window manager the top-level is
   its frame and the client is the descendant carrying WM_STATE; without one it is the window.
   Frames hold their client at most two levels down, so the search stops there. */
static Window client_of(Window w, int depth)
{
    unsigned long n; unsigned char *state = property(w, "WM_STATE", AnyPropertyType, &n);
    if (state) { XFree(state); return w; }
    Window root, parent, *children, found = 0; unsigned int count;
    if (depth == 0 || !XQueryTree(dpy, w, &root, &parent, &children, &count)) return 0;
    for (unsigned int i = 0; i < count && !found; i++) found = client_of(children[i], depth - 1);
    if (children) XFree(children);
    return found;
}

static Window top_level(Window w)
{
    Window root, parent, *children; unsigned int count;
    while (XQueryTree(dpy, w, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root || parent == None) return w;
        w = parent;
    }
    return 0;
}

/* With no window manager and the focus following the pointer, the window a user would call
   "in front" is the topmost mapped top-level one. */
static Window topmost(void)
{
    Window root, parent, *children, found = 0; unsigned int count;
    if (!XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &count)) return 0;
    for (unsigned int i = count; i-- > 0 && !found;) {
        XWindowAttributes a;
        if (XGetWindowAttributes(dpy, children[i], &a) && a.map_state == IsViewable
            && !a.override_redirect && a.class == InputOutput) {
            Window c = client_of(children[i], 2);
            /* A tool window (Windows' WS_EX_TOOLWINDOW, such as a card that never takes focus)
               is not the foreground until activated, and nothing activates without a manager. */
            if (cardinal(c ? c : children[i], "_NET_WM_WINDOW_TYPE", XA_ATOM)
                == (long)XInternAtom(dpy, "_NET_WM_WINDOW_TYPE_UTILITY", False)) continue;
            found = c ? c : children[i];
        }
    }
    if (children) XFree(children);
    return found;
}

void *GetForegroundWindow(void)
{
    if (!enter()) return NULL;
    Window root = DefaultRootWindow(dpy), w = cardinal(root, "_NET_ACTIVE_WINDOW", XA_WINDOW);
    if (!w) {
        int revert;
        XGetInputFocus(dpy, &w, &revert);
        if (w == None || w == PointerRoot || w == root) w = topmost();
        else { Window top = top_level(w), c = top ? client_of(top, 2) : 0; w = c ? c : top; }
    }
    return leave() ? (void *)(uintptr_t)w : NULL;
}

DWORD GetWindowThreadProcessId(void *hwnd, DWORD *pid)
{
    DWORD found = 0;
    if (pid) *pid = 0;
    if (!hwnd || !enter()) return 0;
    Window w = (Window)(uintptr_t)hwnd;
    found = (DWORD)cardinal(w, "_NET_WM_PID", XA_CARDINAL);
    int event, error, major, minor;
    if (!found && XResQueryExtension(dpy, &event, &error)
        && XResQueryVersion(dpy, &major, &minor) && (major > 1 || minor >= 2)) {
        /* The server knows the pid of each local client; ask which client made this window. */
        XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
        long n = 0; XResClientIdValue *ids = NULL;
        if (XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success) {
            for (long i = 0; i < n && !found; i++)
                if (XResGetClientPid(&ids[i]) > 0) found = (DWORD)XResGetClientPid(&ids[i]);
            XResClientIdsDestroy(n, ids);
        }
    }
    if (!leave()) return 0;
    if (pid) *pid = found;
    /* A process's main thread id is its pid on Linux. */
    return found;
}

BOOL IsWindow(void *hwnd)
{
    XWindowAttributes a;
    if (!hwnd || !enter()) return 0;
    XGetWindowAttributes(dpy, (Window)(uintptr_t)hwnd, &a);
    return leave();
}

BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    if (!hwnd || !enter()) return 0;
    int viewable = XGetWindowAttributes(dpy, (Window)(uintptr_t)hwnd, &a) && a.map_state == IsViewable;
    return leave() && viewable;
}

BOOL IsIconic(void *hwnd)
{
    if (!hwnd || !enter()) return 0;
    /* ICCCM WM_STATE: 3 is IconicState. */
    int iconic = cardinal((Window)(uintptr_t)hwnd, "WM_STATE", AnyPropertyType) == 3;
    return leave() && iconic;
}

BOOL GetWindowRect(void *hwnd, RECT *rect)
{
    XWindowAttributes a; Window child; int x = 0, y = 0;
    if (!hwnd || !rect || !enter()) return 0;
    Window w = (Window)(uintptr_t)hwnd;
    int ok = XGetWindowAttributes(dpy, w, &a)
             && XTranslateCoordinates(dpy, w, DefaultRootWindow(dpy), 0, 0, &x, &y, &child);
    if (!leave() || !ok) return 0;
    /* Like Windows' window rect, the outer edge: the border is part of the window. */
    x -= a.border_width; y -= a.border_width;
    rect->left = x; rect->top = y;
    rect->right = x + a.width + 2 * a.border_width; rect->bottom = y + a.height + 2 * a.border_width;
    return 1;
}

/* The title as UTF-8: _NET_WM_NAME, else WM_NAME in whatever encoding it was set. */
static char *title_utf8(Window w)
{
    unsigned long n;
    unsigned char *data = property(w, "_NET_WM_NAME", XInternAtom(dpy, "UTF8_STRING", False), &n);
    if (data) { char *s = strndup((char *)data, n); XFree(data); return s; }
    XTextProperty text; char **list = NULL; int count = 0; char *s = NULL;
    if (!XGetWMName(dpy, w, &text)) return NULL;
    if (Xutf8TextPropertyToTextList(dpy, &text, &list, &count) >= Success && count > 0 && list)
        s = strdup(list[0]);
    if (list) XFreeStringList(list);
    XFree(text.value);
    return s;
}

/* Decodes UTF-8 into at most max UTF-16 units (out may be NULL to count only). */
static int utf16(const char *s, WCHAR *out, int max)
{
    int n = 0;
    for (const unsigned char *p = (const unsigned char *)s; *p;) {
        uint32_t c = *p++; int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        int units = c > 0xFFFF ? 2 : 1;
        if (out && n + units > max) break;
        if (out && units == 2) { c -= 0x10000; out[n] = 0xD800 | (c >> 10); out[n + 1] = 0xDC00 | (c & 0x3FF); }
        else if (out) out[n] = (WCHAR)c;
        n += units;
    }
    return n;
}

static char *title_of(void *hwnd)
{
    if (!hwnd || !enter()) return NULL;
    char *s = title_utf8((Window)(uintptr_t)hwnd);
    if (!leave()) { free(s); return NULL; }
    return s;
}

int GetWindowTextLengthW(void *hwnd)
{
    char *s = title_of(hwnd);
    int n = s ? utf16(s, NULL, 0) : 0;
    free(s);
    return n;
}

int GetWindowTextW(void *hwnd, WCHAR *buffer, int max)
{
    if (!buffer || max <= 0) return 0;
    char *s = title_of(hwnd);
    int n = s ? utf16(s, buffer, max - 1) : 0;
    buffer[n] = 0;
    free(s);
    return n;
}

/* GetTickCount: milliseconds on the clock Mono's Environment.TickCount reads, so that
   TickCount - dwTime is the idle time and never runs ahead of it. */
static DWORD tick_count(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (DWORD)((uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

BOOL GetLastInputInfo(LASTINPUTINFO *info)
{
    int event, error, ok = 0;
    if (!info || info->cbSize != sizeof(LASTINPUTINFO) || !enter()) return 0;
    XScreenSaverInfo *saver = XScreenSaverQueryExtension(dpy, &event, &error) ? XScreenSaverAllocInfo() : NULL;
    if (saver && XScreenSaverQueryInfo(dpy, DefaultRootWindow(dpy), saver)) {
        info->dwTime = tick_count() - (DWORD)saver->idle;
        ok = 1;
    }
    if (saver) XFree(saver);
    return leave() && ok;
}

/* No mouse capture to let go of, and no window procedure here to handle a message. */
BOOL ReleaseCapture(void) { return 1; }
intptr_t SendMessageW(void *hwnd, unsigned int msg, uintptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}
intptr_t SendMessageA(void *hwnd, unsigned int msg, uintptr_t wparam, intptr_t lparam)
{
    return SendMessageW(hwnd, msg, wparam, lparam);
}
intptr_t SendMessage(void *hwnd, unsigned int msg, uintptr_t wparam, intptr_t lparam)
{
    return SendMessageW(hwnd, msg, wparam, lparam);
}
