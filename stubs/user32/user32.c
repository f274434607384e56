/* Stand-in for Windows' user32.dll under Mono: the window calls Infinite.exe makes (see its DllImports) do nothing here. */
#include <stdint.h>

/* BOOL FlashWindow(HWND, BOOL): 0 = the window was not shown as active before the call. */
int FlashWindow(void *window, int invert) { (void)window; (void)invert; return 0; }

/* BOOL ReleaseCapture(void): 0 = no capture was released. */
int ReleaseCapture(void) { return 0; }

/* LRESULT SendMessage(HWND, UINT, WPARAM, LPARAM): 0 = the message was not handled. */
intptr_t SendMessage(void *window, unsigned message, uintptr_t w, intptr_t l) { (void)window; (void)message; (void)w; (void)l; return 0; }
