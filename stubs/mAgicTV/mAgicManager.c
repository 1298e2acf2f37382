/*
 * Stand-in for the mAgicTV manager: mAgicManager <station>... writes its preset stations to
 * $MAGICTV_DIR/stations.txt, shows the manager's main window (class "mAgicマネージャ", no text)
 * and runs until it is stopped. ireserve.exe lies beside it.
 */
#include "user32.h"

#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char path[4200];
    long hwnd = StubCreateWindow(getpid(), 0, 0, "mAgicマネージャ", "");
    FILE *f;
    int i;

    snprintf(path, sizeof path, "%s/stations.txt", StubDir());
    if (!hwnd || !(f = fopen(path, "w"))) {
        fprintf(stderr, "%s に書けません\n", StubDir());
        return 1;
    }
    for (i = 1; i < argc; i++)
        fprintf(f, "%s\n", argv[i]);
    fclose(f);
    printf("mAgicマネージャ起動 : ウィンドウ %ld\n", hwnd);
    fflush(stdout);
    for (;;)
        pause();
}
