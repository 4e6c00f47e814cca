/*
 * Declares a sealed, partial Windows Forms window for moving a user's data from an old PC to a new
 * one. The part shown holds its working state, two PowerShell scripts and the HTML of a WebView2
 * page. The capture script writes every printer to a JSON plan tagged with a kind. The restore
 * script reads a plan of that shape, acts only on printers of one kind and writes a per-printer
 * result file, so a plan has to exist before a restore can do anything. The page and its host
 * exchange JSON text: the page posts {action, ...} messages and redraws itself wholly from each
 * state object it receives.
 */
using WinForms = System.Windows.Forms;

namespace ZenlaNex;

public sealed partial class MainForm : WinForms.Form
{
    /// <summary>
    /// Being readonly, this can be assigned only by an initializer or a constructor, so every call
    /// made through it on this form reaches the same client instance.
    /// </summary>
    private readonly ApiClient _api;
    /// <summary>
    /// Reassignable and null until something sets it. The page counts the source as scanned
    /// whenever its state carries an inventory object. Stage 01 then turns READY, and on the old PC
    /// the recommended step moves on from "Check this old PC" to reviewing what will move.
    /// </summary>
    private MachineInventory _inventory;
    /// <summary>
    /// A reference field with no initializer, so it reads null until something assigns it; any code
    /// that reads it has to allow for null.
    /// </summary>
    private string _licenseKey;
    /// <summary>
    /// Readonly, so it is fixed once construction ends, unlike the license key above, which can be
    /// replaced while the form is open.
    /// </summary>
    private readonly string _installationId;
    private EntitlementSummary _entitlement;
    private string _activeQuotaJobId;
    /// <summary>
    /// The destination-side session fields from here through the shared key are separate from the
    /// source-side set that follows, so one form instance can hold state for both roles at once.
    /// Each one starts null.
    /// </summary>
    private CryptoSession _destinationCrypto;
    /// <summary>
    /// On the page, an empty destCode in the state means no migration exists yet. The readonly code
    /// box shows "Not created", the next step reads "Create the migration on this PC", and the
    /// createSession button is the one marked as recommended.
    /// </summary>
    private string _destinationCode;
    private string _destinationToken;
    /// <summary>
    /// The field can be pointed at a new array at any time, and the bytes of whatever array it
    /// holds stay mutable.
    /// </summary>
    private byte[] _destinationSharedKey;
    private CryptoSession _sourceCrypto;
    private string _sourceToken;
    private byte[] _sourceSharedKey;
    private MachineInventory _lastRestoreManifest;
    private string _lastRestoreBundle;
    /// <summary>
    /// A string reference that starts null; nothing about its contents is constrained by the
    /// declaration.
    /// </summary>
    private string _approvedAccountRemapProfile;
    private HandoffCheck _lastHandoffCheck;
    private NetworkHandoffResult _lastNetworkHandoff;
    /// <summary>
    /// Each readonly control field below keeps one control instance for the form's lifetime. The
    /// control's text, value and enabled state can still change; only the reference is fixed.
    /// </summary>
    private readonly WinForms.Label _destCode;
    private readonly WinForms.Label _destStatus;
    /// <summary>
    /// The page clamps any progress value into 0 to 100 before using it as a bar width. Text that
    /// is not a number becomes 0, so "abc" gives 0% and 150 gives 100%.
    /// </summary>
    private readonly WinForms.ProgressBar _destProgress;
    /// <summary>
    /// On the page, the "Receive from old PC" button stays disabled unless the state sets
    /// receiveRemoteEnabled and no action is busy. It is highlighted as the next step only while
    /// nothing has been received yet and the state carries no sourceUserFromPackage.
    /// </summary>
    private readonly WinForms.Button _receiveRemoteButton;
    /// <summary>
    /// The page's "Finish moving everything" button follows the same rule as the receive button,
    /// keyed to restoreReceivedEnabled, so it is disabled while any action runs.
    /// </summary>
    private readonly WinForms.Button _restoreReceivedButton;
    /// <summary>
    /// The page's hint under the account selector changes with sourceUserFromPackage. With a user
    /// name "sam" it says that account will be used and created if it does not exist yet. Without
    /// one it shows the generic automatic-match text.
    /// </summary>
    private readonly WinForms.Label _targetProfileHint;
    /// <summary>
    /// The page's HANDOFF metric lower-cases the handoffStatus text and shows "Ready" if "ready"
    /// appears anywhere in it, otherwise "Pending". For example, "Account Ready" gives Ready. An
    /// empty status shows "Not checked yet." in the finish-setup list.
    /// </summary>
    private readonly WinForms.Label _handoffStatus;
    /// <summary>
    /// The page shows networkStatus verbatim under "Shared drives", or "Not checked yet." when the
    /// value is empty or missing.
    /// </summary>
    private readonly WinForms.Label _networkHandoffStatus;
    /// <summary>
    /// Generation counter for destination polling. It is incremented when a new poll starts, so
    /// that an older loop can detect it is stale and stop instead of writing into the UI.
    /// </summary>
    private int _destinationPollGeneration;
    /// <summary>
    /// The page posts a setCode message on every keystroke in its pairing-code box. When redrawing,
    /// it overwrites the box only if the state carries a non-empty sourceCode, so text the user has
    /// typed survives a state update that leaves the code out.
    /// </summary>
    private readonly WinForms.TextBox _sourceCode;
    /// <summary>
    /// The page's "What the scan found" card shows inventoryText from the state, and falls back to
    /// a placeholder saying the inventory will appear after scanning.
    /// </summary>
    private readonly WinForms.TextBox _inventoryBox;
    /// <summary>
    /// On the page, the transfer line under the progress circle shows destStatus in the new-PC role
    /// and sourceStatus in the old-PC role, or "Ready" when that text is empty. While an action is
    /// busy, the panel status shows the action's label instead.
    /// </summary>
    private readonly WinForms.Label _sourceStatus;
    /// <summary>
    /// The page takes the larger of the source and destination percentages as overall progress.
    /// Either side at 15 or more counts as paired, and 100 counts as done. For example, source 40
    /// and destination 10 give 40%: the PCs show as paired and the Transfer stage reads "40%".
    /// Exactly 15 reads "READY" because the percentage shows only above 15.
    /// </summary>
    private readonly WinForms.ProgressBar _sourceProgress;
    /// <summary>
    /// On the page, the "Start transfer" button needs sendRemoteEnabled and no busy action. Once
    /// the PCs are paired but the transfer is not done, the old PC's recommended step is sendRemote
    /// when that flag is set and bundle otherwise.
    /// </summary>
    private readonly WinForms.Button _sendRemoteButton;
    /// <summary>
    /// The page fills its source-user list from items carrying index and label, and selects the
    /// item whose index equals the state's selectedSource. An empty list gets a single "No profiles
    /// found" option. A change posts selectSource with the numeric index.
    /// </summary>
    private readonly WinForms.ComboBox _profilePicker;
    /// <summary>
    /// The page's target list always starts with an "__auto__" option, followed by one "Override"
    /// entry per profile. An override is selected only when targetOverride is true and the index is
    /// 0 or more. Picking automatic posts clearTarget; any other choice posts selectTarget with the
    /// numeric index.
    /// </summary>
    private readonly WinForms.ComboBox _targetProfilePicker;
    /// <summary>
    /// These three list fields are readonly references, so the lists are never swapped out, but
    /// items can be added or cleared. The page's related buttons post addExtra, clearExtra,
    /// excludeFolder, excludePattern and clearExclusions.
    /// </summary>
    private readonly List<string> _additionalFolders;
    private readonly List<string> _excludedFolders;
    private readonly List<string> _excludedFilePatterns;
    /// <summary>
    /// The page's footer copies the extraFolders and exclusions texts from the state, or shows
    /// nothing when they are missing.
    /// </summary>
    private readonly WinForms.Label _extraFoldersLabel;
    private readonly WinForms.Label _exclusionsLabel;
    /// <summary>
    /// The page's three restore checkboxes post setOption with the names overwriteExisting,
    /// restoreSafeHandoff and restoreAdditional, and are disabled while any action is busy. The
    /// settings-restore box shows checked unless the state's restoreSafeHandoff is exactly false,
    /// so a missing value leaves it checked.
    /// </summary>
    private readonly WinForms.CheckBox _overwriteExisting;
    private readonly WinForms.CheckBox _restoreAdditional;
    private readonly WinForms.CheckBox _restoreSafeHandoff;
    /// <summary>
    /// The page's footer build text is replaced by the state's build value on every redraw, and
    /// becomes empty when the state has none.
    /// </summary>
    private readonly WinForms.Label _buildLabel;
    private readonly WinForms.Label _entitlementLabel;
    /// <summary>
    /// The page's printer line reads a printers object. A total of 0 shows "No printers found.". A
    /// restoreStatus of not_run shows the count found and how many can be restored automatically.
    /// "ready" shows "Ready · ready/total". Any other status shows, for total 3, ready 2 and
    /// needsAction 1, "Restored 2/3 · 1 need a quick setup step".
    /// </summary>
    private PrinterHandoffDocument _visualPrinterPlan;
    /// <summary>
    /// The restore script reports each printer as either "ready" or "needs_action". The page's
    /// printer line likewise splits a restore into ready and needsAction counts out of the total.
    /// </summary>
    private PrinterRestoreSummary _visualPrinterRestore;
    /// <summary>
    /// PowerShell script taking -Output. It first maps each TCP/IP port name to its host address,
    /// then gives every printer one kind, tested in order: "shared" if the name starts with two
    /// backslashes, the Network flag is set, or both server and share names exist; else "tcpip" if
    /// its port has a host; else "usb" or "wsd" by port prefix; else "local". A printer with a UNC
    /// name on a TCP/IP port is therefore "shared". Errors are silenced, so a failed query just
    /// adds no entries. The script creates the output folder, then writes version-1 JSON holding
    /// the computer name, an ISO 8601 UTC time and a printers array.
    /// </summary>
    private const string PrinterCaptureScript = @"param([Parameter(Mandatory=$true)][string]$Output)
$ErrorActionPreference='SilentlyContinue'
$ports=@{}
Get-CimInstance Win32_TCPIPPrinterPort | ForEach-Object { if($_.Name){$ports[$_.Name]=[string]$_.HostAddress} }
$items=@()
Get-CimInstance Win32_Printer | ForEach-Object {
  $name=[string]$_.Name
  $port=[string]$_.PortName
  $server=[string]$_.ServerName
  $share=[string]$_.ShareName
  $hostAddress=''
  if($ports.ContainsKey($port)){$hostAddress=[string]$ports[$port]}
  $kind='local'
  if($name.StartsWith('\\') -or $_.Network -or ($server -and $share)){$kind='shared'}
  elseif($hostAddress){$kind='tcpip'}
  elseif($port -like 'USB*'){$kind='usb'}
  elseif($port -like 'WSD*'){$kind='wsd'}
  $items+=[pscustomobject]@{
    name=$name
    driverName=[string]$_.DriverName
    portName=$port
    serverName=$server
    shareName=$share
    hostAddress=$hostAddress
    location=[string]$_.Location
    kind=$kind
    default=[bool]$_.Default
    network=[bool]$_.Network
    shared=[bool]$_.Shared
  }
}
$doc=[pscustomobject]@{
  version=1
  sourceComputer=$env:COMPUTERNAME
  createdUtc=[DateTime]::UtcNow.ToString('o')
  printers=@($items)
}
$parent=Split-Path -Parent $Output
New-Item -ItemType Directory -Force -Path $parent | Out-Null
$doc | ConvertTo-Json -Depth 6 | Set-Content -Path $Output -Encoding UTF8";
    /// <summary>
    /// PowerShell script taking -Plan, -Result and -Mode. Mode may only be "shared" or "tcpip", and
    /// printers of any other kind are skipped, so covering both kinds takes two runs. A printer
    /// that already exists by name is reported ready and left untouched. Shared mode uses a UNC
    /// name as it is, or builds one: server "PRN1\" and share "Lab" give "\\PRN1\Lab". TCP/IP mode
    /// needs a host address, adds the driver if it is absent (a failed add is ignored and the
    /// re-check decides), names the port "IP_" plus the host when none was saved, and reuses an
    /// existing port. Any error marks that printer needs_action. An error while reading the plan
    /// ends the script with no result file.
    /// </summary>
    private const string PrinterRestoreScript = @"param(
 [Parameter(Mandatory=$true)][string]$Plan,
 [Parameter(Mandatory=$true)][string]$Result,
 [Parameter(Mandatory=$true)][ValidateSet('shared','tcpip')][string]$Mode
)
$ErrorActionPreference='Stop'
$doc=Get-Content -LiteralPath $Plan -Raw | ConvertFrom-Json
$results=@()
foreach($p in @($doc.printers)){
  if([string]$p.kind -ne $Mode){continue}
  $name=[string]$p.name
  try{
    $existing=Get-Printer -Name $name -ErrorAction SilentlyContinue
    if($existing){
      $results += [pscustomobject]@{name=$name;status='ready';message='Printer is already available on this PC.'}
      continue
    }

    if($Mode -eq 'shared'){
      $connection=''
      if($name.StartsWith('\\')){$connection=$name}
      elseif($p.serverName -and $p.shareName){
        $server=([string]$p.serverName).TrimEnd('\')
        if(-not $server.StartsWith('\\')){$server='\\'+$server.TrimStart('\')}
        $connection=$server+'\'+[string]$p.shareName
      }
      if(-not $connection){throw 'The shared printer address was not available.'}
      Add-Printer -ConnectionName $connection -ErrorAction Stop
      $results += [pscustomobject]@{name=$name;status='ready';message='Shared printer reconnected.'}
      continue
    }

    if($Mode -eq 'tcpip'){
      $driver=[string]$p.driverName
      $port=[string]$p.portName
      $hostAddress=[string]$p.hostAddress
      if(-not $hostAddress){throw 'The printer IP address was not saved.'}

      if(-not (Get-PrinterDriver -Name $driver -ErrorAction SilentlyContinue)){
        try{Add-PrinterDriver -Name $driver -ErrorAction Stop}catch{}
      }
      if(-not (Get-PrinterDriver -Name $driver -ErrorAction SilentlyContinue)){
        $results += [pscustomobject]@{name=$name;status='needs_action';message=('Windows needs the '+$driver+' printer driver before Sysazo can finish this printer.')}
        continue
      }
      if(-not $port){$port='IP_'+$hostAddress}
      if(-not (Get-PrinterPort -Name $port -ErrorAction SilentlyContinue)){
        Add-PrinterPort -Name $port -PrinterHostAddress $hostAddress -ErrorAction Stop
      }
      Add-Printer -Name $name -DriverName $driver -PortName $port -ErrorAction Stop
      $results += [pscustomobject]@{name=$name;status='ready';message='Network printer restored.'}
    }
  }catch{
    $results += [pscustomobject]@{name=$name;status='needs_action';message=$_.Exception.Message}
  }
}
$parent=Split-Path -Parent $Result
New-Item -ItemType Directory -Force -Path $parent | Out-Null
[pscustomobject]@{results=@($results)} | ConvertTo-Json -Depth 6 | Set-Content -LiteralPath $Result -Encoding UTF8";
    /// <summary>
    /// The page's readiness card knows the statuses blocked, ready, ready_with_review and
    /// not_scanned. It shows the status upper-cased with underscores turned to spaces, and uses the
    /// status as a CSS class for its colour. The time estimates show as "~N min" only when
    /// non-zero. At most 16 applications are listed, read from either Name/Status/Note or
    /// name/status/note; "auto" shows AUTOMATIC, "system" shows READY, and anything else shows
    /// CHECK.
    /// </summary>
    private MigrationReadinessPlan _visualReadiness;
    /// <summary>
    /// The page keeps the state's selectedTemplate when that name is among the options, otherwise
    /// it keeps its previous choice if that is still listed. It asks for "Recommended" when the
    /// state names none. Choosing a template posts applyTemplate with its name.
    /// </summary>
    private string _visualTemplateName;
    /// <summary>
    /// The page shows "Latest report: " followed by the state's lastReportPath, or "No migration
    /// report created yet." when the path is empty.
    /// </summary>
    private string _visualLastReportPath;
    private string _visualOfflineSourcePath;
    /// <summary>
    /// The page uses each template's name as both the option value and its text, so the name is
    /// what identifies a template in applyTemplate messages.
    /// </summary>
    private List<MigrationTemplate> _visualTemplates;
    /// <summary>
    /// The page's data check reads a status and a score. "not_checked" shows "Not checked yet.";
    /// "verified" with score 98 shows "Verified · 98%". Any other status, such as "partial" with
    /// 92, shows "Check needed · 92%".
    /// </summary>
    private DataVerificationSummary _visualDataVerification;
    private WinForms.Panel _visualHost;
    /// <summary>
    /// The page posts only through window.chrome.webview and uses optional chaining, so in a plain
    /// browser it renders but sends nothing. Each message is one JSON string: an action name plus
    /// any extra fields, such as {"action":"selectSource","index":2}. Incoming messages may be JSON
    /// text or an already parsed object.
    /// </summary>
    private Microsoft.Web.WebView2.WinForms.WebView2 _visualView;
    /// <summary>
    /// A Windows Forms timer, which raises its Tick event on the thread that runs the form's
    /// message loop.
    /// </summary>
    private System.Windows.Forms.Timer _visualTimer;
    private bool _visualReady;
    private bool _visualInitializing;
    /// <summary>
    /// The page starts in the "destination" role and posts setRole with "destination" or "source"
    /// when either role button is pressed. The role decides which work panel is visible, which
    /// status text the transfer line shows, and how the next step is chosen.
    /// </summary>
    private string _visualRole;
    /// <summary>
    /// While the page's state has a non-empty busyAction, every action button and all four
    /// checkboxes are disabled. The top badge shows that action's label from the page's name table,
    /// or "WORKING" for a name it does not know. The recommended-step box switches to a working
    /// notice.
    /// </summary>
    private string _visualBusyAction;
    /// <summary>
    /// The page selects an override account only when this flag is true and the selected index is 0
    /// or more. Otherwise it forces the automatic option, even if a profile index is present.
    /// </summary>
    private bool _visualTargetOverride;
    /// <summary>
    /// The page's password line shows "Password migration is off." when the flag is false. With the
    /// flag on it lists protected exports, or notes that Firefox moves automatically when there are
    /// none. The checkbox posts setOption with the name migratePasswords.
    /// </summary>
    private bool _visualMigratePasswords;
    /// <summary>
    /// The dictionary reference is readonly, but entries can still be added or removed. The page
    /// expects passwordExports as an array of names and joins them with commas: ["Chrome","Edge"]
    /// shows "protected exports: Chrome, Edge".
    /// </summary>
    private readonly Dictionary<string, string> _visualPasswordExports;
    /// <summary>
    /// Page markup, styles and script held in a C# verbatim string, so every double quote inside is
    /// written doubled. apply() rewrites all visible values from one state object, so any field the
    /// state leaves out falls back to its placeholder. Finding and app texts are HTML-escaped
    /// before going into innerHTML; other values are set through textContent. Each button's
    /// data-action attribute becomes the posted action name. The finish-setup panel appears only
    /// once the larger of the two progress values reaches 100.
    /// </summary>
    private const string VisualHtml = @"<!doctype html>
<html>
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width,initial-scale=1"">
<style>
:root{--bg:#07090b;--panel:#0c1115;--panel2:#10171c;--line:#26333c;--text:#eff4f5;--muted:#84949d;--cyan:#46e4ff;--mint:#72edbd;--warn:#f0c36b;--ink:#071014}
*{box-sizing:border-box}html,body{margin:0;height:100%;font-family:Segoe UI,Arial,sans-serif;background:#07090b;color:var(--text)}
body{background:radial-gradient(circle at 15% 0,rgba(70,228,255,.07),transparent 32%),linear-gradient(rgba(255,255,255,.015) 1px,transparent 1px),linear-gradient(90deg,rgba(255,255,255,.015) 1px,transparent 1px),var(--bg);background-size:auto,58px 58px,58px 58px,auto}
button,input,select{font:inherit}.app{height:100%;display:grid;grid-template-rows:68px 1fr}.top{display:flex;align-items:center;justify-content:space-between;padding:0 24px;border-bottom:1px solid var(--line);background:#090d10}.brand{display:flex;align-items:center;gap:12px;font-weight:800}.mark{width:22px;height:22px;border:3px solid #fff;transform:rotate(45deg);position:relative}.mark:after{content:"""";position:absolute;inset:4px;border:2px solid var(--cyan)}.brand em{font-style:normal;color:#7c8990}.product{padding-left:16px;margin-left:8px;border-left:1px solid var(--line);color:#8a979e;font-size:12px;font-weight:500}.topstate{display:flex;align-items:center;gap:12px}.opstate{padding:6px 9px;border:1px solid #26343c;background:#0b1115;color:#83939b;font:800 8px Consolas;letter-spacing:.08em}.opstate.busy{border-color:rgba(70,228,255,.5);color:var(--cyan)}.online{font:700 10px Consolas;color:var(--mint)}.online:before{content:""●"";margin-right:7px}
.viewport{overflow:auto;padding:22px}.shell{max-width:1450px;margin:auto}.intro{display:flex;align-items:end;justify-content:space-between;gap:25px;margin-bottom:16px}.eyebrow{font:800 9px Consolas;letter-spacing:.14em;color:var(--cyan);text-transform:uppercase}.intro h1{margin:6px 0 0;font-size:31px;letter-spacing:-.045em}.intro h1 span{color:var(--cyan)}.roles{display:flex;padding:4px;border:1px solid var(--line);background:#091014}.roles button{border:0;background:transparent;color:#788790;padding:10px 18px;font-size:10px;font-weight:800;cursor:pointer}.roles button.on{background:#111b20;color:#fff;box-shadow:inset 0 -2px var(--cyan)}
.hero{border:1px solid var(--line);background:linear-gradient(#0b1014,#080c0f);padding:15px;box-shadow:0 24px 70px rgba(0,0,0,.3)}.labels,.machines{display:grid;grid-template-columns:1fr 220px 1fr;gap:14px}.labels{font:800 8px Consolas;letter-spacing:.13em;color:#61717a;margin-bottom:10px}.labels span:nth-child(2){text-align:center}.labels span:last-child{text-align:right}.machine{min-height:165px;border:1px solid #2a3841;background:#0c1217;padding:16px}.machine-top{display:flex;justify-content:space-between;gap:12px;align-items:center;padding-bottom:12px;border-bottom:1px solid #1b252c}.machine small{display:block;color:#65757e;font:800 8px Consolas}.machine h2{margin:4px 0 0;font-size:17px}.badge{border:1px solid rgba(114,237,189,.28);border-radius:999px;padding:6px 9px;color:var(--mint);font:800 8px Consolas}.profile{margin-top:12px}.profile b{display:block;font-size:12px}.profile span{display:block;color:#74838c;font-size:10px;margin-top:4px}.metrics{display:grid;grid-template-columns:repeat(4,1fr);gap:1px;margin-top:14px;background:#1b252c;border:1px solid #1b252c}.metrics div{background:#091014;padding:9px}.metrics small{font:800 8px Consolas;color:#65757e}.metrics b{display:block;margin-top:4px;font-size:11px;white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.transport{display:flex;flex-direction:column;justify-content:center;align-items:center;text-align:center}.orbit{width:88px;height:88px;border:1px solid rgba(70,228,255,.35);border-radius:50%;display:grid;place-items:center;box-shadow:0 0 0 14px rgba(70,228,255,.025),0 0 0 28px rgba(70,228,255,.012)}.orbit b{font:900 18px Consolas}.transport strong{margin-top:18px;font:800 9px Consolas}.transport span{margin-top:6px;color:#6e7d85;font-size:9px}.rail{width:155px;height:3px;background:#172128;margin-top:13px;overflow:hidden}.rail i{display:block;height:100%;width:0;background:linear-gradient(90deg,var(--cyan),var(--mint));transition:width .35s}
.stages{display:grid;grid-template-columns:1fr 45px 1fr 45px 1fr;align-items:center;margin-top:13px}.stage{display:grid;grid-template-columns:28px 1fr auto;gap:8px;align-items:center;padding:10px 12px;border:1px solid #1d2930;background:#091014}.stage.active{border-color:var(--cyan)}.stage .num{font:800 8px Consolas;color:#65757e}.stage b{font-size:11px}.stage em{font:800 8px Consolas;color:#667780;font-style:normal}.stage.complete em{color:var(--mint)}.connector{height:1px;background:#27353d}.connector.complete{background:linear-gradient(90deg,var(--cyan),var(--mint))}
.work{display:grid;grid-template-columns:minmax(0,1.4fr) minmax(320px,.6fr);gap:14px;margin-top:14px}.panel{border:1px solid var(--line);background:var(--panel)}.head{padding:15px 17px;border-bottom:1px solid #1b252c;display:flex;justify-content:space-between;align-items:center}.head h3{margin:5px 0 0;font-size:16px}.status{font:700 9px Consolas;color:#7e8c94;max-width:52%;text-align:right}.body{padding:16px}.grid{display:grid;grid-template-columns:1fr 1fr;gap:10px}.field label{display:block;margin-bottom:6px;font:800 8px Consolas;color:#687982;letter-spacing:.1em}.field input,.field select{width:100%;height:40px;padding:0 10px;border:1px solid #2d3a43;background:#091014;color:#fff;outline:none}.field input:focus,.field select:focus{border-color:var(--cyan)}.code{font:800 17px Consolas;letter-spacing:.1em}.actions{display:grid;grid-template-columns:repeat(2,1fr);gap:8px;margin-top:12px}.btn{min-height:40px;border:1px solid #33424b;background:#0e161b;color:#dbe3e6;font-size:10px;font-weight:700;cursor:pointer}.btn:hover{border-color:#647782}.btn.primary{background:#edf3f4;color:var(--ink);border-color:#edf3f4}.btn:disabled{opacity:.35;cursor:not-allowed}.card{margin-top:12px;padding:12px;border:1px solid #1e2a31;background:#091014}.card p{margin:7px 0 0;color:#819099;font-size:10px;line-height:1.45}.progress{height:3px;background:#172128;margin-top:10px}.progress span{display:block;height:100%;width:0;background:linear-gradient(90deg,var(--cyan),var(--mint))}
.next{display:grid;grid-template-columns:1fr auto;gap:14px;align-items:center;padding:12px 13px;border:1px solid rgba(70,228,255,.25);background:linear-gradient(90deg,rgba(70,228,255,.055),rgba(114,237,189,.02));margin-bottom:12px}.next span{display:block;font:800 8px Consolas;letter-spacing:.1em;color:#6f828c}.next b{display:block;margin-top:4px;font-size:13px}.next small{display:block;margin-top:4px;color:#7d8d95;font-size:9px}.next .next-state{margin:0;padding:7px 9px;border:1px solid #2d3c45;color:var(--cyan)}.check{display:grid;grid-template-columns:28px 1fr;gap:9px;padding:10px;border:1px solid #1c282f;background:#091014;margin-bottom:8px}.ico{width:24px;height:24px;display:grid;place-items:center;border:1px solid rgba(114,237,189,.35);color:var(--mint)}.check.warn .ico{border-color:rgba(240,195,107,.35);color:var(--warn)}.check b{font-size:11px}.check span:last-child{display:block;margin-top:3px;color:#77868e;font-size:9px}.drawer{margin-top:12px;border:1px solid #233039;background:#091014}.drawer summary{cursor:pointer;padding:11px;font:800 9px Consolas;color:#a9b5bb}.drawer-content{padding:0 11px 11px}.toggle{display:block;color:#839198;font-size:9px;margin-top:8px}.toggle input{accent-color:#47e4ff}.footer{margin-top:10px;color:#61717a;font:700 8px Consolas}.hidden{display:none!important}@media(max-width:900px){.machines,.labels{grid-template-columns:1fr}.transport{min-height:160px}.labels{display:none}.work{grid-template-columns:1fr}}
/* usability pass: preserve visual language, increase clarity and scale */
html{font-size:16px}
.app{grid-template-rows:76px 1fr}.top{padding:0 28px}.brand{font-size:17px}.product{font-size:13px}.online{font-size:11px}.opstate{font-size:9px;padding:8px 11px}
.viewport{padding:26px}.shell{max-width:1320px}.intro{align-items:center;margin-bottom:18px;min-height:72px}.intro h1{margin:5px 0 0;font-size:34px;letter-spacing:-.04em}.intro h1 span{color:var(--cyan)}.eyebrow{font-size:10px}.rolewrap{display:flex;flex-direction:column;align-items:flex-end;gap:7px}.rolehint{font:800 9px Consolas;color:#8fa0a9;letter-spacing:.08em}.roles button{padding:13px 22px;font-size:12px;min-width:122px}
.usage-guide{display:grid;grid-template-columns:1fr 38px 1fr 38px 1fr;align-items:stretch;gap:8px;margin:0 0 18px}.guide-step{border:1px solid #2c3a43;background:#0d1418;padding:14px 15px;min-height:82px}.guide-step strong{display:block;font-size:14px;margin-bottom:5px}.guide-step span{display:block;color:#a6b4bb;font-size:12px;line-height:1.4}.guide-step b{color:var(--cyan);font:800 10px Consolas;letter-spacing:.08em}.guide-arrow{display:grid;place-items:center;color:#536873;font-size:22px}
.hero{padding:18px}.labels{font-size:9px}.machine{min-height:185px;padding:18px}.machine h2{font-size:21px}.machine small{font-size:9px}.profile b{font-size:14px}.profile span{font-size:12px;color:#9aabb3}.metrics small{font-size:9px}.metrics b{font-size:13px}.transport strong{font-size:10px}.transport span{font-size:11px;color:#91a1aa}.orbit{width:98px;height:98px}.orbit b{font-size:21px}
.stage{padding:13px 14px}.stage .num,.stage em{font-size:9px}.stage b{font-size:13px}
.work{grid-template-columns:minmax(0,1fr);gap:16px}.panel{border-color:#34434c}.head{padding:18px 20px}.head h3{font-size:21px}.status{font-size:10px;max-width:55%}.body{padding:20px}
.next{padding:17px 18px;border-color:rgba(70,228,255,.5);background:linear-gradient(90deg,rgba(70,228,255,.10),rgba(114,237,189,.035));box-shadow:inset 3px 0 0 var(--cyan)}.next span{font-size:9px;color:#9cabb2}.next b{font-size:19px;margin-top:6px}.next small{font-size:12px;color:#a7b6bd;margin-top:6px}.next .next-state{font-size:10px;padding:9px 11px}
.field label{font-size:10px;color:#9bacb5}.field input,.field select{height:50px;padding:0 13px;font-size:14px;border-color:#465862;background:#0b1216}.profilechoicehint{margin-top:7px;color:#8fa0a9;font-size:11px;line-height:1.4}.code{font-size:22px!important}.identitybar{display:grid;grid-template-columns:minmax(0,1fr) auto;gap:12px;align-items:center;margin-top:12px;padding:13px 14px;border:1px solid #354852;background:#0b1216}.identitybar span{display:block;font:800 9px Consolas;letter-spacing:.09em;color:#82959f}.identitybar b{display:block;margin-top:5px;font-size:15px;color:#eef5f7}.identitybar .btn{min-width:190px}.identitybar.waiting{opacity:.65}
.actions{gap:10px;margin-top:14px}.btn{min-height:52px;padding:0 16px;border:1px solid #536772;background:#162027;color:#f3f7f8;font-size:13px;font-weight:750;letter-spacing:.01em}.btn:hover{background:#1d2a31;border-color:#8aa2ae}.btn.primary,.btn.recommended{background:linear-gradient(135deg,#55e6ff,#7ef0c0);color:#061014;border-color:#8cf0e1;box-shadow:0 0 0 1px rgba(85,230,255,.18),0 8px 26px rgba(70,228,255,.11);font-weight:850}.btn:disabled{opacity:.28}.card{padding:15px;border-color:#2d3d46}.card b{font-size:13px}.card p{font-size:12px;color:#a0afb7;line-height:1.5}.progress{height:5px}
.secondary{margin-top:12px;border:1px solid #30404a;background:#0a1014}.secondary summary{padding:13px 15px;cursor:pointer;font-size:12px;font-weight:750;color:#b9c5ca}.secondary .secondary-body{padding:0 14px 14px}
.check{padding:13px;grid-template-columns:32px 1fr}.ico{width:28px;height:28px}.check b{font-size:13px}.check span:last-child{font-size:11px;color:#98a8b0}.drawer summary{font-size:11px;padding:14px}.toggle{font-size:11px;color:#a0afb7;margin-top:11px}.passwordbox{margin-top:13px;padding:14px;border:1px solid #33454e;background:#0a1115}.passwordbox p{margin:8px 0 0;color:#9babb3;font-size:11px;line-height:1.5}.passwordtoggle{font-size:12px;color:#e6edef;font-weight:700}.password-actions{grid-template-columns:repeat(2,1fr)}.passwordstatus{margin-top:9px;color:#7f929c;font:700 9px Consolas}.footer{font-size:9px;line-height:1.5}
.handoff-panel{display:none}.handoff-panel.ready{display:block}
.templatebar{display:grid;grid-template-columns:minmax(0,1fr) auto auto;gap:10px;align-items:end;margin-top:12px;padding:13px 14px;border:1px solid #30434d;background:#0a1115}.templatebar .field{min-width:0}.templatebar .btn{min-width:160px}
.readiness-card{margin-top:14px;border:1px solid #30444e;background:linear-gradient(135deg,#0a1217,#091014);padding:16px}.readiness-head{display:flex;justify-content:space-between;gap:12px;align-items:center}.readiness-head b{font-size:16px}.readiness-state{font:800 9px Consolas;padding:7px 9px;border:1px solid #36515d;color:var(--cyan)}.readiness-state.blocked{color:#ffb4a8;border-color:#6f3d37}.readiness-state.ready_with_review{color:var(--warn);border-color:#6b5831}.readiness-summary{margin:8px 0 0;color:#a8b7be;font-size:12px;line-height:1.5}.readiness-metrics{display:grid;grid-template-columns:repeat(7,1fr);gap:1px;margin-top:13px;background:#26363f;border:1px solid #26363f}.readiness-metrics div{background:#0b1216;padding:10px}.readiness-metrics small{display:block;font:800 8px Consolas;color:#71838c}.readiness-metrics b{display:block;margin-top:5px;font-size:13px}.findings{margin:12px 0 0;padding-left:18px;color:#a7b5bc;font-size:11px;line-height:1.55}.appplan{margin-top:12px;max-height:210px;overflow:auto;border-top:1px solid #26353e}.appitem{display:grid;grid-template-columns:minmax(0,1fr) 90px 1.3fr;gap:10px;padding:8px 0;border-bottom:1px solid #1e2a31;font-size:10px}.appitem b{font-size:11px}.appitem em{font-style:normal;font:800 8px Consolas;color:var(--cyan)}.appitem span{color:#899aa3}.reportline{margin-top:10px;color:#7f919a;font:700 9px Consolas;word-break:break-all}
@media(max-width:1050px){.usage-guide{grid-template-columns:1fr}.guide-arrow{transform:rotate(90deg);height:24px}.machines,.labels{grid-template-columns:1fr}.transport{min-height:175px}.labels{display:none}.intro{align-items:flex-start;flex-direction:column}.rolewrap{align-items:flex-start;width:100%}.roles{width:100%}.roles button{flex:1}.grid{grid-template-columns:1fr}.viewport{padding:18px}.intro h1{font-size:32px}}
</style>
</head>
<body>
<div class=""app"">
<header class=""top""><div class=""brand""><span class=""mark""></span><strong>melnerix<em>.ai</em></strong><span class=""product"">ZenlaNex</span></div><div class=""topstate""><span class=""opstate"" id=""opState"">READY</span><div class=""online"">READY</div></div></header>
<div class=""viewport""><div class=""shell"">
<section class=""intro""><div><div class=""eyebrow"">Move to a new PC without starting over</div><h1>Migration. <span>Done right.</span></h1></div><div class=""rolewrap""><div class=""rolehint"">WHICH COMPUTER IS THIS?</div><div class=""roles""><button id=""roleDest"" class=""on"">NEW PC</button><button id=""roleSource"">OLD PC</button></div></div></section>

<section class=""usage-guide"">
<div class=""guide-step""><b>STEP 1 · NEW PC</b><strong>Start here</strong><span>Open Sysazo on the new computer and create a short connection code.</span></div>
<div class=""guide-arrow"">→</div>
<div class=""guide-step""><b>STEP 2 · OLD PC</b><strong>Check and transfer</strong><span>Open Sysazo on the old computer, choose the Windows user, review what will move, enter the code, and start the transfer.</span></div>
<div class=""guide-arrow"">→</div>
<div class=""guide-step""><b>STEP 3 · NEW PC</b><strong>Finish setup</strong><span>Return to the new computer. Sysazo restores your files and settings, then helps finish apps, printers, shared drives, and final checks.</span></div>
</section>

<section class=""hero"">
<div class=""labels""><span>SOURCE / OLD-PC</span><span>TRANSFER PATH</span><span>DESTINATION / NEW-PC</span></div>
<div class=""machines"">
<article class=""machine""><div class=""machine-top""><div><small>OLD PC</small><h2 id=""sourceMachine"">Waiting for source</h2></div><span class=""badge"" id=""sourceBadge"">READY</span></div><div class=""profile""><small>WINDOWS USER</small><b id=""sourceProfileName"">Choose a Windows user</b><span id=""sourceProfilePath"">Sysazo will check what belongs to this user</span></div><div class=""metrics""><div><small>FILES</small><b id=""files"">—</b></div><div><small>DATA</small><b id=""bytes"">—</b></div><div><small>APPS</small><b id=""apps"">—</b></div><div><small>DRIVES</small><b id=""drives"">—</b></div></div></article>
<div class=""transport""><div class=""orbit""><b id=""transportPct"">0%</b></div><strong id=""transportTitle"">READY TO PAIR</strong><span id=""transportMeta"">Local/network or encrypted relay</span><div class=""rail""><i id=""transportRail""></i></div></div>
<article class=""machine""><div class=""machine-top""><div><small>NEW PC</small><h2 id=""destMachine"">This PC</h2></div><span class=""badge"">READY</span></div><div class=""profile""><small>NEW PC ACCOUNT</small><b id=""destProfileName"">Automatic</b><span id=""destProfilePath"">Sysazo will match or create the Windows account automatically</span></div><div class=""metrics""><div><small>PAIR</small><b id=""pairMetric"">Waiting</b></div><div><small>RESTORE</small><b id=""restoreMetric"">Not started</b></div><div><small>HANDOFF</small><b id=""handoffMetric"">Pending</b></div><div><small>PRINTERS</small><b id=""planMetric"">Waiting</b></div></div></article>
</div>
<div class=""stages""><div class=""stage active"" id=""stageInventory""><span class=""num"">01</span><b>What Sysazo found</b><em>SCAN</em></div><i class=""connector"" id=""conn1""></i><div class=""stage"" id=""stageTransfer""><span class=""num"">02</span><b>Transfer</b><em>WAITING</em></div><i class=""connector"" id=""conn2""></i><div class=""stage"" id=""stageVerify""><span class=""num"">03</span><b>Verify</b><em>QUEUED</em></div></div>
</section>

<section class=""work"">
<article class=""panel""><div class=""head""><div><div class=""eyebrow"" id=""workEye"">Destination / New PC</div><h3 id=""workTitle"">Create the migration.</h3></div><div class=""status"" id=""workStatus"">Ready</div></div><div class=""body"">
<div class=""next""><div><span>RECOMMENDED NEXT STEP</span><b id=""nextAction"">Create the migration on this PC</b><small id=""nextDetail"">Generate a one-time pairing code for the old PC.</small></div><span class=""next-state"" id=""nextState"">READY</span></div>
<div id=""destinationWork"">
<div class=""grid""><div class=""field""><label>Windows account override</label><select id=""targetProfile""></select><div class=""profilechoicehint"" id=""targetProfileHintVisual"">Automatic is recommended. Sysazo will create or use the matching Windows account for you.</div></div><div class=""field""><label>One-time pairing code</label><input class=""code"" id=""destCode"" readonly value=""Not created""></div></div>
<div class=""actions""><button class=""btn primary"" data-action=""createSession"">1 · Start on this new PC</button><button class=""btn"" id=""receiveBtn"" data-action=""receiveRemote"">2 · Receive from old PC</button><button class=""btn"" id=""restoreReceivedBtn"" data-action=""restoreReceived"">3 · Finish moving everything</button></div>
<details class=""secondary""><summary>Advanced restore options</summary><div class=""secondary-body""><div class=""actions""><button class=""btn"" data-action=""refreshDest"">Refresh transfer</button><button class=""btn"" data-action=""restoreLocal"">Restore from a saved transfer</button><button class=""btn"" data-action=""showPlan"">Review transfer details</button></div></div></details>
<div class=""card""><b>New PC status</b><p id=""destStatus"">Start here on the new PC. Sysazo will give you a short code to enter on the old PC.</p><div class=""progress""><span id=""destProgress""></span></div></div>
</div>
<div id=""sourceWork"" class=""hidden"">
<div class=""grid""><div class=""field""><label>Windows user to move</label><select id=""sourceProfile""></select></div><div class=""field""><label>Pairing code from New PC</label><input class=""code"" id=""sourceCode"" placeholder=""ABC123""></div></div>
<div class=""templatebar""><div class=""field""><label>Migration setup</label><select id=""migrationTemplate""></select></div><button class=""btn"" data-action=""saveTemplate"">Save these settings</button><button class=""btn"" data-action=""chooseOfflineProfile"">Use old/offline drive</button></div>
<div class=""identitybar""><div><span>WINDOWS USER BEING MOVED</span><b id=""sourceUsername"">Select a profile</b></div><button class=""btn"" data-action=""copySourceUsername"">Copy name</button></div>
<div class=""passwordbox"">
<label class=""toggle passwordtoggle""><input id=""passwords"" type=""checkbox""> Move saved browser passwords</label>
<p>Firefox passwords can move automatically. Chrome and Edge require one quick password export on the old PC; Sysazo encrypts it immediately for the transfer.</p>
<div class=""actions password-actions""><button class=""btn"" data-action=""openChromePasswords"">Open Chrome passwords</button><button class=""btn"" data-action=""attachChromePasswords"">Attach Chrome export</button><button class=""btn"" data-action=""openEdgePasswords"">Open Edge passwords</button><button class=""btn"" data-action=""attachEdgePasswords"">Attach Edge export</button></div>
<div class=""passwordstatus"" id=""passwordStatus"">Password migration is off.</div>
</div>
<div class=""actions""><button class=""btn primary"" data-action=""scan"">1 · Check this old PC</button><button class=""btn"" data-action=""readiness"">2 · Review what will move</button><button class=""btn"" data-action=""pair"">3 · Connect to new PC</button><button class=""btn"" id=""sendBtn"" data-action=""sendRemote"">4 · Start transfer</button></div>
<details class=""secondary""><summary>Advanced transfer options</summary><div class=""secondary-body""><div class=""actions""><button class=""btn"" data-action=""bundle"">Create a saved transfer</button></div></div></details>
<div class=""card""><b>Old PC status</b><p id=""sourceStatus"">Choose the Windows user above, check this PC, then connect it to the new PC.</p><div class=""progress""><span id=""sourceProgress""></span></div></div>
<div class=""card""><b>What Sysazo found</b><p id=""inventoryText"">Source inventory will appear here after scanning.</p></div>
<div class=""readiness-card"" id=""readinessCard""><div class=""readiness-head""><div><div class=""eyebrow"">Before you start</div><b id=""readinessTitle"">Not scanned</b></div><span class=""readiness-state"" id=""readinessState"">WAITING</span></div><p class=""readiness-summary"" id=""readinessSummary"">Choose the Windows user above, then check this old PC.</p><div class=""readiness-metrics""><div><small>FILES</small><b id=""readyFiles"">—</b></div><div><small>DATA</small><b id=""readyBytes"">—</b></div><div><small>AUTO APPS</small><b id=""readyAutoApps"">—</b></div><div><small>CHECK APPS</small><b id=""readyReviewApps"">—</b></div><div><small>PRINTERS</small><b id=""readyPrinters"">—</b></div><div><small>LOCAL ETA*</small><b id=""readyLocal"">—</b></div><div><small>REMOTE ETA*</small><b id=""readyRemote"">—</b></div></div><ul class=""findings"" id=""readinessFindings""><li>Readiness findings will appear here.</li></ul><div class=""appplan"" id=""appPlan""></div><div class=""reportline"">* Planning estimates use 80 MB/s local and 20 MB/s remote throughput; actual transfer time varies.</div></div>
</div>
</div></article>

<aside class=""panel handoff-panel"" id=""handoffPanel""><div class=""head""><div><div class=""eyebrow"">Step 3 · Finish setup</div><h3>Make sure everything is ready.</h3></div></div><div class=""body"">
<div class=""check""><span class=""ico"">✓</span><div><b>Windows account</b><span id=""handoffStatus"">Not checked yet.</span></div></div>
<div class=""check warn""><span class=""ico"">!</span><div><b>Shared drives</b><span id=""networkStatus"">Not checked yet.</span></div></div>
<div class=""check""><span class=""ico"">✓</span><div><b>Data verification</b><span id=""dataVerifyStatus"">Not checked yet.</span></div></div>
<div class=""check""><span class=""ico"">✓</span><div><b>Printers</b><span id=""printerStatus"">Not checked yet.</span></div></div>
<div class=""actions""><button class=""btn"" data-action=""verifyHandoff"">Check Windows account</button><button class=""btn"" data-action=""verifyDrives"">Check shared drives</button><button class=""btn"" data-action=""verifyData"">Check moved files</button><button class=""btn"" data-action=""restorePrinters"">Restore printers</button><button class=""btn"" data-action=""rehydrateApps"">Restore supported apps</button><button class=""btn"" data-action=""exportReport"">Save migration report</button><button class=""btn"" data-action=""importChromePasswords"">Import Chrome passwords</button><button class=""btn"" data-action=""importEdgePasswords"">Import Edge passwords</button></div><div class=""reportline"" id=""reportPath"">No migration report created yet.</div>
<details class=""drawer""><summary>Advanced options</summary><div class=""drawer-content"">
<div class=""actions""><button class=""btn"" data-action=""addExtra"">Add extra folder</button><button class=""btn"" data-action=""clearExtra"">Clear extra folders</button><button class=""btn"" data-action=""excludeFolder"">Exclude folder</button><button class=""btn"" data-action=""excludePattern"">Exclude pattern</button><button class=""btn"" data-action=""clearExclusions"">Clear exclusions</button><button class=""btn"" data-action=""refreshProfiles"">Refresh Windows users</button><button class=""btn"" data-action=""createUser"">Create Windows user</button><button class=""btn"" data-action=""rename"">Use old PC name</button><button class=""btn"" data-action=""joinDomain"">Join work domain</button><button class=""btn"" data-action=""installUser"">Install Sysazo for user</button></div>
<label class=""toggle""><input id=""overwrite"" type=""checkbox""> Replace newer files on the new PC (advanced)</label>
<label class=""toggle""><input id=""safe"" type=""checkbox"" checked> Restore browser and Windows settings</label>
<label class=""toggle""><input id=""additional"" type=""checkbox""> Put extra folders back where they came from</label>
<div class=""footer""><span id=""extraFolders"">No extra folders selected.</span><br><span id=""exclusions"">No exclusions configured.</span><br><span id=""build"">ZenlaNex 0.10 private preview</span></div>
</div></details>
</div></aside>
</section>
</div></div></div>

<script>
const $=s=>document.querySelector(s);let role='destination';
function send(action,p={}){window.chrome?.webview?.postMessage(JSON.stringify({action,...p}))}
function esc(v){return String(v??'').replace(/[&<>""']/g,c=>({'&':'&amp;','<':'&lt;','>':'&gt;','""':'&quot;',""'"":'&#39;'}[c]))}
function setRole(r){role=r;$('#roleDest').classList.toggle('on',r==='destination');$('#roleSource').classList.toggle('on',r==='source');$('#destinationWork').classList.toggle('hidden',r!=='destination');$('#sourceWork').classList.toggle('hidden',r!=='source');$('#workEye').textContent=r==='destination'?'This computer · New PC':'This computer · Old PC';$('#workTitle').textContent=r==='destination'?'Start here, then move to the old PC.':'Scan this PC, pair it, then transfer.';send('setRole',{role:r})}
function sel(el,items,index){el.innerHTML='';(items||[]).forEach(p=>{let o=document.createElement('option');o.value=p.index;o.textContent=p.label;o.selected=p.index===index;el.appendChild(o)});if(!el.options.length){let o=document.createElement('option');o.textContent='No profiles found';el.appendChild(o)}}
function targetSel(el,items,index,sourceUser,matches,targetOverride){
 el.innerHTML='';
 let auto=document.createElement('option');
 auto.value='__auto__';
 auto.textContent=sourceUser
   ? 'Automatic — use transferred username ('+sourceUser+')'
   : 'Automatic — use transferred username (recommended)';
 el.appendChild(auto);
 (items||[]).forEach(p=>{
   let o=document.createElement('option');
   o.value=p.index;
   o.textContent='Override — '+p.label;
   o.selected=p.index===index;
   el.appendChild(o)
 });
 if(targetOverride&&index>=0){el.value=String(index)}
 else{el.value='__auto__'}
}
function templateSel(el,items,selected){
 const current=el.value;el.innerHTML='';
 (items||[]).forEach(t=>{let o=document.createElement('option');o.value=t.name;o.textContent=t.name;el.appendChild(o)});
 if(selected&&[...el.options].some(o=>o.value===selected))el.value=selected;else if(current&&[...el.options].some(o=>o.value===current))el.value=current;
}
function pct(v){return Math.max(0,Math.min(100,Number(v)||0))}
function apply(s){
 const inv=s.inventory,sp=pct(s.sourceProgress),dp=pct(s.destProgress),tp=Math.max(sp,dp);
 $('#destMachine').textContent=s.machine||'This PC';$('#sourceMachine').textContent=inv?.computer||'Waiting for source';
 sel($('#sourceProfile'),s.sourceProfiles,s.selectedSource);targetSel($('#targetProfile'),s.targetProfiles,s.selectedTarget,s.sourceUserFromPackage||'',!!s.destinationMatchesSource,!!s.targetOverride);templateSel($('#migrationTemplate'),s.templates||[],s.selectedTemplate||'Recommended');
 $('#sourceProfileName').textContent=$('#sourceProfile').selectedOptions[0]?.textContent||'Choose a Windows user';$('#destProfileName').textContent=$('#targetProfile').selectedOptions[0]?.textContent||'Automatic';
 $('#sourceProfilePath').textContent=inv?.profile||'Choose a Windows user and check this PC';$('#destProfilePath').textContent=s.targetHint||'Sysazo will match the Windows account automatically';
 $('#files').textContent=inv?Number(inv.files||0).toLocaleString():'—';$('#bytes').textContent=inv?.bytesText||'—';$('#apps').textContent=inv?.apps??'—';$('#drives').textContent=inv?.drives??'—';
 $('#destCode').value=s.destCode||'Not created';$('#sourceCode').value=s.sourceCode||$('#sourceCode').value;$('#destStatus').textContent=s.destStatus||'';$('#sourceStatus').textContent=s.sourceStatus||'';$('#inventoryText').textContent=s.inventoryText||'Source inventory will appear here after scanning.';
 $('#handoffStatus').textContent=s.handoffStatus||'Not checked yet.';$('#networkStatus').textContent=s.networkStatus||'Not checked yet.';$('#extraFolders').textContent=s.extraFolders||'';$('#exclusions').textContent=s.exclusions||'';$('#build').textContent=s.build||'';
 $('#sourceUsername').textContent=s.selectedSourceUsername||'Choose a Windows user';
 const packageUser=s.sourceUserFromPackage||'';
 $('#targetProfileHintVisual').textContent=packageUser
   ? 'Sysazo will use '+packageUser+' on the new PC. If that Windows account does not exist yet, Sysazo will create it automatically.'
   : 'Automatic is recommended. Sysazo will use the Windows user from the old PC and create the matching account on the new PC if needed.';
 $('#sourceProgress').style.width=sp+'%';$('#destProgress').style.width=dp+'%';$('#transportPct').textContent=tp+'%';$('#transportRail').style.width=tp+'%';
 const busy=!!s.busyAction;const actionNames={createSession:'CREATING MIGRATION',refreshDest:'REFRESHING',scan:'CHECKING OLD PC',pair:'CONNECTING PCS',bundle:'BUILDING BUNDLE',sendRemote:'SENDING ENCRYPTED MIGRATION',receiveRemote:'RECEIVING MIGRATION',restoreReceived:'RESTORING PACKAGE',restoreLocal:'RESTORING LOCAL BUNDLE',verifyHandoff:'CHECKING WINDOWS ACCOUNT',verifyDrives:'CHECKING SHARED DRIVES',createUser:'CREATING USER',createMatchingUser:'CREATING MATCHING USER',rename:'RENAMING PC',joinDomain:'JOINING DOMAIN',installUser:'INSTALLING FOR USER',showPlan:'LOADING PLAN',addExtra:'SELECTING FOLDER',clearExtra:'CLEARING FOLDERS',excludeFolder:'ADDING EXCLUSION',excludePattern:'ADDING EXCLUSION',clearExclusions:'CLEARING EXCLUSIONS',refreshProfiles:'REFRESHING PROFILES',attachChromePasswords:'PROTECTING CHROME PASSWORD EXPORT',attachEdgePasswords:'PROTECTING EDGE PASSWORD EXPORT',importChromePasswords:'IMPORTING CHROME PASSWORDS',importEdgePasswords:'IMPORTING EDGE PASSWORDS',readiness:'CHECKING WHAT WILL MOVE',chooseOfflineProfile:'LOADING OFFLINE PROFILE',rehydrateApps:'RESTORING APPS',verifyData:'VERIFYING MIGRATED DATA',exportReport:'CREATING REPORT',saveTemplate:'SAVING SETTINGS',restorePrinters:'RESTORING PRINTERS'};
 $('#opState').textContent=busy?(actionNames[s.busyAction]||'WORKING'):'READY';$('#opState').classList.toggle('busy',busy);
 document.querySelectorAll('[data-action]').forEach(b=>b.disabled=busy);
 $('#sendBtn').disabled=busy||!s.sendRemoteEnabled;$('#receiveBtn').disabled=busy||!s.receiveRemoteEnabled;$('#restoreReceivedBtn').disabled=busy||!s.restoreReceivedEnabled;
 $('#overwrite').disabled=busy;$('#safe').disabled=busy;$('#additional').disabled=busy;$('#passwords').disabled=busy;
 $('#overwrite').checked=!!s.overwriteExisting;$('#safe').checked=s.restoreSafeHandoff!==false;$('#additional').checked=!!s.restoreAdditional;$('#passwords').checked=!!s.migratePasswords;
 const pwExports=s.passwordExports||[];
 $('#passwordStatus').textContent=!s.migratePasswords?'Password migration is off.':pwExports.length?('Password migration enabled · protected exports: '+pwExports.join(', ')):'Password migration enabled · Firefox automatic; Chrome/Edge export optional.';
 const r=s.readiness||{status:'not_scanned',summary:'Choose the Windows user, then check the old PC.'};
 $('#readinessState').textContent=(r.status||'not_scanned').replaceAll('_',' ').toUpperCase();$('#readinessState').className='readiness-state '+(r.status||'');
 $('#readinessTitle').textContent=r.status==='blocked'?'Migration blocked':r.status==='ready'?'Ready to migrate':r.status==='ready_with_review'?'Ready with a few checks':'Not scanned';
 $('#readinessSummary').textContent=r.summary||'';
 $('#readyFiles').textContent=r.files!=null?Number(r.files).toLocaleString():'—';$('#readyBytes').textContent=r.bytesText||'—';$('#readyAutoApps').textContent=r.autoApps??'—';$('#readyReviewApps').textContent=r.reviewApps??'—';$('#readyPrinters').textContent=r.printers??'—';$('#readyLocal').textContent=r.localMinutes?('~'+r.localMinutes+' min'):'—';$('#readyRemote').textContent=r.remoteMinutes?('~'+r.remoteMinutes+' min'):'—';
 const findings=r.findings||[];$('#readinessFindings').innerHTML=findings.length?findings.map(x=>'<li>'+esc(x)+'</li>').join(''):'<li>No readiness findings.</li>';
 const aps=r.applications||[];$('#appPlan').innerHTML=aps.slice(0,16).map(a=>{const st=(a.Status||a.status||'').toLowerCase();const label=st==='auto'?'AUTOMATIC':st==='system'?'READY':'CHECK';return '<div class=""appitem""><b>'+esc(a.Name||a.name||'')+'</b><em>'+label+'</em><span>'+esc(a.Note||a.note||'')+'</span></div>'}).join('');
 const dv=s.dataVerification||{status:'not_checked',score:0};
 $('#dataVerifyStatus').textContent=dv.status==='not_checked'?'Not checked yet.':(dv.status==='verified'?('Verified · '+dv.score+'%'):('Check needed · '+dv.score+'%'));
 const pr=s.printers||{total:0,automatic:0,manual:0,restoreStatus:'not_run',ready:0,needsAction:0};
 $('#printerStatus').textContent=pr.total===0?'No printers found.':pr.restoreStatus==='not_run'?(pr.total+' found · '+pr.automatic+' can be restored automatically'):pr.restoreStatus==='ready'?('Ready · '+pr.ready+'/'+pr.total):('Restored '+pr.ready+'/'+pr.total+' · '+pr.needsAction+' need a quick setup step');
 $('#reportPath').textContent=s.lastReportPath?('Latest report: '+s.lastReportPath):'No migration report created yet.';
 let paired=sp>=15||dp>=15,done=tp>=100,scanned=!!inv;
 $('#stageInventory').className='stage '+(scanned?'complete':'active');$('#stageInventory').querySelector('em').textContent=scanned?'READY':'SCAN';
 $('#conn1').className='connector '+(paired?'complete':'');$('#stageTransfer').className='stage '+(paired&&!done?'active':done?'complete':'');$('#stageTransfer').querySelector('em').textContent=done?'DONE':tp>15?tp+'%':paired?'READY':'WAITING';
 $('#conn2').className='connector '+(done?'complete':'');$('#stageVerify').className='stage '+(done?'active':'');$('#stageVerify').querySelector('em').textContent=done?'VERIFY':'QUEUED';
 $('#pairMetric').textContent=paired?'Paired':'Waiting';$('#restoreMetric').textContent=done?'Transferred':'Not started';$('#handoffMetric').textContent=(s.handoffStatus||'').toLowerCase().includes('ready')?'Ready':'Pending';$('#planMetric').textContent=(s.printers?.total??0)+' found';
 $('#transportTitle').textContent=done?'TRANSFER COMPLETE':tp>15?'TRANSFER ACTIVE':paired?'SECURE PAIR READY':'READY TO PAIR';$('#transportMeta').textContent=role==='destination'?(s.destStatus||'Ready'):(s.sourceStatus||'Ready');$('#workStatus').textContent=busy?(actionNames[s.busyAction]||'Working…'):$('#transportMeta').textContent;
 let nextAction='Create the migration on this PC',nextDetail='Generate a one-time pairing code for the old PC.',nextState='READY';
 if(role==='source'){
   if(!scanned){nextAction='Check this old PC';nextDetail='Sysazo will find the files, apps, printers, browser data, and shared drives that should move.';nextState='STEP 1'}
   else if(!r.status||r.status==='not_scanned'){nextAction='Review what will move';nextDetail='Check your files, apps, printers, browser data, and anything that may need a quick setup step.';nextState='PLAN'}
   else if(r.status==='blocked'){nextAction='Resolve readiness blocker';nextDetail=r.summary||'Resolve the blocking readiness item before transfer.';nextState='BLOCKED'}
   else if(!paired){nextAction='Pair this old PC to the destination';nextDetail='Everything has been checked. Enter the short code from the new PC to connect the two computers.';nextState='STEP 3'}
   else if(!done){nextAction=s.sendRemoteEnabled?'Send the encrypted migration':'Create the local/network bundle';nextDetail=s.sendRemoteEnabled?'The paired destination is ready to receive the encrypted package.':'Build the migration bundle, then move it to the destination.';nextState='STEP 4'}
   else{nextAction='Source transfer complete';nextDetail='Move to the new PC and let Sysazo finish your files, apps, printers, and final checks.';nextState='DONE'}
 }else{
   if(!s.destCode){nextAction='Create the migration on this PC';nextDetail='Generate a one-time pairing code for the old PC.';nextState='STEP 1'}
   else if(!done && s.receiveRemoteEnabled){nextAction='Receive the encrypted migration';nextDetail=s.sourceUserFromPackage?'Sysazo will use '+s.sourceUserFromPackage+' automatically on this PC.':'The old PC is connected and ready to send your migration.';nextState='STEP 2'}
   else if(!done){nextAction='Pair or restore the source package';nextDetail='Use the pairing code on the old PC, or restore a local migration bundle.';nextState='STEP 2'}
   else{nextAction='Finish setting up the new PC';nextDetail='Check the Windows account, shared drives, printers, apps, and moved files.';nextState='VERIFY'}
 }
 if(busy){nextAction=actionNames[s.busyAction]||'Migration operation running';nextDetail='ZenlaNex is working. Additional actions are temporarily locked.';nextState='WORKING'}
 $('#nextAction').textContent=nextAction;$('#nextDetail').textContent=nextDetail;$('#nextState').textContent=nextState;
 let recommendedAction='';
 if(role==='source'){recommendedAction=!scanned?'scan':(!r.status||r.status==='not_scanned'||r.status==='blocked')?'readiness':!paired?'pair':!done?(s.sendRemoteEnabled?'sendRemote':'bundle'):''}
 else{recommendedAction=!s.destCode?'createSession':(!done&&s.receiveRemoteEnabled&&!s.sourceUserFromPackage)?'receiveRemote':done?'verifyHandoff':''}
 document.querySelectorAll('[data-action]').forEach(b=>b.classList.toggle('recommended',!!recommendedAction&&b.dataset.action===recommendedAction));
 $('#handoffPanel').classList.toggle('ready',done);
}
window.chrome?.webview?.addEventListener('message',e=>apply(typeof e.data==='string'?JSON.parse(e.data):e.data));
$('#roleDest').onclick=()=>setRole('destination');$('#roleSource').onclick=()=>setRole('source');
document.querySelectorAll('[data-action]').forEach(b=>b.onclick=()=>send(b.dataset.action));
$('#sourceProfile').onchange=e=>send('selectSource',{index:Number(e.target.value)});
$('#migrationTemplate').onchange=e=>send('applyTemplate',{name:e.target.value});
$('#targetProfile').onchange=e=>{
 const value=e.target.value;
 if(value==='__auto__'){send('clearTarget');return}
 send('selectTarget',{index:Number(value)})
};
$('#sourceCode').oninput=e=>send('setCode',{value:e.target.value});
$('#overwrite').onchange=e=>send('setOption',{name:'overwriteExisting',value:e.target.checked});$('#safe').onchange=e=>send('setOption',{name:'restoreSafeHandoff',value:e.target.checked});$('#additional').onchange=e=>send('setOption',{name:'restoreAdditional',value:e.target.checked});$('#passwords').onchange=e=>send('setOption',{name:'migratePasswords',value:e.target.checked});
</script>
</body>
</html>";
}
