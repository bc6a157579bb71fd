/* Stand-in for user32.dll (Windows API), built as a Linux .so for Mono: not the real DLL.
   ExitWindowsEx never logs off, shuts down or restarts this machine: it appends the request
   to exitwindows.log in the stand-ins' state folder ($MSI_STANDIN_DIR, /var/lib/msi-standin
   when unset) and reports success. */
#include "common.h"
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5

int ExitWindowsEx(uint32_t flags, uint32_t reason)
{
    static const char *names[] = { "EWX_SHUTDOWN", "EWX_REBOOT", "EWX_FORCE", "EWX_POWEROFF", "EWX_FORCEIFHUNG" };
    char *path = standin_state_file("exitwindows.log"), stamp[32];
    FILE *log = fopen(path, "a");
    free(path);
    if (!log) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    fprintf(log, "%s pid %d ExitWindowsEx flags 0x%x reason 0x%x:%s", stamp, (int)getpid(), flags, reason,
            flags & 0x1F ? "" : " EWX_LOGOFF");
    for (int bit = 0; bit < 5; bit++)
        if (flags & 1u << bit)
            fprintf(log, " %s", names[bit]);
    fputc('\n', log);
    fclose(log);
    return 1;
}
