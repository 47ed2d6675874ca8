namespace Garlalor.Core.Cleaning;

/// <summary>
/// Asla taşınmayacak yollar: birim kökleri, sistem klasörü (Temp, SoftwareDistribution\Download
/// ve Minidump dışında) ve kullanıcı profilinin kendisi ile doğrudan alt öğeleri.
/// </summary>
public sealed class Untouchable
{
    /// <summary>System folders whose contents may be cleaned, relative to the system root.</summary>
    private static readonly string[] SystemExceptions = { "temp", "softwaredistribution\\download", "minidump" };

    private readonly string? _systemRoot;
    private readonly string? _profileRoot;

    /// <summary>Null değerler ortamdan (SystemRoot, USERPROFILE) okunur; orada da yoksa o kural düşer.</summary>
    public Untouchable(string? systemRoot = null, string? profileRoot = null)
    {
        _systemRoot = NormalizeOrNull(systemRoot ?? Environment.GetEnvironmentVariable("SystemRoot"));
        _profileRoot = NormalizeOrNull(profileRoot ?? Environment.GetEnvironmentVariable("USERPROFILE"));
    }

    /// <summary>Yol taşınabilir mi: boş, göreli ya da korunan yollar için false.</summary>
    public bool IsAllowed(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !IsAbsolute(path))
        {
            return false;
        }

        // A native absolute path is resolved first, so "..\" segments cannot climb into a
        // protected folder unseen.
        string normal = Normalize(Path.IsPathFullyQualified(path) ? Path.GetFullPath(path) : path);
        if (normal.Length == 0 || (normal.Length == 2 && normal[1] == ':') || normal == Normalize(Path.GetPathRoot(path) ?? ""))
        {
            return false;
        }

        if (_systemRoot is not null && IsAtOrUnder(normal, _systemRoot))
        {
            return SystemExceptions.Any(folder => IsAtOrUnder(normal, _systemRoot + "\\" + folder));
        }

        if (_profileRoot is not null)
        {
            // The profile and its direct children are refused; anything deeper is allowed.
            int cut = normal.LastIndexOf('\\');
            return normal != _profileRoot && (cut < 0 || normal[..cut] != _profileRoot);
        }

        return true;
    }

    private static bool IsAbsolute(string path)
    {
        // "C:\..." counts as absolute on every OS, so Windows paths are judged the same on Linux.
        return Path.IsPathFullyQualified(path)
            || (path.Length > 2 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/');
    }

    private static bool IsAtOrUnder(string normal, string folder) =>
        normal == folder || normal.StartsWith(folder + "\\", StringComparison.Ordinal);

    private static string? NormalizeOrNull(string? path) => string.IsNullOrEmpty(path) ? null : Normalize(path);

    // "C:/Windows/" and "c:\windows" both become "c:\windows"; "/" becomes "".
    private static string Normalize(string path) => path.Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
}
