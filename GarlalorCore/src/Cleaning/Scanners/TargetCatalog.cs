/*
 * Produces cleanup targets lazily. Because this is an iterator, the body runs only when
 * enumeration starts, so the three variables are read at that point and again on every new
 * enumeration. Fixed paths are yielded under each root. Further paths come from listing the
 * Firefox profile folders and the thumbnail cache files through Children.
 */
namespace Garlalor.Core.Cleaning.Scanners;

/// <summary>
/// Her kategorinin bilinen konumları; ortam değişkenlerinden (TEMP, LOCALAPPDATA, SystemRoot)
/// her çağrıda yeniden kurulur. Tanımsız değişkenin konumları listeye girmez.
/// </summary>
public sealed class TargetCatalog
{
    /// <summary>Kategori ve yol çiftleri; yolların var olması gerekmez.</summary>
    public IEnumerable<(CleanupCategory Category, string Path)> Targets()
    {
        string? temp = ScanHelpers.Env("TEMP");
        string? system = ScanHelpers.Env("SystemRoot");
        string? local = ScanHelpers.Env("LOCALAPPDATA");

        if (temp is not null)
        {
            yield return (CleanupCategory.TempFiles, temp);
        }

        if (system is not null)
        {
            // When TEMP points at SystemRoot\Temp, the same folder is yielded a second time;
            // nothing here removes duplicates.
            yield return (CleanupCategory.TempFiles, Path.Combine(system, "Temp"));
            yield return (CleanupCategory.WindowsUpdate, Path.Combine(system, "SoftwareDistribution", "Download"));
            yield return (CleanupCategory.CrashDumps, Path.Combine(system, "Minidump"));
        }

        if (local is null)
        {
            // Pairs already yielded from TEMP and SystemRoot stay in the sequence; only the
            // LOCALAPPDATA entries are left out.
            yield break;
        }

        yield return (CleanupCategory.BrowserCache, Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache"));
        yield return (CleanupCategory.BrowserCache, Path.Combine(local, "Microsoft", "Edge", "User Data", "Default", "Cache"));
        foreach (string profile in Children(Path.Combine(local, "Mozilla", "Firefox", "Profiles"), directories: true, "*"))
        {
            // cache2 is appended to every profile folder, whether or not that subfolder exists.
            yield return (CleanupCategory.BrowserCache, Path.Combine(profile, "cache2"));
        }

        yield return (CleanupCategory.PackageCache, Path.Combine(local, "npm-cache"));
        yield return (CleanupCategory.PackageCache, Path.Combine(local, "pip", "Cache"));
        yield return (CleanupCategory.PackageCache, Path.Combine(local, "NuGet", "v3-cache"));
        yield return (CleanupCategory.CrashDumps, Path.Combine(local, "CrashDumps"));
        // Thumbnail caches are yielded as single files matching thumbcache_*.db, not as their
        // folder.
        foreach (string file in Children(Path.Combine(local, "Microsoft", "Windows", "Explorer"), directories: false, "thumbcache_*.db"))
        {
            yield return (CleanupCategory.Thumbnails, file);
        }
    }

    private static IEnumerable<string> Children(string folder, bool directories, string pattern)
    {
        // A missing folder gives an empty sequence instead of the DirectoryNotFoundException the
        // enumeration would throw.
        if (!Directory.Exists(folder))
        {
            return Enumerable.Empty<string>();
        }

        // recurse: false limits the listing to the direct children of folder.
        EnumerationOptions options = FileSystemWalker.Options(recurse: false);
        return directories
            ? Directory.EnumerateDirectories(folder, pattern, options)
            : Directory.EnumerateFiles(folder, pattern, options);
    }
}
