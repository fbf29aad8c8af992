/*
 * Stand-in for the Windows User32 API (FindWindow, SendMessage WM_COPYDATA, SetForegroundWindow) over X11,
 * for running the client under Mono.
 *
 * build.sh makes libUser32.so and libuser32.so, which Mono's DllImport probing finds for "User32.dll" and
 * "user32.dll" in the calling assembly's folder. Each call opens $DISPLAY (0 when there is none) and
 * ignores X errors, so a stale window id only makes it fail.
 *
 * FindWindowW (UTF-16, CharSet.Unicode) / FindWindowA (UTF-8): the class is ignored; returns a window whose
 *   _NET_WM_NAME or WM_NAME is exactly the title (children of the root, and below unnamed frames), else 0.
 * SendMessage(w, WM_COPYDATA, _, COPYDATASTRUCT*): stores lpData (UTF-16LE) as UTF-8 in the property
 *   DALVANIA_COPYDATA (UTF8_STRING, replaced: an unread message is overwritten) of w's top-level window
 *   (nearest ancestor-or-self with a title), sends it a ClientMessage of that type, syncs, returns 1.
 * SetForegroundWindow(w): raises w's top-level (maps it if iconic), sends _NET_ACTIVE_WINDOW to the root,
 *   focuses it if viewable; 1 if w exists.
 *
 * Receiving side: int ReceiveCopyData(Window w, char *buffer, int size)
 *   w = the receiver's own form.Handle (or any window inside it). Returns -1 if no text is pending for w or
 *   an ancestor; else n, the text's UTF-8 length in bytes. If buffer && size > n, the text and a NUL are
 *   copied into buffer and the property is removed (received once); otherwise it is left in place.
 *   C#: [DllImport("User32.dll")] static extern int ReceiveCopyData(IntPtr hWnd, byte[] buffer, int size);
 *       poll from a Timer: int n = ReceiveCopyData(Handle, null, 0); if (n >= 0) { var b = new byte[n + 1];
 *       n = ReceiveCopyData(Handle, b, b.Length); string text = Encoding.UTF8.GetString(b, 0, n); }
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { void *dwData; int cbData; const uint16_t *lpData; } COPYDATASTRUCT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler previous;

static int ignore_error(Display *d, XErrorEvent *e) { (void)d; (void)e; return 0; }

/* X's error handler is per process (Mono's WinForms has one): ours is set only during a call. */
static Display *begin(void)
{
    pthread_mutex_lock(&lock);
    Display *d = XOpenDisplay(NULL);
    if (d) previous = XSetErrorHandler(ignore_error);
    else pthread_mutex_unlock(&lock);
    return d;
}

static void end(Display *d)
{
    XSync(d, False);
    XSetErrorHandler(previous);
    XCloseDisplay(d);
    pthread_mutex_unlock(&lock);
}

/* w's property (n items of format bits, after bytes not read), to XFree; NULL if w has none. */
static unsigned char *get_prop(Display *d, Window w, const char *name, int *format, unsigned long *n,
                               unsigned long *after)
{
    Atom type; unsigned char *data = NULL;
    XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, 1 << 24, False, AnyPropertyType, &type, format,
                       n, after, &data);
    return data;
}

/* Whether w's _NET_WM_NAME or WM_NAME is title; with title NULL, whether w has either. */
static int has_title(Display *d, Window w, const char *title)
{
    const char *names[] = { "_NET_WM_NAME", "WM_NAME" };
    int found = 0, format; unsigned long n, after;
    for (int i = 0; i < 2 && !found; i++) {
        unsigned char *s = get_prop(d, w, names[i], &format, &n, &after);
        found = s && (!title || (format == 8 && n == strlen(title) && memcmp(s, title, n) == 0));
        if (s) XFree(s);
    }
    return found;
}

static Window parent_of(Display *d, Window w)
{
    Window root = 0, parent = 0, *kids = NULL; unsigned int n = 0;
    if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return parent == root ? 0 : parent;
}

/* w's nearest ancestor-or-self with a title (the form's top-level under Mono), else w. */
static Window toplevel(Display *d, Window w)
{
    for (Window p = w; p; p = parent_of(d, p)) if (has_title(d, p, NULL)) return p;
    return w;
}

static Window search(Display *d, Window w, const char *title, int depth)
{
    Window root, parent, *kids = NULL, hit = 0; unsigned int n = 0;
    if (!XQueryTree(d, w, &root, &parent, &kids, &n)) return 0;
    for (unsigned int i = 0; i < n && !hit; i++) {
        if (has_title(d, kids[i], title)) hit = kids[i];
        else if (depth > 0 && !has_title(d, kids[i], NULL)) hit = search(d, kids[i], title, depth - 1);
    }
    if (kids) XFree(kids);
    return hit;
}

Window FindWindowA(const char *cls, const char *title)
{
    (void)cls;
    Display *d = title ? begin() : NULL;
    if (!d) return 0;
    Window hit = 0;
    for (int s = 0; s < ScreenCount(d) && !hit; s++) hit = search(d, RootWindow(d, s), title, 3);
    end(d);
    return hit;
}

/* UTF-16LE (at most max units, or up to the NUL when max < 0) to a malloc'd UTF-8 string. */
static char *to_utf8(const uint16_t *u, long max)
{
    long n = 0;
    while ((max < 0 || n < max) && u[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (long i = 0; s && i < n; i++) {
        uint32_t c = u[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && u[i + 1] >= 0xDC00 && u[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (u[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    if (s) *o = 0;
    return s;
}

Window FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    (void)cls;
    char *t = title ? to_utf8(title, -1) : NULL;
    Window hit = t ? FindWindowA(NULL, t) : 0;
    free(t);
    return hit;
}

static void client_message(Display *d, Window to, long mask, Window about, const char *type, long l0, long l1)
{
    XEvent e = { 0 };
    e.xclient.type = ClientMessage;
    e.xclient.window = about;
    e.xclient.message_type = XInternAtom(d, type, False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = l0;
    e.xclient.data.l[1] = l1;
    XSendEvent(d, to, False, mask, &e);
}

intptr_t SendMessage(Window w, int msg, intptr_t wparam, const COPYDATASTRUCT *cds)
{
    (void)wparam;
    if (msg != 0x004A || !w || !cds) return 0;
    char *text = cds->lpData ? to_utf8(cds->lpData, cds->cbData / 2) : calloc(1, 1);
    Display *d = text ? begin() : NULL;
    XWindowAttributes a;
    int ok = d && XGetWindowAttributes(d, w, &a);
    if (ok) {
        Window top = toplevel(d, w);
        XChangeProperty(d, top, XInternAtom(d, "DALVANIA_COPYDATA", False), XInternAtom(d, "UTF8_STRING", False),
                        8, PropModeReplace, (unsigned char *)text, (int)strlen(text));
        client_message(d, top, NoEventMask, top, "DALVANIA_COPYDATA", (long)strlen(text), 0);
    }
    if (d) end(d);
    free(text);
    return ok;
}

int SetForegroundWindow(Window w)
{
    Display *d = w ? begin() : NULL;
    XWindowAttributes a;
    int format, ok = d && XGetWindowAttributes(d, w, &a);
    if (ok) {
        Window top = toplevel(d, w);
        unsigned long n, after;
        unsigned char *state = get_prop(d, top, "WM_STATE", &format, &n, &after);
        if (state && format == 32 && n >= 1 && ((long *)state)[0] == IconicState) XMapRaised(d, top);
        else XRaiseWindow(d, top);
        if (state) XFree(state);
        /* source 2 (pager): window managers honour it without a user time */
        client_message(d, a.root, SubstructureRedirectMask | SubstructureNotifyMask, top, "_NET_ACTIVE_WINDOW",
                       2, CurrentTime);
        if (XGetWindowAttributes(d, top, &a) && a.map_state == IsViewable)
            XSetInputFocus(d, top, RevertToParent, CurrentTime);
    }
    if (d) end(d);
    return ok;
}

int ReceiveCopyData(Window w, char *buffer, int size)
{
    Display *d = w ? begin() : NULL;
    if (!d) return -1;
    int result = -1, format; unsigned long n, after;
    XGrabServer(d);  /* so that no SendMessage comes between reading and deleting */
    for (Window p = w; p && result < 0; p = parent_of(d, p)) {
        unsigned char *text = get_prop(d, p, "DALVANIA_COPYDATA", &format, &n, &after);
        if (!text) continue;
        result = (int)(n + after);
        if (buffer && size > 0 && after == 0 && n < (unsigned long)size) {
            memcpy(buffer, text, n);
            buffer[n] = 0;
            XDeleteProperty(d, p, XInternAtom(d, "DALVANIA_COPYDATA", False));
        }
        XFree(text);
    }
    XUngrabServer(d);
    end(d);
    return result;
}
