/* Stand-in for Windows' list of top-level windows in user32.dll: EnumWindows, which DriverInstaller
   calls to find and close the vendor installer's wizard. No Win32 program has windows on this machine
   (the installer stand-in shows none), so the list is empty: the callback is never called and the
   enumeration succeeds. Only EnumWindows is here: with no window, DriverInstaller never reaches the
   user32 calls that take one (GetWindowText, PostMessage, ...), and the program's other user32 call
   (Compat's cue banner SendMessage) catches the missing entry point. */
#include <stdint.h>

typedef int32_t (*WNDENUMPROC)(void *window, intptr_t lParam);

int32_t EnumWindows(WNDENUMPROC callback, intptr_t lParam)
{
    (void)callback; (void)lParam;
    return 1;
}
