/* Stand-in for Windows' windows between processes (user32.dll), for the program only (see world.sh).
   A window is a file $KP307_STATE/windows/<handle> that the process owning it (the vendor's wizard
   stand-in, stubs/installer) writes, one "key value" a line: pid, parent (0: top-level), class, text,
   visible (0|1), rect (left top right bottom), sel (a combo box's selected item, -1: none) and one
   "item" a combo box item. A window whose owner has ended is gone. What is read (text, class, owner,
   rect, the combo box's items and selection) is answered from that file. What acts (BM_CLICK, WM_CLOSE,
   WM_SETTEXT, CB_SETCURSEL, IPM_CLEARADDRESS, IPM_SETADDRESS, and ShowWindow as WM_SHOWWINDOW) is a
   message file in windows/messages, "<handle> <msg> <wParam> <lParam> <sent: 1, posted: 0>" and for
   WM_SETTEXT the text on a second line, that the owner handles: SendMessage waits (5 s at most) for the owner's answer in
   "<message>.done", PostMessage does not. A handle that is no such window gets 0. SetCursorPos and
   mouse_event do nothing. Texts are ASCII. */
#include <dirent.h>
#include <limits.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define WM_SETTEXT 0x000C
#define WM_SHOWWINDOW 0x0018
#define CB_GETCOUNT 0x0146
#define CB_GETCURSEL 0x0147
#define CB_GETLBTEXT 0x0148
#define CB_GETLBTEXTLEN 0x0149
#define CB_ERR (-1)
#define MAX_ITEMS 32

typedef int32_t (*WNDENUMPROC)(intptr_t window, intptr_t lParam);
typedef struct { int32_t left, top, right, bottom; } RECT;

typedef struct {
    int pid, visible, sel, items;
    intptr_t parent;
    RECT rect;
    char cls[64], text[256], item[MAX_ITEMS][64];
} Window;

static void path_of(char *out, const char *name)
{
    const char *state = getenv("KP307_STATE");
    snprintf(out, PATH_MAX, "%s/windows%s%s", state ? state : ".", *name ? "/" : "", name);
}

static int load(intptr_t handle, Window *w)
{
    char path[PATH_MAX], name[32], line[320];
    snprintf(name, sizeof name, "%ld", (long)handle);
    path_of(path, name);
    FILE *f = handle > 0 ? fopen(path, "r") : NULL;
    if (!f) return 0;
    memset(w, 0, sizeof *w);
    w->sel = -1;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        char *value = strchr(line, ' ');
        if (!value) continue;
        *value++ = 0;
        if (!strcmp(line, "pid")) w->pid = atoi(value);
        else if (!strcmp(line, "parent")) w->parent = atol(value);
        else if (!strcmp(line, "visible")) w->visible = atoi(value);
        else if (!strcmp(line, "sel")) w->sel = atoi(value);
        else if (!strcmp(line, "class")) snprintf(w->cls, sizeof w->cls, "%s", value);
        else if (!strcmp(line, "text")) snprintf(w->text, sizeof w->text, "%s", value);
        else if (!strcmp(line, "rect"))
            sscanf(value, "%d %d %d %d", &w->rect.left, &w->rect.top, &w->rect.right, &w->rect.bottom);
        else if (!strcmp(line, "item") && w->items < MAX_ITEMS)
            snprintf(w->item[w->items++], sizeof w->item[0], "%s", value);
    }
    fclose(f);
    return w->pid > 0 && kill(w->pid, 0) == 0;
}

static int by_value(const void *a, const void *b)
{
    intptr_t x = *(const intptr_t *)a, y = *(const intptr_t *)b;
    return x < y ? -1 : x > y;
}

/* The live windows whose parent is the given one, oldest (lowest handle) first; free() the list. */
static intptr_t *children(intptr_t parent, int *count)
{
    char path[PATH_MAX];
    path_of(path, "");
    intptr_t *list = NULL;
    int n = 0, cap = 0;
    DIR *d = opendir(path);
    struct dirent *e;
    Window w;
    while (d && (e = readdir(d))) {
        char *end;
        intptr_t h = strtol(e->d_name, &end, 10);
        if (*end || !load(h, &w) || w.parent != parent) continue;
        if (n == cap) list = realloc(list, (cap = cap ? cap * 2 : 16) * sizeof *list);
        list[n++] = h;
    }
    if (d) closedir(d);
    if (n) qsort(list, n, sizeof *list, by_value);
    *count = n;
    return list;
}

static int copy16(uint16_t *out, int max, const char *text)
{
    int n = 0;
    if (!out || max <= 0) return 0;
    for (; text[n] && n < max - 1; n++) out[n] = (unsigned char)text[n];
    out[n] = 0;
    return n;
}

/* Hands a message to the window's owner; sent (wait) gives the owner's answer, posted gives 1. */
static intptr_t deliver(intptr_t handle, uint32_t msg, intptr_t wParam, intptr_t lParam, int wait)
{
    static int sequence;
    Window w;
    char dir[PATH_MAX], name[96], tmp[PATH_MAX + 100], path[PATH_MAX + 100], done[PATH_MAX + 110];
    if (!load(handle, &w)) return 0;
    path_of(dir, "messages");
    mkdir(dir, 0755);
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    snprintf(name, sizeof name, "%010ld%09ld-%d-%d", (long)now.tv_sec, now.tv_nsec, getpid(), sequence++);
    snprintf(tmp, sizeof tmp, "%s/.%s", dir, name);
    snprintf(path, sizeof path, "%s/%s", dir, name);
    snprintf(done, sizeof done, "%s.done", path);
    FILE *f = fopen(tmp, "w");
    if (!f) return 0;
    fprintf(f, "%ld %u %ld %ld %d\n", (long)handle, msg, (long)wParam, msg == WM_SETTEXT ? 0L : (long)lParam, wait);
    for (const uint16_t *s = msg == WM_SETTEXT ? (const uint16_t *)lParam : NULL; s && *s; s++)
        fputc(*s < 128 && *s >= 32 ? *s : '?', f);
    fclose(f);
    rename(tmp, path);
    if (!wait) return 1;
    for (int i = 0; i < 500; i++) {
        long answer = 0;
        if ((f = fopen(done, "r"))) {
            if (fscanf(f, "%ld", &answer) != 1) answer = 0;
            fclose(f);
            unlink(done);
            return answer;
        }
        if (kill(w.pid, 0) != 0) break;
        usleep(10000);
    }
    unlink(path);
    return 0;
}

int32_t EnumWindows(WNDENUMPROC callback, intptr_t lParam)
{
    int n;
    intptr_t *list = children(0, &n);
    for (int i = 0; i < n && callback(list[i], lParam); i++) {}
    free(list);
    return 1;
}

/* Every descendant, each window before its own children, as Windows' EnumChildWindows. */
int32_t EnumChildWindows(intptr_t parent, WNDENUMPROC callback, intptr_t lParam)
{
    int n, go = 1;
    intptr_t *list = parent ? children(parent, &n) : NULL;
    for (int i = 0; list && i < n && go; i++)
        go = callback(list[i], lParam) && EnumChildWindows(list[i], callback, lParam);
    free(list);
    return go;
}

int32_t GetWindowTextLength(intptr_t handle)
{
    Window w;
    return load(handle, &w) ? (int32_t)strlen(w.text) : 0;
}

int32_t GetWindowText(intptr_t handle, uint16_t *text, int32_t max)
{
    Window w;
    return copy16(text, max, load(handle, &w) ? w.text : "");
}

int32_t GetClassName(intptr_t handle, uint16_t *name, int32_t max)
{
    Window w;
    return copy16(name, max, load(handle, &w) ? w.cls : "");
}

uint32_t GetWindowThreadProcessId(intptr_t handle, uint32_t *pid)
{
    Window w;
    int live = load(handle, &w);
    if (pid) *pid = live ? (uint32_t)w.pid : 0;
    return live ? (uint32_t)w.pid : 0;
}

int32_t GetWindowRect(intptr_t handle, RECT *rect)
{
    Window w;
    if (!load(handle, &w) || !rect) return 0;
    *rect = w.rect;
    return 1;
}

int32_t SetForegroundWindow(intptr_t handle)
{
    Window w;
    return load(handle, &w);
}

/* Whether the window was visible before. */
int32_t ShowWindow(intptr_t handle, int32_t command)
{
    Window w;
    if (!load(handle, &w)) return 0;
    deliver(handle, WM_SHOWWINDOW, command != 0, 0, 0);
    return w.visible;
}

intptr_t SendMessage(intptr_t handle, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    Window w;
    if (!load(handle, &w)) return 0;
    int in_range = wParam >= 0 && wParam < w.items;
    switch (msg) {
    case CB_GETCOUNT: return w.items;
    case CB_GETCURSEL: return w.sel >= 0 && w.sel < w.items ? w.sel : CB_ERR;
    case CB_GETLBTEXTLEN: return in_range ? (intptr_t)strlen(w.item[wParam]) : CB_ERR;
    case CB_GETLBTEXT: return in_range ? copy16((uint16_t *)lParam, INT_MAX, w.item[wParam]) : CB_ERR;
    default: return deliver(handle, msg, wParam, lParam, 1);
    }
}

int32_t PostMessage(intptr_t handle, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    return (int32_t)deliver(handle, msg, wParam, lParam, 0);
}

int32_t SetCursorPos(int32_t x, int32_t y)
{
    (void)x; (void)y;
    return 1;
}

void mouse_event(uint32_t flags, uint32_t dx, uint32_t dy, uint32_t data, uintptr_t extra)
{
    (void)flags; (void)dx; (void)dy; (void)data; (void)extra;
}
