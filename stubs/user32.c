/* A stand-in for the three Windows user32.dll calls Blog Desk makes (A11y, OnScreen), which Mono
   lacks. Each prints the call on standard error and returns success; nothing is shown or announced. */
#include <stdio.h>

void NotifyWinEvent(unsigned int ev, void *hwnd, int objectId, int childId)
{
    fprintf(stderr, "user32 NotifyWinEvent(0x%X, %p, %d, %d)\n", ev, hwnd, objectId, childId);
}

int ShowWindow(void *hwnd, int cmd)
{
    fprintf(stderr, "user32 ShowWindow(%p, %d)\n", hwnd, cmd);
    return 1;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned int flags)
{
    fprintf(stderr, "user32 SetWindowPos(%p, %p, %d, %d, %d, %d, 0x%X)\n", hwnd, after, x, y, cx, cy, flags);
    return 1;
}
