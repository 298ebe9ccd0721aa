/* Stand-in for Windows' user32.dll under Mono on X11 (RegisterHotKey, UnregisterHotKey, GetAsyncKeyState), loaded
   as libuser32.dll.so beside Feuerfunk.exe. Keys are grabbed from its own X connection; a press posts WM_HOTKEY. */
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <poll.h>

static Display *display; static XErrorHandler previous; static int refused;
static struct { Window hwnd; int down, norepeat; KeyCode code; unsigned mods; } keys[8]; /* by hot key id */

static int error(Display *d, XErrorEvent *e) { if (d == display) { refused = 1; return 0; } return previous ? previous(d, e) : 0; }

/* The program's virtual keys, and Shift, Ctrl, Alt (left; right is the next keysym). */
static KeySym keysym(unsigned vk) {
  if (vk >= 0x70 && vk <= 0x7A) return XK_F1 + vk - 0x70;
  if (vk >= 0x41 && vk <= 0x5A) return XK_a + vk - 0x41;
  switch (vk) {
    case 0x13: return XK_Pause; case 0x2D: return XK_Insert; case 0x24: return XK_Home; case 0x23: return XK_End;
    case 0x21: return XK_Prior; case 0x22: return XK_Next; case 0x20: return XK_space;
    case 0x10: return XK_Shift_L; case 0x11: return XK_Control_L; case 0x12: return XK_Alt_L;
  }
  return NoSymbol;
}

/* Waits on the socket, not in XNextEvent: Xlib aborts when an error (a refused grab) comes while a thread blocks there. */
static void *listen(void *unused) {
  Atom post = XInternAtom(display, "_SWF_PostMessageAtom", False);
  for (;;) {
    struct pollfd p = { ConnectionNumber(display), POLLIN, 0 };
    poll(&p, 1, 50);
    XLockDisplay(display);
    while (XPending(display)) {
      XEvent e; XNextEvent(display, &e);
      for (int id = 0; id < 8 && (e.type == KeyPress || e.type == KeyRelease); id++) {
        /* a release counts even after its modifiers */
        if (!keys[id].hwnd || keys[id].code != e.xkey.keycode || (e.type == KeyPress && keys[id].mods != (e.xkey.state & (Mod1Mask | ControlMask | ShiftMask)))) continue;
        int repeat = keys[id].down && e.type == KeyPress;
        if (!(keys[id].down = e.type == KeyPress) || (repeat && keys[id].norepeat)) continue;
        XEvent c = { .xclient = { .type = ClientMessage, .window = keys[id].hwnd, .message_type = post, .format = 32 } };
        c.xclient.data.l[0] = keys[id].hwnd; c.xclient.data.l[1] = 0x0312; c.xclient.data.l[2] = id;
        XSendEvent(display, keys[id].hwnd, False, NoEventMask, &c); XFlush(display);
      }
    }
    XUnlockDisplay(display);
  }
  return unused;
}

static int open_display(void) {
  pthread_t thread;
  if (display) return 1;
  if (!(display = XOpenDisplay(NULL))) return 0;
  XkbSetDetectableAutoRepeat(display, True, NULL); /* a held key repeats presses only, so a release is real */
  return !pthread_create(&thread, NULL, listen, NULL);
}

/* Windows' modifiers 1 Alt, 2 Ctrl, 4 Shift as X masks; 0x4000 is no repeat. */
int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk) {
  KeySym s = keysym(vk);
  if (!s || id < 0 || id > 7 || !open_display()) return 0;
  KeyCode code = XKeysymToKeycode(display, s);
  unsigned m = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0);
  /* BadAccess: another client holds it. The handler is set for this call only, as Mono may set its own. */
  refused = 0; previous = XSetErrorHandler(error);
  XGrabKey(display, code, m, DefaultRootWindow(display), True, GrabModeAsync, GrabModeAsync);
  XSync(display, False); XSetErrorHandler(previous);
  if (refused) return 0;
  keys[id].code = code; keys[id].mods = m; keys[id].norepeat = mods & 0x4000; keys[id].down = 0; keys[id].hwnd = (Window)hwnd;
  return 1;
}

int UnregisterHotKey(void *hwnd, int id) {
  if (!display || id < 0 || id > 7 || keys[id].hwnd != (Window)hwnd) return 0;
  keys[id].hwnd = 0; XUngrabKey(display, keys[id].code, keys[id].mods, DefaultRootWindow(display)); XSync(display, False);
  return 1;
}

short GetAsyncKeyState(int vk) {
  KeySym s = keysym(vk); char map[32];
  if (!s || !open_display()) return 0;
  XQueryKeymap(display, map);
  for (int i = 0; i < (vk >= 0x10 && vk <= 0x12 ? 2 : 1); i++) {
    KeyCode c = XKeysymToKeycode(display, s + i);
    if (c && map[c >> 3] & (1 << (c & 7))) return (short)0x8000;
  }
  return 0;
}
