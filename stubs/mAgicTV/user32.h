/*
 * Stand-in for Windows' user32 and the mAgicTV manager's windows (see user32.c).
 */
#ifndef USER32_STAND_IN_H
#define USER32_STAND_IN_H

#include <stddef.h>

/* The Win32 calls that the stand-in programs use */
long FindWindow(const char *cls, const char *text);
unsigned GetWindowThreadProcessId(long hwnd, unsigned *pid);

/* Only for the stand-in programs */
const char *StubDir(void);
long StubCreateWindow(long pid, long parent, long id, const char *cls, const char *text);
void StubDestroyWindow(long hwnd);
long StubWaitCommand(long hwnd, int seconds);
void StubWindowText(long hwnd, char *text, size_t size);
void StubFromShiftJis(const char *sjis, char *utf8, size_t size);

#endif
