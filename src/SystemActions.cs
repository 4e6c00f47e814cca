/*
 * Runs Windows setup steps after a migration: renaming the computer, creating or repairing a local
 * account, and joining a domain. Each public method trims and validates its input, doubles single
 * quotes so the value fits inside a single-quoted PowerShell literal, and builds a script.
 * RunElevatedPowerShellAsync then runs that script in an elevated, visible window, where the user
 * answers any password or credential prompt. The method awaits exit and turns a nonzero exit code
 * into an exception.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZenlaNex;

public static class SystemActions
{
    /// <summary>
    /// Allows 1–15 letters, digits or hyphens, with no hyphen at either end. "PC-01" matches; "-PC"
    /// and any 16-character name do not.
    /// </summary>
    private static readonly Regex ComputerName = new("^[A-Za-z0-9](?:[A-Za-z0-9-]{0,13}[A-Za-z0-9])?$", RegexOptions.Compiled);
    /// <summary>
    /// The lookahead limits the whole name to 1–253 characters. Each dot-separated label is 1–63
    /// characters and starts and ends with a letter or digit. "corp.example.com" matches, and a
    /// single label such as "corp" also matches.
    /// </summary>
    private static readonly Regex DomainName = new(@"^(?=.{1,253}$)(?:[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?\.)*[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?$", RegexOptions.Compiled);

    public static async Task RenameComputerAsync(string newName)
    {
        // Null becomes empty, which then fails the pattern and raises ArgumentException.
        newName = (newName ?? "").Trim();
        if (!ComputerName.IsMatch(newName))
            throw new ArgumentException("Computer name must be 1–15 characters and use only letters, numbers, or hyphens.");
        string escaped = newName.Replace("'", "''");
        await RunElevatedPowerShellAsync($"Rename-Computer -NewName '{escaped}' -Force");
    }

    public static async Task CreateLocalUserInteractiveAsync(string userName)
    {
        userName = (userName ?? "").Trim();
        // Names are 1–20 characters, none of the listed characters may appear, and "." and ".."
        // are refused. An apostrophe is allowed here, which is why the doubling below matters.
        bool invalid = userName.Length is < 1 or > 20 ||
            userName.IndexOfAny(new[] { '"', '/', '\\', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>', '@' }) >= 0 ||
            userName is "." or "..";
        if (invalid)
            throw new ArgumentException("Enter a valid Windows local user name (1–20 characters).");
        // Turns O'Neil into O''Neil, so inside '...' PowerShell reads it back as the single name
        // O'Neil.
        string escaped = userName.Replace("'", "''");

        // Script order: find the user, or prompt in the window for a password and create it. Then
        // enable it, ensure membership in Users, note an explicit UserList hide, and create a
        // profile through userenv CreateProfile if none is registered. Next it checks that the
        // profile path exists, throwing otherwise, and prints status plus warnings. An existing
        // user skips the password prompt and keeps its password.
        string command =
            $"$name='{escaped}'; " +
            "$user=Get-LocalUser -Name $name -ErrorAction SilentlyContinue; " +
            "if($null -eq $user){ " +
            "$pw=Read-Host ('Enter a password for the new local user ' + $name) -AsSecureString; " +
            "if($null -eq $pw){ throw 'User creation cancelled' }; " +
            "New-LocalUser -Name $name -Password $pw -AccountNeverExpires | Out-Null; " +
            "$user=Get-LocalUser -Name $name -ErrorAction Stop; " +
            "}; " +
            "if(-not $user.Enabled){ Enable-LocalUser -Name $name; $user=Get-LocalUser -Name $name }; " +
            // Do not reference the 'Users' group by name: it is localized and
            // can return null on non-English Windows editions. Use its well-known
            // local SID and add the user if it is not yet a member.
            "$usersGroup=(Get-LocalGroup -SID 'S-1-5-32-545' -ErrorAction Stop).Name; " +
            "$member=Get-LocalGroupMember -Group $usersGroup -ErrorAction SilentlyContinue | Where-Object { $_.SID -eq $user.SID }; " +
            "if($null -eq $member){ Add-LocalGroupMember -Group $usersGroup -Member $name }; " +
            // Windows hides SpecialAccounts\UserList=0 from the targeted
            // sign-in screen. Only detect and report that explicit hide value here.
            "$userList='HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\SpecialAccounts\\UserList'; " +
            "$hidden=$false; if(Test-Path $userList){ $v=(Get-ItemProperty -Path $userList -Name $name -ErrorAction SilentlyContinue).$name; if($null -ne $v -and [int]$v -eq 0){ $hidden=$true } }; " +
            // Add-LocalUser/New-LocalUser does not necessarily create a profile
            // until the account has a real interactive logon. Call Windows's
            // CreateProfile API explicitly so the account is usable like a normal
            // newly created user on this PC.
            "$existing=Get-CimInstance Win32_UserProfile -ErrorAction SilentlyContinue | Where-Object { $_.SID -eq $user.SID.Value }; " +
            "if($null -eq $existing){ " +
            "$src='using System; using System.Text; using System.Runtime.InteropServices; public static class SysazoProfileNative { [DllImport(\"userenv.dll\", CharSet=CharSet.Unicode, SetLastError=true)] public static extern int CreateProfile(string pszUserSid, string pszUserName, StringBuilder pszProfilePath, uint cchProfilePath); }'; " +
            "Add-Type -TypeDefinition $src -ErrorAction Stop; " +
            "$buf=New-Object System.Text.StringBuilder 260; $hr=[SysazoProfileNative]::CreateProfile($user.SID.Value,$user.Name,$buf,[uint32]$buf.Capacity); " +
            "if($hr -ne 0){ throw ('Windows CreateProfile failed with HRESULT 0x{0:X8}' -f ([uint32]$hr)) }; " +
            "}; " +
            "$profile=Get-CimInstance Win32_UserProfile -ErrorAction SilentlyContinue | Where-Object { $_.SID -eq $user.SID.Value } | Select-Object -First 1; " +
            "if($null -eq $profile -or [string]::IsNullOrWhiteSpace($profile.LocalPath) -or -not (Test-Path $profile.LocalPath)){ throw 'The Windows account exists, but its local profile could not be created.' }; " +
            "$cs=Get-CimInstance Win32_ComputerSystem; " +
            "$enum=(Get-ItemProperty -Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System' -Name EnumerateLocalUsers -ErrorAction SilentlyContinue).EnumerateLocalUsers; " +
            "Write-Host ('Sysazo profile ready: ' + $profile.LocalPath); " +
            "Write-Host ('Account enabled: ' + (Get-LocalUser -Name $name).Enabled); " +
            "Write-Host ('Member of local Users: ' + [bool](Get-LocalGroupMember -Group $usersGroup -ErrorAction SilentlyContinue | Where-Object { $_.SID -eq $user.SID })); " +
            "Write-Host ('Explicitly hidden by UserList: ' + $hidden); " +
            "Write-Host ('Domain joined: ' + $cs.PartOfDomain); " +
            "Write-Host ('EnumerateLocalUsers policy: ' + $enum); " +
            "if($hidden){ Write-Warning ('The account is explicitly hidden from the Windows sign-in screen by SpecialAccounts\\UserList. Remove that policy/value before expecting it to enumerate.') }; " +
            "if($cs.PartOfDomain -and $enum -ne 1){ Write-Warning ('This PC is domain joined and Windows may not enumerate local users. The account can still be entered as .\\' + $name + ' from Other user.') }";

        await RunElevatedPowerShellAsync(command);
    }

    /// <summary>
    /// Unlike creation, this needs the account to exist already (Get-LocalUser with Stop). It never
    /// makes a profile: it throws if Windows has none registered for the account's SID.
    /// </summary>
    public static async Task RepairLocalUserHandoffAsync(string userName)
    {
        userName = (userName ?? "").Trim();
        bool invalid = userName.Length is < 1 or > 20 ||
            userName.IndexOfAny(new[] { '"', '/', '\\', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>', '@' }) >= 0 ||
            userName is "." or "..";
        if (invalid)
            throw new ArgumentException("Enter a valid Windows local user name (1–20 characters).");
        string escaped = userName.Replace("'", "''");
        // Enables the account, restores Users membership, deletes a UserList value of 0 so the
        // account shows on the sign-in screen, then requires a profile whose path exists.
        string command =
            $"$name='{escaped}'; $user=Get-LocalUser -Name $name -ErrorAction Stop; " +
            "if(-not $user.Enabled){ Enable-LocalUser -Name $name; $user=Get-LocalUser -Name $name }; " +
            // Do not reference the 'Users' group by name: it is localized and
            // can return null on non-English Windows editions. Use its well-known
            // local SID and add the user if this handoff is being repaired.
            "$usersGroup=(Get-LocalGroup -SID 'S-1-5-32-545' -ErrorAction Stop).Name; " +
            "$member=Get-LocalGroupMember -Group $usersGroup -ErrorAction SilentlyContinue | Where-Object { $_.SID -eq $user.SID }; " +
            "if($null -eq $member){ Add-LocalGroupMember -Group $usersGroup -Member $name }; " +
            "$userList='HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\SpecialAccounts\\UserList'; " +
            "if(Test-Path $userList){ $v=(Get-ItemProperty -Path $userList -Name $name -ErrorAction SilentlyContinue).$name; if($null -ne $v -and [int]$v -eq 0){ Remove-ItemProperty -Path $userList -Name $name -Force } }; " +
            // Do not create a synthetic empty profile here. If Windows does not
            // still know this profile, the source migration did not preserve it
            // correctly and must be repaired by migration rather than by hacking
            // the sign-in screen.
            "$profile=Get-CimInstance Win32_UserProfile -ErrorAction SilentlyContinue | Where-Object { $_.SID -eq $user.SID.Value } | Select-Object -First 1; " +
            "if($null -eq $profile -or [string]::IsNullOrWhiteSpace($profile.LocalPath) -or -not (Test-Path $profile.LocalPath)){ throw 'The local account does not have a registered Windows profile.' }; " +
            "Write-Host ('Sysazo handoff repair complete for ' + $name); " +
            "Write-Host ('Account enabled: ' + (Get-LocalUser -Name $name).Enabled); " +
            "Write-Host ('Member of local Users: ' + [bool](Get-LocalGroupMember -Group $usersGroup -ErrorAction SilentlyContinue | Where-Object { $_.SID -eq $user.SID })); " +
            "Write-Host ('Profile: ' + $profile.LocalPath)";
        await RunElevatedPowerShellAsync(command);
    }

    public static async Task JoinDomainInteractiveAsync(string domain)
    {
        domain = (domain ?? "").Trim();
        if (!DomainName.IsMatch(domain))
            throw new ArgumentException("Enter a valid Active Directory DNS domain name.");
        string escaped = domain.Replace("'", "''");
        // Doubled braces in the interpolated string become single braces in PowerShell.
        // Get-Credential prompts in the window, and a cancelled prompt throws before Add-Computer
        // runs.
        await RunElevatedPowerShellAsync($"$cred=Get-Credential -Message 'Enter credentials authorized to join {escaped}'; if($null -eq $cred){{ throw 'Domain join cancelled' }}; Add-Computer -DomainName '{escaped}' -Credential $cred -Force");
    }

    private static async Task RunElevatedPowerShellAsync(string command)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode gives, so quotes
        // in the script need no shell escaping. The Read-Host appended at the end holds the window
        // open.
        string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command + "; Read-Host 'Press Enter to close this window'"));
        // The runas verb needs UseShellExecute, which is why output is not captured; the window
        // stays visible for prompts and messages, until Enter is pressed at the end.
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoLogo -NoProfile -ExecutionPolicy Bypass -EncodedCommand {encoded}",
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Normal
        };
        using Process process = Process.Start(psi) ?? throw new InvalidOperationException("Could not start elevated PowerShell.");
        // Returns only after the user presses Enter in the window, or after the script ends early
        // on an error.
        await process.WaitForExitAsync();
        // A nonzero exit code becomes an exception, so callers see a failed script as a thrown
        // error.
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"Windows post-migration action exited with code {process.ExitCode}.");
    }
}
