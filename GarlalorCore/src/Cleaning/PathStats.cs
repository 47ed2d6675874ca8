namespace Garlalor.Core.Cleaning;

/// <summary>Bir yolun kapladığı bayt ve dosya sayısı.</summary>
public static class PathStats
{
    /// <summary>Dosya için boyutu ve 1; klasör için altındaki tüm dosyaların toplamı; yoksa (0, 0).</summary>
    public static (long Bytes, int Files) Measure(string path)
    {
        if (File.Exists(path))
        {
            return (new FileInfo(path).Length, 1);
        }

        long bytes = 0;
        int files = 0;
        // A missing folder walks as empty, which gives the (0, 0) of "nothing there".
        foreach (FileInfo file in FileSystemWalker.EnumerateFilesResilient(path))
        {
            bytes += file.Length;
            files++;
        }

        return (bytes, files);
    }
}
