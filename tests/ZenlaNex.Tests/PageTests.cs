/*
 * Drives a real MainForm through the JSON messages its HTML page would post, then reads back the
 * state JSON the form would push, so the names both sides use are checked together. Each test runs
 * inside OnUi, which installs a WinForms synchronization context, builds a Window and pumps
 * messages until the test's async body finishes or 60 seconds pass. Window reaches the form's
 * private message handler, state pusher and fields by reflection. A 50 ms timer answers every
 * modal dialog that opens, so a run never waits for input. XDG_DATA_HOME points into the
 * TestEnvironment root for the life of each test instance and is put back on Dispose.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;

namespace ZenlaNex.Tests;

/// <summary>
/// The HTML page's jobs. The WebView2 runtime cannot start here, so each test plays the page's
/// part: it hands the window's message handler the JSON the page posts and reads the state the
/// window posts back, on a real MainForm running its own message loop.
/// </summary>
public sealed class PageTests : IDisposable
{
    /// <summary>
    /// Each test gets its own instance, and so its own environment, because xUnit builds the class
    /// once per test.
    /// </summary>
    private readonly TestEnvironment _env = new();
    /// <summary>
    /// Read before the constructor overwrites it, so Dispose can put it back; null here means it
    /// was unset, and setting null unsets it again.
    /// </summary>
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    // Templates and reports are kept under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
    public PageTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_env.Root, "data"));

    public void Dispose()
    {
        // Restored before the environment is disposed, so later tests never see a data folder
        // inside this test's root.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        _env.Dispose();
    }

    /// <summary>
    /// The window and its dialogs: every modal form that opens is recorded by its text and answered
    /// by Answer (default: the first of Yes / OK / Continue), as a person would.
    /// </summary>
    private sealed class Window
    {
        /// <summary>
        /// Built when Window is, which OnUi does after installing the synchronization context, so
        /// the form belongs to the test thread.
        /// </summary>
        public MainForm Form { get; } = new();
        /// <summary>
        /// Each entry is the dialog's title, a colon and a space, then its text.
        /// </summary>
        public List<string> Dialogs { get; } = [];
        /// <summary>
        /// Called once per dialog in place of the default buttons; it must close the dialog itself,
        /// because a tagged dialog is never visited again.
        /// </summary>
        public Action<Form>? Answer { get; set; }
        /// <summary>
        /// A WinForms timer ticks through the message loop, so it fires while OnUi calls DoEvents
        /// or while a modal dialog runs its own loop, and that is how it reaches dialogs that block
        /// the awaiting handler.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };

        public Window()
        {
            _timer.Tick += (_, _) =>
            {
                // ToList takes a snapshot because answering closes forms and changes
                // Application.OpenForms while the loop runs.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != Form && f.Visible && f.Tag as string != "answered").ToList())
                {
                    // Tagged before answering: an answer can open a nested modal loop, for example
                    // a message box met in Choose, and a tick inside it would otherwise answer the
                    // same dialog twice.
                    dialog.Tag = "answered";
                    // A message box draws its text itself; other dialogs show it in their controls.
                    var text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) as string;
                    // Without that private field, the text of every nested control is joined depth
                    // first.
                    Dialogs.Add(dialog.Text + ": " + (text ?? string.Join(" ", Controls(dialog).Select(c => c.Text))));
                    // The mnemonic forms with '&' match buttons whose Text keeps the access-key
                    // marker; when no button matches, Click closes the dialog.
                    if (Answer != null) Answer(dialog); else Click(dialog, "Yes", "&Yes", "OK", "&OK", "Continue");
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// The timer is disposed first, so no tick can touch the form after it is disposed.
        /// </summary>
        public void Close()
        {
            _timer.Dispose();
            Form.Dispose();
        }

        /// <summary>
        /// Walks the tree in pre-order: each control comes before its own children, at any depth.
        /// </summary>
        public static IEnumerable<Control> Controls(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        public static void Click(Form dialog, params string[] texts)
        {
            // Takes the first button whose Text equals any given string exactly.
            var button = Controls(dialog).OfType<Button>().FirstOrDefault(b => texts.Contains(b.Text));
            if (button != null) button.PerformClick(); else dialog.Close();
        }

        /// <summary>
        /// Answers a folder or file dialog with a path, through its own OK / Open button. A file
        /// dialog is first taken to the file's folder, as a person would type it: Mono opens it in
        /// the folder it remembers, and one that is gone stops the Open button with a message.
        /// </summary>
        public static void Choose(Form dialog, string path)
        {
            // The dialog form's private owner field holds the component it was shown for, or null
            // if there is none.
            var owner = dialog.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog);
            // A message box met on the way is recorded and answered, so no run waits for a person.
            if (owner is not FileDialog) { if (owner is FolderBrowserDialog folder) folder.SelectedPath = path; Click(dialog, "OK"); return; }
            // Two passes: entering the folder and pressing Open moves the dialog there, then the
            // full path is accepted as the chosen file.
            foreach (var text in new[] { Path.GetDirectoryName(path)!, path })
            {
                Field<ComboBox>(owner, "fileNameComboBox").Text = text;
                Field<Button>(owner, "openSaveButton").PerformClick();
            }
        }

        /// <summary>
        /// Reads private fields declared on FileDialog itself, so it works for any subclass; a
        /// missing field throws a NullReferenceException instead of passing unnoticed.
        /// </summary>
        private static T Field<T>(object owner, string name) => (T)typeof(FileDialog).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

        /// <summary>
        /// The index is the profile's position in _profilePicker, or -1 if it is absent, and the
        /// source and target actions both take positions from that one list.
        /// </summary>
        public Task Select(string picker, string path) => Post($"{{\"action\":\"{picker}\",\"index\":{ProfileIndex(path)}}}");

        /// <summary>Posts a message as the page does: JSON.stringify({action,...}) handed over by WebView2.</summary>
        public Task Post(string message) => (Task)Invoke("HandleVisualMessageAsync", JsonSerializer.Serialize(message))!;

        /// <summary>
        /// The action name goes into the JSON unescaped, so it must hold no quote or backslash.
        /// </summary>
        public Task Action(string action) => Post($"{{\"action\":\"{action}\"}}");

        /// <summary>The state the window posts to the page.</summary>
        public JsonElement State()
        {
            // Wait blocks the test thread, which is also the UI thread: if the push awaited work
            // that resumes on the UI context, this call would deadlock.
            var json = "";
            ((Task)Invoke("PushVisualStateAsync", new Action<string>(s => json = s))!).Wait();
            return JsonDocument.Parse(json).RootElement;
        }

        /// <summary>
        /// Exceptions thrown before the method's first await come out wrapped in
        /// TargetInvocationException; later ones surface through the returned Task.
        /// </summary>
        public object? Invoke(string method, params object?[] args) => typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, args);
        /// <summary>
        /// The cast needs the field's runtime value to be of type T.
        /// </summary>
        public T Get<T>(string field) => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!;
        public void Set(string field, object? value) => typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Form, value);

        /// <summary>
        /// Returns -1 when no candidate has that path, for example when refreshProfiles has not run
        /// yet.
        /// </summary>
        public int ProfileIndex(string path) => Get<ComboBox>("_profilePicker").Items.Cast<ProfileCandidate>().ToList().FindIndex(p => p.ProfilePath == path);
    }

    /// <summary>
    /// Runs the test on this thread as the window's own: its messages are pumped until the test's
    /// work is done, as MainFormTests does, since WinForms under Mono keeps to one UI thread.
    /// </summary>
    private static void OnUi(Func<Window, Task> body)
    {
        // Saved so the test thread gets back its own context afterwards.
        var previous = SynchronizationContext.Current;
        // With this context, each await in the body resumes by posting to this thread's message
        // queue, which DoEvents below drains.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var window = new Window();
        try
        {
            // The body runs synchronously up to its first await that cannot complete at once, then
            // hands back its task.
            var work = body(window);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (!work.IsCompleted)
            {
                // The cap turns a hang, such as a dialog that was never closed, into a test
                // failure.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "The window did not finish.");
                // DoEvents dispatches queued continuations and timer ticks; the short sleep keeps
                // the loop from spinning a core.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // GetResult rethrows the body's own exception, such as a failed assertion, instead of
            // an AggregateException.
            work.GetAwaiter().GetResult();
        }
        finally
        {
            // Runs on failure as well, so no timer or form outlives the test.
            window.Close();
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    /// <summary>
    /// Writes exactly two files in two user folders; the counts of 2 asserted below come from
    /// these.
    /// </summary>
    private static ProfileCandidate WithFiles(ProfileCandidate profile)
    {
        TestEnvironment.WriteFile(Path.Combine(profile.ProfilePath, "Documents", "report.docx"), "quarterly");
        TestEnvironment.WriteFile(Path.Combine(profile.ProfilePath, "Desktop", "todo.txt"), "todo");
        return profile;
    }

    /// <summary>
    /// Property names of a JSON object, in document order.
    /// </summary>
    private static string[] Keys(JsonElement element) => element.EnumerateObject().Select(p => p.Name).ToArray();

    [Fact]
    public void SelectionsAndOptionsFromThePageArePostedUnderTheNamesThePageReads() => OnUi(async w =>
    {
        var ana = WithFiles(_env.RegisterProfile("ana"));
        var ben = _env.RegisterProfile("ben");
        // Must run before Select: the picker holds only the profiles found at refresh time, and an
        // unknown path gives index -1.
        await w.Action("refreshProfiles");
        await w.Select("selectSource", ana.ProfilePath);
        await w.Action("scan");
        await w.Post("{\"action\":\"setRole\",\"role\":\"source\"}");
        await w.Post("{\"action\":\"setCode\",\"value\":\"AB12CD\"}");
        await w.Select("selectTarget", ben.ProfilePath);
        // Three options are switched on and one off, so both true and false values must reach the
        // state.
        foreach (var option in new[] { "overwriteExisting", "restoreAdditional", "migratePasswords" })
            await w.Post($"{{\"action\":\"setOption\",\"name\":\"{option}\",\"value\":true}}");
        await w.Post("{\"action\":\"setOption\",\"name\":\"restoreSafeHandoff\",\"value\":false}");

        var s = w.State();
        // xUnit's Subset takes the superset first: every listed name must be a key of the state,
        // and extra keys are allowed. Names read later but not listed, such as role, make
        // GetProperty throw if they are missing.
        Assert.Subset(new HashSet<string>(Keys(s)), new HashSet<string>(["destCode", "sourceProfiles", "selectedSource", "targetProfiles", "selectedTarget", "targetOverride",
            "sourceUserFromPackage", "destinationMatchesSource", "templates", "selectedTemplate", "inventory", "inventoryText", "handoffStatus", "networkStatus", "build",
            "selectedSourceUsername", "destStatus", "destProgress", "sendRemoteEnabled", "receiveRemoteEnabled", "restoreReceivedEnabled", "overwriteExisting",
            "readiness", "dataVerification", "printers", "lastReportPath", "passwordExports", "busyAction"]));
        Assert.Subset(new HashSet<string>(Keys(s.GetProperty("inventory"))), new HashSet<string>(["computer", "profile", "files", "bytesText", "apps", "drives"]));
        Assert.Subset(new HashSet<string>(Keys(s.GetProperty("readiness"))), new HashSet<string>(["status", "summary", "files", "bytesText", "autoApps", "reviewApps", "printers", "localMinutes", "remoteMinutes", "findings", "applications"]));
        Assert.Subset(new HashSet<string>(Keys(s.GetProperty("printers"))), new HashSet<string>(["total", "automatic", "manual", "restoreStatus", "ready", "needsAction"]));
        Assert.Subset(new HashSet<string>(Keys(s.GetProperty("dataVerification"))), new HashSet<string>(["status", "score"]));
        Assert.Contains(s.GetProperty("templates").EnumerateArray(), t => t.GetProperty("name").GetString() == "Recommended");
        // selectedSource indexes sourceProfiles, and the entry's label contains the user name.
        Assert.Contains("ana", s.GetProperty("sourceProfiles")[s.GetProperty("selectedSource").GetInt32()].GetProperty("label").GetString());
        Assert.Contains("ben", s.GetProperty("targetProfiles")[s.GetProperty("selectedTarget").GetInt32()].GetProperty("label").GetString());
        Assert.Equal(ana.ProfilePath, s.GetProperty("inventory").GetProperty("profile").GetString());
        Assert.Equal(2, s.GetProperty("inventory").GetProperty("files").GetInt64());
        Assert.Equal("ana", s.GetProperty("selectedSourceUsername").GetString());
        Assert.Equal("source", s.GetProperty("role").GetString());
        Assert.Equal("AB12CD", s.GetProperty("sourceCode").GetString());
        // A target picked through the page counts as an override of the automatic choice.
        Assert.True(s.GetProperty("targetOverride").GetBoolean());
        Assert.True(s.GetProperty("overwriteExisting").GetBoolean() && s.GetProperty("restoreAdditional").GetBoolean() && s.GetProperty("migratePasswords").GetBoolean());
        Assert.False(s.GetProperty("restoreSafeHandoff").GetBoolean());
        // Empty once each awaited action has finished.
        Assert.Equal("", s.GetProperty("busyAction").GetString());
        // No migration is created yet, so the page starts the new PC at creating one.
        Assert.Equal("", s.GetProperty("destCode").GetString());

        // Automatic again: the page shows the automatic choice while the index stays.
        await w.Post("{\"action\":\"clearTarget\"}");
        Assert.False(w.State().GetProperty("targetOverride").GetBoolean());
    });

    /// <summary>A registered profile with files, scanned as the source through the page.</summary>
    private async Task<ProfileCandidate> ScannedSource(Window w, string name)
    {
        // Refresh, select, then scan: each step needs the one before it, and callers get the
        // profile back to build paths inside it.
        var profile = WithFiles(_env.RegisterProfile(name));
        await w.Action("refreshProfiles");
        await w.Select("selectSource", profile.ProfilePath);
        await w.Action("scan");
        return profile;
    }

    [Fact]
    public void ReadinessScansFirstAndIsBlockedWhenTheDataDoesNotFitOrTheProfileHasNoUserFolders() => OnUi(async w =>
    {
        var ana = WithFiles(_env.RegisterProfile("ana"));
        var empty = _env.RegisterProfile("empty");
        await w.Action("refreshProfiles");
        await w.Select("selectSource", ana.ProfilePath);
        // No scan was asked for, so the two files counted below show that readiness ran one
        // itself.
        await w.Action("readiness");
        var r = w.State().GetProperty("readiness");
        Assert.Equal("ready", r.GetProperty("status").GetString());
        Assert.Equal(2, r.GetProperty("files").GetInt64());
        Assert.StartsWith("2 files", r.GetProperty("summary").GetString());

        // A sparse file larger than any disk here: the chosen destination cannot hold the data.
        using (var huge = File.Create(Path.Combine(ana.ProfilePath, "Documents", "disk.vhdx"))) huge.SetLength(15L << 40);
        // With a destination now chosen, the rescan weighs disk.vhdx's length of 15 TiB (15 × 2^40
        // bytes) against the free space there.
        await w.Post($"{{\"action\":\"selectTarget\",\"index\":{w.ProfileIndex(empty.ProfilePath)}}}");
        await w.Action("scan");
        r = w.State().GetProperty("readiness");
        Assert.Equal("blocked", r.GetProperty("status").GetString());
        Assert.StartsWith("The destination drive has", r.GetProperty("summary").GetString());

        // The empty profile has no Documents or Desktop files, which blocks readiness even before
        // space is weighed.
        await w.Select("selectSource", empty.ProfilePath);
        await w.Action("scan");
        await w.Action("readiness");
        r = w.State().GetProperty("readiness");
        Assert.Equal("blocked", r.GetProperty("status").GetString());
        Assert.Contains("No user folders", r.GetProperty("summary").GetString());

        // An inventory set directly, pointing at a folder the test never creates.
        w.Set("_inventory", new MachineInventory { Profile = Path.Combine(_env.Root, "missing"), ProfileAssigned = true });
        await w.Action("readiness");
        Assert.StartsWith("The source profile folder was not found", w.State().GetProperty("readiness").GetProperty("summary").GetString());
    });

    [Fact]
    public void ReadinessAfterClearingOrChoosingAnotherSourceScansWhatIsNowChosen() => OnUi(async w =>
    {
        var ben = _env.RegisterProfile("ben");
        // ben holds one file, so the last check expects a count of 1.
        TestEnvironment.WriteFile(Path.Combine(ben.ProfilePath, "Documents", "b.txt"), "ben");
        // WriteFile returns the written path; its Projects folder becomes an extra folder, adding
        // plan.md to later scans.
        w.Get<List<string>>("_additionalFolders").Add(Path.GetDirectoryName(TestEnvironment.WriteFile(Path.Combine(_env.Root, "Projects", "plan.md"), "plan"))!);
        w.Get<List<string>>("_excludedFilePatterns").Add("*.tmp");
        var ana = await ScannedSource(w, "ana");
        // Written after the first scan, so only the rescan finds it, and the *.tmp pattern keeps
        // it out.
        TestEnvironment.WriteFile(Path.Combine(ana.ProfilePath, "Documents", "draft.tmp"), "draft");
        await w.Action("scan");
        long Files() => w.State().GetProperty("readiness").GetProperty("files").GetInt64();
        Assert.Equal(3, Files());

        // The order matters: clearExtra drops plan.md (3 → 2), then clearExclusions lets draft.tmp
        // in (2 → 3).
        foreach (var (action, files) in new[] { ("clearExtra", 2), ("clearExclusions", 3) })
        {
            await w.Action(action);
            await w.Action("readiness");
            Assert.Equal(files, Files());
        }
        // Choosing another source makes readiness rescan: ben's single file, and its path as the
        // inventory profile.
        await w.Select("selectSource", ben.ProfilePath);
        await w.Action("readiness");
        Assert.Equal((1, ben.ProfilePath), (Files(), w.State().GetProperty("inventory").GetProperty("profile").GetString()));
    });

    [Fact]
    public void VerifyDataPassesAfterARestoreAndNeedsACheckOnceAFileIsGone() => OnUi(async w =>
    {
        var ana = WithFiles(_env.RegisterProfile("ana"));
        var target = _env.RegisterProfile("ana.new");
        // A file the new PC already had: merge keeps it beside the moved ones.
        TestEnvironment.WriteFile(Path.Combine(target.ProfilePath, "Documents", "already-here.txt"), "x");
        // The bundle is made and restored through the engine directly; only verification runs
        // through the page.
        var bundle = await MigrationEngine.CreateBundleAsync(InventoryService.Scan(ana), Path.Combine(_env.Root, "out"));
        await MigrationEngine.RestoreCoreFoldersAsync(bundle, restoreSafeHandoff: false, targetProfile: target.ProfilePath);
        // verifyData compares the target against this manifest.
        w.Set("_lastRestoreManifest", InventoryService.LoadManifest(bundle));
        await w.Action("refreshProfiles");
        await w.Select("selectTarget", target.ProfilePath);

        await w.Action("verifyData");
        var v = w.State().GetProperty("dataVerification");
        // Every folder checks out, so the score is 100.
        Assert.Equal(("verified", 100), (v.GetProperty("status").GetString(), v.GetProperty("score").GetInt32()));

        // Documents lost its moved file; the file it already had keeps the count: half the folders pass.
        File.Delete(Path.Combine(target.ProfilePath, "Documents", "report.docx"));
        await w.Action("verifyData");
        v = w.State().GetProperty("dataVerification");
        Assert.Equal(("check_needed", 50), (v.GetProperty("status").GetString(), v.GetProperty("score").GetInt32()));
    });

    [Fact]
    public void ExportReportWritesTheMigrationValuesHtmlEncoded() => OnUi(async w =>
    {
        // A profile name with each character the report has to encode: apostrophe, ampersand and
        // both angle brackets.
        var profile = await ScannedSource(w, "O'Brien & <Co>");
        await w.Action("exportReport");
        var path = w.State().GetProperty("lastReportPath").GetString()!;
        Assert.StartsWith(_env.Root, path);
        var html = File.ReadAllText(path);
        // The encoded path must appear, while the raw name below must not.
        Assert.Contains(TestEnvironmentHtml(profile.ProfilePath), html);
        Assert.DoesNotContain("O'Brien & <Co>", html);
        Assert.Contains("<th>Files</th><td>2</td>", html);
        Assert.Contains("<th>Readiness</th><td>ready", html);
    });

    /// <summary>
    /// '&amp;' is replaced first so the entities added after it are not encoded again: "&lt;&amp;"
    /// gives "&amp;lt;&amp;amp;", whereas replacing '&lt;' first would give
    /// "&amp;amp;lt;&amp;amp;".
    /// </summary>
    private static string TestEnvironmentHtml(string text) => text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&#39;");

    [Fact]
    public void TemplatesAreAppliedAndSavedWhileTheActionShowsAsBusy() => OnUi(async w =>
    {
        var ana = await ScannedSource(w, "ana");
        // Written after the first scan, so only the rescan below sees it.
        TestEnvironment.WriteFile(Path.Combine(ana.ProfilePath, "Documents", "draft.tmp"), "draft");
        await w.Action("scan");
        // Readiness follows the exclusions a template sets: Recommended leaves *.tmp behind.
        await w.Post("{\"action\":\"applyTemplate\",\"name\":\"Recommended\"}");
        Assert.Equal(2, w.State().GetProperty("readiness").GetProperty("files").GetInt64());
        await w.Post("{\"action\":\"applyTemplate\",\"name\":\"Files only\"}");
        var s = w.State();
        // This template excludes no *.tmp, so draft.tmp counts: 3.
        Assert.Equal(3, s.GetProperty("readiness").GetProperty("files").GetInt64());
        Assert.Equal("Files only", s.GetProperty("selectedTemplate").GetString());
        // Applying a template also sets these restore options, switching both off here.
        Assert.False(s.GetProperty("restoreSafeHandoff").GetBoolean() || s.GetProperty("restoreAdditional").GetBoolean());

        string? busy = null;
        // Runs while the name dialog is open and the handler is still awaiting it, so the state
        // read here shows the action as busy.
        w.Answer = d =>
        {
            busy = w.State().GetProperty("busyAction").GetString();
            // Single fails if the dialog has more or fewer than one text box; the angle brackets
            // check that the name survives unencoded.
            Window.Controls(d).OfType<TextBox>().Single().Text = "Bench <fast>";
            Window.Click(d, "Continue");
        };
        await w.Action("saveTemplate");
        s = w.State();
        Assert.Equal("saveTemplate", busy);
        Assert.Equal("", s.GetProperty("busyAction").GetString());
        Assert.Equal("Bench <fast>", s.GetProperty("selectedTemplate").GetString());
        Assert.Contains(s.GetProperty("templates").EnumerateArray(), t => t.GetProperty("name").GetString() == "Bench <fast>");
        // The file this test expects inside the data folder that XDG_DATA_HOME points to.
        var saved = Path.Combine(_env.Root, "data", "Melnerix", "ZenlaNex", "migration-templates.json");
        Assert.Contains("Bench", File.ReadAllText(saved));
    });

    [Fact]
    public void PrintersAreCapturedWhenTheSourceIsScannedAndRestoredFromThePlan() => OnUi(async w =>
    {
        var ana = await ScannedSource(w, "ana");
        // The PowerShell log records the scripts run; scanning the source ran the capture script.
        Assert.Contains("capture-printers.ps1", File.ReadAllText(_env.PowerShellLog));
        // The expected plan path writes each space as a backslash and a space, matching how the
        // log records it.
        Assert.Contains(Path.Combine(ana.ProfilePath, "Documents", "Sysazo Migration", "printers.json").Replace(" ", "\\ "), File.ReadAllText(_env.PowerShellLog));

        // The plan the capture script writes, as it arrives in the restored profile on the new PC.
        var ben = _env.RegisterProfile("ben");
        // A plan with three printers of three kinds: shared, TCP/IP and USB.
        TestEnvironment.WriteFile(Path.Combine(ben.ProfilePath, "Documents", "Sysazo Migration", "printers.json"),
            "{\"version\":1,\"sourceComputer\":\"OLD-PC\",\"printers\":[{\"name\":\"Office\",\"kind\":\"shared\",\"serverName\":\"\\\\\\\\print\",\"shareName\":\"Office\"},"
            + "{\"name\":\"Lobby\",\"kind\":\"tcpip\",\"hostAddress\":\"192.0.2.20\",\"driverName\":\"Generic\"},{\"name\":\"Desk\",\"kind\":\"usb\",\"portName\":\"USB001\"}]}");
        await w.Action("refreshProfiles");
        await w.Select("selectTarget", ben.ProfilePath);
        await w.Action("restorePrinters");

        // The stand-in recreates nothing, so the shared and IP printers need a step; the USB one counts as present.
        var p = w.State().GetProperty("printers");
        // Tuple order: total, automatic, manual, restoreStatus, ready, needsAction; two printers
        // still needing action leaves the status at review.
        Assert.Equal((3, 2, 1, "review", 1, 2), (p.GetProperty("total").GetInt32(), p.GetProperty("automatic").GetInt32(), p.GetProperty("manual").GetInt32(),
            p.GetProperty("restoreStatus").GetString(), p.GetProperty("ready").GetInt32(), p.GetProperty("needsAction").GetInt32()));
        // Restoring the TCP/IP printer ran the script in its tcpip mode.
        Assert.Contains("-Mode tcpip", File.ReadAllText(_env.PowerShellLog));
    });

    [Fact]
    public void AnOfflineProfileIsChosenAndScannedInsteadOfALiveOne() => OnUi(async w =>
    {
        // A profile laid out as Users\name on another drive, registered nowhere, so it is not in
        // the picker.
        var old = Path.Combine(_env.Root, "OldDrive", "Users", "carol");
        TestEnvironment.WriteFile(Path.Combine(old, "Documents", "letter.txt"), "dear");
        // Choose fills the folder browser with this path and clicks OK.
        w.Answer = d => Window.Choose(d, old);
        await w.Action("chooseOfflineProfile");
        var s = w.State();
        Assert.Equal(old, s.GetProperty("inventory").GetProperty("profile").GetString());
        // letter.txt is the only file.
        Assert.Equal(1, s.GetProperty("readiness").GetProperty("files").GetInt64());
        // The old drive's printers are not this PC's, so scanning it captures none.
        await w.Action("scan");
        // The rescan keeps the offline profile instead of falling back to the picker's selection.
        Assert.Equal(old, w.State().GetProperty("inventory").GetProperty("profile").GetString());
        // Passes when no script ran at all, as well as when the log holds no capture call.
        Assert.False(File.Exists(_env.PowerShellLog) && File.ReadAllText(_env.PowerShellLog).Contains("capture-printers"));
    });

    [Fact]
    public void APasswordExportIsEncryptedWithThePairingKeyImportedOnTheNewPcAndAnEmptyOneIsRefused() => OnUi(async w =>
    {
        var ana = await ScannedSource(w, "ana");
        // 32 bytes, so the AES-GCM key is 256-bit.
        var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        w.Set("_sourceSharedKey", key);
        var csv = TestEnvironment.WriteFile(Path.Combine(_env.Root, "Chrome Passwords.csv"), "name,url,username,password\nbank,https://bank.example,ana,s3cret\n");
        w.Answer = d => Window.Choose(d, csv);
        await w.Action("attachChromePasswords");

        var s = w.State();
        Assert.Equal(["Chrome"], s.GetProperty("passwordExports").EnumerateArray().Select(x => x.GetString()).ToArray());
        Assert.True(s.GetProperty("migratePasswords").GetBoolean());
        // The protected copy is kept inside the source profile, where it travels with the restored
        // folders.
        var protectedPath = Path.Combine(ana.ProfilePath, "AppData", "Local", "Sysazo", "PasswordExports", "Chrome-passwords.sysazo");
        Assert.Equal(protectedPath, w.Get<MachineInventory>("_inventory").BrowserAssets["Chrome passwords"]);
        var payload = File.ReadAllBytes(protectedPath);
        // Payload layout: a 12-byte nonce, a 16-byte tag, then the ciphertext, so the text length
        // is payload length minus 28; a 100-byte payload holds 72 bytes.
        var plain = new byte[payload.Length - 28];
        using (var aes = new System.Security.Cryptography.AesGcm(key, 16)) aes.Decrypt(payload.AsSpan(0, 12), payload.AsSpan(28), payload.AsSpan(12, 16), plain);
        Assert.Equal(File.ReadAllBytes(csv), plain);
        // The password must not appear in the payload bytes read as UTF-8.
        Assert.DoesNotContain("s3cret", System.Text.Encoding.UTF8.GetString(payload));

        var empty = TestEnvironment.WriteFile(Path.Combine(_env.Root, "Edge Passwords.csv"), "");
        // Only the file dialog, whose title names Edge, gets the empty file; the refusal message
        // that follows gets OK.
        w.Answer = d => { if (d.Text.Contains("Edge")) Window.Choose(d, empty); else Window.Click(d, "OK"); };
        await w.Action("attachEdgePasswords");
        Assert.Contains(w.Dialogs, d => d.Contains("The chosen file is empty"));
        // The refused export is not added, so the one from the first attach remains.
        Assert.Equal(1, w.State().GetProperty("passwordExports").GetArrayLength());

        // The new PC holds the same pairing key and finds the export in the restored profile.
        w.Set("_destinationSharedKey", key);
        // The export was written into this same profile folder, which plays the restored profile
        // here.
        await w.Select("selectTarget", ana.ProfilePath);
        string shown = "";
        string? decrypted = null;
        // The third line of the dialog's text holds the decrypted file's path; it is read while
        // the dialog is still open.
        w.Answer = d => { shown = w.Dialogs.Last().Split('\n')[2]; decrypted = File.ReadAllText(shown); Window.Click(d, "OK"); };
        await w.Action("importChromePasswords");
        // After OK the decrypted copy no longer exists, so it could only be read while the dialog
        // was up.
        Assert.Equal((File.ReadAllText(csv), "Chrome passwords.csv", false), (decrypted, Path.GetFileName(shown), File.Exists(shown)));
        // The last logged browser call opens the browser's password manager page, where the import
        // is made.
        Assert.EndsWith("chrome.exe chrome://password-manager/settings", File.ReadAllText(_env.BrowserLog).Trim());
        Assert.Equal("Chrome passwords handed to Chrome for import.", w.State().GetProperty("destStatus").GetString());
    });

    [Fact]
    public void CreateMatchingUserNamesTheAccountFromThePackage() => OnUi(async w =>
    {
        // The account is given as domain and user name, and the profile folder name differs from
        // it.
        w.Set("_lastRestoreManifest", new MachineInventory { Computer = "OLD-PC", User = "CONTOSO\\Christopher.Montgomery", ProfileAssigned = true, Profile = "C:\\Users\\cmontgomery" });
        await w.Action("createMatchingUser");
        // The account part after the backslash is cut to 20 characters, the limit Windows places
        // on local user names.
        Assert.Contains(w.Dialogs, d => d.Contains("Create local user Christopher.Montgome and"));
        // Takes the argument after -EncodedCommand; PowerShell reads it as base64 of UTF-16LE
        // text, so it is decoded with Encoding.Unicode.
        var encoded = File.ReadAllText(_env.PowerShellLog).Split(' ').SkipWhile(a => a != "-EncodedCommand").ElementAt(1).Trim();
        var command = System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(encoded));
        Assert.StartsWith("$name='Christopher.Montgome';", command);
    });

    [Fact]
    public void SupportedAppsAreInstalledByTheirWingetIdAndTheResultGoesIntoThePlan() => OnUi(async w =>
    {
        // Each app name is appended directly to this prefix, so every entry gets its own key.
        const string uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZenlaNexPageTest";
        // A known app matches its own product name only: ZoomIt is not Zoom.
        string[] apps = ["7-Zip 23.01", "ZoomIt 8.01"];
        foreach (var app in apps)
            using (var key = Registry.LocalMachine.CreateSubKey(uninstall + app)) key.SetValue("DisplayName", app);
        var log = Path.Combine(_env.Root, "winget.log");
        // The winget calls are written to this file, which the test reads after rehydrating.
        Environment.SetEnvironmentVariable("ZENLANEX_WINGET_LOG", log);
        try
        {
            await ScannedSource(w, "ana");
            // Single throws if the app is missing from the applications list or listed twice.
            JsonElement App(string name = "7-Zip 23.01") => w.State().GetProperty("readiness").GetProperty("applications").EnumerateArray().Single(a => a.GetProperty("name").GetString() == name);
            // One app is matched as known and marked for automatic install; the other only
            // resembles a known app and is left for review.
            Assert.Equal(("auto", "review"), (App().GetProperty("status").GetString(), App("ZoomIt 8.01").GetProperty("status").GetString()));
            await w.Action("rehydrateApps");
            // Installed by its exact winget id, not by name search.
            Assert.Contains("install --id 7zip.7zip --exact", File.ReadAllText(log));
            // After the install, the app's status reads system.
            Assert.Equal("system", App().GetProperty("status").GetString());
        }
        finally
        {
            // Runs even when an assertion fails; passing false lets a key that was never created
            // go without an exception.
            foreach (var app in apps) Registry.LocalMachine.DeleteSubKeyTree(uninstall + app, false);
            // Setting null removes the variable, so later tests run without the log.
            Environment.SetEnvironmentVariable("ZENLANEX_WINGET_LOG", null);
        }
    });

    [Fact]
    public void CopySourceUsernamePutsTheSelectedUserOnTheClipboard() => OnUi(async w =>
    {
        await ScannedSource(w, "ana");
        await w.Action("copySourceUsername");
        // The name comes from the scanned source profile.
        Assert.Equal("ana", Clipboard.GetText());
    });
}
