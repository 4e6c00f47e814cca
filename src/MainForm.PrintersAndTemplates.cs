/*
 * Restores printers saved from an old PC and manages the reusable migration templates that set the
 * restore options. Printer restore resolves a target profile, loads its saved printer plan, runs a
 * PowerShell script for shared printers (unelevated) and for IP printers (elevated, only after the
 * user agrees), and checks every other printer for presence. It then folds all outcomes into one
 * summary that the visual state reports. Templates keep three built-ins in code and add named
 * custom ones read from a JSON file in local application data. Saving a template writes only the
 * custom ones back.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;

namespace ZenlaNex;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Maps a printer kind, compared without regard to case, to the guidance shown when the printer
    /// still needs setup; any unlisted kind gets the generic message.
    /// </summary>
    private static string PrinterUserMessage(PrinterHandoffItem printer)
        => printer.Kind.ToLowerInvariant() switch
        {
            "shared" => "Sysazo can reconnect this shared printer automatically.",
            "tcpip" => "Sysazo can recreate this network printer when the matching Windows driver is available.",
            "usb" => "Plug this printer into the new PC. Windows may install it automatically.",
            "wsd" => "This printer uses Windows network discovery. Keep it powered on and connected to the same network, then let Windows rediscover it.",
            "local" => "This printer needs Windows or the manufacturer's setup program on the new PC.",
            _ => "Sysazo found this printer, but it may need a quick setup step on the new PC.",
        };

    /// <summary>
    /// Each step that stops early shows or sets a message and returns without a summary. Only a
    /// completed run replaces the summary that the visual state reports.
    /// </summary>
    private async Task RestorePrintersAsync()
    {
        // Printers are restored into a user profile, so nothing can run until the selection, the
        // last manifest or the current user yields a profile.
        var target = ResolvePrinterTargetProfile();
        if (target is null)
        {
            MessageBox.Show("Finish restoring the Windows user first. Sysazo will then reconnect the printers that came from the old PC.", "Printer setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // The plan lives under the target profile, so a different profile points to a different
        // plan file or to none.
        var planPath = PrinterPlanPath(target.ProfilePath);
        if (!File.Exists(planPath))
        {
            MessageBox.Show("No detailed printer setup was found in this migration.\n\nIf the old PC was unavailable or the migration was created without Windows settings, printers may need to be added normally from Windows Settings.", "Printer setup", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        PrinterHandoffDocument plan;
        try
        {
            plan = LoadPrinterPlan(planPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Sysazo could not read the saved printer setup.\n\n" + ex.Message, "Printer setup");
            return;
        }
        // The plan is stored before the empty check, so the visual state shows it as included even
        // when it lists no printers.
        _visualPrinterPlan = plan;

        if (plan.Printers.Count == 0)
        {
            // An empty plan counts as fully ready (0 of 0), and no script or dialog runs.
            _visualPrinterRestore = new PrinterRestoreSummary { Total = 0, Ready = 0, NeedsAction = 0, Status = "ready" };
            _destStatus.Text = "No printers were saved from the old PC.";
            return;
        }

        _destStatus.Text = "Restoring printers from the old PC…";
        // The status text is pushed to the visual state before the phases, which can take a while
        // or wait on an elevation prompt.
        await PushVisualStateAsync();
        var summary = new PrinterRestoreSummary { Total = plan.Printers.Count };
        // These lists only decide which phases run and how many IP printers the prompt names; each
        // phase re-reads the plan from disk itself.
        var shared = plan.Printers.Where(x => x.Kind.Equals("shared", StringComparison.OrdinalIgnoreCase)).ToList();
        var tcp = plan.Printers.Where(x => x.Kind.Equals("tcpip", StringComparison.OrdinalIgnoreCase)).ToList();
        if (shared.Count > 0)
            summary.Items.AddRange(await RunPrinterRestorePhaseAsync(planPath, "shared", false));
        if (tcp.Count > 0)
        {
            // Declining skips the elevated launch entirely and marks every IP printer as needing
            // action, with a message that points to Windows Settings.
            if (MessageBox.Show($"Sysazo found {tcp.Count} network printer(s) that use an IP address.\n\nWindows may ask for administrator approval so Sysazo can recreate their printer ports. Continue?", "Restore network printers", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                summary.Items.AddRange(await RunPrinterRestorePhaseAsync(planPath, "tcpip", true));
            else
                summary.Items.AddRange(tcp.Select(x => new PrinterRestoreItem { Name = x.Name, Status = "needs_action", Message = "Administrator approval was skipped. Add this network printer later from Windows Settings." }));
        }

        // Printers that PrinterCanRestoreAutomatically rejects are not given to any script; each
        // one is checked for presence, and it counts as ready only if Windows already has it.
        foreach (var printer in plan.Printers.Where(x => !PrinterCanRestoreAutomatically(x)))
        {
            var installed = await IsPrinterInstalledAsync(printer.Name);
            summary.Items.Add(new PrinterRestoreItem
            {
                Name = printer.Name,
                Status = installed ? "ready" : "needs_action",
                Message = installed ? "Printer is already available on this PC." : PrinterUserMessage(printer),
            });
        }

        var defaultPrinter = plan.Printers.FirstOrDefault(x => x.Default);
        // The old default is set only when an item with the same name, ignoring case, came out
        // ready, so a printer that failed is never made the default.
        if (defaultPrinter is not null && summary.Items.Any(x => x.Name.Equals(defaultPrinter.Name, StringComparison.OrdinalIgnoreCase) && x.Status == "ready"))
            await SetDefaultPrinterAsync(defaultPrinter.Name);

        summary.Ready = summary.Items.Count(x => x.Status == "ready");
        // Needs-action is derived from the plan total, not from the items, so a printer missing
        // from every result still counts. Example: 5 saved, items show 3 ready, so 2 need action
        // and the status is "review".
        summary.NeedsAction = summary.Total - summary.Ready;
        summary.Status = summary.NeedsAction == 0 ? "ready" : "review";
        _visualPrinterRestore = summary;
        _destStatus.Text = summary.NeedsAction == 0
            ? $"Printer setup complete · {summary.Ready}/{summary.Total} ready."
            : $"Printer setup finished · {summary.Ready}/{summary.Total} ready, {summary.NeedsAction} need a quick setup step.";
        // At most ten unresolved printers are listed so the message box stays readable; the counts
        // still cover them all.
        var detail = string.Join("\n", summary.Items.Where(x => x.Status != "ready").Take(10).Select(x => "• " + x.Name + ": " + x.Message));
        MessageBox.Show(summary.NeedsAction == 0
            ? $"Your printers are ready on this PC.\n\nRestored: {summary.Ready} of {summary.Total}"
            : $"Sysazo restored {summary.Ready} of {summary.Total} printer(s).\n\nThese still need attention:\n{detail}", "Printer setup", MessageBoxButtons.OK, summary.NeedsAction == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Tries three sources in order: the profile picked in the list, the local profile matching the
    /// last manifest's source, then the profile whose path is the current user's profile folder. It
    /// returns null when none applies.
    /// </summary>
    private ProfileCandidate? ResolvePrinterTargetProfile()
    {
        if (_targetProfilePicker.SelectedItem is ProfileCandidate selected)
            return selected;
        if (_lastRestoreManifest is not null)
        {
            var source = SourceProfileName(_lastRestoreManifest);
            return InventoryService.GetProfiles().FirstOrDefault(x => DestinationProfileGuard.MatchesSource(x, source));
        }
        return InventoryService.GetProfiles().FirstOrDefault(x => x.ProfilePath.Equals(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Runs the restore script for one printer kind and turns its result.json into items. Each call
    /// gets its own GUID-named temp folder, so parallel or repeated runs never share a script or
    /// result file.
    /// </summary>
    private static async Task<List<PrinterRestoreItem>> RunPrinterRestorePhaseAsync(string planPath, string mode, bool elevate)
    {
        var root = Path.Combine(Path.GetTempPath(), "ZenlaNex", "PrinterRestore", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        var script = Path.Combine(root, "restore-printers.ps1");
        var result = Path.Combine(root, "result.json");
        File.WriteAllText(script, PrinterRestoreScript, System.Text.Encoding.UTF8);

        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                UseShellExecute = elevate,
                CreateNoWindow = !elevate,
            };
            // The "runas" verb needs shell execute, which cannot take ArgumentList or redirect
            // streams, so the arguments are built as one quoted string.
            if (elevate)
            {
                process.StartInfo.Verb = "runas";
                process.StartInfo.Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File {QuoteProcessArgument(script)} -Plan {QuoteProcessArgument(planPath)} -Result {QuoteProcessArgument(result)} -Mode {QuoteProcessArgument(mode)}";
            }
            else
            {
                // Without elevation each argument goes through ArgumentList, so paths containing
                // spaces or quotes need no manual quoting.
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.ArgumentList.Add("-NoProfile");
                process.StartInfo.ArgumentList.Add("-NonInteractive");
                process.StartInfo.ArgumentList.Add("-ExecutionPolicy");
                process.StartInfo.ArgumentList.Add("Bypass");
                process.StartInfo.ArgumentList.Add("-File");
                process.StartInfo.ArgumentList.Add(script);
                process.StartInfo.ArgumentList.Add("-Plan");
                process.StartInfo.ArgumentList.Add(planPath);
                process.StartInfo.ArgumentList.Add("-Result");
                process.StartInfo.ArgumentList.Add(result);
                process.StartInfo.ArgumentList.Add("-Mode");
                process.StartInfo.ArgumentList.Add(mode);
            }

            if (!process.Start())
                throw new InvalidOperationException("Windows could not start printer setup.");
            // With shell execute there are no streams to read, so only the exit is awaited.
            if (elevate)
                await process.WaitForExitAsync();
            else
            {
                // Both redirected streams are drained at the same time as the wait, so a full pipe
                // buffer cannot stall the script before it exits.
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                await Task.WhenAll(output, error, process.WaitForExitAsync());
            }
            // The exit code is not checked; the result file alone decides success, and a missing
            // file falls through to the general catch below.
            if (!File.Exists(result))
                throw new InvalidOperationException("Printer setup did not return a result.");

            using var doc = JsonDocument.Parse(File.ReadAllText(result));
            var results = new List<PrinterRestoreItem>();
            // A missing field gives an empty name or message, and a missing or null status becomes
            // "needs_action". A result without a "results" array yields an empty list.
            if (doc.RootElement.TryGetProperty("results", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var item in items.EnumerateArray())
                    results.Add(new PrinterRestoreItem
                    {
                        Name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "",
                        Status = item.TryGetProperty("status", out var s) ? s.GetString() ?? "needs_action" : "needs_action",
                        Message = item.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "",
                    });
            return results;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // For this native error code the user is told that approval was canceled; every plan
            // printer of this phase's kind is reported as needing action.
            return LoadPrinterPlan(planPath).Printers.Where(x => x.Kind.Equals(mode, StringComparison.OrdinalIgnoreCase))
                .Select(x => new PrinterRestoreItem { Name = x.Name, Status = "needs_action", Message = "Windows administrator approval was canceled." }).ToList();
        }
        catch (Exception ex)
        {
            // Any other failure, including a missing or unreadable result, marks all of this
            // kind's printers as needing action with the exception text.
            return LoadPrinterPlan(planPath).Printers.Where(x => x.Kind.Equals(mode, StringComparison.OrdinalIgnoreCase))
                .Select(x => new PrinterRestoreItem { Name = x.Name, Status = "needs_action", Message = "Sysazo could not restore this printer automatically: " + ex.Message }).ToList();
        }
        finally
        {
            // The temp folder is removed on every path; a failed delete is ignored so it cannot
            // replace the returned items.
            try { Directory.Delete(root, true); } catch { }
        }
    }

    /// <summary>
    /// Wraps a value in double quotes and escapes inner quotes with a backslash, for the single
    /// argument string used with shell execute.
    /// </summary>
    private static string QuoteProcessArgument(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    private static async Task<bool> IsPrinterInstalledAsync(string name)
    {
        // The printer name is read from an environment variable, not written into the command
        // text, so quotes or other characters in a name cannot change the script.
        var command = "$p=Get-Printer -Name $env:SYSAZO_PRINTER_NAME -ErrorAction SilentlyContinue; if($p){exit 0}else{exit 1}";
        using var process = new Process { StartInfo = new ProcessStartInfo { FileName = "powershell.exe", Arguments = $"-NoProfile -NonInteractive -Command \"{command.Replace("\"", "\\\"")}\"", UseShellExecute = false, CreateNoWindow = true } };
        process.StartInfo.Environment["SYSAZO_PRINTER_NAME"] = name;
        // Exit code 0 means Get-Printer found the printer; a failed start or any exception counts
        // as not installed.
        try { if (!process.Start()) return false; await process.WaitForExitAsync(); return process.ExitCode == 0; } catch { return false; }
    }

    private static async Task SetDefaultPrinterAsync(string name)
    {
        try
        {
            // Double quotes are removed from the name because it sits inside the quoted /n
            // argument of the PrintUIEntry call.
            using var process = new Process { StartInfo = new ProcessStartInfo { FileName = "rundll32.exe", Arguments = $"printui.dll,PrintUIEntry /y /n \"{name.Replace("\"", "")}\"", UseShellExecute = false, CreateNoWindow = true } };
            // The exit code is ignored and any exception is swallowed, so failing to set the
            // default never stops the restore.
            if (process.Start()) await process.WaitForExitAsync();
        }
        catch { }
    }

    private object GetPrinterVisualState()
    {
        // Total falls back from the loaded plan to the inventory, then the last manifest, then 0.
        // Automatic counts come only from the plan, so without one every printer shows as manual,
        // e.g. inventory 4 gives automatic 0 and manual 4.
        var total = _visualPrinterPlan?.Printers.Count ?? _inventory?.Printers.Count ?? _lastRestoreManifest?.Printers.Count ?? 0;
        var restorable = _visualPrinterPlan?.Printers.Count(PrinterCanRestoreAutomatically) ?? 0;
        // Clamped so a total taken from a smaller source can never give a negative manual count.
        var manual = Math.Max(0, total - restorable);
        return new
        {
            total,
            automatic = restorable,
            manual,
            included = _visualPrinterPlan is not null,
            restoreStatus = _visualPrinterRestore?.Status ?? "not_run",
            ready = _visualPrinterRestore?.Ready ?? 0,
            needsAction = _visualPrinterRestore?.NeedsAction ?? 0,
            items = (_visualPrinterRestore?.Items ?? new()).Select(x => new { name = x.Name, status = x.Status, message = x.Message }).ToArray(),
        };
    }


    /// <summary>
    /// Checks that a three-printer plan survives a JSON round trip, that exactly two of its
    /// printers pass PrinterCanRestoreAutomatically, that the USB message asks to plug the printer
    /// in, and that both scripts contain the expected commands; all must hold for true.
    /// </summary>
    private static bool RunPrinterHandoffQa()
    {
        var doc = new PrinterHandoffDocument
        {
            SourceComputer = "QA-PC",
            Printers =
            [
                new PrinterHandoffItem { Name = "Shared QA", Kind = "shared", ServerName = @"\\printserver", ShareName = "SharedQA" },
                new PrinterHandoffItem { Name = "IP QA", Kind = "tcpip", PortName = "IP_192.0.2.20", HostAddress = "192.0.2.20", DriverName = "QA Driver" },
                new PrinterHandoffItem { Name = "USB QA", Kind = "usb", PortName = "USB001" },
            ],
        };
        var roundTrip = JsonSerializer.Deserialize<PrinterHandoffDocument>(JsonSerializer.Serialize(doc));
        return roundTrip?.Printers.Count == 3
            && roundTrip.Printers.Count(PrinterCanRestoreAutomatically) == 2
            && PrinterUserMessage(roundTrip.Printers.Single(x => x.Kind == "usb")).Contains("Plug", StringComparison.OrdinalIgnoreCase)
            && PrinterRestoreScript.Contains("Add-Printer", StringComparison.Ordinal)
            && PrinterCaptureScript.Contains("Win32_TCPIPPrinterPort", StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds the list once and caches it; later calls, and SaveMigrationTemplateInteractive, work
    /// on this same list object.
    /// </summary>
    private List<MigrationTemplate> MigrationTemplates()
    {
        if (_visualTemplates is not null) return _visualTemplates;
        _visualTemplates =
        [
            new MigrationTemplate
            {
                Name = "Recommended",
                RestoreSafeHandoff = true,
                RestoreAdditional = true,
                OverwriteExisting = false,
                MigratePasswords = false,
                ExcludedFilePatterns = ["*.tmp", "~$*"],
            },
            new MigrationTemplate
            {
                Name = "Safer / fewer changes",
                RestoreSafeHandoff = true,
                RestoreAdditional = false,
                OverwriteExisting = false,
                MigratePasswords = false,
            },
            new MigrationTemplate
            {
                Name = "Files only",
                RestoreSafeHandoff = false,
                RestoreAdditional = false,
                OverwriteExisting = false,
                MigratePasswords = false,
            },
        ];
        // Custom templates come after the built-ins. A blank name or one that matches an earlier
        // entry, ignoring case, is skipped, so a file cannot replace a built-in.
        try
        {
            var path = TemplateStorePath();
            if (File.Exists(path))
            {
                var custom = JsonSerializer.Deserialize<List<MigrationTemplate>>(File.ReadAllText(path));
                if (custom is not null)
                    foreach (var template in custom.Where(x => !string.IsNullOrWhiteSpace(x.Name)))
                        if (!_visualTemplates.Any(x => x.Name.Equals(template.Name, StringComparison.OrdinalIgnoreCase)))
                            _visualTemplates.Add(template);
            }
        }
        catch { }
        return _visualTemplates;
    }

    private static string TemplateStorePath()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Melnerix", "ZenlaNex");
        // The folder is created on each call, so both reading and writing can assume it exists.
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "migration-templates.json");
    }

    private async Task ApplyMigrationTemplateAsync(string? name)
    {
        // A null or unknown name matches nothing and the call does nothing, so the current options
        // stay as they are.
        var template = MigrationTemplates().FirstOrDefault(x => x.Name.Equals(name ?? "", StringComparison.OrdinalIgnoreCase));
        if (template is null) return;
        _visualTemplateName = template.Name;
        _restoreSafeHandoff.Checked = template.RestoreSafeHandoff;
        _restoreAdditional.Checked = template.RestoreAdditional;
        _overwriteExisting.Checked = template.OverwriteExisting;
        _visualMigratePasswords = template.MigratePasswords;
        _excludedFolders.Clear();
        // A template without exclusion lists clears the current ones instead of keeping them.
        _excludedFolders.AddRange(template.ExcludedFolders ?? []);
        _excludedFilePatterns.Clear();
        _excludedFilePatterns.AddRange(template.ExcludedFilePatterns ?? []);
        RefreshExclusionsLabel();
        // An existing scan is made again with the new exclusions, so its counts, the browser
        // assets and readiness follow them.
        if (_inventory is not null) await ScanAsync();
        _sourceStatus.Text = $"Applied migration template: {template.Name}.";
    }

    private void SaveMigrationTemplateInteractive()
    {
        // The call stops when the prompt returns a null or blank name.
        var name = PromptText("Save migration template", "Name this reusable migration template. Machine-specific extra-folder paths are intentionally not saved.", "My migration");
        if (string.IsNullOrWhiteSpace(name)) return;
        var custom = new MigrationTemplate
        {
            Name = name.Trim(),
            RestoreSafeHandoff = _restoreSafeHandoff.Checked,
            RestoreAdditional = _restoreAdditional.Checked,
            OverwriteExisting = _overwriteExisting.Checked,
            MigratePasswords = false,
            ExcludedFolders = _excludedFolders.ToList(),
            ExcludedFilePatterns = _excludedFilePatterns.ToList(),
        };
        var all = MigrationTemplates();
        // A built-in name is refused: built-ins are recreated in code and never written.
        if (new[] { "Recommended", "Safer / fewer changes", "Files only" }.Contains(custom.Name, StringComparer.OrdinalIgnoreCase))
        {
            MessageBox.Show($"{custom.Name} is a built-in migration template. Choose another name.", "ZenlaNex");
            return;
        }
        // Replaces an earlier custom template of the same name, ignoring case, so names stay
        // unique in the list.
        all.RemoveAll(x => x.Name.Equals(custom.Name, StringComparison.OrdinalIgnoreCase) && !x.Name.Equals("Recommended", StringComparison.OrdinalIgnoreCase) && !x.Name.Equals("Safer / fewer changes", StringComparison.OrdinalIgnoreCase) && !x.Name.Equals("Files only", StringComparison.OrdinalIgnoreCase));
        all.Add(custom);
        _visualTemplateName = custom.Name;
        try
        {
            // The whole file is rewritten with the custom templates only. If writing fails, the
            // new template is still in the cached list for this session.
            var customOnly = all.Where(x => !x.Name.Equals("Recommended", StringComparison.OrdinalIgnoreCase) && !x.Name.Equals("Safer / fewer changes", StringComparison.OrdinalIgnoreCase) && !x.Name.Equals("Files only", StringComparison.OrdinalIgnoreCase)).ToList();
            File.WriteAllText(TemplateStorePath(), JsonSerializer.Serialize(customOnly, new JsonSerializerOptions { WriteIndented = true }));
            _sourceStatus.Text = $"Saved reusable migration template: {custom.Name}.";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Could not save the migration template.\n\n" + ex.Message, "ZenlaNex");
        }
    }
}
