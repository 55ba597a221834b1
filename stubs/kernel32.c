/* Stand-in for Windows' kernel32.dll, for running src/Program.cs on Linux: only the calls the
   program makes. A handle is a file descriptor, signalled while it has something to read. */
#include <errno.h>
#include <poll.h>
#include <time.h>
#include <unistd.h>
#include "kernel32.h"

void GetSystemTimeAsFileTime(FILETIME *lpFileTime)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    uint64_t t = (uint64_t)ts.tv_sec * 10000000 + ts.tv_nsec / 100 + FILETIME_UNIX_EPOCH;
    lpFileTime->dwLowDateTime = (uint32_t)t;
    lpFileTime->dwHighDateTime = (uint32_t)(t >> 32);
}

/* Waits until the handle is signalled, then consumes what is pending, as an auto-reset event. */
int WaitForSingleObject(uint32_t hHandle, int dwMilliseconds)
{
    struct pollfd p = { (int)hHandle, POLLIN, 0 };
    char pending[4096];
    int r;
    do
        r = poll(&p, 1, dwMilliseconds);
    while (r < 0 && errno == EINTR);
    if (r == 0)
        return 0x102; /* WAIT_TIMEOUT */
    if (r < 0 || read(p.fd, pending, sizeof pending) < 0)
        return (int)0xFFFFFFFF; /* WAIT_FAILED */
    return 0; /* WAIT_OBJECT_0 */
}

uint32_t CloseHandle(uint32_t hHandle)
{
    return close((int)hHandle) == 0;
}
