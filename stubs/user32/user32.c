/* Stand-in for Windows' user32.dll, which Linux lacks: Utils.FlashWindow calls FlashWindow.
   Built as libuser32.so beside VelbeNor.exe, where Mono's DllImport probing finds it. It writes
   one line with its arguments to stderr and returns true (a Win32 BOOL). */
#include <stdio.h>

int FlashWindow(void *hwnd, int bInvert)
{
    fprintf(stderr, "FlashWindow(hwnd=%p, bInvert=%d)\n", hwnd, bInvert);
    fflush(stderr);
    return 1;
}
