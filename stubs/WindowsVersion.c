/* Stand-in for the Windows version calls that GetOSVersion makes: kernel32's GetVersionEx (loaded
 * with LD_PRELOAD, as Mono binds kernel32.dll to the process's own symbols) and user32's
 * GetSystemMetrics (this library, named libuser32.so on LD_LIBRARY_PATH).
 * Settings: WINDOWS_VERSION="MAJOR.MINOR.PRODUCTTYPE" (e.g. 6.1.1 for a workstation, 6.1.3 for a
 * server); GetVersionEx fails when it is not set. WINDOWS_SM_SERVERR2 is the SM_SERVERR2 metric. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    int dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
    char szCSDVersion[128];
    unsigned short wServicePackMajor, wServicePackMinor, wSuiteMask;
    unsigned char wProductType, wReserved;
} OSVERSIONINFOEXA;

int GetVersionEx(OSVERSIONINFOEXA *osvi)
{
    const char *setting = getenv("WINDOWS_VERSION");
    int major, minor, product;
    if (setting == NULL || osvi->dwOSVersionInfoSize != sizeof(OSVERSIONINFOEXA)
        || sscanf(setting, "%d.%d.%d", &major, &minor, &product) != 3)
        return 0;
    memset((char *)osvi + sizeof(int), 0, sizeof(OSVERSIONINFOEXA) - sizeof(int));
    osvi->dwMajorVersion = major;
    osvi->dwMinorVersion = minor;
    osvi->dwPlatformId = 2; /* VER_PLATFORM_WIN32_NT */
    osvi->wProductType = (unsigned char)product;
    return 1;
}

int GetSystemMetrics(int metric)
{
    const char *setting = metric == 89 ? getenv("WINDOWS_SM_SERVERR2") : NULL;
    return setting == NULL ? 0 : atoi(setting);
}
