/* Stand-in for Windows' user32.dll and gdi32.dll, built into libuser32.so and libgdi32.so
   beside the exe: windows are Mono's X11 windows, each display's gamma ramp is a file in the
   temp folder, and the monitors are the two whose EDIDs are in stubs/registry. */
#include <X11/Xlib.h>
#include <X11/extensions/XRes.h>
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t WCHAR;
static Display *dpy;
#define X() (dpy || (dpy = XOpenDisplay(NULL)))

static int to_w(WCHAR *out, int max, const char *s)
{
    int i = 0;
    for (; s[i] && i < max - 1; i++) out[i] = (unsigned char)s[i];
    out[i] = 0;
    return i;
}

static void from_w(char *out, int max, const WCHAR *w)
{
    int i = 0;
    for (; w && w[i] && i < max - 1; i++) out[i] = (char)w[i];
    out[i] = 0;
}

int SetProcessDPIAware(void) { return 1; }
int AllowSetForegroundWindow(int pid) { return 1; }

/* The same number for the same name in every process on the display. */
int RegisterWindowMessageW(const WCHAR *name)
{
    char s[256];
    from_w(s, sizeof s, name);
    return X() ? 0xC000 + (int)(XInternAtom(dpy, s, False) % 0x4000) : 0;
}

/* Hands on each top-level window's client window, which is the Windows Forms handle. */
int EnumWindows(int (*cb)(Window, intptr_t), intptr_t l)
{
    Window root, parent, *tops = NULL, *kids;
    unsigned n, k, i;
    if (!X() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &tops, &n)) return 0;
    for (i = 0; i < n; i++)
    {
        Window w = 0;
        kids = NULL;
        if (XQueryTree(dpy, tops[i], &root, &parent, &kids, &k) && k > 0) w = kids[0];
        if (kids) XFree(kids);
        if (w && !cb(w, l)) break;
    }
    if (tops) XFree(tops);
    return 1;
}

static Window top(Window w)
{
    Window root, parent, *kids = NULL;
    unsigned n;
    if (!XQueryTree(dpy, w, &root, &parent, &kids, &n)) return w;
    if (kids) XFree(kids);
    return parent == root ? w : parent;
}

int GetWindowTextW(Window w, WCHAR *s, int max)
{
    char *name = NULL;
    int len = to_w(s, max, X() && XFetchName(dpy, top(w), &name) ? name : "");
    if (name) XFree(name);
    return len;
}

/* Mono's windows carry no WM_CLASS; they are Windows Forms windows. */
int GetClassNameW(Window w, WCHAR *s, int max)
{
    return to_w(s, max, "WindowsForms10.Window.8.app.0.stub");
}

unsigned GetWindowThreadProcessId(Window w, unsigned *pid)
{
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long n = 0;
    *pid = 0;
    if (X() && XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success && n > 0)
        *pid = XResGetClientPid(&ids[0]) > 0 ? XResGetClientPid(&ids[0]) : 0;
    if (ids) XResClientIdsDestroy(n, ids);
    return *pid ? 1 : 0;
}

/* PostMessage is imported without a CharSet, so Windows gives the A form. Mono's X11 driver
   takes this client message as a message posted to hwnd. */
int PostMessageA(Window hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    XEvent e;
    if (!X()) return 0;
    memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage;
    e.xclient.window = hwnd;
    e.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    e.xclient.format = 32;
    e.xclient.data.l[0] = hwnd;
    e.xclient.data.l[1] = msg;
    e.xclient.data.l[2] = wparam;
    e.xclient.data.l[3] = lparam;
    if (!XSendEvent(dpy, hwnd, False, NoEventMask, &e)) return 0;
    XFlush(dpy);
    return 1;
}

/* The monitors: hardware id and instance of each; their EDIDs are in stubs/registry. */
static const char *monitors[][2] = {
    { "QQA1A2B", "5&2f1c3a&0&UID4352" },  /* on HDMI */
    { "QQB3C4D", "5&2f1c3a&0&UID4353" },  /* on DisplayPort */
};

typedef struct
{
    uint32_t cb;
    WCHAR DeviceName[32], DeviceString[128];
    uint32_t StateFlags;
    WCHAR DeviceID[128];
} DISPLAY_DEVICEW;

/* Answers for Mono's "Display N" with the N-th monitor. */
int EnumDisplayDevicesW(const WCHAR *device, unsigned num, DISPLAY_DEVICEW *dd, unsigned flags)
{
    char name[64], id[256];
    const char *digits;
    int i;
    from_w(name, sizeof name, device);
    digits = strpbrk(name, "0123456789");
    i = digits ? atoi(digits) : -1;
    if (num != 0 || i < 0 || i >= (int)(sizeof monitors / sizeof monitors[0])) return 0;
    snprintf(id, sizeof id, "\\\\?\\DISPLAY#%s#%s#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}",
             monitors[i][0], monitors[i][1]);
    to_w(dd->DeviceString, 128, "Generic PnP Monitor");
    to_w(dd->DeviceID, 128, id);
    return 1;
}

/* gdi32: a display's gamma ramp, 3 x 256 WORDs, kept in a file by the display's name. */
typedef struct { char path[1024]; } DC;

DC *CreateDCW(const WCHAR *driver, const WCHAR *device, const WCHAR *output, void *init)
{
    char name[64], *c;
    const char *tmp = getenv("TMPDIR");
    DC *dc;
    from_w(name, sizeof name, device);
    if (!name[0]) return NULL;
    for (c = name; *c; c++) if (!isalnum((unsigned char)*c)) *c = '_';
    dc = malloc(sizeof *dc);
    snprintf(dc->path, sizeof dc->path, "%s/nightlight-gamma-%s", tmp && *tmp ? tmp : "/tmp", name);
    return dc;
}

int DeleteDC(DC *dc) { free(dc); return 1; }

int GetDeviceGammaRamp(DC *dc, uint16_t *ramp)
{
    int i, ok;
    FILE *f = fopen(dc->path, "rb");
    if (!f)
    {
        for (i = 0; i < 768; i++) ramp[i] = (i % 256) * 257;
        return 1;
    }
    ok = fread(ramp, 2, 768, f) == 768;
    fclose(f);
    return ok;
}

int SetDeviceGammaRamp(DC *dc, const uint16_t *ramp)
{
    int ok;
    FILE *f = fopen(dc->path, "wb");
    if (!f) return 0;
    ok = fwrite(ramp, 2, 768, f) == 768;
    return fclose(f) == 0 && ok;
}
