/*
 * Drives real MainForm windows on Mono's WinForms through their buttons. Private fields and
 * methods are reached by reflection, either to set up state directly or to read results. Click
 * queues a button press on the message loop, and Until pumps that loop until a condition holds or
 * a timeout passes. Any modal window the press opens is handled by the shared timer against the
 * _steps queue. For this reason a test queues its answers before it clicks, in the order the
 * windows will appear. XDG_DATA_HOME is redirected for the test's lifetime and restored in
 * Dispose, and the ControlSearch extension finds controls at any depth.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using WinForms = System.Windows.Forms;

namespace ZenlaNex.Tests;

/// <summary>
/// The window's classic tabs, driven through their own buttons. Every modal window that a job opens
/// is answered by a timer: a queued step when one matches, else it is closed (message boxes are
/// recorded in Messages first).
/// </summary>
public sealed class MainFormTests : IDisposable
{
    private readonly TestEnvironment _env = new();
    /// <summary>
    /// The value from before the test, put back in Dispose so later tests see the caller's setting,
    /// including null when it was unset.
    /// </summary>
    private readonly string? _xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    /// <summary>
    /// Every window opened by Open, disposed together at the end of the test.
    /// </summary>
    private readonly List<MainForm> _forms = [];
    /// <summary>
    /// Answers for modal windows, tried strictly in order. AnswerModal only ever tests the head, so
    /// a step queued out of order blocks every step behind it.
    /// </summary>
    private readonly Queue<(Func<Form, bool> When, Action<Form> Do)> _steps = new();
    /// <summary>
    /// Message boxes already copied into Messages. The timer sees the same box on every tick until
    /// it closes, and this set stops it being recorded twice.
    /// </summary>
    private readonly HashSet<Form> _recorded = [];
    /// <summary>
    /// Created by the first Open and shared by all later windows. A 50 ms interval keeps checking
    /// while a modal loop runs.
    /// </summary>
    private WinForms.Timer? _timer;
    private List<string> Messages { get; } = [];

    public MainFormTests()
    {
        // Per-user files (licence, installation id, install target) stay inside the test folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_env.Root, "AppData"));
    }

    public void Dispose()
    {
        _timer?.Dispose();
        foreach (var form in _forms) form.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _xdg);
        _env.Dispose();
    }

    /// <summary>
    /// Waits until the entitlement label has left its "checking" text, so each test starts with the
    /// plan check finished.
    /// </summary>
    private MainForm Open()
    {
        if (_timer == null)
        {
            _timer = new WinForms.Timer { Interval = 50 };
            _timer.Tick += (_, _) => AnswerModal();
            _timer.Start();
        }
        var form = new MainForm();
        _forms.Add(form);
        form.Show();
        Until(() => !Field<Label>(form, "_entitlementLabel").Text.Contains("checking"));
        return form;
    }

    /// <summary>
    /// Takes the last visible modal window, which is the one on top when a message box opens over a
    /// dialog.
    /// </summary>
    private void AnswerModal()
    {
        var modal = WinForms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
        if (modal == null) return;
        var box = modal.GetType().Name == "MessageBoxForm";
        // A new box's text is recorded before the steps are tried, because AnswerMessage's
        // condition reads the newest entry in Messages.
        if (box && _recorded.Add(modal)) Messages.Add((string)modal.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(modal));
        // Only the head step is tried. When it matches, it acts and the window is otherwise left
        // alone.
        if (_steps.Count > 0 && _steps.Peek().When(modal)) { _steps.Dequeue().Do(modal); return; }
        // A box no step wants is cancelled, and so is any modal once the queue is empty. A dialog
        // that is not the head's match while steps remain stays open, so a later step can answer a
        // box it raises.
        if (box || _steps.Count == 0) modal.DialogResult = DialogResult.Cancel;
    }

    private void Step(Func<Form, bool> when, Action<Form> act) => _steps.Enqueue((when, act));

    /// <summary>
    /// Matches only a message box whose recorded text contains the given words, and then closes it
    /// with the given result.
    /// </summary>
    private void AnswerMessage(string contains, DialogResult result) =>
        Step(f => f.GetType().Name == "MessageBoxForm" && Messages.LastOrDefault()?.Contains(contains) == true, f => f.DialogResult = result);

    /// <summary>
    /// Fills the first text box of the dialog whose title matches, then presses Continue through
    /// Click so any box it raises is answered on a later tick.
    /// </summary>
    private void AnswerPrompt(string title, string text) => Step(f => f.Text == title, f =>
    {
        f.Controls.Find<TextBox>().First().Text = text;
        Click(f, "Continue");
    });

    /// <summary>
    /// The folder browser shows as a DialogForm window whose private owner field holds the
    /// FolderBrowserDialog. Setting SelectedPath there and returning OK stands in for a user's
    /// choice.
    /// </summary>
    private void AnswerFolder(string path) => Step(f => f.GetType().Name == "DialogForm", f =>
    {
        var dialog = (FolderBrowserDialog)f.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(f);
        dialog.SelectedPath = path;
        f.DialogResult = DialogResult.OK;
    });

    // Clicks after the current event, so a modal window the click opens is answered by the timer.
    private static void Click(Control root, string text)
    {
        // Searches the whole control tree and takes the first button with exactly this caption.
        var button = root.Controls.Find<WinForms.Button>().First(b => b.Text == text);
        // A button clicks only while shown, so its tab is brought to the front first.
        for (Control? c = button; c != null; c = c.Parent) if (c is TabPage page) ((TabControl)page.Parent!).SelectedTab = page;
        root.BeginInvoke(new Action(button.PerformClick));
    }

    private void ClickAndWait(Control root, string text, Func<bool> until) { Click(root, text); Until(until); }

    /// <summary>
    /// DoEvents keeps window messages and timer ticks flowing while the test thread waits. The 10
    /// ms sleep spaces out the checks of the condition.
    /// </summary>
    private void Until(Func<bool> condition, int seconds = 60)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            // The timeout lists every recorded message and every open window with its type, title,
            // visibility and modal flag, showing where a job stopped.
            if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException("Waited in vain; messages: " + string.Join(" | ", Messages) + "; open: " + string.Join(" | ", WinForms.Application.OpenForms.Cast<Form>().Select(f => $"{f.GetType().Name}:{f.Text}:{f.Visible}:{f.Modal}")));
            WinForms.Application.DoEvents();
            Thread.Sleep(10);
        }
        // Lets the job finish what follows the awaited condition.
        for (var i = 0; i < 20; i++) { WinForms.Application.DoEvents(); Thread.Sleep(5); }
    }

    /// <summary>
    /// Reads a private instance field of MainForm by name, and throws when no such field exists.
    /// </summary>
    private static T Field<T>(MainForm form, string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form);

    private static void SetField(MainForm form, string name, object value) => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(form, value);

    /// <summary>
    /// Static is included so private static methods can be called too; for those, Invoke ignores
    /// the form argument. The name must not be overloaded, or GetMethod throws
    /// AmbiguousMatchException.
    /// </summary>
    private static object? Call(MainForm form, string name, params object[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)!.Invoke(form, args);

    /// <summary>A profile on the old PC: not registered here, so its user name is its folder name.</summary>
    private string OldProfile(string name)
    {
        var root = Path.Combine(_env.Root, "OldPc", name);
        TestEnvironment.WriteFile(Path.Combine(root, "Documents", "report.txt"), "quarterly report");
        TestEnvironment.WriteFile(Path.Combine(root, "Desktop", "notes.txt"), "notes");
        TestEnvironment.WriteFile(Path.Combine(root, "Desktop", "disc.iso"), new string('x', 4096));
        return root;
    }

    private string Bundle(string oldProfile)
    {
        // No SID is set, so the scan treats the folder as a profile from another machine.
        var inventory = InventoryService.Scan(new ProfileCandidate { DisplayName = Path.GetFileName(oldProfile), ProfilePath = oldProfile });
        // Task.Run keeps the async bundle work off any synchronization context the test thread
        // has, so blocking on Result does not wait on a continuation queued to that same thread.
        return Task.Run(() => MigrationEngine.CreateBundleAsync(inventory, Path.Combine(_env.Root, "Bundles"))).Result;
    }

    /// <summary>
    /// Takes the last space-separated word of each log line and decodes it from Base64 as UTF-16LE
    /// text, the form PowerShell's -EncodedCommand takes. A word that is not Base64 is kept as it
    /// is. With no log file the result is "", which means no command ran.
    /// </summary>
    private string PowerShellCommands() => File.Exists(_env.PowerShellLog)
        ? string.Join("\n", File.ReadAllLines(_env.PowerShellLog).Select(l => l.Split(' ').Last()).Select(b64 => { try { return Encoding.Unicode.GetString(Convert.FromBase64String(b64)); } catch { return b64; } }))
        : "";

    [Fact]
    public void StartListsProfilesShowsClassicTabsAndUnpaidPlan()
    {
        var alice = _env.RegisterProfile("alice");
        _env.UnassignedProfile("olduser");
        _env.StartRelay();
        var form = Open();
        var tabs = form.Controls.Find<TabControl>().Single();
        Assert.Equal(["New PC", "Old PC", "About"], tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
        var picker = Field<ComboBox>(form, "_profilePicker");
        Assert.Contains(picker.Items.Cast<ProfileCandidate>(), p => p.ProfilePath == alice.ProfilePath && p.Assigned);
        Assert.Contains(picker.Items.Cast<ProfileCandidate>(), p => p.ProfilePath.EndsWith("olduser") && !p.Assigned);
        // Both pickers are filled from the same profile list, so their counts must agree.
        Assert.Equal(picker.Items.Count, Field<ComboBox>(form, "_targetProfilePicker").Items.Count);
        // The unpaid plan text is checked in full, middle dot included.
        Assert.Equal("Plan · activate 1 free migration", Field<Label>(form, "_entitlementLabel").Text);
    }

    [Fact]
    public void StartWithoutTheServiceSaysThePlanIsUnavailable()
    {
        // Points the service address at a local port where nothing answers the plan check.
        Environment.SetEnvironmentVariable("ZENLANEX_API", "http://127.0.0.1:9/api/migrate/");
        var form = Open();
        Assert.Equal("Plan · unavailable", Field<Label>(form, "_entitlementLabel").Text);
        Environment.SetEnvironmentVariable("ZENLANEX_API", null);
    }

    [Fact]
    public void PlanDialogRefusesAWrongKeyAndAnEmptyFieldAndSavesNothing()
    {
        _env.StartRelay();
        var form = Open();
        // The Plan dialog stays open through all three attempts. Each attempt sets its field and
        // presses a button, and the step after it answers the refusal box that press raises. Only
        // then can the next step match the dialog again.
        Step(f => f.Text.Contains("Plan / license"), f => { f.Controls.Find<TextBox>().First().Text = "WRONG-KEY-1234"; Click(f, "Activate license key"); });
        AnswerMessage("did not accept", DialogResult.OK);
        Step(f => f.Text.Contains("Plan / license"), f => { f.Controls.Find<TextBox>().First().Text = "  "; Click(f, "Activate license key"); });
        AnswerMessage("Enter the license key", DialogResult.OK);
        Step(f => f.Text.Contains("Plan / license"), f => { f.Controls.Find<TextBox>().ElementAt(1).Text = "not-an-email"; Click(f, "Register free migration"); });
        AnswerMessage("valid email", DialogResult.OK);
        Step(f => f.Text.Contains("Plan / license"), f => Click(f, "Close"));
        // Waiting for an empty queue means every refusal was seen and the dialog was closed.
        ClickAndWait(form, "Plan / license", () => _steps.Count == 0);
        // None of the refused keys or addresses may be stored, in the licence store or in the
        // form.
        Assert.Null(LicenseStore.Load());
        Assert.Equal("", Field<string>(form, "_licenseKey"));
    }

    [Fact]
    public void InstallCopiesTheProgramAssemblyNotTheRuntimeAndTheCopyStarts()
    {
        _env.RegisterProfile("alice");
        var form = Open();
        // The compared bytes are those of the assembly the test loaded MainForm from. The copy
        // sits under the redirected data folder, so it never reaches the real user folder.
        ClickAndWait(form, "Install for this user", () => Messages.Any(m => m.StartsWith("Installed")));
        var installed = Path.Combine(_env.Root, "AppData", "Melnerix", "ZenlaNex", "ZenlaNex.exe");
        Assert.Equal(File.ReadAllBytes(typeof(MainForm).Assembly.Location), File.ReadAllBytes(installed));
        Assert.StartsWith("Installed for ", Field<Label>(form, "_buildLabel").Text);
        // Mono has no Start-menu folder, so the launcher lands in the working folder.
        File.Delete("ZenlaNex.cmd");

        // The installed copy runs on its own, from its own folder.
        var result = Path.Combine(_env.Root, "profiles.json");
        using var run = Process.Start(new ProcessStartInfo("mono", $"\"{installed}\" --list-profiles \"{result}\"") { UseShellExecute = false, RedirectStandardError = true })!;
        // Standard error is read to the end before WaitForExit, so a full pipe cannot stall the
        // child. Any error text becomes the failure message.
        var errors = run.StandardError.ReadToEnd();
        run.WaitForExit();
        Assert.True(run.ExitCode == 0, errors);
        Assert.Contains("alice", File.ReadAllText(result));
    }

    [Fact]
    public void CreateMigrationStopsAtTheLicenceCheckWithoutASession()
    {
        _env.StartRelay();
        var form = Open();
        // Without a licence, Create migration opens the Plan dialog; it is closed and no pairing
        // code is created.
        Step(f => f.Text.Contains("Plan / license"), f => Click(f, "Close"));
        ClickAndWait(form, "Create migration", () => _steps.Count == 0);
        Assert.Equal("", Field<string>(form, "_destinationCode"));
        Assert.Equal("Not created", Field<Label>(form, "_destCode").Text);
    }

    [Fact]
    public void ExtraFoldersAreAddedOnceAndCleared()
    {
        var form = Open();
        var extra = Directory.CreateDirectory(Path.Combine(_env.Root, "Projects")).FullName;
        // The same folder is chosen twice, and the label must still count it once.
        AnswerFolder(extra);
        ClickAndWait(form, "Add extra folder", () => _steps.Count == 0);
        AnswerFolder(extra);
        ClickAndWait(form, "Add extra folder", () => _steps.Count == 0);
        Assert.Equal("1 extra folder: " + extra, Field<Label>(form, "_extraFoldersLabel").Text);
        ClickAndWait(form, "Clear extra folders", () => Field<List<string>>(form, "_additionalFolders").Count == 0);
        Assert.Equal("No extra folders selected.", Field<Label>(form, "_extraFoldersLabel").Text);
    }

    [Fact]
    public void ExclusionsRefuseTraversalAndPathsThenClear()
    {
        var form = Open();
        // A path that climbs out of the profile is refused with a message. Slashes at the start
        // and end are then trimmed and turned into a backslash path, as the label shows.
        AnswerPrompt("Exclude profile folder", @"..\Secrets");
        ClickAndWait(form, "Exclude profile folder…", () => Messages.Any(m => m.StartsWith("Use a relative profile path")));
        AnswerPrompt("Exclude profile folder", "/Documents/Archive/");
        ClickAndWait(form, "Exclude profile folder…", () => _steps.Count == 0);
        // A file pattern that contains a folder part is refused; a bare pattern is accepted.
        AnswerPrompt("Exclude file pattern", @"Videos\*.iso");
        ClickAndWait(form, "Exclude file pattern…", () => Messages.Any(m => m.StartsWith("File exclusions must be")));
        AnswerPrompt("Exclude file pattern", "*.iso");
        ClickAndWait(form, "Exclude file pattern…", () => _steps.Count == 0);
        Assert.Equal(@"folders: Documents\Archive  |  files: *.iso", Field<Label>(form, "_exclusionsLabel").Text);
        ClickAndWait(form, "Clear exclusions", () => Field<Label>(form, "_exclusionsLabel").Text == "No exclusions configured.");
        Assert.Empty(Field<List<string>>(form, "_excludedFilePatterns"));
    }

    [Fact]
    public void ScanFillsInventoryWithRealCountsHonouringExclusions()
    {
        var alice = _env.RegisterProfile("alice");
        TestEnvironment.WriteFile(Path.Combine(alice.ProfilePath, "Documents", "a.txt"), "12345");
        TestEnvironment.WriteFile(Path.Combine(alice.ProfilePath, "Desktop", "b.txt"), "123");
        TestEnvironment.WriteFile(Path.Combine(alice.ProfilePath, "Desktop", "big.iso"), "0123456789");
        var form = Open();
        // Selection and exclusion are set directly in private state, skipping the prompts. Worked
        // numbers: a.txt (5 bytes) and b.txt (3 bytes) give 2 files and 8 B, while big.iso is left
        // out by *.iso.
        Field<ComboBox>(form, "_profilePicker").SelectedItem = Field<ComboBox>(form, "_profilePicker").Items.Cast<ProfileCandidate>().Single(p => p.Sid == alice.Sid);
        Field<List<string>>(form, "_excludedFilePatterns").Add("*.iso");
        ClickAndWait(form, "1 · Scan selected profile", () => Field<TextBox>(form, "_inventoryBox").Text.Length > 0);
        var text = Field<TextBox>(form, "_inventoryBox").Text;
        Assert.Contains("Folders (2) · 2 files · 8 B", text);
        Assert.Contains("Excluded files: *.iso", text);
        Assert.Equal(2, Field<MachineInventory>(form, "_inventory").Folders.Sum(f => f.Files));
        Assert.StartsWith("Scan complete · 2 files · 8 B", Field<Label>(form, "_sourceStatus").Text);
    }

    [Fact]
    public void ABundleAfterClearingOrChoosingAnotherProfilePacksWhatIsNowChosen()
    {
        var alice = _env.RegisterProfile("alice");
        TestEnvironment.WriteFile(Path.Combine(alice.ProfilePath, "Documents", "a.txt"), "alice data");
        TestEnvironment.WriteFile(Path.Combine(alice.ProfilePath, "Desktop", "disc.iso"), "iso");
        var bob = _env.RegisterProfile("bob");
        TestEnvironment.WriteFile(Path.Combine(bob.ProfilePath, "Documents", "b.txt"), "bob data");
        var extra = Path.GetDirectoryName(TestEnvironment.WriteFile(Path.Combine(_env.Root, "Projects", "plan.md"), "plan"))!;
        var form = Open();
        var picker = Field<ComboBox>(form, "_profilePicker");
        picker.SelectedItem = picker.Items.Cast<ProfileCandidate>().Single(p => p.Sid == alice.Sid);
        Field<List<string>>(form, "_additionalFolders").Add(extra);
        Field<List<string>>(form, "_excludedFilePatterns").Add("*.iso");
        // The first scan includes the extra folder and the *.iso exclusion. Each later bundle
        // checks that the change made after that scan is honoured.
        ClickAndWait(form, "1 · Scan selected profile", () => Field<MachineInventory>(form, "_inventory") != null);

        string BundleAfter(string step, Action change)
        {
            change();
            var output = Directory.CreateDirectory(Path.Combine(_env.Root, step)).FullName;
            AnswerFolder(output);
            // Only messages that arrive after this count, so an earlier "bundle created" message
            // cannot end the wait.
            var before = Messages.Count;
            ClickAndWait(form, "3 · Create local / network bundle", () => Messages.Skip(before).Any(m => m.StartsWith("Migration bundle created")));
            // Each step gets its own output folder, so it must hold exactly one bundle.
            return Directory.GetDirectories(output, "Sysazo-Migration-*").Single();
        }

        var bundle = BundleAfter("NoExtra", () => ClickAndWait(form, "Clear extra folders", () => Field<List<string>>(form, "_additionalFolders").Count == 0));
        Assert.False(Directory.Exists(Path.Combine(bundle, "Additional")));
        bundle = BundleAfter("NoExclusions", () => ClickAndWait(form, "Clear exclusions", () => Field<List<string>>(form, "_excludedFilePatterns").Count == 0));
        Assert.True(File.Exists(Path.Combine(bundle, "UserData", "Desktop", "disc.iso")));
        // Changing the selected profile alone, without a new scan, must make the next bundle pack
        // that profile.
        bundle = BundleAfter("Bob", () => picker.SelectedItem = picker.Items.Cast<ProfileCandidate>().Single(p => p.Sid == bob.Sid));
        Assert.Equal(bob.ProfilePath, InventoryService.LoadManifest(bundle).Profile);
        Assert.Equal("bob data", File.ReadAllText(Path.Combine(bundle, "UserData", "Documents", "b.txt")));
    }

    [Fact]
    public void RestoreLocalBundleStopsAtTheEntitlementCheckWhileUnpaid()
    {
        var relay = _env.StartRelay();
        var bundle = Bundle(OldProfile("dave"));
        var dave = _env.RegisterProfile("dave");
        var form = Open();
        AnswerFolder(Path.GetDirectoryName(bundle)!);
        // Only the folder containing the bundle is chosen in the browser.
        ClickAndWait(form, "Restore local migration bundle", () => Messages.Any(m => m.Contains("allowance is exhausted")));
        Assert.False(File.Exists(Path.Combine(dave.ProfilePath, "Documents", "report.txt")));
        // The refusal must leave the relay with nothing reserved or used.
        Assert.Equal(0, relay.Reserved(InstallIdentity.GetId()) + relay.Used(InstallIdentity.GetId()));
        // The profile registered under the old folder's name is still preselected as the target.
        Assert.Equal(dave.ProfilePath, (Field<ComboBox>(form, "_targetProfilePicker").SelectedItem as ProfileCandidate)?.ProfilePath);
    }

    [Fact]
    public void RestoreRefusesAnUnapprovedAccountRemap()
    {
        _env.StartRelay();
        var bundle = Bundle(OldProfile("erin"));
        var other = _env.RegisterProfile("frank");
        var form = Open();
        // The received bundle and a target account of another name are set through private
        // methods, skipping the transfer.
        Call(form, "LoadReceivedBundle", bundle);
        Call(form, "SelectTargetProfile", other);
        // The mismatch question is answered No, so no remap approval may be stored and no file
        // copied.
        AnswerMessage("does not match", DialogResult.No);
        ClickAndWait(form, "Restore received package", () => _steps.Count == 0);
        Assert.Equal("", Field<string>(form, "_approvedAccountRemapProfile"));
        Assert.False(File.Exists(Path.Combine(other.ProfilePath, "Documents", "report.txt")));
    }

    [Fact]
    public void RefreshDestinationProfilesListsAProfileCreatedLater()
    {
        var form = Open();
        var later = _env.RegisterProfile("later");
        // The refresh must list a profile created after the window opened.
        ClickAndWait(form, "Refresh destination profiles", () => Field<ComboBox>(form, "_targetProfilePicker").Items.Cast<ProfileCandidate>().Any(p => p.Sid == later.Sid));
    }

    [Fact]
    public void VerifyUserHandoffAndMappedDrivesReportOnTheReceivedBundle()
    {
        var bundle = Bundle(OldProfile("gina"));
        _env.RegisterProfile("gina");
        var form = Open();
        Call(form, "LoadReceivedBundle", bundle);
        // Either outcome of the checks counts, since only the reporting is tested. The handoff
        // label must have left its unchecked text.
        ClickAndWait(form, "Verify user handoff", () => Messages.Any(m => m.Contains("handoff") || m.Contains("sign")));
        Assert.DoesNotContain("not been checked", Field<Label>(form, "_handoffStatus").Text);
        ClickAndWait(form, "Verify / reconnect mapped drives", () => Messages.Any(m => m.Contains("Mapped drives") || m.Contains("Mapped-drive")));
        Assert.StartsWith("MAPPED DRIVES · ", Field<Label>(form, "_networkHandoffStatus").Text);
    }

    [Fact]
    public void CreateLocalUserRunsTheAccountStepForTheSourceUser()
    {
        var form = Open();
        // The prompt takes the source user's name, and the confirmation is answered Yes. The
        // logged PowerShell command must carry that name.
        Call(form, "LoadReceivedBundle", Bundle(OldProfile("hank")));
        AnswerPrompt("Create local Windows user", "hank");
        AnswerMessage("Create local user hank", DialogResult.Yes);
        ClickAndWait(form, "Create local user + profile…", () => Messages.Any(m => m.StartsWith("Local user and Windows profile were created")));
        Assert.Contains("$name='hank'", PowerShellCommands());
    }

    [Fact]
    public void RenamePcUsesTheSourceComputerName()
    {
        var form = Open();
        var manifest = new MachineInventory { Computer = "OLD-PC-7", Profile = "/x/ivy" };
        // A manifest with only a computer name is enough for the rename to offer that name.
        SetField(form, "_lastRestoreManifest", manifest);
        AnswerMessage("to OLD-PC-7?", DialogResult.Yes);
        ClickAndWait(form, "Rename PC to source name", () => Messages.Any(m => m.StartsWith("Rename command completed")));
        Assert.Contains("Rename-Computer -NewName 'OLD-PC-7'", PowerShellCommands());
    }

    [Fact]
    public void JoinDomainRefusesAnInvalidNameAndJoinsAValidOne()
    {
        var form = Open();
        // Both the prompt and the confirmation are queued for the invalid name, and the test waits
        // for the refusal. The empty command log shows that no command ran.
        AnswerPrompt("Join Active Directory domain", "bad domain!");
        AnswerMessage("Join this PC to bad domain!?", DialogResult.Yes);
        ClickAndWait(form, "Join Active Directory domain…", () => Messages.Any(m => m.Contains("valid Active Directory DNS domain")));
        Assert.Equal("", PowerShellCommands());
        AnswerPrompt("Join Active Directory domain", "corp.example.com");
        AnswerMessage("Join this PC to corp.example.com?", DialogResult.Yes);
        ClickAndWait(form, "Join Active Directory domain…", () => Messages.Any(m => m.StartsWith("Domain join command completed")));
        Assert.Contains("Add-Computer -DomainName 'corp.example.com'", PowerShellCommands());
    }

    [Fact]
    public void AboutOpensTheProductPage()
    {
        var form = Open();
        // Opening the page is expected to go through xdg-open, and the environment's browser log
        // records the call.
        ClickAndWait(form, "Open product page", () => File.Exists(_env.BrowserLog));
        Assert.EndsWith("xdg-open https://melnerix.ai/products/zenlanex/", File.ReadAllText(_env.BrowserLog).Trim());
    }

    [Fact]
    public void PairSendReceiveAndRestoreMoveABundleBetweenTwoWindows()
    {
        var relay = _env.StartRelay();
        relay.GrantAllowance(InstallIdentity.GetId(), 1);
        var old = OldProfile("jane");
        var jane = _env.RegisterProfile("jane");
        // Both windows run in one process: the first stands as the new PC and the second as the
        // old one.
        var destination = Open();
        var source = Open();
        ClickAndWait(destination, "Create migration", () => Field<string>(destination, "_destinationCode").Length > 0);
        var code = Field<string>(destination, "_destinationCode");
        Assert.Equal(code, Field<Label>(destination, "_destCode").Text);
        var state = "";
        ((Task)Call(destination, "PushVisualStateAsync", new Action<string>(s => state = s))!).Wait();
        Assert.Contains($"\"destCode\":\"{code}\"", state);

        // The old profile folder is set as the offline source, and the code is typed in lower
        // case, so the pairing must accept it regardless of case.
        SetField(source, "_visualOfflineSourcePath", old);
        Field<TextBox>(source, "_sourceCode").Text = code.ToLowerInvariant();
        ClickAndWait(source, "2 · Pair source PC", () => Field<WinForms.Button>(source, "_sendRemoteButton").Enabled);
        ClickAndWait(source, "Send encrypted remote migration", () => Field<ProgressBar>(source, "_sourceProgress").Value == 100);

        ClickAndWait(destination, "Refresh transfer status", () => Field<WinForms.Button>(destination, "_receiveRemoteButton").Enabled);
        ClickAndWait(destination, "Receive encrypted remote migration", () => Field<WinForms.Button>(destination, "_restoreReceivedButton").Visible);
        // The profile registered under the source folder's name is preselected, and the picker
        // stays enabled for a change.
        Assert.Equal(jane.ProfilePath, (Field<ComboBox>(destination, "_targetProfilePicker").SelectedItem as ProfileCandidate)?.ProfilePath);
        Assert.True(Field<ComboBox>(destination, "_targetProfilePicker").Enabled);

        ClickAndWait(destination, "Restore received package", () => Messages.Any(m => m.ToLowerInvariant().Contains("restore completed")));
        Assert.Equal("quarterly report", File.ReadAllText(Path.Combine(jane.ProfilePath, "Documents", "report.txt")));
        // A completed restore uses one allowance, clears the active quota job and fills the
        // progress bar.
        Assert.Equal(1, relay.Used(InstallIdentity.GetId()));
        Assert.Equal("", Field<string>(destination, "_activeQuotaJobId"));
        Assert.Equal(100, Field<ProgressBar>(destination, "_destProgress").Value);
    }
}

/// <summary>
/// Walks a control tree depth first, yielding each parent before its children and matches at every
/// depth. Being lazy, First stops the walk at the first hit.
/// </summary>
internal static class ControlSearch
{
    public static IEnumerable<T> Find<T>(this Control.ControlCollection controls) where T : Control
    {
        foreach (Control c in controls)
        {
            if (c is T hit) yield return hit;
            foreach (var inner in c.Controls.Find<T>()) yield return inner;
        }
    }
}
