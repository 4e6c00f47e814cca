using System.Text.Json;

namespace ZenlaNex;

public sealed partial class MainForm : Form
{
    private const string PricingUrl = "https://melnerix.ai/products/zenlanex/#pricing";
    // Transfer rates the page's estimates assume: a local or network bundle, and the relay.
    private const double LocalBytesPerSecond = 80d * 1024 * 1024;
    private const double RemoteBytesPerSecond = 20d * 1024 * 1024;

    private static string SourceProfileName(MachineInventory manifest) => DestinationProfileGuard.SourceProfileName(manifest);

    private static bool ProfileMatchesSource(ProfileCandidate candidate, string sourceName) => DestinationProfileGuard.MatchesSource(candidate, sourceName);

    private void SelectTargetProfile(ProfileCandidate profile)
    {
        for (var i = 0; i < _targetProfilePicker.Items.Count; i++)
            if (_targetProfilePicker.Items[i] is ProfileCandidate p && p.ProfilePath.Equals(profile.ProfilePath, StringComparison.OrdinalIgnoreCase))
            {
                _targetProfilePicker.SelectedIndex = i;
                return;
            }
    }

    // Background callbacks (robocopy, relay chunks) may arrive off the UI thread.
    private void OnUi(Action action)
    {
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke(action); else action();
    }

    private void LoadProfiles()
    {
        var profiles = InventoryService.GetProfiles();
        var source = (_profilePicker.SelectedItem as ProfileCandidate)?.ProfilePath;
        var target = (_targetProfilePicker.SelectedItem as ProfileCandidate)?.ProfilePath;
        _profilePicker.Items.Clear();
        _targetProfilePicker.Items.Clear();
        foreach (var p in profiles) { _profilePicker.Items.Add(p); _targetProfilePicker.Items.Add(p); }
        // The source keeps its earlier choice, else the running user's profile, else the first one.
        var me = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var sourceIndex = profiles.FindIndex(p => p.ProfilePath.Equals(source ?? me, StringComparison.OrdinalIgnoreCase));
        _profilePicker.SelectedIndex = sourceIndex >= 0 ? sourceIndex : profiles.Count > 0 ? 0 : -1;
        // The target stays unchosen until a package names its source user.
        var targetIndex = target == null ? -1 : profiles.FindIndex(p => p.ProfilePath.Equals(target, StringComparison.OrdinalIgnoreCase));
        if (targetIndex < 0 && _lastRestoreManifest != null)
        {
            var sourceName = SourceProfileName(_lastRestoreManifest);
            targetIndex = profiles.FindIndex(p => ProfileMatchesSource(p, sourceName));
        }
        _targetProfilePicker.SelectedIndex = targetIndex;
        _sourceStatus.Text = profiles.Count == 0 ? "No Windows profiles were found on this PC." : _sourceStatus.Text;
    }

    private ProfileCandidate? SelectedSourceProfile()
    {
        // A profile from an old or offline drive replaces the live profile picker.
        if (!string.IsNullOrWhiteSpace(_visualOfflineSourcePath))
            return new ProfileCandidate { DisplayName = Path.GetFileName(_visualOfflineSourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)), ProfilePath = Path.GetFullPath(_visualOfflineSourcePath), Sid = "", Assigned = false };
        return _profilePicker.SelectedItem as ProfileCandidate;
    }

    private async Task ScanAsync()
    {
        var profile = SelectedSourceProfile();
        if (profile == null)
        {
            MessageBox.Show("Choose the source Windows profile first.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SetBusy(true);
        _sourceStatus.Text = "Scanning " + profile.ProfilePath + "…";
        _sourceProgress.Value = 0;
        try
        {
            var additional = _additionalFolders.ToList();
            var folders = _excludedFolders.ToList();
            var patterns = _excludedFilePatterns.ToList();
            _inventory = await Task.Run(() => InventoryService.Scan(profile, additional, folders, patterns));
            PrepareBrowserHandoffAssets();
            RefreshReadinessFromInventory();
            _inventoryBox.Text = InventoryText(_inventory);
            var files = _inventory.Folders.Sum(f => f.Files);
            _sourceStatus.Text = $"Scan complete · {files:N0} files · {InventoryService.SizeText(_inventory.Folders.Sum(f => f.Bytes))}. Pair with the new PC or create a bundle.";
        }
        catch (Exception ex) { _inventory = null; ShowError(ex); }
        finally { SetBusy(false); }
    }

    private static string InventoryText(MachineInventory inv)
    {
        var nl = Environment.NewLine;
        var lines = new List<string>
        {
            $"Computer: {inv.Computer}", $"User: {inv.User}", $"Profile: {inv.Profile}", "",
            $"Folders ({inv.Folders.Count:N0}) · {inv.Folders.Sum(f => f.Files):N0} files · {InventoryService.SizeText(inv.Folders.Sum(f => f.Bytes))}",
        };
        lines.AddRange(inv.Folders.Select(f => $"  {f.Name,-14} {f.Files,8:N0} files  {InventoryService.SizeText(f.Bytes),10}{(f.Additional ? "  (extra: " + f.Path + ")" : "")}"));
        if (inv.ExcludedFolders.Count > 0) lines.Add("Excluded folders: " + string.Join(", ", inv.ExcludedFolders));
        if (inv.ExcludedFilePatterns.Count > 0) lines.Add("Excluded files: " + string.Join(", ", inv.ExcludedFilePatterns));
        lines.Add("");
        lines.Add($"Applications ({inv.Applications.Count:N0})");
        lines.AddRange(inv.Applications.Select(a => "  " + a));
        lines.Add($"Printers ({inv.Printers.Count:N0})");
        lines.AddRange(inv.Printers.Select(p => "  " + p));
        lines.Add($"Mapped drives ({inv.NetworkDrives.Count:N0})");
        lines.AddRange(inv.NetworkDrives.Select(d => $"  {d.Drive} {d.RemotePath}"));
        lines.Add($"Browser handoff ({inv.BrowserAssets.Count:N0}): {string.Join(", ", inv.BrowserAssets.Keys)}");
        lines.Add($"Safe settings ({inv.SafeSettings.Count:N0}): {string.Join(", ", inv.SafeSettings.Keys)}");
        return string.Join(nl, lines);
    }

    private async Task PairAsync()
    {
        var code = _sourceCode.Text.Trim();
        if (code.Length == 0)
        {
            MessageBox.Show("Enter the migration code shown on the new PC.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SetBusy(true);
        try
        {
            // A new pairing never reuses the keys of an earlier one.
            _sendRemoteButton.Enabled = false;
            _sourceSharedKey = null;
            _sourceCrypto?.Dispose();
            _sourceCrypto = new CryptoSession();
            _sourceStatus.Text = "Pairing with the new PC…";
            var join = await _api.JoinSourceAsync(code, _sourceCrypto.PublicKey);
            _sourceToken = join.Token;
            _sourceSharedKey = _sourceCrypto.DeriveKey(join.Destination_Public_Key);
            _sourceProgress.Value = 15;
            _sendRemoteButton.Enabled = true;
            _sourceStatus.Text = "Paired with the new PC. The end-to-end key is agreed; send the encrypted migration.";
        }
        catch (Exception ex) { ShowError(ex); }
        finally { SetBusy(false); }
    }

    private string? ChooseFolder(string description)
    {
        using var dialog = new FolderBrowserDialog { Description = description };
        return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
    }

    private async Task CreateBundleAsync()
    {
        if (_inventory == null) await ScanAsync();
        if (_inventory == null) return;
        var folder = ChooseFolder("Choose where to write the migration bundle: a local disk, USB drive or network share.");
        if (string.IsNullOrWhiteSpace(folder)) return;
        SetBusy(true);
        try
        {
            var bundle = await MigrationEngine.CreateBundleAsync(_inventory, folder!, m => OnUi(() => _sourceStatus.Text = m));
            _sourceStatus.Text = "Bundle complete: " + bundle;
            MessageBox.Show("Migration bundle created:\n\n" + bundle + "\n\nOn the new PC use Restore local migration bundle.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { ShowError(ex); }
        finally { SetBusy(false); }
    }

    private async Task SendRemoteAsync()
    {
        if (_sourceSharedKey == null || string.IsNullOrWhiteSpace(_sourceToken))
        {
            MessageBox.Show("Pair this PC with the new PC first.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_inventory == null) await ScanAsync();
        if (_inventory == null) return;
        SetBusy(true);
        _sendRemoteButton.Enabled = false;
        // The bundle is staged in a private temporary folder and removed once it is uploaded.
        var staging = Path.Combine(Path.GetTempPath(), "ZenlaNex", "Send", Guid.NewGuid().ToString("N"));
        try
        {
            var bundle = await MigrationEngine.CreateBundleAsync(_inventory, staging, m => OnUi(() => _sourceStatus.Text = m));
            await RemoteTransferClient.UploadBundleAsync(_api, _sourceCode.Text.Trim().ToUpperInvariant(), _sourceToken, _sourceSharedKey, bundle,
                (m, p) => OnUi(() => { _sourceStatus.Text = m; _sourceProgress.Value = Math.Max(15, Math.Min(100, p)); }));
            _sourceProgress.Value = 100;
        }
        catch (Exception ex) { _sendRemoteButton.Enabled = true; ShowError(ex); }
        finally
        {
            SetBusy(false);
            try { Directory.Delete(staging, true); } catch { }
        }
    }

    private async Task RefreshDestinationStatusAsync(bool manual)
    {
        if (string.IsNullOrWhiteSpace(_destinationCode))
        {
            if (manual) MessageBox.Show("Create a migration on this PC first.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            var details = await _api.GetDetailsAsync(_destinationCode, _destinationToken);
            if (details.Source_Joined == 1 && _destinationSharedKey == null && !string.IsNullOrWhiteSpace(details.Source_Public_Key))
                _destinationSharedKey = _destinationCrypto.DeriveKey(details.Source_Public_Key!);
            if (details.Transfer_Ready == 1 && _destinationSharedKey != null)
            {
                _destProgress.Value = Math.Max(_destProgress.Value, 85);
                _receiveRemoteButton.Enabled = true;
                _destStatus.Text = $"Encrypted migration uploaded ({InventoryService.SizeText(details.Transfer_Size)}). Click Receive encrypted remote migration.";
            }
            else if (details.Transfer_Chunks > 0)
            {
                _destProgress.Value = Math.Max(_destProgress.Value, 15 + 70 * details.Transfer_Received / details.Transfer_Chunks);
                _destStatus.Text = $"The old PC is uploading · {details.Transfer_Received:N0} / {details.Transfer_Chunks:N0} encrypted chunks.";
            }
            else if (details.Source_Joined == 1)
            {
                _destProgress.Value = Math.Max(_destProgress.Value, 15);
                _destStatus.Text = "The old PC is paired. Waiting for it to send the encrypted migration…";
            }
            else if (manual) _destStatus.Text = "Waiting for the old PC to enter this code…";
        }
        catch (Exception ex)
        {
            // Background polls report in the status line; only the button shows a dialog.
            if (manual) ShowError(ex); else _destStatus.Text = "Transfer status unavailable: " + ex.Message;
        }
    }

    private async Task ReceiveRemoteAsync()
    {
        if (_destinationSharedKey == null || string.IsNullOrWhiteSpace(_destinationCode))
        {
            MessageBox.Show("The old PC has not paired with this migration yet.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        SetBusy(true);
        _receiveRemoteButton.Enabled = false;
        try
        {
            var details = await _api.GetDetailsAsync(_destinationCode, _destinationToken);
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melnerix", "ZenlaNex", "Received");
            var extracted = await RemoteTransferClient.DownloadBundleAsync(_api, _destinationCode, _destinationToken, _destinationSharedKey, details, root,
                (m, p) => OnUi(() => { _destStatus.Text = m; _destProgress.Value = Math.Max(_destProgress.Value, Math.Min(100, p)); }));
            // The relay deleted the transfer, so the status loop of this code has nothing left to watch.
            _destinationPollGeneration++;
            LoadReceivedBundle(FindBundleDirectory(extracted));
            _destStatus.Text = "Encrypted migration received and verified. Check the target profile, then Restore received package.";
        }
        catch (Exception ex) { _receiveRemoteButton.Enabled = true; ShowError(ex); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Makes the bundle the current restore source: its manifest names the source user, whose
    /// matching destination profile is selected in the now enabled target picker.
    /// </summary>
    private void LoadReceivedBundle(string bundle)
    {
        _lastRestoreManifest = InventoryService.LoadManifest(bundle);
        _lastRestoreBundle = bundle;
        LoadProfiles();
        _targetProfilePicker.Enabled = true;
        var sourceName = SourceProfileName(_lastRestoreManifest);
        var match = _targetProfilePicker.Items.OfType<ProfileCandidate>().FirstOrDefault(p => ProfileMatchesSource(p, sourceName));
        if (match != null) SelectTargetProfile(match);
        _targetProfileHint.Text = match != null
            ? $"Source user {sourceName} matches {match.ProfilePath}."
            : $"No profile on this PC matches source user {sourceName}. Create local user + profile, or choose a profile (an account remap needs your approval).";
        _restoreReceivedButton.Enabled = true;
        _restoreReceivedButton.Visible = true;
    }

    private async Task RestoreLastReceivedAsync()
    {
        if (string.IsNullOrWhiteSpace(_lastRestoreBundle) || !Directory.Exists(_lastRestoreBundle))
        {
            MessageBox.Show("Receive an encrypted migration first.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        await RestoreFromBundleAsync(_lastRestoreBundle);
    }

    private async Task RestoreBundleAsync()
    {
        var folder = ChooseFolder("Choose the Sysazo migration bundle folder (it contains sysazo-manifest.json).");
        if (string.IsNullOrWhiteSpace(folder)) return;
        try
        {
            LoadReceivedBundle(File.Exists(Path.Combine(folder!, "sysazo-manifest.json")) ? folder! : FindBundleDirectory(folder!));
        }
        catch (Exception ex) { ShowError(ex); return; }
        await RestoreFromBundleAsync(_lastRestoreBundle);
    }

    /// <summary>
    /// The restore of --restore: the destination must be a registered account matching the
    /// source (or an approved remap) and structurally ready; the allowance is reserved before
    /// copying, consumed after verification and released on any failure.
    /// </summary>
    private async Task RestoreFromBundleAsync(string bundle)
    {
        MachineInventory manifest;
        try { manifest = InventoryService.LoadManifest(bundle); }
        catch (Exception ex) { ShowError(ex); return; }
        var sourceName = SourceProfileName(manifest);
        var target = _targetProfilePicker.SelectedItem as ProfileCandidate
            ?? InventoryService.GetProfiles().FirstOrDefault(p => ProfileMatchesSource(p, sourceName));
        if (target == null)
        {
            MessageBox.Show($"No Windows profile on this PC matches source user {sourceName}. Create local user + profile, or choose the target profile.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var check = DestinationProfileGuard.Check(manifest, target.ProfilePath);
        if (!check.Assigned)
        {
            MessageBox.Show($"Destination profile {check.ProfilePath} is not registered to a Windows sign-in account. Create or sign in to the account first.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var allowRemap = _approvedAccountRemapProfile.Equals(check.ProfilePath, StringComparison.OrdinalIgnoreCase);
        if (!check.SourceMatches && !allowRemap)
        {
            if (MessageBox.Show(check.Message + "\n\nMerge this migration into a different Windows account? Approve only an intentional account remap.", "Account remap", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            _approvedAccountRemapProfile = check.ProfilePath;
            allowRemap = true;
        }
        var before = HandoffVerifier.Check(manifest, check.ProfilePath, allowRemap);
        if (before.Status == "repair_required")
        {
            ApplyHandoffStatus(before);
            MessageBox.Show("Destination user handoff is not structurally ready:\n\n• " + string.Join("\n• ", before.Findings), "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        SetBusy(true);
        var code = string.IsNullOrWhiteSpace(_destinationCode) ? null : _destinationCode;
        try
        {
            _api.SetLicense(_licenseKey);
            // The same job identity as --restore, so a retried restore of one bundle is counted once.
            var jobId = AutomationRunner.JobIdForBundle(bundle, _installationId);
            _destStatus.Text = "Checking the migration allowance…";
            await _api.ReserveMigrationAsync(_installationId, jobId, code);
            _activeQuotaJobId = jobId;
            await MigrationEngine.RestoreCoreFoldersAsync(bundle, m => OnUi(() => _destStatus.Text = m), _overwriteExisting.Checked,
                restoreAdditionalToOriginalPaths: _restoreAdditional.Checked, restoreSafeHandoff: _restoreSafeHandoff.Checked, targetProfile: check.ProfilePath);
            if (!DestinationProfileGuard.Check(manifest, check.ProfilePath).Assigned)
                throw new InvalidOperationException("Restore copied data, but the destination profile is no longer registered to a Windows sign-in account. Migration was not marked complete.");
            var verification = HandoffVerifier.Check(manifest, check.ProfilePath, allowRemap);
            if (verification.Status == "repair_required")
                throw new InvalidOperationException("Restore copied data, but destination handoff verification failed: " + string.Join(" ", verification.Findings));
            await _api.ConsumeMigrationAsync(_installationId, jobId, code);
            _activeQuotaJobId = "";
        }
        catch (Exception ex)
        {
            // A reserved allowance goes back when the restore did not finish.
            if (_activeQuotaJobId.Length > 0)
            {
                try { await _api.ReleaseMigrationAsync(_installationId, _activeQuotaJobId, code); } catch { }
                _activeQuotaJobId = "";
            }
            _destStatus.Text = "Restore stopped: " + ex.Message;
            ShowError(ex);
            return;
        }
        finally { SetBusy(false); await CheckLicenseOnStartAsync(); }

        _lastRestoreManifest = manifest;
        _lastRestoreBundle = bundle;
        ApplyHandoffStatus(HandoffVerifier.Check(manifest, check.ProfilePath, allowRemap));
        var destination = InventoryService.GetProfiles().FirstOrDefault(p => p.Assigned && !string.IsNullOrWhiteSpace(p.Sid) && p.ProfilePath.Equals(check.ProfilePath, StringComparison.OrdinalIgnoreCase));
        if (destination != null)
        {
            try { ApplyNetworkHandoffStatus(NetworkDriveHandoff.Verify(bundle, destination, reconnect: true)); }
            catch (Exception ex) { _networkHandoffStatus.Text = "MAPPED DRIVES · ATTENTION · " + ex.Message; }
        }
        _destProgress.Value = 100;
        _destStatus.Text = $"Restore complete: {bundle} → {check.ProfilePath}.";
        ShowRestoreCompletionMessage();
    }

    private async Task ShowPlanAsync()
    {
        try { _api.SetLicense(_licenseKey); _entitlement = await _api.GetEntitlementAsync(_installationId); }
        catch { _entitlement = null; }
        UpdateEntitlementLabel();
        using var form = new Form { Text = "ZenlaNex · Plan / license", Width = 700, Height = 600, StartPosition = FormStartPosition.CenterParent, BackColor = Ink, ForeColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new Font("Segoe UI", 10) };
        var summary = Muted(PlanSummary());
        var keyBox = new TextBox { Width = 420, Font = new Font("Consolas", 11), Text = "" };
        var emailBox = new TextBox { Width = 420, Font = new Font("Segoe UI", 11) };
        var activate = Button("Activate license key", async (_, _) => { await ActivateLicenseAsync(keyBox.Text); summary.Text = PlanSummary(); }, false);
        var register = Button("Register free migration", async (_, _) => { await RegisterFreeMigrationAsync(emailBox.Text); summary.Text = PlanSummary(); }, true);
        var technician = Button("Technician plan checkout", (_, _) => OpenUrl(_entitlement?.Technician_Checkout_Url is { Length: > 0 } url ? url : PricingUrl), true);
        var msp = Button("MSP plan checkout", (_, _) => OpenUrl(_entitlement?.Msp_Checkout_Url is { Length: > 0 } url ? url : PricingUrl), true);
        var close = Button("Close", (_, _) => form.Close(), true);
        var panel = Stack(true);
        panel.Controls.Add(Heading("Plan and license"));
        panel.Controls.Add(summary);
        panel.Controls.Add(Kicker("LICENSE KEY"));
        panel.Controls.Add(keyBox);
        panel.Controls.Add(activate);
        panel.Controls.Add(Kicker("FREE MIGRATION"));
        panel.Controls.Add(Muted("Register an email address to activate the free migration of this installation."));
        panel.Controls.Add(emailBox);
        panel.Controls.Add(register);
        panel.Controls.Add(Kicker("UPGRADE"));
        panel.Controls.Add(Buttons(technician, msp));
        panel.Controls.Add(close);
        form.Controls.Add(panel);
        form.ShowDialog(this);
    }

    private string PlanSummary()
    {
        if (_entitlement == null) return "The entitlement service is unavailable. Check the connection and try again.";
        var e = _entitlement;
        return $"Plan: {(string.IsNullOrWhiteSpace(e.Plan) ? "free" : e.Plan)}{(e.Paid ? " (paid)" : "")}\nMigrations: {e.Used:N0} used · {e.Reserved:N0} reserved · {e.Remaining:N0} remaining of {e.Limit:N0}\n" +
            (e.Can_Migrate ? "This installation can run a migration." : "No migration allowance is available; activate a license or choose a plan.") +
            (string.IsNullOrWhiteSpace(_licenseKey) ? "" : "\nLicense key: saved");
    }

    /// <summary>
    /// Saves the key only when the licence service verified it; a refused key leaves the earlier
    /// one in force.
    /// </summary>
    private async Task ActivateLicenseAsync(string key)
    {
        key = (key ?? "").Trim();
        if (key.Length == 0)
        {
            MessageBox.Show("Enter the license key from your ZenlaNex purchase.", "License", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        _api.SetLicense(key);
        bool verified;
        try { verified = await _api.VerifyLicenseAsync(); }
        catch (Exception ex) { _api.SetLicense(_licenseKey); ShowError(ex); return; }
        if (!verified)
        {
            _api.SetLicense(_licenseKey);
            MessageBox.Show("The license service did not accept this key. Check the key and try again.", "License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _licenseKey = key.ToUpperInvariant();
        LicenseStore.Save(_licenseKey);
        await CheckLicenseOnStartAsync();
        MessageBox.Show("License activated.", "License", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private async Task RegisterFreeMigrationAsync(string email)
    {
        email = (email ?? "").Trim();
        if (email.Length == 0 || !email.Contains('@'))
        {
            MessageBox.Show("Enter a valid email address to register the free migration.", "Free migration", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        try
        {
            var registration = await _api.RegisterFreeAsync(email);
            // A key handed out by registration is still checked by the licence service before use.
            if (!string.IsNullOrWhiteSpace(registration.License_Key)) await ActivateLicenseAsync(registration.License_Key);
            else await CheckLicenseOnStartAsync();
            MessageBox.Show($"Free migration registered · {registration.Remaining:N0} of {registration.Limit:N0} remaining.", "Free migration", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    // Only shared and IP printers are recreated by the restore script; others need Windows or the user.
    private static bool PrinterCanRestoreAutomatically(PrinterHandoffItem printer) =>
        printer.Kind.Equals("shared", StringComparison.OrdinalIgnoreCase) || printer.Kind.Equals("tcpip", StringComparison.OrdinalIgnoreCase);

    // The plan lives in Documents, a folder every bundle carries, so it reaches the new profile
    // with the user's files.
    private static string PrinterPlanPath(string profile) => Path.Combine(profile, "Documents", "Sysazo Migration", "printers.json");

    private static PrinterHandoffDocument LoadPrinterPlan(string path) =>
        JsonSerializer.Deserialize<PrinterHandoffDocument>(File.ReadAllText(path).TrimStart('\uFEFF'), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
        ?? throw new InvalidDataException("The printer setup file is empty.");

    /// <summary>
    /// Brings the inventory's browser handoff in line with the password option: Firefox's saved
    /// logins and the protected Chrome/Edge exports travel only while password migration is on.
    /// </summary>
    private void PrepareBrowserHandoffAssets()
    {
        if (_inventory == null) return;
        foreach (var name in _inventory.BrowserAssets.Keys.Where(k => k.EndsWith(" passwords", StringComparison.Ordinal)).ToList())
            _inventory.BrowserAssets.Remove(name);
        if (!_visualMigratePasswords) return;
        var profiles = Path.Combine(_inventory.Profile, "AppData", "Roaming", "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(profiles))
            foreach (var dir in Directory.GetDirectories(profiles))
                foreach (var file in new[] { "logins.json", "key4.db" })
                    if (File.Exists(Path.Combine(dir, file))) _inventory.BrowserAssets[$"Firefox {Path.GetFileName(dir)} {file} passwords"] = Path.Combine(dir, file);
        foreach (var export in _visualPasswordExports.Where(x => File.Exists(x.Value)))
            _inventory.BrowserAssets[export.Key + " passwords"] = export.Value;
    }

    // Applications whose installer is known: these can be reinstalled without the user.
    private static readonly (string Match, string WingetId)[] KnownApps =
    [
        ("Google Chrome", "Google.Chrome"), ("Mozilla Firefox", "Mozilla.Firefox"), ("7-Zip", "7zip.7zip"),
        ("VLC media player", "VideoLAN.VLC"), ("Notepad++", "Notepad++.Notepad++"), ("Zoom", "Zoom.Zoom"),
        ("Adobe Acrobat", "Adobe.Acrobat.Reader.64-bit"), ("Slack", "SlackTechnologies.Slack"), ("Microsoft Teams", "Microsoft.Teams"),
        ("Visual Studio Code", "Microsoft.VisualStudioCode"), ("Microsoft 365", "Microsoft.Office"), ("Microsoft Office", "Microsoft.Office"),
    ];

    private static readonly string[] SystemApps = ["Microsoft Edge", "Microsoft Visual C++", "Microsoft .NET", "Windows ", "Microsoft Update Health"];

    private static AppRehydrationItem PlanApplication(string name)
    {
        if (SystemApps.Any(s => name.StartsWith(s, StringComparison.OrdinalIgnoreCase)))
            return new AppRehydrationItem { Name = name, Status = "system", Note = "Part of Windows or installed with it." };
        // A known app is its product name alone or followed by an edition or version: "Zoom
        // Workplace" is Zoom, "ZoomIt" is not.
        var known = KnownApps.FirstOrDefault(k => (name + " ").StartsWith(k.Match + " ", StringComparison.OrdinalIgnoreCase));
        return known.WingetId != null
            ? new AppRehydrationItem { Name = name, Status = "auto", WingetId = known.WingetId, Note = "Can be reinstalled automatically." }
            : new AppRehydrationItem { Name = name, Status = "review", Note = "Reinstall from the vendor; licences and sign-ins do not move." };
    }

    private void RefreshReadinessFromInventory()
    {
        if (_inventory == null) { _visualReadiness = new MigrationReadinessPlan(); return; }
        var inv = _inventory;
        var plan = new MigrationReadinessPlan
        {
            Files = inv.Folders.Sum(f => f.Files),
            Bytes = inv.Folders.Sum(f => f.Bytes),
            Apps = inv.Applications.Count,
            Printers = inv.Printers.Count,
            Drives = inv.NetworkDrives.Count,
            BrowserAssets = inv.BrowserAssets.Count,
            Applications = inv.Applications.Select(PlanApplication).ToList(),
        };
        plan.AutoApps = plan.Applications.Count(a => a.Status == "auto");
        plan.ReviewApps = plan.Applications.Count(a => a.Status == "review");
        // Estimates round up to whole minutes, so any data at all shows at least one.
        plan.LocalMinutes = (int)Math.Ceiling(plan.Bytes / LocalBytesPerSecond / 60);
        plan.RemoteMinutes = (int)Math.Ceiling(plan.Bytes / RemoteBytesPerSecond / 60);
        if (!Directory.Exists(inv.Profile)) plan.Findings.Add("The source profile folder was not found: " + inv.Profile);
        else if (inv.Folders.Count == 0) plan.Findings.Add("No user folders were found in the source profile.");
        // Once a destination profile is chosen, the data must fit on its drive.
        if (_targetProfilePicker.SelectedItem is ProfileCandidate destination && Directory.Exists(destination.ProfilePath))
        {
            plan.DestinationFreeBytes = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(destination.ProfilePath))!).AvailableFreeSpace;
            plan.DestinationSpaceKnown = true;
            plan.DestinationSpaceReady = plan.DestinationFreeBytes >= plan.Bytes;
            if (!plan.DestinationSpaceReady) plan.Findings.Add($"The destination drive has {InventoryService.SizeText(plan.DestinationFreeBytes)} free; the migration needs {InventoryService.SizeText(plan.Bytes)}.");
        }
        var blocked = plan.Findings.Count > 0 || (plan.DestinationSpaceKnown && !plan.DestinationSpaceReady);
        if (plan.ReviewApps > 0) plan.Findings.Add($"{plan.ReviewApps:N0} application(s) need reinstalling from the vendor.");
        if (plan.Printers > 0) plan.Findings.Add($"{plan.Printers:N0} printer(s) found; check them on the new PC.");
        if (plan.Drives > 0) plan.Findings.Add($"{plan.Drives:N0} mapped drive(s) reconnect after the user signs in.");
        if (!inv.ProfileAssigned) plan.Findings.Add("The source profile is not registered to a Windows account; the user name comes from its folder.");
        plan.Status = blocked ? "blocked" : plan.Findings.Count > 0 ? "ready_with_review" : "ready";
        plan.Summary = blocked
            ? plan.Findings[0]
            : $"{plan.Files:N0} files ({InventoryService.SizeText(plan.Bytes)}), {plan.Apps:N0} apps, {plan.Printers:N0} printers, {plan.Drives:N0} mapped drives, {plan.BrowserAssets:N0} browser items.";
        _visualReadiness = plan;
    }

    private object GetReadinessVisualState()
    {
        var r = _visualReadiness ?? new MigrationReadinessPlan();
        return new
        {
            status = r.Status, summary = r.Summary, files = r.Files, bytesText = InventoryService.SizeText(r.Bytes),
            autoApps = r.AutoApps, reviewApps = r.ReviewApps, printers = r.Printers, drives = r.Drives,
            localMinutes = r.LocalMinutes, remoteMinutes = r.RemoteMinutes, findings = r.Findings.ToArray(),
            applications = r.Applications.Select(a => new { name = a.Name, status = a.Status, wingetId = a.WingetId, note = a.Note }).ToArray(),
        };
    }

    private object GetDataVerificationVisualState()
    {
        var v = _visualDataVerification ?? new DataVerificationSummary();
        return new
        {
            status = v.Status, score = v.Score, @checked = v.Checked, passed = v.Passed,
            items = v.Items.Select(x => new { name = x.Name, expectedFiles = x.ExpectedFiles, actualFiles = x.ActualFiles, expectedBytes = x.ExpectedBytes, actualBytes = x.ActualBytes, passed = x.Passed, message = x.Message }).ToArray(),
        };
    }

    // The page keys its template picker by name; selectedTemplate is _visualTemplateName.
    private object GetTemplateVisualState() => MigrationTemplates().Select(t => new { name = t.Name }).ToArray();
}
