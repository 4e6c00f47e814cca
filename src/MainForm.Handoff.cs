/*
 * Runs the destination-side handoff steps of a migration window. It collects extra folders,
 * excluded folders and excluded file patterns. It can create a local account, rename the computer
 * to the source name and join a domain. It checks that the restored user and its mapped network
 * drives are ready, installs the program for the current user and reads the licence entitlement.
 * Several actions rely on the manifest and bundle path left by an earlier restore in
 * _lastRestoreManifest and _lastRestoreBundle. The verifiers store their latest results in
 * _lastHandoffCheck and _lastNetworkHandoff, which ShowRestoreCompletionMessage later turns into a
 * summary.
 */
namespace ZenlaNex;

public sealed partial class MainForm : Form
{
    private static string SuggestedLocalUserName(string? sourceName)
    {
        var value = (sourceName ?? "").Trim();
        if (value.Contains('\\')) value = value.Split('\\').Last();
        // Unlike the backslash case, this keeps the text before the first '@'.
        if (value.Contains('@')) value = value.Split('@')[0];
        var invalid = new HashSet<char>("\"/\\[]:;|=,+*?<>@");
        // Dots are trimmed only after the other characters are filtered, so a name like "..x.."
        // still ends up as "x".
        value = new string(value.Where(c => !invalid.Contains(c)).ToArray()).Trim().Trim('.');
        // Truncation runs after cleaning, so the 20-character limit applies to the final name.
        if (value.Length > 20) value = value[..20];
        return string.IsNullOrWhiteSpace(value) ? "MigratedUser" : value;
    }

    /// <summary>
    /// Lets the user pick an extra folder and adds its full path to _additionalFolders. Cancelling
    /// the dialog changes nothing.
    /// </summary>
    private void AddExtraFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choose an additional folder to include in this migration. Protected credentials and browser session stores should not be selected."
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Normalising to a full path lets the duplicate check below compare folders that were
        // chosen in different ways.
        var path = Path.GetFullPath(dialog.SelectedPath);
        // The duplicate check ignores case, so "C:\Data" and "c:\data" count as one entry.
        if (!_additionalFolders.Exists(p => p.Equals(path, StringComparison.OrdinalIgnoreCase))) _additionalFolders.Add(path);
        // Pluralises on the count, giving "1 extra folder: …" or "2 extra folders: …", with the
        // paths joined by "; ".
        _extraFoldersLabel.Text = _additionalFolders.Count == 0 ? "No extra folders selected."
            : $"{_additionalFolders.Count:N0} extra folder{(_additionalFolders.Count == 1 ? "" : "s")}: {string.Join("; ", _additionalFolders)}";
        // Drops the inventory built for the old folder set, because it no longer matches the
        // selection.
        _inventory = null;
    }

    /// <summary>
    /// Adds a folder path, relative to the selected profile, to _excludedFolders after normalising
    /// and rejecting unusable input. A blank entry or a cancelled prompt returns without any
    /// change.
    /// </summary>
    private void AddExcludedFolder()
    {
        var rel = PromptText("Exclude profile folder",
            "Enter a path relative to the selected profile, for example Pictures or Documents\\Archive. Absolute paths and parent traversal are not accepted.");
        if (string.IsNullOrWhiteSpace(rel)) return;
        // Forward slashes become backslashes and outer separators are removed, so "
        // /Documents/Archive/ " becomes "Documents\Archive". Input made only of separators, such
        // as "\\", ends up empty.
        rel = rel.Trim().Replace('/', '\\').TrimStart('\\').TrimEnd('\\');
        // Rejects rooted forms such as "C:\x" and paths whose text starts with "..". The empty
        // result of an all-separator entry is rejected here as well.
        if (Path.IsPathRooted(rel) || rel.StartsWith("..", StringComparison.Ordinal) || rel.Length == 0)
        {
            MessageBox.Show("Use a relative profile path such as Pictures or Documents\\Archive.", "ZenlaNex");
            return;
        }
        // Duplicates are found without regard to case, so the list keeps the first spelling
        // entered.
        if (!_excludedFolders.Exists(x => x.Equals(rel, StringComparison.OrdinalIgnoreCase))) _excludedFolders.Add(rel);
        // The exclusion set changed, so the previous inventory no longer applies.
        _inventory = null;
        RefreshExclusionsLabel();
    }

    /// <summary>
    /// Adds a file-name pattern to _excludedFilePatterns. Anything containing a path separator is
    /// refused, so "*.iso" is accepted but "Music\*.mp3" is not.
    /// </summary>
    private void AddExcludedFilePattern()
    {
        var pattern = PromptText("Exclude file pattern", "Enter a file pattern such as *.iso, *.mp3, or *.bak. The pattern applies to files inside the selected migration folders.");
        if (string.IsNullOrWhiteSpace(pattern)) return;
        pattern = pattern.Trim();
        if (pattern.Contains('\\') || pattern.Contains('/'))
        {
            MessageBox.Show("File exclusions must be file-name patterns only, such as *.iso.", "ZenlaNex");
            return;
        }
        // The check ignores case, so "*.ISO" after "*.iso" is not added a second time.
        if (!_excludedFilePatterns.Exists(x => x.Equals(pattern, StringComparison.OrdinalIgnoreCase))) _excludedFilePatterns.Add(pattern);
        _inventory = null;
        RefreshExclusionsLabel();
    }

    /// <summary>
    /// Rebuilds the exclusions label from both lists, leaving out empty groups. For example, one
    /// folder and one pattern give "folders: Pictures  |  files: *.iso".
    /// </summary>
    private void RefreshExclusionsLabel()
    {
        var parts = new List<string>();
        if (_excludedFolders.Count > 0) parts.Add("folders: " + string.Join(", ", _excludedFolders));
        if (_excludedFilePatterns.Count > 0) parts.Add("files: " + string.Join(", ", _excludedFilePatterns));
        _exclusionsLabel.Text = parts.Count == 0 ? "No exclusions configured." : string.Join("  |  ", parts);
    }

    /// <summary>
    /// Creates a local Windows account and then tries to select its new profile as the restore
    /// target. When suggestedName is given, the name prompt is skipped. Otherwise the prompt is
    /// pre-filled with the source profile name from the last manifest, if there is one.
    /// </summary>
    private async Task CreateLocalUserAsync(string? suggestedName = null)
    {
        // The manifest's source profile name is used both as the prompt default and in the prompt
        // text.
        var defaultName = _lastRestoreManifest is null ? "" : SourceProfileName(_lastRestoreManifest);
        var user = suggestedName ?? PromptText("Create local Windows user",
            _lastRestoreManifest is null
                ? "Enter the local user name. Windows will prompt separately for the new account password. Sysazo does not store the password."
                : $"The source package identifies the Windows profile as {defaultName}. Use that name unless you intentionally want a different destination account. Windows will prompt separately for the password. Sysazo does not store it.",
            defaultName);
        // A blank name, a cancelled prompt or any answer other than Yes ends the method before any
        // system change is made.
        if (string.IsNullOrWhiteSpace(user) || MessageBox.Show($"Create local user {user.Trim()} and initialize its Windows profile?\n\nWindows will request administrator approval. Sysazo will create the account, initialize the local profile, refresh the destination list, and select it when possible.",
                "Create local user + profile", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        try
        {
            await SystemActions.CreateLocalUserInteractiveAsync(user);
            // Reloads the profile list so that the new account's profile can appear in the picker.
            LoadProfiles();
            // Selects the first picker entry whose profile folder name matches the account name,
            // ignoring case. If Windows names the folder differently, nothing is selected here.
            for (var i = 0; i < _targetProfilePicker.Items.Count; i++) if (_targetProfilePicker.Items[i] is ProfileCandidate p)
            {
                var name = Path.GetFileName(p.ProfilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (name.Equals(user.Trim(), StringComparison.OrdinalIgnoreCase)) { _targetProfilePicker.SelectedIndex = i; break; }
            }
            // Shows the restore button again only if the received bundle folder still exists on
            // disk.
            if (!string.IsNullOrWhiteSpace(_lastRestoreBundle) && Directory.Exists(_lastRestoreBundle))
            {
                _restoreReceivedButton.Enabled = true;
                _restoreReceivedButton.Visible = true;
            }
            // When no picker entry is selected, the message tells the user to refresh instead of
            // naming a restore target.
            var created = _targetProfilePicker.SelectedItem as ProfileCandidate;
            MessageBox.Show(created is null ? "Local user and Windows profile were created. Click Refresh destination profiles if the new profile is not shown yet."
                : $"Local user and Windows profile were created.\n\nRestore target: {created.ProfilePath}\n\nHandoff state: SIGN-IN PENDING. After the restore, sign out of the technician account and complete one interactive sign-in as .\\{user.Trim()} before retiring the old PC. Sysazo does not rewrite global sign-in policy." + (!string.IsNullOrWhiteSpace(_lastRestoreBundle) ? "\n\nThe received migration package is still available; click Restore received package." : ""),
                "ZenlaNex · SIGN-IN PENDING", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Picks the profile to verify. An explicit picker selection wins. Otherwise it searches a
    /// fresh profile enumeration for one that matches the manifest's source name. It returns null
    /// when there is no selection and no manifest, or when nothing matches.
    /// </summary>
    private ProfileCandidate? CurrentHandoffTarget()
    {
        if (_targetProfilePicker.SelectedItem is ProfileCandidate selected) return selected;
        if (_lastRestoreManifest == null) return null;
        var sourceName = SourceProfileName(_lastRestoreManifest);
        return InventoryService.GetProfiles().FirstOrDefault(p => ProfileMatchesSource(p, sourceName));
    }

    /// <summary>
    /// Records the check for later summaries and shows its status line. Any status other than
    /// "ready" or "sign_in_pending" is shown as REPAIR REQUIRED, together with the check's message.
    /// </summary>
    private void ApplyHandoffStatus(HandoffCheck check)
    {
        _lastHandoffCheck = check;
        _handoffStatus.Text = check.Status switch
        {
            "ready" => $"READY · {check.DestinationName} · sign-in verified",
            "sign_in_pending" => $"SIGN-IN PENDING · {check.DestinationName} must complete one Windows sign-in",
            _ => $"REPAIR REQUIRED · {check.DestinationName} · {check.Message}"
        };
    }

    /// <summary>
    /// Checks whether the target profile is ready for the migrated user and returns the final
    /// check. It returns null when there is no manifest or no target. When offerRepair is set and a
    /// local account needs repair, it asks first. After a repair it reloads profiles and checks
    /// again. Exceptions from the repair are not caught here.
    /// </summary>
    private async Task<HandoffCheck?> VerifyHandoffAsync(bool offerRepair)
    {
        if (_lastRestoreManifest == null)
        {
            MessageBox.Show("Load or receive a Sysazo migration package first so the source identity is known.", "User handoff", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        var target = CurrentHandoffTarget();
        if (target == null)
        {
            MessageBox.Show("Choose or create the destination Windows profile first.", "User handoff", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        // An account remap is allowed only when the approved remap profile path equals this
        // target's path, ignoring case.
        var allowRemap = _approvedAccountRemapProfile.Equals(target.ProfilePath, StringComparison.OrdinalIgnoreCase);
        var check = HandoffVerifier.Check(_lastRestoreManifest, target.ProfilePath, allowRemap);
        ApplyHandoffStatus(check);

        if (check.Status == "repair_required" && check.IsLocalAccount && offerRepair)
        {
            // Findings are joined so that, together with the leading bullet in the message,
            // ["A","B"] shows as "• A" and "• B" on separate lines. With no findings, the check's
            // message is shown instead.
            var issues = check.Findings.Count == 0 ? check.Message : string.Join(Environment.NewLine + "• ", check.Findings);
            var answer = MessageBox.Show(
                $"Sysazo found a local-account handoff problem for {check.DestinationName}.\n\n• {issues}\n\nRepair the local account now?\n\nThis repair can enable the account, add it to the built-in Users group, and remove an explicit per-user Winlogon hide value. It does NOT change the password or global Windows sign-in policy.",
                "Repair local user handoff", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer == DialogResult.Yes)
            {
                await SystemActions.RepairLocalUserHandoffAsync(check.DestinationName);
                LoadProfiles();
                // Looks up the target again by path after the reload, so that the picker and the
                // second check use the current profile entry.
                var refreshed = InventoryService.GetProfiles().FirstOrDefault(p => p.ProfilePath.Equals(target.ProfilePath, StringComparison.OrdinalIgnoreCase));
                if (refreshed != null)
                {
                    SelectTargetProfile(refreshed);
                    target = refreshed;
                }
                // Re-runs the check with the same remap decision. The path is unchanged, because
                // the refreshed entry was matched by that path.
                check = HandoffVerifier.Check(_lastRestoreManifest, target.ProfilePath, allowRemap);
                ApplyHandoffStatus(check);
            }
        }

        // The final message follows the latest check, so a successful repair shows READY or
        // SIGN-IN PENDING instead of the earlier failure.
        if (check.Status == "ready")
        {
            var advisories = check.Findings.Count == 0 ? "" : "\n\nAdvisories:\n• " + string.Join("\n• ", check.Findings);
            MessageBox.Show($"User handoff is verified for {check.DestinationName}.\n\nProfile: {check.ProfilePath}\nSID: {check.Sid}{advisories}", "User handoff · READY", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else if (check.Status == "sign_in_pending")
        {
            // Local accounts are shown in ".\name" form so that Windows signs in to the local
            // account. Other accounts use the resolved account name.
            var signInName = check.IsLocalAccount ? ".\\" + check.DestinationName : check.ResolvedAccount;
            MessageBox.Show("The restore target is structurally valid, but the user has not completed a first interactive Windows sign-in.\n\nSign out of the technician account and sign in once as:\n" + signInName + "\n\nAfter the desktop loads, Sysazo can verify the handoff on the next check. Global Windows sign-in policies are left unchanged.", "User handoff · SIGN-IN PENDING", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        else
        {
            var issueText = check.Findings.Count == 0 ? check.Message : "• " + string.Join("\n• ", check.Findings);
            MessageBox.Show("The destination user is not ready for handoff.\n\n" + issueText, "User handoff · REPAIR REQUIRED", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        return check;
    }

    /// <summary>
    /// Records the mapped-drive result and shows its status line. The connected count adds
    /// Connected and Reconnected, so 2 + 1 out of Expected 4 shows "3/4 connected". Unknown
    /// statuses are shown as ATTENTION.
    /// </summary>
    private void ApplyNetworkHandoffStatus(NetworkHandoffResult result)
    {
        _lastNetworkHandoff = result;
        var reconnected = result.Connected + result.Reconnected;
        _networkHandoffStatus.Text = result.Status switch
        {
            "none" => "MAPPED DRIVES · none found in the source profile",
            "ready" => $"MAPPED DRIVES · READY · {reconnected:N0}/{result.Expected:N0} connected",
            "user_sign_in_required" => $"MAPPED DRIVES · USER SIGN-IN REQUIRED · {result.Expected:N0} mapping(s)",
            _ => $"MAPPED DRIVES · ATTENTION · {reconnected:N0}/{result.Expected:N0} connected"
        };
    }

    /// <summary>
    /// Checks the mapped drives recorded in the received bundle against the handoff target. It
    /// shows a per-drive report and stores the result for the completion summary. It needs an
    /// existing bundle folder and a target profile.
    /// </summary>
    private void VerifyNetworkHandoffInteractive()
    {
        if (string.IsNullOrWhiteSpace(_lastRestoreBundle) || !Directory.Exists(_lastRestoreBundle))
        {
            MessageBox.Show("Load or receive a Sysazo migration bundle first.", "Mapped drives", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var target = CurrentHandoffTarget();
        if (target == null)
        {
            MessageBox.Show("Choose the destination Windows profile first.", "Mapped drives", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        try
        {
            var result = NetworkDriveHandoff.Verify(_lastRestoreBundle, target, true);
            ApplyNetworkHandoffStatus(result);
            // Each row pads the drive to three columns and upper-cases the status with underscores
            // turned into spaces. For example, "credentials_required" becomes "[CREDENTIALS
            // REQUIRED]". Any message goes on an indented second line.
            var rows = result.Drives.Count == 0
                ? "No mapped drives were found in the source profile."
                : string.Join(Environment.NewLine, result.Drives.Select(d => $"{d.Drive,-3} {d.RemotePath}  [{d.Status.Replace('_', ' ').ToUpperInvariant()}]" + (string.IsNullOrWhiteSpace(d.Message) ? "" : Environment.NewLine + "    " + d.Message)));
            // This status means the mappings can only be checked from the migrated user's own
            // sign-in, so a sign-in prompt is shown instead of the summary.
            if (result.Status == "user_sign_in_required")
            {
                MessageBox.Show($"Mapped-drive metadata was found for {result.TargetAccount}, but Windows network mappings belong to that user's logon session.\n\nSign in as the migrated user, then run Verify / reconnect mapped drives again. Sysazo will use that user's Windows identity and will not copy saved passwords.\n\n{rows}", "Mapped drives · USER SIGN-IN REQUIRED", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                // The title and icon follow result.Ready, not the status string.
                MessageBox.Show(NetworkHandoffSummary(result) + "\n\n" + rows, result.Ready ? "Mapped drives · READY" : "Mapped drives · ATTENTION", MessageBoxButtons.OK, result.Ready ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Builds a one-line mapped-drive summary. Null, "none" and "user_sign_in_required" return
    /// fixed texts before any counts are read. Other statuses list only the non-zero problem
    /// counts. For example, Connected 1, Reconnected 0, Expected 3 and Unreachable 2 give "Mapped
    /// drives: ATTENTION · 1/3 connected · 2 unreachable."
    /// </summary>
    private static string NetworkHandoffSummary(NetworkHandoffResult? result)
    {
        if (result == null) return "Mapped drives: not checked.";
        if (result.Status == "none") return "Mapped drives: none were found in the source profile.";
        if (result.Status == "user_sign_in_required") return $"Mapped drives: {result.Expected:N0} mapping(s) captured; verify after signing in as the migrated user.";
        var reconnected = result.Connected + result.Reconnected;
        if (result.Status == "ready") return $"Mapped drives: READY · {reconnected:N0}/{result.Expected:N0} connected.";
        var bits = new List<string>();
        if (result.CredentialsRequired > 0) bits.Add($"{result.CredentialsRequired:N0} credentials required");
        if (result.Unreachable > 0) bits.Add($"{result.Unreachable:N0} unreachable");
        if (result.Conflicts > 0) bits.Add($"{result.Conflicts:N0} drive-letter conflict");
        if (result.Errors > 0) bits.Add($"{result.Errors:N0} error");
        // With no non-zero problem counts, the line just ends with a full stop after the connected
        // ratio.
        return $"Mapped drives: ATTENTION · {reconnected:N0}/{result.Expected:N0} connected" + (bits.Count == 0 ? "." : " · " + string.Join(", ", bits) + ".");
    }

    /// <summary>
    /// Chooses the closing restore message from the stored handoff check. Any missing check or
    /// other status falls through to a generic reminder. Every variant adds the mapped-drive
    /// summary, which reads "not checked" when no drive check has been run.
    /// </summary>
    private void ShowRestoreCompletionMessage()
    {
        var mappedDrives = NetworkHandoffSummary(_lastNetworkHandoff);
        if (_lastHandoffCheck?.Status == "ready")
        {
            MessageBox.Show($"Restore completed and user handoff is verified for {_lastHandoffCheck.DestinationName}.\n\n{mappedDrives}\n\nReview applications, printers, Outlook and browser handoff before retiring the old PC.", "ZenlaNex · READY", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (_lastHandoffCheck?.Status == "sign_in_pending")
        {
            var signIn = _lastHandoffCheck.IsLocalAccount ? ".\\" + _lastHandoffCheck.DestinationName : _lastHandoffCheck.ResolvedAccount;
            MessageBox.Show($"Data restore completed, but the migration is not yet a verified user handoff.\n\nNext: sign out of the technician account and complete one Windows sign-in as {signIn}.\n\n{mappedDrives}\n\nThe restore allowance has been recorded; retrying the same migration remains idempotent.", "ZenlaNex · SIGN-IN PENDING", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        MessageBox.Show("Data restore completed. Verify the destination user handoff before retiring the old PC.\n\n" + mappedDrives, "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Renames this PC to the computer name recorded in the last manifest. It stops early when
    /// there is no manifest, the name is blank, the names already match or the user declines.
    /// </summary>
    private async Task RenameToSourceAsync()
    {
        if (_lastRestoreManifest == null)
        {
            MessageBox.Show("Restore or receive a Sysazo migration bundle first so the source computer name is known.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var source = _lastRestoreManifest.Computer?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(source))
        {
            MessageBox.Show("The migration manifest does not contain a source computer name.", "ZenlaNex");
            return;
        }
        // The comparison ignores case, so "PC01" and "pc01" count as the same name and no rename
        // is offered.
        if (source.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show($"This PC is already named {source}.", "ZenlaNex");
            return;
        }
        if (MessageBox.Show($"Rename this computer from {Environment.MachineName} to {source}?\n\nWindows will request administrator approval. A reboot is required before all services use the new name.", "Rename destination PC", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            // Any failure from the rename goes to ShowError, and the success message is skipped.
            await SystemActions.RenameComputerAsync(source);
            MessageBox.Show("Rename command completed. Reboot the PC when the migration handoff is ready.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Prompts for a domain name, asks for confirmation and starts the interactive domain join. A
    /// blank entry or No stops without any system change.
    /// </summary>
    private async Task JoinDomainAsync()
    {
        var name = PromptText("Join Active Directory domain", "Enter the Active Directory DNS domain name. Windows will prompt separately for authorized domain credentials. Sysazo does not store the password.");
        if (string.IsNullOrWhiteSpace(name)) return;
        if (MessageBox.Show($"Join this PC to {name.Trim()}?\n\nThis launches an elevated Windows credential prompt. Reboot after the join completes.", "Join domain", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            await SystemActions.JoinDomainInteractiveAsync(name);
            MessageBox.Show("Domain join command completed. Reboot the PC before the user signs in.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Shows a modal prompt with a single text box. Continue returns the trimmed text, which may be
    /// "". Cancel or closing the window returns null. The answer is passed out through form.Tag,
    /// which only the Continue handler sets.
    /// </summary>
    private string? PromptText(string title, string message, string defaultValue = "")
    {
        using var form = new Form { Text = title, Width = 650, Height = 270, StartPosition = FormStartPosition.CenterParent, BackColor = Ink, ForeColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        // defaultValue ?? "" keeps the box empty if a caller passes null despite the non-null
        // parameter type.
        var box = new TextBox { Width = 530, Font = new Font("Segoe UI", 11), Text = defaultValue ?? "" };
        var ok = Button("Continue", (_, _) => { form.Tag = box.Text.Trim(); form.DialogResult = DialogResult.OK; form.Close(); }, false);
        var cancel = Button("Cancel", (_, _) => { form.DialogResult = DialogResult.Cancel; form.Close(); }, true);
        var panel = Stack(true);
        panel.Controls.Add(Heading(title));
        panel.Controls.Add(Muted(message));
        panel.Controls.Add(box);
        panel.Controls.Add(Buttons(ok, cancel));
        form.Controls.Add(panel);
        return form.ShowDialog(this) == DialogResult.OK ? form.Tag?.ToString() : null;
    }

    /// <summary>
    /// Copies the program into a per-user folder under local application data and writes a Start
    /// menu .cmd launcher that starts that copy. Errors at any step go to ShowError, and any files
    /// copied before the error stay in place.
    /// </summary>
    private async Task InstallForUserAsync()
    {
        try
        {
            // The program's own file: under Mono the running process is the mono runtime.
            var source = typeof(MainForm).Assembly.Location is { Length: > 0 } own ? own : throw new InvalidOperationException("Cannot locate the running executable.");
            // The install folder is a fixed two-level path under the user's local application
            // data.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melnerix", "ZenlaNex");
            Directory.CreateDirectory(folder);
            var target = Path.Combine(folder, "ZenlaNex.exe");
            // Copying is skipped when the program already runs from the install location, because
            // File.Copy onto the same file would throw.
            if (!Path.GetFullPath(source).Equals(Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(source, target, true);
                // The program starts from its folder: its config, and the assemblies and native
                // libraries beside it, go along.
                if (File.Exists(source + ".config")) File.Copy(source + ".config", target + ".config", true);
                // Only top-level .dll and .so files are copied, flat into the install folder.
                // Subfolders beside the executable are not carried over.
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(source)!, "*.dll").Concat(Directory.GetFiles(Path.GetDirectoryName(source)!, "*.so")))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            }
            var startMenuLauncherPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ZenlaNex.cmd");
            // The empty quoted argument after start is the window title, so the quoted target path
            // is run as the program and not taken as the title.
            File.WriteAllText(startMenuLauncherPath, $"@echo off{Environment.NewLine}start \"\" \"{target}\"{Environment.NewLine}");
            _buildLabel.Text = "Installed for " + Environment.UserName;
            MessageBox.Show("Installed for the current Windows user. A ZenlaNex launcher was added to the Start menu.", "ZenlaNex", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // All the work above is synchronous, and this await finishes at once.
            await Task.CompletedTask;
        }
        catch (Exception ex) { ShowError(ex); }
    }

    /// <summary>
    /// Finds the folder holding the bundle manifest inside an extracted package. When there is
    /// exactly one subfolder and it has a manifest, that subfolder wins even if the root also has
    /// one. Otherwise the root is tried, then each subfolder in the order GetDirectories returns
    /// them. If none has a manifest, it throws.
    /// </summary>
    private static string FindBundleDirectory(string extractRoot)
    {
        // The package root merely contains the manifest. Accept either that
        // exact root or the first bundle directory containing a manifest.
        var roots = Directory.GetDirectories(extractRoot);
        if (roots.Length == 1 && File.Exists(Path.Combine(roots[0], "sysazo-manifest.json"))) return roots[0];
        if (File.Exists(Path.Combine(extractRoot, "sysazo-manifest.json"))) return extractRoot;
        foreach (var root in roots)
            if (File.Exists(Path.Combine(root, "sysazo-manifest.json"))) return root;
        throw new DirectoryNotFoundException("The received package did not contain a Sysazo migration bundle.");
    }

    /// <summary>
    /// Switches the form's wait cursor on or off.
    /// </summary>
    private void SetBusy(bool busy) => UseWaitCursor = busy;

    /// <summary>
    /// Fetches the entitlement at startup without reporting errors. Any failure leaves _entitlement
    /// null and shows the service as unavailable, and the plan label is refreshed in both cases.
    /// </summary>
    private async Task CheckLicenseOnStartAsync()
    {
        _api.SetLicense(_licenseKey);
        try
        {
            _entitlement = await _api.GetEntitlementAsync(_installationId);
            _buildLabel.Text = "ZenlaNex 0.5.4 · Ready";
        }
        catch
        {
            _entitlement = null;
            _buildLabel.Text = "ZenlaNex 0.5.4 · Entitlement service unavailable";
        }
        UpdateEntitlementLabel();
    }

    /// <summary>
    /// Reloads the entitlement before a licensed action. It returns true on success. On failure it
    /// shows the error and returns false, leaving _entitlement and the plan label as they were.
    /// </summary>
    private async Task<bool> EnsureLicensedAsync()
    {
        try
        {
            _api.SetLicense(_licenseKey);
            _entitlement = await _api.GetEntitlementAsync(_installationId);
            UpdateEntitlementLabel();
            return true;
        }
        catch (Exception ex)
        {
            ShowError(ex);
            return false;
        }
    }

    /// <summary>
    /// Shows the plan and remaining count. Null means unavailable. "unregistered" gets its own
    /// activation prompt in a warning color. Other plans are capitalised: "pro" with 1 left reads
    /// "Plan · Pro · 1 migration remaining this month", while "free" says "lifetime" instead.
    /// </summary>
    private void UpdateEntitlementLabel()
    {
        // This branch does not set ForeColor, so the label keeps whatever color it had before.
        if (_entitlement is null)
        {
            _entitlementLabel.Text = "Plan · unavailable";
            return;
        }
        if (_entitlement.Plan.Equals("unregistered", StringComparison.OrdinalIgnoreCase))
        {
            _entitlementLabel.Text = "Plan · activate 1 free migration";
            _entitlementLabel.ForeColor = Color.FromArgb(255, 210, 125);
            return;
        }
        // Only the first letter is upper-cased and the rest is kept as stored, so "pro" becomes
        // "Pro" and "PRO" stays "PRO".
        var name = string.IsNullOrWhiteSpace(_entitlement.Plan)
            ? "Free"
            : char.ToUpperInvariant(_entitlement.Plan[0]) + _entitlement.Plan[1..];
        var cadence = _entitlement.Plan.Equals("free", StringComparison.OrdinalIgnoreCase)
            ? "lifetime"
            : "this month";
        _entitlementLabel.Text = $"Plan · {name} · {_entitlement.Remaining:N0} migration{(_entitlement.Remaining == 1 ? "" : "s")} remaining {cadence}";
        // The accent color is used while migrations remain. Zero or fewer switches to a warning
        // color.
        _entitlementLabel.ForeColor = _entitlement.Remaining > 0 ? Accent : Color.FromArgb(255, 184, 108);
    }
}
