using System.Globalization;

namespace Garlalor.Core.Cleaning;

/// <summary>Bilgisayar Bakımı taramalarının ürettiği aday — arayüz tarafı için barındırma-bağımsız kayıt.</summary>
/// <param name="Id">Yolun küçük harfli hâlinin MD5'i.</param>
public sealed record CleanupCandidate(
    string Id,
    string Path,
    CleanupCategory Category,
    long Size,
    int FileCount,
    DateTimeOffset? ModifiedAt = null,
    bool ContentsOnly = false,
    string? Note = null)
{
    /// <summary>Görüntülenen ad: yolun son parçası; boşsa yolun tamamı.</summary>
    public string Name()
    {
        // Forward slashes become backslashes so GetFileName finds the leaf on either separator
        // style.
        string normalized = Path.Replace('/', '\\');
        string leaf = System.IO.Path.GetFileName(normalized);
        // A root such as "C:\" has an empty leaf, so the full path is shown.
        return string.IsNullOrEmpty(leaf) ? Path : leaf;
    }

    public string HumanSize() => FormatBytes(Size);

    public static string FormatBytes(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        int index = 0;

        // Stops at TB, so larger sizes show as many TB instead of running past the unit table.
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        // Bayt biriminde ve 100 ve üstü değerlerde ondalık gösterilmez.
        int decimals = index == 0 || value >= 100 ? 0 : 1;

        double rounded = Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        // Formats with the invariant dot, then swaps in a comma for the Turkish decimal separator
        // whatever the thread culture is.
        string number = rounded.ToString(decimals == 0 ? "F0" : "F1", CultureInfo.InvariantCulture)
            .Replace('.', ',');

        return $"{number} {units[index]}";
    }
}
