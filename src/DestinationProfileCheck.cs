/*
 * Holds the outcome of checking a destination profile: whether it exists, is assigned and matches
 * the source, plus names, path, SID and message.
 */
namespace ZenlaNex;

public sealed class DestinationProfileCheck
{
    public bool Exists { get; set; }
    public bool Assigned { get; set; }
    public bool SourceMatches { get; set; }
    public string SourceName { get; set; } = "";
    public string DestinationName { get; set; } = "";
    public string ProfilePath { get; set; } = "";
    public string Sid { get; set; } = "";
    public string Message { get; set; } = "";
}
