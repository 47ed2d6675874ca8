using System.Security.Cryptography;
using Garlalor.Core.Cleaning.Scanners;

namespace Garlalor.Core.Cleaning;

/// <summary>Aday kimliklerini üreten iç araç.</summary>
internal static class CandidateId
{
    /// <summary>Yoldan büyük/küçük harf fark etmeksizin kararlı bir kimlik üretir (MD5, küçük harf hex).</summary>
    public static string Md5(string path)
    {
        // Lower-casing first makes "C:\Temp" and "c:\temp" share one id, matching the
        // case-insensitive dedupe in Scan.
        byte[] hash = MD5.HashData(System.Text.Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}

/// <summary>Karantina işleminin sonucu — taşınan/atlanan sayımları.</summary>
public sealed record QuarantineSummary(int MovedFiles, long MovedBytes, int Skipped, int Quarantined);

/// <summary>
/// Bilgisayar Bakımı ve İndirilenler taramalarını birleştiren, seçimi kimlikleriyle
/// doğrulayıp karantinaya taşıyan koordinatör.
/// </summary>
public sealed class CleaningEngine
{
    private readonly KnownLocationScanner _knownLocations;
    private readonly DownloadsScanner _downloads;
    private readonly DuplicateScanner _duplicates;
    private readonly EmptyFolderScanner _emptyFolders;
    private readonly DiskAnalyzer _analyzer;
    private readonly Quarantine _quarantine;
    private readonly string? _emptyFoldersRoot;

    public CleaningEngine(
        KnownLocationScanner knownLocations,
        DownloadsScanner downloads,
        DuplicateScanner duplicates,
        EmptyFolderScanner emptyFolders,
        DiskAnalyzer analyzer,
        Quarantine quarantine,
        string? emptyFoldersRoot = null)
    {
        _knownLocations = knownLocations;
        _downloads = downloads;
        _duplicates = duplicates;
        _emptyFolders = emptyFolders;
        _analyzer = analyzer;
        _quarantine = quarantine;
        _emptyFoldersRoot = emptyFoldersRoot;
    }

    /// <summary>Bilinen konumlar + İndirilenler + kopyalar + boş klasörler tek listede, boyuta göre azalan sırada.</summary>
    public IReadOnlyList<CleanupCandidate> Scan()
    {
        List<CleanupCandidate> all = new List<CleanupCandidate>();

        all.AddRange(_knownLocations.Scan());
        all.AddRange(_downloads.Scan());
        all.AddRange(_duplicates.Scan());
        all.AddRange(ScanEmptyFolders());

        // Aynı yol iki farklı taramada gelirse tek tutar.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<CleanupCandidate> unique = new List<CleanupCandidate>();
        foreach (CleanupCandidate candidate in all)
        {
            // The first candidate seen for a path wins, so scanner order decides which category
            // and size survive.
            if (seen.Add(candidate.Path))
            {
                unique.Add(candidate);
            }
        }

        // OrderByDescending is stable, so equal sizes keep scanner order.
        return unique.OrderByDescending(c => c.Size).ToList();
    }

    /// <summary>Yalnız verilen sürücünün (ya da köklü yolun) altındaki adaylar.</summary>
    public IReadOnlyList<CleanupCandidate> Scan(string drive)
    {
        // The root ends in a separator, so "/mnt/data/" does not take in a sibling like "/mnt/database".
        string root = DriveRoot(drive);
        return Scan().Where(c => c.Path.StartsWith(root, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>"C:", "c:" ve "C:\" → "C:\"; köklü bir yol tek bir sondaki ayraçla döner.</summary>
    public static string DriveRoot(string drive)
    {
        string trimmed = drive.TrimEnd('\\', '/');
        if (trimmed.Length == 2 && trimmed[1] == ':')
        {
            return char.ToUpperInvariant(trimmed[0]) + ":\\";
        }

        // "/" trims to "" and comes back as "/".
        return trimmed + Path.DirectorySeparatorChar;
    }

    /// <summary>Adayları kategoriye göre gruplar — Köklü Temizlik'te kategori başlıkları altında listelenir.</summary>
    public IReadOnlyDictionary<string, List<CleanupCandidate>> Grouped(IReadOnlyList<CleanupCandidate> candidates)
    {
        Dictionary<string, List<CleanupCandidate>> grouped = new Dictionary<string, List<CleanupCandidate>>();

        foreach (CleanupCandidate candidate in candidates)
        {
            string key = candidate.Category.Value();

            if (!grouped.TryGetValue(key, out List<CleanupCandidate>? list))
            {
                list = new List<CleanupCandidate>();
                grouped[key] = list;
            }

            list.Add(candidate);
        }

        return grouped;
    }

    /// <summary>Seçilen kimliklere karşılık gelen adayları önce yeniden tarayıp doğrular, sonra karantinaya taşır.</summary>
    public QuarantineSummary QuarantineByIds(IReadOnlyList<string> ids)
    {
        // Scanning again means an item changed since the user's list shows a new id and is
        // skipped, not moved.
        return QuarantineByIds(ids, Scan());
    }

    /// <summary>Sürücüyü (null ise her yeri) yeniden tarar ve seçilen kimlikleri karantinaya taşır.</summary>
    public QuarantineSummary QuarantineByIds(IReadOnlyList<string> ids, string? drive)
    {
        return QuarantineByIds(ids, drive is null ? Scan() : Scan(drive));
    }

    /// <summary>
    /// Yeniden taramaz; verilen aday listesinde kimliği seçilmiş olanları karantinaya taşır.
    /// </summary>
    public QuarantineSummary QuarantineByIds(
        IReadOnlyList<string> ids,
        IReadOnlyList<CleanupCandidate> knownCandidates)
    {
        // A set drops duplicate ids, so a candidate is moved at most once even if the caller
        // repeats it.
        HashSet<string> pending = new HashSet<string>(ids);
        int movedFiles = 0;
        int skipped = 0;
        int quarantined = 0;
        long movedBytes = 0;

        foreach (CleanupCandidate candidate in knownCandidates)
        {
            // Remove both tests and consumes the id; if knownCandidates holds the same id twice,
            // only its first entry is moved.
            if (!pending.Remove(candidate.Id))
            {
                continue;
            }

            QuarantineOutcome item = _quarantine.MoveToQuarantine(candidate);
            movedFiles += item.MovedFiles;
            movedBytes += item.MovedBytes;
            skipped += item.Skipped;

            // A null Id means nothing went to quarantine; skipped files are already counted above.
            if (item.Id is not null)
            {
                quarantined++;
            }
        }

        // Kalanlar listede yok — değişmiş/silinmiş yollar.
        skipped += pending.Count;

        return new QuarantineSummary(movedFiles, movedBytes, skipped, quarantined);
    }

    public DiskAnalyzer Analyzer() => _analyzer;

    /// <summary>Karantina listele/geri yükle/sil (Köklü Temizlik'in alt görünümü) için erişim noktası.</summary>
    public Quarantine QuarantineStore() => _quarantine;

    private IReadOnlyList<CleanupCandidate> ScanEmptyFolders()
    {
        string? root = _emptyFoldersRoot ?? DefaultEmptyFoldersRoot();

        if (root is null)
        {
            return Array.Empty<CleanupCandidate>();
        }

        return _emptyFolders.Scan(root);
    }

    private static string? DefaultEmptyFoldersRoot()
    {
        string? profile = Environment.GetEnvironmentVariable("USERPROFILE");

        // With USERPROFILE unset or empty, the empty-folder scan is skipped instead of running on
        // a relative path.
        return string.IsNullOrEmpty(profile)
            ? null
            : Path.Combine(profile, "Downloads");
    }
}
