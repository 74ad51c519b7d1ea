/*
 * Stand-in for Windows' user32.dll and dwmapi.dll, used only when Jalvirio.UI
 * runs under Mono on Linux. Mono's dllmap (app.config, merged into
 * Jalvirio.UI.exe.config) points those DLL names at this library. Every entry
 * is a no-op that reports success; GetWindowDC hands out no device context
 * (returns 0) so callers skip their custom drawing. Windows never loads this
 * file: there the real user32.dll/dwmapi.dll are used.
 *
 * Arguments are pointer-sized (intptr_t) so every managed overload binds
 * (nint/IntPtr/bool/int/ref struct); the values are ignored.
 *
 * Build: gcc -shared -fPIC -O2 -o <out>/libjalvirio_winapi.so winapi.c
 */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

/* user32.dll */

/* SendMessage: the result is message-specific; 0 is the neutral answer. */
EXPORT intptr_t SendMessage(intptr_t hwnd, intptr_t msg, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)msg; (void)wparam; (void)lparam;
    return 0;
}

/* CharSet.Unicode imports may be looked up under the W-suffixed name. */
EXPORT intptr_t SendMessageW(intptr_t hwnd, intptr_t msg, intptr_t wparam, intptr_t lparam)
{
    return SendMessage(hwnd, msg, wparam, lparam);
}

/* No device context: callers check for 0 and skip drawing. */
EXPORT intptr_t GetWindowDC(intptr_t hwnd)
{
    (void)hwnd;
    return 0;
}

/* 1 = released. */
EXPORT int ReleaseDC(intptr_t hwnd, intptr_t hdc)
{
    (void)hwnd; (void)hdc;
    return 1;
}

/* BOOL TRUE = success. */
EXPORT int SetWindowPos(intptr_t hwnd, intptr_t after, intptr_t x, intptr_t y,
                        intptr_t cx, intptr_t cy, intptr_t flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}

EXPORT int RedrawWindow(intptr_t hwnd, intptr_t update_rect, intptr_t update_rgn, intptr_t flags)
{
    (void)hwnd; (void)update_rect; (void)update_rgn; (void)flags;
    return 1;
}

/* dwmapi.dll */

/* HRESULT S_OK. */
EXPORT int DwmSetWindowAttribute(intptr_t hwnd, intptr_t attr, intptr_t value, intptr_t size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return 0;
}

EXPORT int DwmFlush(void)
{
    return 0;
}
