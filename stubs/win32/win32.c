/* Stand-in for the Windows system libraries kernel32, user32 and dwmapi: answers as an idle desktop does. */
#include <stdint.h>

typedef int32_t BOOL;
typedef intptr_t HANDLE;

/* kernel32 */

uint32_t SetErrorMode(uint32_t mode) { return 0; }

/* Nothing here sleeps or turns the display off; the state before is ES_CONTINUOUS alone, as on an idle desktop. */
uint32_t SetThreadExecutionState(uint32_t flags) { return 0x80000000; }

/* user32: no window is minimized or maximized. Messages and the window menu are WindowManager.cs's,
   beside this file. */

BOOL SetProcessDPIAware(void) { return 1; }
BOOL SetWindowPos(HANDLE window, HANDLE insertAfter, int32_t x, int32_t y, int32_t width, int32_t height, uint32_t flags) { return 1; }
BOOL IsIconic(HANDLE window) { return 0; }
BOOL IsZoomed(HANDLE window) { return 0; }
BOOL TrackMouseEvent(void *tracking) { return 1; }

/* dwmapi: composition on, every attribute accepted; DWM handles no message itself. */

int32_t DwmExtendFrameIntoClientArea(HANDLE window, const void *margins) { return 0; }
int32_t DwmSetWindowAttribute(HANDLE window, int32_t attribute, const void *value, int32_t size) { return 0; }
BOOL DwmDefWindowProc(HANDLE window, uint32_t message, intptr_t wParam, intptr_t lParam, intptr_t *result) { *result = 0; return 0; }
