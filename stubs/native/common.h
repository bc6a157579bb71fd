/* Shared helpers of the native stand-ins for the Windows DLLs (msi.dll, kernel32, advapi32,
   user32, shell32) that the library P/Invokes under Mono on Linux; linked into each of them. */
#ifndef STANDIN_COMMON_H
#define STANDIN_COMMON_H
#include <stdint.h>

#pragma GCC visibility push(hidden)

/* UTF-16 string (CharSet.Unicode) to a malloc'd UTF-8 string; NULL stays NULL. */
char *standin_utf8(const uint16_t *text);
/* Maps a Windows path to a Linux one in place, as MONO_IOMAP does: "C:" dropped, '\' -> '/'. */
char *standin_path(char *path);
/* Creates a folder and its missing parents; 0 on success. */
int standin_mkdirs(const char *dir);
/* malloc'd path of a file in the stand-ins' state folder ($MSI_STANDIN_DIR, or
   /var/lib/msi-standin when unset); the folder is created when missing. */
char *standin_state_file(const char *name);
#pragma GCC visibility pop
#endif
