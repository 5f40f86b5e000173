/* Stand-in for the Windows system libraries kernel32, user32, dwmapi and advapi32: answers as an idle desktop does. */
#include <errno.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef intptr_t HANDLE;
typedef uint16_t WCHAR;

/* Mono hands Marshal.GetLastWin32Error the errno left by a SetLastError call, so errno carries Win32 codes. */
enum { ErrorFileNotFound = 2, ErrorAccessDenied = 5, ErrorInvalidHandle = 6, ErrorServiceNotActive = 1062, ErrorInvalidWindowHandle = 1400 };

/* kernel32 */

uint32_t SetErrorMode(uint32_t mode) { return 0; }

/* A delete at the next boot is only scheduled: nothing here reboots. */
BOOL MoveFileEx(const WCHAR *existing, const WCHAR *destination, uint32_t flags) { return 1; }

/* Open file handles are numbers from a range no file descriptor reaches, so Mono never mistakes one for its own. */
#define FileHandleBase 0x40000000
static char openFiles[64][4096];

static void Utf8(const WCHAR *text, char *out, size_t size)
{
    size_t n = 0;
    for (; *text && n + 4 < size; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (text[1] - 0xDC00); text++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

HANDLE CreateFile(const WCHAR *name, uint32_t access, uint32_t share, HANDLE security, uint32_t creation, uint32_t flags, HANDLE template_)
{
    char path[4096];
    struct stat status;
    Utf8(name, path, sizeof path);
    if (stat(path, &status) != 0) { errno = ErrorFileNotFound; return -1; }
    for (int i = 0; i < 64; i++)
        if (!openFiles[i][0]) { strcpy(openFiles[i], path); return FileHandleBase + i; }
    errno = ErrorAccessDenied;
    return -1;
}

/* Class 4 is FileDispositionInfo. Windows deletes a marked file when its last handle closes; that
   close goes to Mono, not here, so a marked file goes at once and its handle is forgotten. */
BOOL SetFileInformationByHandle(HANDLE file, int32_t infoClass, const int32_t *info, int32_t size)
{
    int i = (int)(file - FileHandleBase);
    if (i < 0 || i >= 64 || !openFiles[i][0]) { errno = ErrorInvalidHandle; return 0; }
    if (infoClass == 4 && *info) { unlink(openFiles[i]); openFiles[i][0] = 0; }
    return 1;
}

/* advapi32: the service manager knows one service, and it is stopped, as the camera service is when no app uses a camera. */

HANDLE OpenSCManager(const WCHAR *machine, const WCHAR *database, uint32_t access) { return 1; }
HANDLE OpenService(HANDLE manager, const WCHAR *name, uint32_t access) { return 2; }

typedef struct { uint32_t Type, State, ControlsAccepted, Win32ExitCode, ServiceExitCode, CheckPoint, WaitHint, ProcessId, Flags; } ServiceStatus;

BOOL QueryServiceStatusEx(HANDLE service, int32_t level, ServiceStatus *status, int32_t size, int32_t *needed)
{
    memset(status, 0, sizeof *status);
    status->Type = 0x20; /* shares a process */
    status->State = 1;   /* stopped */
    *needed = sizeof *status;
    return 1;
}

BOOL ControlService(HANDLE service, uint32_t control, ServiceStatus *status)
{
    int32_t needed;
    QueryServiceStatusEx(service, 0, status, sizeof *status, &needed);
    errno = ErrorServiceNotActive;
    return 0;
}

/* Starting a service needs an administrator. */
BOOL StartService(HANDLE service, int32_t count, HANDLE arguments) { errno = ErrorAccessDenied; return 0; }
BOOL CloseServiceHandle(HANDLE handle) { return 1; }

/* user32: one monitor the size of xvfb-run's default screen, no taskbar; no window is minimized or
   maximized. Messages and the window menu are WindowManager.cs's, beside this file. */

BOOL SetProcessDPIAware(void) { return 1; }
BOOL SetWindowPos(HANDLE window, HANDLE insertAfter, int32_t x, int32_t y, int32_t width, int32_t height, uint32_t flags) { return 1; }
BOOL IsIconic(HANDLE window) { return 0; }
BOOL IsZoomed(HANDLE window) { return 0; }
BOOL TrackMouseEvent(void *tracking) { return 1; }

typedef struct { int32_t Left, Top, Right, Bottom; } Rect;
typedef struct { int32_t Size; Rect Monitor, WorkArea; uint32_t Flags; } MonitorInfo;

/* The stand-in sees no windows, so it cannot say where one is. */
BOOL GetWindowRect(HANDLE window, Rect *rect) { memset(rect, 0, sizeof *rect); errno = ErrorInvalidWindowHandle; return 0; }
HANDLE MonitorFromWindow(HANDLE window, uint32_t flags) { return 1; }

BOOL GetMonitorInfo(HANDLE monitor, MonitorInfo *info)
{
    Rect screen = { 0, 0, 1280, 1024 };
    info->Monitor = info->WorkArea = screen;
    info->Flags = 1; /* primary */
    return 1;
}

/* dwmapi: composition on, every attribute accepted; DWM handles no message itself. */

int32_t DwmExtendFrameIntoClientArea(HANDLE window, const void *margins) { return 0; }
int32_t DwmSetWindowAttribute(HANDLE window, int32_t attribute, const void *value, int32_t size) { return 0; }
BOOL DwmDefWindowProc(HANDLE window, uint32_t message, intptr_t wParam, intptr_t lParam, intptr_t *result) { *result = 0; return 0; }
