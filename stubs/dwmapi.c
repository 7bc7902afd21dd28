/*
 * Stand-in for Windows' dwmapi.dll (the Desktop Window Manager).
 *
 * Mono loads this file's build, libdwmapi.so, from the program's folder for "dwmapi.dll".
 * DwmSetWindowAttribute themes a window's title bar on Windows; without a compositor X11 has
 * nothing to pass it to, so the call is accepted and reports success (S_OK).
 */
#include <stdint.h>

int DwmSetWindowAttribute(intptr_t hwnd, int attr, const void *value, int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return 0;
}
