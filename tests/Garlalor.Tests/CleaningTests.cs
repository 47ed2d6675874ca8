using Garlalor.Core.Cleaning;
using Garlalor.Core.Cleaning.Scanners;
using Garlalor.Core.Localization;

namespace Garlalor.Tests;

public sealed class CleaningTests : IDisposable
{
    private readonly string _root = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "garlalor-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly Dictionary<string, string?> _savedEnv = new();

    public void Dispose()
    {
        foreach (var (name, value) in _savedEnv) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(_root, recursive: true);
    }

    private void SetEnv(string name, string? value)
    {
        _savedEnv.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    private string At(params string[] parts) => Path.Combine(new[] { _root }.Concat(parts).ToArray());

    private static string Write(string path, string content = "data", int ageDays = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        return path;
    }

    private Quarantine NewQuarantine(int days = 30) => new(At("q"), days, new Untouchable(At("Windows"), At("profile")));

    /// <summary>Points the profile, local app data, temp and system folders into the sandbox.</summary>
    private CleaningEngine PlantedEngine()
    {
        SetEnv("USERPROFILE", At("profile"));
        SetEnv("LOCALAPPDATA", At("profile", "AppData", "Local"));
        SetEnv("TEMP", At("profile", "AppData", "Local", "Temp"));
        SetEnv("SystemRoot", At("Windows"));
        return new CleaningEngine(new KnownLocationScanner(new TargetCatalog()), new DownloadsScanner(),
            new DuplicateScanner(), new EmptyFolderScanner(), new DiskAnalyzer(),
            new Quarantine(At("q"), 30, new Untouchable()));
    }

    [Fact]
    public void Category_keys_round_trip_and_unknown_key_throws()
    {
        foreach (var category in Enum.GetValues<CleanupCategory>())
            Assert.Equal(category, CleanupCategoryExtensions.FromValue(category.Value()));
        Assert.Equal("temp_files", CleanupCategory.TempFiles.Value());
        Assert.Equal("empty_folders", CleanupCategory.EmptyFolders.Value());
        Assert.Throws<ArgumentOutOfRangeException>(() => CleanupCategoryExtensions.FromValue("nope"));

        string language = Strings.Language;
        Strings.Language = "tr";
        try
        {
            Assert.Equal("Geçici dosyalar", CleanupCategory.TempFiles.Label());
            Assert.All(Enum.GetValues<CleanupCategory>(), c => Assert.DoesNotContain("cleanup.", c.Label() + c.Description()));
        }
        finally
        {
            Strings.Language = language;
        }
    }

    [Fact]
    public void Untouchable_refuses_roots_system_and_profile_but_allows_their_contents()
    {
        var rules = new Untouchable("/w/Windows", "/w/Users/me");
        string[] refused =
        {
            "", "relative/x", "/", "C:\\", "D:/", "/w/Windows", "/W/WINDOWS/System32/", "/w/Windows/System32/x.dll",
            "/w/Windows/Temp/../System32", "/w/Users/me", "/w/users/ME/Documents/", "/w/Users/me/.bashrc",
        };
        string[] allowed =
        {
            "/w/Windows/Temp", "/w/Windows/TEMP/x.tmp", "/w/Windows/SoftwareDistribution/Download/u.cab",
            "/w/Windows/Minidump/1.dmp", "/w/Users/me/Documents/a.txt", "/w/Users/me/AppData/Local/Temp", "/w/Data",
        };
        Assert.All(refused, p => Assert.False(rules.IsAllowed(p), p));
        Assert.All(allowed, p => Assert.True(rules.IsAllowed(p), p));

        var windows = new Untouchable("C:\\Windows", "C:\\Users\\me");
        Assert.False(windows.IsAllowed("c:/windows/system32"));
        Assert.False(windows.IsAllowed("C:\\Users\\me\\Downloads\\"));
        Assert.True(windows.IsAllowed("C:\\Users\\me\\Downloads\\a.zip"));

        // Unset environment drops the rule instead of refusing everything.
        SetEnv("SystemRoot", "/w/Windows");
        SetEnv("USERPROFILE", null);
        Assert.False(new Untouchable().IsAllowed("/w/Windows/x"));
        Assert.True(new Untouchable().IsAllowed("/w/Users/me"));
    }

    [Fact]
    public void Move_clears_contents_only_folder_skips_vanished_files_and_refuses_protected_paths()
    {
        var quarantine = NewQuarantine();
        string cache = At("cache");
        Write(Path.Combine(cache, "a.bin"), "1234");
        Write(Path.Combine(cache, "sub", "b.bin"), "56");

        var outcome = quarantine.MoveToQuarantine(new CleanupCandidate("c", cache, CleanupCategory.BrowserCache, 6, 2, ContentsOnly: true));
        Assert.Equal((2, 6L, 0), (outcome.MovedFiles, outcome.MovedBytes, outcome.Skipped));
        Assert.True(Directory.Exists(cache));
        Assert.Empty(Directory.EnumerateFileSystemEntries(cache));

        var item = Assert.Single(quarantine.Items());
        Assert.Equal((outcome.Id, cache, CleanupCategory.BrowserCache, 6L), (item.Id, item.OriginalPath, item.Category, item.Size));
        Assert.Equal(cache, quarantine.Restore(item.Id));
        Assert.Equal("56", File.ReadAllText(Path.Combine(cache, "sub", "b.bin")));

        string gone = Write(At("old.zip"));
        File.Delete(gone);
        var vanished = quarantine.MoveToQuarantine(new CleanupCandidate("g", gone, CleanupCategory.OldDownloads, 4, 1));
        Assert.Equal((null, 0, 1), (vanished.Id, vanished.MovedFiles, vanished.Skipped));
        Assert.Empty(Directory.EnumerateDirectories(At("q")));

        Write(At("Windows", "System32", "k.dll"));
        Assert.Throws<UntouchablePathException>(() => quarantine.MoveToQuarantine(
            new CleanupCandidate("s", At("Windows", "System32"), CleanupCategory.TempFiles, 4, 1)));
        Assert.True(File.Exists(At("Windows", "System32", "k.dll")));
    }

    [Fact]
    public void Restore_refuses_to_overwrite_and_unknown_ids()
    {
        var quarantine = NewQuarantine();
        string file = Write(At("dl", "report.pdf"), "old");
        string id = quarantine.MoveToQuarantine(new CleanupCandidate("r", file, CleanupCategory.OldDownloads, 3, 1)).Id!;
        Write(file, "new");

        Assert.Throws<InvalidOperationException>(() => quarantine.Restore(id));
        Assert.Equal("new", File.ReadAllText(file));
        Assert.Single(quarantine.Items());

        var unknown = Assert.Throws<InvalidOperationException>(() => quarantine.Restore("../" + id));
        Assert.Equal("Geçersiz öğe kimliği.", unknown.Message);
        Assert.Throws<InvalidOperationException>(() => quarantine.Purge("nope"));
    }

    [Fact]
    public void Items_purges_expired_items_when_read()
    {
        string file = Write(At("dl", "x.iso"));
        string id = NewQuarantine().MoveToQuarantine(new CleanupCandidate("x", file, CleanupCategory.OldDownloads, 4, 1)).Id!;

        Assert.Equal(id, Assert.Single(NewQuarantine(days: 30).Items()).Id);
        Assert.Empty(NewQuarantine(days: 0).Items());
        Assert.False(Directory.Exists(At("q", id)));
    }

    [Fact]
    public void Duplicates_keep_the_oldest_copy()
    {
        SetEnv("USERPROFILE", At("profile"));
        SetEnv("GARLALOR_DUPLICATES_MIN_SIZE", "4");
        string downloads = At("profile", "Downloads");
        string oldest = Write(Path.Combine(downloads, "deep", "setup.exe"), "same", ageDays: 30);
        string newer = Write(Path.Combine(downloads, "setup (1).exe"), "same", ageDays: 10);
        string newest = Write(Path.Combine(downloads, "setup (2).exe"), "same", ageDays: 1);
        Write(Path.Combine(downloads, "other.exe"), "diff", ageDays: 1);
        Write(Path.Combine(downloads, "tiny.txt"), "ab");
        Write(Path.Combine(downloads, "tiny2.txt"), "ab");

        var found = new DuplicateScanner().Scan();

        Assert.Equal(new[] { newer, newest }, found.Select(c => c.Path).Order());
        Assert.All(found, c => Assert.Equal(CleanupCategory.Duplicates, c.Category));
        Assert.All(found, c => Assert.Contains(oldest, c.Note));
    }

    [Fact]
    public void Engine_scan_finds_planted_locations_under_the_drive()
    {
        var engine = PlantedEngine();
        string local = At("profile", "AppData", "Local");
        Write(Path.Combine(local, "Temp", "t.tmp"));
        Write(At("Windows", "Temp", "w.tmp"));
        Write(Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache", "c"));
        Write(Path.Combine(local, "Mozilla", "Firefox", "Profiles", "p1", "cache2", "entries", "e"));
        Write(Path.Combine(local, "npm-cache", "n"));
        Directory.CreateDirectory(Path.Combine(local, "pip", "Cache"));
        Write(Path.Combine(local, "Microsoft", "Windows", "Explorer", "thumbcache_96.db"));
        string old = Write(At("profile", "Downloads", "old.zip"), ageDays: 200);
        Write(At("profile", "Downloads", "new.zip"));
        Directory.CreateDirectory(At("profile", "Downloads", "empty", "inner"));

        var found = engine.Scan(_root).ToDictionary(c => c.Path);

        Assert.Equal(CleanupCategory.TempFiles, found[Path.Combine(local, "Temp")].Category);
        Assert.True(found[At("Windows", "Temp")].ContentsOnly);
        Assert.Equal(CleanupCategory.BrowserCache, found[Path.Combine(local, "Mozilla", "Firefox", "Profiles", "p1", "cache2")].Category);
        Assert.Equal(CleanupCategory.PackageCache, found[Path.Combine(local, "npm-cache")].Category);
        Assert.False(found[Path.Combine(local, "Microsoft", "Windows", "Explorer", "thumbcache_96.db")].ContentsOnly);
        Assert.Equal(CleanupCategory.OldDownloads, found[old].Category);
        Assert.Equal(CleanupCategory.EmptyFolders, found[At("profile", "Downloads", "empty")].Category);
        Assert.Equal(8, found.Count); // nothing for the empty pip cache, the new download or "inner"
        Assert.Empty(engine.Scan(At("elsewhere")));
    }

    [Fact]
    public void Engine_quarantines_selected_ids_and_skips_unknown_ones()
    {
        var engine = PlantedEngine();
        string old = Write(At("profile", "Downloads", "old.zip"), "zip!", ageDays: 200);
        string empty = Directory.CreateDirectory(At("profile", "Downloads", "empty")).FullName;
        var ids = engine.Scan().Where(c => c.Path == old || c.Path == empty).Select(c => c.Id).Append("stale").ToList();

        string? drive = _root;
        var summary = engine.QuarantineByIds(ids, drive);

        Assert.Equal((2, 1, 4L, 1), (summary.Quarantined, summary.MovedFiles, summary.MovedBytes, summary.Skipped));
        Assert.False(File.Exists(old));
        Assert.False(Directory.Exists(empty));
        Assert.Equal(2, engine.QuarantineStore().Items().Count);
    }

    [Fact]
    public void Engine_restores_one_item_and_purges_another()
    {
        var engine = PlantedEngine();
        string keep = Write(At("profile", "Downloads", "keep.zip"), ageDays: 200);
        string drop = Write(At("profile", "Downloads", "drop.zip"), ageDays: 200);
        engine.QuarantineByIds(engine.Scan().Select(c => c.Id).ToList());
        var store = engine.QuarantineStore();
        var items = store.Items().ToDictionary(i => i.OriginalPath, i => i.Id);

        Assert.Equal(keep, store.Restore(items[keep]));
        store.Purge(items[drop]);

        Assert.True(File.Exists(keep));
        Assert.False(File.Exists(drop));
        Assert.Empty(store.Items());
        Assert.Empty(Directory.EnumerateFileSystemEntries(At("q")));
    }

    [Fact]
    public void Analyzer_sizes_children_and_lists_largest_files()
    {
        var analyzer = PlantedEngine().Analyzer();
        Write(At("disk", "big", "a.bin"), new string('a', 50));
        Write(At("disk", "big", "deep", "b.bin"), new string('b', 30));
        Write(At("disk", "mid.bin"), new string('m', 40));

        var children = analyzer.ChildSizes(At("disk"));
        Assert.Equal(new[] { (At("disk", "big"), true, 80L, 2), (At("disk", "mid.bin"), false, 40L, 1) }, children);
        Assert.Empty(analyzer.ChildSizes(At("missing")));

        var largest = analyzer.LargestFiles(At("disk"), 2);
        Assert.Equal(new[] { (At("disk", "big", "a.bin"), 50L), (At("disk", "mid.bin"), 40L) }, largest);
    }

    [Fact]
    public void DriveRoot_normalises_drive_letters_and_rooted_paths()
    {
        char sep = Path.DirectorySeparatorChar;
        Assert.All(new[] { "C:", "c:", "C:\\", "c:/" }, d => Assert.Equal("C:\\", CleaningEngine.DriveRoot(d)));
        Assert.Equal(sep.ToString(), CleaningEngine.DriveRoot("/"));
        Assert.Equal("/mnt/data" + sep, CleaningEngine.DriveRoot("/mnt/data"));
        Assert.Equal("/mnt/data" + sep, CleaningEngine.DriveRoot("/mnt/data//"));
    }
}
