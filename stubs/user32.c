/*
 * Stand-in for Windows' user32.dll, over X11 (libX11, libXtst).
 *
 * Mono loads this file's build, libuser32.so, from the program's folder for "user32.dll".
 * It holds exactly the functions src/Native.cs declares:
 *   RegisterHotKey / UnregisterHotKey  global chords: XGrabKey on the root window; a thread with
 *                                      its own display connection turns the grabbed presses into
 *                                      WM_HOTKEY for the registering window
 *   keybd_event                        typed keys through XTest
 *   GetKeyState                        0x8000 for a key held down (XQueryKeymap)
 *   SetForegroundWindow                raise and focus
 *   EnumWindows, IsWindowVisible,      the root window's children, topmost first, their map
 *   IsIconic, GetWindowRect            state and geometry
 *   SetWindowDisplayAffinity           nothing to call without a compositor: accepts and succeeds
 *
 * Windows handles are X window ids here: Mono hands out a window's X id as its hwnd.
 */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>

typedef int BOOL;
typedef intptr_t HWND;
typedef BOOL (*WNDENUMPROC)(HWND hwnd, intptr_t lparam);
typedef struct { int32_t left, top, right, bottom; } RECT;

#define WM_HOTKEY 0x0312
#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_SHIFT 0x4
#define MOD_WIN 0x8
#define MOD_NOREPEAT 0x4000
#define KEYEVENTF_KEYUP 0x2

/* ---- Virtual-key codes to keysyms ---- */

static KeySym vk_keysym(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);       /* F1–F24 */
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);     /* numpad digits */
    switch (vk)
    {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    case 0x13: return XK_Pause;
    case 0x14: return XK_Caps_Lock;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Prior;
    case 0x22: return XK_Next;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2C: return XK_Print;
    case 0x2D: return XK_Insert;
    case 0x2E: return XK_Delete;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
    case 0x6A: return XK_KP_Multiply;
    case 0x6B: return XK_KP_Add;
    case 0x6D: return XK_KP_Subtract;
    case 0x6E: return XK_KP_Decimal;
    case 0x6F: return XK_KP_Divide;
    case 0x90: return XK_Num_Lock;
    case 0x91: return XK_Scroll_Lock;
    case 0xBA: return XK_semicolon;     /* OEM_1 */
    case 0xBB: return XK_equal;         /* OEM_PLUS */
    case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;
    case 0xBE: return XK_period;
    case 0xBF: return XK_slash;         /* OEM_2 */
    case 0xC0: return XK_grave;         /* OEM_3 */
    case 0xDB: return XK_bracketleft;   /* OEM_4 */
    case 0xDC: return XK_backslash;     /* OEM_5 */
    case 0xDD: return XK_bracketright;  /* OEM_6 */
    case 0xDE: return XK_apostrophe;    /* OEM_7 */
    case 0xE2: return XK_less;          /* OEM_102 */
    }
    return NoSymbol;
}

/* ---- Connections and error trapping ---- */

/* All of this file's X calls happen under this mutex: `calls` serves the callers' threads,
   `listen_dpy` belongs to the hotkey thread but also takes the grabs, since a passive grab's
   presses go to the connection that made it. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *calls, *listen_dpy;
static pthread_t listener;
static int listener_started;

static int (*prev_handler)(Display *, XErrorEvent *);
static int trapped_error;

/* Errors on this file's connections are noted, not fatal; others go to whoever handled them
   before (Mono's own handler). */
static int trap_handler(Display *d, XErrorEvent *e)
{
    if (d == calls || d == listen_dpy) { if (!trapped_error) trapped_error = e->error_code; return 0; }
    return prev_handler ? prev_handler(d, e) : 0;
}

static void trap_begin(void) { trapped_error = 0; prev_handler = XSetErrorHandler(trap_handler); }

/* Waits for the server to answer everything sent on d, so its errors have arrived. */
static int trap_end(Display *d)
{
    XSync(d, False);
    XSetErrorHandler(prev_handler);
    return trapped_error;
}

/* The caller-side connection, opened on first use (call under the lock). */
static Display *calls_dpy(void)
{
    if (!calls) calls = XOpenDisplay(NULL);
    return calls;
}

/* ---- Hotkeys ---- */

typedef struct
{
    HWND hwnd;
    int id;
    unsigned mods, vk;      /* Windows modifier bits and key, for WM_HOTKEY's lParam */
    KeyCode code;
    unsigned xmods;         /* the same modifiers as X masks */
    int norepeat, down;
    int used;
} Hotkey;

enum { MAX_HOTKEYS = 128 };
static Hotkey hotkeys[MAX_HOTKEYS];
static unsigned numlock_mask = Mod2Mask;
static Atom post_atom;

#define CHORD_MASKS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

/* The chord grabbed once for each state of NumLock and CapsLock, which X counts as modifiers. */
static void grab(Hotkey *h, int on)
{
    Window root = DefaultRootWindow(listen_dpy);
    unsigned locks[] = { 0, LockMask, numlock_mask, LockMask | numlock_mask };
    for (int i = 0; i < 4; i++)
    {
        if (on) XGrabKey(listen_dpy, h->code, h->xmods | locks[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(listen_dpy, h->code, h->xmods | locks[i], root);
    }
}

/* Turns a grabbed press into WM_HOTKEY through the ClientMessage Mono's X11 driver posts as a
   window message (l[0] hwnd, l[1] message, l[2] wParam, l[3] lParam). */
static void post_hotkey(const Hotkey *h)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = (Window)h->hwnd;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)h->hwnd;
    ev.xclient.data.l[1] = WM_HOTKEY;
    ev.xclient.data.l[2] = h->id;
    ev.xclient.data.l[3] = (long)((h->vk << 16) | (h->mods & 0xF));
    /* A window destroyed meanwhile answers BadWindow, which is no one else's business. */
    trap_begin();
    XSendEvent(listen_dpy, (Window)h->hwnd, False, NoEventMask, &ev);
    trap_end(listen_dpy);
}

static void handle_event(XEvent *ev)
{
    /* Without a window manager, a focused window that goes away leaves the focus on None (as
       Mono sets it), where the server drops every key before a grab can see it: give the focus
       back to the root, as a window manager would. */
    if (ev->type == FocusOut || ev->type == FocusIn)
    {
        Window focus; int revert;
        XGetInputFocus(listen_dpy, &focus, &revert);
        if (focus == None) XSetInputFocus(listen_dpy, PointerRoot, RevertToPointerRoot, CurrentTime);
        return;
    }
    if (ev->type != KeyPress && ev->type != KeyRelease) return;
    unsigned state = ev->xkey.state & CHORD_MASKS;
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        Hotkey *h = &hotkeys[i];
        if (!h->used || h->code != ev->xkey.keycode) continue;
        if (ev->type == KeyRelease) { h->down = 0; continue; }
        if (h->xmods != state) continue;
        /* Held keys repeat as presses only (detectable auto-repeat), so `down` spots them. */
        if (h->norepeat && h->down) continue;
        h->down = 1;
        post_hotkey(h);
    }
}

static void *listen_loop(void *arg)
{
    (void)arg;
    struct pollfd p = { ConnectionNumber(listen_dpy), POLLIN, 0 };
    for (;;)
    {
        pthread_mutex_lock(&lock);
        while (XPending(listen_dpy))
        {
            XEvent ev;
            XNextEvent(listen_dpy, &ev);
            handle_event(&ev);
        }
        pthread_mutex_unlock(&lock);
        /* The timeout picks up events that a caller's XSync read into the queue meanwhile. */
        poll(&p, 1, 100);
    }
    return NULL;
}

/* Opens the hotkey connection and starts its thread (call under the lock). */
static int start_listener(void)
{
    if (listener_started) return 1;
    listen_dpy = XOpenDisplay(NULL);
    if (!listen_dpy) return 0;
    post_atom = XInternAtom(listen_dpy, "_SWF_PostMessageAtom", False);
    /* The root hears of the focus going to None. */
    XSelectInput(listen_dpy, DefaultRootWindow(listen_dpy), FocusChangeMask);
    Bool supported;
    XkbSetDetectableAutoRepeat(listen_dpy, True, &supported);
    /* Which modifier NumLock is on this server. */
    XModifierKeymap *map = XGetModifierMapping(listen_dpy);
    KeyCode num = XKeysymToKeycode(listen_dpy, XK_Num_Lock);
    for (int m = 0; num && m < 8; m++)
        for (int k = 0; k < map->max_keypermod; k++)
            if (map->modifiermap[m * map->max_keypermod + k] == num) numlock_mask = 1u << m;
    XFreeModifiermap(map);
    if (pthread_create(&listener, NULL, listen_loop, NULL) != 0) return 0;
    pthread_detach(listener);
    listener_started = 1;
    return 1;
}

/* A free entry filled in for the chord, or NULL when the key has no keycode here, the table is
   full or this process already holds the chord (call under the lock). */
static Hotkey *new_hotkey(unsigned mods, unsigned vk)
{
    KeySym sym = vk_keysym(vk & 0xFF);
    KeyCode code = sym == NoSymbol ? 0 : XKeysymToKeycode(listen_dpy, sym);
    if (!code) return NULL;
    unsigned xmods = (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_CONTROL ? ControlMask : 0)
                   | (mods & MOD_SHIFT ? ShiftMask : 0) | (mods & MOD_WIN ? Mod4Mask : 0);
    Hotkey *slot = NULL;
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        if (hotkeys[i].used && hotkeys[i].code == code && hotkeys[i].xmods == xmods) return NULL;
        if (!hotkeys[i].used && !slot) slot = &hotkeys[i];
    }
    if (!slot) return NULL;
    *slot = (Hotkey){ .mods = mods & 0xF, .vk = vk & 0xFF, .code = code, .xmods = xmods,
                      .norepeat = (mods & MOD_NOREPEAT) != 0 };
    return slot;
}

/* Fails for a chord this process already holds, a key with no keycode here, or a chord another
   X client has grabbed (BadAccess). */
BOOL RegisterHotKey(HWND hwnd, int id, unsigned mods, unsigned vk)
{
    pthread_mutex_lock(&lock);
    Hotkey *slot = start_listener() ? new_hotkey(mods, vk) : NULL;
    if (slot)
    {
        slot->hwnd = hwnd;
        slot->id = id;
        trap_begin();
        grab(slot, 1);
        if (trap_end(listen_dpy))
        {
            /* Taken elsewhere: drop whichever lock variants did get grabbed. */
            grab(slot, 0);
            XSync(listen_dpy, False);
            slot = NULL;
        }
        else slot->used = 1;
    }
    pthread_mutex_unlock(&lock);
    return slot != NULL;
}

BOOL UnregisterHotKey(HWND hwnd, int id)
{
    BOOL found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_HOTKEYS; i++)
    {
        Hotkey *h = &hotkeys[i];
        if (!h->used || h->hwnd != hwnd || h->id != id) continue;
        grab(h, 0);
        h->used = 0;
        found = 1;
    }
    if (found) XSync(listen_dpy, False);
    pthread_mutex_unlock(&lock);
    return found;
}

/* ---- Keyboard ---- */

void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, uintptr_t extra)
{
    (void)scan; (void)extra;
    pthread_mutex_lock(&lock);
    Display *d = calls_dpy();
    KeySym sym = vk_keysym(vk);
    KeyCode code = d && sym != NoSymbol ? XKeysymToKeycode(d, sym) : 0;
    if (code)
    {
        XTestFakeKeyEvent(d, code, (flags & KEYEVENTF_KEYUP) ? False : True, CurrentTime);
        XSync(d, False);
    }
    pthread_mutex_unlock(&lock);
}

static int key_down(Display *d, const char keys[32], KeySym sym)
{
    KeyCode c = XKeysymToKeycode(d, sym);
    return c && (keys[c / 8] & (1 << (c % 8)));
}

/* The high bit (0x8000) is set while the key is held; the generic Shift, Ctrl and Alt codes
   count either side. */
short GetKeyState(int vk)
{
    short state = 0;
    pthread_mutex_lock(&lock);
    Display *d = calls_dpy();
    KeySym sym = vk_keysym((unsigned)vk & 0xFF);
    if (d && sym != NoSymbol)
    {
        char keys[32];
        XQueryKeymap(d, keys);
        int down = key_down(d, keys, sym);
        if (vk == 0x10) down |= key_down(d, keys, XK_Shift_R);
        if (vk == 0x11) down |= key_down(d, keys, XK_Control_R);
        if (vk == 0x12) down |= key_down(d, keys, XK_Alt_R);
        if (down) state = (short)0x8000;
    }
    pthread_mutex_unlock(&lock);
    return state;
}

/* ---- Windows ---- */

/* The root window's child that holds w: what a window manager stacks and what EnumWindows lists. */
static Window top_level(Display *d, Window w)
{
    for (;;)
    {
        Window root, parent, *children = NULL;
        unsigned n;
        if (!XQueryTree(d, w, &root, &parent, &children, &n)) return w;
        if (children) XFree(children);
        if (parent == root || parent == None) return w;
        w = parent;
    }
}

BOOL SetForegroundWindow(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    Display *d = calls_dpy();
    int err = 1;
    if (d)
    {
        trap_begin();
        XRaiseWindow(d, top_level(d, (Window)hwnd));
        XSetInputFocus(d, (Window)hwnd, RevertToParent, CurrentTime);
        err = trap_end(d);
    }
    pthread_mutex_unlock(&lock);
    return !err;
}

/* Top-level windows, topmost first: XQueryTree lists children bottom to top. The list is taken
   before calling back, so the callback may call the functions below. */
BOOL EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    Window root, parent, *children = NULL;
    unsigned n = 0;
    pthread_mutex_lock(&lock);
    Display *d = calls_dpy();
    int ok = d && XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n);
    pthread_mutex_unlock(&lock);
    if (!ok) return 0;
    for (unsigned i = n; i-- > 0;)
        if (!proc((HWND)children[i], lparam)) break;
    if (children) XFree(children);
    return 1;
}

/* Viewable and able to show anything: input-only windows are never seen. */
BOOL IsWindowVisible(HWND hwnd)
{
    XWindowAttributes a;
    int got = 0;
    pthread_mutex_lock(&lock);
    Display *d = calls_dpy();
    if (d)
    {
        trap_begin();
        got = XGetWindowAttributes(d, (Window)hwnd, &a);
        if (trap_end(d)) got = 0;
    }
    pthread_mutex_unlock(&lock);
    return got && a.map_state == IsViewable && a.class == InputOutput;
}

/* WM_STATE's first field, on the window or, under a reparenting window manager, its client
   inside the frame; -1 when neither has one. */
static long wm_state(Display *d, Window w, int depth)
{
    Atom wm_state_atom = XInternAtom(d, "WM_STATE", False), type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    long state = -1;
    if (XGetWindowProperty(d, w, wm_state_atom, 0, 2, False, AnyPropertyType, &type, &format,
                           &count, &after, &data) == Success && data)
    {
        if (count > 0 && format == 32) state = ((long *)data)[0];
        XFree(data);
        if (state >= 0) return state;
    }
    Window root, parent, *children = NULL;
    unsigned n = 0;
    if (depth > 0 && XQueryTree(d, w, &root, &parent, &children, &n))
        for (unsigned i = 0; i < n && state < 0; i++) state = wm_state(d, children[i], depth - 1);
    if (children) XFree(children);
    return state;
}

BOOL IsIconic(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    Display *d = calls_dpy();
    long state = -1;
    if (d)
    {
        trap_begin();
        state = wm_state(d, (Window)hwnd, 2);
        if (trap_end(d)) state = -1;
    }
    pthread_mutex_unlock(&lock);
    return state == IconicState;
}

/* The outer rectangle, border included, in root (screen) coordinates. */
BOOL GetWindowRect(HWND hwnd, RECT *r)
{
    XWindowAttributes a;
    int x = 0, y = 0, got = 0;
    Window child;
    pthread_mutex_lock(&lock);
    Display *d = calls_dpy();
    if (d)
    {
        trap_begin();
        got = XGetWindowAttributes(d, (Window)hwnd, &a)
           && XTranslateCoordinates(d, (Window)hwnd, a.root, -a.border_width, -a.border_width, &x, &y, &child);
        if (trap_end(d)) got = 0;
    }
    pthread_mutex_unlock(&lock);
    if (!got) return 0;
    r->left = x;
    r->top = y;
    r->right = x + a.width + 2 * a.border_width;
    r->bottom = y + a.height + 2 * a.border_width;
    return 1;
}

/* Keeping a window out of screen grabs needs a compositor; there is none to ask. */
BOOL SetWindowDisplayAffinity(HWND hwnd, unsigned affinity)
{
    (void)hwnd; (void)affinity;
    return 1;
}
