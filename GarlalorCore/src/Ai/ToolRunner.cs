/*
 * Answers an assistant's tool calls by name, running read-only disk queries through the cleaning
 * engine and returning each result as a JSON string. Run sends a tool name to one handler.
 * Candidates from scans and proposals go into a shared id map, so TryResolve can later turn an id
 * the model quoted back into a candidate. propose_cleanup checks the model's paths against the
 * protected-path rules and the quarantine folder, then stores the items that pass as the current
 * Proposal for the caller to read after the turn. Reset clears both the id map and the proposal.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using Garlalor.Core.Cleaning;

namespace Garlalor.Core.Ai;

/// <summary>
/// Items holds only the accepted candidates; Summary is the model's own text, or empty when it gave
/// none.
/// </summary>
public sealed record CleanupProposal(IReadOnlyList<CleanupCandidate> Items, string Summary);

/// <summary>
/// Executes the assistant's read-only tools against the local disk.
///
/// Every path is redacted before it is handed back to Claude.
/// The account folder name is replaced with a placeholder;
/// dates and file names are kept, because they are what lets the model reason
/// about what is safe to clear.
/// </summary>
public sealed class ToolRunner
{
    private readonly CleaningEngine _engine;
    /// <summary>
    /// Caps how many scan candidates are reported and recorded; totalFound still gives the full
    /// count, so the model can tell that more exist.
    /// </summary>
    private const int MaxCandidates = 60;
    /// <summary>
    /// Protected-path check applied to every proposed item; when none is passed in, a default
    /// Untouchable is built.
    /// </summary>
    private readonly Untouchable _untouchable;

    /// <summary>
    /// Maps candidate ids from both scans and proposals; a later entry with the same id overwrites
    /// the earlier one, and only Reset empties it.
    /// </summary>
    private readonly Dictionary<string, CleanupCandidate> _seen = new();

    public ToolRunner(CleaningEngine engine, Untouchable? untouchable = null)
    {
        _engine = engine;
        _untouchable = untouchable ?? new Untouchable();
    }

    /// <summary>The proposal the assistant put forward most recently, if any.</summary>
    public CleanupProposal? Proposal { get; private set; }
    /// <summary>
    /// Unknown tool names do not throw; they come back as a JSON error object so the model can see
    /// its mistake.
    /// </summary>
    public string Run(string name, JsonElement arguments)
    {
        return name switch
        {
            "scan_known_locations" => ScanKnownLocations(),
            "list_directory" => ListDirectory(arguments),
            "largest_files" => LargestFiles(arguments),
            "inspect_file" => InspectFile(arguments),
            "propose_cleanup" => ProposeCleanup(arguments),
            _ => Json(new { error = $"No such tool: {name}" }),
        };
    }

    public void Reset()
    {
        _seen.Clear();
        Proposal = null;
    }

    /// <summary>Look up a candidate id the assistant was given earlier.</summary>
    public bool TryResolve(string id, out CleanupCandidate? candidate) => _seen.TryGetValue(id, out candidate);
    /// <summary>
    /// Only the first MaxCandidates of the scan are recorded and grouped: if the engine returns 150
    /// items, totalFound is 150, shown is 60, and the category totals cover just those 60.
    /// </summary>
    private string ScanKnownLocations()
    {
        var all = _engine.Scan();
        var found = all.Take(MaxCandidates).ToList();

        // Indexer assignment rather than Add, so rescanning the same candidate replaces it instead
        // of throwing on a duplicate id.
        foreach (var item in found) _seen[item.Id] = item;

        var grouped = _engine.Grouped(found).Select(pair => new
        {
            category = pair.Key,
            label = CleanupCategoryExtensions.FromValue(pair.Key).Label(),
            items = pair.Value.Count,
            bytes = pair.Value.Sum(c => c.Size),
        });

        return Json(new
        {
            totalFound = all.Count,
            shown = found.Count,
            categories = grouped,
            candidates = found.Select(c => new
            {
                id = c.Id,
                name = c.Name(),
                category = c.Category.Value(),
                bytes = c.Size,
                modified = c.ModifiedAt?.ToString("yyyy-MM-dd"),
            }),
        });
    }

    private string ListDirectory(JsonElement arguments)
    {
        var path = StringArg(arguments, "path");
        if (string.IsNullOrWhiteSpace(path)) return Json(new { error = "Missing path." });
        if (!Directory.Exists(path)) return Json(new { error = "This folder does not exist or cannot be reached." });

        // A missing or non-integer limit becomes 40 and is then clamped to 1..200, so 0 gives 1
        // and 500 gives 200.
        var limit = Math.Clamp(IntArg(arguments, "limit", 40), 1, 200);
        var children = _engine.Analyzer().ChildSizes(path);

        var shown = children.Take(limit).ToList();

        // sizedEntries counts every child, so the model can tell when the entries list was cut
        // short.
        return Json(new
        {
            path = RedactUser(path),
            sizedEntries = children.Count,
            shown = shown.Count,
            entries = shown.Select(e => new
            {
                name = EntryName(e.Path),
                path = RedactUser(e.Path),
                isDirectory = e.IsDir,
                bytes = e.Size,
                files = e.Files,
                modified = SafeModified(e.Path),
            }),
        });
    }

    private string LargestFiles(JsonElement arguments)
    {
        var path = StringArg(arguments, "path");
        if (string.IsNullOrWhiteSpace(path)) return Json(new { error = "Missing path." });
        if (!Directory.Exists(path)) return Json(new { error = "This folder does not exist or cannot be reached." });

        // Defaults to 25 and is clamped to 1..100; the limit is passed to the analyzer rather than
        // applied afterwards.
        var limit = Math.Clamp(IntArg(arguments, "limit", 25), 1, 100);
        var files = _engine.Analyzer().LargestFiles(path, limit);

        return Json(new
        {
            path = RedactUser(path),
            shown = files.Count,
            files = files.Select(f => new
            {
                name = EntryName(f.Path),
                path = RedactUser(f.Path),
                bytes = f.Size,
                modified = SafeModified(f.Path),
            }),
        });
    }

    private string InspectFile(JsonElement arguments)
    {
        var path = StringArg(arguments, "path");
        if (string.IsNullOrWhiteSpace(path)) return Json(new { error = "Missing path." });

        if (Directory.Exists(path))
        {
            // Size and file count cover the whole tree, while the timestamps below come only from
            // the sampled files, so the two can describe different sets of files.
            var (bytes, files) = PathStats.Measure(path);

            // Walking a whole drive just to learn its own timestamps would take
            // minutes, so only the first 500 files count.
            DateTime? newest = null, oldest = null;
            // A file whose timestamp read fails is skipped but still counts toward the 500.
            foreach (var item in FileSystemWalker.EnumerateFilesResilient(path).Take(500))
            {
                DateTime modified;
                try
                {
                    modified = item.LastWriteTimeUtc;
                }
                catch (IOException)
                {
                    continue;
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }

                // Both bounds start null; if no file yields a timestamp, both stay null and
                // serialize as JSON null.
                if (newest == null || modified > newest) newest = modified;
                if (oldest == null || modified < oldest) oldest = modified;
            }

            return Json(new
            {
                path = RedactUser(path),
                isDirectory = true,
                bytes,
                files,
                newestFile = newest?.ToString("O"),
                oldestFile = oldest?.ToString("O"),
            });
        }

        if (!File.Exists(path)) return Json(new { error = "This path does not exist or cannot be reached." });

        FileInfo info;
        try
        {
            info = new FileInfo(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Json(new { error = "This file cannot be accessed." });
        }

        // Only read content for file types that are plausibly text. Reading a
        // binary file tells the model nothing and sends its bytes to Anthropic.
        string? preview = null;
        // Both checks must pass: the extension must be listed, and the first 512 bytes must hold
        // no zero byte. Otherwise preview stays null.
        if (TextExtensions.Contains(info.Extension) && LooksLikeText(path))
            preview = TryReadPreview(path);

        return Json(new
        {
            path = RedactUser(path),
            isDirectory = false,
            extension = info.Extension,
            bytes = SafeLength(info),
            created = SafeTime(() => info.CreationTimeUtc),
            modified = SafeTime(() => info.LastWriteTimeUtc),
            accessed = SafeTime(() => info.LastAccessTimeUtc),
            preview,
        });
    }

    /// <summary>
    /// A file counts as text when its first 512 bytes, or fewer for a short file, contain no zero
    /// byte, so an empty file passes. An unreadable file counts as binary.
    /// </summary>
    private static bool LooksLikeText(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var buffer = new byte[512];
            var read = stream.Read(buffer, 0, buffer.Length);
            return !buffer.AsSpan(0, read).Contains((byte)0);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads at most PreviewBytes in one Read call, which may return fewer; a multi-byte UTF-8
    /// character cut at the end decodes to a replacement character.
    /// </summary>
    private static string? TryReadPreview(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var buffer = new byte[PreviewBytes];
            var read = stream.Read(buffer, 0, buffer.Length);
            return Encoding.UTF8.GetString(buffer, 0, read);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private const int PreviewBytes = 2 * 1024;

    /// <summary>
    /// Case-insensitive, so ".LOG" matches; FileInfo.Extension includes the leading dot, as these
    /// entries do.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".log", ".json", ".csv", ".ini", ".cfg", ".xml", ".yml", ".yaml",
    };

    /// <summary>
    /// Each item is checked in order for a missing path, absence from disk, a protected path and a
    /// location inside quarantine. The first failing check names the rejection reason. Proposal is
    /// replaced even when every item is rejected.
    /// </summary>
    private string ProposeCleanup(JsonElement arguments)
    {
        var summary = arguments.TryGetProperty("summary", out var s) ? s.GetString() ?? "" : "";
        var proposed = arguments.TryGetProperty("items", out var i) && i.ValueKind == JsonValueKind.Array
            ? i.EnumerateArray().ToList()
            : new List<JsonElement>();

        // Everything Garlalor itself has stored is out of bounds.
        var quarantine = Normalize(_engine.QuarantineStore().Root);

        var accepted = new List<CleanupCandidate>();
        var rejected = new List<object>();

        foreach (var entry in proposed)
        {
            var path = entry.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
            var reason = entry.TryGetProperty("reason", out var r) ? r.GetString() ?? "" : "";
            var rawCategory = entry.TryGetProperty("category", out var c) ? c.GetString() : null;

            if (string.IsNullOrWhiteSpace(path))
            {
                rejected.Add(new { path = "", reason = "missing_path" });
                continue;
            }
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                rejected.Add(new { path = RedactUser(path), reason = "not_found" });
                continue;
            }
            if (!_untouchable.IsAllowed(path))
            {
                rejected.Add(new { path = RedactUser(path), reason = "protected_path" });
                continue;
            }

            var normal = Normalize(path);
            // Both sides are normalized, so letter case and slash style do not matter; the added
            // separator stops a sibling folder whose name merely starts with the quarantine
            // folder's name from matching.
            if (normal == quarantine || normal.StartsWith(quarantine + "\\", StringComparison.Ordinal))
            {
                rejected.Add(new { path = RedactUser(path), reason = "inside_quarantine" });
                continue;
            }

            var (bytes, files) = PathStats.Measure(path);
            // The id comes from the lowercased path, so proposing the same path twice, in any
            // letter case, gives the same id and replaces the map entry.
            var id = "ai:" + ShortHash(path);

            // Directories are marked ContentsOnly and files are not; the model's reason becomes
            // the Note, and ModifiedAt is left null.
            var candidate = new CleanupCandidate(
                Id: id,
                Path: path,
                Category: ParseCategory(rawCategory),
                Size: bytes,
                FileCount: files,
                ModifiedAt: null,
                ContentsOnly: Directory.Exists(path),
                Note: reason);

            accepted.Add(candidate);
            _seen[id] = candidate;
        }

        Proposal = new CleanupProposal(accepted, summary);

        return Json(new
        {
            accepted = accepted.Count,
            rejected,
            note = "The proposal was shown to the user with approval checkboxes. Nothing was moved yet.",
        });
    }

    /// <summary>
    /// An empty or unrecognized category falls back to OldDownloads instead of rejecting the item;
    /// only ArgumentOutOfRangeException from FromValue is caught.
    /// </summary>
    private static CleanupCategory ParseCategory(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return CleanupCategory.OldDownloads;
        try { return CleanupCategoryExtensions.FromValue(raw); }
        catch (ArgumentOutOfRangeException) { return CleanupCategory.OldDownloads; }
    }

    /// <summary>
    /// For "C:/a/b/" the separators become backslashes and the trailing one is dropped, which gives
    /// "b". When no name can be taken, the original path is returned unchanged.
    /// </summary>
    private static string EntryName(string path)
    {
        // Last path component, accepting either slash style.
        var trimmed = path.Replace('/', '\\').TrimEnd('\\');
        var name = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// <summary>
    /// Returns a round-trip ISO 8601 UTC time, or null when the read fails with an IO or access
    /// error.
    /// </summary>
    private static string? SafeModified(string path)
    {
        try
        {
            var time = Directory.Exists(path)
                ? Directory.GetLastWriteTimeUtc(path)
                : File.GetLastWriteTimeUtc(path);
            return time.ToString("O");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// A length of 0 here can mean either an empty file or a failed read.
    /// </summary>
    private static long SafeLength(FileInfo info)
    {
        try { return info.Length; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return 0L;
        }
    }

    /// <summary>
    /// Takes a delegate so each timestamp is guarded on its own; one failing property does not drop
    /// the others.
    /// </summary>
    private static string? SafeTime(Func<DateTime> read)
    {
        try
        {
            return read().ToString("O");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null when arguments is not an object or the property is absent; callers treat null
    /// and whitespace alike as a missing path.
    /// </summary>
    private static string? StringArg(JsonElement arguments, string name)
    {
        return arguments.ValueKind == JsonValueKind.Object && arguments.TryGetProperty(name, out var v)
            ? v.GetString()
            : null;
    }

    /// <summary>
    /// A number with a fraction or outside the Int32 range fails TryGetInt32 and also falls back.
    /// </summary>
    private static int IntArg(JsonElement arguments, string name, int fallback)
    {
        return arguments.ValueKind == JsonValueKind.Object
            && arguments.TryGetProperty(name, out var v)
            && v.ValueKind == JsonValueKind.Number
            && v.TryGetInt32(out var value)
                ? value
                : fallback;
    }

    /// <summary>
    /// SHA-256 of the lowercased UTF-8 path, cut to the first 16 hex characters (64 bits), so
    /// "C:\A" and "c:\a" share an id.
    /// </summary>
    private static string ShortHash(string path)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(path.ToLowerInvariant()));
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Used only to compare against the quarantine root: slashes are unified, trailing separators
    /// dropped and the text lowercased.
    /// </summary>
    private static string Normalize(string path)
    {
        return path.Replace('/', '\\').TrimEnd('\\').ToLowerInvariant();
    }

    /// <summary>
    /// Replaces the account folder name that follows \Users\ in a path with a
    /// placeholder. Applied to every path string the assistant sees.
    /// </summary>
    public static string RedactUser(string path)
    {
        // Only the first \Users\ is matched, and only with backslashes; for example,
        // "C:\Users\someone\Docs\x" becomes "C:\Users\%USER%\Docs\x".
        var idx = path.IndexOf("\\Users\\", StringComparison.OrdinalIgnoreCase);
        if (idx < 0) return path;

        var rest = path[(idx + "\\Users\\".Length)..];
        var slash = rest.IndexOf('\\');
        // With no further separator the tail is empty, so "C:\Users\someone" becomes
        // "C:\Users\%USER%".
        var tail = slash >= 0 ? rest[slash..] : "";

        return path[..(idx + "\\Users\\".Length)] + "%USER%" + tail;
    }

    /// <summary>
    /// Every tool result passes through here, so all of them share the same encoder settings.
    /// </summary>
    private static string Json(object value)
    {
        return JsonSerializer.Serialize(value, JsonOptions);
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // The default encoder escapes every non-ASCII character, which bloats
        // tool results and makes paths hard to read for the model.
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };
}
