/*
 * Checks whether the mapped network drives recorded in a bundle's captured registry settings exist
 * in the current Windows session, and can reconnect the missing ones. ReadExpectedMappings pulls
 * the drive letter, remote path and provider from the Network\<letter> entries of the settings
 * JSON. Verify first decides whether the process runs as the target user, and only then passes
 * each mapping to CheckOne. CheckOne queries the live connection, then the remembered HKCU entry,
 * then may call WNetAddConnection2, and confirms reachability with a time-limited probe of the
 * drive root. Every outcome is a status string that Verify tallies into counters and an overall
 * verdict.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace ZenlaNex;

/// <summary>
/// One mapped drive as read from the bundle: Drive is an upper-case letter plus colon such as "Z:",
/// and RemotePath is trimmed and never blank.
/// </summary>
public sealed class NetworkDriveMapping
{
    public string Drive { get; set; } = "";
    public string RemotePath { get; set; } = "";
    public string ProviderName { get; set; } = "";
}

/// <summary>
/// Summary returned by Verify; each counter counts drives whose CheckOne status matched, Errors
/// takes any status outside the known set, and Drives keeps per-drive detail in the order of the
/// expected list.
/// </summary>
public sealed class NetworkHandoffResult
{
    public bool Ready { get; set; }
    public bool RunningAsTargetUser { get; set; }
    public string Status { get; set; } = "none";
    public string TargetAccount { get; set; } = "";
    public string TargetProfile { get; set; } = "";
    public int Expected { get; set; }
    public int Connected { get; set; }
    public int Reconnected { get; set; }
    public int CredentialsRequired { get; set; }
    public int Unreachable { get; set; }
    public int Conflicts { get; set; }
    public int Errors { get; set; }
    public List<NetworkDriveCheck> Drives { get; set; } = new();
}

public static class NetworkDriveHandoff
{
    private const int NoError = 0;
    /// <summary>
    /// Returned by WNetGetConnection when the buffer is too small; the length argument then holds
    /// the size required.
    /// </summary>
    private const int ErrorMoreData = 234;
    /// <summary>
    /// Asks WNetAddConnection2 to remember the connection in the user profile so it is restored at
    /// later sign-ins.
    /// </summary>
    private const int ConnectUpdateProfile = 0x00000001;
    private const int ResourceTypeDisk = 0x00000001;

    /// <summary>
    /// Sequential layout with Unicode strings so the struct marshals as the NETRESOURCE structure
    /// that the mpr.dll calls expect.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string LocalName;
        public string RemoteName;
        public string Comment;
        public string Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NetResource netResource, string password, string userName, int flags);

    /// <summary>
    /// Returns an empty list when the bundle has no settings file or the file holds no settings,
    /// but throws when the file exists and cannot be parsed. Only Network\&lt;letter&gt; keys
    /// count, grouped by drive, and a drive without a non-blank RemotePath is dropped; Network\z
    /// with RemotePath " \\srv\share " gives Drive "Z:" and RemotePath "\\srv\share".
    /// </summary>
    public static List<NetworkDriveMapping> ReadExpectedMappings(string bundle)
    {
        string path = Path.Combine(bundle, "RegistryHandoff", "safe-user-settings.json");
        if (!File.Exists(path))
            return new();
        RegistryHandoffDocument? document;
        try
        {
            // An unreadable or malformed settings file is an error, not a bundle with no mappings.
            document = JsonSerializer.Deserialize<RegistryHandoffDocument>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception ex)
        {
            throw new InvalidDataException("The bundle's mapped-drive settings could not be read: " + ex.Message, ex);
        }
        if (document is null || document.Settings.Count == 0)
            return new();

        // The filter runs first so the grouping lambda can rely on TryDriveFromKeyPath succeeding;
        // Network\z and Network\Z both yield "Z:" and share a group.
        var values = document.Settings
            .Where(s => TryDriveFromKeyPath(s.KeyPath, out _))
            .GroupBy(s => { TryDriveFromKeyPath(s.KeyPath, out string? drive); return drive!; }, StringComparer.OrdinalIgnoreCase);

        var mappings = new List<NetworkDriveMapping>();
        foreach (var group in values)
        {
            var remote = group.FirstOrDefault(s => s.ValueName.Equals("RemotePath", StringComparison.OrdinalIgnoreCase));
            if (remote is null || string.IsNullOrWhiteSpace(remote.StringValue))
                continue;
            var provider = group.FirstOrDefault(s => s.ValueName.Equals("ProviderName", StringComparison.OrdinalIgnoreCase));
            mappings.Add(new NetworkDriveMapping
            {
                Drive = group.Key,
                RemotePath = remote.StringValue.Trim(),
                ProviderName = provider?.StringValue?.Trim() ?? "",
            });
        }
        // Keeps the first mapping per letter and sorts by letter, so drives are checked and
        // reported in a stable A-to-Z order.
        return mappings
            .GroupBy(x => x.Drive, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(x => x.Drive, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The process counts as the target user when the current SID matches target.Sid or the current
    /// profile folder matches target.ProfilePath. Live connections and HKCU belong to whoever runs
    /// this code, so results from another account would describe the wrong user.
    /// </summary>
    public static NetworkHandoffResult Verify(string bundle, ProfileCandidate target, bool reconnect)
    {
        var expected = ReadExpectedMappings(bundle);
        string currentSid = CurrentSid();
        string currentProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        bool isTarget = (!string.IsNullOrWhiteSpace(target.Sid) && target.Sid.Equals(currentSid, StringComparison.OrdinalIgnoreCase))
            || target.ProfilePath.Equals(currentProfile, StringComparison.OrdinalIgnoreCase);

        var result = new NetworkHandoffResult
        {
            RunningAsTargetUser = isTarget,
            TargetAccount = DestinationProfileGuard.AccountName(target),
            TargetProfile = target.ProfilePath,
            Expected = expected.Count,
        };
        // With nothing to verify the handoff is ready, whether or not the right user is signed in.
        if (expected.Count == 0)
        {
            result.Status = "none";
            result.Ready = true;
            return result;
        }
        // Nothing is queried here; every expected drive is listed with the sign-in status so the
        // report still shows what must be checked later.
        if (!isTarget)
        {
            result.Status = "user_sign_in_required";
            result.Ready = false;
            foreach (var mapping in expected)
                result.Drives.Add(new NetworkDriveCheck
                {
                    Drive = mapping.Drive,
                    RemotePath = mapping.RemotePath,
                    Status = "user_sign_in_required",
                    Message = "Verify this mapping while signed in as the migrated user.",
                });
            return result;
        }

        foreach (var mapping in expected)
        {
            var check = CheckOne(mapping, reconnect);
            result.Drives.Add(check);
            // Disconnected drives fall into no counter but still keep the result from being ready;
            // any other unlisted status, including "error", counts toward Errors.
            switch (check.Status)
            {
                case "connected": result.Connected++; break;
                case "reconnected": result.Reconnected++; break;
                case "credentials_required": result.CredentialsRequired++; break;
                case "unreachable": result.Unreachable++; break;
                case "conflict": result.Conflicts++; break;
                case "disconnected": break;
                default: result.Errors++; break;
            }
        }

        // Every expected drive must be connected or reconnected: with 3 expected, 2 connected and
        // 1 disconnected, 2 + 0 != 3, so the status is attention_required.
        if (result.Connected + result.Reconnected == result.Expected)
        {
            result.Status = "ready";
            result.Ready = true;
        }
        else
        {
            result.Status = "attention_required";
            result.Ready = false;
        }
        return result;
    }

    /// <summary>
    /// Decides one drive's status in a fixed order: a live connection wins, then a remembered HKCU
    /// entry for a different share, then the reconnect flag. A connection is added only when
    /// reconnect is true and nothing conflicts.
    /// </summary>
    private static NetworkDriveCheck CheckOne(NetworkDriveMapping mapping, bool reconnect)
    {
        var check = new NetworkDriveCheck { Drive = mapping.Drive, RemotePath = mapping.RemotePath };
        // code is kept so the disconnected branch can report why no live connection was found.
        int code = TryGetConnectedRemote(mapping.Drive, out string current);
        if (code == NoError)
        {
            check.CurrentRemotePath = current;
            // A matching live connection counts as connected only after the root probe succeeds;
            // otherwise the probe's status, such as credentials_required, is passed through.
            if (SameRemote(current, mapping.RemotePath))
            {
                var probe = ProbeDriveRoot(mapping.Drive);
                if (probe.Reachable)
                {
                    check.Status = "connected";
                    check.Message = "Mapped drive is connected and the share is reachable.";
                }
                else
                {
                    check.Status = probe.Status;
                    check.ErrorCode = probe.ErrorCode;
                    check.Message = probe.Message;
                }
            }
            else
            {
                check.Status = "conflict";
                // 85 is also mapped to conflict by ClassifyReconnectError, so this mismatch
                // reports the same code as a conflicting reconnect attempt.
                check.ErrorCode = 85;
                check.Message = $"Drive {mapping.Drive} is already connected to a different share.";
            }
            return check;
        }

        // Nothing is connected, so the remembered entry is checked to avoid reusing a letter set
        // aside for another share; an empty remembered value never conflicts.
        string remembered = ReadRememberedRemote(mapping.Drive);
        if (!string.IsNullOrWhiteSpace(remembered) && !SameRemote(remembered, mapping.RemotePath))
        {
            check.Status = "conflict";
            check.CurrentRemotePath = remembered;
            check.ErrorCode = 85;
            check.Message = $"Drive {mapping.Drive} is remembered for a different share.";
            return check;
        }

        if (!reconnect)
        {
            check.Status = "disconnected";
            check.CurrentRemotePath = remembered;
            check.ErrorCode = code;
            check.Message = string.IsNullOrWhiteSpace(remembered)
                ? "Mapped drive is not currently configured in this user session."
                : "Mapped drive is remembered but is not currently connected.";
            return check;
        }

        // Null password and user name make the connection use the current Windows identity; a
        // blank ProviderName becomes null so Windows picks the provider.
        var resource = new NetResource
        {
            Type = ResourceTypeDisk,
            LocalName = mapping.Drive,
            RemoteName = mapping.RemotePath,
            Provider = string.IsNullOrWhiteSpace(mapping.ProviderName) ? null : mapping.ProviderName,
        };
        int reconnectCode = WNetAddConnection2(ref resource, null, null, ConnectUpdateProfile);
        // Even after a successful add, the root must be reachable before the drive counts as
        // reconnected.
        if (reconnectCode == NoError)
        {
            check.CurrentRemotePath = mapping.RemotePath;
            var probe = ProbeDriveRoot(mapping.Drive);
            if (probe.Reachable)
            {
                check.Status = "reconnected";
                check.Message = "Mapped drive reconnected and the share is reachable using the current Windows identity.";
            }
            else
            {
                check.Status = probe.Status;
                check.ErrorCode = probe.ErrorCode;
                check.Message = $"Windows remembered the mapping, but the share could not be verified. {probe.Message}";
            }
            return check;
        }
        // The failure code is bucketed by ClassifyReconnectError; codes outside the buckets keep
        // their number in the message.
        check.ErrorCode = reconnectCode;
        check.Status = ClassifyReconnectError(reconnectCode);
        check.Message = check.Status switch
        {
            "credentials_required" => "The share requires credentials that Sysazo intentionally does not migrate.",
            "unreachable" => "The share or network path is currently unreachable.",
            "conflict" => $"Drive {mapping.Drive} is already assigned or Windows has a conflicting connection.",
            _ => $"Windows could not reconnect the mapped drive (error {reconnectCode}).",
        };
        return check;
    }

    /// <summary>
    /// Groups Windows error codes into credentials_required, unreachable or conflict, and returns
    /// "error" for any other code; shared by the reconnect path and the probe.
    /// </summary>
    internal static string ClassifyReconnectError(int errorCode)
    {
        return errorCode switch
        {
            5 or 65 or 86 or 1326 or 1219 or 1909 => "credentials_required",
            3 or 53 or 64 or 67 or 1222 or 1231 or 1232 or 1460 or 2 => "unreachable",
            85 or 1202 => "conflict",
            _ => "error",
        };
    }

    /// <summary>
    /// Outcome of one probe; Reachable is set only on success, and ErrorCode stays null when the
    /// failure carried no Windows code.
    /// </summary>
    private sealed class DriveProbe
    {
        public bool Reachable { get; init; }
        public string Status { get; init; } = "error";
        public int? ErrorCode { get; init; }
        public string Message { get; set; } = "";
    }

    /// <summary>
    /// Builds the root from the drive text, so "z:" and "Z" both become letter, colon, backslash,
    /// and reads its attributes on a worker task.
    /// </summary>
    private static DriveProbe ProbeDriveRoot(string drive)
    {
        string root = drive.Trim().TrimEnd(':') + ":\\";
        var task = Task.Run(() =>
        {
            try
            {
                // This verifies the current Windows identity; the bundled app
                // never supplies saved SMB credentials.
                File.GetAttributes(root);
                return new DriveProbe { Reachable = true, Status = "connected", Message = "Share root is reachable." };
            }
            catch (UnauthorizedAccessException)
            {
                return new DriveProbe
                {
                    Status = "credentials_required",
                    ErrorCode = 5,
                    Message = $"The mapped share is present but access was denied; credentials or permissions are required.",
                };
            }
            catch (IOException ex)
            {
                // The low 16 bits of an HRESULT raised from a Win32 error hold the Windows code:
                // 0x80070035 gives 0x35, which is 53 and classifies as unreachable.
                int win32 = ex.HResult & 0xffff;
                string status = ClassifyReconnectError(win32);
                // 15 and 21 are missing from ClassifyReconnectError's lists, so they are mapped to
                // unreachable here; "is 15 or 21" tests win32 against both.
                if (status == "error" && win32 is 15 or 21)
                    status = "unreachable";
                return new DriveProbe
                {
                    Status = status,
                    ErrorCode = win32,
                    Message = status switch
                    {
                        "credentials_required" => "The mapped share could not be opened with the current Windows identity.",
                        "unreachable" => "The mapped drive exists, but the share root is not currently reachable.",
                        _ => $"The mapped drive could not be verified (error {win32}).",
                    },
                };
            }
            catch (Exception ex)
            {
                return new DriveProbe { Status = "error", Message = $"The mapped drive could not be verified: {ex.Message}" };
            }
        });
        // A stalled network path can block the attribute read, so the wait is capped at five
        // seconds; on timeout the worker is left running and its result ignored.
        if (!task.Wait(TimeSpan.FromSeconds(5)))
            return new DriveProbe { Status = "unreachable", ErrorCode = 1460, Message = "The mapped drive did not respond within 5 seconds." };
        return task.Result;
    }

    /// <summary>
    /// Returns the WNetGetConnection code and sets remote only on success. On ErrorMoreData, length
    /// has been updated to the size needed, so one retry is made when that size is between 1 and
    /// 32767.
    /// </summary>
    private static int TryGetConnectedRemote(string drive, out string remote)
    {
        remote = "";
        int length = 512;
        var builder = new StringBuilder(length);
        int code = WNetGetConnection(drive, builder, ref length);
        if (code == ErrorMoreData && length > 0 && length < 32768)
        {
            builder = new StringBuilder(length);
            code = WNetGetConnection(drive, builder, ref length);
        }
        if (code == NoError)
            remote = builder.ToString();
        return code;
    }

    /// <summary>
    /// Reads RemotePath from HKCU\Network\&lt;letter&gt;, for example Network\Z for "Z:"; a missing
    /// key or any failure yields "", which callers treat as nothing remembered.
    /// </summary>
    private static string ReadRememberedRemote(string drive)
    {
        try
        {
            string name = drive.Trim().TrimEnd(':');
            using var key = Registry.CurrentUser.OpenSubKey($@"Network\{name}");
            return key?.GetValue("RemotePath")?.ToString()?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Compares after NormalizeRemote, ignoring case: " //srv/share/ " trims to "//srv/share", then
    /// becomes "\\srv\share", which equals "\\SRV\share".
    /// </summary>
    private static bool SameRemote(string? a, string? b)
    {
        return NormalizeRemote(a).Equals(NormalizeRemote(b), StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeRemote(string? value)
    {
        return (value ?? "").Trim().TrimEnd('\\', '/').Replace('/', '\\');
    }

    /// <summary>
    /// Accepts only paths whose first segment is Network and whose second, without a trailing
    /// colon, is one letter: "Network\z" yields "Z:", while "Network" alone or "Network\Share"
    /// returns false.
    /// </summary>
    private static bool TryDriveFromKeyPath(string? keyPath, out string drive)
    {
        drive = "";
        if (string.IsNullOrWhiteSpace(keyPath))
            return false;
        string[] parts = keyPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !parts[0].Equals("Network", StringComparison.OrdinalIgnoreCase))
            return false;
        string letter = parts[1].Trim().TrimEnd(':');
        if (letter.Length != 1 || !char.IsLetter(letter[0]))
            return false;
        drive = char.ToUpperInvariant(letter[0]) + ":";
        return true;
    }

    /// <summary>
    /// Returns "" when the identity cannot be read, leaving Verify to compare profile paths.
    /// </summary>
    private static string CurrentSid()
    {
        try { return WindowsIdentity.GetCurrent().User?.Value ?? ""; }
        catch { return ""; }
    }
}
