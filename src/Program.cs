/*
 * Starts the app, handing automation requests to AutomationRunner and otherwise running the main
 * Windows Forms window, and moves an allowlisted set of per-user registry settings between
 * profiles. Capture opens the source user's hive, walks the fixed key list and writes each allowed
 * value to RegistryHandoff\safe-user-settings.json in the bundle. Restore reads that file back,
 * filters it again and writes the values into the target user's hive. Both choose the hive the
 * same way: the loaded HKEY_USERS key for the SID, then HKCU for the current user's profile, then
 * the profile's NTUSER.DAT. NetworkDriveHandoff reads the same JSON to learn which drives to
 * verify.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;

namespace ZenlaNex;

/// <summary>
/// A profile to migrate from or to; an empty Sid sends the registry code straight to profile-path
/// matching, and ToString shows the display name only when Assigned.
/// </summary>
public sealed class ProfileCandidate
{
    public string DisplayName { get; set; } = "";
    public string ProfilePath { get; set; } = "";
    public string Sid { get; set; } = "";
    public bool Assigned { get; set; }
    public override string ToString() => Assigned ? $"{DisplayName}  ·  {ProfilePath}" : $"Unassigned  ·  {ProfilePath}";
}

internal static class Program
{
    /// <summary>
    /// Windows Forms needs an STA thread; automation requests return before any UI is initialized,
    /// and their return value becomes the exit code.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (AutomationRunner.IsAutomationRequest(args))
            return AutomationRunner.Run(args);

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
        return 0;
    }
}

public static class RegistryHandoff
{
    /// <summary>
    /// Roots that Capture walks and Restore accepts; only Network and Printers\Connections are
    /// walked one level deeper, into their per-entry subkeys.
    /// </summary>
    private static readonly string[] SafeKeys =
    [
        @"Control Panel\Desktop",
        @"Control Panel\Colors",
        @"Control Panel\International",
        @"Keyboard Layout\Preload",
        @"Keyboard Layout\Substitutes",
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced",
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\CabinetState",
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\OperationStatusManager",
        @"Network",
        @"Printers\Connections",
    ];

    /// <summary>
    /// Value names allowed under Network and its subkeys; any other value there is skipped at
    /// capture and again at restore.
    /// </summary>
    private static readonly HashSet<string> SafeNetworkValues = new(StringComparer.OrdinalIgnoreCase)
    {
        "RemotePath",
        "ProviderName",
        "ProviderType",
        "ProviderFlags",
        "ConnectionType",
        "DeferFlags",
        "ConnectFlags",
    };

    /// <summary>
    /// Loads a hive file as a private handle rather than under HKEY_USERS, for profiles whose hive
    /// is not already loaded.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegLoadAppKey(
        string lpFile,
        out Microsoft.Win32.SafeHandles.SafeRegistryHandle phkResult,
        int samDesired,
        int dwOptions,
        int reserved);

    /// <summary>
    /// Access masks for RegLoadAppKey; a writable open requests both.
    /// </summary>
    private const int KeyRead = 0x00020019;
    private const int KeyWrite = 0x00020006;

    /// <summary>
    /// Falls back to the current user's profile and SID when source is null. Returns null when no
    /// hive opens or no allowed value is found, so no empty file is written; otherwise returns the
    /// JSON path.
    /// </summary>
    public static string? Capture(ProfileCandidate? source, string bundle)
    {
        string sourceProfile = source?.ProfilePath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string sourceSid = source?.Sid ?? CurrentSid();
        using var root = OpenUserRootForRead(sourceSid, sourceProfile);
        if (root is null)
            return null;

        var document = new RegistryHandoffDocument { SourceSid = sourceSid, SourceProfile = sourceProfile };
        foreach (string path in SafeKeys)
            CaptureTree(root, path, document.Settings);
        if (document.Settings.Count == 0)
            return null;

        string directory = Path.Combine(bundle, "RegistryHandoff");
        Directory.CreateDirectory(directory);
        string file = Path.Combine(directory, "safe-user-settings.json");
        File.WriteAllText(file, JsonSerializer.Serialize(document, new JsonSerializerOptions { WriteIndented = true }));
        return file;
    }

    /// <summary>
    /// Returns the number of values written. Every entry is checked again against the key and value
    /// allowlists and skipped if outside them; a missing file, empty document or unopenable hive
    /// gives 0, the last with a progress message.
    /// </summary>
    public static int Restore(string bundle, ProfileCandidate target, Action<string>? progress = null)
    {
        string file = Path.Combine(bundle, "RegistryHandoff", "safe-user-settings.json");
        if (!File.Exists(file))
            return 0;
        var document = JsonSerializer.Deserialize<RegistryHandoffDocument>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (document is null || document.Settings.Count == 0)
            return 0;

        string targetProfile = target?.ProfilePath ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        using var user = OpenUserRootForWrite(target?.Sid ?? CurrentSid(), targetProfile);
        if (user is null)
        {
            progress?.Invoke("Safe registry settings were staged, but Sysazo could not open the destination user hive. Sign into the target profile once and verify the handoff.");
            return 0;
        }

        int restored = 0;
        foreach (var setting in document.Settings)
        {
            if (!IsCapturedKeyPath(setting.KeyPath) || !IsSafeValue(setting.KeyPath, setting.ValueName))
                continue;
            try
            {
                using var key = user.CreateSubKey(setting.KeyPath, true);
                if (key is null)
                    continue;
                // The field chosen by Kind becomes the value, with missing numbers as 0 and
                // missing arrays empty; Kind holds RegistryValueKind names from capture, so
                // parsing restores the same kind and an unknown one is written as a string.
                object value = setting.Kind switch
                {
                    "DWord" => setting.DwordValue ?? 0,
                    "QWord" => setting.QwordValue ?? 0L,
                    "MultiString" => setting.MultiStringValue ?? Array.Empty<string>(),
                    "Binary" => string.IsNullOrWhiteSpace(setting.BinaryBase64) ? Array.Empty<byte>() : Convert.FromBase64String(setting.BinaryBase64),
                    _ => setting.StringValue ?? "",
                };
                var kind = Enum.TryParse<Microsoft.Win32.RegistryValueKind>(setting.Kind, out var parsed) ? parsed : Microsoft.Win32.RegistryValueKind.String;
                key.SetValue(setting.ValueName, value, kind);
                restored++;
            }
            catch { }
        }
        // Flush pushes pending writes to the hive; a failure here leaves the count unchanged.
        try { user.Flush(); } catch { }
        if (restored > 0)
            progress?.Invoke($"Restored {restored:N0} safe Windows user setting values.");
        return restored;
    }

    /// <summary>
    /// Copies each allowed value of one key and recurses only when relativePath is exactly Network
    /// or Printers\Connections, so Network\Z is read but its subkeys are not; a missing key or
    /// unreadable value is skipped.
    /// </summary>
    private static void CaptureTree(Microsoft.Win32.RegistryKey root, string relativePath, List<RegistrySetting> output)
    {
        using var key = root.OpenSubKey(relativePath, false);
        if (key is null)
            return;
        foreach (string valueName in key.GetValueNames())
        {
            if (!IsSafeValue(relativePath, valueName))
                continue;
            try
            {
                var kind = key.GetValueKind(valueName);
                // Expandable strings are kept as stored, so restore writes back the unexpanded
                // text rather than the source user's expansion.
                object? raw = key.GetValue(valueName, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (raw is null)
                    continue;
                var setting = new RegistrySetting { KeyPath = relativePath, ValueName = valueName, Kind = kind.ToString() };
                switch (kind)
                {
                    case Microsoft.Win32.RegistryValueKind.DWord:
                        setting.DwordValue = Convert.ToInt32(raw);
                        break;
                    case Microsoft.Win32.RegistryValueKind.QWord:
                        setting.QwordValue = Convert.ToInt64(raw);
                        break;
                    case Microsoft.Win32.RegistryValueKind.MultiString:
                        setting.MultiStringValue = raw as string[] ?? Array.Empty<string>();
                        break;
                    case Microsoft.Win32.RegistryValueKind.Binary:
                        // Binary data is stored as Base64 so it survives JSON.
                        setting.BinaryBase64 = Convert.ToBase64String(raw as byte[] ?? Array.Empty<byte>());
                        break;
                    default:
                        setting.StringValue = Convert.ToString(raw) ?? "";
                        break;
                }
                output.Add(setting);
            }
            catch { }
        }
        foreach (string child in key.GetSubKeyNames())
        {
            if (relativePath.Equals("Network", StringComparison.OrdinalIgnoreCase) ||
                relativePath.Equals(@"Printers\Connections", StringComparison.OrdinalIgnoreCase))
                CaptureTree(root, relativePath + "\\" + child, output);
        }
    }

    /// <summary>
    /// Accepts a path equal to a SafeKeys entry or exactly one level below Network or
    /// Printers\Connections: "Network\Z" passes, "Network\Z\Sub" and "NetworkX" do not, matching
    /// what CaptureTree produces.
    /// </summary>
    private static bool IsCapturedKeyPath(string? keyPath)
    {
        if (string.IsNullOrEmpty(keyPath))
            return false;
        foreach (string path in SafeKeys)
        {
            if (keyPath.Equals(path, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        foreach (string parent in new[] { "Network", @"Printers\Connections" })
        {
            if (keyPath.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase))
            {
                string child = keyPath.Substring(parent.Length + 1);
                if (child.Length > 0 && child.IndexOf('\\') < 0)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only Network paths are filtered by value name; every value under the other keys is allowed.
    /// </summary>
    private static bool IsSafeValue(string keyPath, string valueName)
    {
        if (keyPath.Equals("Network", StringComparison.OrdinalIgnoreCase) || keyPath.StartsWith(@"Network\", StringComparison.OrdinalIgnoreCase))
            return SafeNetworkValues.Contains(valueName ?? "");
        return true;
    }

    /// <summary>
    /// Tries HKEY_USERS\&lt;sid&gt;, present while that hive is loaded, then HKCU when the profile
    /// is the current user's, then the profile's NTUSER.DAT; null means none worked.
    /// </summary>
    private static Microsoft.Win32.RegistryKey? OpenUserRootForRead(string sid, string profile)
    {
        if (!string.IsNullOrWhiteSpace(sid))
        {
            try
            {
                var key = Microsoft.Win32.Registry.Users.OpenSubKey(sid, false);
                if (key is not null)
                    return key;
            }
            catch { }
        }
        if (profile.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase))
            return Microsoft.Win32.Registry.CurrentUser;
        return OpenOfflineHive(profile, false);
    }

    /// <summary>
    /// Same order as the read path, with write access.
    /// </summary>
    private static Microsoft.Win32.RegistryKey? OpenUserRootForWrite(string sid, string profile)
    {
        if (!string.IsNullOrWhiteSpace(sid))
        {
            try
            {
                var key = Microsoft.Win32.Registry.Users.OpenSubKey(sid, true);
                if (key is not null)
                    return key;
            }
            catch { }
        }
        if (profile.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase))
            return Microsoft.Win32.Registry.CurrentUser;
        return OpenOfflineHive(profile, true);
    }

    /// <summary>
    /// Returns null when the profile has no NTUSER.DAT or the load fails, disposing the handle; on
    /// success the handle belongs to the returned key.
    /// </summary>
    private static Microsoft.Win32.RegistryKey? OpenOfflineHive(string profile, bool writable)
    {
        try
        {
            string hive = Path.Combine(profile, "NTUSER.DAT");
            if (!File.Exists(hive))
                return null;
            int access = writable ? KeyRead | KeyWrite : KeyRead;
            if (RegLoadAppKey(hive, out var handle, access, 0, 0) != 0 || handle is null || handle.IsInvalid)
            {
                try { handle?.Dispose(); } catch { }
                return null;
            }
            return Microsoft.Win32.RegistryKey.FromHandle(handle, Microsoft.Win32.RegistryView.Default);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An empty SID makes the open methods skip HKEY_USERS and go straight to the profile checks.
    /// </summary>
    private static string CurrentSid()
    {
        try { return WindowsIdentity.GetCurrent().User?.Value ?? ""; }
        catch { return ""; }
    }
}

/// <summary>
/// Shape of safe-user-settings.json; CreatedUtc is set when the object is built and replaced by any
/// value present in the file.
/// </summary>
public sealed class RegistryHandoffDocument
{
    public string SourceSid { get; set; } = "";
    public string SourceProfile { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public List<RegistrySetting> Settings { get; set; } = [];
}

/// <summary>
/// One registry value; Kind holds a RegistryValueKind name and only the matching field is filled.
/// </summary>
public sealed class RegistrySetting
{
    public string KeyPath { get; set; } = "";
    public string ValueName { get; set; } = "";
    public string Kind { get; set; } = "";
    public string StringValue { get; set; } = "";
    public int? DwordValue { get; set; }
    public long? QwordValue { get; set; }
    public string[]? MultiStringValue { get; set; }
    public string? BinaryBase64 { get; set; }
}
