using System.Diagnostics;
using System.Text.Json;

namespace ZenlaNex;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// One handler for every message of the page: the selections and options are set at once, an
    /// action runs with _visualBusyAction holding its name, and the state is pushed after each.
    /// </summary>
    private async Task HandleVisualMessageAsync(string json)
    {
        // The page posts JSON.stringify({action,...}), so WebView2 hands over a JSON string that
        // holds the object; an object posted as such is read as it is.
        using var outer = JsonDocument.Parse(json);
        using var doc = JsonDocument.Parse(outer.RootElement.ValueKind == JsonValueKind.String ? outer.RootElement.GetString() ?? "{}" : json);
        var message = doc.RootElement;
        var action = VisualText(message, "action");
        switch (action)
        {
            case "setRole":
                _visualRole = VisualText(message, "role") == "source" ? "source" : "destination";
                break;
            case "selectSource":
                // A live profile picked here replaces one chosen from an offline drive, and its
                // scan.
                if (VisualIndex(message, _profilePicker.Items.Count) is int source)
                {
                    _profilePicker.SelectedIndex = source;
                    _visualOfflineSourcePath = "";
                    _inventory = null;
                }
                break;
            case "selectTarget":
                if (VisualIndex(message, _targetProfilePicker.Items.Count) is int target)
                {
                    _targetProfilePicker.SelectedIndex = target;
                    _visualTargetOverride = true;
                }
                break;
            case "clearTarget":
                _visualTargetOverride = false;
                break;
            case "setCode":
                _sourceCode.Text = VisualText(message, "value");
                break;
            case "setOption":
                var on = message.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.True;
                switch (VisualText(message, "name"))
                {
                    case "overwriteExisting": _overwriteExisting.Checked = on; break;
                    case "restoreSafeHandoff": _restoreSafeHandoff.Checked = on; break;
                    case "restoreAdditional": _restoreAdditional.Checked = on; break;
                    // The option decides which browser files travel, so the handoff is rebuilt.
                    case "migratePasswords": _visualMigratePasswords = on; PrepareBrowserHandoffAssets(); break;
                }
                break;
            case "applyTemplate":
                await ApplyMigrationTemplateAsync(VisualText(message, "name"));
                break;
            default:
                if (action.Length == 0) return;
                _visualBusyAction = action;
                await PushVisualStateAsync();
                try { await RunVisualActionAsync(action); }
                catch (Exception ex) { ShowError(ex); }
                finally { _visualBusyAction = ""; }
                break;
        }
        await PushVisualStateAsync();
    }

    private static string VisualText(JsonElement message, string name)
        => message.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";

    /// <summary>
    /// The page sends back the list position it was given; one outside the list is ignored.
    /// </summary>
    private static int? VisualIndex(JsonElement message, int count)
        => message.TryGetProperty("index", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var index) && index >= 0 && index < count ? index : null;

    private async Task RunVisualActionAsync(string action)
    {
        switch (action)
        {
            case "createSession": await CreateSessionAsync(); break;
            // The old PC's printers are captured wherever the source is scanned or bundled.
            case "scan": await ScanAsync(); await CapturePrinterPlanAsync(); break;
            case "pair": await PairAsync(); break;
            case "bundle":
                if (_inventory is null) await ScanAsync();
                await CapturePrinterPlanAsync();
                await CreateBundleAsync();
                break;
            case "sendRemote": await CapturePrinterPlanAsync(); await SendRemoteAsync(); break;
            case "receiveRemote": await ReceiveRemoteAsync(); break;
            case "restoreReceived": await RestoreLastReceivedAsync(); break;
            case "restoreLocal": await RestoreBundleAsync(); break;
            case "refreshDest": await RefreshDestinationStatusAsync(true); break;
            case "verifyHandoff": await VerifyHandoffAsync(true); break;
            case "verifyDrives": VerifyNetworkHandoffInteractive(); break;
            case "createUser": await CreateLocalUserAsync(); break;
            case "createMatchingUser": await CreateMatchingUserAsync(); break;
            case "rename": await RenameToSourceAsync(); break;
            case "joinDomain": await JoinDomainAsync(); break;
            case "installUser": await InstallForUserAsync(); break;
            case "showPlan": await ShowPlanAsync(); break;
            case "addExtra": AddExtraFolder(); break;
            case "clearExtra": _additionalFolders.Clear(); _extraFoldersLabel.Text = "No extra folders selected."; _inventory = null; break;
            case "excludeFolder": AddExcludedFolder(); break;
            case "excludePattern": AddExcludedFilePattern(); break;
            case "clearExclusions": _excludedFolders.Clear(); _excludedFilePatterns.Clear(); RefreshExclusionsLabel(); _inventory = null; break;
            case "refreshProfiles": LoadProfiles(); break;
            case "saveTemplate": SaveMigrationTemplateInteractive(); break;
            case "restorePrinters": await RestorePrintersAsync(); break;
            case "readiness": await CheckReadinessAsync(); break;
            case "chooseOfflineProfile": await ChooseOfflineProfileAsync(); break;
            case "rehydrateApps": await RehydrateAppsAsync(); break;
            case "verifyData": VerifyMigratedData(); break;
            case "exportReport": ExportMigrationReport(); break;
            case "openChromePasswords": OpenPasswordPage("Chrome"); break;
            case "openEdgePasswords": OpenPasswordPage("Edge"); break;
            case "attachChromePasswords": AttachPasswordExport("Chrome"); break;
            case "attachEdgePasswords": AttachPasswordExport("Edge"); break;
            case "importChromePasswords": ImportPasswordExport("Chrome"); break;
            case "importEdgePasswords": ImportPasswordExport("Edge"); break;
            case "copySourceUsername": CopySourceUsername(); break;
        }
    }

    /// <summary>
    /// Readiness is planned from a scan, so the selected profile is scanned first where nothing
    /// was scanned yet.
    /// </summary>
    private async Task CheckReadinessAsync()
    {
        if (_inventory is null)
        {
            await ScanAsync();
            await CapturePrinterPlanAsync();
        }
        else RefreshReadinessFromInventory();
    }

    /// <summary>
    /// Runs the printer capture script on the old PC so the plan travels inside the profile and
    /// RestorePrintersAsync finds it at PrinterPlanPath on the new PC. A profile read from an
    /// offline drive is not this PC's, so its printers are not captured here.
    /// </summary>
    private async Task CapturePrinterPlanAsync()
    {
        if (_inventory is null || (_visualOfflineSourcePath.Length > 0 && _inventory.Profile.Equals(_visualOfflineSourcePath, StringComparison.OrdinalIgnoreCase))) return;
        var planPath = PrinterPlanPath(_inventory.Profile);
        var root = Path.Combine(Path.GetTempPath(), "ZenlaNex", "PrinterCapture", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var script = Path.Combine(root, "capture-printers.ps1");
        File.WriteAllText(script, PrinterCaptureScript, System.Text.Encoding.UTF8);
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo { FileName = "powershell.exe", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script, "-Output", planPath })
                process.StartInfo.ArgumentList.Add(argument);
            process.Start();
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await Task.WhenAll(output, error, process.WaitForExitAsync());
            // The script reports through the plan file alone; without one the migration simply
            // carries no printer plan and the restore says so on the new PC.
            if (File.Exists(planPath)) _visualPrinterPlan = LoadPrinterPlan(planPath);
        }
        catch (Exception ex) { _sourceStatus.Text = "Printers were not captured: " + ex.Message; }
        finally
        {
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>
    /// A profile folder from an old PC's drive stands in for a live profile; the scan reads it
    /// through SelectedSourceProfile until a live profile is picked again.
    /// </summary>
    private async Task ChooseOfflineProfileAsync()
    {
        var folder = ChooseFolder("Choose the Windows user folder on the old or offline drive, for example D:\\Users\\ana.");
        if (string.IsNullOrWhiteSpace(folder)) return;
        _visualOfflineSourcePath = Path.GetFullPath(folder);
        await ScanAsync();
    }

    /// <summary>
    /// Installs the readiness plan's automatic apps by their winget id, one at a time, and writes
    /// each result back into the plan so the page shows what is ready and what still needs a look.
    /// </summary>
    private async Task RehydrateAppsAsync()
    {
        var apps = _visualReadiness?.Applications.Where(a => a.Status == "auto" && !string.IsNullOrWhiteSpace(a.WingetId)).ToList() ?? [];
        if (apps.Count == 0)
        {
            MessageBox.Show("No supported apps are waiting to be restored. Review what will move on the old PC first.", "Restore supported apps", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var done = 0;
        foreach (var app in apps)
        {
            _destStatus.Text = $"Installing {app.Name} ({done + 1}/{apps.Count})…";
            await PushVisualStateAsync();
            try
            {
                using var process = new Process { StartInfo = new ProcessStartInfo { FileName = "winget.exe", UseShellExecute = false, CreateNoWindow = true } };
                foreach (var argument in new[] { "install", "--id", app.WingetId, "--exact", "--silent", "--accept-package-agreements", "--accept-source-agreements" })
                    process.StartInfo.ArgumentList.Add(argument);
                process.Start();
                await process.WaitForExitAsync();
                app.Status = process.ExitCode == 0 ? "system" : "review";
                app.Note = process.ExitCode == 0 ? "Installed on this PC by Windows Package Manager." : $"Windows Package Manager stopped with code {process.ExitCode}. Install this app manually.";
            }
            catch (Exception ex)
            {
                app.Status = "review";
                app.Note = "Windows Package Manager could not run: " + ex.Message;
            }
            done++;
        }
        var installed = apps.Count(a => a.Status == "system");
        _visualReadiness!.AutoApps = _visualReadiness.Applications.Count(a => a.Status == "auto");
        _visualReadiness.ReviewApps = _visualReadiness.Applications.Count(a => a.Status == "review");
        _destStatus.Text = $"Supported apps restored · {installed}/{apps.Count} installed.";
    }

    /// <summary>
    /// Compares the file count and size of each profile folder in the restore manifest with the
    /// same folder in the restored profile. Merge mode keeps files the new PC already had, so more
    /// than expected still passes; fewer files or bytes mean something did not arrive.
    /// </summary>
    private void VerifyMigratedData()
    {
        var target = CurrentHandoffTarget();
        if (_lastRestoreManifest is null || target is null)
        {
            MessageBox.Show("Restore a migration into a Windows profile first, then check the moved files.", "Check moved files", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var summary = new DataVerificationSummary();
        foreach (var folder in _lastRestoreManifest.Folders.Where(f => !f.Additional && !string.IsNullOrWhiteSpace(f.RestoreRelativePath)))
        {
            var path = Path.Combine(target.ProfilePath, folder.RestoreRelativePath);
            var files = Directory.Exists(path) ? new DirectoryInfo(path).GetFiles("*", SearchOption.AllDirectories) : [];
            var item = new DataVerificationItem { Name = folder.Name, ExpectedFiles = folder.Files, ExpectedBytes = folder.Bytes, ActualFiles = files.Length, ActualBytes = files.Sum(f => f.Length) };
            item.Passed = item.ActualFiles >= item.ExpectedFiles && item.ActualBytes >= item.ExpectedBytes;
            item.Message = item.Passed ? $"{item.ActualFiles:N0} files present."
                : item.ActualFiles < item.ExpectedFiles ? $"{item.ExpectedFiles - item.ActualFiles:N0} of {item.ExpectedFiles:N0} files are missing."
                : $"{InventoryService.SizeText(item.ExpectedBytes - item.ActualBytes)} of {InventoryService.SizeText(item.ExpectedBytes)} are missing.";
            summary.Items.Add(item);
        }
        summary.Checked = summary.Items.Count;
        summary.Passed = summary.Items.Count(x => x.Passed);
        summary.Score = summary.Checked == 0 ? 0 : summary.Passed * 100 / summary.Checked;
        summary.Status = summary.Checked > 0 && summary.Passed == summary.Checked ? "verified" : "check_needed";
        _visualDataVerification = summary;
        _destStatus.Text = summary.Status == "verified"
            ? $"Moved files verified · {summary.Passed}/{summary.Checked} folders complete."
            : $"Moved files need a check · {summary.Passed}/{summary.Checked} folders complete.";
    }

    /// <summary>
    /// Writes an HTML report of this migration; every value is HTML-encoded because names, paths
    /// and findings come from the machines, not from the program.
    /// </summary>
    private void ExportMigrationReport()
    {
        var source = _lastRestoreManifest ?? _inventory;
        var rows = new List<(string Label, string Value)>
        {
            ("This PC", Environment.MachineName),
            ("Source computer", source?.Computer ?? "Not scanned"),
            ("Source user", source?.User ?? ""),
            ("Source profile", source?.Profile ?? ""),
            ("Files", (source?.Folders.Sum(f => f.Files) ?? 0).ToString("N0")),
            ("Size", InventoryService.SizeText(source?.Folders.Sum(f => f.Bytes) ?? 0)),
            ("Applications", (source?.Applications.Count ?? 0).ToString("N0")),
            ("Printers", (source?.Printers.Count ?? 0).ToString("N0")),
            ("Mapped drives", (source?.NetworkDrives.Count ?? 0).ToString("N0")),
            ("Readiness", (_visualReadiness?.Status ?? "not_scanned") + " · " + (_visualReadiness?.Summary ?? "")),
            ("Moved files", (_visualDataVerification?.Status ?? "not_checked") + " · " + (_visualDataVerification?.Score ?? 0) + "%"),
            ("Printer setup", (_visualPrinterRestore?.Status ?? "not_run") + " · " + (_visualPrinterRestore?.Ready ?? 0) + "/" + (_visualPrinterRestore?.Total ?? 0) + " ready"),
            ("Windows account", _handoffStatus.Text),
            ("Shared drives", _networkHandoffStatus.Text),
        };
        var lines = new List<string>();
        lines.AddRange(rows.Select(r => $"<tr><th>{HtmlEncode(r.Label)}</th><td>{HtmlEncode(r.Value)}</td></tr>"));
        lines.AddRange((_visualReadiness?.Findings ?? []).Select(f => $"<tr><th>Finding</th><td>{HtmlEncode(f)}</td></tr>"));
        lines.AddRange((_visualDataVerification?.Items ?? []).Select(i => $"<tr><th>{HtmlEncode(i.Name)}</th><td>{HtmlEncode(i.Message)}</td></tr>"));
        lines.AddRange((_visualPrinterRestore?.Items ?? []).Select(p => $"<tr><th>{HtmlEncode(p.Name)}</th><td>{HtmlEncode(p.Status + " · " + p.Message)}</td></tr>"));
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melnerix", "ZenlaNex", "Reports");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"ZenlaNex-Report-{DateTime.Now:yyyyMMdd-HHmmss}.html");
        File.WriteAllText(path, $"<!doctype html>\n<html><head><meta charset=\"utf-8\"><title>ZenlaNex migration report</title></head><body>\n<h1>ZenlaNex migration report</h1>\n<p>Created {HtmlEncode(DateTime.Now.ToString("g"))}</p>\n<table>\n{string.Join("\n", lines)}\n</table>\n</body></html>\n", System.Text.Encoding.UTF8);
        _visualLastReportPath = path;
    }

    /// <summary>
    /// Chrome and Edge export saved passwords only from their own settings page, and that page
    /// opens only inside the browser.
    /// </summary>
    private static void OpenPasswordPage(string browser)
    {
        var (program, page) = browser == "Chrome" ? ("chrome.exe", "chrome://password-manager/settings") : ("msedge.exe", "edge://settings/passwords");
        using var _ = Process.Start(new ProcessStartInfo(program, page) { UseShellExecute = true });
    }

    // The protected export sits inside the profile, so it travels with the browser handoff and
    // arrives at the same place in the restored profile.
    private static string PasswordExportPath(string profile, string browser) => Path.Combine(profile, "AppData", "Local", "Sysazo", "PasswordExports", browser + "-passwords.sysazo");

    /// <summary>
    /// Encrypts the browser's password export at once with the pairing key, which only the paired
    /// new PC holds too; the plain export is never part of the migration.
    /// </summary>
    private void AttachPasswordExport(string browser)
    {
        if (_inventory is null || _sourceSharedKey is null)
        {
            MessageBox.Show("Scan this PC and pair it with the new PC first. The password export is encrypted with the pairing key so only the new PC can open it.", "Browser passwords", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using var dialog = new OpenFileDialog { Title = $"Choose the {browser} password export", Filter = "Password export (*.csv)|*.csv|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var plain = File.ReadAllBytes(dialog.FileName);
        // An empty file carries no passwords, so there is nothing to protect or move.
        if (plain.Length == 0 || System.Text.Encoding.UTF8.GetString(plain).Trim('\uFEFF', ' ', '\r', '\n', '\t').Length == 0)
        {
            MessageBox.Show($"The chosen file is empty. Export the passwords from {browser} again and attach that file.", "Browser passwords", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Same layout as a transfer chunk: nonce (12 bytes), tag (16 bytes), ciphertext.
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(12);
        var tag = new byte[16];
        var cipher = new byte[plain.Length];
        using (var aes = new System.Security.Cryptography.AesGcm(_sourceSharedKey, 16)) aes.Encrypt(nonce, plain, cipher, tag);
        var path = PasswordExportPath(_inventory.Profile, browser);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [.. nonce, .. tag, .. cipher]);
        _visualPasswordExports[browser] = path;
        _visualMigratePasswords = true;
        PrepareBrowserHandoffAssets();
        _sourceStatus.Text = $"{browser} password export encrypted for the transfer. Delete the plain export file once the migration is done.";
    }

    /// <summary>
    /// Decrypts the export that arrived in the restored profile into a temporary file, opens the
    /// browser's password page to import it, and deletes the file once the user confirms.
    /// </summary>
    private void ImportPasswordExport(string browser)
    {
        var target = CurrentHandoffTarget();
        var path = target is null ? "" : PasswordExportPath(target.ProfilePath, browser);
        if (!File.Exists(path))
        {
            MessageBox.Show($"No protected {browser} password export arrived with this migration.", "Browser passwords", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_destinationSharedKey is null)
        {
            MessageBox.Show("The export is encrypted with the pairing key of the encrypted migration. Import it on this PC before closing Sysazo after receiving the migration.", "Browser passwords", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        var payload = File.ReadAllBytes(path);
        if (payload.Length < 28) throw new InvalidDataException($"The protected {browser} password export is damaged.");
        var plain = new byte[payload.Length - 28];
        using (var aes = new System.Security.Cryptography.AesGcm(_destinationSharedKey, 16)) aes.Decrypt(payload.AsSpan(0, 12), payload.AsSpan(28), payload.AsSpan(12, 16), plain);
        var folder = Path.Combine(Path.GetTempPath(), "ZenlaNex", "Passwords", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var csv = Path.Combine(folder, browser + " passwords.csv");
        File.WriteAllBytes(csv, plain);
        try
        {
            OpenPasswordPage(browser);
            MessageBox.Show($"In {browser}, choose Import passwords and select:\n\n{csv}\n\nClick OK when the import is done; Sysazo then deletes this unprotected file.", "Browser passwords", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally { Directory.Delete(folder, true); }
        _destStatus.Text = $"{browser} passwords handed to {browser} for import.";
    }

    private void CopySourceUsername()
    {
        if (_profilePicker.SelectedItem is not ProfileCandidate candidate) return;
        // The same name the page shows: the account name, else the profile folder's name.
        var name = DestinationProfileGuard.AccountName(candidate).Trim();
        if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileName(candidate.ProfilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        Clipboard.SetText(name);
        _sourceStatus.Text = $"Copied the Windows user name {name}.";
    }

    /// <summary>
    /// Creates the local account the package's source user maps to, named as Windows allows it.
    /// </summary>
    private async Task CreateMatchingUserAsync()
    {
        if (_lastRestoreManifest is null)
        {
            MessageBox.Show("Receive or restore the migration package first so the old PC's Windows user is known.", "Create matching user", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        await CreateLocalUserAsync(SuggestedLocalUserName(SourceProfileName(_lastRestoreManifest)));
    }
}
