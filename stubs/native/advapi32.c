/* Stand-in for advapi32.dll (Windows API), built as a Linux .so for Mono: not the real DLL.
   Registry keys live in Mono's own registry store, so Microsoft.Win32.Registry sees them:
   HKEY_LOCAL_MACHINE is the folder LocalMachine in $MONO_REGISTRY_PATH (Mono's default
   /etc/mono/registry when unset), a key is a folder with its lower-case name, and a volatile
   key sits under volatile-keys/LocalMachine. Mono drops the volatile keys when the boot time
   in last-btime is not the system's (/proc/stat btime), so they vanish with a restart.
   The shutdown privilege is held by root or a process with CAP_SYS_BOOT.
   The last error (SetLastError = true) is errno, set to the Win32 code. */
#define _GNU_SOURCE
#include "common.h"
#include <errno.h>
#include <ftw.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_NO_SUCH_PRIVILEGE 1313
#define HKEY_LOCAL_MACHINE 0x80000002u
#define REG_OPTION_VOLATILE 1
#define REG_CREATED_NEW_KEY 1
#define REG_OPENED_EXISTING_KEY 2
#define SE_SHUTDOWN_PRIVILEGE 19 /* the LUID Windows gives SeShutdownPrivilege */
#define SE_PRIVILEGE_ENABLED 2
#define CAP_SYS_BOOT 22

typedef struct { char path[1]; } Key; /* an open key: its path below HKEY_LOCAL_MACHINE */

typedef struct {
    uint32_t PrivilegeCount;
    struct { uint32_t LowPart; int32_t HighPart; uint32_t Attributes; } Privileges[1];
} TOKEN_PRIVILEGES;

static int token; /* the one process token this stand-in hands out */

static const char *store(void)
{
    const char *path = getenv("MONO_REGISTRY_PATH");
    return path && *path ? path : "/etc/mono/registry";
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)st, (void)flag, (void)ftw;
    return remove(path);
}

/* What Mono does before it first reads the store: volatile keys from before the last restart
   are dropped, and the current boot time is registered. */
static void check_boot_time(void)
{
    char path[4096], line[256], registered[32] = "", boot[32] = "";
    FILE *file = fopen("/proc/stat", "r");
    while (file && fgets(line, sizeof line, file))
        if (sscanf(line, "btime %31s", boot) == 1)
            break;
    if (file)
        fclose(file);
    snprintf(path, sizeof path, "%s/last-btime", store());
    if ((file = fopen(path, "r"))) {
        if (!fscanf(file, "%31s", registered))
            registered[0] = 0;
        fclose(file);
    }
    if (!strcmp(registered, boot))
        return;
    snprintf(path, sizeof path, "%s/volatile-keys", store());
    nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    standin_mkdirs(store());
    snprintf(path, sizeof path, "%s/last-btime", store());
    if ((file = fopen(path, "w"))) {
        fprintf(file, "%s\n", boot);
        fclose(file);
    }
}

/* Path of a subkey of HKEY_LOCAL_MACHINE (the only hive the callers pass), in Mono's spelling:
   lower case, '/' between the names. NULL for another hive. */
static char *key_path(uint32_t hive, const char *sub)
{
    if (hive != HKEY_LOCAL_MACHINE)
        return NULL;
    char *path = strdup(sub ? sub : ""), *out = path;
    for (const char *s = path; *s; s++) {
        char c = *s == '\\' ? '/' : *s >= 'A' && *s <= 'Z' ? *s + 32 : *s;
        if (c != '/' || (out > path && out[-1] != '/'))
            *out++ = c;
    }
    while (out > path && out[-1] == '/')
        out--;
    *out = 0;
    return path;
}

static char *folder(const char *key, int is_volatile)
{
    char *path = malloc(strlen(store()) + strlen(key) + 40);
    sprintf(path, "%s/%sLocalMachine/%s", store(), is_volatile ? "volatile-keys/" : "", key);
    return path;
}

static int key_exists(const char *key)
{
    struct stat st;
    int found = 0;
    for (int is_volatile = 0; is_volatile < 2 && !found; is_volatile++) {
        char *path = folder(key, is_volatile);
        found = stat(path, &st) == 0 && S_ISDIR(st.st_mode);
        free(path);
    }
    return found;
}

static uintptr_t new_key(const char *path)
{
    Key *key = malloc(sizeof *key + strlen(path));
    strcpy(key->path, path);
    return (uintptr_t)key;
}

int RegOpenKeyExW(uint32_t hive, const uint16_t *sub_key, uint32_t options, int32_t sam, uintptr_t *result)
{
    (void)options, (void)sam;
    char *sub = standin_utf8(sub_key), *path = key_path(hive, sub);
    int rc = !path ? ERROR_INVALID_HANDLE : ERROR_FILE_NOT_FOUND;
    if (path) {
        check_boot_time();
        if (key_exists(path)) {
            *result = new_key(path);
            rc = ERROR_SUCCESS;
        }
    }
    free(sub);
    free(path);
    return rc;
}

/* lpSubKey and lpClass come as UTF-8: the declaration has no CharSet, so Mono uses ANSI. */
int RegCreateKeyEx(uint32_t hive, const char *sub, int reserved, const char *key_class, int options, int sam,
                   void *security, uintptr_t *result, int *disposition)
{
    (void)key_class, (void)sam, (void)security;
    char *path = key_path(hive, sub);
    if (!path)
        return ERROR_INVALID_HANDLE;
    if (reserved || !result) {
        free(path);
        return ERROR_INVALID_PARAMETER;
    }
    check_boot_time();
    int existed = key_exists(path);
    if (!existed) {
        char *dir = folder(path, options & REG_OPTION_VOLATILE);
        standin_mkdirs(dir);
        free(dir);
    }
    *result = new_key(path);
    if (disposition)
        *disposition = existed ? REG_OPENED_EXISTING_KEY : REG_CREATED_NEW_KEY;
    free(path);
    return ERROR_SUCCESS;
}

int RegCloseKey(uintptr_t key)
{
    if ((uint32_t)key == HKEY_LOCAL_MACHINE)
        return ERROR_SUCCESS;
    if (key < 0x10000)
        return ERROR_INVALID_HANDLE;
    free((Key *)key);
    return ERROR_SUCCESS;
}

int OpenProcessToken(void *process, uint32_t access, void **result)
{
    (void)access;
    if (process != (void *)-1 || !result) { /* only the current process's pseudo handle */
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    *result = &token;
    return 1;
}

int LookupPrivilegeValueW(const uint16_t *system, const uint16_t *name, uint32_t luid[2])
{
    char *text = standin_utf8(name);
    int found = !system && text && !strcasecmp(text, "SeShutdownPrivilege");
    free(text);
    if (!found) {
        errno = ERROR_NO_SUCH_PRIVILEGE;
        return 0;
    }
    luid[0] = SE_SHUTDOWN_PRIVILEGE;
    luid[1] = 0;
    return 1;
}

static int holds_shutdown_privilege(void)
{
    char line[256];
    unsigned long long caps = 0;
    FILE *file = fopen("/proc/self/status", "r");
    while (file && fgets(line, sizeof line, file))
        sscanf(line, "CapEff: %llx", &caps);
    if (file)
        fclose(file);
    return geteuid() == 0 || (caps >> CAP_SYS_BOOT & 1);
}

/* As on Windows, success with ERROR_NOT_ALL_ASSIGNED as the last error when a privilege is
   not held. */
int AdjustTokenPrivileges(void *handle, int disable_all, TOKEN_PRIVILEGES *state, uint32_t length,
                          TOKEN_PRIVILEGES *previous, uint32_t *returned)
{
    (void)length, (void)previous;
    if (handle != &token || (!disable_all && !state)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (returned)
        *returned = 0;
    errno = ERROR_SUCCESS;
    for (uint32_t i = 0; !disable_all && i < state->PrivilegeCount; i++)
        if (state->Privileges[i].Attributes & SE_PRIVILEGE_ENABLED
            && (state->Privileges[i].LowPart != SE_SHUTDOWN_PRIVILEGE || !holds_shutdown_privilege()))
            errno = ERROR_NOT_ALL_ASSIGNED;
    return 1;
}
