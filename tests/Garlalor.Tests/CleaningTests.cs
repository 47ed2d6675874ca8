/*
 * Exercises the cleaning stack end to end inside a sandbox folder that each test instance creates
 * under the system temp path and deletes in Dispose. Profile, local app data, temp, system root
 * and quarantine paths are redirected into the sandbox through _env, so the scanners, Untouchable
 * and the quarantine only see planted files. Tests plant files with Write at chosen ages, then
 * call Quarantine, the scanners and ToolRunner directly, or send JSON requests to a CleaningBridge
 * through Result and Ask from TestSupport. Ask serves the calls whose answer is checked for an
 * error.
 */
using System.Text.Json;
using Garlalor.App.Bridge;
using Garlalor.Core.Ai;
using Garlalor.Core.Cleaning;
using Garlalor.Core.Cleaning.Scanners;
using Garlalor.Core.Localization;

using static Garlalor.Tests.TestSupport;

namespace Garlalor.Tests;

public sealed class CleaningTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own Guid-named sandbox and
    /// no planted file carries over between tests.
    /// </summary>
    private readonly string _root = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "garlalor-tests-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly Env _env = new();

    /// <summary>
    /// Runs after each test: _env is disposed first, then the sandbox, including the quarantine
    /// folder q, is deleted with everything in it.
    /// </summary>
    public void Dispose()
    {
        _env.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// Joins the sandbox root with the given parts; for example, At("profile", "Downloads") gives
    /// &lt;sandbox&gt;/profile/Downloads.
    /// </summary>
    private string At(params string[] parts) => Path.Combine(new[] { _root }.Concat(parts).ToArray());

    /// <summary>
    /// Creates missing parent folders, writes the text and backdates the last write time by
    /// ageDays. Tests pass 200 for a file the scanners should treat as old and leave 0 for a fresh
    /// one, and the duplicate test relies on these times to pick the copy it keeps.
    /// </summary>
    private static string Write(string path, string content = "data", int ageDays = 0)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        return path;
    }

    /// <summary>
    /// Every call makes a new Quarantine over the same q folder, so one instance can read what
    /// another moved. The Untouchable gets explicit sandbox roots and therefore ignores the real
    /// environment.
    /// </summary>
    private Quarantine NewQuarantine(int days = 30) => new(At("q"), days, new Untouchable(At("Windows"), At("profile")));

    /// <summary>Points the profile, local app data, temp and system folders into the sandbox.</summary>
    private CleaningEngine PlantedEngine()
    {
        _env.Set("USERPROFILE", At("profile"));
        _env.Set("LOCALAPPDATA", At("profile", "AppData", "Local"));
        _env.Set("TEMP", At("profile", "AppData", "Local", "Temp"));
        _env.Set("SystemRoot", At("Windows"));
        _env.Set("GARLALOR_QUARANTINE_PATH", At("q"));
        // The variables must be set before new Untouchable() runs, because its constructor reads
        // SystemRoot and USERPROFILE once. TargetCatalog reads its variables later, each time
        // Targets is enumerated.
        return new CleaningEngine(new KnownLocationScanner(new TargetCatalog()), new DownloadsScanner(),
            new DuplicateScanner(), new EmptyFolderScanner(), new DiskAnalyzer(),
            new Quarantine(At("q"), 30, new Untouchable()));
    }

    private CleaningBridge PlantedBridge()
    {
        // The returned engine is discarded; only the environment it sets matters, since the bridge
        // is built without arguments.
        PlantedEngine();
        return new CleaningBridge();
    }

    [Fact]
    public void Category_keys_round_trip_and_unknown_key_throws()
    {
        // Every category key must map back to the same category through FromValue.
        foreach (var category in Enum.GetValues<CleanupCategory>())
            Assert.Equal(category, CleanupCategoryExtensions.FromValue(category.Value()));
        Assert.Equal("temp_files", CleanupCategory.TempFiles.Value());
        Assert.Equal("empty_folders", CleanupCategory.EmptyFolders.Value());
        Assert.Throws<ArgumentOutOfRangeException>(() => CleanupCategoryExtensions.FromValue("nope"));

        string language = Strings.Language;
        // Strings.Language is shared static state, so the old value is put back in finally even
        // when an assertion fails.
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
        // Forward-slash paths such as /w/Windows pass IsAbsolute through
        // Path.IsPathFullyQualified, which accepts them on Unix-like systems.
        var rules = new Untouchable("/w/Windows", "/w/Users/me");
        // "D:/" normalises to the bare "d:" and is refused as a root.
        // "/w/Windows/Temp/../System32" resolves to /w/Windows/System32, which lies outside the
        // three exceptions. "/w/Users/me/.bashrc", cut at its last separator, leaves the profile
        // itself, so it is a direct child and refused.
        string[] refused =
        {
            "", "relative/x", "/", "C:\\", "D:/", "/w/Windows", "/W/WINDOWS/System32/", "/w/Windows/System32/x.dll",
            "/w/Windows/Temp/../System32", "/w/Users/me", "/w/users/ME/Documents/", "/w/Users/me/.bashrc",
        };
        // Each allowed path lies inside one of the system exceptions, at least two levels below
        // the profile, or under neither root, as /w/Data does.
        string[] allowed =
        {
            "/w/Windows/Temp", "/w/Windows/TEMP/x.tmp", "/w/Windows/SoftwareDistribution/Download/u.cab",
            "/w/Windows/Minidump/1.dmp", "/w/Users/me/Documents/a.txt", "/w/Users/me/AppData/Local/Temp", "/w/Data",
        };
        Assert.All(refused, p => Assert.False(rules.IsAllowed(p), p));
        Assert.All(allowed, p => Assert.True(rules.IsAllowed(p), p));

        // Where Path.IsPathFullyQualified rejects drive paths, "c:/windows/system32" skips
        // GetFullPath and counts as absolute by its drive letter. The trailing separator of
        // Downloads\ is trimmed, leaving a direct child of the profile, which is refused.
        var windows = new Untouchable("C:\\Windows", "C:\\Users\\me");
        Assert.False(windows.IsAllowed("c:/windows/system32"));
        Assert.False(windows.IsAllowed("C:\\Users\\me\\Downloads\\"));
        Assert.True(windows.IsAllowed("C:\\Users\\me\\Downloads\\a.zip"));

        // Unset environment drops the rule instead of refusing everything.
        _env.Set("SystemRoot", "/w/Windows");
        _env.Set("USERPROFILE", null);
        // Only the system rule applies here: /w/Windows/x is under SystemRoot and in none of its
        // exceptions, while the profile path itself is allowed.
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

        // With ContentsOnly the folder itself stays and only what is inside moves: a.bin and
        // sub/b.bin give 2 files and 4 + 2 = 6 bytes.
        var outcome = quarantine.MoveToQuarantine(new CleanupCandidate("c", cache, CleanupCategory.BrowserCache, 6, 2, ContentsOnly: true));
        Assert.Equal((2, 6L, 0), (outcome.MovedFiles, outcome.MovedBytes, outcome.Skipped));
        Assert.True(Directory.Exists(cache));
        Assert.Empty(Directory.EnumerateFileSystemEntries(cache));

        var item = Assert.Single(quarantine.Items());
        Assert.Equal((outcome.Id, cache, CleanupCategory.BrowserCache, 6L), (item.Id, item.OriginalPath, item.Category, item.Size));
        // Restore returns the original path and rebuilds the nested sub folder along with its
        // content.
        Assert.Equal(cache, quarantine.Restore(item.Id));
        Assert.Equal("56", File.ReadAllText(Path.Combine(cache, "sub", "b.bin")));

        string gone = Write(At("old.zip"));
        File.Delete(gone);
        // A path that no longer exists is counted as skipped, gets no id and leaves no folder in
        // q.
        var vanished = quarantine.MoveToQuarantine(new CleanupCandidate("g", gone, CleanupCategory.OldDownloads, 4, 1));
        Assert.Equal((null, 0, 1), (vanished.Id, vanished.MovedFiles, vanished.Skipped));
        Assert.Empty(Directory.EnumerateDirectories(At("q")));

        Write(At("Windows", "System32", "k.dll"));
        // System32 sits under the sandbox system root given to the quarantine's Untouchable, so
        // the move throws and the planted file stays in place.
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
        // Rewriting the file at its original path makes the restore below refuse rather than
        // overwrite; the quarantined item is kept.
        Write(file, "new");

        Assert.Throws<InvalidOperationException>(() => quarantine.Restore(id));
        Assert.Equal("new", File.ReadAllText(file));
        Assert.Single(quarantine.Items());

        // An id that climbs with ../ is treated as unknown and gets the same message as any
        // invalid id.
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
        // With zero retention days, the item just moved is already expired, and reading Items
        // deletes its folder q/<id>.
        Assert.Empty(NewQuarantine(days: 0).Items());
        Assert.False(Directory.Exists(At("q", id)));
    }

    [Fact]
    public void Duplicates_keep_the_oldest_copy()
    {
        _env.Set("USERPROFILE", At("profile"));
        // A minimum size of 4 bytes lets the four-byte "same" copies count while the two-byte
        // tiny.txt pair is ignored; other.exe has the same size but different content.
        _env.Set("GARLALOR_DUPLICATES_MIN_SIZE", "4");
        string downloads = At("profile", "Downloads");
        string oldest = Write(Path.Combine(downloads, "deep", "setup.exe"), "same", ageDays: 30);
        string newer = Write(Path.Combine(downloads, "setup (1).exe"), "same", ageDays: 10);
        string newest = Write(Path.Combine(downloads, "setup (2).exe"), "same", ageDays: 1);
        Write(Path.Combine(downloads, "other.exe"), "diff", ageDays: 1);
        Write(Path.Combine(downloads, "tiny.txt"), "ab");
        Write(Path.Combine(downloads, "tiny2.txt"), "ab");

        var found = new DuplicateScanner().Scan();

        // The oldest copy, 30 days old and in a subfolder, is kept. The 10-day and 1-day copies
        // are reported, each with a note naming the kept copy.
        Assert.Equal(new[] { newer, newest }, found.Select(c => c.Path).Order());
        Assert.All(found, c => Assert.Equal(CleanupCategory.Duplicates, c.Category));
        Assert.All(found, c => Assert.Contains(oldest, c.Note));
    }

    [Fact]
    public async Task Scan_lists_each_planted_category_under_the_drive_only()
    {
        var bridge = PlantedBridge();
        string local = At("profile", "AppData", "Local");
        Write(Path.Combine(local, "Temp", "t.tmp"));
        Write(At("Windows", "Temp", "w.tmp"));
        Write(Path.Combine(local, "Google", "Chrome", "User Data", "Default", "Cache", "c"));
        Write(Path.Combine(local, "Mozilla", "Firefox", "Profiles", "p1", "cache2", "entries", "e"));
        Write(Path.Combine(local, "npm-cache", "n"));
        Directory.CreateDirectory(Path.Combine(local, "pip", "Cache"));
        Write(Path.Combine(local, "Microsoft", "Windows", "Explorer", "thumbcache_96.db"));
        Write(At("Windows", "SoftwareDistribution", "Download", "kb.cab"));
        Write(Path.Combine(local, "CrashDumps", "app.dmp"));
        // At 200 days old, old.zip counts as an old download, while new.zip, written now, does
        // not.
        string old = Write(At("profile", "Downloads", "old.zip"), ageDays: 200);
        Write(At("profile", "Downloads", "new.zip"));
        Directory.CreateDirectory(At("profile", "Downloads", "empty", "inner"));

        var scan = await Result(bridge, new { id = 1, action = "scan", drive = _root });
        var found = scan.GetProperty("categories").EnumerateArray().SelectMany(category => category.GetProperty("items").EnumerateArray()
            .Select(item => (Path: item.GetProperty("path").GetString()!, Key: category.GetProperty("key").GetString()))).ToDictionary(i => i.Path, i => i.Key);

        Assert.Equal("temp_files", found[Path.Combine(local, "Temp")]);
        Assert.Equal("temp_files", found[At("Windows", "Temp")]);
        Assert.Equal("browser_cache", found[Path.Combine(local, "Mozilla", "Firefox", "Profiles", "p1", "cache2")]);
        Assert.Equal("package_cache", found[Path.Combine(local, "npm-cache")]);
        Assert.Equal("thumbnails", found[Path.Combine(local, "Microsoft", "Windows", "Explorer", "thumbcache_96.db")]);
        Assert.Equal("windows_update", found[At("Windows", "SoftwareDistribution", "Download")]);
        Assert.Equal("crash_dumps", found[Path.Combine(local, "CrashDumps")]);
        Assert.Equal("old_downloads", found[old]);
        Assert.Equal("empty_folders", found[At("profile", "Downloads", "empty")]);
        // The nine paths checked above plus the planted Chrome cache make 10.
        Assert.Equal(10, found.Count); // nothing for the empty pip cache, the new download or "inner"
        // A folder with nothing planted under it yields no candidates, even though the known
        // locations hold planted files elsewhere in the sandbox.
        Assert.Equal(0, (await Result(bridge, new { id = 2, action = "scan", drive = At("elsewhere") })).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Quarantine_selected_moves_chosen_ids_from_the_last_scan_or_a_rescan_of_the_drive()
    {
        var bridge = PlantedBridge();
        string old = Write(At("profile", "Downloads", "old.zip"), "zip!", ageDays: 200);
        string empty = Directory.CreateDirectory(At("profile", "Downloads", "empty")).FullName;
        var ids = (await Result(bridge, new { id = 1, action = "scan", drive = _root })).GetProperty("categories").EnumerateArray()
            .SelectMany(c => c.GetProperty("items").EnumerateArray()).ToDictionary(i => i.GetProperty("path").GetString()!, i => i.GetProperty("id").GetString());
        // An empty id list is answered with an error message rather than an empty result.
        Assert.Equal("Karantinaya taşınacak öğe seçilmedi.", (await Ask(bridge, new { id = 2, action = "quarantine_selected", ids = Array.Empty<string>() })).GetProperty("message").GetString());

        // One known id and one unknown: old.zip moves as 1 file of 4 bytes ("zip!"), and "stale"
        // is counted as skipped.
        var moved = await Result(bridge, new { id = 3, action = "quarantine_selected", ids = new[] { ids[old], "stale" } });
        Assert.Equal((1, 1, 4, 1), (moved.GetProperty("quarantined").GetInt32(), moved.GetProperty("moved").GetInt32(), moved.GetProperty("bytes").GetInt32(), moved.GetProperty("skipped").GetInt32()));
        Assert.False(File.Exists(old));

        // A bridge started afresh has no scan to remember, so it scans the drive it is given again.
        var rescanned = await Result(PlantedBridge(), new { id = 4, action = "quarantine_selected", ids = new[] { ids[empty] }, drive = _root });
        Assert.Equal(1, rescanned.GetProperty("quarantined").GetInt32());
        Assert.False(Directory.Exists(empty));

        var items = (await Result(bridge, new { id = 5, action = "get_quarantine_items" })).GetProperty("items").EnumerateArray().ToList();
        // The folder quarantined last is listed first, and right after moving, each item shows all
        // 30 days of retention left.
        Assert.Equal(new[] { empty, old }, items.Select(i => i.GetProperty("path").GetString()));
        Assert.All(items, i => Assert.Equal(30, i.GetProperty("daysLeft").GetInt32()));
    }

    [Fact]
    public async Task Restore_puts_one_item_back_and_purges_remove_the_rest()
    {
        var bridge = PlantedBridge();
        string keep = Write(At("profile", "Downloads", "keep.zip"), ageDays: 200);
        Write(At("profile", "Downloads", "drop.zip"), ageDays: 200);
        Write(At("profile", "Downloads", "drop2.zip"), ageDays: 200);
        var scanned = (await Result(bridge, new { id = 1, action = "scan", drive = _root })).GetProperty("categories").EnumerateArray()
            .SelectMany(c => c.GetProperty("items").EnumerateArray()).Select(i => i.GetProperty("id").GetString()).ToArray();
        await Result(bridge, new { id = 2, action = "quarantine_selected", ids = scanned });
        var items = (await Result(bridge, new { id = 3, action = "get_quarantine_items" })).GetProperty("items").EnumerateArray()
            .ToDictionary(i => Path.GetFileName(i.GetProperty("path").GetString())!, i => i.GetProperty("id").GetString());

        Assert.Equal(keep, (await Result(bridge, new { id = 4, action = "restore_item", itemId = items["keep.zip"] })).GetProperty("restoredTo").GetString());
        Assert.True(File.Exists(keep));
        // Once restored, the item is gone from the quarantine, so a second restore of the same id
        // answers with an error.
        Assert.Equal("error", (await Ask(bridge, new { id = 5, action = "restore_item", itemId = items["keep.zip"] })).GetProperty("kind").GetString());
        await Result(bridge, new { id = 6, action = "purge_item", itemId = items["drop.zip"] });
        var purged = await Result(bridge, new { id = 7, action = "purge_items", ids = new[] { items["drop2.zip"], "nope" } });
        // purge_items carries on past an unknown id: one purged, one failed.
        Assert.Equal((1, 1), (purged.GetProperty("count").GetInt32(), purged.GetProperty("failed").GetInt32()));

        Assert.Empty((await Result(bridge, new { id = 8, action = "get_quarantine_items" })).GetProperty("items").EnumerateArray());
        // With every item restored or purged, the quarantine folder is left with no entries.
        Assert.Empty(Directory.EnumerateFileSystemEntries(At("q")));
    }

    [Fact]
    public async Task Disk_summary_and_volumes_answer_with_real_sizes()
    {
        var bridge = PlantedBridge();
        Write(At("disk", "big", "a.bin"), new string('a', 50));
        Write(At("disk", "big", "deep", "b.bin"), new string('b', 30));
        Write(At("disk", "mid.bin"), new string('m', 40));

        var summary = await Result(bridge, new { id = 1, action = "get_disk_summary", drive = At("disk") });
        // big holds 50 + 30 = 80 bytes in 2 files, counting its deep subfolder, and is listed
        // before the 40-byte mid.bin.
        Assert.Equal(new[] { ("big", 80L, 2, true), ("mid.bin", 40L, 1, false) }, summary.GetProperty("entries").EnumerateArray()
            .Select(e => (e.GetProperty("name").GetString()!, e.GetProperty("size").GetInt64(), e.GetProperty("files").GetInt32(), e.GetProperty("isDir").GetBoolean())));
        // Capacity and free space come from the real volume holding the sandbox, so only their
        // relation and sign are checked.
        Assert.True(summary.GetProperty("capacity").GetInt64() >= summary.GetProperty("free").GetInt64());
        Assert.True(summary.GetProperty("capacity").GetInt64() > 0);

        var volumes = (await Result(bridge, new { id = 2, action = "get_volumes" })).GetProperty("volumes").EnumerateArray().ToList();
        Assert.NotEmpty(volumes);
        Assert.All(volumes, v => Assert.True(v.GetProperty("total").GetInt64() > 0));
    }

    [Fact]
    public void Assistant_tools_read_the_disk_and_propose_only_what_may_be_moved()
    {
        var engine = PlantedEngine();
        var tools = new ToolRunner(engine);
        Write(At("disk", "big", "a.log"), new string('a', 50));
        Write(At("disk", "mid.bin"), new string('m', 40));
        JsonElement Run(string tool, object arguments) =>
            JsonDocument.Parse(tools.Run(tool, JsonSerializer.SerializeToElement(arguments))).RootElement;

        // Entries come largest first, so the 50-byte big folder precedes the 40-byte mid.bin.
        Assert.Equal(At("disk", "big"), Run("list_directory", new { path = At("disk") }).GetProperty("entries")[0].GetProperty("path").GetString());
        Assert.Equal(At("disk", "big", "a.log"), Run("largest_files", new { path = At("disk"), limit = 1 }).GetProperty("files")[0].GetProperty("path").GetString());
        // The preview of this 50-byte text file is its whole content.
        Assert.Equal(new string('a', 50), Run("inspect_file", new { path = At("disk", "big", "a.log") }).GetProperty("preview").GetString());
        Write(At("profile", "AppData", "Local", "Temp", "t.tmp"));
        // The temp file is planted only now, after the earlier tool calls, and the scan reports it
        // as temp_files.
        Assert.Equal("temp_files", Run("scan_known_locations", new { }).GetProperty("candidates")[0].GetProperty("category").GetString());
        Write(At("q", "held.bin"));
        Write(At("Windows", "System32", "k.dll"));

        // Items are judged one by one: an empty path, a missing path, a protected system folder, a
        // file inside the quarantine folder and a real file, in that order.
        var result = Run("propose_cleanup", new
        {
            summary = "s",
            items = new[] { "", At("gone"), At("Windows", "System32"), At("q", "held.bin"), At("disk", "mid.bin") }.Select(path => new { path, reason = "r" }),
        });
        Assert.Equal(1, result.GetProperty("accepted").GetInt32());
        // Rejection reasons follow the order of the items; only mid.bin is accepted.
        Assert.Equal(new[] { "missing_path", "not_found", "protected_path", "inside_quarantine" },
            result.GetProperty("rejected").EnumerateArray().Select(r => r.GetProperty("reason").GetString()));
        // The accepted item keeps the proposal's reason as its note and is filed as OldDownloads.
        Assert.Equal(("r", CleanupCategory.OldDownloads), (tools.Proposal!.Items.Single().Note, tools.Proposal.Items.Single().Category));
    }

    [Fact]
    public void DriveRoot_normalises_drive_letters_and_rooted_paths()
    {
        char sep = Path.DirectorySeparatorChar;
        // Every drive-letter form, with or without a separator and in either case, becomes "C:\"
        // on any OS.
        Assert.All(new[] { "C:", "c:", "C:\\", "c:/" }, d => Assert.Equal("C:\\", CleaningEngine.DriveRoot(d)));
        Assert.Equal(sep.ToString(), CleaningEngine.DriveRoot("/"));
        // A rooted path ends with exactly one trailing separator, even when it is given with two
        // slashes.
        Assert.Equal("/mnt/data" + sep, CleaningEngine.DriveRoot("/mnt/data"));
        Assert.Equal("/mnt/data" + sep, CleaningEngine.DriveRoot("/mnt/data//"));
    }
}
