namespace Garlalor.Core.Cleaning.Scanners;

/// <summary>İndirilenler: uzun süredir değişmemiş üst düzey dosyalar.</summary>
public sealed class DownloadsScanner
{
    /// <summary>USERPROFILE\Downloads'taki, DownloadsMinAgeDays günden eski her üst düzey dosya.</summary>
    public IReadOnlyList<CleanupCandidate> Scan()
    {
        string? downloads = ScanHelpers.DownloadsFolder();
        if (downloads is null)
        {
            return Array.Empty<CleanupCandidate>();
        }

        DateTime cutoff = DateTime.UtcNow.AddDays(-GarlalorOptions.DownloadsMinAgeDays);

        // Default options skip hidden and system files, so desktop.ini stays out of the list.
        return new DirectoryInfo(downloads)
            .EnumerateFiles("*", new EnumerationOptions())
            .Where(file => file.LastWriteTimeUtc < cutoff)
            .Select(file => ScanHelpers.FileCandidate(file, CleanupCategory.OldDownloads))
            .ToList();
    }
}
