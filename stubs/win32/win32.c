/* Stand-in for the Windows API calls declared in Win32.cs (user32, dwmapi, kernel32), for Mono off
   Windows: mapped by <dllmap os="!windows"> in Pelnenex.exe.config. Each answers as Windows would
   when there is nothing to do; there are no other windows or processes to reach here. */
#include <stdint.h>
#include <stdio.h>

/* The same id for the same string in every process: a hash into the range Windows uses. */
int RegisterWindowMessage(const uint16_t *s)
{
    uint32_t h = 2166136261u;
    if (!s || !*s) return 0;
    for (; *s; s++) h = (h ^ *s) * 16777619u;
    return 0xC000 + (int)(h % 0x4000);
}

int PostMessage(void *h, int msg, void *w, void *l) { return 1; }
int SetForegroundWindow(void *h) { return 1; }
int AllowSetForegroundWindow(int pid) { return 1; }
int DwmSetWindowAttribute(void *h, int attr, int *v, int size) { return 0; }

/* Keeps the requested state and returns the previous one; says each change on stderr. */
static uint32_t state = 0x80000000u;
uint32_t SetThreadExecutionState(uint32_t f)
{
    uint32_t old = state;
    if (f != state) fprintf(stderr, "SetThreadExecutionState: 0x%08x\n", f);
    state = f;
    return old;
}
