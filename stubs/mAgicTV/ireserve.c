/*
 * Stand-in for the mAgicTV manager's ireserve.exe: ireserve.exe <tvpi path> reads the .tvpi
 * (Shift_JIS) and books it on the manager's behalf through its dialogs, whose windows the
 * manager's process owns:
 * - a station that is not a preset: "予約ﾁｬﾝﾈﾙ選択", and nothing is booked;
 * - else "新規予約" with the edit control 1298 holding the title and one space. On OK, a time
 *   that overlaps a booking of that date shows "重複している予約の選択", then the manager's
 *   explanation "mAgicマネージャ", and waits for "新規予約" to be closed, booking nothing;
 *   otherwise the line "station date start end title id" (tab separated) is appended to
 *   $MAGICTV_DIR/reservations.txt.
 * A dialog left without a command for 30 seconds is given up, as a user closing it. Each dialog
 * shows $IRESERVE_DELAY_MS milliseconds (default 0) late, as the manager's may take a moment.
 */
#include "user32.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define IDOK 1
#define WAIT_SECONDS 30

static void copy_field(const char *line, const char *name, char *value, size_t size)
{
    if (!strncmp(line, name, strlen(name)))
        snprintf(value, size, "%s", line + strlen(name));
}

static void data_path(char *path, size_t size, const char *name)
{
    snprintf(path, size, "%s/%s", StubDir(), name);
}

static int is_preset(const char *station)
{
    char path[4200], line[1024];
    int found = 0;
    FILE *f;

    data_path(path, sizeof path, "stations.txt");
    if (!(f = fopen(path, "r")))
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\n")] = 0;
        found = !strcmp(line, station);
    }
    fclose(f);
    return found;
}

/* Minutes from midnight of the start date; an end before its start is on the next day */
static void span(const char *start, const char *end, int *from, int *to)
{
    int sh = 0, sm = 0, eh = 0, em = 0;

    sscanf(start, "%d:%d", &sh, &sm);
    sscanf(end, "%d:%d", &eh, &em);
    *from = sh * 60 + sm;
    *to = eh * 60 + em;
    if (*to <= *from)
        *to += 24 * 60;
}

static int overlaps(const char *date, int from, int to)
{
    char path[4200], line[4096], booked_date[16], start[8], end[8];
    int found = 0, booked_from, booked_to;
    FILE *f;

    data_path(path, sizeof path, "reservations.txt");
    if (!(f = fopen(path, "r")))
        return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *tab = strchr(line, '\t');

        if (tab && sscanf(tab + 1, "%15[^\t]\t%7[^\t]\t%7[^\t]", booked_date, start, end) == 3
            && !strcmp(booked_date, date)) {
            span(start, end, &booked_from, &booked_to);
            found = from < booked_to && booked_from < to;
        }
    }
    fclose(f);
    return found;
}

static long show(unsigned pid, const char *text)
{
    const char *delay = getenv("IRESERVE_DELAY_MS");

    usleep(delay ? atoi(delay) * 1000 : 0);
    return StubCreateWindow(pid, 0, 0, "#32770", text);
}

static long ask(unsigned pid, const char *text)
{
    long hwnd = show(pid, text);
    long command = StubWaitCommand(hwnd, WAIT_SECONDS);

    StubDestroyWindow(hwnd);
    return command;
}

int main(int argc, char **argv)
{
    char raw[8192], tvpi[16384], station[256] = "", title[1024] = "", year[8] = "", month[8] = "",
        day[8] = "", start[8] = "", end[8] = "", id[256] = "", date[32], text[1024], path[4200];
    char *line, *next;
    long dialog, edit;
    int from, to;
    unsigned pid;
    size_t n;
    FILE *f;

    if (argc != 2 || !(f = fopen(argv[1], "rb"))) {
        fprintf(stderr, "ireserve.exe <tvpiファイル>\n");
        return 1;
    }
    n = fread(raw, 1, sizeof raw - 1, f);
    raw[n] = 0;
    fclose(f);
    StubFromShiftJis(raw, tvpi, sizeof tvpi);
    for (line = tvpi; line; line = next) {
        if ((next = strchr(line, '\n')))
            *next++ = 0;
        if (!*line) {
            if (next)
                snprintf(id, sizeof id, "%.*s", (int)strcspn(next, "\n"), next);
            break;
        }
        copy_field(line, "station: ", station, sizeof station);
        copy_field(line, "program-title: ", title, sizeof title);
        copy_field(line, "year: ", year, sizeof year);
        copy_field(line, "month: ", month, sizeof month);
        copy_field(line, "date: ", day, sizeof day);
        copy_field(line, "start: ", start, sizeof start);
        copy_field(line, "end: ", end, sizeof end);
    }
    if (!GetWindowThreadProcessId(FindWindow("mAgicマネージャ", NULL), &pid)) {
        fprintf(stderr, "mAgicマネージャが起動していません\n");
        return 1;
    }
    if (!is_preset(station)) {
        ask(pid, "予約ﾁｬﾝﾈﾙ選択");
        return 0;
    }
    snprintf(text, sizeof text, "%s ", title);
    dialog = show(pid, "新規予約");
    edit = StubCreateWindow(pid, dialog, 1298, "Edit", text);
    if (StubWaitCommand(dialog, WAIT_SECONDS) == IDOK) {
        snprintf(date, sizeof date, "%s/%s/%s", year, month, day);
        span(start, end, &from, &to);
        if (overlaps(date, from, to)) {
            ask(pid, "重複している予約の選択");
            ask(pid, "mAgicマネージャ");
            StubWaitCommand(dialog, WAIT_SECONDS);
        } else {
            StubWindowText(edit, text, sizeof text);
            data_path(path, sizeof path, "reservations.txt");
            if ((f = fopen(path, "a"))) {
                fprintf(f, "%s\t%s\t%s\t%s\t%s\t%s\n", station, date, start, end, text, id);
                fclose(f);
            }
        }
    }
    StubDestroyWindow(edit);
    StubDestroyWindow(dialog);
    return 0;
}
