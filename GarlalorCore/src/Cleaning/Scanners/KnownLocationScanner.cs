namespace Garlalor.Core.Cleaning.Scanners;

/// <summary>Bilgisayar Bakımı: katalogdaki var olan ve boş olmayan her konum için bir aday.</summary>
public sealed class KnownLocationScanner
{
    private readonly TargetCatalog _catalog;

    public KnownLocationScanner(TargetCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>Klasör hedefleri ContentsOnly döner: içleri temizlenir, klasörün kendisi kalır.</summary>
    public IReadOnlyList<CleanupCandidate> Scan()
    {
        List<CleanupCandidate> found = new List<CleanupCandidate>();

        foreach ((CleanupCategory category, string path) in _catalog.Targets())
        {
            // A missing target measures (0, 0), so one test drops both missing and empty ones.
            (long bytes, int files) = PathStats.Measure(path);
            if (files == 0)
            {
                continue;
            }

            found.Add(new CleanupCandidate(
                CandidateId.Md5(path),
                path,
                category,
                bytes,
                files,
                new DateTimeOffset(File.GetLastWriteTimeUtc(path)),
                ContentsOnly: Directory.Exists(path)));
        }

        return found;
    }
}
