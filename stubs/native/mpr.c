/*
 * Stand-in for Windows' mpr.dll (the WNet mapped-network-drive API), not the real library.
 * Built as libmpr.so so that Mono resolves [DllImport("mpr.dll")] on Linux
 * (see src/NetworkHandoff.cs). There are no Windows drive letters or network providers here:
 * no drive is ever connected and reconnecting fails with "no network".
 *
 * Types are pointer-sized or int so the x86_64 System V calling convention lines up with the
 * C# signatures (string/StringBuilder/ref struct -> pointer, ref int -> int *, int -> int).
 * The W-suffixed names (the real Unicode exports) are provided as well.
 */
#include <stddef.h>

#if defined(__GNUC__)
#define EXPORT __attribute__((visibility("default")))
#else
#define EXPORT
#endif

#define ERROR_NO_NETWORK     1222
#define ERROR_NOT_CONNECTED  2250

/* DWORD WNetGetConnection(LPCWSTR lpLocalName, LPWSTR lpRemoteName, LPDWORD lpnLength) */
EXPORT int WNetGetConnection(const void *localName, void *remoteName, int *length)
{
    (void)localName; (void)remoteName; (void)length;
    return ERROR_NOT_CONNECTED;
}

EXPORT int WNetGetConnectionW(const void *localName, void *remoteName, int *length)
{
    return WNetGetConnection(localName, remoteName, length);
}

/* DWORD WNetAddConnection2(LPNETRESOURCEW lpNetResource, LPCWSTR lpPassword, LPCWSTR lpUserName,
 *     DWORD dwFlags) */
EXPORT int WNetAddConnection2(void *netResource, const void *password, const void *userName, int flags)
{
    (void)netResource; (void)password; (void)userName; (void)flags;
    return ERROR_NO_NETWORK;
}

EXPORT int WNetAddConnection2W(void *netResource, const void *password, const void *userName, int flags)
{
    return WNetAddConnection2(netResource, password, userName, flags);
}
