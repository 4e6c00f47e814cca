/*
 * Gathers the form's current selections, statuses, progress values and scan results into one JSON
 * message and posts it to a WebView2 page, either through the view or through a callback the
 * caller passes in. The file also holds the dark colour palette and the small data classes for
 * printer handoff, readiness plans, data verification and migration templates. The three
 * remote-transfer buttons, the load event and the close event are wired to their handlers here.
 */
using System.Text.Json;

namespace ZenlaNex;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// When a callback is given, the readiness checks are skipped and the JSON goes to that
    /// callback instead of the view. An InvalidOperationException thrown while building or posting
    /// the message ends the push silently. Any other exception ends up in the returned task.
    /// </summary>
    private async Task PushVisualStateAsync(Action<string>? post = null)
    {
        // The guard applies only when no callback is given. With a callback, the state is built
        // even if the view is not ready or the form is disposed.
        if (post == null && (!_visualReady || _visualView?.CoreWebView2 == null || IsDisposed)) return;
        try
        {
            // Each picker item is sent as an index/label pair in picker order, so selectedSource
            // and selectedTarget index into these arrays. A null item becomes an empty label.
            var sourceProfiles = _profilePicker.Items.Cast<object>().Select((item, index) => new { index, label = item?.ToString() ?? "" }).ToArray();
            var targetProfiles = _targetProfilePicker.Items.Cast<object>().Select((item, index) => new { index, label = item?.ToString() ?? "" }).ToArray();
            // This stays null when no scan has run, and the page receives a null inventory
            // in that case.
            object inventory = null;
            if (_inventory != null)
            {
                // Totals are summed over every scanned folder. For example, folders with 10 and 5
                // files give 15, and the byte total is sent only as text from SizeText.
                long files = _inventory.Folders.Sum(f => f.Files);
                long bytes = _inventory.Folders.Sum(f => f.Bytes);
                // The page gets only counts of applications, printers and network drives, not the
                // lists themselves.
                inventory = new { computer = _inventory.Computer, profile = _inventory.Profile, files, bytesText = InventoryService.SizeText(bytes), apps = _inventory.Applications.Count, printers = _inventory.Printers.Count, drives = _inventory.NetworkDrives.Count };
            }
            var sourceUsername = "";
            if (_profilePicker.SelectedItem is ProfileCandidate candidate)
            {
                // The source user name prefers the account name. When that is blank it falls back
                // to the last folder of the profile path. Trailing separators are trimmed first,
                // because Path.GetFileName of "C:\Users\ana\" returns an empty string, while
                // "C:\Users\ana" gives "ana".
                sourceUsername = DestinationProfileGuard.AccountName(candidate).Trim();
                if (string.IsNullOrWhiteSpace(sourceUsername)) sourceUsername = Path.GetFileName(candidate.ProfilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            }
            // The package user name and the match check both need a restore manifest. Without one,
            // the name is empty and the match is false.
            var sourceName = _lastRestoreManifest == null ? "" : SourceProfileName(_lastRestoreManifest);
            // The match is also false when the selected target item is not a ProfileCandidate, for
            // example when nothing is selected.
            var guardMatches = _lastRestoreManifest != null && _targetProfilePicker.SelectedItem is ProfileCandidate target && DestinationProfileGuard.MatchesSource(target, sourceName);
            // System.Text.Json uses these property names as the JSON keys exactly as written, so
            // renaming one changes what the page receives. Password export keys are sorted so
            // their order stays stable between pushes. Restore-received counts as enabled only
            // when the button is both enabled and visible.
            var json = JsonSerializer.Serialize(new {
                role = _visualRole, machine = Environment.MachineName, sourceProfiles, targetProfiles,
                selectedSource = _profilePicker.SelectedIndex, selectedTarget = _targetProfilePicker.SelectedIndex,
                targetOverride = _visualTargetOverride,
                sourceCode = _sourceCode.Text, destCode = _destinationCode,
                selectedSourceUsername = sourceUsername, sourceUserFromPackage = sourceName, destinationMatchesSource = guardMatches,
                sourceStatus = _sourceStatus.Text, destStatus = _destStatus.Text,
                sourceProgress = _sourceProgress.Value, destProgress = _destProgress.Value,
                sendRemoteEnabled = _sendRemoteButton.Enabled, receiveRemoteEnabled = _receiveRemoteButton.Enabled,
                restoreReceivedEnabled = _restoreReceivedButton.Enabled && _restoreReceivedButton.Visible,
                inventoryText = _inventoryBox.Text, inventory,
                targetHint = _targetProfileHint.Text, handoffStatus = _handoffStatus.Text, networkStatus = _networkHandoffStatus.Text,
                extraFolders = _extraFoldersLabel.Text, exclusions = _exclusionsLabel.Text,
                overwriteExisting = _overwriteExisting.Checked, restoreSafeHandoff = _restoreSafeHandoff.Checked, restoreAdditional = _restoreAdditional.Checked, migratePasswords = _visualMigratePasswords, passwordExports = _visualPasswordExports.Keys.OrderBy(x => x).ToArray(),
                readiness = GetReadinessVisualState(), dataVerification = GetDataVerificationVisualState(), printers = GetPrinterVisualState(), templates = GetTemplateVisualState(),
                selectedTemplate = _visualTemplateName, offlineSourcePath = _visualOfflineSourcePath, lastReportPath = _visualLastReportPath,
                entitlement = _entitlementLabel.Text, busyAction = _visualBusyAction,
                build = "ZenlaNex 0.10 private preview · proven migration engine"
            });
            (post ?? _visualView!.CoreWebView2.PostWebMessageAsJson)(json);
            // This awaits an already-completed task, so the whole method runs synchronously before
            // returning.
            await Task.CompletedTask;
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// The four colours form a dark palette: near-black ink, a slightly lighter panel, a cyan
    /// accent and a grey for muted text.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(7, 8, 9);
    private static readonly Color Panel = Color.FromArgb(17, 20, 23);
    private static readonly Color Accent = Color.FromArgb(55, 230, 255);
    private static readonly Color MutedColor = Color.FromArgb(165, 172, 178);

    /// <summary>
    /// CreatedUtc is stamped when the object is constructed, in the round-trip "O" format. Version
    /// starts at 1.
    /// </summary>
    private sealed class PrinterHandoffDocument
    {
        public int Version { get; set; } = 1;
        public string SourceComputer { get; set; } = "";
        public string CreatedUtc { get; set; } = DateTime.UtcNow.ToString("O");
        public List<PrinterHandoffItem> Printers { get; set; } = new();
    }

    /// <summary>
    /// String members default to empty, and Kind to "unknown", so an item with unset fields never
    /// carries null strings.
    /// </summary>
    private sealed class PrinterHandoffItem
    {
        public string Name { get; set; } = "";
        public string DriverName { get; set; } = "";
        public string PortName { get; set; } = "";
        public string Kind { get; set; } = "unknown";
        public string HostAddress { get; set; } = "";
        public string ServerName { get; set; } = "";
        public string ShareName { get; set; } = "";
        public bool Shared { get; set; }
        public bool Network { get; set; }
        public bool Default { get; set; }
        public string Location { get; set; } = "";
    }

    private sealed class PrinterRestoreItem
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// A new item starts as needing action until code marks it otherwise.
        /// </summary>
        public string Status { get; set; } = "needs_action";
        public string Message { get; set; } = "";
    }

    private sealed class PrinterRestoreSummary
    {
        /// <summary>
        /// Total, Ready and NeedsAction are plain counters here and are not derived from Items.
        /// </summary>
        public string Status { get; set; } = "not_run";
        public int Total { get; set; }
        public int Ready { get; set; }
        public int NeedsAction { get; set; }
        public List<PrinterRestoreItem> Items { get; set; } = new();
    }

    private sealed class MigrationReadinessPlan
    {
        /// <summary>
        /// Before a scan, the plan reports "not_scanned" with a prompt to select the source profile
        /// first.
        /// </summary>
        public string Status { get; set; } = "not_scanned";
        public string Summary { get; set; } = "Run the readiness scan after selecting the source profile.";
        public long Files { get; set; }
        public long Bytes { get; set; }
        public int Apps { get; set; }
        public int AutoApps { get; set; }
        public int ReviewApps { get; set; }
        public int Printers { get; set; }
        public int Drives { get; set; }
        public int BrowserAssets { get; set; }
        public int LocalMinutes { get; set; }
        public int RemoteMinutes { get; set; }
        public long DestinationFreeBytes { get; set; }
        public bool DestinationSpaceKnown { get; set; }
        /// <summary>
        /// This starts true, so an unmeasured destination does not show as short of space.
        /// DestinationSpaceKnown stays false in that case.
        /// </summary>
        public bool DestinationSpaceReady { get; set; } = true;
        public List<string> Findings { get; set; } = new();
        public List<AppRehydrationItem> Applications { get; set; } = new();
    }

    private sealed class AppRehydrationItem
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Applications default to needing review rather than automatic install.
        /// </summary>
        public string Status { get; set; } = "review";
        public string WingetId { get; set; } = "";
        public string Note { get; set; } = "";
    }

    private sealed class DataVerificationSummary
    {
        public string Status { get; set; } = "not_checked";
        /// <summary>
        /// Score, Checked and Passed are set by other code and are not computed from Items here.
        /// </summary>
        public int Score { get; set; }
        public int Checked { get; set; }
        public int Passed { get; set; }
        public List<DataVerificationItem> Items { get; set; } = new();
    }

    private sealed class DataVerificationItem
    {
        public string Name { get; set; } = "";
        public long ExpectedFiles { get; set; }
        public long ActualFiles { get; set; }
        public long ExpectedBytes { get; set; }
        public long ActualBytes { get; set; }
        public bool Passed { get; set; }
        public string Message { get; set; } = "";
    }

    private sealed class MigrationTemplate
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Among the template options, only the safe-handoff restore is on by default.
        /// </summary>
        public bool RestoreSafeHandoff { get; set; } = true;
        public bool RestoreAdditional { get; set; }
        public bool OverwriteExisting { get; set; }
        public bool MigratePasswords { get; set; }
        public List<string> ExcludedFolders { get; set; } = new();
        public List<string> ExcludedFilePatterns { get; set; } = new();
    }

    /// <summary>
    /// The handlers are async void to fit the event signature and ignore both arguments.
    /// </summary>
    private async void ReceiveRemoteButton_Click(object? _, EventArgs __) => await ReceiveRemoteAsync();
    private async void RestoreReceivedButton_Click(object? _, EventArgs __) => await RestoreLastReceivedAsync();
    private async void SendRemoteButton_Click(object? _, EventArgs __) => await SendRemoteAsync();

    private async void MainForm_Load(object? _, EventArgs __)
    {
        // Profiles are loaded before the license check is awaited, so the pickers are filled
        // before any startup await.
        LoadProfiles();
        await CheckLicenseOnStartAsync();
    }

    private void MainForm_FormClosed(object? _, FormClosedEventArgs __)
    {
        // Either crypto object may never have been created, hence the null-conditional disposal.
        _destinationCrypto?.Dispose();
        _sourceCrypto?.Dispose();
    }

    /// <summary>
    /// A null value is encoded as an empty string, so the result is never null.
    /// </summary>
    internal static string HtmlEncode(string value) => System.Net.WebUtility.HtmlEncode(value ?? "");
}
