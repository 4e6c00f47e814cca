/*
 * Stand-in for Windows' Netapi32.dll (the local account database API), not the real library.
 * Built as libNetapi32.so so that Mono resolves [DllImport("Netapi32.dll")] on Linux
 * (see src/HandoffVerifier.cs). There is no Windows account database here, so every account
 * and group lookup reports "not found"; nothing is allocated.
 *
 * Types are pointer-sized or int so the x86_64 System V calling convention lines up with the
 * C# signatures (string -> pointer, int -> int, out nint -> void **, out/ref int -> int *).
 */
#include <stddef.h>

#if defined(__GNUC__)
#define EXPORT __attribute__((visibility("default")))
#else
#define EXPORT
#endif

#define NERR_Success        0
#define NERR_GroupNotFound  2220
#define NERR_UserNotFound   2221

/* NET_API_STATUS NetUserGetInfo(LPCWSTR servername, LPCWSTR username, DWORD level, LPBYTE *bufptr) */
EXPORT int NetUserGetInfo(const void *serverName, const void *userName, int level, void **bufPtr)
{
    (void)serverName; (void)userName; (void)level;
    if (bufPtr) *bufPtr = NULL;
    return NERR_UserNotFound;
}

/* NET_API_STATUS NetLocalGroupGetMembers(LPCWSTR servername, LPCWSTR localgroupname, DWORD level,
 *     LPBYTE *bufptr, DWORD prefmaxlen, LPDWORD entriesread, LPDWORD totalentries,
 *     PDWORD_PTR resumehandle) */
EXPORT int NetLocalGroupGetMembers(const void *serverName, const void *localGroupName, int level,
                                   void **bufPtr, int prefMaxLen, int *entriesRead,
                                   int *totalEntries, void *resumeHandle)
{
    (void)serverName; (void)localGroupName; (void)level; (void)prefMaxLen; (void)resumeHandle;
    if (bufPtr) *bufPtr = NULL;
    if (entriesRead) *entriesRead = 0;
    if (totalEntries) *totalEntries = 0;
    return NERR_GroupNotFound;
}

/* NET_API_STATUS NetApiBufferFree(LPVOID Buffer) -- the functions above never allocate. */
EXPORT int NetApiBufferFree(void *buffer)
{
    (void)buffer;
    return NERR_Success;
}
