/*
 * Parses a strict semantic version with one anchored regex. Groups 1 to 3 hold the numbers, 4 the
 * prerelease and 5 the build metadata, and a failed parse leaves version at default.
 */
using System.Text.RegularExpressions;

namespace Garlalor.Core.Support;

/// <summary>A semantic version: major.minor.patch with an optional -prerelease and +build.</summary>
public readonly partial record struct SemVersion(int Major, int Minor, int Patch, string? Prerelease, string? Build)
{
    /// <summary>Anything but the full three-part form ("1.2", "v1.2.3", "01.2.3", "") is refused.</summary>
    public static bool TryParse(string? text, out SemVersion version)
    {
        version = default;
        var match = text is null ? Match.Empty : Pattern().Match(text);
        // A regex match can still fail here, because int.TryParse refuses numbers beyond int
        // range; "99999999999.0.0" matches the pattern but is rejected.
        if (!match.Success
            || !int.TryParse(match.Groups[1].Value, out var major)
            || !int.TryParse(match.Groups[2].Value, out var minor)
            || !int.TryParse(match.Groups[3].Value, out var patch))
        {
            return false;
        }
        version = new SemVersion(major, minor, patch,
            match.Groups[4].Success ? match.Groups[4].Value : null,
            match.Groups[5].Success ? match.Groups[5].Value : null);
        return true;
    }

    /// <summary>
    /// \z, unlike $, does not accept a trailing newline, so "1.2.3\n" is refused.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?\z")]
    private static partial Regex Pattern();
}
