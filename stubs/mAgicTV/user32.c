/*
 * Stand-in for Windows' user32 as ConsoleMagicTvReserver uses it: FindWindow, FindWindowEx,
 * GetWindowThreadProcessId, IsWindow, GetDlgItem, PostMessage and SendMessage, and beside them
 * what the mAgicManager and ireserve.exe stand-ins need to create, destroy and wait on windows.
 * Windows are files in $MAGICTV_DIR/windows (default /tmp/mAgicTV), so that every process sees
 * them: "<handle>" holds "pid parent id", the class and the text, one a line; "<handle>.cmd" is
 * the queue of WM_COMMAND wParams. A window whose owner process has ended no longer exists.
 * Strings arrive as UTF-8, but WM_SETTEXT, whose text is Shift_JIS (code page 932).
 */
#include "user32.h"

#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#define WM_SETTEXT 0x000C
#define WM_COMMAND 0x0111

typedef struct {
    long pid, parent, id;
    char cls[256], text[1024];
} Window;

const char *StubDir(void)
{
    const char *dir = getenv("MAGICTV_DIR");
    return dir ? dir : "/tmp/mAgicTV";
}

static void window_path(char *path, size_t size, long hwnd, const char *suffix)
{
    snprintf(path, size, "%s/windows/%ld%s", StubDir(), hwnd, suffix);
}

static int load(long hwnd, Window *w)
{
    char path[4200], line[128];
    FILE *f;
    int ok;

    window_path(path, sizeof path, hwnd, "");
    if (!(f = fopen(path, "r")))
        return 0;
    ok = fgets(line, sizeof line, f) && sscanf(line, "%ld %ld %ld", &w->pid, &w->parent, &w->id) == 3
        && fgets(w->cls, sizeof w->cls, f) && fgets(w->text, sizeof w->text, f);
    fclose(f);
    if (!ok)
        return 0;
    w->cls[strcspn(w->cls, "\n")] = 0;
    w->text[strcspn(w->text, "\n")] = 0;
    return kill(w->pid, 0) == 0 || errno == EPERM;
}

/* Written aside and renamed, so that no reader sees half a window */
static void save(long hwnd, const Window *w)
{
    char path[4200], temp[4300];
    FILE *f;

    window_path(path, sizeof path, hwnd, "");
    snprintf(temp, sizeof temp, "%s.%d", path, (int)getpid());
    if (!(f = fopen(temp, "w")))
        return;
    fprintf(f, "%ld %ld %ld\n%s\n%s\n", w->pid, w->parent, w->id, w->cls, w->text);
    fclose(f);
    rename(temp, path);
}

/* The lowest handle after `after` with this parent that matches id (when >= 0), class and text (when given) */
static long find(long parent, long after, long id, const char *cls, const char *text)
{
    char path[4200];
    struct dirent *e;
    long best = 0;
    DIR *d;

    snprintf(path, sizeof path, "%s/windows", StubDir());
    if (!(d = opendir(path)))
        return 0;
    while ((e = readdir(d))) {
        char *end;
        long hwnd = strtol(e->d_name, &end, 10);
        Window w;

        if (*end || hwnd <= after || (best && hwnd > best) || !load(hwnd, &w))
            continue;
        if (w.parent == parent && (id < 0 || w.id == id) && (!cls || !strcmp(cls, w.cls))
            && (!text || !strcmp(text, w.text)))
            best = hwnd;
    }
    closedir(d);
    return best;
}

long FindWindowEx(long parent, long after, const char *cls, const char *text)
{
    return find(parent, after, -1, cls, text);
}

long FindWindow(const char *cls, const char *text)
{
    return find(0, 0, -1, cls, text);
}

unsigned GetWindowThreadProcessId(long hwnd, unsigned *pid)
{
    Window w;

    *pid = load(hwnd, &w) ? (unsigned)w.pid : 0;
    return *pid;
}

int IsWindow(long hwnd)
{
    Window w;

    return load(hwnd, &w);
}

long GetDlgItem(long dialog, int id)
{
    return find(dialog, 0, id, NULL, NULL);
}

int PostMessage(long hwnd, unsigned msg, long wparam, long lparam)
{
    char path[4200];
    Window w;
    FILE *f;

    if (!load(hwnd, &w))
        return 0;
    if (msg == WM_COMMAND) {
        window_path(path, sizeof path, hwnd, ".cmd");
        if (!(f = fopen(path, "a")))
            return 0;
        flock(fileno(f), LOCK_EX);
        fprintf(f, "%ld\n", wparam);
        fclose(f);
    }
    return 1;
}

long SendMessage(long hwnd, int msg, long wparam, long lparam)
{
    Window w;

    if (msg != WM_SETTEXT)
        return PostMessage(hwnd, (unsigned)msg, wparam, lparam);
    if (!load(hwnd, &w))
        return 0;
    StubFromShiftJis((const char *)lparam, w.text, sizeof w.text);
    save(hwnd, &w);
    return 1;
}

void StubFromShiftJis(const char *sjis, char *utf8, size_t size)
{
    iconv_t cd = iconv_open("UTF-8", "CP932");
    char *in = (char *)sjis, *out = utf8;
    size_t in_left = strlen(sjis), out_left = size - 1;

    iconv(cd, &in, &in_left, &out, &out_left);
    *out = 0;
    iconv_close(cd);
}

long StubCreateWindow(long pid, long parent, long id, const char *cls, const char *text)
{
    char path[4200];
    Window w = { pid, parent, id };
    long hwnd;
    int fd;

    snprintf(path, sizeof path, "%s/windows", StubDir());
    mkdir(StubDir(), 0777);
    mkdir(path, 0777);
    snprintf(w.cls, sizeof w.cls, "%s", cls);
    snprintf(w.text, sizeof w.text, "%s", text);
    for (hwnd = 1;; hwnd++) {
        window_path(path, sizeof path, hwnd, "");
        if ((fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0666)) >= 0)
            break;
        if (errno != EEXIST)
            return 0;
    }
    close(fd);
    save(hwnd, &w);
    return hwnd;
}

void StubDestroyWindow(long hwnd)
{
    char path[4200];

    window_path(path, sizeof path, hwnd, ".cmd");
    unlink(path);
    window_path(path, sizeof path, hwnd, "");
    unlink(path);
}

/* The next queued WM_COMMAND wParam, or -1 when none comes within the given seconds */
long StubWaitCommand(long hwnd, int seconds)
{
    char path[4200], queue[4096];
    int i;

    window_path(path, sizeof path, hwnd, ".cmd");
    for (i = 0; i < seconds * 50; i++, usleep(20000)) {
        int fd = open(path, O_RDWR);
        ssize_t n;
        char *rest;

        if (fd < 0)
            continue;
        flock(fd, LOCK_EX);
        n = read(fd, queue, sizeof queue - 1);
        if (n > 0) {
            queue[n] = 0;
            rest = strchr(queue, '\n') + 1;
            ftruncate(fd, 0);
            pwrite(fd, rest, strlen(rest), 0);
        }
        close(fd);
        if (n > 0)
            return strtol(queue, NULL, 10);
    }
    return -1;
}

void StubWindowText(long hwnd, char *text, size_t size)
{
    Window w;

    snprintf(text, size, "%s", load(hwnd, &w) ? w.text : "");
}
