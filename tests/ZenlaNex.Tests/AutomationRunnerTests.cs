/*
 * Tests the command-line jobs end to end by calling AutomationRunner.Run with the same argument
 * arrays a user would type. Each job can write a JSON result file named by --result, and the Run
 * helper parses that file so a test can check both the exit code and the reported fields. Tests
 * first lay out real profile folders, registered or unassigned, plus registry keys. Most then make
 * a bundle with --bundle and feed its folder to the validate, handoff, network and restore jobs.
 * Restore tests also start the relay and check its allowance counters, and a few tests call the
 * inventory, migration and network-drive services directly.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace ZenlaNex.Tests;

/// <summary>
/// The command-line jobs, run through AutomationRunner as Program.Main hands them on, on profiles
/// registered in Mono's registry with real files in them.
/// </summary>
public sealed class AutomationRunnerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so each test gets its own
    /// environment, and Dispose releases it when that test ends.
    /// </summary>
    private readonly TestEnvironment _env = new();

    public void Dispose() => _env.Dispose();

    /// <summary>
    /// Appends a --result path with a fresh GUID name, so two runs in one test never read each
    /// other's result. When the job writes no result file, the element is default; its ValueKind is
    /// Undefined and any GetProperty on it throws.
    /// </summary>
    private (int Exit, JsonElement Result) Run(params string[] args)
    {
        var result = Path.Combine(_env.Root, "result-" + Guid.NewGuid().ToString("N") + ".json");
        var exit = AutomationRunner.Run([.. args, "--result", result]);
        return (exit, File.Exists(result) ? JsonDocument.Parse(File.ReadAllText(result)).RootElement : default);
    }

    /// <summary>A source profile with documents, a folder and file to exclude, and an extra folder.</summary>
    private (string Profile, string Extra) SourceProfile(string profile)
    {
        TestEnvironment.WriteFile(Path.Combine(profile, "Documents", "report.docx"), "quarterly");
        TestEnvironment.WriteFile(Path.Combine(profile, "Documents", "Old", "archive.txt"), "old stuff");
        TestEnvironment.WriteFile(Path.Combine(profile, "Documents", "scratch.tmp"), "temp");
        TestEnvironment.WriteFile(Path.Combine(profile, "Desktop", "todo.txt"), "todo");
        var extra = Path.Combine(_env.Root, "Projects");
        TestEnvironment.WriteFile(Path.Combine(extra, "plan.md"), "plan");
        return (profile, extra);
    }

    /// <summary>
    /// Writes the bundle under the environment's out folder and fails the test at once unless the
    /// exit code is 0. The returned folder comes from the result's bundle property, and later jobs
    /// take it as their bundle argument.
    /// </summary>
    private string Bundle(string profile, params string[] extraArgs)
    {
        var (exit, result) = Run([.. new[] { "--bundle", Path.Combine(_env.Root, "out"), "--profile", profile }, .. extraArgs]);
        Assert.Equal(0, exit);
        return result.GetProperty("bundle").GetString()!;
    }

    [Fact]
    public void ListProfilesShowsRegisteredAndUnassignedProfilesButNotSharedFolders()
    {
        // Three cases: a registered profile, a profile folder with no registry entry, and a folder
        // named Public. The list must hold the first with its SID, path and display name, and the
        // second as unassigned with an empty SID. No entry may end in Public.
        var ana = _env.RegisterProfile("ana");
        var loose = _env.UnassignedProfile("olduser");
        _env.UnassignedProfile("Public");
        var file = Path.Combine(_env.Root, "profiles.json");

        Assert.Equal(0, AutomationRunner.Run(["--list-profiles", file]));

        var list = JsonSerializer.Deserialize<List<ProfileCandidate>>(File.ReadAllText(file))!;
        Assert.Contains(list, p => p.Sid == ana.Sid && p.Assigned && p.ProfilePath == ana.ProfilePath && p.DisplayName == "ana");
        Assert.Contains(list, p => p.ProfilePath == loose && !p.Assigned && p.Sid == "");
        Assert.DoesNotContain(list, p => p.ProfilePath.EndsWith("Public"));
    }

    [Fact]
    public void InventoryCountsTheProfileAndExtraFoldersLessTheExclusions()
    {
        // Worked numbers for Documents: report.docx holds "quarterly", which is 9 bytes. Old is
        // cut by the folder exclusion and scratch.tmp by the upper-case *.TMP pattern. The
        // expected (1, 9) therefore also shows that the pattern matches a lower-case extension.
        var (profile, extra) = SourceProfile(_env.RegisterProfile("ana").ProfilePath);
        var file = Path.Combine(_env.Root, "inventory.json");

        Assert.Equal(0, AutomationRunner.Run(["--inventory", file, "--profile", profile, "--additional", extra, "--exclude-folder", @"Documents\Old", "--exclude", "*.TMP"]));

        var inv = JsonSerializer.Deserialize<MachineInventory>(File.ReadAllText(file))!;
        Assert.True(inv.ProfileAssigned);
        var documents = inv.Folders.Single(f => f.Name == "Documents");
        Assert.Equal((1L, 9L), (documents.Files, documents.Bytes));
        Assert.Equal("Documents", documents.RestoreRelativePath);
        Assert.Equal(1, inv.Folders.Single(f => f.Name == "Desktop").Files);
        // The extra folder is keyed by its full path, not a name, and must be flagged Additional.
        Assert.True(inv.Folders.Single(f => f.Path == extra).Additional);
        // This profile has no Music folder written to it, and the inventory must not list one.
        Assert.DoesNotContain(inv.Folders, f => f.Name == "Music");
    }

    [Fact]
    public void InventoryFindsBrowserAssetsSafeSettingsAndMappedDrives()
    {
        var ana = _env.RegisterProfile("ana");
        // A Chrome bookmarks file and an empty Office signatures folder are each expected to
        // appear under exactly one key.
        TestEnvironment.WriteFile(Path.Combine(ana.ProfilePath, "AppData", "Local", "Google", "Chrome", "User Data", "Default", "Bookmarks"), "{}");
        Directory.CreateDirectory(Path.Combine(ana.ProfilePath, "AppData", "Roaming", "Microsoft", "Signatures"));
        // A mapped drive is a Network\<letter> key under the user's SID in HKEY_USERS, holding a
        // RemotePath value. The key name S is expected back as drive S:.
        using (var drive = Registry.Users.CreateSubKey(ana.Sid + @"\Network\S")) drive.SetValue("RemotePath", @"\\files\shared");
        try
        {
            // Scan is called directly with the registered profile, so it can read that SID's
            // registry keys.
            var inv = InventoryService.Scan(ana);

            Assert.Equal(["Chrome Bookmarks"], inv.BrowserAssets.Keys);
            Assert.Equal(["Office Signatures"], inv.SafeSettings.Keys);
            Assert.Equal("S:", inv.NetworkDrives.Single().Drive);
            Assert.Equal(@"\\files\shared", inv.NetworkDrives.Single().RemotePath);
        }
        finally { Registry.Users.DeleteSubKeyTree(ana.Sid, false); }
    }

    [Fact]
    public void BundleCopiesTheFilesAndLeavesTheExclusionsOut()
    {
        var (profile, extra) = SourceProfile(_env.RegisterProfile("ana").ProfilePath);

        // The file pattern is lower case here, unlike the inventory test, and the folder exclusion
        // uses a backslash path relative to the profile.
        var bundle = Bundle(profile, "--additional", extra, "--exclude-folder", @"Documents\Old", "--exclude", "*.tmp");

        // Bundle layout: profile folders go under UserData, each extra folder goes under
        // Additional by its own name, README.txt names the source profile, and the manifest's
        // Profile holds the source path.
        Assert.Equal("quarterly", File.ReadAllText(Path.Combine(bundle, "UserData", "Documents", "report.docx")));
        Assert.True(File.Exists(Path.Combine(bundle, "UserData", "Desktop", "todo.txt")));
        Assert.False(Directory.Exists(Path.Combine(bundle, "UserData", "Documents", "Old")));
        Assert.False(File.Exists(Path.Combine(bundle, "UserData", "Documents", "scratch.tmp")));
        Assert.True(File.Exists(Path.Combine(bundle, "Additional", "Projects", "plan.md")));
        Assert.Contains("Source profile: " + profile, File.ReadAllText(Path.Combine(bundle, "README.txt")));
        Assert.Equal(profile, InventoryService.LoadManifest(bundle).Profile);
    }

    [Fact]
    public void ManifestRoundTripsAndAMissingOrBrokenOneIsRefused()
    {
        // Serialising both objects and comparing the JSON checks every property at once, including
        // the pattern list, the browser-asset dictionary and the folder entries.
        var inv = new MachineInventory { Computer = "OLD-PC", User = @"OLD-PC\ana", Profile = "/x/ana", ExcludedFilePatterns = ["*.tmp"], BrowserAssets = { ["Edge Bookmarks"] = "/x/ana/b" }, Folders = [new() { Name = "Documents", Files = 3 }] };
        var bundle = Directory.CreateDirectory(Path.Combine(_env.Root, "b")).FullName;

        InventoryService.SaveManifest(inv, bundle);
        var back = InventoryService.LoadManifest(bundle);

        Assert.Equal(JsonSerializer.Serialize(inv), JsonSerializer.Serialize(back));
        // A manifest file that is not valid JSON must give InvalidDataException, and the
        // environment root, which holds no manifest, must give FileNotFoundException.
        File.WriteAllText(Path.Combine(bundle, "sysazo-manifest.json"), "{ not json");
        Assert.Throws<InvalidDataException>(() => InventoryService.LoadManifest(bundle));
        Assert.Throws<FileNotFoundException>(() => InventoryService.LoadManifest(_env.Root));
    }

    [Fact]
    public void ValidateTargetAcceptsTheMatchingAccountOnly()
    {
        // The bundle is made from an unassigned profile folder, and that folder is then moved
        // away. This lets the same name be registered as a fresh account, as on a new PC.
        var bundle = Bundle(SourceProfile(_env.UnassignedProfile("ana")).Profile);
        Directory.Move(Path.Combine(_env.UsersFolder, "ana"), Path.Combine(_env.Root, "old-ana"));
        var ana = _env.RegisterProfile("ana");
        var bea = _env.RegisterProfile("bea");

        var (ok, result) = Run("--validate-target", bundle, "--target-profile", ana.ProfilePath);
        Assert.Equal(0, ok);
        Assert.True(result.GetProperty("sourceMatches").GetBoolean());
        // Exit code 3 is the refusal both for another registered account and for an unassigned
        // profile whose name only extends the source's.
        Assert.Equal(3, Run("--validate-target", bundle, "--target-profile", bea.ProfilePath).Exit);
        Assert.Equal(3, Run("--validate-target", bundle, "--target-profile", _env.UnassignedProfile("ana2")).Exit);
    }

    [Fact]
    public void HandoffStatusIsReadyForTheRegisteredMatchingAccountAndRepairOtherwise()
    {
        var ana = _env.RegisterProfile("ana");
        var bundle = Bundle(SourceProfile(ana.ProfilePath).Profile);

        // The target is the registered account the bundle came from, so the status is ready with
        // exit 0; another account gets exit 3 and repair_required.
        var (exit, result) = Run("--handoff-status", bundle, "--target-profile", ana.ProfilePath);

        Assert.Equal(0, exit);
        Assert.Equal("ready", result.GetProperty("status").GetString());
        var (other, repair) = Run("--handoff-status", bundle, "--target-profile", _env.RegisterProfile("bea").ProfilePath);
        Assert.Equal((3, "repair_required"), (other, repair.GetProperty("status").GetString()));
    }

    [Fact]
    public void ApplyHandoffSettingsWritesTheCapturedSettingsIntoTheAccount()
    {
        var ana = _env.RegisterProfile("ana");
        var bea = _env.RegisterProfile("bea");
        // The wallpaper value is written into the source account's hive before the bundle is made,
        // so the bundle captures it.
        using (var desktop = Registry.Users.CreateSubKey(ana.Sid + @"\Control Panel\Desktop")) desktop.SetValue("WallPaper", "/pictures/lake.jpg");
        // The target account's hive is loaded, as it is while that user is signed in.
        Registry.Users.CreateSubKey(bea.Sid).Dispose();
        try
        {
            // The bundle is made inside the try so that the registry keys are removed even when
            // bundling fails.
            var bundle = Bundle(SourceProfile(ana.ProfilePath).Profile);

            var (exit, result) = Run("--apply-handoff-settings", bundle, "--target-profile", bea.ProfilePath);

            // changed counts the settings written, one wallpaper here. Network is none because no
            // drive was mapped for the source.
            Assert.Equal((0, 1), (exit, result.GetProperty("changed").GetInt32()));
            Assert.Equal("none", result.GetProperty("network").GetString());
            using var written = Registry.Users.OpenSubKey(bea.Sid + @"\Control Panel\Desktop");
            Assert.Equal("/pictures/lake.jpg", written?.GetValue("WallPaper"));
        }
        finally { Registry.Users.DeleteSubKeyTree(ana.Sid, false); Registry.Users.DeleteSubKeyTree(bea.Sid, false); }
    }

    [Fact]
    public void NetworkStatusWaitsForTheUsersSignInAndReportsAnUnreachableShare()
    {
        var ana = _env.RegisterProfile("ana");
        // The Q drive mapping is written before bundling, so the bundle records one mapped drive
        // for the network checks.
        using (var drive = Registry.Users.CreateSubKey(ana.Sid + @"\Network\Q")) drive.SetValue("RemotePath", @"\\files\team");
        try
        {
            var bundle = Bundle(SourceProfile(ana.ProfilePath).Profile);

            // The target account is not the user running the test, so a reconnect needs that user
            // signed in; the job reports this with exit 4.
            var (exit, result) = Run("--network-status", bundle, "--target-profile", ana.ProfilePath, "--reconnect-network");
            Assert.Equal((4, "user_sign_in_required"), (exit, result.GetProperty("status").GetString()));

            // Signed in as the target user, the reconnect reaches the mapped-drive API, which finds no network here.
            var self = new ProfileCandidate { ProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Assigned = true };
            // The current user's own home folder stands as the target, so the reconnect is tried.
            // The recorded share cannot be reached, which gives one unreachable drive.
            var status = NetworkDriveHandoff.Verify(bundle, self, reconnect: true);
            Assert.Equal(("attention_required", 1), (status.Status, status.Unreachable));
        }
        finally { Registry.Users.DeleteSubKeyTree(ana.Sid, false); }
    }

    /// <summary>A bundle of user "ana" from an old PC, and her registered profile on this one.</summary>
    private (string Bundle, ProfileCandidate Target) RestoreCase()
    {
        // Same set-up as the validate test: bundle an unassigned folder, move it aside, then
        // register an account of the same name.
        var bundle = Bundle(SourceProfile(_env.UnassignedProfile("ana")).Profile);
        Directory.Move(Path.Combine(_env.UsersFolder, "ana"), Path.Combine(_env.Root, "old-ana"));
        return (bundle, _env.RegisterProfile("ana"));
    }

    [Fact]
    public void RestoreStopsAtTheEntitlementWhileUnpaid()
    {
        // No allowance is granted, so the entitlement check must refuse the restore.
        var relay = _env.StartRelay();
        var (bundle, target) = RestoreCase();

        var (exit, result) = Run("--restore", bundle);

        Assert.Equal(1, exit);
        Assert.Contains("allowance", result.GetProperty("error").GetString());
        // The refusal comes before any copy, so the target profile has no Documents folder and the
        // relay holds no reservation.
        Assert.False(Directory.Exists(Path.Combine(target.ProfilePath, "Documents")));
        Assert.Equal(0, relay.Reserved(InstallIdentity.GetId()));
    }

    [Fact]
    public void RestoreMergesKeepingNewerFilesOverwriteReplacesThemAndTheAllowanceIsConsumed()
    {
        var relay = _env.StartRelay();
        var id = InstallIdentity.GetId();
        // Two allowances are granted. The first restore must use exactly one and leave none
        // reserved.
        relay.GrantAllowance(id, 2);
        var (bundle, target) = RestoreCase();
        // The target copy is dated an hour ahead, so the merge keeps it over the bundle's older
        // file. With --overwrite the bundle's "quarterly" replaces it.
        var newer = TestEnvironment.WriteFile(Path.Combine(target.ProfilePath, "Documents", "report.docx"), "edited on the new PC", DateTime.UtcNow.AddHours(1));

        var (exit, result) = Run("--restore", bundle);

        Assert.Equal(0, exit);
        // No --target-profile is given, and the result reports the registered profile of the
        // source's name as the destination.
        Assert.Equal(target.ProfilePath, result.GetProperty("destination").GetString());
        Assert.Equal("edited on the new PC", File.ReadAllText(newer));
        Assert.True(File.Exists(Path.Combine(target.ProfilePath, "Desktop", "todo.txt")));
        Assert.Equal((1, 0), (relay.Used(id), relay.Reserved(id)));

        Assert.Equal(0, Run("--restore", bundle, "--overwrite", "--target-profile", target.ProfilePath).Exit);
        Assert.Equal("quarterly", File.ReadAllText(newer));
    }

    [Fact]
    public void RestoreReleasesTheReservationWhenTheCopyFails()
    {
        var relay = _env.StartRelay();
        var id = InstallIdentity.GetId();
        relay.GrantAllowance(id, 1);
        var (bundle, target) = RestoreCase();
        // A file where the Documents folder must go makes the copy fail.
        TestEnvironment.WriteFile(Path.Combine(target.ProfilePath, "Documents"), "not a folder");

        Assert.Equal(1, Run("--restore", bundle).Exit);
        // A failed copy must give back the reservation and count no use.
        Assert.Equal((0, 0), (relay.Used(id), relay.Reserved(id)));

        // A thousand folders that each fail to copy fill robocopy's output; the copy still ends.
        File.Delete(Path.Combine(target.ProfilePath, "Documents"));
        for (var i = 0; i < 1000; i++)
        {
            Directory.CreateDirectory(Path.Combine(bundle, "UserData", "Documents", "folder" + i));
            TestEnvironment.WriteFile(Path.Combine(target.ProfilePath, "Documents", "folder" + i), "not a folder");
        }
        // Running on a worker thread means a copy that never ends fails the test after two minutes
        // instead of blocking it.
        var restore = Task.Run(() => Run("--restore", bundle).Exit);
        Assert.True(restore.Wait(TimeSpan.FromMinutes(2)), "The restore did not end.");
        Assert.Equal((1, 0, 0), (restore.Result, relay.Used(id), relay.Reserved(id)));
    }

    [Fact]
    public async Task RestoreRefusesAnotherAccountAndAManifestThatEscapesTheProfile()
    {
        _env.StartRelay();
        var (bundle, _) = RestoreCase();
        var bea = _env.RegisterProfile("bea");

        var (exit, result) = Run("--restore", bundle, "--target-profile", bea.ProfilePath);
        Assert.Equal(1, exit);
        // Restoring into another account is refused, and the error names the --allow-account-remap
        // flag that would permit it.
        Assert.Contains("--allow-account-remap", result.GetProperty("error").GetString());

        var manifest = InventoryService.LoadManifest(bundle);
        // The first folder's restore path is rewritten to ../<name>, which points out of the
        // target profile. The direct engine call must reject it with a message containing
        // "escaped".
        manifest.Folders[0].RestoreRelativePath = Path.Combine("..", "ana");
        InventoryService.SaveManifest(manifest, bundle);
        var escape = await Assert.ThrowsAsync<InvalidDataException>(() => MigrationEngine.RestoreCoreFoldersAsync(bundle, targetProfile: bea.ProfilePath));
        Assert.Contains("escaped", escape.Message);
    }

    [Fact]
    public void AdditionalFoldersAreRemappedIntoTheNewProfileAndBlockedInOtherProfiles()
    {
        var oldProfile = Path.Combine(_env.UsersFolder, "ana");
        var newProfile = Path.Combine(_env.Root, "NewUsers", "ana");

        // Worked cases: a path under the old profile is rebased under the new one
        // (oldProfile/Work/X becomes newProfile/Work/X). A path outside the users folder is kept
        // as it is. A path in another user's folder, or the file-system root, throws
        // InvalidDataException.
        Assert.Equal(Path.Combine(newProfile, "Work", "X"), MigrationEngine.ResolveSafeAdditionalDestination(oldProfile, newProfile, Path.Combine(oldProfile, "Work", "X")));
        Assert.Equal(Path.Combine(_env.Root, "Data"), MigrationEngine.ResolveSafeAdditionalDestination(oldProfile, newProfile, Path.Combine(_env.Root, "Data")));
        Assert.Throws<InvalidDataException>(() => MigrationEngine.ResolveSafeAdditionalDestination(oldProfile, newProfile, Path.Combine(_env.UsersFolder, "bea", "Data")));
        Assert.Throws<InvalidDataException>(() => MigrationEngine.ResolveSafeAdditionalDestination(oldProfile, newProfile, "/"));
    }

    [Fact]
    public void SelfTestMovesAnEncryptedPackageThroughTheRelayAndStopsAtTheWindowsPathGuard()
    {
        // The self test needs the relay for its key exchange and encrypted transfer.
        _env.StartRelay();

        var (exit, result) = Run("--self-test");

        // Key exchange, encrypted upload and download, payload match, cleanup and the archive
        // guard passed; the path guard's Windows paths are not paths on Linux, so it stops there.
        Assert.Equal(1, exit);
        Assert.StartsWith("Additional-folder restore into another source user profile is blocked", result.GetProperty("error").GetString());
    }
}
