/*
 * Produces a stable installation id that cannot be reversed. It takes the machine GUID from the
 * registry, or a per-user GUID stored under LocalApplicationData when that read fails or is blank.
 * The GUID is prefixed with a fixed tag, hashed with SHA-256, and returned as 64 lowercase hex
 * characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenlaNex;

public static class InstallIdentity
{
    public static string GetId()
    {
        var machineGuid = "";
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Cryptography");
            machineGuid = key?.GetValue("MachineGuid")?.ToString()?.Trim() ?? "";
        }
        catch
        {
            // Locked-down systems can deny access. A local fallback still bounds
            // retries; production installs can grant this read access centrally.
        }

        // The fallback file is created once and then reused, so the id stays constant for this
        // user profile. A blank file is overwritten with a new GUID.
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melnerix", "ZenlaNex");
            Directory.CreateDirectory(dir);
            var p = Path.Combine(dir, "installation.id");
            if (File.Exists(p)) machineGuid = File.ReadAllText(p).Trim();
            if (string.IsNullOrWhiteSpace(machineGuid)) { machineGuid = Guid.NewGuid().ToString("N"); File.WriteAllText(p, machineGuid); }
        }
        // The fixed prefix ties the hash to this purpose, so the raw machine GUID is never sent
        // out or shown.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("zenlanex-free-v1|" + machineGuid))).ToLowerInvariant();
    }
}
