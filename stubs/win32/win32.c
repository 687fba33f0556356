/*
 * Windows API stand-in for Mono on Linux. It is not Windows: it exports just the nine user32.dll
 * and gdi32.dll functions that Ax's forms call (Windows/Forms/Form.cs and Tools/Gdi32.cs) and
 * returns what those calls return on success (non-zero handles, the previously selected object,
 * TRUE). It moves, sizes and paints nothing: X11 has no layered window or system move loop.
 * Ax.dll.config maps user32.dll and gdi32.dll to this library on Mono; src/Ax.csproj builds it.
 */
#include <stdint.h>

typedef void *HANDLE;
typedef int BOOL;

#define MAX_DCS 64

static uintptr_t last_handle = 0x1000;
static struct { HANDLE dc; HANDLE selected; } dcs[MAX_DCS];

static HANDLE new_handle(void)
{
    return (HANDLE)__sync_add_and_fetch(&last_handle, 0x10);
}

BOOL ReleaseCapture(void)
{
    return 1;
}

/* WM_SYSCOMMAND returns 0 once handled. */
intptr_t SendMessage(HANDLE hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

HANDLE GetDC(HANDLE hwnd)
{
    return new_handle();
}

int ReleaseDC(HANDLE hwnd, HANDLE hdc)
{
    return 1;
}

BOOL UpdateLayeredWindow(HANDLE hwnd, HANDLE hdcDst, void *pptDst, void *psize, HANDLE hdcSrc,
                         void *pptSrc, uint32_t crKey, void *pblend, uint32_t dwFlags)
{
    return 1;
}

/* A new memory DC holds a default 1x1 bitmap until another object is selected into it. */
HANDLE CreateCompatibleDC(HANDLE hdc)
{
    HANDLE dc = new_handle();
    for (int i = 0; i < MAX_DCS; i++) {
        if (__sync_bool_compare_and_swap(&dcs[i].dc, (HANDLE)0, dc)) {
            dcs[i].selected = new_handle();
            break;
        }
    }
    return dc;
}

HANDLE SelectObject(HANDLE hdc, HANDLE obj)
{
    for (int i = 0; i < MAX_DCS; i++) {
        if (dcs[i].dc == hdc) {
            HANDLE previous = dcs[i].selected;
            dcs[i].selected = obj;
            return previous;
        }
    }
    return (HANDLE)0;
}

BOOL DeleteObject(HANDLE obj)
{
    return 1;
}

BOOL DeleteDC(HANDLE hdc)
{
    for (int i = 0; i < MAX_DCS; i++) {
        if (dcs[i].dc == hdc) {
            dcs[i].selected = (HANDLE)0;
            __sync_bool_compare_and_swap(&dcs[i].dc, hdc, (HANDLE)0);
            return 1;
        }
    }
    return 0;
}
