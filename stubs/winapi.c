/* Stand-in for Windows, not part of the program: the user32, kernel32, ole32 and combase calls and
 * shell virtual-desktop COM objects the program uses. One library, so one state: the world file
 * named by STANDIN_WORLD (see stubs/world.txt), read on first use, then kept in memory. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int32_t HRESULT;
typedef intptr_t HWND;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef struct { uint32_t dwSize, cntUsage, th32ProcessID; uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID, pcPriClassBase, dwFlags; WCHAR szExeFile[260]; } PROCESSENTRY32W;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define TYPE_E_ELEMENTNOTFOUND ((HRESULT)0x8002802B)
#define SW_RESTORE 9

/* A COM object: its vtable and the index of the desktop or window it stands for. */
typedef struct { void **vtbl; int index; } Object;

static struct { RECT r; int primary; } monitors[16];
static struct { Object com; GUID id; WCHAR name[128]; } desktops[64];
static struct { int pid, parent; WCHAR exe[260]; } processes[64];
typedef struct { Object view; HWND hwnd; int pid, show, desktop; RECT r; WCHAR cls[64], title[256]; } Window;
static Window windows[128];
static int nmonitors, ndesktops, nprocesses, nwindows, current, loaded, cursor;
static void *desktop_vtbl[], *view_vtbl[];

/* World files are Latin-1. */
static void widen(WCHAR *out, const char *s, int max) {
    int n = 0;
    while (s[n] && n < max - 1)
        out[n] = (unsigned char)s[n], n++;
    out[n] = 0;
}

static int wcopy(WCHAR *dst, const WCHAR *src, int max) {
    int n = 0;
    while (src[n] && n < max - 1) { dst[n] = src[n]; n++; }
    if (max > 0) dst[n] = 0;
    return n;
}

static void parse_guid(GUID *g, const char *s) {
    memset(g, 0, sizeof *g);
    sscanf(s, "%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx", &g->a, &g->b, &g->c,
           &g->d[0], &g->d[1], &g->d[2], &g->d[3], &g->d[4], &g->d[5], &g->d[6], &g->d[7]);
}

static int guid_is(const GUID *g, const char *s) {
    GUID t;
    parse_guid(&t, s);
    return !memcmp(g, &t, sizeof t);
}

static Object *add_desktop(const char *name) {
    int i = ndesktops++;
    desktops[i].com.vtbl = desktop_vtbl;
    desktops[i].com.index = i;
    widen(desktops[i].name, name, 128);
    return &desktops[i].com;
}

static void load(void) {
    char line[1024], word[64], arg[64];
    FILE *f;
    if (loaded++)
        return;
    f = getenv("STANDIN_WORLD") ? fopen(getenv("STANDIN_WORLD"), "r") : NULL;
    while (f && fgets(line, sizeof line, f)) {
        int n = 0, w, h;
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "%63s", word) != 1 || word[0] == '#')
            continue;
        if (!strcmp(word, "monitor")) {
            RECT *r = &monitors[nmonitors].r;
            sscanf(line, "%*s %d %d %d %d %n", &r->left, &r->top, &w, &h, &n);
            r->right = r->left + w;
            r->bottom = r->top + h;
            monitors[nmonitors++].primary = n && !strcmp(line + n, "primary");
        } else if (!strcmp(word, "desktop") && sscanf(line, "%*s %63s %n", arg, &n) >= 1) {
            parse_guid(&desktops[ndesktops].id, arg);
            add_desktop(n ? line + n : "");
        } else if (!strcmp(word, "current"))
            sscanf(line, "%*s %d", &current);
        else if (!strcmp(word, "process") && sscanf(line, "%*s %63s %d %n", arg, &processes[nprocesses].parent, &n) == 2) {
            /* "self" is the process that loaded the stand-in, so a parent-process walk can start there. */
            processes[nprocesses].pid = strcmp(arg, "self") ? atoi(arg) : (int)getpid();
            widen(processes[nprocesses++].exe, line + n, 260);
        } else if (!strcmp(word, "window")) {
            Window *x = &windows[nwindows];
            long long hwnd;
            if (sscanf(line, "%*s %lli %d %63s %d %d %d %d %d %d %n", &hwnd, &x->pid, arg, &x->show, &x->desktop,
                       &x->r.left, &x->r.top, &w, &h, &n) < 9)
                continue;
            x->hwnd = (HWND)hwnd;
            x->r.right = x->r.left + w;
            x->r.bottom = x->r.top + h;
            x->view.vtbl = view_vtbl;
            x->view.index = nwindows++;
            widen(x->cls, arg, 64);
            widen(x->title, n ? line + n : "", 256);
        }
    }
    if (f)
        fclose(f);
}

static Window *find_window(HWND h) {
    load();
    for (int i = 0; i < nwindows; i++)
        if (windows[i].hwnd == h)
            return &windows[i];
    return NULL;
}

static int find_process(int pid) {
    load();
    for (int i = 0; i < nprocesses; i++)
        if (processes[i].pid == pid)
            return i;
    return -1;
}

/* user32 */
int SetProcessDpiAwarenessContext(intptr_t context) { return 1; }

int EnumDisplayMonitors(intptr_t hdc, RECT *clip, int (*proc)(intptr_t, intptr_t, RECT *, intptr_t), intptr_t data) {
    load();
    for (int i = 0; i < nmonitors; i++)
        if (!proc(i + 1, hdc, &monitors[i].r, data))
            break;
    return 1;
}

int GetMonitorInfoW(intptr_t monitor, MONITORINFOEXW *info) {
    char device[32];
    int i = (int)monitor - 1;
    load();
    if (i < 0 || i >= nmonitors)
        return 0;
    info->rcMonitor = info->rcWork = monitors[i].r;
    info->dwFlags = monitors[i].primary;
    if (info->cbSize >= sizeof *info) {
        snprintf(device, sizeof device, "\\\\.\\DISPLAY%d", i + 1);
        widen(info->szDevice, device, 32);
    }
    return 1;
}

int EnumWindows(int (*proc)(HWND, intptr_t), intptr_t data) {
    load();
    for (int i = 0; i < nwindows; i++)
        if (!proc(windows[i].hwnd, data))
            break;
    return 1;
}

int IsWindow(HWND h) { return find_window(h) != NULL; }

static int show_state(HWND h) { Window *w = find_window(h); return w ? w->show : 0; }

int IsWindowVisible(HWND h) { return show_state(h) != 0; }

int IsIconic(HWND h) { return show_state(h) == 2; }

int IsZoomed(HWND h) { return show_state(h) == 3; }

int GetClassNameW(HWND h, WCHAR *buf, int max) { Window *w = find_window(h); return w ? wcopy(buf, w->cls, max) : 0; }

int GetWindowTextW(HWND h, WCHAR *buf, int max) { Window *w = find_window(h); return w ? wcopy(buf, w->title, max) : 0; }

uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid) {
    Window *w = find_window(h);
    if (pid)
        *pid = w ? w->pid : 0;
    return w ? w->pid : 0;
}

int GetWindowRect(HWND h, RECT *r) {
    Window *w = find_window(h);
    if (w)
        *r = w->r;
    return w != NULL;
}

int ShowWindow(HWND h, int cmd) {
    Window *w = find_window(h);
    int was_visible = show_state(h) != 0;
    if (w && cmd == SW_RESTORE)
        w->show = 1;
    return was_visible;
}

int SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned flags) {
    Window *w = find_window(h);
    if (w)
        w->r = (RECT){ x, y, x + cx, y + cy };
    return w != NULL;
}

/* kernel32; a process handle is its pid. */
intptr_t OpenProcess(uint32_t access, int inherit, uint32_t pid) { return find_process((int)pid) >= 0 ? pid : 0; }

int QueryFullProcessImageNameW(intptr_t process, uint32_t flags, WCHAR *buf, uint32_t *size) {
    int i = find_process((int)process);
    if (i < 0)
        return 0;
    *size = wcopy(buf, processes[i].exe, *size);
    return 1;
}

int CloseHandle(intptr_t handle) { return 1; }

intptr_t CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid) { load(); return 1; }

int Process32NextW(intptr_t snapshot, PROCESSENTRY32W *entry) {
    if (cursor >= nprocesses)
        return 0;
    entry->th32ProcessID = processes[cursor].pid;
    entry->th32ParentProcessID = processes[cursor].parent;
    wcopy(entry->szExeFile, processes[cursor++].exe, 260);
    return 1;
}

int Process32FirstW(intptr_t snapshot, PROCESSENTRY32W *entry) {
    cursor = 0;
    return Process32NextW(snapshot, entry);
}

/* combase: an HSTRING is its length followed by the characters; NULL is the empty string. */
HRESULT WindowsCreateString(const WCHAR *s, uint32_t len, uint32_t **out) {
    *out = NULL;
    if (len) {
        *out = calloc(1, sizeof(uint32_t) + 2 * (len + 1));
        **out = len;
        memcpy(*out + 1, s, 2 * len);
    }
    return S_OK;
}

const WCHAR *WindowsGetStringRawBuffer(uint32_t *h, uint32_t *len) {
    static const WCHAR empty[1];
    if (len)
        *len = h ? *h : 0;
    return h ? (const WCHAR *)(h + 1) : empty;
}

HRESULT WindowsDeleteString(uint32_t *h) { free(h); return S_OK; }

/* COM objects; each lives for the process, so reference counts are not kept. */
static HRESULT QueryInterface(Object *self, const GUID *iid, void **out) { *out = self; return S_OK; }
static uint32_t AddRef(Object *self) { return 1; }
static uint32_t Release(Object *self) { return 1; }
static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static HRESULT Desktop_GetId(Object *self, GUID *id) { *id = desktops[self->index].id; return S_OK; }

static HRESULT Desktop_GetName(Object *self, uint32_t **name) {
    WCHAR *s = desktops[self->index].name;
    uint32_t n = 0;
    while (s[n])
        n++;
    return WindowsCreateString(s, n, name);
}

static void *desktop_vtbl[] = { QueryInterface, AddRef, Release, NotImplemented, Desktop_GetId, Desktop_GetName };
static void *view_vtbl[] = { QueryInterface, AddRef, Release };

static HRESULT Array_GetCount(Object *self, uint32_t *n) { *n = ndesktops; return S_OK; }

static HRESULT Array_GetAt(Object *self, uint32_t i, const GUID *iid, void **out) {
    *out = i < (uint32_t)ndesktops ? &desktops[i].com : NULL;
    return *out ? S_OK : E_INVALIDARG;
}

static void *array_vtbl[] = { QueryInterface, AddRef, Release, Array_GetCount, Array_GetAt };
static Object desktop_array = { array_vtbl };

static HRESULT Manager_GetCount(Object *self, int *n) { *n = ndesktops; return S_OK; }
static HRESULT Manager_MoveViewToDesktop(Object *self, Object *view, Object *desktop) { windows[view->index].desktop = desktop->index; return S_OK; }
static HRESULT Manager_GetCurrentDesktop(Object *self, Object **out) { *out = &desktops[current].com; return S_OK; }
static HRESULT Manager_GetDesktops(Object *self, Object **out) { *out = &desktop_array; return S_OK; }
static HRESULT Manager_SwitchDesktop(Object *self, Object *desktop) { current = desktop->index; return S_OK; }

/* A new desktop's id is built from its index, so runs repeat. */
static HRESULT Manager_CreateDesktop(Object *self, Object **out) {
    desktops[ndesktops].id.a = ndesktops + 1;
    *out = add_desktop("");
    return S_OK;
}

static HRESULT Manager_FindDesktop(Object *self, const GUID *id, Object **out) {
    *out = NULL;
    for (int i = 0; i < ndesktops; i++)
        if (!memcmp(&desktops[i].id, id, sizeof *id))
            *out = &desktops[i].com;
    return *out ? S_OK : TYPE_E_ELEMENTNOTFOUND;
}

static HRESULT Manager_SetDesktopName(Object *self, Object *desktop, uint32_t *name) {
    wcopy(desktops[desktop->index].name, WindowsGetStringRawBuffer(name, NULL), 128);
    return S_OK;
}

static void *manager_vtbl[] = { QueryInterface, AddRef, Release, Manager_GetCount, Manager_MoveViewToDesktop,
    NotImplemented, Manager_GetCurrentDesktop, Manager_GetDesktops, NotImplemented, Manager_SwitchDesktop,
    NotImplemented, Manager_CreateDesktop, NotImplemented, NotImplemented, Manager_FindDesktop,
    NotImplemented, Manager_SetDesktopName };
static Object manager = { manager_vtbl };

static HRESULT Views_GetViewForHwnd(Object *self, HWND h, Object **out) {
    Window *w = find_window(h);
    *out = w ? &w->view : NULL;
    return w ? S_OK : TYPE_E_ELEMENTNOTFOUND;
}

static void *views_vtbl[] = { QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented, Views_GetViewForHwnd };
static Object views = { views_vtbl };

static HRESULT Shell_QueryService(Object *self, const GUID *service, const GUID *iid, void **out) {
    const char *collection = "1841C6D7-4F9D-42C0-AF41-8747538F10E5";
    *out = NULL;
    if (guid_is(service, "C5E0CDCA-7B6E-41B2-9FC4-D93975CC467B") && guid_is(iid, "53F5CA0B-158F-4124-900C-057158060B27"))
        *out = &manager;
    else if (guid_is(service, collection) && guid_is(iid, collection))
        *out = &views;
    return *out ? S_OK : E_NOINTERFACE;
}

static void *shell_vtbl[] = { QueryInterface, AddRef, Release, Shell_QueryService };
static Object shell = { shell_vtbl };

static HRESULT Public_GetWindowDesktopId(Object *self, HWND h, GUID *id) {
    Window *w = find_window(h);
    if (!w)
        return E_INVALIDARG;
    *id = desktops[w->desktop].id;
    return S_OK;
}

static void *public_vtbl[] = { QueryInterface, AddRef, Release, NotImplemented, Public_GetWindowDesktopId };
static Object public_manager = { public_vtbl };

/* ole32 */
HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out) {
    load();
    *out = NULL;
    if (guid_is(clsid, "C2F03A33-21F5-47FA-B4BB-156362A2F239"))
        *out = &shell;
    else if (guid_is(clsid, "AA509086-5CA9-4C25-8F95-589D3C07B48A"))
        *out = &public_manager;
    return *out ? S_OK : REGDB_E_CLASSNOTREG;
}
