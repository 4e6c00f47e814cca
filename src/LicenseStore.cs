namespace ZenlaNex;

/// <summary>
/// The licence key of this Windows user, kept beside the other per-user files. Only a key that the
/// service verified is saved.
/// </summary>
public static class LicenseStore
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melnerix", "ZenlaNex", "license.key");

    public static string? Load()
    {
        try
        {
            var key = File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : "";
            return key.Length == 0 ? null : key;
        }
        catch { return null; }
    }

    public static void Save(string key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, key.Trim());
    }
}
