/* STAND-IN for the Windows user32.dll entry points that the project P/Invokes, built to libuser32.so beside
   the executables (Mono loads it for "user32.dll"). There are no windows to show, place or activate here. */

int ShowWindowAsync(void *hWnd, int nCmdShow)
{
    return 1;
}

int SetWindowPos(void *hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int flags)
{
    return 1;
}

int SetActiveWindow(void *hWnd)
{
    return 1;
}
