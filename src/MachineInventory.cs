namespace ZenlaNex;

/// <summary>
/// What a scan found on the source PC; saved into every bundle as sysazo-manifest.json. Browser
/// assets and safe settings map a name to the file or folder path that is staged and restored.
/// </summary>
public sealed class MachineInventory
{
    public string Computer { get; set; } = "";
    public string User { get; set; } = "";
    public string Profile { get; set; } = "";
    public string ProfileSid { get; set; } = "";
    public bool ProfileAssigned { get; set; }
    public List<FolderInventory> Folders { get; set; } = [];
    public List<string> Applications { get; set; } = [];
    public List<string> Printers { get; set; } = [];
    public List<NetworkDriveMapping> NetworkDrives { get; set; } = [];
    public Dictionary<string, string> BrowserAssets { get; set; } = [];
    public Dictionary<string, string> SafeSettings { get; set; } = [];
    public List<string> ExcludedFolders { get; set; } = [];
    public List<string> ExcludedFilePatterns { get; set; } = [];
}
