namespace Garlalor.Core.Support;

/// <summary>Kullanıcının atladığı sürüm, veri kökündeki küçük bir dosyada tutulur.</summary>
public static class UpdatePreferences
{
    private static string FilePath => Path.Combine(GarlalorPaths.DataRoot, "update-skip.txt");

    public static void Skip(string version)
    {
        Directory.CreateDirectory(GarlalorPaths.DataRoot);
        File.WriteAllText(FilePath, version.Trim());
    }

    /// <summary>The version last skipped, or null when none was (or the file cannot be read).</summary>
    public static string? SkippedVersion
    {
        get
        {
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null; }
            catch (IOException) { return null; }
        }
    }
}
