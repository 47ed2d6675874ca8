namespace Garlalor.Core.Cleaning.Scanners;

/// <summary>Tarayıcıların ortak küçük yardımcıları.</summary>
internal static class ScanHelpers
{
    /// <summary>Ortam değişkeni; tanımsız ya da boşsa null.</summary>
    public static string? Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

    /// <summary>USERPROFILE\Downloads; USERPROFILE yoksa ya da klasör yoksa null.</summary>
    public static string? DownloadsFolder()
    {
        string? profile = Env("USERPROFILE");
        string? downloads = profile is null ? null : Path.Combine(profile, "Downloads");
        return Directory.Exists(downloads) ? downloads : null;
    }

    /// <summary>Tek dosyalık aday.</summary>
    public static CleanupCandidate FileCandidate(FileInfo file, CleanupCategory category, string? note = null) =>
        new CleanupCandidate(
            CandidateId.Md5(file.FullName),
            file.FullName,
            category,
            file.Length,
            1,
            new DateTimeOffset(file.LastWriteTimeUtc),
            Note: note);
}
