/*
 * Builds a HandoffCheck for a restore target. It starts from DestinationProfileGuard.Check and
 * reads the machine-wide sign-in policies. For a profile with a SID, it also probes the local
 * account through Netapi32 and the Winlogon UserList key. Each probe writes into the shared
 * result. Findings are then appended and one status is chosen: repair_required for any hard
 * failure, sign_in_pending when no first sign-in is proven, otherwise ready. Native buffers are
 * freed in finally blocks, and failed probes or registry reads count as absent signals rather than
 * errors.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace ZenlaNex;

/// <summary>
/// Read-only verification that the restored destination account is prepared for its
/// first interactive Windows sign-in. This deliberately does not set passwords, create
/// policies, edit registry entries, or suppress cloud onboarding prompts.
/// </summary>
public static class HandoffVerifier
{
    /// <summary>
    /// These constants follow Netapi32 conventions: 0 is success, and -1 as the preferred length
    /// lets the API size the buffer for all entries. UfAccountDisable is the account-disabled bit
    /// tested in the level-1 user flags.
    /// </summary>
    private const int NerrSuccess = 0;
    private const int MaxPreferredLength = -1;
    private const uint UfAccountDisable = 0x0002;

    /// <summary>
    /// A level-0 group member entry is a single pointer to the member's SID, so the array is
    /// stepped by pointer size.
    /// </summary>
    private struct LocalGroupMembersInfo0
    {
        public nint Sid;
    }

    /// <summary>
    /// This is the level-1 user record, read through PtrToStructure. Field order and types must
    /// match the native sequential layout, or Flags would be read from the wrong offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo1
    {
        public nint Name;
        public nint Password;
        public uint PasswordAge;
        public uint Priv;
        public nint HomeDir;
        public nint Comment;
        public uint Flags;
        public nint ScriptPath;
    }

    /// <summary>
    /// This is the level-11 record, used only for LastLogon. Every earlier field is kept so that
    /// LastLogon lands at the right offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo11
    {
        public nint Name;
        public nint Comment;
        public nint UserComment;
        public nint FullName;
        public uint Priv;
        public uint AuthFlags;
        public uint PasswordAge;
        public nint HomeDir;
        public nint Parms;
        public uint LastLogon;
        public uint LastLogoff;
        public uint BadPwCount;
        public uint NumLogons;
        public nint LogonServer;
        public uint CountryCode;
        public nint Workstations;
        public uint MaxStorage;
        public uint UnitsPerWeek;
        public nint LogonHours;
        public uint CodePage;
    }

    /// <summary>
    /// A null server name in these calls targets the local machine.
    /// </summary>
    [DllImport("Netapi32.dll", EntryPoint = "NetUserGetInfo", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(
        string? serverName,
        string userName,
        int level,
        out nint bufPtr);

    [DllImport("Netapi32.dll", EntryPoint = "NetLocalGroupGetMembers", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(
        string? serverName,
        string localGroupName,
        int level,
        out nint bufPtr,
        int prefMaxLen,
        out int entriesRead,
        out int totalEntries,
        ref int resumeHandle);

    [DllImport("Netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(nint buffer);

    /// <summary>
    /// AccountRemapApproved is set only when the names actually differ and allowAccountRemap is
    /// true. As a result, the mismatch finding and the approval finding are never both added.
    /// </summary>
    public static HandoffCheck Check(
        MachineInventory manifest,
        string targetProfile,
        bool allowAccountRemap = false)
    {
        var profileCheck = DestinationProfileGuard.Check(manifest, targetProfile);
        var result = new HandoffCheck
        {
            ProfileExists = profileCheck.Exists,
            ProfileAssigned = profileCheck.Assigned,
            SourceMatches = profileCheck.SourceMatches,
            AccountRemapApproved = allowAccountRemap && !profileCheck.SourceMatches,
            SourceName = profileCheck.SourceName,
            DestinationName = profileCheck.DestinationName,
            ProfilePath = profileCheck.ProfilePath,
            Sid = profileCheck.Sid
        };

        // Policies are read first so their flags are on the result for the advisory findings
        // below. They never feed into hardFailure.
        ReadPolicies(result);

        if (!result.ProfileExists) result.Findings.Add("Destination profile directory does not exist.");
        if (!result.ProfileAssigned) result.Findings.Add("Destination profile is not registered to a Windows SID.");
        if (!result.SourceMatches && !result.AccountRemapApproved)
            result.Findings.Add($"Source user {result.SourceName} does not match destination account {result.DestinationName}.");
        else if (result.AccountRemapApproved)
            result.Findings.Add($"Intentional account remap approved: {result.SourceName} → {result.DestinationName}.");

        // ProfileAssigned already implies a non-blank SID. Without it the account probes are
        // skipped and the status ends as repair_required.
        if (result.ProfileAssigned && !string.IsNullOrWhiteSpace(result.Sid))
        {
            try
            {
                // Translating the SID to an account name can throw for an unknown or orphaned SID,
                // in which case the destination name is shown instead.
                result.ResolvedAccount = new SecurityIdentifier(result.Sid).Translate(typeof(NTAccount)).Value;
            }
            catch
            {
                result.ResolvedAccount = result.DestinationName;
            }

            // The lookup is by DestinationName, the part after any backslash, not by SID. A name
            // missing from the local user table goes to the else branch.
            if (TryGetLocalUser(result.DestinationName, out var enabled, out var lastLogon))
            {
                result.IsLocalAccount = true;
                result.AccountEnabled = enabled;
                result.LastLogonLocal = lastLogon;
                // A recorded last logon is taken as proof of a first interactive sign-in. A zero
                // LastLogon leaves it null and unverified.
                result.FirstSignInVerified = lastLogon.HasValue;
                result.DirectMemberOfUsers = IsMemberOfBuiltinUsers(result.Sid);
                result.ExplicitlyHidden = IsExplicitlyHidden(result.DestinationName);

                if (!result.AccountEnabled) result.Findings.Add("Local destination account is disabled.");
                if (!result.DirectMemberOfUsers)
                    result.Findings.Add("Local account is not directly listed in the built-in Users group. This is advisory; effective sign-in rights can come from other groups or local policy.");
                if (result.ExplicitlyHidden) result.Findings.Add("Local destination account is explicitly hidden by Winlogon SpecialAccounts\\UserList.");
                if (!result.FirstSignInVerified) result.Findings.Add("Destination account has not completed its first interactive Windows sign-in.");
            }
            else
            {
                // Microsoft account display strings and directory accounts are valid Windows
                // sign-in principals but are not always present in the local SAM user table.
                result.IsLocalAccount = false;
                result.AccountEnabled = true;
                result.DirectMemberOfUsers = true;
                result.ExplicitlyHidden = false;
                // ProfileAssigned is always true inside this block, so for non-local accounts
                // first sign-in reduces to whether the profile folder exists.
                result.FirstSignInVerified = result.ProfileExists && result.ProfileAssigned;
            }
        }

        if (result.DontDisplayLastUserName)
            result.Findings.Add("Windows policy hides the last signed-in username; the user may see an Other user prompt.");
        if (result.HideFastUserSwitching)
            result.Findings.Add("Fast User Switching is hidden by policy.");
        // Only an explicit 0 triggers this finding; a missing value (null) is treated as no
        // policy.
        if (result.EnumerateLocalUsers.HasValue && result.EnumerateLocalUsers.Value == 0)
            result.Findings.Add("Local-user enumeration is disabled by policy; local accounts may not appear as sign-in tiles.");

        // A disabled or hidden account is a hard failure only for local accounts, and Users
        // membership never blocks. Example: the source matches, the profile exists and is
        // assigned, and the local account is enabled, but lastLogon is null; the result is
        // sign_in_pending.
        var hardFailure = !result.ProfileExists ||
            !result.ProfileAssigned ||
            (!result.SourceMatches && !result.AccountRemapApproved) ||
            (result.IsLocalAccount && (!result.AccountEnabled || result.ExplicitlyHidden));
        if (hardFailure)
        {
            result.Status = "repair_required";
            result.ReadyForHandoff = false;
            result.Message = "Destination identity needs repair before this migration can be handed off.";
        }
        else if (!result.FirstSignInVerified)
        {
            result.Status = "sign_in_pending";
            result.ReadyForHandoff = false;
            result.Message = $"Restore target is valid, but {result.DestinationName} must complete one interactive Windows sign-in.";
        }
        else
        {
            result.Status = "ready";
            result.ReadyForHandoff = true;
            result.Message = $"User handoff verified for {result.DestinationName}.";
        }

        return result;
    }

    /// <summary>
    /// This returns true once the level-1 lookup succeeds. The level-11 lookup is best-effort: if
    /// it fails, lastLogon stays null but the account is still reported as local. Each buffer is
    /// freed in its own finally, including on an early return.
    /// </summary>
    private static bool TryGetLocalUser(string userName, out bool enabled, out DateTime? lastLogon)
    {
        enabled = false;
        lastLogon = null;
        var infoPtr = nint.Zero;
        try
        {
            var status = NetUserGetInfo(null, userName, 1, out infoPtr);
            if (status != NerrSuccess || infoPtr == nint.Zero) return false;
            var info = Marshal.PtrToStructure<UserInfo1>(infoPtr);
            // The account counts as enabled when the disable bit is clear. For example, flags
            // 0x0203 have the bit set and mean disabled, while 0x0201 means enabled.
            enabled = (info.Flags & UfAccountDisable) == 0;
        }
        finally
        {
            if (infoPtr != nint.Zero) NetApiBufferFree(infoPtr);
        }

        var lastLogonPtr = nint.Zero;
        try
        {
            var status = NetUserGetInfo(null, userName, 11, out lastLogonPtr);
            if (status == NerrSuccess && lastLogonPtr != nint.Zero)
            {
                var info = Marshal.PtrToStructure<UserInfo11>(lastLogonPtr);
                // LastLogon is read as Unix seconds and converted to local time. The code treats 0
                // as no recorded logon.
                if (info.LastLogon != 0)
                    lastLogon = DateTimeOffset.FromUnixTimeSeconds(info.LastLogon).LocalDateTime;
            }
        }
        finally
        {
            if (lastLogonPtr != nint.Zero) NetApiBufferFree(lastLogonPtr);
        }

        return true;
    }

    /// <summary>
    /// This compares SID strings rather than names, and only against direct members of the built-in
    /// Users group, so nested or indirect membership returns false.
    /// </summary>
    private static bool IsMemberOfBuiltinUsers(string sidValue)
    {
        if (string.IsNullOrWhiteSpace(sidValue)) return false;
        string groupName;
        try
        {
            // The group name is resolved from its well-known SID because the name is localised on
            // non-English Windows. If that fails, the literal name Users is tried.
            var usersGroupSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var groupAccount = usersGroupSid.Translate(typeof(NTAccount));
            groupName = groupAccount.Value.Contains('\\')
                ? groupAccount.Value.Split('\\')[^1]
                : groupAccount.Value;
        }
        catch
        {
            groupName = "Users";
        }

        var dataPtr = nint.Zero;
        try
        {
            var resume = 0;
            var status = NetLocalGroupGetMembers(
                null,
                groupName,
                0,
                out dataPtr,
                MaxPreferredLength,
                out var entriesRead,
                out _,
                ref resume);
            // Status 234 is accepted alongside success; in either case, only the entriesRead
            // entries in the returned buffer are scanned.
            if ((status != NerrSuccess && status != 234) || dataPtr == nint.Zero) return false;

            var itemSize = Marshal.SizeOf<LocalGroupMembersInfo0>();
            var current = dataPtr;
            for (var index = 0; index < entriesRead; index++)
            {
                var member = Marshal.PtrToStructure<LocalGroupMembersInfo0>(current);
                if (member.Sid != nint.Zero)
                {
                    try
                    {
                        var memberSid = new SecurityIdentifier(member.Sid).Value;
                        // Returning from inside the loop still frees the buffer through the
                        // finally block.
                        if (memberSid.Equals(sidValue, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch
                    {
                        // Unresolvable legacy members are ignored for this advisory signal.
                    }
                }
                // Each step advances by the struct size, which is one pointer, to reach the next
                // entry.
                current = nint.Add(current, itemSize);
            }
        }
        finally
        {
            if (dataPtr != nint.Zero) NetApiBufferFree(dataPtr);
        }
        return false;
    }

    /// <summary>
    /// An account counts as hidden only when the UserList key holds a value named after the account
    /// that converts to 0. A missing key or value, any other number, or a read or conversion error
    /// all report not hidden.
    /// </summary>
    private static bool IsExplicitlyHidden(string userName)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\SpecialAccounts\UserList");
            var value = key?.GetValue(userName);
            return value is not null && Convert.ToInt32(value) == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Missing values leave the two flags false. EnumerateLocalUsers stays null when absent, so
    /// callers can tell an absent policy from an explicit 0.
    /// </summary>
    private static void ReadPolicies(HandoffCheck result)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            // The ?? 0 covers a missing key: key is then null, GetValue is never called, and the
            // conversion sees 0.
            result.DontDisplayLastUserName = Convert.ToInt32(key?.GetValue("DontDisplayLastUserName", 0) ?? 0) != 0;
            result.HideFastUserSwitching = Convert.ToInt32(key?.GetValue("HideFastUserSwitching", 0) ?? 0) != 0;
            var value = key?.GetValue("EnumerateLocalUsers");
            result.EnumerateLocalUsers = value is null ? null : Convert.ToInt32(value);
        }
        catch
        {
            // Advisory only; absence or inaccessible policy hive info result in no finding.
        }
    }
}
