/*
 * Stand-in for Windows (user32, gdi32, dwmapi, kernel32, Magnification) so that NightLightMonitor's
 * own code runs unchanged on Linux under Mono. It is not Windows: it keeps the desktop's state in
 * plain text files in the folder named by STUB_DESKTOP_DIR, so a person can read and change it:
 *   gamma-<device>.txt  three lines (red, green, blue) of 256 numbers; missing means i * 257
 *   matrix.txt          the 25 numbers of the fullscreen colour effect; missing means identity
 *   windows.txt         "pid left top right bottom maximized caption title..." a line a top-level
 *                       window, the first in front; none means the desktop is in front
 * What it can't serve fails the way Windows does, so the program's own fallbacks run.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;
typedef int (*enum_proc)(intptr_t hwnd, intptr_t parameter);

#define SHELL_WINDOW ((intptr_t)0x10000)
#define MAX_WINDOWS 64

struct window { int pid, left, top, right, bottom, maximized, caption; char title[256]; };

static void state_path(char *path, size_t size, const char *name)
{
    const char *dir = getenv("STUB_DESKTOP_DIR");
    snprintf(path, size, "%s/%s", dir && *dir ? dir : ".", name);
}

static int read_windows(struct window *windows)
{
    char path[4096], line[512];
    int count = 0;
    state_path(path, sizeof path, "windows.txt");
    FILE *file = fopen(path, "r");
    if (!file) return 0;
    while (count < MAX_WINDOWS && fgets(line, sizeof line, file)) {
        struct window *w = &windows[count];
        int used = 0;
        if (sscanf(line, "%d %d %d %d %d %d %d %n", &w->pid, &w->left, &w->top, &w->right, &w->bottom,
                   &w->maximized, &w->caption, &used) < 7) continue;
        snprintf(w->title, sizeof w->title, "%s", line + used);
        w->title[strcspn(w->title, "\r\n")] = 0;
        count++;
    }
    fclose(file);
    return count;
}

/* Window handles are the line number, from 1; 0 when the handle names no listed window. */
static int find_window(intptr_t hwnd, struct window *found)
{
    struct window windows[MAX_WINDOWS];
    int count = read_windows(windows);
    if (hwnd < 1 || hwnd > count) return 0;
    *found = windows[hwnd - 1];
    return 1;
}

/* UTF-8 to UTF-16, cut at max - 1 units; returns the units written. */
static int to_utf16(const char *text, wchar16 *out, int max)
{
    const unsigned char *s = (const unsigned char *)text;
    int n = 0;
    while (*s && n < max - 1) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > max - 1) break;
            c -= 0x10000;
            out[n++] = (wchar16)(0xD800 | (c >> 10));
            out[n++] = (wchar16)(0xDC00 | (c & 0x3FF));
        } else out[n++] = (wchar16)c;
    }
    if (max > 0) out[n] = 0;
    return n;
}

/* ---- user32 ---- */

intptr_t SetWinEventHook(uint32_t min, uint32_t max, intptr_t module, void *callback, uint32_t process,
                         uint32_t thread, uint32_t flags)
{
    return 0;   /* no hooks here: the program polls */
}

int UnhookWinEvent(intptr_t hook) { return 1; }

intptr_t GetShellWindow(void) { return SHELL_WINDOW; }

intptr_t GetForegroundWindow(void)
{
    struct window first;
    return find_window(1, &first) ? 1 : SHELL_WINDOW;
}

int EnumWindows(enum_proc callback, intptr_t parameter)
{
    struct window windows[MAX_WINDOWS];
    int count = read_windows(windows);
    for (int i = 0; i < count; i++)
        if (!callback(i + 1, parameter)) break;
    return 1;
}

int IsWindowVisible(intptr_t hwnd)
{
    struct window w;
    return find_window(hwnd, &w);
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *process)
{
    struct window w;
    if (!find_window(hwnd, &w)) { if (process) *process = 0; return 0; }
    if (process) *process = (uint32_t)w.pid;
    return (uint32_t)w.pid;
}

int GetWindowRect(intptr_t hwnd, int32_t *rect)
{
    struct window w;
    if (!find_window(hwnd, &w)) return 0;
    rect[0] = w.left; rect[1] = w.top; rect[2] = w.right; rect[3] = w.bottom;
    return 1;
}

int IsZoomed(intptr_t hwnd)
{
    struct window w;
    return find_window(hwnd, &w) && w.maximized;
}

intptr_t GetWindowLongPtrW(intptr_t hwnd, int index)
{
    struct window w;
    if (index != -16 || !find_window(hwnd, &w)) return 0;   /* GWL_STYLE only */
    return 0x10000000 | (w.caption ? 0x00C00000 : 0);        /* WS_VISIBLE, WS_CAPTION */
}

int GetWindowTextW(intptr_t hwnd, wchar16 *text, int max)
{
    struct window w;
    if (!find_window(hwnd, &w)) { if (max > 0) text[0] = 0; return 0; }
    return to_utf16(w.title, text, max);
}

int GetClassNameW(intptr_t hwnd, wchar16 *name, int max)
{
    struct window w;
    if (hwnd == SHELL_WINDOW) return to_utf16("Progman", name, max);
    return find_window(hwnd, &w) ? to_utf16("StubWindow", name, max) : 0;
}

/* ---- dwmapi ---- */

int32_t DwmGetWindowAttribute(intptr_t hwnd, uint32_t attribute, void *value, int size)
{
    return (int32_t)0x80004005;   /* E_FAIL: the program falls back to GetWindowRect */
}

/* ---- kernel32 ---- */

intptr_t CreateWaitableTimerEx(void *attributes, const wchar16 *name, uint32_t flags, uint32_t access)
{
    return 0;   /* no timer: FramePacer waits plainly */
}

int SetWaitableTimerEx(intptr_t timer, const int64_t *due, int period, intptr_t callback, intptr_t argument,
                       intptr_t context, uint32_t tolerance)
{
    return 0;
}

/* ---- gdi32 ---- */

struct device { char file[300]; };

intptr_t CreateDCW(const wchar16 *driver, const wchar16 *device, const wchar16 *output, void *data)
{
    const wchar16 *name = driver ? driver : device;
    if (!name || !*name) return 0;
    struct device *dc = malloc(sizeof *dc);
    int n = snprintf(dc->file, sizeof dc->file, "gamma-");
    for (; *name && n < (int)sizeof dc->file - 5; name++)
        dc->file[n++] = *name < 128 && isalnum(*name) ? (char)*name : '_';
    snprintf(dc->file + n, sizeof dc->file - n, ".txt");
    return (intptr_t)dc;
}

int DeleteDC(intptr_t dc)
{
    free((void *)dc);
    return 1;
}

int GetDeviceGammaRamp(intptr_t dc, uint16_t *ramp)
{
    char path[4096];
    state_path(path, sizeof path, ((struct device *)dc)->file);
    FILE *file = fopen(path, "r");
    for (int i = 0; i < 768; i++) ramp[i] = (uint16_t)((i % 256) * 257);
    if (!file) return 1;
    for (int i = 0; i < 768; i++) {
        unsigned value;
        if (fscanf(file, "%u", &value) != 1) { fclose(file); return 0; }
        ramp[i] = (uint16_t)value;
    }
    fclose(file);
    return 1;
}

int SetDeviceGammaRamp(intptr_t dc, const uint16_t *ramp)
{
    char path[4096];
    state_path(path, sizeof path, ((struct device *)dc)->file);
    FILE *file = fopen(path, "w");
    if (!file) return 0;
    for (int i = 0; i < 768; i++) fprintf(file, "%u%c", ramp[i], i % 256 == 255 ? '\n' : ' ');
    return fclose(file) == 0;
}

/* ---- Magnification ---- */

int MagInitialize(void) { return 1; }

int MagUninitialize(void) { return 1; }

int MagGetFullscreenColorEffect(float *effect)
{
    char path[4096];
    state_path(path, sizeof path, "matrix.txt");
    for (int i = 0; i < 25; i++) effect[i] = i % 6 == 0 ? 1.0f : 0.0f;
    FILE *file = fopen(path, "r");
    if (!file) return 1;
    for (int i = 0; i < 25; i++)
        if (fscanf(file, "%f", &effect[i]) != 1) { fclose(file); return 0; }
    fclose(file);
    return 1;
}

int MagSetFullscreenColorEffect(const float *effect)
{
    char path[4096];
    state_path(path, sizeof path, "matrix.txt");
    FILE *file = fopen(path, "w");
    if (!file) return 0;
    for (int i = 0; i < 25; i++) fprintf(file, "%.9g%c", effect[i], i % 5 == 4 ? '\n' : ' ');
    return fclose(file) == 0;
}
