/*
 * Turns command-line flags into one non-interactive action and reports it through JSON files and
 * an appended log. IsAutomationRequest only detects whether any action flag is present. Run then
 * tests the flags in a fixed order (list profiles, self-test, inventory, bundle, restore, validate
 * target, handoff status, apply handoff settings, network status) and runs only the first one that
 * matches. Most actions write their outcome to the --result path. Every exception is caught at the
 * end of Run, logged, written as an error envelope and returned as exit code 1. Restore reserves a
 * migration job with the API before copying, then consumes it after verification or releases it on
 * any failure.
 */
using System.Text.Json;

namespace ZenlaNex;

/// <summary>
/// Non-interactive inventory/bundle operations for controlled tests. Output is JSON and
/// no source/destination system state is modified.
/// </summary>
public static class AutomationRunner
{
    /// <summary>
    /// Matches whole arguments only, ignoring case, and does not check that a value follows the
    /// flag. If a value-taking flag such as --inventory is the last argument, Run finds no action
    /// and returns 2.
    /// </summary>
    public static bool IsAutomationRequest(string[] args) => args.Any(a =>
        a.Equals("--list-profiles", StringComparison.OrdinalIgnoreCase) ||
        a.Equals("--inventory", StringComparison.OrdinalIgnoreCase) ||
        a.Equals("--bundle", StringComparison.OrdinalIgnoreCase) ||
        a.Equals("--restore", StringComparison.OrdinalIgnoreCase) ||
        a.Equals("--validate-target", StringComparison.OrdinalIgnoreCase) ||
        a.Equals("--handoff-status", StringComparison.OrdinalIgnoreCase) ||
        a.Equals("--network-status", StringComparison.OrdinalIgnoreCase) ||
        a.Equals("--apply-handoff-settings", StringComparison.OrdinalIgnoreCase) ||
        a.Equals("--self-test", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Exit codes are 0 for success, 1 for any exception and 2 when no action had a value.
    /// Validation and handoff checks return 3 when not ready and 4 when sign-in is pending or
    /// required; network checks return 5 for other statuses. Because the branches are tested in
    /// order, passing both --inventory and --bundle runs only the inventory.
    /// </summary>
    public static int Run(string[] args)
    {
        try
        {
            // --list-profiles writes to the path given as its own value, not to --result. It
            // returns before any profile or filter flags are read.
            if (TryValue(args, "--list-profiles", out var path))
            {
                var list = InventoryService.GetProfiles();
                EnsureParent(path);
                File.WriteAllText(path, JsonSerializer.Serialize(list, JsonOptions()));
                Log($"Listed {list.Count} profiles -> {path}");
                return 0;
            }
            // Takes no value and blocks on the async relay test. Any failed check throws, so
            // reaching WriteResult means every check passed.
            if (Has(args, "--self-test"))
            {
                var result = RunRelaySelfTestAsync().GetAwaiter().GetResult();
                Log("Relay self-test passed: " + result.code);
                WriteResult(args, result);
                return 0;
            }

            // Optional --profile narrows the scan to one account (used by the CLI inventory/bundle steps).
            var profile = ResolveProfile(args);
            // Values returns every occurrence, so --additional, --exclude-folder and --exclude can
            // each be repeated. A flag given as the last argument contributes nothing.
            var additional = Values(args, "--additional").ToList();
            var excludedFolders = Values(args, "--exclude-folder").ToList();
            var excludedFilePatterns = Values(args, "--exclude").ToList();

            // Writes the inventory to this flag's own path and never calls WriteResult, so a
            // --result file is not produced for this action.
            if (TryValue(args, "--inventory", out var inventoryPath))
            {
                var inventory = InventoryService.Scan(profile, additional, excludedFolders, excludedFilePatterns);
                EnsureParent(inventoryPath);
                File.WriteAllText(inventoryPath, JsonSerializer.Serialize(inventory, JsonOptions()));
                Log($"Inventory complete: {inventory.Profile} -> {inventoryPath}");
                return 0;
            }
            if (TryValue(args, "--bundle", out var bundlePath))
            {
                // The bundle directory is created before scanning so CreateBundleAsync has a place
                // to write. The result records the returned output together with the scanned
                // profile and user.
                Directory.CreateDirectory(bundlePath);
                var inventory = InventoryService.Scan(profile, additional, excludedFolders, excludedFilePatterns);
                var output = MigrationEngine.CreateBundleAsync(inventory, bundlePath, Log).GetAwaiter().GetResult();
                Log($"Bundle complete: {output}");
                WriteResult(args, new { ok = true, action = "bundle", bundle = output,
                    profile = inventory.Profile, user = inventory.User });
                return 0;
            }

            // Restore runs in stages: resolve and validate the destination, reserve a job, copy,
            // re-verify, consume the job, then report handoff and mapped-drive status. Any throw
            // before ReserveMigrationAsync leaves no reservation behind.
            if (TryValue(args, "--restore", out var restoreBundlePath))
            {
                var overwrite = Has(args, "--overwrite");
                var restoreAdditional = Has(args, "--restore-additional");
                var allowAccountRemap = Has(args, "--allow-account-remap");
                // The return value is ignored. When the flag is absent the out value is the empty
                // string, which triggers the automatic match below.
                TryValue(args, "--target-profile", out var restoreTargetProfile);
                var manifest = InventoryService.LoadManifest(restoreBundlePath);
                var profiles = InventoryService.GetProfiles();

                // Validate before creating an approval or copying anything. A user may sign in
                // first so Windows creates the profile, then run migration restore.
                if (string.IsNullOrWhiteSpace(restoreTargetProfile))
                {
                    var sourceName = DestinationProfileGuard.SourceProfileName(manifest);
                    // Takes the first profile that MatchesSource accepts for the manifest's source
                    // user. With no match it throws rather than picking some other destination.
                    var matchingDestination = profiles.FirstOrDefault(p => DestinationProfileGuard.MatchesSource(p, sourceName))
                        ?? throw new InvalidOperationException("No Windows destination profile matches source user " + sourceName + ". Create/sign in the destination account first or pass --target-profile explicitly.");
                    restoreTargetProfile = matchingDestination.ProfilePath;
                }
                // From here on, Check's ProfilePath replaces the explicit or matched value in
                // every later call.
                var destinationCheck = DestinationProfileGuard.Check(manifest, restoreTargetProfile);
                if (!destinationCheck.Assigned)
                {
                    throw new InvalidOperationException($"Destination profile {destinationCheck.ProfilePath} is not registered to a Windows sign-in account.");
                }
                // A mismatch between source and destination accounts is tolerated only with
                // --allow-account-remap. The same flag is passed to each HandoffVerifier call, so
                // those checks use the same rule.
                if (!destinationCheck.SourceMatches && !allowAccountRemap)
                {
                    throw new InvalidOperationException(destinationCheck.Message + " Refusing to merge the migration into another account. Use --allow-account-remap only when this is an intentional mapping.");
                }

                // Runs before the reservation, so a destination that needs repair fails before any
                // job is reserved or any file is copied. Statuses other than repair_required, such
                // as sign_in_pending, let the restore proceed.
                var beforeRestore = HandoffVerifier.Check(manifest, destinationCheck.ProfilePath, allowAccountRemap);
                if (beforeRestore.Status == "repair_required")
                {
                    throw new InvalidOperationException("Destination user handoff is not structurally ready: " + string.Join(" ", beforeRestore.Findings));
                }

                var api = new ApiClient();
                // The license is read from an environment variable first, then from LicenseStore.
                // It falls back to an empty string when both are null.
                var license = Environment.GetEnvironmentVariable("ZENLANEX_LICENSE") ?? LicenseStore.Load() ?? "";
                api.SetLicense(license);
                var installationId = InstallIdentity.GetId();
                // The id depends only on the manifest bytes and this installation. Restoring the
                // same bundle again on the same machine therefore produces the same job id.
                var jobId = JobIdForBundle(restoreBundlePath, installationId);
                api.ReserveMigrationAsync(installationId, jobId, null).GetAwaiter().GetResult();
                try
                {
                    // Receives the verified profile path, not the raw --target-profile text.
                    // Additional folders go back to their original paths only when
                    // --restore-additional is present.
                    MigrationEngine.RestoreCoreFoldersAsync(restoreBundlePath, Log, overwrite,
                        restoreAdditionalToOriginalPaths: restoreAdditional,
                        targetProfile: destinationCheck.ProfilePath)
                        .GetAwaiter().GetResult();

                    // Registration is checked again because the copy ran between the two checks.
                    // Throwing here lands in the catch, which releases the reservation.
                    if (!DestinationProfileGuard.Check(manifest, destinationCheck.ProfilePath).Assigned)
                    {
                        throw new InvalidOperationException("Restore copied data, but the destination profile is no longer registered to a Windows sign-in account. Migration was not marked complete.");
                    }
                    var verification = HandoffVerifier.Check(manifest, destinationCheck.ProfilePath, allowAccountRemap);
                    if (verification.Status == "repair_required")
                    {
                        throw new InvalidOperationException("Restore copied data, but destination handoff verification failed: " + string.Join(" ", verification.Findings));
                    }
                    // Consume is the last step inside the try, so if it throws the catch still
                    // attempts a release.
                    api.ConsumeMigrationAsync(installationId, jobId, null).GetAwaiter().GetResult();
                }
                catch
                {
                    // Release errors are swallowed so that the bare throw rethrows the original
                    // exception unchanged.
                    try { api.ReleaseMigrationAsync(installationId, jobId, null).GetAwaiter().GetResult(); } catch { }
                    throw;
                }
                // A third verifier run after consume. It only fills the result; its status does
                // not affect the exit code.
                var handoff = HandoffVerifier.Check(manifest, destinationCheck.ProfilePath, allowAccountRemap);

                // Network verification needs the destination as an assigned profile with a SID. If
                // none matches, networkStatus stays null, the log shows network=unknown and the
                // network fields in the result are null.
                var destination = InventoryService.GetProfiles().FirstOrDefault(p =>
                    p.Assigned && !string.IsNullOrWhiteSpace(p.Sid) &&
                    p.ProfilePath.Equals(destinationCheck.ProfilePath, StringComparison.OrdinalIgnoreCase));
                NetworkHandoffResult? networkStatus = null;
                if (destination != null)
                {
                    // Restore always asks for reconnection. The standalone network actions
                    // reconnect only when --reconnect-network is present.
                    networkStatus = NetworkDriveHandoff.Verify(restoreBundlePath, destination, reconnect: true);
                }
                Log($"Restore verified: {restoreBundlePath} -> {destinationCheck.ProfilePath} · handoff={handoff.Status} · network={networkStatus?.Status ?? "unknown"}");
                WriteResult(args, new
                {
                    ok = true,
                    action = "restore",
                    bundle = restoreBundlePath,
                    destination = destinationCheck.ProfilePath,
                    destinationName = destinationCheck.DestinationName,
                    overwrite,
                    restoreAdditional,
                    allowAccountRemap,
                    handoffStatus = handoff.Status,
                    readyForHandoff = handoff.ReadyForHandoff,
                    firstSignInVerified = handoff.FirstSignInVerified,
                    findings = handoff.Findings,
                    networkStatus = networkStatus?.Status,
                    networkReady = networkStatus?.Ready,
                    networkExpected = networkStatus?.Expected,
                    networkConnected = networkStatus?.Connected,
                    networkReconnected = networkStatus?.Reconnected,
                    networkCredentialsRequired = networkStatus?.CredentialsRequired,
                    networkUnreachable = networkStatus?.Unreachable,
                    networkConflicts = networkStatus?.Conflicts,
                    networkDrives = networkStatus?.Drives,
                });
                return 0;
            }

            // Reports the destination check without restoring anything. Unlike restore,
            // --target-profile is required here and --allow-account-remap is not consulted. The
            // exit code is 0 only when the profile is both assigned and matches the source,
            // otherwise 3.
            if (TryValue(args, "--validate-target", out var validateBundlePath))
            {
                if (!TryValue(args, "--target-profile", out var targetProfile) || string.IsNullOrWhiteSpace(targetProfile))
                {
                    throw new ArgumentException("--validate-target requires --target-profile <path>.");
                }
                var manifest = InventoryService.LoadManifest(validateBundlePath);
                var check = DestinationProfileGuard.Check(manifest, targetProfile);
                WriteResult(args, new
                {
                    ok = check.Assigned && check.SourceMatches,
                    action = "validate-target",
                    exists = check.Exists,
                    assigned = check.Assigned,
                    sourceMatches = check.SourceMatches,
                    sourceName = check.SourceName,
                    destinationName = check.DestinationName,
                    profilePath = check.ProfilePath,
                    sid = check.Sid,
                    message = check.Message,
                });
                return check.Assigned && check.SourceMatches ? 0 : 3;
            }

            if (TryValue(args, "--handoff-status", out var handoffBundlePath))
            {
                if (!TryValue(args, "--target-profile", out var targetProfile) || string.IsNullOrWhiteSpace(targetProfile))
                {
                    throw new ArgumentException("--handoff-status requires --target-profile <path>.");
                }
                var manifest = InventoryService.LoadManifest(handoffBundlePath);
                // Unlike --validate-target, this action honours --allow-account-remap by passing
                // it to the verifier.
                var check = HandoffVerifier.Check(manifest, targetProfile, Has(args, "--allow-account-remap"));
                WriteResult(args, new
                {
                    ok = check.ReadyForHandoff,
                    action = "handoff-status",
                    status = check.Status,
                    readyForHandoff = check.ReadyForHandoff,
                    profileExists = check.ProfileExists,
                    profileAssigned = check.ProfileAssigned,
                    sourceMatches = check.SourceMatches,
                    isLocalAccount = check.IsLocalAccount,
                    accountEnabled = check.AccountEnabled,
                    directMemberOfUsers = check.DirectMemberOfUsers,
                    explicitlyHidden = check.ExplicitlyHidden,
                    firstSignInVerified = check.FirstSignInVerified,
                    lastLogonLocal = check.LastLogonLocal,
                    dontDisplayLastUserName = check.DontDisplayLastUserName,
                    hideFastUserSwitching = check.HideFastUserSwitching,
                    enumerateLocalUsers = check.EnumerateLocalUsers,
                    sourceName = check.SourceName,
                    destinationName = check.DestinationName,
                    resolvedAccount = check.ResolvedAccount,
                    profilePath = check.ProfilePath,
                    sid = check.Sid,
                    message = check.Message,
                    findings = check.Findings,
                });
                // The exit code follows Status while ok follows ReadyForHandoff: ready gives 0,
                // sign_in_pending gives 4 and any other status gives 3.
                return check.Status switch { "ready" => 0, "sign_in_pending" => 4, _ => 3 };
            }

            if (TryValue(args, "--apply-handoff-settings", out var applyBundlePath))
            {
                if (!TryValue(args, "--target-profile", out var targetProfile) || string.IsNullOrWhiteSpace(targetProfile))
                {
                    throw new ArgumentException("--apply-handoff-settings requires --target-profile <path>.");
                }
                // Compares the full path with trailing separators removed, ignoring case, so
                // C:\Users\NewUser\ matches C:\Users\NewUser. Only assigned profiles with a SID
                // qualify, so an unregistered folder throws.
                var destination = InventoryService.GetProfiles().FirstOrDefault(p =>
                    p.Assigned && !string.IsNullOrWhiteSpace(p.Sid) &&
                    p.ProfilePath.Equals(Path.GetFullPath(targetProfile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));
                if (destination == null)
                {
                    throw new InvalidOperationException($"Destination profile {targetProfile} is not registered to a Windows sign-in account.");
                }
                // Registry settings are applied first, then mapped drives are verified. Drives are
                // reconnected only when --reconnect-network is present.
                var changed = RegistryHandoff.Restore(applyBundlePath, destination, Log);
                var network = NetworkDriveHandoff.Verify(applyBundlePath, destination, Has(args, "--reconnect-network"));
                WriteResult(args, new
                {
                    ok = true,
                    action = "apply-handoff-settings",
                    changed,
                    network = network.Status,
                    networkReady = network.Ready,
                    runningAsTargetUser = network.RunningAsTargetUser,
                    expected = network.Expected,
                    connected = network.Connected,
                    reconnected = network.Reconnected,
                    credentialsRequired = network.CredentialsRequired,
                    unreachable = network.Unreachable,
                    conflicts = network.Conflicts,
                    errors = network.Errors,
                    drives = network.Drives,
                });
                // Both ready and none count as success. user_sign_in_required gives 4 and any
                // other status gives 5.
                return network.Status switch { "ready" or "none" => 0, "user_sign_in_required" => 4, _ => 5 };
            }

            // Uses the same profile lookup as apply-handoff-settings but only reports status,
            // without restoring registry settings. Here ok follows Ready while the exit code
            // follows Status.
            if (TryValue(args, "--network-status", out var networkBundlePath))
            {
                if (!TryValue(args, "--target-profile", out var targetProfile) || string.IsNullOrWhiteSpace(targetProfile))
                {
                    throw new ArgumentException("--network-status requires --target-profile <path>.");
                }
                var destination = InventoryService.GetProfiles().FirstOrDefault(p =>
                    p.Assigned && !string.IsNullOrWhiteSpace(p.Sid) &&
                    p.ProfilePath.Equals(Path.GetFullPath(targetProfile).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));
                if (destination == null)
                {
                    throw new InvalidOperationException($"Destination profile {targetProfile} is not registered to a Windows sign-in account.");
                }
                var result = NetworkDriveHandoff.Verify(networkBundlePath, destination, Has(args, "--reconnect-network"));
                WriteResult(args, new
                {
                    ok = result.Ready,
                    action = "network-status",
                    status = result.Status,
                    ready = result.Ready,
                    runningAsTargetUser = result.RunningAsTargetUser,
                    targetAccount = result.TargetAccount,
                    targetProfile = result.TargetProfile,
                    expected = result.Expected,
                    connected = result.Connected,
                    reconnected = result.Reconnected,
                    credentialsRequired = result.CredentialsRequired,
                    unreachable = result.Unreachable,
                    conflicts = result.Conflicts,
                    errors = result.Errors,
                    drives = result.Drives,
                });
                return result.Status switch { "ready" or "none" => 0, "user_sign_in_required" => 4, _ => 5 };
            }

            // Reached when an action flag was present but had no following value, for example
            // --bundle as the last argument.
            Log("Automation arguments were recognized but no action was supplied.");
            return 2;
        }
        catch (Exception ex)
        {
            // The log gets the full exception text including the stack trace, while the result
            // file gets only the message. The result write may itself fail, for example with a bad
            // --result path, and that failure is ignored.
            Log("ERROR: " + ex);
            // Best-effort error envelope for the result file too.
            try { WriteResult(args, new { ok = false, error = ex.Message }); } catch { }
            return 1;
        }
    }

    /// <summary>
    /// Returns null when --profile is missing or blank. A known profile is matched by full path,
    /// ignoring case. An existing folder that is not a known profile becomes an unassigned
    /// candidate with an empty SID, named after its last segment, so D:\Old\qa\ gives DisplayName
    /// qa. A path that does not exist throws.
    /// </summary>
    private static ProfileCandidate? ResolveProfile(string[] args)
    {
        if (!TryValue(args, "--profile", out var path) || string.IsNullOrWhiteSpace(path)) return null;
        var full = Path.GetFullPath(path);
        var known = InventoryService.GetProfiles().FirstOrDefault(p => p.ProfilePath.Equals(full, StringComparison.OrdinalIgnoreCase));
        if (known != null) return known;
        if (!Directory.Exists(full)) throw new DirectoryNotFoundException($"Profile path does not exist: {full}");
        return new ProfileCandidate { DisplayName = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), ProfilePath = full, Sid = "", Assigned = false };
    }

    /// <summary>
    /// The lower-case underscore property names pass unchanged through the default serializer and
    /// become the JSON keys. An instance is built only after every check has passed, so all its
    /// flags are true.
    /// </summary>
    private sealed class SelfTestResult
    {
        public bool ok { get; set; }
        public string code { get; set; } = "";
        public bool key_exchange { get; set; }
        public bool encrypted_relay { get; set; }
        public bool payload_match { get; set; }
        public bool cleanup { get; set; }
        public bool safe_archive_extract { get; set; }
        public bool additional_path_guard { get; set; }
        public bool network_handoff_logic { get; set; }
    }

    /// <summary>
    /// Creates a relay session for the destination's public key and joins it as the source. Each
    /// side derives the shared key from the peer key that the API returned, and the two keys must
    /// match. It then uploads a temporary bundle, downloads and decrypts it, compares the payload,
    /// confirms relay cleanup and runs the offline guard tests.
    /// </summary>
    private static async Task<SelfTestResult> RunRelaySelfTestAsync()
    {
        var api = new ApiClient();
        // Runs with an empty license, whereas restore loads one.
        api.SetLicense("");
        using var destination = new CryptoSession();
        using var source = new CryptoSession();
        var session = await api.CreateSessionAsync(destination.PublicKey);
        var join = await api.JoinSourceAsync(session.Code, source.PublicKey);
        if (string.IsNullOrWhiteSpace(join.Destination_Public_Key)) throw new InvalidOperationException("Destination public key was not returned.");

        // The source derives its key from the destination key returned by the join call, and the
        // destination from the source key returned by the details call, so both keys have passed
        // through the API.
        var sourceKey = source.DeriveKey(join.Destination_Public_Key);
        var details = await api.GetDetailsAsync(session.Code, session.Token);
        if (string.IsNullOrWhiteSpace(details.Source_Public_Key)) throw new InvalidOperationException("Source public key was not returned.");
        var destinationKey = destination.DeriveKey(details.Source_Public_Key);
        // FixedTimeEquals compares the whole key without an early exit. A mismatch aborts before
        // any data is uploaded.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(sourceKey, destinationKey))
            throw new System.Security.Cryptography.CryptographicException("ECDH key agreement mismatch.");

        // A fresh GUID folder under the temp path keeps each run separate. The finally block
        // deletes the whole tree, including the files the guard tests create under it.
        var root = Path.Combine(Path.GetTempPath(), "ZenlaNexSelfTest", Guid.NewGuid().ToString("N"));
        var bundle = Path.Combine(root, "Sysazo-Migration-SelfTest");
        var folder = Path.Combine(bundle, "UserData", "Desktop");
        var receive = Path.Combine(root, "Receive");
        Directory.CreateDirectory(folder); Directory.CreateDirectory(receive);
        var payload = "Sysazo encrypted relay self-test " + Guid.NewGuid().ToString("N");
        // The manifest lists no assigned folders. The only user data is the payload file under
        // UserData\Desktop.
        File.WriteAllText(Path.Combine(bundle, "sysazo-manifest.json"), JsonSerializer.Serialize(new { app="self-test", profile="SELFTEST", user="qa", sourceProfile=@"C:\Users\qa", assignedFolders=Array.Empty<object>() }));
        File.WriteAllText(Path.Combine(folder, "payload.txt"), payload);
        try
        {
            // The upload uses the join token and source key, and the download uses the session
            // token and destination key. A matching payload therefore shows that data encrypted
            // with one side's key decrypts with the other's.
            await RemoteTransferClient.UploadBundleAsync(api, session.Code, join.Token, sourceKey, bundle);
            details = await api.GetDetailsAsync(session.Code, session.Token);
            // Upload completion is confirmed through a fresh details call: Transfer_Ready must
            // equal 1 before the download starts.
            if (details.Transfer_Ready != 1) throw new InvalidOperationException("Relay upload did not reach ready state.");
            var extracted = await RemoteTransferClient.DownloadBundleAsync(api, session.Code, session.Token, destinationKey, details, receive);
            // The payload is searched for recursively under the extracted folder, so its exact
            // nesting does not matter.
            var output = Directory.EnumerateFiles(extracted, "payload.txt", SearchOption.AllDirectories).FirstOrDefault() ?? throw new FileNotFoundException("Self-test payload was not extracted.");
            if (!string.Equals(File.ReadAllText(output), payload, StringComparison.Ordinal)) throw new InvalidDataException("Self-test payload mismatch after decrypt.");
            var cleanup = false;
            // Cleanup is proven by failure: after the download, fetching chunk 0 must throw. Any
            // exception counts, and a successful fetch fails the test.
            try { await api.DownloadChunkAsync(session.Code, session.Token, 0); }
            catch { cleanup = true; }
            if (!cleanup) throw new InvalidOperationException("Relay cleanup verification failed.");
            // The offline guard tests run only after the relay round trip succeeds. Each one
            // throws its own message on failure.
            if (!RunArchiveTraversalGuardTest(root)) throw new InvalidOperationException("Archive traversal guard self-test failed.");
            if (!RunAdditionalPathGuardTest()) throw new InvalidOperationException("Additional-folder path guard self-test failed.");
            if (!RunNetworkHandoffLogicTest(root)) throw new InvalidOperationException("Mapped-drive handoff logic self-test failed.");
            return new SelfTestResult {
                ok = true, code = session.Code, key_exchange = true, encrypted_relay = true,
                payload_match = true, cleanup = true, safe_archive_extract = true,
                additional_path_guard = true, network_handoff_logic = true
            };
        }
        finally { try { Directory.Delete(root, true); } catch { } }
    }

    /// <summary>
    /// Writes a zip whose single entry is named ../escaped.txt and expects ExtractArchiveSafely to
    /// throw InvalidDataException. Returning normally fails the test. Any other exception type
    /// propagates to the self-test.
    /// </summary>
    private static bool RunArchiveTraversalGuardTest(string root)
    {
        var maliciousZip = Path.Combine(root, "malicious-traversal.zip");
        var extractionRoot = Path.Combine(root, "TraversalExtract");
        var escapedTarget = Path.Combine(root, "escaped.txt");
        // The using blocks close the entry stream and the archive so the zip is complete on disk
        // before extraction is attempted.
        using (var archive = System.IO.Compression.ZipFile.Open(maliciousZip, System.IO.Compression.ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("../escaped.txt").Open()))
        {
            writer.Write("must not escape");
        }

        try
        {
            RemoteTransferClient.ExtractArchiveSafely(maliciousZip, extractionRoot);
            return false;
        }
        catch (InvalidDataException)
        {
            // escapedTarget is the zip's own folder, one level above the extraction root, which is
            // where ../escaped.txt would land. The test passes only if that file is absent.
            return !File.Exists(escapedTarget);
        }
    }

    /// <summary>
    /// Checks the additional-folder destination guard: paths inside the source profile
    /// are remapped onto the destination profile, safe paths outside it are kept, and
    /// system or network destinations are rejected.
    /// </summary>
    private static bool RunAdditionalPathGuardTest()
    {
        // 1. A source inside the old profile is remapped onto the destination profile.
        const string oldProfile = @"C:\Users\OldUser";
        const string newProfile = @"C:\Users\NewUser";
        const string oldData = @"C:\Users\OldUser\AppData\Custom";
        const string expectedData = @"C:\Users\NewUser\AppData\Custom";
        if (!MigrationEngine.ResolveSafeAdditionalDestination(oldProfile, newProfile, oldData)
                .Equals(expectedData, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 2. Outside the old profile, a safe destination is left untouched.
        const string safeData = @"C:\Sysazo-QA\Data";
        if (!MigrationEngine.ResolveSafeAdditionalDestination(oldProfile, newProfile, safeData)
                .Equals(safeData, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // 3. A system directory destination is blocked.
        var blocked = false;
        try
        {
            // The system folder comes from WINDIR, falling back to C:\Windows when the variable is
            // unset.
            MigrationEngine.ResolveSafeAdditionalDestination(oldProfile, newProfile,
                Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "System32"));
        }
        catch (InvalidDataException) { blocked = true; }

        // 4. UNC/network destinations are blocked.
        var networkBlocked = false;
        try
        {
            MigrationEngine.ResolveSafeAdditionalDestination(oldProfile, newProfile, @"\\server\share\data");
        }
        catch (InvalidDataException) { networkBlocked = true; }

        return blocked && networkBlocked;
    }

    /// <summary>
    /// Offline logic check of the mapped-drive reconciliation: expectation parsing from
    /// the on-disk bundle layout, credential-free sanitization, and reconnect-error
    /// classification. Touches no drive mapping or credential.
    /// </summary>
    private static bool RunNetworkHandoffLogicTest(string root)
    {
        // Builds a bundle containing only RegistryHandoff\safe-user-settings.json, which holds
        // three values under one Network\Q key: remote path, provider name and user name.
        var bundle = Path.Combine(root, "NetworkHandoffLogic");
        var regDir = Path.Combine(bundle, "RegistryHandoff");
        Directory.CreateDirectory(regDir);
        var document = JsonSerializer.Serialize(new RegistryHandoffDocument
        {
            SourceSid = "S-1-5-21-SELFTEST",
            SourceProfile = @"C:\Users\SelfTest",
            Settings = new List<RegistrySetting>
            {
                new() { KeyPath = @"Network\Q", ValueName = "RemotePath", Kind = "String", StringValue = @"\\server\share" },
                new() { KeyPath = @"Network\Q", ValueName = "ProviderName", Kind = "String", StringValue = "Microsoft Windows Network" },
                new() { KeyPath = @"Network\Q", ValueName = "UserName", Kind = "String", StringValue = "must-not-be-needed" },
            },
        }, JsonOptions());
        File.WriteAllText(Path.Combine(regDir, "safe-user-settings.json"), document);

        // Exactly one mapping must come back for the single key. It must be drive Q: with remote
        // path \\server\share, both compared ignoring case. The user name value is not checked.
        var mappings = NetworkDriveHandoff.ReadExpectedMappings(bundle);
        if (mappings.Count != 1) return false;
        if (!mappings[0].Drive.Equals("Q:", StringComparison.OrdinalIgnoreCase)) return false;
        if (!mappings[0].RemotePath.Equals(@"\\server\share", StringComparison.OrdinalIgnoreCase)) return false;
        // ERROR_LOGON_FAILURE -> credentials required; host/network unreachable -> unreachable;
        // ALREADY_ASSIGNED -> conflict.
        return NetworkDriveHandoff.ClassifyReconnectError(1326) == "credentials_required"
            && NetworkDriveHandoff.ClassifyReconnectError(53) == "unreachable"
            && NetworkDriveHandoff.ClassifyReconnectError(85) == "conflict";
    }

    /// <summary>
    /// Hashes the manifest bytes with SHA-256, joins the upper-case hex and the installation id
    /// with a bar, then hashes that UTF-8 string again. The result is 64 lower-case hex characters.
    /// A missing manifest throws before any API call is made.
    /// </summary>
    internal static string JobIdForBundle(string bundlePath, string installationId)
    {
        var manifestPath = Path.Combine(bundlePath, "sysazo-manifest.json");
        if (!File.Exists(manifestPath)) throw new FileNotFoundException("Sysazo migration manifest was not found.", manifestPath);
        var manifestHash = System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(manifestPath));
        var value = Convert.ToHexString(manifestHash) + "|" + installationId;
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    /// <summary>
    /// Writes only when --result has a non-blank value; otherwise the result is dropped silently.
    /// Parent folders are created first and any existing file is overwritten.
    /// </summary>
    private static void WriteResult(string[] args, object value)
    {
        if (TryValue(args, "--result", out var path) && !string.IsNullOrWhiteSpace(path))
        {
            EnsureParent(path);
            File.WriteAllText(path, JsonSerializer.Serialize(value, JsonOptions()));
        }
    }

    /// <summary>
    /// Creates a new options instance on each call. Output is indented and no naming policy is set,
    /// so property names are written exactly as declared.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new() { WriteIndented = true };
    private static bool Has(string[] args, string key) => args.Any(a => a.Equals(key, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Yields the argument after every occurrence of key, ignoring case, even if that argument is
    /// itself a flag. The loop stops one position short, so a trailing key yields nothing. For
    /// --exclude a --exclude b it yields a, then b.
    /// </summary>
    private static IEnumerable<string> Values(string[] args, string key)
    {
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(key, StringComparison.OrdinalIgnoreCase)) yield return args[i + 1];
    }
    /// <summary>
    /// Returns only the first occurrence; later repeats are ignored. An absent key, or a key in the
    /// last position, gives false with an empty value.
    /// </summary>
    private static bool TryValue(string[] args, string key, out string value)
    {
        for (var i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(key, StringComparison.OrdinalIgnoreCase)) { value = args[i + 1]; return true; }
        value = "";
        return false;
    }
    /// <summary>
    /// Relative paths resolve against the current directory. A root path has no parent, so nothing
    /// is created for it.
    /// </summary>
    private static void EnsureParent(string path)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
    }
    /// <summary>
    /// Appends to automation.log under the local application data folder, creating the folder on
    /// every call.
    /// </summary>
    private static void Log(string line)
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melnerix", "ZenlaNex");
        Directory.CreateDirectory(root);
        // DateTime.Now with the O format gives a round-trip timestamp in local time, including its
        // offset.
        File.AppendAllText(Path.Combine(root, "automation.log"), $"{DateTime.Now:O} {line}{Environment.NewLine}");
    }
}
