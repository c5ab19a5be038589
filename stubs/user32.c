/* Stand-in for Windows: the user32, dwmapi and kernel32 functions that TinySnap's NativeMethods
 * declares, done over the X display so the program runs under Mono on Linux. Built as
 * libuser32.so, with libdwmapi.so and libkernel32.so linked to it; Windows never loads it. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <sys/syscall.h>
#include <unistd.h>

#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_SHIFT 0x4
#define VK_SNAPSHOT 0x2C
#define WM_HOTKEY 0x0312
#define E_FAIL ((int32_t)0x80004005)

typedef struct { int32_t left, top, right, bottom; } RECT;

/* The stand-in's own connection: grabbed keys are reported to the client that grabbed them, and
 * Mono's driver keeps its connection to itself. All use of it holds the lock. */
static Display *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static XErrorHandler previous;
static int failed;

static struct hotkey { Window hwnd; int id; KeyCode code; unsigned int mods; } hotkeys[64];
static int count;

static void *wait_for_keys(void *unused);

static int on_error(Display *display, XErrorEvent *error)
{
    /* A window that has gone makes the call fail instead of ending the program. */
    if (display == dpy) { failed = 1; return 0; }
    return previous ? previous(display, error) : 0;
}

/* Takes the lock, opening the display on first use; false, with the lock released, without one. */
static int begin(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy && (dpy = XOpenDisplay(NULL))) { pthread_t thread; pthread_create(&thread, NULL, wait_for_keys, NULL); }
    if (!dpy) { pthread_mutex_unlock(&lock); return 0; }
    /* Set again each time: Mono's driver installs its own handler when it starts, and the
     * errors of its display are handed on to that. */
    XErrorHandler handler = XSetErrorHandler(on_error);
    if (handler != on_error) previous = handler;
    XSync(dpy, False);
    failed = 0;
    return 1;
}

/* Whether the calls since begin succeeded; the lock stays held. */
static int succeeded(void) { XSync(dpy, False); return !failed; }

static int end(int result) { pthread_mutex_unlock(&lock); return result; }

/* Mono's driver turns this client message into a message for the window named by its first datum. */
static void post(Window hwnd, int id)
{
    XEvent message = { .xclient = { .type = ClientMessage, .window = hwnd, .format = 32 } };
    message.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    message.xclient.data.l[0] = (long)hwnd;
    message.xclient.data.l[1] = WM_HOTKEY;
    message.xclient.data.l[2] = id;
    XSendEvent(dpy, hwnd, False, NoEventMask, &message);
}

static void *wait_for_keys(void *unused)
{
    struct pollfd connection = { .fd = ConnectionNumber(dpy), .events = POLLIN };
    for (;;)
    {
        poll(&connection, 1, 100);
        if (!begin()) continue;
        /* Windows hands hotkeys on whatever has the focus, but X drops every key while nothing
         * has it, as Mono's driver leaves it when no window manager gives the focus on. */
        Window focus;
        int revert;
        XGetInputFocus(dpy, &focus, &revert);
        if (focus == None && count > 0) XSetInputFocus(dpy, PointerRoot, RevertToPointerRoot, CurrentTime);
        while (XPending(dpy))
        {
            XEvent event;
            XNextEvent(dpy, &event);
            if (event.type != KeyPress) continue;
            for (int i = 0; i < count; i++)
                if (hotkeys[i].code == event.xkey.keycode && hotkeys[i].mods == (event.xkey.state & (ShiftMask | ControlMask | Mod1Mask)))
                    post(hotkeys[i].hwnd, hotkeys[i].id);
        }
        succeeded();
        end(0);
    }
    return unused;
}

int RegisterHotKey(Window hwnd, int id, uint32_t modifiers, uint32_t vk)
{
    /* Print is the only key TinySnap binds. */
    KeySym sym = vk == VK_SNAPSHOT ? XK_Print : NoSymbol;
    unsigned int mods = (modifiers & MOD_SHIFT ? ShiftMask : 0) | (modifiers & MOD_CONTROL ? ControlMask : 0) | (modifiers & MOD_ALT ? Mod1Mask : 0);
    int first, min, max, per;
    if (sym == NoSymbol || !begin()) return 0;
    first = count;
    /* The keymap may give the key more than one code, and a key press may come from any of them. */
    XDisplayKeycodes(dpy, &min, &max);
    KeySym *map = XGetKeyboardMapping(dpy, min, max - min + 1, &per);
    for (int code = min; code <= max && count < 64; code++)
        for (int i = 0; i < per; i++)
            if (map[(code - min) * per + i] == sym)
            {
                hotkeys[count++] = (struct hotkey){ hwnd, id, code, mods };
                break;
            }
    XFree(map);
    /* As on Windows, a combination already registered in this process is refused too. */
    int taken = 0;
    for (int i = first; i < count; i++)
        for (int j = 0; j < first; j++)
            if (hotkeys[j].code == hotkeys[i].code && hotkeys[j].mods == mods) taken = 1;
    for (int i = first; i < count && !taken; i++) XGrabKey(dpy, hotkeys[i].code, mods, DefaultRootWindow(dpy), False, GrabModeAsync, GrabModeAsync);
    if (!taken && succeeded() && count > first) return end(1);
    /* The codes grabbed before another program's refusal are released; a combination taken here
     * stays with its owner. */
    for (int i = first; i < count && !taken; i++) XUngrabKey(dpy, hotkeys[i].code, mods, DefaultRootWindow(dpy));
    count = first;
    return end(0);
}

int UnregisterHotKey(Window hwnd, int id)
{
    if (!begin()) return 0;
    int found = 0;
    for (int i = 0; i < count; i++)
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)
        {
            XUngrabKey(dpy, hotkeys[i].code, hotkeys[i].mods, DefaultRootWindow(dpy));
            hotkeys[i--] = hotkeys[--count];
            found = 1;
        }
    return end(succeeded() && found);
}

Window GetForegroundWindow(void)
{
    Window focus = None;
    int revert;
    if (!begin()) return None;
    XGetInputFocus(dpy, &focus, &revert);
    return end(succeeded()) && focus != PointerRoot ? focus : None;
}

int SetForegroundWindow(Window hwnd)
{
    if (!begin()) return 0;
    XSetInputFocus(dpy, hwnd, RevertToParent, CurrentTime);
    return end(succeeded());
}

int AttachThreadInput(uint32_t attach, uint32_t attachTo, int doAttach) { return 1; }

/* No foreground events are sent: the tracker keeps the window it seeded itself with. */
void *SetWinEventHook(uint32_t eventMin, uint32_t eventMax, void *module, void *callback, uint32_t processId, uint32_t threadId, uint32_t flags) { return (void *)1; }

int UnhookWinEvent(void *hook) { return 1; }

int IsWindow(Window hwnd)
{
    XWindowAttributes attributes;
    if (!begin()) return 0;
    return end(XGetWindowAttributes(dpy, hwnd, &attributes) && succeeded());
}

int IsIconic(Window hwnd)
{
    XWindowAttributes attributes;
    if (!begin()) return 0;
    return end(XGetWindowAttributes(dpy, hwnd, &attributes) && succeeded() && attributes.map_state != IsViewable);
}

int GetClassNameW(Window hwnd, uint16_t *name, int maxCount)
{
    XClassHint hint = { 0 };
    int length = 0;
    if (maxCount <= 0 || !begin()) return 0;
    if (XGetClassHint(dpy, hwnd, &hint) && succeeded() && hint.res_class)
        while (hint.res_class[length] && length < maxCount - 1) { name[length] = (unsigned char)hint.res_class[length]; length++; }
    name[length] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return end(length);
}

int GetWindowRect(Window hwnd, RECT *rect)
{
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!begin()) return 0;
    if (!XGetWindowAttributes(dpy, hwnd, &attributes) || !succeeded()) return end(0);
    XTranslateCoordinates(dpy, hwnd, attributes.root, 0, 0, &x, &y, &child);
    *rect = (RECT){ x, y, x + attributes.width, y + attributes.height };
    return end(succeeded());
}

/* Fails, so that the caller falls back to GetWindowRect. */
int32_t DwmGetWindowAttribute(Window hwnd, int attribute, RECT *value, int size) { return E_FAIL; }

uint32_t GetWindowThreadProcessId(Window hwnd, uint32_t *processId)
{
    Atom type;
    int format;
    unsigned long items, left;
    unsigned char *data = NULL;
    *processId = 0;
    if (!begin()) return 0;
    int found = XGetWindowProperty(dpy, hwnd, XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL, &type, &format, &items, &left, &data) == Success && succeeded();
    if (found && data && items == 1 && format == 32) *processId = (uint32_t)*(unsigned long *)data;
    if (data) XFree(data);
    /* X has no threads of windows; any window that exists reports one. */
    return end(found);
}

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
