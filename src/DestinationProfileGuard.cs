/*
 * Decides whether a restore target folder is a registered Windows user profile whose account
 * corresponds to the user recorded in a migration manifest. Check normalises the target, looks it
 * up among InventoryService.GetProfiles(), and returns existence, SID assignment, a match flag and
 * a message. SourceProfileName picks the source name from the manifest. MatchesSource compares
 * that name against the candidate's folder basename and its AccountName, ignoring case throughout.
 */
namespace ZenlaNex;

public static class DestinationProfileGuard
{
    public static DestinationProfileCheck Check(MachineInventory manifest, string targetProfile)
    {
        var fullTarget = Path.GetFullPath(targetProfile);
        var sourceName = SourceProfileName(manifest);
        // Profile paths are compared case-insensitively after full-path normalisation, and the
        // target without a trailing separator, so a relative, differently cased or slash-ended
        // target still finds its registered profile.
        var destination = InventoryService.GetProfiles()
            .FirstOrDefault(p => p.ProfilePath.Equals(fullTarget.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase));

        // For an unregistered target, Assigned and SourceMatches are forced false, so any caller
        // check on match or SID fails. Exists still reports whether the folder is on disk.
        if (destination == null)
        {
            return new DestinationProfileCheck
            {
                Exists = Directory.Exists(fullTarget),
                Assigned = false,
                SourceMatches = false,
                SourceName = sourceName,
                ProfilePath = fullTarget,
                Message = "The target folder is not registered as a Windows user profile."
            };
        }

        var destinationName = AccountName(destination);
        var matches = MatchesSource(destination, sourceName);
        // Assigned needs both the registry flag and a non-blank SID, so a flagged profile without
        // a SID still counts as unassigned.
        return new DestinationProfileCheck
        {
            Exists = Directory.Exists(destination.ProfilePath),
            Assigned = destination.Assigned && !string.IsNullOrWhiteSpace(destination.Sid),
            SourceMatches = matches,
            SourceName = sourceName,
            DestinationName = destinationName,
            ProfilePath = destination.ProfilePath,
            Sid = destination.Sid,
            Message = matches
                ? $"Source {sourceName} maps to destination {destinationName}."
                : $"Source {sourceName} does not match destination account {destinationName}."
        };
    }

    public static bool MatchesSource(ProfileCandidate candidate, string sourceName)
    {
        // A blank source name never matches, even against a candidate whose names are also blank.
        if (string.IsNullOrWhiteSpace(sourceName)) return false;

        // Account/profile identity, not display-name identity. Azure and domain accounts may use
        // a different human name while preserving the original account or basename.
        var candidateBasename = Path.GetFileName(candidate.ProfilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Separators are trimmed before GetFileName because a trailing one would yield an empty
        // name. Example: profile C:\Users\jdoe\ gives jdoe, which matches source "JDOE".
        if (candidateBasename.Equals(sourceName, StringComparison.OrdinalIgnoreCase)) return true;

        var candidateAccount = AccountName(candidate);
        if (candidateAccount.Equals(sourceName, StringComparison.OrdinalIgnoreCase)) return true;

        if (sourceName.Contains('@'))
        {
            var localPart = sourceName.Split('@')[0];
            if (candidateBasename.Equals(localPart, StringComparison.OrdinalIgnoreCase) ||
                candidateAccount.Equals(localPart, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    public static string AccountName(ProfileCandidate candidate)
    {
        // A display name such as DOMAIN\jdoe yields jdoe, the text after the last backslash. A
        // null or blank display name falls back to the profile folder's basename.
        var value = candidate.DisplayName ?? "";
        if (value.Contains('\\')) value = value.Split('\\').Last();
        if (!string.IsNullOrWhiteSpace(value)) return value;
        return Path.GetFileName(candidate.ProfilePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    public static string SourceProfileName(MachineInventory manifest)
    {
        // A null manifest gets the same placeholder as the final fallback, so Check can still
        // build a result.
        if (manifest == null) return "Unknown source user";

        if (manifest.ProfileAssigned && !string.IsNullOrWhiteSpace(manifest.User))
        {
            var resolved = manifest.User.Trim();
            // A User value holding a raw SID string (starting S-1-) is not treated as a name here,
            // so the code moves on to the profile path.
            if (!resolved.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
            {
                var slash = resolved.LastIndexOf('\\');
                // The bound on slash keeps a value that ends in a backslash whole instead of
                // cutting it down to an empty string.
                if (slash >= 0 && slash < resolved.Length - 1)
                    resolved = resolved[(slash + 1)..];
                if (!string.IsNullOrWhiteSpace(resolved)) return resolved;
            }
        }

        // This is reached when the profile is unassigned, User is blank, or User held a SID. The
        // basename of manifest.Profile is the next choice.
        try
        {
            var profileName = Path.GetFileName(manifest.Profile.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (!string.IsNullOrWhiteSpace(profileName)) return profileName;
        }
        catch
        {
            // Fall through to the older User field fallback.
        }

        // This last resort uses User even if it is a SID or the profile is unassigned, stripping
        // any DOMAIN\ prefix with the same end-of-string guard.
        if (!string.IsNullOrWhiteSpace(manifest.User))
        {
            var raw = manifest.User.Trim();
            var slash = raw.LastIndexOf('\\');
            return slash < 0 || slash >= raw.Length - 1 ? raw : raw[(slash + 1)..];
        }

        return "Unknown source user";
    }
}
