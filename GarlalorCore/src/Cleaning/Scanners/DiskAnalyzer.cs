namespace Garlalor.Core.Cleaning.Scanners;

/// <summary>Disk özeti ve asistanın listeleme araçları için boyut ölçümleri.</summary>
public sealed class DiskAnalyzer
{
    /// <summary>Yolun doğrudan alt öğeleri, PathStats ile ölçülmüş, en büyüğü önce; okunamazsa boş liste.</summary>
    public IReadOnlyList<(string Path, bool IsDir, long Size, int Files)> ChildSizes(string path)
    {
        try
        {
            return new DirectoryInfo(path)
                .EnumerateFileSystemInfos("*", FileSystemWalker.Options(recurse: false))
                .Select(entry =>
                {
                    (long size, int files) = PathStats.Measure(entry.FullName);
                    return (entry.FullName, entry is DirectoryInfo, size, files);
                })
                .OrderByDescending(entry => entry.size)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<(string, bool, long, int)>();
        }
    }

    /// <summary>Yolun altındaki en büyük dosyalar (her derinlikte), en büyüğü önce.</summary>
    public IReadOnlyList<(string Path, long Size)> LargestFiles(string path, int limit)
    {
        // A bounded heap keeps only the current top files, so a whole drive is never held in memory.
        PriorityQueue<FileInfo, long> top = new PriorityQueue<FileInfo, long>();
        foreach (FileInfo file in FileSystemWalker.EnumerateFilesResilient(path))
        {
            top.Enqueue(file, file.Length);
            if (top.Count > limit)
            {
                top.Dequeue();
            }
        }

        List<(string Path, long Size)> largest = new List<(string Path, long Size)>();
        while (top.TryDequeue(out FileInfo? file, out long size))
        {
            largest.Add((file.FullName, size));
        }

        largest.Reverse();
        return largest;
    }
}
