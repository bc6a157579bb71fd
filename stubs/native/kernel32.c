/* Stand-in for kernel32.dll (Windows API), built as a Linux .so for Mono: not the real DLL.
   Processes come from /proc, system facts from uname/sysconf, disk space from statvfs.
   The last error (SetLastError = true) is errno, set to the Win32 code. */
#define _GNU_SOURCE
#include "common.h"
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <sched.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <sys/utsname.h>
#include <unistd.h>

#define ERROR_PATH_NOT_FOUND 3
#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_MORE_FILES 18
#define ERROR_BAD_LENGTH 24
#define ERROR_PROCESS_NOT_FOUND 31 /* the code Console.cs reads as "the process does not exist" */
#define ATTACH_PARENT_PROCESS (-1)
#define TH32CS_SNAPPROCESS 2

/* Layout of PROCESSENTRY32 as Console.cs declares it; Mono marshals its CharSet.Auto as ANSI
   (UTF-8) on Linux, so szExeFile is 260 bytes. */
typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    char szExeFile[260];
} PROCESSENTRY32;

typedef struct {
    size_t count, next;
    PROCESSENTRY32 entries[];
} Snapshot;

typedef struct {
    uint16_t wProcessorArchitecture, wReserved;
    uint32_t dwPageSize;
    void *lpMinimumApplicationAddress, *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    uint32_t dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
    uint16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

/* A Linux process shares the terminal of the process that started it from the start, so
   attaching to an existing process's console succeeds. */
int AttachConsole(int pid)
{
    if (pid == ATTACH_PARENT_PROCESS)
        pid = getppid();
    if (pid > 0 && (kill(pid, 0) == 0 || errno == EPERM))
        return 1;
    errno = ERROR_PROCESS_NOT_FOUND;
    return 0;
}

static int read_process(const char *pid, PROCESSENTRY32 *entry)
{
    char path[64], text[1024], exe[PATH_MAX];
    snprintf(path, sizeof path, "/proc/%s/stat", pid);
    FILE *file = fopen(path, "r");
    size_t length = file ? fread(text, 1, sizeof text - 1, file) : 0;
    if (file)
        fclose(file);
    text[length] = 0;
    char *open = strchr(text, '('), *close = strrchr(text, ')');
    int parent = 0, nice = 0;
    unsigned threads = 0;
    if (!open || !close || sscanf(close + 2, "%*c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %d %u",
                                  &parent, &nice, &threads) != 3)
        return 0;
    memset(entry, 0, sizeof *entry);
    entry->dwSize = sizeof *entry;
    entry->th32ProcessID = atoi(pid);
    entry->th32ParentProcessID = parent;
    entry->cntThreads = threads;
    entry->pcPriClassBase = nice < 0 ? 13 : nice > 0 ? 4 : 8; /* high, idle, normal class */
    snprintf(path, sizeof path, "/proc/%s/exe", pid);
    ssize_t n = readlink(path, exe, sizeof exe - 1);
    const char *name = open + 1;
    if (n > 0) {
        exe[n] = 0;
        name = strrchr(exe, '/') + 1;
    } else {
        *close = 0;
    }
    /* cut at a character boundary, so a long UTF-8 name stays valid */
    size_t cut = strlen(name) < sizeof entry->szExeFile ? strlen(name) : sizeof entry->szExeFile - 1;
    while (cut && cut < strlen(name) && (name[cut] & 0xC0) == 0x80)
        cut--;
    memcpy(entry->szExeFile, name, cut);
    return 1;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    (void)pid; /* ignored for process snapshots */
    Snapshot *snapshot = calloc(1, sizeof *snapshot);
    DIR *proc = flags & TH32CS_SNAPPROCESS ? opendir("/proc") : NULL;
    for (struct dirent *d; proc && (d = readdir(proc));) {
        if (d->d_name[0] < '1' || d->d_name[0] > '9')
            continue;
        snapshot = realloc(snapshot, sizeof *snapshot + (snapshot->count + 1) * sizeof(PROCESSENTRY32));
        snapshot->count += read_process(d->d_name, &snapshot->entries[snapshot->count]);
    }
    if (proc)
        closedir(proc);
    return snapshot;
}

/* Handles are snapshots or the pseudo handle of GetCurrentProcess, which stays open. */
int CloseHandle(Snapshot *snapshot)
{
    if (!snapshot || snapshot == (void *)-1) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    free(snapshot);
    return 1;
}

static int next_process(Snapshot *snapshot, PROCESSENTRY32 *entry)
{
    if (!snapshot || snapshot == (void *)-1) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (!entry || entry->dwSize < sizeof *entry) {
        errno = ERROR_BAD_LENGTH;
        return 0;
    }
    if (snapshot->next >= snapshot->count) {
        errno = ERROR_NO_MORE_FILES;
        return 0;
    }
    *entry = snapshot->entries[snapshot->next++];
    return 1;
}

int Process32First(Snapshot *snapshot, PROCESSENTRY32 *entry)
{
    if (snapshot && snapshot != (void *)-1)
        snapshot->next = 0;
    return next_process(snapshot, entry);
}

int Process32Next(Snapshot *snapshot, PROCESSENTRY32 *entry)
{
    return next_process(snapshot, entry);
}

void GetNativeSystemInfo(SYSTEM_INFO *info)
{
    struct utsname system;
    cpu_set_t cpus;
    uname(&system);
    memset(info, 0, sizeof *info);
    /* PROCESSOR_ARCHITECTURE_ and PROCESSOR_ values of the Windows SDK */
    if (!strcmp(system.machine, "x86_64")) {
        info->wProcessorArchitecture = 9;
        info->dwProcessorType = 8664;
    } else if (system.machine[0] == 'i' && !strcmp(system.machine + 2, "86")) {
        info->wProcessorArchitecture = 0;
        info->dwProcessorType = 586;
    } else {
        info->wProcessorArchitecture = !strcmp(system.machine, "aarch64") ? 12 : !strncmp(system.machine, "arm", 3) ? 5 : 0xFFFF;
    }
    info->dwPageSize = info->dwAllocationGranularity = sysconf(_SC_PAGESIZE);
    info->lpMinimumApplicationAddress = (void *)0x10000;
    info->lpMaximumApplicationAddress = (void *)(sizeof(void *) == 8 ? 0x7FFFFFFFFFFFUL : 0xBFFFFFFFUL);
    info->dwNumberOfProcessors = sysconf(_SC_NPROCESSORS_ONLN);
    if (sched_getaffinity(0, sizeof cpus, &cpus) == 0)
        for (unsigned i = 0; i < sizeof(uintptr_t) * 8; i++)
            if (CPU_ISSET(i, &cpus))
                info->dwActiveProcessorMask |= (uintptr_t)1 << i;
}

/* HardwareInfo declares it with CharSet.Auto, which Mono marshals as UTF-8 on Linux. */
int GetDiskFreeSpaceEx(const char *directory, uint64_t *available, uint64_t *total, uint64_t *free_bytes)
{
    char *path = standin_path(strdup(directory && *directory ? directory : "."));
    struct statvfs fs;
    int ok = statvfs(path, &fs) == 0;
    free(path);
    if (!ok) {
        errno = ERROR_PATH_NOT_FOUND;
        return 0;
    }
    if (available)
        *available = (uint64_t)fs.f_bavail * fs.f_frsize;
    if (total)
        *total = (uint64_t)fs.f_blocks * fs.f_frsize;
    if (free_bytes)
        *free_bytes = (uint64_t)fs.f_bfree * fs.f_frsize;
    return 1;
}

/* The pseudo handle of the current process, as on Windows. */
void *GetCurrentProcess(void)
{
    return (void *)-1;
}
