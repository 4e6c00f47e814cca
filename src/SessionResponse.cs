/*
 * Plain property holders for session replies. DownloadBundleAsync reads SessionDetails: it needs
 * Transfer_Ready equal to 1 and Transfer_Chunks of at least 1, and when Transfer_Size is positive
 * it checks the rebuilt archive against it.
 */
namespace ZenlaNex;

public sealed class SessionResponse { public string Code { get; set; } = ""; public string Token { get; set; } = ""; public string Transport { get; set; } = ""; public int Expires_In { get; set; } }
public sealed class SessionDetails
{
    public string Code { get; set; } = "";
    public string State { get; set; } = "";
    public int Source_Joined { get; set; }
    public string? Source_Public_Key { get; set; }
    public string? Transfer_Name { get; set; }
    public long Transfer_Size { get; set; }
    public int Transfer_Chunks { get; set; }
    public int Transfer_Received { get; set; }
    public int Transfer_Ready { get; set; }
    public int Completed { get; set; }
}
public sealed class JoinResponse { public string Token { get; set; } = ""; public string Destination_Public_Key { get; set; } = ""; }
