/* Stand-in for the six user32.dll functions that ThemedWindow and NativeDpi call: Linux has no
 * user32, so Mono finds this library (libuser32.so beside the exe) instead. The window manager
 * under X draws and moves the window, so these only answer as a plain 96 DPI desktop would. */
#include <stdint.h>

int SetProcessDpiAwarenessContext(intptr_t context) { (void)context; return 1; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam) { (void)window; (void)message; (void)wParam; (void)lParam; return 0; }
unsigned int GetDpiForWindow(intptr_t window) { (void)window; return 96; }
/* No frame or caption styles: the window draws its own caption. */
int GetWindowLongW(intptr_t window, int index) { (void)window; (void)index; return 0; }
intptr_t GetForegroundWindow(void) { return 0; }
