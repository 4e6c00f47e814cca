/*
 * Collects the outcome of a handoff check: profile and account facts, Windows sign-in policy
 * readings, human-readable findings and an overall status. Status starts as repair_required and
 * ReadyForHandoff as false, so an instance that was never evaluated reads as not ready.
 */
namespace ZenlaNex;

public sealed class HandoffCheck
{
    public bool ReadyForHandoff { get; set; }
    public string Status { get; set; } = "repair_required";
    public string SourceName { get; set; } = "";
    public string DestinationName { get; set; } = "";
    public string ResolvedAccount { get; set; } = "";
    public string ProfilePath { get; set; } = "";
    public string Sid { get; set; } = "";
    public bool ProfileExists { get; set; }
    public bool ProfileAssigned { get; set; }
    public bool SourceMatches { get; set; }
    public bool AccountRemapApproved { get; set; }
    public bool IsLocalAccount { get; set; }
    public bool AccountEnabled { get; set; }
    public bool DirectMemberOfUsers { get; set; }
    public bool ExplicitlyHidden { get; set; }
    public bool FirstSignInVerified { get; set; }
    public DateTime? LastLogonLocal { get; set; }
    public bool DontDisplayLastUserName { get; set; }
    public bool HideFastUserSwitching { get; set; }
    /// <summary>
    /// Null means the EnumerateLocalUsers policy value was absent. Only an explicit 0 produces a
    /// finding.
    /// </summary>
    public int? EnumerateLocalUsers { get; set; }
    public List<string> Findings { get; set; } = new();
    public string Message { get; set; } = "";
}
