/* Stand-in for shell32.dll (Windows API), built as a Linux .so for Mono: not the real DLL.
   Special folders map to the Linux folders that serve the same purpose. */
#include "common.h"
#include <string.h>

#define CSIDL_COMMON_PROGRAMS 0x17

/* ShortcutHelpers declares it without CharSet, so Mono passes an ANSI (UTF-8) buffer. */
int SHGetSpecialFolderPath(void *owner, char *path, int folder, int create)
{
    (void)owner;
    /* the all-users start menu programs: the system-wide menu entries */
    const char *linux_folder = folder == CSIDL_COMMON_PROGRAMS ? "/usr/share/applications" : NULL;
    if (!linux_folder || (create && standin_mkdirs(linux_folder)))
        return 0;
    strcpy(path, linux_folder);
    return 1;
}
