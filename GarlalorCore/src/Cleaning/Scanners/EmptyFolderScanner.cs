namespace Garlalor.Core.Cleaning.Scanners;

/// <summary>Hiçbir derinlikte dosya barındırmayan klasörler.</summary>
public sealed class EmptyFolderScanner
{
    /// <summary>Kökün altındaki en üstteki boş klasörler; kökün kendisi aday olmaz.</summary>
    public IReadOnlyList<CleanupCandidate> Scan(string root)
    {
        List<CleanupCandidate> found = new List<CleanupCandidate>();
        if (Directory.Exists(root))
        {
            Collect(new DirectoryInfo(root), found);
        }

        return found;
    }

    private static void Collect(DirectoryInfo folder, List<CleanupCandidate> found)
    {
        foreach (DirectoryInfo child in folder.EnumerateDirectories("*", FileSystemWalker.Options(recurse: false)))
        {
            // An empty folder is reported whole; only a folder holding files is looked into.
            if (FileSystemWalker.EnumerateFilesResilient(child.FullName).Any())
            {
                Collect(child, found);
                continue;
            }

            found.Add(new CleanupCandidate(
                CandidateId.Md5(child.FullName),
                child.FullName,
                CleanupCategory.EmptyFolders,
                0,
                0,
                new DateTimeOffset(child.LastWriteTimeUtc)));
        }
    }
}
