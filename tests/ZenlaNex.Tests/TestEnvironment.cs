using Microsoft.Win32;
using ZenlaNex.Relay;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenlaNex.Tests;

/// <summary>
/// What the tests share: the stand-ins on PATH, Windows profiles registered in this run's own
/// Mono registry (removed again on Dispose), and the relay stand-in hosted in-process.
/// </summary>
public sealed class TestEnvironment : IDisposable
{
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
    private readonly List<string> _sids = [];
    private RelayServer? _relay;
    private static readonly Random Numbers = new();

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "zenlanex-tests", Guid.NewGuid().ToString("N"));
    public string UsersFolder => Path.Combine(Root, "Users");
    public static string RepoRoot { get; } = FindRepoRoot();

    static TestEnvironment()
    {
        // Mono keeps HKLM and HKU in files that every process of the machine shares; this run gets
        // a registry of its own, so a key that a killed run left behind is never seen.
        var registry = Path.Combine(Path.GetTempPath(), "zenlanex-tests", "registry-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        // xunit runs the tests in an AppDomain of their own, unloaded when they end.
        AppDomain.CurrentDomain.DomainUnload += (_, _) => { try { Directory.Delete(registry, true); } catch { } };
        var bin = Path.Combine(RepoRoot, "stubs", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.Split(Path.PathSeparator).Contains(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
    }

    public TestEnvironment()
    {
        Directory.CreateDirectory(UsersFolder);
        Environment.SetEnvironmentVariable("ZENLANEX_POWERSHELL_LOG", Path.Combine(Root, "powershell.log"));
        Environment.SetEnvironmentVariable("ZENLANEX_BROWSER_LOG", BrowserLog);
        using var list = Registry.LocalMachine.CreateSubKey(ProfileList);
        list.SetValue("ProfilesDirectory", UsersFolder);
    }

    public string PowerShellLog => Path.Combine(Root, "powershell.log");
    public string BrowserLog => Path.Combine(Root, "browser.log");

    /// <summary>Registers a profile folder under the users folder, as Windows does at first sign-in.</summary>
    public ProfileCandidate RegisterProfile(string name)
    {
        var sid = "S-1-5-21-" + Numbers.Next(100000, 999999) + "-" + Numbers.Next(100000, 999999) + "-1001";
        var path = Path.Combine(UsersFolder, name);
        Directory.CreateDirectory(path);
        using (var key = Registry.LocalMachine.CreateSubKey(ProfileList + "\\" + sid)) key.SetValue("ProfileImagePath", path);
        _sids.Add(sid);
        return InventoryService.GetProfiles().Single(p => p.Sid.Equals(sid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A profile folder that no account is registered to.</summary>
    public string UnassignedProfile(string name) => Directory.CreateDirectory(Path.Combine(UsersFolder, name)).FullName;

    public static string WriteFile(string path, string text, DateTime? modifiedUtc = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        if (modifiedUtc != null) File.SetLastWriteTimeUtc(path, modifiedUtc.Value);
        return path;
    }

    /// <summary>Starts the relay stand-in and points ApiClient at it.</summary>
    public RelayServer StartRelay()
    {
        _relay = new RelayServer($"http://127.0.0.1:{RelayServer.FreePort()}/");
        _relay.Start();
        Environment.SetEnvironmentVariable("ZENLANEX_API", _relay.ApiBase);
        return _relay;
    }

    public void Dispose()
    {
        _relay?.Dispose();
        Environment.SetEnvironmentVariable("ZENLANEX_API", null);
        using (var list = Registry.LocalMachine.CreateSubKey(ProfileList))
        {
            foreach (var sid in _sids) list.DeleteSubKeyTree(sid, false);
            list.DeleteValue("ProfilesDirectory", false);
        }
        try { Directory.Delete(Root, true); } catch { }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "bin"))) dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("The repository root with stubs/bin was not found.");
    }
}
