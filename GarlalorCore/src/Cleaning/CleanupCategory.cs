namespace Garlalor.Core.Cleaning;

/// <summary>
/// The nine cleanup buckets shown to the user, in the order they appear in the UI.
/// </summary>
public enum CleanupCategory
{
    /// <summary>
    /// Declaration order sets both the UI order and the numeric values.
    /// </summary>
    TempFiles,
    BrowserCache,
    PackageCache,
    WindowsUpdate,
    CrashDumps,
    Thumbnails,
    OldDownloads,
    Duplicates,
    EmptyFolders,
}
