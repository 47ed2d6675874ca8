using System.Text.Json;

namespace Garlalor.Core.Cleaning;

/// <summary>Tek bir adayın karantinaya taşınma sonucu; hiçbir şey taşınmadıysa Id null.</summary>
public sealed record QuarantineOutcome(string? Id, int MovedFiles, long MovedBytes, int Skipped);

/// <summary>Karantinadaki bir öğe — Köklü Temizlik'in karantina listesinde bir satır.</summary>
/// <param name="Days">Öğenin karantinada tutulacağı gün sayısı.</param>
public sealed record QuarantineItem(
    string Id,
    string OriginalPath,
    CleanupCategory Category,
    long Size,
    DateTimeOffset QuarantinedAt,
    int Days)
{
    /// <summary>Özgün yolun son parçası; boşsa yolun tamamı.</summary>
    public string Name()
    {
        string leaf = Path.GetFileName(Path.TrimEndingDirectorySeparator(OriginalPath));
        return string.IsNullOrEmpty(leaf) ? OriginalPath : leaf;
    }

    public string HumanSize() => CleanupCandidate.FormatBytes(Size);

    /// <summary>Bu andan sonra öğe, liste okunurken kalıcı olarak silinir.</summary>
    public DateTimeOffset ExpiresAt() => QuarantinedAt.AddDays(Days);
}

/// <summary>
/// Silmek yerine taşır: her öğe Root altında kendi klasöründe, dosyaları göreli yollarıyla ve
/// küçük bir JSON kaydıyla durur; süresi dolana kadar geri yüklenebilir.
/// </summary>
public sealed class Quarantine
{
    private const string ManifestName = "manifest.json";
    private const string FilesName = "files";

    private readonly int _days;
    private readonly Untouchable _untouchable;

    public Quarantine(string root, int days, Untouchable untouchable)
    {
        Root = root;
        _days = days;
        _untouchable = untouchable;
    }

    /// <summary>Karantina klasörü.</summary>
    public string Root { get; }

    /// <summary>
    /// Adayın dosyalarını (ContentsOnly ise yalnız klasörün içini) yeni bir öğe klasörüne taşır.
    /// Taşınamayan dosya yerinde kalır ve Skipped'a sayılır.
    /// </summary>
    public QuarantineOutcome MoveToQuarantine(CleanupCandidate candidate)
    {
        if (!_untouchable.IsAllowed(candidate.Path))
        {
            throw new UntouchablePathException(candidate.Path);
        }

        string source = Path.TrimEndingDirectorySeparator(candidate.Path);
        // Stored paths are relative to the parent, so the candidate's own name is kept and a file
        // and a folder restore the same way.
        string parent = Path.GetDirectoryName(source)!;
        string id = Guid.NewGuid().ToString("N");
        string itemFolder = Path.Combine(Root, id);
        string store = Path.Combine(itemFolder, FilesName);
        bool isFolder = Directory.Exists(source);

        // The list is taken before anything moves, so the walk never meets files it has moved.
        List<string> files = isFolder
            ? FileSystemWalker.EnumerateFilesResilient(source).Select(f => f.FullName).ToList()
            : new List<string> { source };

        int moved = 0;
        int skipped = 0;
        long bytes = 0;
        foreach (string file in files)
        {
            string target = Path.Combine(store, Path.GetRelativePath(parent, file));
            try
            {
                long length = new FileInfo(file).Length;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(file, target);
                moved++;
                bytes += length;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        int movedFolders = isFolder
            ? MoveEmptyFolders(source, Path.Combine(store, Path.GetRelativePath(parent, source)), candidate.ContentsOnly)
            : 0;

        if (moved == 0 && movedFolders == 0)
        {
            if (Directory.Exists(itemFolder))
            {
                DeleteFolder(itemFolder);
            }

            return new QuarantineOutcome(null, 0, 0, skipped);
        }

        Manifest manifest = new Manifest(candidate.Path, candidate.Category.Value(), bytes, moved, DateTimeOffset.UtcNow);
        File.WriteAllText(Path.Combine(itemFolder, ManifestName), JsonSerializer.Serialize(manifest));
        return new QuarantineOutcome(id, moved, bytes, skipped);
    }

    /// <summary>Karantinadaki öğeler, en yenisi önce; süresi dolanlar okunurken kalıcı silinir.</summary>
    public IReadOnlyList<QuarantineItem> Items()
    {
        List<QuarantineItem> items = new List<QuarantineItem>();
        if (!Directory.Exists(Root))
        {
            return items;
        }

        foreach (string folder in Directory.EnumerateDirectories(Root))
        {
            QuarantineItem? item = ReadItem(folder);
            if (item is null)
            {
                continue;
            }

            if (item.ExpiresAt() <= DateTimeOffset.UtcNow)
            {
                // An expired item is not listed even when its folder cannot be deleted yet; the
                // next read tries again.
                try
                {
                    DeleteFolder(folder);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }

                continue;
            }

            items.Add(item);
        }

        return items.OrderByDescending(i => i.QuarantinedAt).ToList();
    }

    /// <summary>
    /// Her dosyayı özgün yerine geri koyar ve özgün yolu döndürür. Özgün yerde aynı adlı bir şey
    /// varsa hiçbir şey taşınmaz.
    /// </summary>
    public string Restore(string id)
    {
        QuarantineItem item = Find(id);
        string itemFolder = Path.Combine(Root, item.Id);
        string store = Path.Combine(itemFolder, FilesName);
        string parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(item.OriginalPath))!;

        List<(string From, string To)> moves = Directory
            .EnumerateFiles(store, "*", SearchOption.AllDirectories)
            .Select(file => (file, Path.Combine(parent, Path.GetRelativePath(store, file))))
            .ToList();

        // Every target is checked before the first move, so a conflict leaves both sides as they were.
        foreach ((string _, string to) in moves)
        {
            if (Path.Exists(to))
            {
                throw new InvalidOperationException("Özgün konumda aynı adlı bir öğe zaten var: " + to);
            }
        }

        foreach (string folder in Directory.EnumerateDirectories(store, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(parent, Path.GetRelativePath(store, folder)));
        }

        foreach ((string from, string to) in moves)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Move(from, to);
        }

        DeleteFolder(itemFolder);
        return item.OriginalPath;
    }

    /// <summary>Öğeyi kalıcı olarak siler.</summary>
    public void Purge(string id)
    {
        DeleteFolder(Path.Combine(Root, Find(id).Id));
    }

    /// <summary>The id is matched against the listed items, so it is never joined into a path as given.</summary>
    private QuarantineItem Find(string id) =>
        Items().FirstOrDefault(item => item.Id == id)
        ?? throw new InvalidOperationException("Geçersiz öğe kimliği.");

    private QuarantineItem? ReadItem(string folder)
    {
        try
        {
            Manifest? manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(folder, ManifestName)));
            return manifest is null
                ? null
                : new QuarantineItem(
                    Path.GetFileName(folder),
                    manifest.OriginalPath,
                    CleanupCategoryExtensions.FromValue(manifest.Category),
                    manifest.Bytes,
                    manifest.QuarantinedAt,
                    _days);
        }
        catch (Exception ex) when (ex is IOException or JsonException or ArgumentOutOfRangeException)
        {
            // A folder without a readable manifest is not an item (for example a move in progress).
            return null;
        }
    }

    /// <summary>
    /// Removes the folders the move left empty, deepest first, and mirrors each one into the
    /// store so a restore brings it back. The top folder stays when only its contents go.
    /// </summary>
    private static int MoveEmptyFolders(string folder, string mirror, bool keepTop)
    {
        int count = 0;
        foreach (string child in Directory.EnumerateDirectories(folder, "*", FileSystemWalker.Options(recurse: false)))
        {
            count += MoveEmptyFolders(child, Path.Combine(mirror, Path.GetFileName(child)), keepTop: false);
        }

        // Entries behind links are not listed here, so such a folder only looks empty; the
        // non-recursive delete below then fails and leaves it in place.
        if (keepTop || Directory.EnumerateFileSystemEntries(folder, "*", FileSystemWalker.Options(recurse: false)).Any())
        {
            return count;
        }

        try
        {
            Directory.Delete(folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return count;
        }

        Directory.CreateDirectory(mirror);
        return count + 1;
    }

    private static void DeleteFolder(string folder)
    {
        // Read-only files would make a recursive delete fail on Windows.
        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }

        Directory.Delete(folder, recursive: true);
    }

    private sealed record Manifest(string OriginalPath, string Category, long Bytes, int Files, DateTimeOffset QuarantinedAt);
}
