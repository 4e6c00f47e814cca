/*
 * Builds the form's tabs and drives the new-PC side of a migration session. The constructor
 * creates the shared controls, lists and state first, then builds the layout, so the layout
 * builders place existing fields rather than create them. Profile loading and the license check
 * wait for the Shown event. CreateSessionAsync checks the entitlement, replaces the key pair,
 * clears the previous receive state, asks the API client for a session and starts
 * PollDestinationAsync. That loop and later sessions share _destinationPollGeneration, which lets
 * a new session retire the old loop.
 */
namespace ZenlaNex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// These fields are assigned before BuildVisualLayout runs because the layout adds these
        /// same controls. String state starts empty rather than null, so the poll loop's
        /// IsNullOrWhiteSpace test on _destinationCode reads "no session yet".
        /// </summary>
        public MainForm()
        {
            _api = new ApiClient();
            // A missing stored key becomes an empty string, and that empty string is still handed
            // to SetLicense below.
            _licenseKey = LicenseStore.Load() ?? "";
            _installationId = InstallIdentity.GetId();
            _activeQuotaJobId = "";
            _destCode = BigCode("Not created");
            _destStatus = Muted("Create a migration on this PC. The old PC will join with the one-time code.");
            _destinationCode = "";
            _destinationToken = "";
            _lastRestoreBundle = "";
            _approvedAccountRemapProfile = "";
            _destProgress = Progress();
            _targetProfileHint = Muted("Destination profile will be selected after the source package is received.");
            _handoffStatus = Muted("User handoff has not been checked.");
            _networkHandoffStatus = Muted("Mapped-drive handoff has not been checked.");
            // CharacterCasing.Upper converts input as it is typed, so the pairing code reaches
            // later steps in upper case whatever the user types.
            _sourceCode = new TextBox { Width = 300, Font = new Font("Consolas", 18, FontStyle.Bold), CharacterCasing = CharacterCasing.Upper };
            _sourceToken = "";
            _inventoryBox = new TextBox { Multiline=true, ReadOnly=true, ScrollBars=ScrollBars.Vertical, Dock=DockStyle.Fill, BackColor=Color.FromArgb(9,11,13), ForeColor=Color.Gainsboro, BorderStyle=BorderStyle.FixedSingle, Font=new Font("Consolas", 10) };
            _sourceStatus = Muted("Choose the source Windows profile, scan it, then pair to the new PC.");
            _sourceProgress = Progress();
            _profilePicker = new ComboBox { Width = 340, DropDownStyle = ComboBoxStyle.DropDownList };
            // A scan belongs to the profile it was made of; another choice is scanned again.
            _profilePicker.SelectedIndexChanged += (_, _) => _inventory = null;
            // Starts disabled until a source package is received; CreateSessionAsync disables it
            // again and clears its selection for each new session.
            _targetProfilePicker = new ComboBox { Width = 340, DropDownStyle = ComboBoxStyle.DropDownList, Enabled = false };
            _additionalFolders = new List<string>();
            _excludedFolders = new List<string>();
            _excludedFilePatterns = new List<string>();
            _extraFoldersLabel = Muted("No extra folders selected.");
            _exclusionsLabel = Muted("No exclusions configured.");
            _overwriteExisting = new CheckBox { AutoSize=true, Text="Overwrite destination files even when they are newer", ForeColor=Color.White };
            _restoreAdditional = new CheckBox { AutoSize=true, Text="Restore extra folders to safe original paths", ForeColor=Color.White };
            _restoreSafeHandoff = new CheckBox { AutoSize=true, Checked=true, Text="Restore safe browser / Windows / Office handoff settings", ForeColor=Color.White };
            _receiveRemoteButton = Button("Receive encrypted remote migration", async (_,__) => await ReceiveRemoteAsync(), primary:false);
            // Receive starts disabled and restore starts disabled and hidden; CreateSessionAsync
            // returns both to exactly this state.
            _receiveRemoteButton.Enabled = false;
            _restoreReceivedButton = Button("Restore received package", async (_,__) => await RestoreLastReceivedAsync(), primary:true);
            _restoreReceivedButton.Enabled = false;
            _restoreReceivedButton.Visible = false;
            _sendRemoteButton = Button("Send encrypted remote migration", async (_,__) => await SendRemoteAsync(), primary:false);
            _sendRemoteButton.Enabled = false;
            _buildLabel = Muted("ZenlaNex 0.5.4 · Portable Windows x64");
            _entitlementLabel = Muted("Plan · checking…");
            _visualTemplateName = "Recommended";
            _visualLastReportPath = "";
            _visualOfflineSourcePath = "";
            _visualRole = "destination";
            _visualBusyAction = "";
            // Lookups ignore case, so two keys that differ only in letter case refer to one entry.
            _visualPasswordExports = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _api.SetLicense(_licenseKey);
            Text="ZenlaNex 0.10"; Width=1120; Height=800; MinimumSize=new Size(920,680); StartPosition=FormStartPosition.CenterScreen; AutoScaleMode=AutoScaleMode.Dpi; BackColor=Ink; ForeColor=Color.White; Font=new Font("Segoe UI",10);
            Controls.Add(BuildVisualLayout());
            // Profiles load synchronously first, then the license check is awaited; both run only
            // after the window and its layout exist.
            Shown += async (_,__) => { LoadProfiles(); await CheckLicenseOnStartAsync(); };
            // Either crypto session may still be null when no session was created on that side,
            // hence the null-conditional disposal.
            FormClosed += (_,__) => { _destinationCrypto?.Dispose(); _sourceCrypto?.Dispose(); };
        }

        /// <summary>
        /// Three rows: a fixed 104 px header, a 42 px footer, and a tab area whose single
        /// percentage row takes all remaining height.
        /// </summary>
        private Control BuildLayout()
        {
            var root = new TableLayoutPanel { Dock=DockStyle.Fill, RowCount=3, Padding=new Padding(18), BackColor=Ink };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 104));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            // The first header column takes the leftover width and the second sizes itself to the
            // stacked plan and install buttons.
            var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2}; header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var left=new FlowLayoutPanel{Dock=DockStyle.Fill, FlowDirection=FlowDirection.TopDown, WrapContents=false}; left.Controls.Add(new Label{AutoSize=true, Text="ZenlaNex", Font=new Font("Segoe UI",26,FontStyle.Bold), ForeColor=Color.White}); left.Controls.Add(Muted("Old PC → New PC · local, network, or end-to-end encrypted Melnerix relay")); left.Controls.Add(_entitlementLabel);
            var planButton=Button("Plan / license", async (_,__)=>await ShowPlanAsync(), primary:true); var installButton=Button("Install for this user", async (_,__)=>await InstallForUserAsync(), primary:true);
            var actionStack=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false}; planButton.Margin=new Padding(0,2,0,4); installButton.Margin=new Padding(0,2,0,0); actionStack.Controls.Add(planButton); actionStack.Controls.Add(installButton);
            header.Controls.Add(left,0,0); header.Controls.Add(actionStack,1,0); root.Controls.Add(header,0,0);
            // Owner drawing with fixed 110×30 tabs hands all tab painting to DrawTab; pages are
            // added as New PC, Old PC, then About.
            var tabs=new TabControl{Dock=DockStyle.Fill, Font=new Font("Segoe UI",10,FontStyle.Bold), DrawMode=TabDrawMode.OwnerDrawFixed, SizeMode=TabSizeMode.Fixed, ItemSize=new Size(110,30), Padding=new Point(12,4)}; tabs.DrawItem+=(_,e)=>DrawTab(tabs,e); tabs.TabPages.Add(BuildDestinationTab()); tabs.TabPages.Add(BuildSourceTab()); tabs.TabPages.Add(BuildAboutTab()); root.Controls.Add(tabs,0,1);
            var footer=new TableLayoutPanel{Dock=DockStyle.Fill, ColumnCount=2}; footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.Controls.Add(_buildLabel,0,0); var link=new LinkLabel{Text="melnerix.ai/products/zenlanex ↗", AutoSize=true, LinkColor=Accent, ActiveLinkColor=Color.White, VisitedLinkColor=Accent}; link.LinkClicked+=(_,__)=>OpenUrl("https://melnerix.ai/products/zenlanex/"); footer.Controls.Add(link,1,0); root.Controls.Add(footer,0,2);
            return root;
        }

        /// <summary>
        /// Stack insertion order is on-screen order: the left card covers session creation,
        /// pairing, local restore, target profile and restore mode; the right card covers relay
        /// facts and post-migration identity actions.
        /// </summary>
        private TabPage BuildDestinationTab()
        {
            var page = NewTab("New PC");
            var card = NewCard(true);
            var s = Stack(true);
            s.Controls.Add(Kicker("DESTINATION / NEW PC"));
            s.Controls.Add(Heading("Create the migration job."));
            s.Controls.Add(Muted("Create a one-time session here, then enter its code on the old PC. Keep this app open until the encrypted package has been received."));
            var create = Button("Create migration", async (_,__) => await CreateSessionAsync(), primary:false);
            var restore = Button("Restore local migration bundle", async (_,__)=>await RestoreBundleAsync(), primary:true);
            // The manual refresh passes true to RefreshDestinationStatusAsync, while the
            // background poll loop passes false.
            s.Controls.Add(create); s.Controls.Add(Spacer(8)); s.Controls.Add(Kicker("PAIRING CODE")); s.Controls.Add(_destCode); s.Controls.Add(_destStatus); s.Controls.Add(_destProgress); s.Controls.Add(_receiveRemoteButton); s.Controls.Add(_restoreReceivedButton); var refresh=Button("Refresh transfer status", async (_,__)=>await RefreshDestinationStatusAsync(true), primary:true); s.Controls.Add(refresh); s.Controls.Add(Spacer(14));
            s.Controls.Add(Kicker("LOCAL RESTORE")); s.Controls.Add(restore);
            s.Controls.Add(Spacer(10));
            s.Controls.Add(Kicker("TARGET WINDOWS PROFILE"));
            s.Controls.Add(_targetProfileHint);
            s.Controls.Add(_targetProfilePicker);
            // Uses the same LoadProfiles that runs when the window is first shown, so destination
            // choices can be reloaded after accounts change.
            var refreshProfiles=Button("Refresh destination profiles", (_,__)=>LoadProfiles(), primary:true);
            s.Controls.Add(refreshProfiles);
            s.Controls.Add(Spacer(10));
            s.Controls.Add(Kicker("RESTORE MODE"));
            s.Controls.Add(Muted("Merge is safest: newer destination files are preserved. Use overwrite only when the source copy must replace a newer destination file."));
            // The overwrite box starts unchecked, making merge the default; safe handoff starts
            // checked and extra-folder restore starts unchecked.
            s.Controls.Add(_overwriteExisting);
            s.Controls.Add(_restoreSafeHandoff);
            s.Controls.Add(_restoreAdditional);
            s.Controls.Add(Spacer(14));
            card.Controls.Add(s); var remote=NewCard(true); var remoteStack=Stack(true); remoteStack.Controls.Add(Kicker("REMOTE PATH")); remoteStack.Controls.Add(Heading("Encrypted relay. No public SMB.")); remoteStack.Controls.Add(Muted("For off-site jobs, both PCs exchange ephemeral ECDH public keys through Melnerix. The source encrypts every transfer chunk locally with AES-GCM. The relay stores ciphertext until the destination receives it.")); remoteStack.Controls.Add(InfoLine("Transport","HTTPS encrypted relay")); remoteStack.Controls.Add(InfoLine("Payload","AES-GCM")); remoteStack.Controls.Add(InfoLine("Key agreement","ECDH P-256")); remoteStack.Controls.Add(InfoLine("Relay sees","Ciphertext + session metadata")); remoteStack.Controls.Add(InfoLine("Retention","Deleted after receive / expiry")); remoteStack.Controls.Add(Spacer(16)); remoteStack.Controls.Add(Kicker("POST-MIGRATION")); remoteStack.Controls.Add(Muted("Sysazo separates data restore from user handoff. Verify the Windows identity before retiring the source PC. Repairs are explicit and do not rewrite global sign-in policy.")); remoteStack.Controls.Add(_handoffStatus); remoteStack.Controls.Add(_networkHandoffStatus);
            var verifyHandoff=Button("Verify user handoff", async (_,__)=>await VerifyHandoffAsync(true), primary:true);
            var verifyNetwork=Button("Verify / reconnect mapped drives", (_,__)=>VerifyNetworkHandoffInteractive(), primary:true);
            var createUser=Button("Create local user + profile…", async (_,__)=>await CreateLocalUserAsync(), primary:true);
            var renamePc=Button("Rename PC to source name", async (_,__)=>await RenameToSourceAsync(), primary:true);
            var domainJoin=Button("Join Active Directory domain…", async (_,__)=>await JoinDomainAsync(), primary:true);
            remoteStack.Controls.Add(verifyHandoff); remoteStack.Controls.Add(verifyNetwork); remoteStack.Controls.Add(createUser); remoteStack.Controls.Add(renamePc); remoteStack.Controls.Add(domainJoin);
            remote.Controls.Add(remoteStack);
            page.Controls.Add(ScrollableTwoColumn(card,remote,52,48)); return page;
        }
        private TabPage BuildSourceTab()
        {
            var page = NewTab("Old PC");
            var card=NewCard(true); var s=Stack(true); s.Controls.Add(Kicker("SOURCE / OLD PC")); s.Controls.Add(Heading("Choose. Scan. Pair. Move.")); s.Controls.Add(Muted("Select the Windows profile to migrate. Assigned profiles come from Windows ProfileList; orphaned C:\\Users folders are shown as unassigned."));
            s.Controls.Add(Kicker("SOURCE PROFILE")); s.Controls.Add(_profilePicker);
            var addFolder=Button("Add extra folder", (_,__)=>AddExtraFolder(), primary:true);
            // A cached scan no longer matches once the extra folders change, so it is dropped and
            // the label reset to its start-up text, as the picker does on a new profile.
            var clearFolders=Button("Clear extra folders", (_,__)=>{_additionalFolders.Clear(); _extraFoldersLabel.Text="No extra folders selected."; _inventory=null;}, primary:true);
            s.Controls.Add(addFolder); s.Controls.Add(clearFolders); s.Controls.Add(_extraFoldersLabel);
            var excludeFolder=Button("Exclude profile folder…", (_,__)=>AddExcludedFolder(), primary:true);
            var excludePattern=Button("Exclude file pattern…", (_,__)=>AddExcludedFilePattern(), primary:true);
            // Both exclusion lists are cleared together, the label is rebuilt, and the cached scan
            // is dropped because it reflected the old exclusions.
            var clearExclusions=Button("Clear exclusions", (_,__)=>{_excludedFolders.Clear(); _excludedFilePatterns.Clear(); RefreshExclusionsLabel(); _inventory=null;}, primary:true);
            s.Controls.Add(excludeFolder); s.Controls.Add(excludePattern); s.Controls.Add(clearExclusions); s.Controls.Add(_exclusionsLabel);
            s.Controls.Add(Spacer(8)); s.Controls.Add(Kicker("MIGRATION CODE")); s.Controls.Add(_sourceCode);
            // The numbered captions set the expected order scan, pair, then bundle; the send
            // button follows and starts disabled.
            var scan=Button("1 · Scan selected profile", async (_,__)=>await ScanAsync(), primary:false);
            var pair=Button("2 · Pair source PC", async (_,__)=>await PairAsync(), primary:true);
            var bundle=Button("3 · Create local / network bundle", async (_,__)=>await CreateBundleAsync(), primary:true);
            s.Controls.Add(scan); s.Controls.Add(pair); s.Controls.Add(bundle); s.Controls.Add(_sendRemoteButton); s.Controls.Add(_sourceStatus); s.Controls.Add(_sourceProgress);
            card.Controls.Add(s);
            var inventoryCard=NewCard(false);
            // The 560 px minimum height keeps the inventory box usable when the two-column area is
            // short.
            var inv=new TableLayoutPanel{Dock=DockStyle.Fill, RowCount=2, Padding=new Padding(16), BackColor=Panel, MinimumSize=new Size(0,560)};
            // A fixed 32 px row holds the heading; the percentage row gives the rest to the
            // inventory box.
            inv.RowStyles.Add(new RowStyle(SizeType.Absolute,32)); inv.RowStyles.Add(new RowStyle(SizeType.Percent,100));
            inv.Controls.Add(Kicker("SOURCE INVENTORY"),0,0); inv.Controls.Add(_inventoryBox,0,1);
            inventoryCard.Controls.Add(inv);
            page.Controls.Add(ScrollableTwoColumn(card,inventoryCard,50,50));
            return page;
        }
        private TabPage BuildAboutTab()
        {
            var page = NewTab("About");
            var card=NewCard(true); var s=Stack(true); s.Controls.Add(Kicker("ZENLANEX 0.5.4")); s.Controls.Add(Heading("One technician workflow.")); s.Controls.Add(Muted("Working in this build:\n• portable or user-installed Windows client\n• assigned and unassigned Windows profile discovery\n• source-profile and destination-profile selection\n• extra-folder include plus folder/file exclusions\n• merge restore that preserves newer destination files, with explicit overwrite mode\n• safe browser, Start Menu, theme, Office signature/template/dictionary handoff\n• folder, application, printer, mapped-drive, browser handoff, and PST inventory\n• resumable local/network migration bundles\n• end-to-end encrypted off-site relay transfer\n• local-user creation, computer rename, and interactive AD domain join\n• command-line inventory, backup, and restore for RMM automation\n\nProtected browser passwords, Microsoft authentication tokens, cookies/session stores, and Windows Credential Manager secrets are not intentionally extracted. The preview EXE is not yet code-signed.")); var link=Button("Open product page", (_,__)=>OpenUrl("https://melnerix.ai/products/zenlanex/"), primary:true); s.Controls.Add(link); card.Controls.Add(s);
            // The card is docked to the top inside an AutoScroll panel, so the long feature text
            // scrolls instead of being cut off.
            var panel=new Panel{Dock=DockStyle.Fill, AutoScroll=true, BackColor=Ink, Padding=new Padding(12)}; card.Dock=DockStyle.Top; panel.Controls.Add(card); page.Controls.Add(panel); return page;
        }
        /// <summary>
        /// Guards the entitlement first, then resets destination state and requests a fresh
        /// session; any failure after the guards is shown through ShowError.
        /// </summary>
        private async Task CreateSessionAsync()
        {
            // A failed license check returns before any destination state is touched, so an
            // existing session and its poll loop keep running.
            if(!await EnsureLicensedAsync()) return;
            // A null entitlement makes the ?. comparison false and skips this branch. An
            // unregistered plan opens the plan dialog and re-checks; if the entitlement is then
            // missing or cannot migrate, it returns quietly without the upgrade prompt below.
            if(_entitlement?.Plan.Equals("unregistered",StringComparison.OrdinalIgnoreCase)==true){await ShowPlanAsync(); if(!await EnsureLicensedAsync())return; if(_entitlement==null||!_entitlement.Can_Migrate)return;}
            // Reached by a registered plan with no allowance left: Yes opens pricing, and either
            // answer returns. A null entitlement falls through to session creation.
            if(_entitlement!=null&&!_entitlement.Can_Migrate){ if(MessageBox.Show("This entitlement has no migration allowance remaining. Open pricing to upgrade?","Migration allowance",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)OpenUrl("https://melnerix.ai/products/zenlanex/#pricing"); return;}
            try
            {
                // Bumping the generation makes any poll loop from an earlier session fail its
                // generation check on its next round and exit. This keeps a single loop refreshing
                // status for the current code. It is captured here, before the relay is asked, so
                // the loop belongs to this call's session.
                int generation=++_destinationPollGeneration;
                // The previous key pair is disposed and replaced, and the shared key is cleared
                // with it, so no key material from the earlier session carries into this one.
                _destinationCrypto?.Dispose();
                _destinationCrypto = new CryptoSession();
                _destinationSharedKey=null;
                // Receive and restore controls go back to their start-up state and the last bundle
                // path and manifest are forgotten, so this session begins with nothing received.
                _receiveRemoteButton.Enabled=false;
                _restoreReceivedButton.Enabled=false;
                _restoreReceivedButton.Visible=false;
                _lastRestoreBundle="";
                _lastRestoreManifest=null;
                _targetProfilePicker.Enabled=false;
                // SelectedIndex -1 leaves the disabled picker with no profile chosen until a
                // package arrives.
                _targetProfilePicker.SelectedIndex=-1;
                _targetProfileHint.Text="Destination profile will be selected after the source package is received.";
                _destProgress.Value = 0; _destStatus.Text="Creating secure migration session…";
                // The new key pair's public key goes with the request; if this call throws, the
                // catch reports it and the cleared state stays cleared.
                var session= await _api.CreateSessionAsync(_destinationCrypto.PublicKey);
                // A newer Create migration started while this one waited: its session and key pair
                // are the current ones, so this code is never shown.
                if(generation!=_destinationPollGeneration) return;
                // The code and token are stored before polling starts; a non-empty
                // _destinationCode is one of the poll loop's run conditions.
                _destinationCode=session.Code; _destinationToken=session.Token; _destCode.Text=session.Code; _destCode.ForeColor=Accent; _destStatus.Text="Waiting for the old PC to enter this code…";
                // Not awaited, so this method returns while polling continues on the UI context;
                // the loop receives this call's generation.
                PollDestinationAsync(generation);
            }
            catch(Exception e){ShowError(e);}
        }

        /// <summary>
        /// Repeatedly refreshes destination status for one session generation until a stop
        /// condition in the loop header is met.
        /// </summary>
        private async Task PollDestinationAsync(int generation)
        {
            // At most 43200 rounds; with the 2000 ms pause that is 43200 × 2 s = 86400 s, about 24
            // hours plus refresh time. It also ends once the form is disposed, a newer session
            // bumps the generation, or the code becomes blank.
            for(int i=0;i<43200 && !IsDisposed && generation==_destinationPollGeneration && !string.IsNullOrWhiteSpace(_destinationCode);i++)
            {
                // The refresh comes before the delay, so the first status check runs at once;
                // rounds never overlap because each refresh is awaited before pausing.
                await RefreshDestinationStatusAsync(false); await Task.Delay(2000);
            }
        }
    }
}
