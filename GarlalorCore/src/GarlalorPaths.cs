namespace Garlalor.Core;

/// <summary>
/// Single source of truth for where Garlalor keeps its own state: by default a
/// `Garlalor` folder under %LOCALAPPDATA%, or a portable folder beside the exe.
/// </summary>
public static class GarlalorPaths
{
    /// <summary>
    /// Resolve runs only while the cache is still null, so a failed portable probe on first access
    /// fixes the default folder for the process lifetime.
    /// </summary>
    public static string DataRoot => _cached ?? (_cached = Resolve());

    /// <summary>
    /// Resolved once and cached: a running instance's install layout never
    /// changes underneath it.
    /// </summary>
    static string? _cached;

    /// <summary>
    /// The `jobs` folder under DataRoot.
    /// </summary>
    public static string JobsRoot => Path.Combine(DataRoot, "jobs");

    public const string PortableMarker = "garlalor.portable";
    public const string PortableFolder = "Garlalor.Data";

    /// <summary>
    /// Not cached: every read repeats the marker check and the probe write, so it can disagree with
    /// DataRoot if the medium changes later.
    /// </summary>
    public static bool IsPortable => PortableRoot() != null;

    private static string Resolve() =>
        PortableRoot() ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garlalor");

    /// <summary>
    /// Portable mode: a `garlalor.portable` marker next to the exe moves the
    /// state folder to a `Garlalor.Data` subfolder beside the exe. The marker is
    /// only honored if that folder can actually be written.
    /// Returns the portable root, or null when this isn't a portable install (or
    /// the medium can't support it) — never throws, so calling it is always safe.
    /// </summary>
    private static string? PortableRoot()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (exe == null) return null;
            var dir = Path.GetDirectoryName(exe);
            // A missing directory or marker means a normal install; nothing is created beside the
            // exe in that case.
            if (dir == null || !File.Exists(Path.Combine(dir, PortableMarker))) return null;
            var root = Path.Combine(dir, PortableFolder);
            // Creating the folder and writing a probe file is the real test:
            // an unwritable or full medium, or a stale marker, falls back to
            // the default folder.
            Directory.CreateDirectory(root);
            var probe = Path.Combine(root, ".yazilabilir");
            // The probe is deleted straight away, so a successful check leaves only the
            // Garlalor.Data folder behind.
            File.WriteAllText(probe, "1");
            File.Delete(probe);
            return root;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
    }
}
