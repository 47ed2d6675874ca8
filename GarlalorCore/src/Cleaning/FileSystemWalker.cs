namespace Garlalor.Core.Cleaning;

/// <summary>Okunamayan klasörlerde durmayan, bağlantıları izlemeyen dosya dolaşıcı.</summary>
public static class FileSystemWalker
{
    /// <summary>Kökün altındaki her dosya (her derinlikte); okunamayan klasörler atlanır.</summary>
    public static IEnumerable<FileInfo> EnumerateFilesResilient(string root)
    {
        DirectoryInfo folder = new DirectoryInfo(root);
        return folder.Exists ? folder.EnumerateFiles("*", Options(recurse: true)) : Enumerable.Empty<FileInfo>();
    }

    /// <summary>
    /// Hidden and system entries are kept (temp files often are hidden); links and reparse points
    /// are skipped, so nothing outside the root is reached through them.
    /// </summary>
    internal static EnumerationOptions Options(bool recurse) => new EnumerationOptions
    {
        RecurseSubdirectories = recurse,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
    };
}
