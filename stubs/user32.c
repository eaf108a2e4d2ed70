/* Stand-in for Windows' user32.dll, so that PochittoQR runs under Mono on Linux.
   Windows is the host program here and is not rebuilt: each call that runs under Mono
   answers as Windows does when it succeeds. No global hotkey is registered, and the window
   is neither dragged by its header nor kept out of screen captures.
   Compiled by linux.sh into libuser32.so, which Mono loads for DllImport("user32.dll"). */
#include <stdint.h>

int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int virtualKey) { return 1; }

int UnregisterHotKey(void *window, int id) { return 1; }

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *window, int message, intptr_t wParam, intptr_t lParam) { return 0; }

int SetWindowDisplayAffinity(void *window, unsigned int affinity) { return 1; }
