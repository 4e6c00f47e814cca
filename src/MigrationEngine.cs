/*
 * Builds a migration bundle folder from a machine inventory and restores it into a user profile,
 * handing bulk copies to robocopy. CreateBundleAsync writes the manifest and registry handoff
 * first. It then copies profile and additional folders, stages browser and settings assets by key,
 * gathers PST files and writes a README. RestoreCoreFoldersAsync reads the manifest back and maps
 * each staged item to a target path. Staged names and restore lookups both go through Sanitize, so
 * they must stay in step. Non-fatal errors are appended to warnings.txt, while a robocopy exit
 * code above 7 aborts the operation.
 */
using System.Diagnostics;

namespace ZenlaNex;

public static class MigrationEngine
{
    /// <summary>
    /// Returns the bundle path, built from the sanitized computer name and a local timestamp. For
    /// example, computer "PC 01" yields a folder starting Sysazo-Migration-PC-01-.
    /// </summary>
    public static async Task<string> CreateBundleAsync(MachineInventory inv, string destinationRoot, Action<string>? progress = null)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var bundle = Path.Combine(destinationRoot, "Sysazo-Migration-" + Sanitize(inv.Computer) + "-" + stamp);
        var dataRoot = Path.Combine(bundle, "UserData");
        var additionalRoot = Path.Combine(bundle, "Additional");
        // Creating UserData also creates the bundle folder itself, which the manifest write and
        // any warnings.txt append below need to exist.
        Directory.CreateDirectory(dataRoot);
        InventoryService.SaveManifest(inv, bundle);

        // Safe handoff registry captured before copying PST/profile data.
        try { RegistryHandoff.Capture(new ProfileCandidate { DisplayName = inv.User, ProfilePath = inv.Profile, Sid = inv.ProfileSid, Assigned = inv.ProfileAssigned }, bundle); }
        catch (Exception ex) { File.AppendAllText(Path.Combine(bundle, "warnings.txt"), "Safe registry handoff: " + ex.Message + Environment.NewLine); }

        foreach (var folder in inv.Folders)
        {
            if (!Directory.Exists(folder.Path)) continue;
            // Additional folders are copied whole; profile folders get the inventory's exclusions
            // resolved to absolute subdirectories for robocopy /XD.
            var excludedDirs = folder.Additional ? Array.Empty<string>() : ResolveExcludedDirectories(inv, folder.Path).ToArray();
            // ResolveExcludedDirectories only yields paths strictly below the folder, so an
            // exclusion naming the folder itself is caught here and the folder is skipped.
            if (!folder.Additional && IsSourceFolderFullyExcluded(inv, folder.Path)) { progress?.Invoke($"Skipping excluded folder {folder.Name}…"); continue; }
            // Additional folders land under Additional and profile folders under UserData; the
            // restore side looks them up by the same sanitized name.
            var target = Path.Combine(folder.Additional ? additionalRoot : dataRoot, Sanitize(folder.Name));
            progress?.Invoke("Copying " + folder.Name + "…");
            var code = await RoboCopyAsync(folder.Path, target, false, excludedDirs, inv.ExcludedFilePatterns);
            // Robocopy exit codes 0–7 are combinations of success and informational bits, while 8
            // and above report failed copies, so only those abort the bundle.
            if (code > 7) throw new InvalidOperationException($"Robocopy failed for {folder.Name} with exit code {code}.");
        }
        // Asset staging logs per-item failures to warnings.txt instead of throwing, so a bad
        // browser or settings asset does not abort the bundle.
        await StageAssetMapAsync(bundle, "BrowserHandoff", inv.BrowserAssets, progress);
        await StageAssetMapAsync(bundle, "SettingsHandoff", inv.SafeSettings, progress);

        // Collect PST files from common profile locations centrally.
        progress?.Invoke("Scanning PST files…");
        var pstRoot = Path.Combine(bundle, "PST");
        foreach (var pst in FindPstFiles(inv.Profile).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // The PST folder is created only once a PST is actually found, so a bundle without
                // PSTs has no empty PST directory.
                Directory.CreateDirectory(pstRoot);
                // Same-named PSTs from different folders get numbered names, e.g. a second
                // archive.pst becomes archive-2.pst.
                var dest = UniqueDestination(pstRoot, Path.GetFileName(pst));
                // File.Copy is synchronous, so it runs on the thread pool; any copy failure is
                // logged and the loop moves on to the next PST.
                await Task.Run(() => File.Copy(pst, dest, overwrite: true));
            }
            catch (Exception ex) { File.AppendAllText(Path.Combine(bundle, "warnings.txt"), $"PST {pst}: {ex.Message}{Environment.NewLine}"); }
        }

        // The README is written only after every earlier step finished without throwing, so its
        // presence marks a bundle whose copies completed.
        File.WriteAllText(Path.Combine(bundle, "README.txt"),
$@"ZenlaNex bundle
Source computer: {inv.Computer}
Source account: {inv.User}
Source profile: {inv.Profile}
Profile SID: {inv.ProfileSid}
Assigned profile: {inv.ProfileAssigned}
Created: {DateTime.Now}

UserData contains the standard profile folders selected by Sysazo.
Additional contains technician-selected folders outside the normal profile set.
BrowserHandoff contains supported browser handoff artifacts.
SettingsHandoff contains safe Windows/Office settings such as Start Menu shortcuts, themes, signatures, templates, dictionaries, Network Shortcuts, and SendTo shortcuts.
PST contains PST files found in common profile locations.
sysazo-manifest.json contains the source inventory and original paths.

Default restore mode is MERGE: a newer destination file is preserved.
Technicians can explicitly choose overwrite mode during restore.

Protected browser passwords, Microsoft authentication tokens, cookies/session stores,
and Windows Credential Manager secrets are not intentionally extracted.
");
        progress?.Invoke("Bundle complete.");
        return bundle;
    }

    /// <summary>
    /// Each asset key becomes a sanitized subfolder. A file asset is copied into it under its own
    /// name, and a directory asset is mirrored into it by robocopy. A path that no longer exists is
    /// silently skipped. RestoreAssetMapAsync relies on this layout to tell staged files from
    /// staged directories.
    /// </summary>
    static async Task StageAssetMapAsync(string bundle, string rootName, IReadOnlyDictionary<string,string> assets, Action<string>? progress)
    {
        // The root is created only inside the loop, so returning here leaves no empty handoff
        // folder.
        if (assets.Count == 0) return;
        var root = Path.Combine(bundle, rootName);
        foreach (var item in assets)
        {
            try
            {
                Directory.CreateDirectory(root);
                var safeName = Sanitize(item.Key);
                var target = Path.Combine(root, safeName);
                progress?.Invoke("Staging " + item.Key + "…");
                if (File.Exists(item.Value))
                {
                    Directory.CreateDirectory(target);
                    File.Copy(item.Value, Path.Combine(target, Path.GetFileName(item.Value)), overwrite: true);
                }
                else if (Directory.Exists(item.Value))
                {
                    // mergeNewerOnly is false here, so staging copies every file regardless of
                    // timestamps.
                    var code = await RoboCopyAsync(item.Value, target, false);
                    if (code > 7) throw new InvalidOperationException($"Robocopy failed for {item.Key} with exit code {code}.");
                }
            }
            catch (Exception ex) { File.AppendAllText(Path.Combine(bundle, "warnings.txt"), item.Key + ": " + ex.Message + Environment.NewLine); }
        }
    }

    /// <summary>
    /// Restores into targetProfile, or the current user's profile when none is given. Merge mode
    /// passes /XO so robocopy skips source files older than the destination copy; overwriteExisting
    /// drops that flag. Additional folders and handoff assets need the manifest, since their
    /// destinations come from it.
    /// </summary>
    public static async Task RestoreCoreFoldersAsync(string bundle, Action<string>? progress = null, bool overwriteExisting = false, bool restoreAdditionalToOriginalPaths = false, bool restoreSafeHandoff = true, string? targetProfile = null)
    {
        var dataRoot = Path.Combine(bundle, "UserData");
        // A bundle is recognised solely by its UserData folder.
        if (!Directory.Exists(dataRoot)) throw new DirectoryNotFoundException("This does not look like a Sysazo migration bundle.");
        MachineInventory? sourceInventory = null;
        // A missing or unreadable manifest is tolerated; restore then falls back to the fixed list
        // of standard folder names below.
        try { sourceInventory = InventoryService.LoadManifest(bundle); } catch { }
        var profile = string.IsNullOrWhiteSpace(targetProfile) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : Path.GetFullPath(targetProfile);
        // With a manifest, only non-additional folders carrying a restore-relative path are
        // restored; without one, seven standard names serve as both staged folder and relative
        // path.
        var known = sourceInventory?.Folders.Where(f => !f.Additional && !string.IsNullOrWhiteSpace(f.RestoreRelativePath)).ToList() ?? new[] { "Desktop", "Documents", "Downloads", "Pictures", "Music", "Videos", "Favorites" }.Select(n => new FolderInventory { Name = n, RestoreRelativePath = n }).ToList();
        foreach (var folder in known)
        {
            var source = Path.Combine(dataRoot, Sanitize(folder.Name));
            if (!Directory.Exists(source)) continue;
            // RestoreRelativePath comes from the manifest, so the combined path is normalised and
            // must stay inside the profile; e.g. ..\Other under C:\Users\Bob resolves to
            // C:\Users\Other and aborts the restore.
            var destination = Path.GetFullPath(Path.Combine(profile, folder.RestoreRelativePath));
            if (!IsSameOrChildPath(destination, profile)) throw new InvalidDataException("Profile folder restore escaped the destination profile: " + folder.RestoreRelativePath);
            progress?.Invoke($"{(overwriteExisting ? "Overwriting" : "Merging")} {folder.Name}…");
            var code = await RoboCopyAsync(source, destination, !overwriteExisting);
            if (code > 7) throw new InvalidOperationException($"Robocopy failed restoring {folder.Name} with exit code {code}.");
        }

        if (restoreAdditionalToOriginalPaths && sourceInventory != null)
        {
            var additionalRoot = Path.Combine(bundle, "Additional");
            foreach (var folder in sourceInventory.Folders.Where(f => f.Additional))
            {
                // Only absolute original paths can be mapped back; blank or relative ones are
                // skipped.
                if (string.IsNullOrWhiteSpace(folder.Path) || !Path.IsPathRooted(folder.Path)) continue;
                var source = Path.Combine(additionalRoot, Sanitize(folder.Name));
                if (!Directory.Exists(source)) continue;
                // A path from the source profile is rebased into the target profile, anything else
                // is checked against blocked locations; a blocked path throws and stops the
                // remaining restore.
                var destination = ResolveSafeAdditionalDestination(sourceInventory.Profile, profile, folder.Path);
                progress?.Invoke($"{(overwriteExisting ? "Overwriting" : "Merging")} additional folder {folder.Path} → {destination}…");
                var code = await RoboCopyAsync(source, destination, !overwriteExisting);
                if (code > 7) throw new InvalidOperationException($"Robocopy failed restoring additional folder {folder.Path} to {destination} with exit code {code}.");
            }
        }

        if (restoreSafeHandoff && sourceInventory != null)
        {
            await RestoreAssetMapAsync(bundle, "BrowserHandoff", sourceInventory.BrowserAssets, sourceInventory.Profile, profile, overwriteExisting, progress);
            await RestoreAssetMapAsync(bundle, "SettingsHandoff", sourceInventory.SafeSettings, sourceInventory.Profile, profile, overwriteExisting, progress);
            // RegistryHandoff needs a profile record; when the target path matches no known
            // profile, one is built from the folder name with an empty SID and Assigned false.
            // Trimming separators keeps C:\Users\Bob\ from producing an empty name.
            var targetCandidate = InventoryService.GetProfiles().FirstOrDefault(p => p.ProfilePath.Equals(profile, StringComparison.OrdinalIgnoreCase))
                ?? new ProfileCandidate
                {
                    DisplayName = Path.GetFileName(profile.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                    ProfilePath = profile,
                    Sid = "",
                    Assigned = false
                };
            // The registry handoff runs only after all file and asset restores have finished.
            RegistryHandoff.Restore(bundle, targetCandidate, progress);
        }

        progress?.Invoke(overwriteExisting
            ? "Restore complete in overwrite mode. Review browser, Outlook, printers and applications before retiring the old PC."
            : "Merge restore complete. Newer destination files were preserved. Review browser, Outlook, printers and applications.");
    }

    /// <summary>
    /// Maps each asset's original path onto the target profile via its path relative to the source
    /// profile. Assets outside the source profile, or with no staged folder, are skipped. Per-item
    /// errors go to warnings.txt so one bad asset does not stop the rest.
    /// </summary>
    static async Task RestoreAssetMapAsync(string bundle, string rootName, IReadOnlyDictionary<string,string> assets, string sourceProfile, string targetProfile, bool overwriteExisting, Action<string>? progress)
    {
        var root = Path.Combine(bundle, rootName);
        if (!Directory.Exists(root) || assets.Count == 0) return;
        foreach (var item in assets)
        {
            try
            {
                var relative = Path.GetRelativePath(sourceProfile, item.Value);
                // A relative path starting with .. lay outside the source profile, e.g.
                // C:\ProgramData\X against C:\Users\Bob gives ..\..\ProgramData\X; a path on
                // another drive comes back rooted and is skipped too.
                if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)) continue;
                var staged = Path.Combine(root, Sanitize(item.Key));
                if (!Directory.Exists(staged)) continue;
                var destination = Path.Combine(targetProfile, relative);
                progress?.Invoke("Restoring " + item.Key + "…");

                // Restore single-file handoff artifacts as files, not as a directory holding the file.
                var files = Directory.GetFiles(staged, "*", SearchOption.TopDirectoryOnly);
                var directories = Directory.GetDirectories(staged, "*", SearchOption.TopDirectoryOnly);
                var originalName = Path.GetFileName(item.Value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                var stagedFile = files.FirstOrDefault(f => Path.GetFileName(f).Equals(originalName, StringComparison.OrdinalIgnoreCase));
                // Exactly one top-level file with the asset's original name and no subfolders
                // matches how StageAssetMapAsync stages a file asset.
                if (stagedFile != null && directories.Length == 0 && files.Length == 1)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    if (File.Exists(destination))
                    {
                        // In merge mode an existing destination at least as new as the staged file
                        // is kept; otherwise it is first copied to a timestamped .sysazo-backup-
                        // sibling before being replaced.
                        if (!overwriteExisting && File.GetLastWriteTimeUtc(destination) >= File.GetLastWriteTimeUtc(stagedFile)) continue;
                        var backup = destination + $".sysazo-backup-{DateTime.Now:yyyyMMddHHmmss}";
                        File.Copy(destination, backup, overwrite: true);
                    }
                    File.Copy(stagedFile, destination, overwrite: true);
                    continue;
                }
                // Directory assets are mirrored with robocopy, keeping newer destination files
                // unless overwriting.
                var code = await RoboCopyAsync(staged, destination, !overwriteExisting);
                if (code > 7) throw new InvalidOperationException($"Robocopy failed restoring {item.Key} with exit code {code}.");
            }
            catch (Exception ex) { File.AppendAllText(Path.Combine(bundle, "warnings.txt"), $"Restore {item.Key}: {ex.Message}{Environment.NewLine}"); }
        }
    }

    /// <summary>
    /// Paths inside the source profile are rebased onto the target profile. Other paths are
    /// returned unchanged after rejecting UNC or device forms, drive roots, system folders and
    /// anything under either profile's parent. For example, with source C:\Users\Old and target
    /// C:\Users\New, C:\Users\Old\Projects becomes C:\Users\New\Projects, while D:\Work is returned
    /// as is.
    /// </summary>
    internal static string ResolveSafeAdditionalDestination(string sourceProfile, string targetProfile, string originalPath)
    {
        var source = Path.GetFullPath(originalPath);
        var sourceRoot = Path.GetFullPath(sourceProfile);
        var targetRoot = Path.GetFullPath(targetProfile);
        // A leading double backslash covers \\server\share as well as \\?\ and \\.\ device forms.
        if (source.StartsWith("\\\\", StringComparison.Ordinal)) throw new InvalidDataException("Additional-folder restore to UNC/device paths is blocked: " + source);

        // Paths under the source profile are remapped into the target profile and must stay inside it.
        if (IsSameOrChildPath(source, sourceRoot))
        {
            var relative = Path.GetRelativePath(sourceRoot, source);
            // A relative path of "." means the original was the profile folder itself, which maps
            // to the target root.
            var remapped = relative == "." ? targetRoot : Path.GetFullPath(Path.Combine(targetRoot, relative));
            if (!IsSameOrChildPath(remapped, targetRoot)) throw new InvalidDataException("Additional-folder profile remap escaped the destination profile: " + source);
            return remapped;
        }

        // Every check from here on applies only to paths outside the source profile.
        var root = Path.GetPathRoot(source);
        if (string.IsNullOrWhiteSpace(root)) throw new InvalidDataException("Additional-folder destination is invalid: " + source);
        var trimmed = source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var trimmedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (trimmed.Equals(trimmedRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Additional-folder restore to a drive/share root is blocked: " + source);
        var windir = Environment.GetEnvironmentVariable("WINDIR") ?? "";
        foreach (var protectedRoot in new[] { windir, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) }.Where(p => !string.IsNullOrWhiteSpace(p)))
            if (IsSameOrChildPath(source, protectedRoot)) throw new InvalidDataException("Additional-folder restore to protected system location is blocked: " + source);
        // The parent of the source profile (C:\Users for C:\Users\Old) blocks sibling profiles;
        // paths inside the source profile itself already returned above.
        var parent = Directory.GetParent(sourceRoot)?.FullName;
        if (!string.IsNullOrWhiteSpace(parent) && IsSameOrChildPath(source, parent)) throw new InvalidDataException("Additional-folder restore into another source user profile is blocked: " + source);
        var destParent = Directory.GetParent(targetRoot)?.FullName;
        if (!string.IsNullOrWhiteSpace(destParent) && IsSameOrChildPath(source, destParent)) throw new InvalidDataException("Additional-folder restore into another destination user profile is blocked: " + source);
        return source;
    }

    /// <summary>
    /// Compares full paths case-insensitively after trimming trailing separators; appending a
    /// separator to the root stops C:\Users\Bob from matching C:\Users\Bobby.
    /// </summary>
    static bool IsSameOrChildPath(string path, string root)
    {
        var p = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return p.Equals(r, StringComparison.OrdinalIgnoreCase) || p.StartsWith(r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Runs robocopy recursively (/E), copying data, attributes and timestamps, skipping junctions,
    /// with 16 threads, and returns the raw exit code for callers to judge. mergeNewerOnly adds /XO
    /// so source files older than the destination copy are skipped.
    /// </summary>
    public static async Task<int> RoboCopyAsync(string source, string destination, bool mergeNewerOnly, IEnumerable<string>? excludedDirectories = null, IEnumerable<string>? excludedFilePatterns = null)
    {
        Directory.CreateDirectory(destination);
        var psi = new ProcessStartInfo("robocopy.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // /Z copies in restartable mode, with a short retry window so a brief network drop does not abort a large copy.
        psi.ArgumentList.Add(source); psi.ArgumentList.Add(destination); foreach (var a in new[] {"/E","/Z","/R:2","/W:2","/MT:16","/COPY:DAT","/DCOPY:DAT","/XJ","/NP","/NFL","/NDL"}) psi.ArgumentList.Add(a);
        if (mergeNewerOnly) psi.ArgumentList.Add("/XO");
        // Blank entries are dropped and duplicates removed case-insensitively before /XD is added,
        // and /XD appears only when at least one entry remains.
        var excludeDirs = (excludedDirectories ?? Array.Empty<string>()).Where(d => !string.IsNullOrWhiteSpace(d)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (excludeDirs.Length > 0) { psi.ArgumentList.Add("/XD"); foreach (var d in excludeDirs) psi.ArgumentList.Add(d); }
        var excludeFiles = (excludedFilePatterns ?? Array.Empty<string>()).Where(f => !string.IsNullOrWhiteSpace(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (excludeFiles.Length > 0) { psi.ArgumentList.Add("/XF"); foreach (var f in excludeFiles) psi.ArgumentList.Add(f); }
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Could not start Robocopy.");
        // Output is redirected and drained unread, so a long log of errors and retries cannot
        // fill the pipe and stall robocopy; /NFL, /NDL and /NP keep it short.
        p.BeginOutputReadLine(); p.BeginErrorReadLine();
        await p.WaitForExitAsync();
        return p.ExitCode;
    }

    /// <summary>
    /// Yields absolute paths of profile-relative exclusions lying strictly below sourceFolder. For
    /// example, Documents\Cache with source C:\Users\Bob\Documents gives
    /// C:\Users\Bob\Documents\Cache; Documents itself is not yielded.
    /// </summary>
    static IEnumerable<string> ResolveExcludedDirectories(MachineInventory inv, string sourceFolder)
    {
        foreach (var rel in inv.ExcludedFolders)
        {
            if (string.IsNullOrWhiteSpace(rel)) continue;
            var candidate = Path.GetFullPath(Path.Combine(inv.Profile, rel));
            if (candidate.StartsWith(sourceFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) yield return candidate;
        }
    }

    /// <summary>
    /// True when the folder's profile-relative path equals an excluded entry, ignoring case; if
    /// GetRelativePath throws, the folder counts as not excluded.
    /// </summary>
    static bool IsSourceFolderFullyExcluded(MachineInventory inv, string sourceFolder)
    {
        string rel;
        try
        {
            rel = Path.GetRelativePath(inv.Profile, sourceFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch { return false; }
        return inv.ExcludedFolders.Any(x => rel.Equals(x, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Searches Documents and the local Outlook data folder recursively. Each listing is
    /// materialised inside the try, so an access error skips that whole root instead of surfacing
    /// mid-iteration.
    /// </summary>
    static IEnumerable<string> FindPstFiles(string profile)
    {
        var roots = new[] { Path.Combine(profile, "Documents"), Path.Combine(profile, "AppData", "Local", "Microsoft", "Outlook") };
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            IEnumerable<string> files;
            try { files = Directory.EnumerateFiles(root, "*.pst", SearchOption.AllDirectories).ToArray(); }
            catch { continue; }
            foreach (var f in files) yield return f;
        }
    }

    /// <summary>
    /// Tries the plain name, then name-2 through name-999, and finally a GUID-suffixed name.
    /// </summary>
    static string UniqueDestination(string root, string name)
    {
        var dest = Path.Combine(root, name);
        if (!File.Exists(dest)) return dest;
        var left = Path.GetFileNameWithoutExtension(name); var ext = Path.GetExtension(name);
        for (var i = 2; i < 1000; i++) { dest = Path.Combine(root, $"{left}-{i}{ext}"); if (!File.Exists(dest)) return dest; }
        return Path.Combine(root, $"{left}-{Guid.NewGuid():N}{ext}");
    }

    /// <summary>
    /// Replaces invalid file-name characters with underscores and spaces with hyphens, e.g. "My
    /// Docs/Old" becomes "My-Docs_Old".
    /// </summary>
    static string Sanitize(string text)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) text = text.Replace(c, '_');
        return text.Replace(' ', '-');
    }
}
