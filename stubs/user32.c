/* Stand-in for Windows' user32.dll: the windows that stand-in CADs register, and the messages
 * CadRotHelper posts to them. A window handle is its index in the table, plus one. */
#include <stdint.h>
#include <unistd.h>

typedef void (*WindowProc)(uint32_t message, intptr_t wParam, intptr_t lParam);

#define MAX_WINDOWS 256
static WindowProc windows[MAX_WINDOWS];
static intptr_t windowCount;
static intptr_t foreground;

static int IsWindow(intptr_t hWnd)
{
    return hWnd > 0 && hWnd <= windowCount;
}

/* Called by a stand-in CAD: registers its window procedure and answers the new handle, or 0. */
intptr_t CreateStandInWindow(WindowProc proc)
{
    if (windowCount == MAX_WINDOWS)
        return 0;
    windows[windowCount] = proc;
    return ++windowCount;
}

uint32_t GetWindowThreadProcessId(intptr_t hWnd, uint32_t *processId)
{
    /* Every stand-in window lives in this process; its id stands for the thread's too. */
    *processId = IsWindow(hWnd) ? (uint32_t)getpid() : 0;
    return *processId;
}

int32_t SetForegroundWindow(intptr_t hWnd)
{
    if (!IsWindow(hWnd))
        return 0;
    foreground = hWnd;
    return 1;
}

int32_t PostMessage(intptr_t hWnd, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    if (!IsWindow(hWnd))
        return 0;
    windows[hWnd - 1](message, wParam, lParam);
    return 1;
}
