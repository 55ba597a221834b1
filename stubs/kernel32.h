/* Stand-in for Windows' kernel32.dll: the FILETIME and system clock that the DTHRes32.dll
   stand-in uses too. */
#include <stdint.h>

/* 1970-01-01 UTC as 100 ns intervals since 1601-01-01 UTC. */
#define FILETIME_UNIX_EPOCH 116444736000000000ULL

typedef struct { uint32_t dwLowDateTime, dwHighDateTime; } FILETIME;

void GetSystemTimeAsFileTime(FILETIME *lpFileTime);
