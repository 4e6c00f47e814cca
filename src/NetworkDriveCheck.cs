/*
 * Carries a drive's recorded and current remote paths, an optional error code, a status defaulting
 * to unknown, and a message.
 */
namespace ZenlaNex;

/// <summary>Mapped-drive/UNC access diagnostics.</summary>
public sealed class NetworkDriveCheck
{
    public string Drive { get; set; } = "";
    public string RemotePath { get; set; } = "";
    public int? ErrorCode { get; set; }
    public string Status { get; set; } = "unknown";
    public string CurrentRemotePath { get; set; } = "";
    public string Message { get; set; } = "";
}
