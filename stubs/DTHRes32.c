/* Stand-in for DTHRes32.dll, the time service's client library, for running src/Program.cs on
   Linux: only the calls the program makes. The service is played by a text file that stands for
   its shared memory section, named by the environment variable DTH_SECTION. Its one line holds
   four whitespace-separated integers:
       version running status offset
   version: the layout's version, only 1 is accepted; running: 1 while the service runs, 0 when
   it has stopped; status: the sync status handed out as it is; offset: the service's correction
   of the system clock, in 100 ns units, signed.
   Errors are Win32 codes, set in errno: 2 no section file, 5 access denied, 10 not four integers
   or another version, 1062 the service is not running. */
#include <errno.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/inotify.h>
#include <time.h>
#include <unistd.h>
#include "kernel32.h"

typedef struct
{
    uint16_t wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

/* Reads the section: 0, or the error that tells why it can't be used, also set in errno. */
static int ReadSection(uint32_t *status, long long *offset)
{
    const char *path = getenv("DTH_SECTION");
    FILE *f = path ? fopen(path, "r") : NULL;
    int version, running, err = 2;
    if (f)
    {
        if (fscanf(f, "%d %d %u %lld", &version, &running, status, offset) != 4 || version != 1)
            err = 10;
        else
            err = running ? 0 : 1062;
        fclose(f);
    }
    else if (path && errno == EACCES)
        err = 5;
    errno = err;
    return err;
}

/* The system clock plus the section's offset, or the plain system clock and the error. */
static int DomainTime(uint64_t *t)
{
    uint32_t status;
    long long offset;
    FILETIME ft;
    int err = ReadSection(&status, &offset);
    GetSystemTimeAsFileTime(&ft);
    *t = ((uint64_t)ft.dwHighDateTime << 32 | ft.dwLowDateTime) + (err ? 0 : offset);
    return err;
}

/* A handle signalled each time a file in the section's folder is written, moved in or removed. */
uint32_t GetDomainTimeNotifyHandle(void)
{
    const char *path = getenv("DTH_SECTION");
    char folder[PATH_MAX];
    int fd;
    if (!path || access(path, F_OK) != 0)
    {
        errno = 2;
        return 0;
    }
    snprintf(folder, sizeof folder, "%s", path);
    fd = inotify_init();
    if (fd >= 0 && inotify_add_watch(fd, dirname(folder), IN_CLOSE_WRITE | IN_MOVED_TO | IN_DELETE) < 0)
    {
        close(fd);
        fd = -1;
    }
    return fd < 0 ? 0 : (uint32_t)fd;
}

int GetDomainTimeStatus(uint32_t *iStatus)
{
    long long offset;
    return ReadSection(iStatus, &offset) == 0;
}

int GetDomainTimeAsFileTime(FILETIME *lpFileTime)
{
    uint64_t t;
    int err = DomainTime(&t);
    lpFileTime->dwLowDateTime = (uint32_t)t;
    lpFileTime->dwHighDateTime = (uint32_t)(t >> 32);
    return err == 0;
}

/* The domain time in the local time zone: 0, or the error. */
int GetLocalDomainTime(SYSTEMTIME *lpSystemTime)
{
    uint64_t t;
    int err = DomainTime(&t);
    time_t seconds = (time_t)((t - FILETIME_UNIX_EPOCH) / 10000000);
    struct tm tm;
    if (err)
        return err;
    localtime_r(&seconds, &tm);
    lpSystemTime->wYear = tm.tm_year + 1900;
    lpSystemTime->wMonth = tm.tm_mon + 1;
    lpSystemTime->wDayOfWeek = tm.tm_wday;
    lpSystemTime->wDay = tm.tm_mday;
    lpSystemTime->wHour = tm.tm_hour;
    lpSystemTime->wMinute = tm.tm_min;
    lpSystemTime->wSecond = tm.tm_sec;
    lpSystemTime->wMilliseconds = t / 10000 % 1000;
    return 0;
}
