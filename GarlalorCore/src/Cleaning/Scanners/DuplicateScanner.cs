using System.Security.Cryptography;
using Garlalor.Core.Localization;

namespace Garlalor.Core.Cleaning.Scanners;

/// <summary>İndirilenler'deki aynı içerikli dosyalar: en eskisi kalır, diğer kopyalar aday olur.</summary>
public sealed class DuplicateScanner
{
    /// <summary>DuplicatesMinSize bayttan büyük, boyutu ve SHA-256'sı aynı dosyaların fazla kopyaları.</summary>
    public IReadOnlyList<CleanupCandidate> Scan()
    {
        string? downloads = ScanHelpers.DownloadsFolder();
        List<CleanupCandidate> found = new List<CleanupCandidate>();
        if (downloads is null)
        {
            return found;
        }

        // Only files that share a size are hashed.
        IEnumerable<IGrouping<long, FileInfo>> sameSize = FileSystemWalker.EnumerateFilesResilient(downloads)
            .Where(file => file.Length >= GarlalorOptions.DuplicatesMinSize)
            .GroupBy(file => file.Length)
            .Where(group => group.Count() > 1);

        foreach (IGrouping<long, FileInfo> group in sameSize)
        {
            foreach (IGrouping<string?, FileInfo> copies in group.GroupBy(file => Sha256(file.FullName)))
            {
                if (copies.Key is null || copies.Count() < 2)
                {
                    continue;
                }

                // The oldest write is the original; the path breaks ties so every scan keeps the same one.
                List<FileInfo> ordered = copies
                    .OrderBy(file => file.LastWriteTimeUtc)
                    .ThenBy(file => file.FullName, StringComparer.Ordinal)
                    .ToList();
                string note = Strings.Get("cleanup.duplicates.kept", ordered[0].FullName);
                found.AddRange(ordered.Skip(1).Select(file => ScanHelpers.FileCandidate(file, CleanupCategory.Duplicates, note)));
            }
        }

        return found;
    }

    /// <summary>Unreadable files give null and are never grouped as copies.</summary>
    private static string? Sha256(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            return Convert.ToHexString(SHA256.HashData(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
