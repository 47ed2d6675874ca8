/*
 * Routes JSON actions from the embedded web interface to core services and turns each outcome into
 * a BridgeResponse tagged with the request's Id. HandleAsync is the single entry point: it
 * dispatches on the action name, sends blocking disk work to the thread pool, and turns any
 * uncaught exception into an error response. The services share one session, one cleaning engine
 * and one assistant tool runner, and the relay, entitlement, tool and chat objects are built
 * lazily on first use. State carries over between calls: a scan's results are kept for the later
 * quarantine request, and the assistant's last proposal lives in the tool runner until it is
 * approved.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using Garlalor.Core;
using Garlalor.Core.Ai;
using Garlalor.Core.Auth;
using Garlalor.Core.Billing;
using Garlalor.Core.Cleaning;
using Garlalor.Core.Cleaning.Scanners;
using Garlalor.Core.Diagnostics;
using Garlalor.Core.Localization;
using Garlalor.Core.Support;

namespace Garlalor.App.Bridge;

/// <summary>
/// Serves the embedded web interface: requests arrive as JSON actions and are routed to the
/// core modules (sign-in, billing, cleaning, quarantine, the assistant and support).
///
/// Scanning and quarantine run locally. The assistant, entitlement, billing and update checks
/// go through the relay client. Shell opens (browser, log folder) go through the system shell.
/// </summary>
public sealed class CleaningBridge
{
    /// <summary>
    /// Built on first use from the shared session, so actions that never reach the relay never
    /// create the client.
    /// </summary>
    private readonly Lazy<RelayClient> _relay;
    private readonly Lazy<EntitlementChecker> _entitlements;
    private readonly CleaningEngine _engine;
    private readonly Lazy<ToolRunner> _tools;
    /// <summary>
    /// Depends on both the relay and the tool runner, so creating it also creates them if they do
    /// not exist yet.
    /// </summary>
    private readonly Lazy<ChatSession> _chat;
    /// <summary>
    /// Candidates from the most recent scan, used to resolve ids in QuarantineSelectedAsync. Null
    /// until the first scan, and each scan replaces it.
    /// </summary>
    private IReadOnlyList<CleanupCandidate>? _lastScan;
    private readonly GarlalorSession _session = new();
    private readonly AiProposalApprover _approver = new();

    public CleaningBridge()
    {
        // These factories capture the instance's own fields, so they are written inside the
        // constructor rather than as field initializers.
        _relay = new Lazy<RelayClient>(() => new RelayClient(_session));
        _entitlements = new Lazy<EntitlementChecker>(() => new EntitlementChecker(_relay.Value));
        _engine = new CleaningEngine(
            new KnownLocationScanner(new TargetCatalog()),
            new DownloadsScanner(),
            new DuplicateScanner(),
            new EmptyFolderScanner(),
            new DiskAnalyzer(),
            new Quarantine(GarlalorOptions.QuarantinePath, GarlalorOptions.QuarantineDays, new Untouchable()));
        // The tool runner works on the same engine as the bridge, so anything the assistant
        // quarantines lands in the same quarantine store the UI lists.
        _tools = new Lazy<ToolRunner>(() => new ToolRunner(_engine));
        _chat = new Lazy<ChatSession>(() => new ChatSession(_relay.Value, _tools.Value));
    }

    /// <summary>
    /// The scan proposal, normalized for the assistant's JS: the same item shape and the same
    /// cleaning-type translation as the grouped scan view. Null when nothing is proposed.
    /// </summary>
    private object? DescribeProposal()
    {
        // Reading Proposal forces the tool runner to be created even if no chat has happened yet;
        // with no chat it has nothing to propose, so this returns null.
        var proposal = _tools.Value.Proposal;
        if (proposal is null || proposal.Items.Count == 0)
        {
            return null;
        }

        return new
        {
            summary = proposal.Summary,
            items = proposal.Items.Select(candidate => new
            {
                id = candidate.Id,
                name = candidate.Name(),
                path = candidate.Path,
                size = candidate.HumanSize(),
                note = candidate.Note,
                kindValue = candidate.Category.Value(),
            }),
        };
    }

    /// <summary>
    /// Each action gets exactly one returned response. Chat can also push extra "progress" frames
    /// through the callback before it returns. Handlers that touch the disk for a long time are
    /// wrapped in Task.Run so the caller is not blocked.
    /// </summary>
    public async Task<BridgeResponse> HandleAsync(BridgeRequest request, Action<BridgeResponse> progress)
    {
        GarlalorLog.Debug("bridge", "→ " + request.Action);
        // Local time is used only to measure the elapsed milliseconds written to the log in the
        // finally block.
        var started = DateTime.Now;
        try
        {
            // An action name missing from this table returns an error response rather than
            // throwing.
            return request.Action switch
            {
                "session" => Ok(request, Describe(_session.Status())),
                "login" => await LoginAsync(request),
                "loginPoll" => await LoginPollAsync(request),
                "logout" => Logout(request),
                "get_entitlement" => Ok(request, await _entitlements.Value.CurrentAsync()),
                "subscribe" => await OpenBillingAsync(request, "/api/subscribe",
                    new { locale = Strings.Language, plan = request.Plan == "year" ? "year" : "month" }),
                "open_portal" => await OpenBillingAsync(request, "/api/portal", new { }),
                "open_url" => OpenExternalUrl(request),
                "scan" => await ScanAsync(request),
                "quarantine_selected" => await QuarantineSelectedAsync(request),
                "get_quarantine_items" => GetQuarantineItems(request),
                "restore_item" => await Task.Run(() => RestoreItem(request)),
                "chat" => await ChatAsync(request, progress),
                "chat_clear" => ClearChat(request),
                "chat_approve" => await ChatApproveAsync(request),
                "purge_item" => await Task.Run(() => PurgeItem(request)),
                "purge_items" => await Task.Run(() => PurgeItems(request)),
                "client_error" => ClientError(request),
                "get_disk_summary" => await Task.Run(() => GetDiskSummary(request)),
                "create_support_bundle" => CreateSupportBundle(request),
                "open_log_folder" => OpenLogFolder(request),
                "check_update" => Ok(request, await new UpdateChecker().CheckAsync()),
                _ => Error(request, "Unknown request: " + request.Action),
            };
        }
        catch (Exception ex)
        {
            // Any failure is logged as an error with its stack and returned as an error response.
            GarlalorLog.Error("bridge", $"'{request.Action}' beklenmedik hatayla bitti", ex);
            return Error(request, ex.Message);
        }
        finally
        {
            GarlalorLog.Debug("bridge", $"← {request.Action} ({(DateTime.Now - started).TotalMilliseconds:F0} ms)");
        }
    }

    /// <summary>
    /// Bundles the session fields with the hub address and the app version so the UI gets
    /// everything for its account header in one reply.
    /// </summary>
    private static object Describe(SessionStatus status) => new
    {
        state = status.State,
        name = status.Name,
        email = status.Email,
        hubUrl = GarlalorOptions.HubUrl,
        version = UpdateChecker.CurrentVersion,
    };

    /// <summary>Starts the device sign-in; opens the browser automatically.</summary>
    private async Task<BridgeResponse> LoginAsync(BridgeRequest request)
    {
        // A sign-in that is already pending is reused, so pressing sign-in twice shows the same
        // code instead of starting a second device flow.
        var pending = _session.Pending ?? await _session.BeginLoginAsync();
        var opened = OpenInBrowser(pending.BestUri);
        return Ok(request, new
        {
            code = pending.FormattedCode,
            verificationUri = pending.VerificationUri,
            opened,
            interval = _session.PollIntervalSeconds,
            // QR image of the sign-in address, for when the browser can't be used on this machine.
            qrCode = LoginQrCode.DataUri(pending.BestUri),
        });
    }

    /// <summary>
    /// Called repeatedly by the frontend at the returned interval. The interval is read from the
    /// session on each call, so every reply carries its current value.
    /// </summary>
    private async Task<BridgeResponse> LoginPollAsync(BridgeRequest request)
    {
        try
        {
            var done = await _session.PollAsync();
            return Ok(request, new { result = done ? "authenticated" : "pending", interval = _session.PollIntervalSeconds });
        }
        catch (AuthorizationFailedException ex)
        {
            // A definitive refusal from the authorization server ends polling with an error.
            return Error(request, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network errors and timeouts are treated as "still pending", so a brief outage does
            // not abort a sign-in the user may still finish.
            return Ok(request, new { result = "pending", interval = _session.PollIntervalSeconds });
        }
    }

    private BridgeResponse Logout(BridgeRequest request)
    {
        _session.Logout();
        return Ok(request, new { state = "anonymous" });
    }

    /// <summary>
    /// Sends the scan to the thread pool, then groups the candidates by category for the view.
    /// </summary>
    private async Task<BridgeResponse> ScanAsync(BridgeRequest request)
    {
        var candidates = await Task.Run(() => _engine.Scan());
        // Stored before grouping so that a later quarantine request can resolve ids against
        // exactly this result set.
        _lastScan = candidates;
        var grouped = _engine.Grouped(candidates);
        // Categories are ordered by total size, largest first. For example, a 3 GB group is listed
        // before a 500 MB group.
        var categories = grouped
            .Select(pair => (category: CleanupCategoryExtensions.FromValue(pair.Key), candidates: pair.Value))
            .OrderByDescending(entry => entry.candidates.Sum(c => c.Size))
            .Select(entry => DescribeCategory(entry.category, entry.candidates))
            .ToArray();

        var total = candidates.Sum(c => c.Size);
        return Ok(request, new
        {
            total,
            humanTotal = CleanupCandidate.FormatBytes(total),
            count = candidates.Count,
            categories,
        });
    }

    /// <summary>
    /// Computes the category's byte total once and returns it both raw and formatted, alongside the
    /// category's label and description and its described items.
    /// </summary>
    private static object DescribeCategory(CleanupCategory category, List<CleanupCandidate> candidates)
    {
        var bytes = candidates.Sum(c => c.Size);
        return new
        {
            kind = category.Value(),
            label = category.Label(),
            description = category.Description(),
            bytes,
            humanSize = CleanupCandidate.FormatBytes(bytes),
            items = candidates.Select(DescribeCandidate).ToArray(),
        };
    }

    /// <summary>
    /// Sends both the raw size, for sorting and sums in the UI, and the formatted size. modifiedAt
    /// is an ISO 8601 round-trip string, or null when the date is unknown.
    /// </summary>
    private static object DescribeCandidate(CleanupCandidate candidate) => new
    {
        id = candidate.Id,
        name = candidate.Name(),
        path = candidate.Path,
        size = candidate.Size,
        humanSize = candidate.HumanSize(),
        modifiedAt = candidate.ModifiedAt?.ToString("O"),
        note = candidate.Note,
    };

    /// <summary>Moves the user's hand-picked subset from the LAST Clean scan into quarantine.</summary>
    private async Task<BridgeResponse> QuarantineSelectedAsync(BridgeRequest request)
    {
        // Ids are chosen by the user in the grouped scan view, so an empty selection is rejected
        // before any file work starts.
        var ids = request.Ids;
        if (ids is null || ids.Length == 0)
        {
            return Error(request, "Karantinaya taşınacak öğe seçilmedi.");
        }

        // Copied into a local before Task.Run so that a scan finishing during the move cannot swap
        // the set the ids are checked against. With no scan yet, the overload that takes only ids
        // is used.
        var known = _lastScan;
        var result = await Task.Run(() => known is null
            ? _engine.QuarantineByIds(ids)
            : _engine.QuarantineByIds(ids, known));

        // The log line gives item, file, byte and skip counts; the same numbers go back to the UI.
        GarlalorLog.Info("cleaning",
            $"Karantinaya taşındı · {result.Quarantined} öğe · {result.MovedFiles} dosya · {CleanupCandidate.FormatBytes(result.MovedBytes)} · atlanan {result.Skipped}");

        return Ok(request, new
        {
            quarantined = result.Quarantined,
            movedFiles = result.MovedFiles,
            movedBytes = result.MovedBytes,
            humanMovedBytes = CleanupCandidate.FormatBytes(result.MovedBytes),
            skipped = result.Skipped,
        });
    }

    /// <summary>The chat turn. Progress frames (tool calls) go to the frontend as they happen.</summary>
    private async Task<BridgeResponse> ChatAsync(BridgeRequest request, Action<BridgeResponse> progress)
    {
        // Blank or whitespace-only messages are refused before any relay call, with a localized
        // error text.
        if (string.IsNullOrWhiteSpace(request.Message))
        {
            return Error(request, Strings.Get("chat.empty_message"));
        }

        try
        {
            // Each progress message is wrapped as a "progress" frame carrying the request's Id, so
            // the frontend can attach it to the pending chat turn. Without a request locale the
            // current UI language is used.
            await _chat.Value.SendAsync(
                request.Message!, request.Locale ?? Strings.Language,
                message => progress(new BridgeResponse { Id = request.Id, Kind = "progress", Message = message }));
        }
        catch (RelayException ex)
        {
            // Surface the failure as the chat reply.
            return new BridgeResponse
            {
                Id = request.Id,
                Kind = "error",
                Message = ex.Status switch
                {
                    401 => Strings.Get("chat.session_expired"),
                    402 => Strings.Get("chat.needs_subscription"),
                    >= 500 or 0 => Strings.Get("chat.unavailable"),
                    _ => ex.Message,
                },
                Data = new { needsSubscription = ex.Status == 402, visible = _chat.Value.Visible },
            };
        }

        return Ok(request, new
        {
            visible = _chat.Value.Visible,
            // The scan preview the turn produced, if any — same shape as a row of the grouped view.
            proposal = DescribeProposal(),
        });
    }

    /// <summary>
    /// Clears the chat session, then returns an empty visible list so the UI can empty its
    /// transcript without another round trip.
    /// </summary>
    private BridgeResponse ClearChat(BridgeRequest request)
    {
        _chat.Value.Clear();
        return Ok(request, new { visible = Array.Empty<object>() });
    }

    /// <summary>
    /// Cleans exactly what the assistant proposed, after the user approved it: the approved
    /// items are moved into quarantine and the summary is returned like the grouped scan view's.
    /// </summary>
    private async Task<BridgeResponse> ChatApproveAsync(BridgeRequest request)
    {
        // Without ids there is nothing approved to clean, so the reply is the localized "no
        // proposal" message.
        var ids = request.Ids;
        if (ids is null || ids.Length == 0)
        {
            return Error(request, Strings.Get("chat.no_proposal"));
        }

        // The approver receives the tool runner, which holds the current proposal, and the engine,
        // which does the moving. The work runs on the thread pool because it moves files.
        var result = await Task.Run(() => _approver.Approve(ids, _tools.Value, _engine));

        GarlalorLog.Info("cleaning",
            $"Asistan önerisi karantinaya taşındı · {result.Quarantined} öğe · {result.MovedFiles} dosya · {CleanupCandidate.FormatBytes(result.MovedBytes)} · atlanan {result.Skipped}");

        // The reply has the same shape as QuarantineSelectedAsync's, so the frontend can show both
        // results the same way.
        return Ok(request, new
        {
            quarantined = result.Quarantined,
            movedFiles = result.MovedFiles,
            movedBytes = result.MovedBytes,
            humanMovedBytes = CleanupCandidate.FormatBytes(result.MovedBytes),
            skipped = result.Skipped,
        });
    }

    // ── Quarantine ────────────────────────────────────────────────────────────

    private BridgeResponse GetQuarantineItems(BridgeRequest request)
    {
        // Expiry is computed from each item. daysLeft rounds up and never goes below zero: 2.1
        // days remaining shows as 3, and an item already past expiry shows 0.
        var items = _engine.QuarantineStore().Items().Select(item => new
        {
            id = item.Id,
            name = item.Name(),
            originalPath = item.OriginalPath,
            categoryKind = item.Category.Value(),
            categoryLabel = item.Category.Label(),
            size = item.Size,
            humanSize = item.HumanSize(),
            quarantinedAt = item.QuarantinedAt.ToString("O"),
            expiresAt = item.ExpiresAt().ToString("O"),
            daysLeft = Math.Max(0, (int)Math.Ceiling((item.ExpiresAt() - DateTimeOffset.UtcNow).TotalDays)),
        }).ToArray();
        return Ok(request, new { items });
    }

    /// <summary>
    /// Runs through Task.Run from HandleAsync. Only InvalidOperationException from the store
    /// becomes a direct error here; any other exception reaches HandleAsync's catch.
    /// </summary>
    private BridgeResponse RestoreItem(BridgeRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ItemId))
        {
            return Error(request, "Geçersiz öğe kimliği.");
        }

        try
        {
            // The store returns the path the item was restored to, and the UI can show it.
            var restoredPath = _engine.QuarantineStore().Restore(request.ItemId!);
            return Ok(request, new { restoredPath });
        }
        catch (InvalidOperationException ex)
        {
            return Error(request, ex.Message);
        }
    }

    /// <summary>
    /// Errors reported by the web interface are written to the same log under the "ui" source, with
    /// a placeholder when the message is null.
    /// </summary>
    private BridgeResponse ClientError(BridgeRequest request)
    {
        GarlalorLog.Error("ui", request.Message ?? "(mesajsız)");
        return Ok(request, new { recorded = true });
    }

    /// <summary>
    /// Permanent deletion of a single item. Failures from the store are not caught here and surface
    /// through HandleAsync's generic error path.
    /// </summary>
    private BridgeResponse PurgeItem(BridgeRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ItemId))
        {
            return Error(request, "Geçersiz öğe kimliği.");
        }

        _engine.QuarantineStore().Purge(request.ItemId!);
        GarlalorLog.Info("cleaning", "Karantinadaki bir öğe kalıcı silindi.");
        return Ok(request, new { ok = true });
    }

    /// <summary>
    /// Each id is purged on its own. A failing id is logged and counted as skipped while the rest
    /// continue. For example, three ids where one throws give purged 2 and skipped 1.
    /// </summary>
    private BridgeResponse PurgeItems(BridgeRequest request)
    {
        var ids = request.Ids;
        if (ids is null || ids.Length == 0)
        {
            return Error(request, "Geçersiz öğe kimliği listesi.");
        }

        var store = _engine.QuarantineStore();
        var purged = 0;
        var skipped = 0;
        foreach (var id in ids)
        {
            try
            {
                store.Purge(id);
                purged++;
            }
            catch (Exception ex)
            {
                skipped++;
                GarlalorLog.Error("cleaning", $"Toplu kalıcı silmede '{id}' atlandı.", ex);
            }
        }

        GarlalorLog.Info("cleaning", $"Karantinadan {purged} öğe kalıcı silindi ({skipped} atlandı).");
        return Ok(request, new { ok = true, purged, skipped });
    }

    // ── Disk summary ──────────────────────────────────────────────────────────

    /// <summary>
    /// The first eight top-level children of the system drive with their sizes and file counts,
    /// plus every fixed drive's free/used split — the Disk summary view's two halves.
    /// </summary>
    private BridgeResponse GetDiskSummary(BridgeRequest request)
    {
        // Falls back to "C:" when the SystemDrive variable is absent, so root becomes "C:\".
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        var root = systemDrive + "\\";
        // Only the first eight entries, in the order ChildSizes returns them, are sent.
        var children = _engine.Analyzer().ChildSizes(root).Take(8).Select(entry =>
        {
            // The trailing backslash is trimmed so GetFileName returns the last folder name. For
            // "C:\Windows\" this gives "Windows"; when the result is empty, the full path is shown
            // instead.
            var name = Path.GetFileName(entry.Path.TrimEnd('\\'));
            return new
            {
                name = name is { Length: > 0 } ? name : entry.Path,
                path = entry.Path,
                bytes = entry.Size,
                humanSize = CleanupCandidate.FormatBytes(entry.Size),
                files = entry.Files,
                isDir = entry.IsDir,
            };
        }).ToArray();

        // Total and free stay zero when the system drive is not ready or cannot be queried, so the
        // view still gets a reply.
        long total = 0;
        long free = 0;
        try
        {
            var systemInfo = new DriveInfo(root);
            if (systemInfo.IsReady)
            {
                total = systemInfo.TotalSize;
                free = systemInfo.AvailableFreeSpace;
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // Leave the zeros.
        }

        // Only fixed drives are listed. Drives that are not ready or that throw while being read
        // become null and are filtered out after the Select.
        var drives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed)
            .Select(d =>
            {
                try
                {
                    if (!d.IsReady)
                    {
                        return null;
                    }

                    // Used space is total minus free space available to the user. For example, 480
                    // GB total with 360 GB free gives 120 GB used and a pct of 25.0, rounded to
                    // one decimal; a zero-size drive reports 0.
                    var driveUsed = d.TotalSize - d.AvailableFreeSpace;
                    return new
                    {
                        root = d.RootDirectory.FullName,
                        name = string.IsNullOrWhiteSpace(d.VolumeLabel) ? d.RootDirectory.FullName : d.VolumeLabel,
                        total = d.TotalSize,
                        humanTotal = CleanupCandidate.FormatBytes(d.TotalSize),
                        free = d.AvailableFreeSpace,
                        humanFree = CleanupCandidate.FormatBytes(d.AvailableFreeSpace),
                        used = driveUsed,
                        humanUsed = CleanupCandidate.FormatBytes(driveUsed),
                        pct = d.TotalSize > 0 ? Math.Round(driveUsed * 100.0 / d.TotalSize, 1) : 0d,
                        system = string.Equals(d.RootDirectory.FullName, root, StringComparison.OrdinalIgnoreCase),
                    };
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return null;
                }
            })
            .Where(d => d is not null)
            .ToArray();

        return Ok(request, new
        {
            root,
            bytes = total,
            humanSize = CleanupCandidate.FormatBytes(total),
            free,
            humanFree = CleanupCandidate.FormatBytes(free),
            children,
            drives,
        });
    }

    // ── Support ──────────────────────────────────────────────────────────────

    private BridgeResponse CreateSupportBundle(BridgeRequest request)
    {
        // The bundle is tagged with the session state and the app version. Only the file name is
        // logged, while the full path goes back to the UI.
        var status = _session.Status();
        var bundlePath = SupportBundle.Write(new Dictionary<string, string>
        {
            ["Oturum"] = status.State,
            ["Sürüm"] = UpdateChecker.CurrentVersion,
        });
        GarlalorLog.Info("support", "Destek paketi üretildi: " + Path.GetFileName(bundlePath));
        return Ok(request, new { path = bundlePath });
    }

    /// <summary>
    /// A failure to open the folder is only logged as a warning. The reply is still Ok with the
    /// folder path so the UI can show it to the user.
    /// </summary>
    private static BridgeResponse OpenLogFolder(BridgeRequest request)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = GarlalorLog.Directory, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            GarlalorLog.Warn("support", "Günlük klasörü açılamadı: " + ex.Message);
        }

        return Ok(request, new { path = GarlalorLog.Directory });
    }

    // ── Billing ──────────────────────────────────────────────────────────────

    private sealed record BillingUrl([property: JsonPropertyName("url")] string? Url);

    /// <summary>
    /// Starts a hosted billing session through the relay and opens the returned address in the
    /// browser, but only when it is a Stripe address.
    /// </summary>
    private async Task<BridgeResponse> OpenBillingAsync(BridgeRequest request, string path, object payload)
    {
        BillingUrl? response;
        try
        {
            // Relay failures are logged with their HTTP status and returned as the relay's
            // message.
            response = await _relay.Value.PostAsync<BillingUrl>(path, payload);
        }
        catch (RelayException ex)
        {
            GarlalorLog.Warn("billing", $"{path} başarısız · HTTP {ex.Status}");
            return Error(request, ex.Message);
        }

        // A missing address, or one the validator does not accept, is never opened in the browser.
        var url = response?.Url;
        if (url is null || !StripeUrlValidator.IsStripeUrl(url))
        {
            GarlalorLog.Warn("billing", path + " beklenmeyen adres döndürdü; açılmadı.");
            return Error(request, Strings.Get("relay.no_answer", 200));
        }

        GarlalorLog.Info("billing", path + " → ödeme sayfası tarayıcıda açılıyor.");
        // The address is returned even when the browser could not be opened, so the UI can offer
        // it some other way.
        return Ok(request, new { opened = OpenInBrowser(url), url });
    }

    // ── Shell ────────────────────────────────────────────────────────────────

    private static BridgeResponse OpenExternalUrl(BridgeRequest request) => OpenExternal(request, request.Url);

    /// <summary>Opens an http(s) URL that belongs to this product's own domains.</summary>
    private static BridgeResponse OpenExternal(BridgeRequest request, string? url)
    {
        // Rejects the request unless the URL is absolute, uses http or https, and has a host that
        // is the one allowed domain or ends with a dot followed by that domain. Because of the
        // leading dot, a host that merely ends in the same letters is refused.
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || !(uri.Host.Equals("privedor.com", StringComparison.OrdinalIgnoreCase)
                 || uri.Host.EndsWith(".privedor.com", StringComparison.OrdinalIgnoreCase)))
        {
            GarlalorLog.Warn("bridge", "openUrl reddedildi: alan adı dışı");
            return Error(request, "Bu adres açılamıyor.");
        }

        return Ok(request, new { opened = OpenInBrowser(uri.ToString()) });
    }

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler instead of starting it as an
    /// executable path.
    /// </summary>
    private static bool OpenInBrowser(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        // Opening the system browser can fail (no registered handler, locked-down machine);
        // callers fall back to showing the code or URL instead.
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    // ── Response helpers ─────────────────────────────────────────────────────

    private static BridgeResponse Ok(BridgeRequest request, object data) =>
        new() { Id = request.Id, Kind = "result", Data = data };

    /// <summary>
    /// Both helpers copy the request Id into the response so the frontend can match it to the call
    /// it made. Kind is "result" or "error".
    /// </summary>
    private static BridgeResponse Error(BridgeRequest request, string message) =>
        new() { Id = request.Id, Kind = "error", Message = message };
}
