using Garlalor.Core.Localization;

namespace Garlalor.Core.Cleaning;

/// <summary>Kategorilerin kararlı anahtarları ve kullanıcıya gösterilen ad/açıklamaları.</summary>
public static class CleanupCategoryExtensions
{
    /// <summary>Kategorinin kararlı anahtarı (snake_case); arayüz ve karantina kayıtları bunu saklar.</summary>
    public static string Value(this CleanupCategory category) => category switch
    {
        CleanupCategory.TempFiles => "temp_files",
        CleanupCategory.BrowserCache => "browser_cache",
        CleanupCategory.PackageCache => "package_cache",
        CleanupCategory.WindowsUpdate => "windows_update",
        CleanupCategory.CrashDumps => "crash_dumps",
        CleanupCategory.Thumbnails => "thumbnails",
        CleanupCategory.OldDownloads => "old_downloads",
        CleanupCategory.Duplicates => "duplicates",
        CleanupCategory.EmptyFolders => "empty_folders",
        _ => throw new ArgumentOutOfRangeException(nameof(category), category, "Bilinmeyen kategori."),
    };

    /// <summary>Value'nun tersi; bilinmeyen anahtar ArgumentOutOfRangeException fırlatır.</summary>
    public static CleanupCategory FromValue(string value)
    {
        // The match is exact (ordinal): keys are written by this code, never typed by a user.
        foreach (CleanupCategory category in Enum.GetValues<CleanupCategory>())
        {
            if (category.Value() == value)
            {
                return category;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(value), value, "Bilinmeyen kategori anahtarı.");
    }

    /// <summary>Geçerli dilde kategori adı.</summary>
    public static string Label(this CleanupCategory category) => Strings.Get("cleanup." + category.Value() + ".label");

    /// <summary>Geçerli dilde tek satırlık açıklama.</summary>
    public static string Description(this CleanupCategory category) =>
        Strings.Get("cleanup." + category.Value() + ".description");
}
