/* Stand-in for Windows' user32.dll, used under Mono on Linux (Mono resolves "user32.dll" to
 * libuser32.so and "User32" to its symlink libUser32.so). A window table that mirrors Windows for
 * the functions the add-in and its host call: classes with their window procedures, windows with
 * class, text, styles, parent or owner, control id and position, focus and foreground, layered
 * attributes, WinEvent hooks raised synchronously, and a queue of posted messages that the host
 * delivers with StubDispatchPosted. Handles are 0x70000000 + n, never reused. Everything runs on the
 * calling thread; no lock is held while a window procedure or hook runs, so those may create,
 * destroy, show or unhook freely. LoadStringW reads the string tables kernel32 loads. */
#define _GNU_SOURCE
#include "standin.h"

#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef LRESULT (*WNDPROC)(HWND, UINT, WPARAM, LPARAM);
typedef BOOL (*WNDENUMPROC)(HWND, LPARAM);
typedef void (*WINEVENTPROC)(HWINEVENTHOOK, DWORD, HWND, LONG, LONG, DWORD, DWORD);

typedef struct {
    UINT style;
    WNDPROC lpfnWndProc;
    int cbClsExtra, cbWndExtra;
    HINSTANCE hInstance;
    HANDLE hIcon, hCursor, hbrBackground;
    LPCWSTR lpszMenuName, lpszClassName;
} WNDCLASSW;
typedef struct { LONG x, y; } POINT;
typedef struct { LONG left, top, right, bottom; } RECT;

#define WS_POPUP 0x80000000u
#define WS_CHILD 0x40000000u
#define WS_VISIBLE 0x10000000u
#define WS_EX_LAYERED 0x00080000u
#define WM_DESTROY 0x0002
#define WM_MOVE 0x0003
#define WM_SIZE 0x0005
#define WM_SETTEXT 0x000C
#define WM_GETTEXT 0x000D
#define WM_GETTEXTLENGTH 0x000E
#define WM_SHOWWINDOW 0x0018
#define WM_NCDESTROY 0x0082
#define SIZE_RESTORED 0
#define GWL_ID (-12)
#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define SWP_NOSIZE 0x1
#define SWP_NOMOVE 0x2
#define SWP_NOZORDER 0x4
#define SWP_NOACTIVATE 0x10
#define SW_HIDE 0
#define GW_HWNDNEXT 2
#define GW_OWNER 4
#define GW_CHILD 5
#define LWA_COLORKEY 1
#define LWA_ALPHA 2
#define EVENT_OBJECT_CREATE 0x8000
#define EVENT_OBJECT_DESTROY 0x8001
#define EVENT_OBJECT_SHOW 0x8002
#define EVENT_OBJECT_HIDE 0x8003
#define EVENT_OBJECT_FOCUS 0x8005
#define OBJID_WINDOW 0
#define OBJID_CLIENT (-4)
#define CHILDID_SELF 0
#define WINEVENT_SKIPOWNTHREAD 1
#define WINEVENT_SKIPOWNPROCESS 2
#define WINEVENT_INCONTEXT 4
#define CW_USEDEFAULT ((int)0x80000000)

#define HANDLE_BASE 0x70000000u
#define DESKTOP ((HWND)(uintptr_t)HANDLE_BASE) /* what GetDesktopWindow would answer */
#define HOOK_BASE 0x7F000000u
#define ATOM_BASE 0xC000u

typedef struct {
    WCHAR *cls, *text;
    DWORD style, exstyle;
    LONG_PTR id;
    uint32_t parent, owner; /* window indices; 0 is the desktop / no owner */
    int x, y, w, h;         /* relative to the parent's client area, the screen for top level */
    WNDPROC proc;
    int destroying;
    int layered; /* SetLayeredWindowAttributes was called since WS_EX_LAYERED was set */
    COLORREF key;
    BYTE alpha;
    DWORD lwa;
} Win;

typedef struct {
    WCHAR *name;
    WNDPROC proc;
} Class;

typedef struct {
    DWORD min, max, pid, tid, flags, owner_tid;
    WINEVENTPROC proc;
    int live;
} Hook;

typedef struct Posted {
    struct Posted *next;
    HWND hwnd;
    UINT msg;
    WPARAM wp;
    LPARAM lp;
} Posted;

static pthread_mutex_t mtx = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
#define LOCK() pthread_mutex_lock(&mtx)
#define UNLOCK() pthread_mutex_unlock(&mtx)

static Win **wins; /* wins[n] is handle HANDLE_BASE + n; slot 0 stays empty */
static uint32_t nwins = 1, capwins;
static Class *classes;
static uint32_t nclasses;
static Hook *hooks;
static uint32_t nhooks;
static Posted *qhead, *qtail;
static uint32_t focus, foreground;

/* ---- helpers (call with the lock held unless said otherwise) ---- */

static uint32_t idx(HWND h)
{
    uintptr_t v = (uintptr_t)h;
    if (v <= HANDLE_BASE || v - HANDLE_BASE >= nwins || !wins[v - HANDLE_BASE])
        return 0;
    return (uint32_t)(v - HANDLE_BASE);
}

static HWND hwnd(uint32_t i)
{
    return i ? (HWND)(uintptr_t)(HANDLE_BASE + i) : NULL;
}

static int is_desktop(HWND h)
{
    return h == NULL || h == DESKTOP;
}

static uint32_t root(uint32_t i)
{
    while (wins[i]->parent)
        i = wins[i]->parent;
    return i;
}

static void origin(uint32_t i, LONG *x, LONG *y)
{
    *x = *y = 0;
    for (; i; i = wins[i]->parent) {
        *x += wins[i]->x;
        *y += wins[i]->y;
    }
}

static WCHAR *u16dup(LPCWSTR s)
{
    size_t n = u16len(s);
    WCHAR *d = malloc((n + 1) * sizeof(WCHAR));
    if (d) {
        if (n)
            memcpy(d, s, n * sizeof(WCHAR));
        d[n] = 0;
    }
    return d;
}

static int is_atom(LPCWSTR s)
{
    return (uintptr_t)s < 0x10000;
}

/* The registered class named by a name or an atom, or NULL. */
static Class *find_class(LPCWSTR name)
{
    if (is_atom(name)) {
        uintptr_t a = (uintptr_t)name;
        return a >= ATOM_BASE && a - ATOM_BASE < nclasses ? &classes[a - ATOM_BASE] : NULL;
    }
    for (uint32_t i = 0; i < nclasses; i++)
        if (u16ieq(classes[i].name, name))
            return &classes[i];
    return NULL;
}

/* Handles of the windows whose parent is `parent` (0: top level), in creation order. */
static HWND *list_children(uint32_t parent, uint32_t *n)
{
    HWND *list = malloc(sizeof(HWND) * (nwins ? nwins : 1));
    *n = 0;
    if (list)
        for (uint32_t i = 1; i < nwins; i++)
            if (wins[i] && wins[i]->parent == parent)
                list[(*n)++] = hwnd(i);
    return list;
}

static DWORD thread_id(void)
{
    return (DWORD)syscall(SYS_gettid);
}

static DWORD tick_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (DWORD)((uint64_t)ts.tv_sec * 1000u + (uint64_t)ts.tv_nsec / 1000000u);
}

static int valid(HWND h)
{
    LOCK();
    int ok = idx(h) != 0;
    UNLOCK();
    return ok;
}

/* Calls the hooks whose range holds the event (without the lock; a hook unhooked meanwhile is
 * skipped, one hooked meanwhile waits for the next event). */
static void raise_event(DWORD event, HWND h, LONG object)
{
    DWORD tid = thread_id(), pid = (DWORD)getpid(), time = tick_ms();
    LOCK();
    uint32_t n = 0, *picked = malloc(sizeof(uint32_t) * (nhooks ? nhooks : 1));
    for (uint32_t i = 0; picked && i < nhooks; i++) {
        Hook *k = &hooks[i];
        if (!k->live || event < k->min || event > k->max || (k->pid && k->pid != pid) ||
            (k->tid && k->tid != tid) || (k->flags & WINEVENT_SKIPOWNPROCESS) ||
            ((k->flags & WINEVENT_SKIPOWNTHREAD) && k->owner_tid == tid))
            continue;
        picked[n++] = i;
    }
    UNLOCK();
    for (uint32_t j = 0; j < n; j++) {
        LOCK();
        Hook k = hooks[picked[j]];
        UNLOCK();
        if (k.live)
            k.proc((HWINEVENTHOOK)(uintptr_t)(HOOK_BASE + 1 + picked[j]), event, h, object,
                   CHILDID_SELF, tid, time);
    }
    free(picked);
}

/* ---- messages ---- */

EXPORT LRESULT DefWindowProcW(HWND h, UINT msg, WPARAM wp, LPARAM lp)
{
    LOCK();
    uint32_t i = idx(h);
    LRESULT r = 0;
    if (!i) {
        UNLOCK();
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return 0;
    }
    Win *w = wins[i];
    switch (msg) {
    case WM_SETTEXT: {
        WCHAR *text = u16dup((LPCWSTR)lp);
        if (text) {
            free(w->text);
            w->text = text;
            r = TRUE;
        }
        break;
    }
    case WM_GETTEXT: {
        WCHAR *buf = (WCHAR *)lp;
        if (buf && wp > 0) {
            size_t n = u16len(w->text);
            if (n > wp - 1)
                n = wp - 1;
            memcpy(buf, w->text, n * sizeof(WCHAR));
            buf[n] = 0;
            r = (LRESULT)n;
        }
        break;
    }
    case WM_GETTEXTLENGTH:
        r = (LRESULT)u16len(w->text);
        break;
    }
    UNLOCK();
    return r;
}

EXPORT LRESULT SendMessageW(HWND h, UINT msg, WPARAM wp, LPARAM lp)
{
    LOCK();
    uint32_t i = idx(h);
    WNDPROC proc = i ? wins[i]->proc : NULL;
    UNLOCK();
    if (!i) {
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return 0;
    }
    return proc ? proc(h, msg, wp, lp) : DefWindowProcW(h, msg, wp, lp);
}

EXPORT BOOL PostMessageW(HWND h, UINT msg, WPARAM wp, LPARAM lp)
{
    Posted *p = malloc(sizeof(Posted));
    if (!p) {
        SetLastError(ERROR_NOT_ENOUGH_MEMORY);
        return FALSE;
    }
    *p = (Posted){NULL, h, msg, wp, lp};
    LOCK();
    if (!idx(h)) {
        UNLOCK();
        free(p);
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return FALSE;
    }
    if (qtail)
        qtail->next = p;
    else
        qhead = p;
    qtail = p;
    UNLOCK();
    return TRUE;
}

/* Not a Windows export: the host's message pump for posted messages. Delivers every queued
 * message (also those posted while delivering) through SendMessageW, oldest first. */
EXPORT int StubDispatchPosted(void)
{
    int delivered = 0;
    for (;;) {
        LOCK();
        Posted *p = qhead;
        if (p && !(qhead = p->next))
            qtail = NULL;
        int live = p && idx(p->hwnd);
        UNLOCK();
        if (!p)
            return delivered;
        if (live) {
            SendMessageW(p->hwnd, p->msg, p->wp, p->lp);
            delivered++;
        }
        free(p);
    }
}

/* ---- classes and windows ---- */

EXPORT ATOM RegisterClassW(const WNDCLASSW *wc)
{
    if (!wc || is_atom(wc->lpszClassName) || !wc->lpszClassName[0]) {
        SetLastError(ERROR_INVALID_PARAMETER);
        return 0;
    }
    LOCK();
    if (find_class(wc->lpszClassName)) {
        UNLOCK();
        SetLastError(ERROR_CLASS_ALREADY_EXISTS);
        return 0;
    }
    Class *grown = nclasses < 0x3FFF ? realloc(classes, (nclasses + 1) * sizeof(Class)) : NULL;
    WCHAR *name = grown ? u16dup(wc->lpszClassName) : NULL;
    if (grown)
        classes = grown;
    if (!name) {
        UNLOCK();
        SetLastError(ERROR_NOT_ENOUGH_MEMORY);
        return 0;
    }
    classes[nclasses] = (Class){name, wc->lpfnWndProc};
    ATOM atom = (ATOM)(ATOM_BASE + nclasses++);
    UNLOCK();
    return atom;
}

/* hMenu is the control id of a child window. A class that was never registered (a system class
 * such as "#32770" here) gets no procedure: its messages go to DefWindowProcW. */
EXPORT HWND CreateWindowExW(DWORD exstyle, LPCWSTR cls, LPCWSTR text, DWORD style, int x, int y,
                            int w, int h, HWND parent, HMENU menu, HINSTANCE inst, void *param)
{
    (void)inst;
    (void)param;
    LOCK();
    Class *c = cls ? find_class(cls) : NULL;
    if (!cls || (is_atom(cls) && !c)) {
        UNLOCK();
        SetLastError(ERROR_CANNOT_FIND_WND_CLASS);
        return NULL;
    }
    uint32_t p = is_desktop(parent) ? 0 : idx(parent);
    if ((style & WS_CHILD) && is_desktop(parent)) {
        UNLOCK();
        SetLastError(ERROR_TLW_WITH_WSCHILD);
        return NULL;
    }
    if (!is_desktop(parent) && !p) {
        UNLOCK();
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return NULL;
    }
    if (nwins >= capwins) {
        Win **grown = realloc(wins, sizeof(Win *) * (capwins ? capwins * 2 : 64));
        if (grown) {
            wins = grown;
            capwins = capwins ? capwins * 2 : 64;
        }
    }
    Win *win = nwins < capwins && nwins < 0x0F000000u ? calloc(1, sizeof(Win)) : NULL;
    if (win) {
        win->cls = u16dup(c ? c->name : cls);
        win->text = u16dup(text);
    }
    if (!win || !win->cls || !win->text) {
        if (win) {
            free(win->cls);
            free(win->text);
            free(win);
        }
        UNLOCK();
        SetLastError(ERROR_NOT_ENOUGH_MEMORY);
        return NULL;
    }
    win->style = style & ~WS_VISIBLE; /* shown after creation, as Windows does */
    win->exstyle = exstyle;
    win->id = (LONG_PTR)menu;
    win->parent = (style & WS_CHILD) ? p : 0;
    win->owner = (style & WS_CHILD) || !p ? 0 : root(p);
    win->x = x == CW_USEDEFAULT ? 0 : x;
    win->y = x == CW_USEDEFAULT ? 0 : y;
    win->w = w == CW_USEDEFAULT || w < 0 ? 0 : w;
    win->h = w == CW_USEDEFAULT || h < 0 ? 0 : h;
    win->proc = c ? c->proc : NULL;
    uint32_t n = nwins++;
    wins[n] = win;
    HWND handle = hwnd(n);
    UNLOCK();
    raise_event(EVENT_OBJECT_CREATE, handle, OBJID_WINDOW);
    if (style & WS_VISIBLE) {
        LOCK();
        uint32_t i = idx(handle);
        if (i)
            wins[i]->style |= WS_VISIBLE;
        UNLOCK();
        if (i)
            raise_event(EVENT_OBJECT_SHOW, handle, OBJID_WINDOW);
    }
    return handle;
}

EXPORT BOOL IsWindow(HWND h)
{
    return valid(h);
}

EXPORT HWND SetFocus(HWND h)
{
    LOCK();
    HWND prev = hwnd(focus);
    uint32_t i = idx(h);
    if (h && !i) {
        UNLOCK();
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return NULL;
    }
    int changed = focus != i;
    focus = i;
    if (i)
        foreground = root(i); /* focusing a window activates its top-level window */
    UNLOCK();
    if (changed && i)
        raise_event(EVENT_OBJECT_FOCUS, h, OBJID_CLIENT);
    return prev;
}

EXPORT HWND GetFocus(void)
{
    LOCK();
    HWND h = hwnd(focus);
    UNLOCK();
    return h;
}

/* Shows or hides; returns whether the window was visible before. Hiding the window that holds
 * the focus (or a parent of it) hands the focus to the parent, as Windows does. */
static BOOL show(HWND h, int visible, int send_showwindow)
{
    LOCK();
    uint32_t i = idx(h);
    int was = i && (wins[i]->style & WS_VISIBLE);
    UNLOCK();
    if (!i) {
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return FALSE;
    }
    if (!was == !visible)
        return was;
    if (send_showwindow)
        SendMessageW(h, WM_SHOWWINDOW, (WPARAM)(visible != 0), 0);
    LOCK();
    if (!(i = idx(h))) {
        UNLOCK();
        return was;
    }
    if (visible)
        wins[i]->style |= WS_VISIBLE;
    else
        wins[i]->style &= ~WS_VISIBLE;
    int focus_inside = 0;
    for (uint32_t f = focus; !visible && f && !focus_inside; f = wins[f]->parent)
        focus_inside = f == i;
    HWND parent = hwnd(wins[i]->parent);
    UNLOCK();
    raise_event(visible ? EVENT_OBJECT_SHOW : EVENT_OBJECT_HIDE, h, OBJID_WINDOW);
    if (focus_inside)
        SetFocus(parent);
    return was;
}

EXPORT BOOL ShowWindow(HWND h, int cmd)
{
    return show(h, cmd != SW_HIDE, 1);
}

/* Destroy, first pass: EVENT_OBJECT_DESTROY and WM_DESTROY to the window, then to its children. */
static void send_destroy(HWND h)
{
    LOCK();
    uint32_t i = idx(h);
    if (i)
        wins[i]->destroying = 1;
    UNLOCK();
    if (!i)
        return;
    raise_event(EVENT_OBJECT_DESTROY, h, OBJID_WINDOW);
    SendMessageW(h, WM_DESTROY, 0, 0);
    LOCK();
    uint32_t n = 0;
    HWND *kids = (i = idx(h)) ? list_children(i, &n) : NULL;
    UNLOCK();
    for (uint32_t k = 0; k < n; k++) {
        LOCK();
        uint32_t c = idx(kids[k]);
        int still = c && wins[c]->parent == i && !wins[c]->destroying;
        UNLOCK();
        if (still)
            send_destroy(kids[k]);
    }
    free(kids);
}

/* Destroy, second pass: children go first, then WM_NCDESTROY and the window leaves the table. */
static void free_window(HWND h)
{
    for (;;) {
        LOCK();
        uint32_t i = idx(h), c = 0;
        for (uint32_t k = 1; i && k < nwins && !c; k++)
            if (wins[k] && wins[k]->parent == i)
                c = k;
        int fresh = c && !wins[c]->destroying;
        UNLOCK();
        if (!c)
            break;
        if (fresh)
            send_destroy(hwnd(c));
        free_window(hwnd(c));
    }
    SendMessageW(h, WM_NCDESTROY, 0, 0);
    LOCK();
    uint32_t i = idx(h);
    if (i) {
        Win *w = wins[i];
        wins[i] = NULL;
        for (Posted **p = &qhead; *p;) {
            if ((*p)->hwnd == h) {
                Posted *gone = *p;
                *p = gone->next;
                free(gone);
            } else {
                p = &(*p)->next;
            }
        }
        qtail = NULL;
        for (Posted *p = qhead; p; p = p->next)
            qtail = p;
        if (focus == i)
            focus = 0;
        if (foreground == i)
            foreground = 0;
        for (uint32_t k = 1; k < nwins; k++)
            if (wins[k] && wins[k]->owner == i)
                wins[k]->owner = 0;
        free(w->cls);
        free(w->text);
        free(w);
    }
    UNLOCK();
}

EXPORT BOOL DestroyWindow(HWND h)
{
    LOCK();
    uint32_t i = idx(h);
    int destroying = i && wins[i]->destroying;
    int child = i && (wins[i]->style & WS_CHILD);
    UNLOCK();
    if (!i) {
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return FALSE;
    }
    if (destroying)
        return TRUE;
    show(h, 0, child); /* only a child gets WM_SHOWWINDOW here */
    while (!child) { /* owned windows go first */
        LOCK();
        uint32_t owned = 0;
        for (uint32_t k = 1; (i = idx(h)) && k < nwins && !owned; k++)
            if (wins[k] && wins[k]->owner == i && !wins[k]->destroying)
                owned = k;
        UNLOCK();
        if (!owned)
            break;
        DestroyWindow(hwnd(owned));
    }
    if (!valid(h))
        return TRUE;
    send_destroy(h);
    if (valid(h))
        free_window(h);
    return TRUE;
}

/* ---- lookups ---- */

static BOOL enum_tree(uint32_t parent, WNDENUMPROC proc, LPARAM lp, int deep)
{
    LOCK();
    uint32_t n = 0;
    HWND *list = list_children(parent, &n);
    UNLOCK();
    BOOL go = TRUE;
    for (uint32_t k = 0; go && k < n; k++) {
        if (!valid(list[k]))
            continue;
        go = proc(list[k], lp) != 0;
        if (go && deep) {
            LOCK();
            uint32_t c = idx(list[k]);
            UNLOCK();
            if (c)
                go = enum_tree(c, proc, lp, deep);
        }
    }
    free(list);
    return go;
}

/* Descendants through the parent links (WS_CHILD windows, not owned popups), depth-first in
 * creation order; with no parent, the top-level windows as EnumWindows. */
EXPORT BOOL EnumChildWindows(HWND parent, WNDENUMPROC proc, LPARAM lp)
{
    if (!proc) {
        SetLastError(ERROR_INVALID_PARAMETER);
        return FALSE;
    }
    if (is_desktop(parent))
        return enum_tree(0, proc, lp, 0);
    LOCK();
    uint32_t p = idx(parent);
    UNLOCK();
    if (!p) {
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return FALSE;
    }
    return enum_tree(p, proc, lp, 1);
}

EXPORT HWND FindWindowExW(HWND parent, HWND after, LPCWSTR cls, LPCWSTR title)
{
    LOCK();
    uint32_t p = is_desktop(parent) ? 0 : idx(parent), start = 1, found = 0;
    if (!is_desktop(parent) && !p) {
        UNLOCK();
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return NULL;
    }
    if (after) {
        uint32_t a = idx(after);
        if (!a || wins[a]->parent != p) {
            UNLOCK();
            SetLastError(ERROR_INVALID_WINDOW_HANDLE);
            return NULL;
        }
        start = a + 1;
    }
    Class *c = cls && is_atom(cls) ? find_class(cls) : NULL;
    if (!cls || !is_atom(cls) || c) {
        for (uint32_t i = start; i < nwins && !found; i++) {
            Win *w = wins[i];
            if (w && w->parent == p && (!cls || u16ieq(w->cls, c ? c->name : cls)) &&
                (!title || u16ieq(w->text, title)))
                found = i;
        }
    }
    UNLOCK();
    return hwnd(found);
}

EXPORT HWND FindWindowW(LPCWSTR cls, LPCWSTR title)
{
    return FindWindowExW(NULL, NULL, cls, title);
}

EXPORT int GetClassNameW(HWND h, LPWSTR buf, int max)
{
    LOCK();
    uint32_t i = idx(h);
    size_t n = 0;
    if (i && buf && max > 0) {
        n = u16len(wins[i]->cls);
        if (n > (size_t)max - 1)
            n = (size_t)max - 1;
        memcpy(buf, wins[i]->cls, n * sizeof(WCHAR));
        buf[n] = 0;
    }
    UNLOCK();
    if (!i)
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
    else if (!buf || max <= 0)
        SetLastError(ERROR_INVALID_PARAMETER);
    return (int)n;
}

static LONG_PTR get_long(HWND h, int index)
{
    LOCK();
    uint32_t i = idx(h);
    LONG_PTR v = 0;
    DWORD err = i ? 0 : ERROR_INVALID_WINDOW_HANDLE;
    if (i) {
        switch (index) {
        case GWL_STYLE: v = (LONG_PTR)wins[i]->style; break;
        case GWL_EXSTYLE: v = (LONG_PTR)wins[i]->exstyle; break;
        case GWL_ID: v = wins[i]->id; break;
        default: err = ERROR_INVALID_INDEX;
        }
    }
    UNLOCK();
    if (err)
        SetLastError(err);
    return v;
}

/* Returns the previous value. Clearing WS_EX_LAYERED drops the layered attributes. */
static LONG_PTR set_long(HWND h, int index, LONG_PTR value)
{
    LOCK();
    uint32_t i = idx(h);
    LONG_PTR old = 0;
    DWORD err = i ? 0 : ERROR_INVALID_WINDOW_HANDLE;
    if (i) {
        Win *w = wins[i];
        switch (index) {
        case GWL_STYLE:
            old = (LONG_PTR)w->style;
            w->style = (DWORD)value;
            break;
        case GWL_EXSTYLE:
            old = (LONG_PTR)w->exstyle;
            w->exstyle = (DWORD)value;
            if (!(w->exstyle & WS_EX_LAYERED))
                w->layered = 0;
            break;
        case GWL_ID:
            old = w->id;
            w->id = value;
            break;
        default: err = ERROR_INVALID_INDEX;
        }
    }
    UNLOCK();
    if (err)
        SetLastError(err);
    return old;
}

EXPORT int GetDlgCtrlID(HWND h)
{
    return (int)get_long(h, GWL_ID);
}

EXPORT LONG GetWindowLongW(HWND h, int index)
{
    return (LONG)get_long(h, index);
}

EXPORT LONG SetWindowLongW(HWND h, int index, LONG value)
{
    return (LONG)set_long(h, index, value);
}

EXPORT LONG_PTR GetWindowLongPtrW(HWND h, int index)
{
    return get_long(h, index);
}

EXPORT LONG_PTR SetWindowLongPtrW(HWND h, int index, LONG_PTR value)
{
    return set_long(h, index, value);
}

/* WS_VISIBLE on the window and on every parent. */
EXPORT BOOL IsWindowVisible(HWND h)
{
    LOCK();
    uint32_t i = idx(h);
    BOOL v = i != 0;
    for (; i && v; i = wins[i]->parent)
        v = (wins[i]->style & WS_VISIBLE) != 0;
    UNLOCK();
    return v;
}

/* ---- text (through the window's procedure, as for a window of the calling process) ---- */

EXPORT int GetWindowTextW(HWND h, LPWSTR buf, int max)
{
    if (!valid(h)) {
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return 0;
    }
    if (!buf || max <= 0)
        return 0;
    buf[0] = 0;
    return (int)SendMessageW(h, WM_GETTEXT, (WPARAM)max, (LPARAM)buf);
}

EXPORT int GetWindowTextLengthW(HWND h)
{
    if (!valid(h)) {
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return 0;
    }
    return (int)SendMessageW(h, WM_GETTEXTLENGTH, 0, 0);
}

EXPORT BOOL SetWindowTextW(HWND h, LPCWSTR text)
{
    if (!valid(h)) {
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return FALSE;
    }
    return SendMessageW(h, WM_SETTEXT, 0, (LPARAM)text) != 0;
}

/* ---- geometry (no frame: the client area is the whole window) ---- */

EXPORT BOOL GetWindowRect(HWND h, RECT *r)
{
    LOCK();
    uint32_t i = idx(h);
    if (i && r) {
        origin(i, &r->left, &r->top);
        r->right = r->left + wins[i]->w;
        r->bottom = r->top + wins[i]->h;
    }
    UNLOCK();
    if (!i || !r)
        SetLastError(i ? ERROR_INVALID_PARAMETER : ERROR_INVALID_WINDOW_HANDLE);
    return i && r;
}

EXPORT BOOL GetClientRect(HWND h, RECT *r)
{
    LOCK();
    uint32_t i = idx(h);
    if (i && r)
        *r = (RECT){0, 0, wins[i]->w, wins[i]->h};
    UNLOCK();
    if (!i || !r)
        SetLastError(i ? ERROR_INVALID_PARAMETER : ERROR_INVALID_WINDOW_HANDLE);
    return i && r;
}

static BOOL map_point(HWND h, POINT *pt, int sign)
{
    LOCK();
    uint32_t i = idx(h);
    if (i && pt) {
        LONG x, y;
        origin(i, &x, &y);
        pt->x += sign * x;
        pt->y += sign * y;
    }
    UNLOCK();
    if (!i || !pt)
        SetLastError(i ? ERROR_INVALID_PARAMETER : ERROR_INVALID_WINDOW_HANDLE);
    return i && pt;
}

EXPORT BOOL ScreenToClient(HWND h, POINT *pt)
{
    return map_point(h, pt, -1);
}

EXPORT BOOL ClientToScreen(HWND h, POINT *pt)
{
    return map_point(h, pt, 1);
}

static LPARAM make_lparam(int lo, int hi)
{
    return (LPARAM)(DWORD)((uint16_t)lo | ((DWORD)(uint16_t)hi << 16));
}

/* The z-order is the creation order here, so insertAfter changes nothing. */
EXPORT BOOL SetWindowPos(HWND h, HWND insertAfter, int x, int y, int cx, int cy, UINT flags)
{
    (void)insertAfter;
    LOCK();
    uint32_t i = idx(h);
    int moved = 0, sized = 0, nx = 0, ny = 0, nw = 0, nh = 0;
    if (i) {
        Win *w = wins[i];
        nx = (flags & SWP_NOMOVE) ? w->x : x;
        ny = (flags & SWP_NOMOVE) ? w->y : y;
        nw = (flags & SWP_NOSIZE) ? w->w : cx < 0 ? 0 : cx;
        nh = (flags & SWP_NOSIZE) ? w->h : cy < 0 ? 0 : cy;
        moved = nx != w->x || ny != w->y;
        sized = nw != w->w || nh != w->h;
        w->x = nx;
        w->y = ny;
        w->w = nw;
        w->h = nh;
    }
    UNLOCK();
    if (!i) {
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
        return FALSE;
    }
    if (moved)
        SendMessageW(h, WM_MOVE, 0, make_lparam(nx, ny));
    if (sized)
        SendMessageW(h, WM_SIZE, SIZE_RESTORED, make_lparam(nw, nh));
    return TRUE;
}

EXPORT BOOL MoveWindow(HWND h, int x, int y, int w, int hgt, BOOL repaint)
{
    (void)repaint;
    return SetWindowPos(h, NULL, x, y, w, hgt, SWP_NOZORDER | SWP_NOACTIVATE);
}

/* ---- layered windows ---- */

EXPORT BOOL SetLayeredWindowAttributes(HWND h, COLORREF key, BYTE alpha, DWORD flags)
{
    LOCK();
    uint32_t i = idx(h);
    DWORD err = !i ? ERROR_INVALID_WINDOW_HANDLE
              : !(wins[i]->exstyle & WS_EX_LAYERED) || (flags & ~(DWORD)(LWA_COLORKEY | LWA_ALPHA))
                  ? ERROR_INVALID_PARAMETER
                  : 0;
    if (!err) {
        wins[i]->layered = 1;
        wins[i]->key = key;
        wins[i]->alpha = alpha;
        wins[i]->lwa = flags;
    }
    UNLOCK();
    if (err)
        SetLastError(err);
    return !err;
}

EXPORT BOOL GetLayeredWindowAttributes(HWND h, COLORREF *key, BYTE *alpha, DWORD *flags)
{
    LOCK();
    uint32_t i = idx(h);
    DWORD err = !i ? ERROR_INVALID_WINDOW_HANDLE
              : !(wins[i]->exstyle & WS_EX_LAYERED) || !wins[i]->layered ? ERROR_INVALID_PARAMETER
                                                                          : 0;
    if (!err) {
        if (key)
            *key = wins[i]->key;
        if (alpha)
            *alpha = wins[i]->alpha;
        if (flags)
            *flags = wins[i]->lwa;
    }
    UNLOCK();
    if (err)
        SetLastError(err);
    return !err;
}

/* ---- relations ---- */

EXPORT BOOL SetForegroundWindow(HWND h)
{
    LOCK();
    uint32_t i = idx(h);
    if (i)
        foreground = root(i);
    UNLOCK();
    if (!i)
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
    return i != 0;
}

EXPORT HWND GetForegroundWindow(void)
{
    LOCK();
    HWND h = hwnd(foreground);
    UNLOCK();
    return h;
}

/* Returns the previous parent, the desktop (0x70000000) for a top-level window. */
EXPORT HWND SetParent(HWND child, HWND parent)
{
    LOCK();
    uint32_t c = idx(child), p = is_desktop(parent) ? 0 : idx(parent);
    DWORD err = !c || (!is_desktop(parent) && !p) ? ERROR_INVALID_WINDOW_HANDLE : 0;
    for (uint32_t a = p; !err && a; a = wins[a]->parent)
        if (a == c)
            err = ERROR_INVALID_PARAMETER;
    uint32_t old = 0;
    if (!err) {
        old = wins[c]->parent;
        wins[c]->parent = p;
    }
    UNLOCK();
    if (err) {
        SetLastError(err);
        return NULL;
    }
    return old ? hwnd(old) : DESKTOP;
}

/* The parent of a child window, the owner of a popup, otherwise NULL. */
EXPORT HWND GetParent(HWND h)
{
    LOCK();
    uint32_t i = idx(h), r = 0;
    if (i && (wins[i]->style & WS_POPUP))
        r = wins[i]->owner;
    else if (i && (wins[i]->style & WS_CHILD))
        r = wins[i]->parent;
    UNLOCK();
    if (!i)
        SetLastError(ERROR_INVALID_WINDOW_HANDLE);
    return hwnd(r);
}

EXPORT HWND GetWindow(HWND h, UINT cmd)
{
    LOCK();
    uint32_t i = idx(h), r = 0;
    DWORD err = i ? 0 : ERROR_INVALID_WINDOW_HANDLE;
    if (i) {
        switch (cmd) {
        case GW_HWNDNEXT:
            for (uint32_t k = i + 1; k < nwins && !r; k++)
                if (wins[k] && wins[k]->parent == wins[i]->parent)
                    r = k;
            break;
        case GW_OWNER: r = wins[i]->owner; break;
        case GW_CHILD:
            for (uint32_t k = 1; k < nwins && !r; k++)
                if (wins[k] && wins[k]->parent == i)
                    r = k;
            break;
        default: err = ERROR_INVALID_PARAMETER;
        }
    }
    UNLOCK();
    if (err)
        SetLastError(err);
    return hwnd(r);
}

/* ---- WinEvent hooks ---- */

EXPORT HWINEVENTHOOK SetWinEventHook(DWORD min, DWORD max, HMODULE mod, WINEVENTPROC proc,
                                     DWORD pid, DWORD tid, DWORD flags)
{
    DWORD err = min > max ? ERROR_INVALID_HOOK_FILTER
              : !proc     ? ERROR_INVALID_FILTER_PROC
              : (flags & WINEVENT_INCONTEXT) && !mod ? ERROR_HOOK_NEEDS_HMOD
                                                     : 0;
    LOCK();
    Hook *grown = err ? NULL : realloc(hooks, (nhooks + 1) * sizeof(Hook));
    if (!err && !grown)
        err = ERROR_NOT_ENOUGH_MEMORY;
    uint32_t n = 0;
    if (!err) {
        hooks = grown;
        n = nhooks++;
        hooks[n] = (Hook){min, max, pid, tid, flags, thread_id(), proc, 1};
    }
    UNLOCK();
    if (err) {
        SetLastError(err);
        return NULL;
    }
    return (HWINEVENTHOOK)(uintptr_t)(HOOK_BASE + 1 + n);
}

/* ---- string resources ---- */

/* max 0: *buf receives a read-only pointer to the string, which is not copied. */
EXPORT int LoadStringW(HINSTANCE inst, UINT id, LPWSTR buf, int max)
{
    if (!buf || max < 0) {
        SetLastError(ERROR_INVALID_PARAMETER);
        return 0;
    }
    size_t len = 0;
    const WCHAR *s = inst ? StubModuleString(inst, id, &len) : NULL;
    if (!s) {
        if (max > 0)
            buf[0] = 0;
        SetLastError(ERROR_RESOURCE_NAME_NOT_FOUND);
        return 0;
    }
    if (max == 0) {
        *(const WCHAR **)buf = s;
        return (int)len;
    }
    if (len > (size_t)max - 1)
        len = (size_t)max - 1;
    memcpy(buf, s, len * sizeof(WCHAR));
    buf[len] = 0;
    return (int)len;
}
