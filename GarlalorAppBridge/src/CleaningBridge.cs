using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json.Serialization;
using Garlalor.Core;
using Garlalor.Core.Ai;
using Garlalor.Core.Auth;
using Garlalor.Core.Billing;
using Garlalor.Core.Cleaning;
using Garlalor.Core.Cleaning.Scanners;
using Garlalor.Core.Desktop;
using Garlalor.Core.Diagnostics;
using Garlalor.Core.Localization;
using Garlalor.Core.Support;

namespace Garlalor.App.Bridge;

public sealed class CleaningBridge
{
    private readonly GarlalorSession _session = new();
    private readonly Lazy<RelayClient> _relay;
    private readonly Lazy<EntitlementChecker> _entitlements;
    private readonly CleaningEngine _engine;
    private readonly Lazy<ToolRunner> _tools;
    private readonly Lazy<ChatSession> _chat;
    // The most recent scan, kept so a quarantine can name what it is about to move without forcing the
    // user to rescan. It is inert data, so holding it costs nothing and persists nothing.
    private IReadOnlyList<CleanupCandidate>? _lastScan;
    private string? _lastScanDrive;
    private readonly AiProposalApprover _approver = new();

    public CleaningBridge()
    {
        // The lazies form a chain: the chat needs the tools and the relay, and the tools need the
        // engine. Nothing network-bound is built until an action first asks for it.
        _relay = new Lazy<RelayClient>(() => new RelayClient(_session));
        _entitlements = new Lazy<EntitlementChecker>(() => new EntitlementChecker(_relay.Value));
        // The engine is created eagerly because scan, quarantine and summary actions all use it
        // directly.
        _engine = new CleaningEngine(
            new KnownLocationScanner(new TargetCatalog()),
            new DownloadsScanner(),
            new DuplicateScanner(),
            new EmptyFolderScanner(),
            new DiskAnalyzer(),
            new Quarantine(GarlalorOptions.QuarantinePath, GarlalorOptions.QuarantineDays, new Untouchable()));
        _tools = new Lazy<ToolRunner>(() => new ToolRunner(_engine));
        _chat = new Lazy<ChatSession>(() => new ChatSession(_relay.Value, _tools.Value));
    }

    public async Task<BridgeResponse> HandleAsync(BridgeRequest request, Action<BridgeResponse> progress)
    {
        GarlalorLog.Debug("bridge", $"→ {request.Action}");
        // Wall-clock time is used only for the duration logged in the finally block, which runs on
        // success, on error and on an unknown action alike.
        var started = DateTime.Now;
        try
        {
            // Every action resolves to exactly one response carrying the request id. An unknown
            // action becomes an error response rather than an exception.
            return request.Action switch
            {
                "session" => Ok(request, Describe(_session.Status())),
                "login" => await LoginAsync(request),
                "loginPoll" => await LoginPollAsync(request),
                "logout" => Logout(request),
                "get_entitlement" => Ok(request, await _entitlements.Value.CurrentAsync()),
                "subscribe" => await OpenBillingAsync(request, "/api/subscribe", new { lang = Strings.Language, interval = request.Plan == "year" ? "year" : "month" }),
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
                "get_volumes" => Ok(request, ListVolumes()),
                "create_support_bundle" => CreateSupportBundle(request),
                "open_log_folder" => OpenLogFolder(request),
                "check_update" => Ok(request, await new UpdateChecker().CheckAsync()),
                "update_download" => await UpdateDownloadAsync(request, progress),
                "update_install" => await UpdateInstallAsync(request),
                "app_info" => Ok(request, AppInfo()),
                "update_skip" => UpdateSkip(request),
                "quit" => Quit(request),
                _ => Error(request, "Unknown request: " + request.Action)
            };
        }
        catch (Exception ex)
        {
            GarlalorLog.Error("bridge", $"'{request.Action}' beklenmedik hatayla bitti", ex);
            // Any exception a handler lets escape becomes an error response with its message, so
            // the window always receives an answer for its id.
            return Error(request, ex.Message);
        }
        finally
        {
            GarlalorLog.Debug("bridge", $"← {request.Action} ({(DateTime.Now - started).TotalMilliseconds:F0} ms)");
        }
    }

    private static object Describe(SessionStatus status) =>
        new { status.State, status.Name, status.Email, hub = GarlalorOptions.HubUrl, version = UpdateChecker.CurrentVersion };

    private async Task<BridgeResponse> LoginAsync(BridgeRequest request)
    {
        // A login that is already pending is reused, so pressing sign-in again shows the same code
        // instead of replacing one the user may already be typing.
        var login = _session.Pending ?? await _session.BeginLoginAsync();
        var opened = OpenInBrowser(login.BestUri);
        // The QR is a convenience for the second screen, never a requirement: if rendering ever fails the
        // login still works from the code and the clickable URL the dialog already carries.
        return Ok(request, new
        {
            code = login.FormattedCode,
            url = login.VerificationUri,
            opened,
            interval = _session.PollIntervalSeconds,
            qr = LoginQrCode.DataUri(login.BestUri),
        });
    }

    private async Task<BridgeResponse> LoginPollAsync(BridgeRequest request)
    {
        try
        {
            var signedIn = await _session.PollAsync();
            return Ok(request, new { state = signedIn ? "authenticated" : "pending", interval = _session.PollIntervalSeconds });
        }
        catch (AuthorizationFailedException ex)
        {
            // An authorization failure is final, unlike a network drop, so it is passed to the UI
            // as an error that stops the polling.
            return Error(request, ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // A dropped request must not fail the login. Tell the UI to keep waiting.
            return Ok(request, new { state = "pending", interval = _session.PollIntervalSeconds });
        }
    }

    private BridgeResponse Logout(BridgeRequest request)
    {
        _session.Logout();
        return Ok(request, new { state = "anonymous" });
    }

    private async Task<BridgeResponse> ScanAsync(BridgeRequest request)
    {
        // The drive is normalised before scanning and remembered in that form. The trailing
        // backslash is stripped only in the reply, for display.
        var drive = CleaningEngine.DriveRoot(request.Drive ?? SystemDrive());
        var candidates = await Task.Run(() => _engine.Scan(drive));
        _lastScan = candidates;
        _lastScanDrive = drive;
        // Categories are ordered by their total size, largest first, so the biggest savings head
        // the list.
        var groups = _engine.Grouped(candidates)
            .Select(pair => (Category: CleanupCategoryExtensions.FromValue(pair.Key), pair.Value))
            .OrderByDescending(entry => entry.Value.Sum(c => c.Size))
            .Select(entry => DescribeCategory(entry.Category, entry.Value))
            .ToArray();
        var total = candidates.Sum(c => c.Size);
        return Ok(request, new
        {
            total,
            totalLabel = CleanupCandidate.FormatBytes(total),
            count = candidates.Count,
            categories = groups,
            drive = drive.TrimEnd('\\')
        });
    }

    private static object DescribeCategory(CleanupCategory category, List<CleanupCandidate> candidates)
    {
        var size = candidates.Sum(c => c.Size);
        return new
        {
            key = category.Value(),
            label = category.Label(),
            description = category.Description(),
            size,
            sizeLabel = CleanupCandidate.FormatBytes(size),
            items = candidates.Select(DescribeCandidate).ToArray()
        };
    }

    private static object DescribeCandidate(CleanupCandidate candidate) => new
    {
        id = candidate.Id,
        name = candidate.Name(),
        path = candidate.Path,
        size = candidate.Size,
        sizeLabel = candidate.HumanSize(),
        modifiedAt = candidate.ModifiedAt?.ToString("O"),
        note = candidate.Note
    };

    private async Task<BridgeResponse> QuarantineSelectedAsync(BridgeRequest request)
    {
        if (request.Ids is not { Length: > 0 })
        {
            return Error(request, "Karantinaya taşınacak öğe seçilmedi.");
        }

        // A drive remembered from the last scan takes priority over the one in the request. The
        // request's drive is only normalised when there is no earlier scan.
        var drive = _lastScanDrive ?? (request.Drive is null ? null : CleaningEngine.DriveRoot(request.Drive));
        var known = _lastScan;

        // With a remembered scan, ids resolve against those exact candidates. Without one, the
        // engine has only the drive to work from, which may be null when neither a scan nor a
        // drive was given.
        var outcome = known is not null
            ? await Task.Run(() => _engine.QuarantineByIds(request.Ids, known))
            : await Task.Run(() => _engine.QuarantineByIds(request.Ids, drive));

        GarlalorLog.Info("cleaning",
            $"Karantinaya taşındı · {outcome.Quarantined} öğe · {outcome.MovedFiles} dosya · {CleanupCandidate.FormatBytes(outcome.MovedBytes)} · atlanan {outcome.Skipped}");
        return Ok(request, new
        {
            quarantined = outcome.Quarantined,
            moved = outcome.MovedFiles,
            bytes = outcome.MovedBytes,
            bytesLabel = CleanupCandidate.FormatBytes(outcome.MovedBytes),
            skipped = outcome.Skipped
        });
    }

    private async Task<BridgeResponse> ChatAsync(BridgeRequest request, Action<BridgeResponse> progress)
    {
        if (string.IsNullOrWhiteSpace(request.Message))
        {
            return Error(request, Strings.Get("chat.empty_message"));
        }

        var locale = request.Locale ?? Strings.Language;
        try
        {
            await _chat.Value.SendAsync(request.Message, locale,
                status => progress(new BridgeResponse { Id = request.Id, Kind = "progress", Message = status }));
        }
        catch (RelayException ex)
        {
            // The session already holds both confirmed turns: the failed send added nothing, and
            // Visible is what gives the window back its conversation after reopening.
            var message = ex.Status switch
            {
                >= 500 or 0 => Strings.Get("chat.unavailable"),
                401 => Strings.Get("chat.session_expired"),
                402 => Strings.Get("chat.needs_subscription"),
                _ => ex.Message
            };
            var error = Error(request, message);
            // The history is attached even on failure, so the window can redraw the conversation,
            // and paywall tells the UI to show the subscription prompt.
            error.Data = new { paywall = ex.Status == 402, history = _chat.Value.Visible };
            return error;
        }

        // The proposal is read after the send, so it reflects whatever the assistant produced in
        // this turn, or null when it proposed nothing.
        return Ok(request, new { history = _chat.Value.Visible, proposal = DescribeProposal() });
    }

    // Clearing must erase the model's tool results too, or it would keep answering from old sizes while
    // the window shows an empty thread. One object owns both, so there is nothing to keep in step.
    private BridgeResponse ClearChat(BridgeRequest request)
    {
        _chat.Value.Clear();
        return Ok(request, new { history = Array.Empty<object>() });
    }

    private async Task<BridgeResponse> ChatApproveAsync(BridgeRequest request)
    {
        if (request.Ids is not { Length: > 0 })
        {
            return Error(request, Strings.Get("chat.no_proposal"));
        }

        // The assistant's proposal is only an intent: each id goes through the same proposal check, the
        // engine's safety list, and the quarantine guard as any other move. It is never deletion.
        var outcome = await Task.Run(() => _approver.Approve(request.Ids, _tools.Value, _engine));

        GarlalorLog.Info("cleaning",
            $"Asistan önerisi karantinaya taşındı · {outcome.Quarantined} öğe · {outcome.MovedFiles} dosya · {CleanupCandidate.FormatBytes(outcome.MovedBytes)} · atlanan {outcome.Skipped}");
        return Ok(request, new
        {
            quarantined = outcome.Quarantined,
            moved = outcome.MovedFiles,
            bytes = outcome.MovedBytes,
            bytesLabel = CleanupCandidate.FormatBytes(outcome.MovedBytes),
            skipped = outcome.Skipped
        });
    }

    private object? DescribeProposal()
    {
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
                sizeLabel = candidate.HumanSize(),
                note = candidate.Note,
                category = candidate.Category.Value()
            })
        };
    }

    private BridgeResponse GetQuarantineItems(BridgeRequest request)
    {
        var items = _engine.QuarantineStore().Items()
            .Select(item => new
            {
                id = item.Id,
                name = item.Name(),
                path = item.OriginalPath,
                category = item.Category.Value(),
                categoryLabel = item.Category.Label(),
                size = item.Size,
                sizeLabel = item.HumanSize(),
                quarantinedAt = item.QuarantinedAt.ToString("O"),
                expiresAt = item.ExpiresAt().ToString("O"),
                daysLeft = Math.Max(0, (int)Math.Ceiling((item.ExpiresAt() - DateTimeOffset.UtcNow).TotalDays))
            })
            .ToArray();
        return Ok(request, new { items });
    }

    private BridgeResponse RestoreItem(BridgeRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ItemId))
        {
            return Error(request, "Geçersiz öğe kimliği.");
        }

        try
        {
            var restoredTo = _engine.QuarantineStore().Restore(request.ItemId);
            return Ok(request, new { restoredTo });
        }
        catch (InvalidOperationException ex)
        {
            return Error(request, ex.Message);
        }
    }

    private BridgeResponse ClientError(BridgeRequest request)
    {
        GarlalorLog.Error("ui", request.Message ?? "(mesajsız)", null);
        return Ok(request, new { logged = true });
    }

    private BridgeResponse PurgeItem(BridgeRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.ItemId))
        {
            return Error(request, "Geçersiz öğe kimliği.");
        }

        // Unlike the batch purge, a failure here is not caught locally. It reaches HandleAsync and
        // comes back to the window as an error.
        _engine.QuarantineStore().Purge(request.ItemId);
        GarlalorLog.Info("cleaning", "Karantinadaki bir öğe kalıcı silindi.");
        return Ok(request, new { removed = true });
    }

    private BridgeResponse PurgeItems(BridgeRequest request)
    {
        if (request.Ids is not { Length: > 0 })
        {
            return Error(request, "Geçersiz öğe kimliği listesi.");
        }

        // One bad id must not strand the rest, so every purge is attempted and the count reports what stuck.
        var store = _engine.QuarantineStore();
        var removed = 0;
        var failed = 0;
        // Duplicate ids are each attempted. The second attempt on the same id counts toward failed
        // if the store throws for an item that is already gone.
        foreach (var id in request.Ids)
        {
            try
            {
                store.Purge(id);
                removed++;
            }
            catch (Exception ex)
            {
                failed++;
                GarlalorLog.Error("cleaning", "Toplu kalıcı silmede '" + id + "' atlandı.", ex);
            }
        }

        GarlalorLog.Info("cleaning", $"Karantinadan {removed} öğe kalıcı silindi ({failed} atlandı).");
        // removed stays true even when every purge failed. The caller has to read count and failed
        // for the real outcome.
        return Ok(request, new { removed = true, count = removed, failed });
    }

    private static string SystemDrive() => Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";

    private static object ListVolumes()
    {
        var systemRoot = CleaningEngine.DriveRoot(SystemDrive());
        return new
        {
            volumes = DriveInfo.GetDrives()
                .Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable)
                .Select(d =>
                {
                    try
                    {
                        // Drives that are not ready, such as an empty card reader, give null here.
                        // That avoids the exceptions their size and format properties would throw,
                        // and the nulls are dropped below.
                        if (!d.IsReady) return null!;
                        var root = d.Name.TrimEnd('\\');
                        return new
                        {
                            root,
                            label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? root : d.VolumeLabel,
                            format = d.DriveFormat,
                            freeLabel = CleanupCandidate.FormatBytes(d.AvailableFreeSpace),
                            totalLabel = CleanupCandidate.FormatBytes(d.TotalSize),
                            free = d.AvailableFreeSpace,
                            total = d.TotalSize,
                            removable = d.DriveType == DriveType.Removable,
                            system = string.Equals(d.RootDirectory.FullName, systemRoot, StringComparison.OrdinalIgnoreCase)
                        };
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        return null!;
                    }
                })
                .Where(v => v is not null)
                .ToArray()
        };
    }

    private BridgeResponse GetDiskSummary(BridgeRequest request)
    {
        var drive = CleaningEngine.DriveRoot(request.Drive ?? SystemDrive());

        // One level deep. Recursing further is what turns a fast summary into the very drive scan that
        // this feature exists to avoid.
        var entries = _engine.Analyzer().ChildSizes(drive).Take(8)
            .Select(entry =>
            {
                // A drive root such as C:\ has no file name once trimmed, so the full path is used
                // as the display name instead.
                var name = Path.GetFileName(entry.Path.TrimEnd('\\'));
                return new
                {
                    name = name is { Length: > 0 } ? name : entry.Path,
                    path = entry.Path,
                    size = entry.Size,
                    sizeLabel = CleanupCandidate.FormatBytes(entry.Size),
                    files = entry.Files,
                    isDir = entry.IsDir
                };
            })
            .ToArray();

        // When the drive is not ready or cannot be read, capacity and free stay 0, and their
        // labels show zero while the entries are still returned.
        long capacity = 0, free = 0;
        try
        {
            var info = new DriveInfo(drive);
            if (info.IsReady)
            {
                capacity = info.TotalSize;
                free = info.AvailableFreeSpace;
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // The entries are still useful on their own, so an unreadable drive is not an error here.
        }

        return Ok(request, new
        {
            drive,
            capacity,
            capacityLabel = CleanupCandidate.FormatBytes(capacity),
            free,
            freeLabel = CleanupCandidate.FormatBytes(free),
            entries
        });
    }

    private BridgeResponse CreateSupportBundle(BridgeRequest request)
    {
        var status = _session.Status();
        // The bundle snapshot carries only the session state and version, not the name or email
        // from the session.
        var snapshot = new Dictionary<string, string> { ["Oturum"] = status.State, ["Sürüm"] = UpdateChecker.CurrentVersion };
        var path = SupportBundle.Write(snapshot);
        GarlalorLog.Info("support", "Destek paketi üretildi: " + Path.GetFileName(path));
        return Ok(request, new { path });
    }

    private static BridgeResponse OpenLogFolder(BridgeRequest request)
    {
        // A failure to open Explorer is only logged. The folder path is still returned, so the
        // user can open it by hand.
        try { Process.Start(new ProcessStartInfo { FileName = GarlalorLog.Directory, UseShellExecute = true }); }
        catch (Exception ex) { GarlalorLog.Warn("support", "Günlük klasörü açılamadı: " + ex.Message); }
        return Ok(request, new { path = GarlalorLog.Directory });
    }

    private static async Task<BridgeResponse> UpdateDownloadAsync(BridgeRequest request, Action<BridgeResponse> progress)
    {
        var status = await new UpdateChecker().CheckAsync();
        if (!status.CanInstall)
        {
            return Error(request, Strings.Get(status.DownloadUrl is null ? "update.no_download"
                : status.Sha256 is null ? "update.no_checksum" : "update.bad_signature"));
        }

        try
        {
            // Report runs the handler on the reporting thread, not on a captured synchronization
            // context, so progress leaves in step with the bytes received. Example: 50 MB received
            // of 200 MB gives percent 25. A total of 0 means the size is unknown and gives -1, and
            // the clamp keeps an overrun at 100.
            var inline = new InlineProgress<(long received, long total)>(p => progress(new BridgeResponse
            {
                Id = request.Id,
                Kind = "progress",
                Message = Strings.Get("update.downloading"),
                Data = new { received = p.received, total = p.total, percent = p.total > 0 ? (int)Math.Clamp(p.received * 100 / p.total, 0, 100) : -1 }
            }));
            var downloaded = await new UpdateInstaller().DownloadAsync(status, inline);
            return Ok(request, new { path = downloaded.Path, size = downloaded.Size, sha256 = downloaded.Sha256, version = status.Latest });
        }
        catch (UpdateException ex)
        {
            GarlalorLog.Warn("update", "İndirme başarısız: " + ex.Message);
            return Error(request, ex.Message);
        }
    }

    // Starts the verified installer and then gets out of its way: the app exits afterwards so the
    // installer can overwrite the executable that is running Garlalor.
    private static async Task<BridgeResponse> UpdateInstallAsync(BridgeRequest request)
    {
        // The trailing separator is what makes the prefix test below mean "inside this folder".
        // Without it, a root of C:\dl would also accept C:\dl2\setup.exe, because that string
        // starts with C:\dl.
        static string Root()
        {
            var installer = new UpdateInstaller();
            var resolved = Path.GetFullPath(installer.DownloadRoot).TrimEnd(Path.DirectorySeparatorChar);
            return resolved + Path.DirectorySeparatorChar;
        }

        // A SHA-256 digest written in hex is always 64 characters, so any other length cannot
        // match the downloaded file and is turned away before any path work.
        if (string.IsNullOrWhiteSpace(request.Path) || request.Sha256 is not { Length: 64 })
        {
            return Error(request, Strings.Get("update.no_download"));
        }

        // The window must not be able to hand the installer an arbitrary path on the disk.
        // The downloader always writes under the root it names, so anything else is refused before it
        // reaches the installer.
        if (!Path.GetFullPath(request.Path).StartsWith(Root(), StringComparison.OrdinalIgnoreCase))
        {
            GarlalorLog.Warn("update", "update_install reddedildi: yol indirme klasörünün dışında.");
            return Error(request, Strings.Get("update.no_download"));
        }

        // The installer is only started with the same digest the download reported. An
        // UpdateException here means nothing was launched, so the app must keep running.
        try { await UpdateInstaller.StartInstallerAsync(request.Path, request.Sha256); }
        catch (UpdateException ex) { return Error(request, ex.Message); }

        // Exit comes only after the installer has started successfully. Outside the WPF App, for
        // example in a test host, the call still returns started = true without exiting.
#if WINDOWS
        if (System.Windows.Application.Current is App app)
        {
            app.ExitForUpdate();
        }
#endif
        return Ok(request, new { started = true });
    }

    private static BridgeResponse UpdateSkip(BridgeRequest request)
    {
        // The version is parsed before it is stored, so a malformed string is never persisted as a
        // skipped version.
        if (!SemVersion.TryParse(request.Version, out _))
        {
            return Error(request, "Invalid version.");
        }
        UpdatePreferences.Skip(request.Version!);
        GarlalorLog.Info("update", $"Kullanıcı {request.Version} sürümünü atladı.");
        return Ok(request, new { skipped = request.Version });
    }

    private static BridgeResponse Quit(BridgeRequest request)
    {
        GarlalorLog.Info("update", "Zorunlu güncelleme reddedildi; uygulama kapanıyor.");
        // The shutdown is queued on the dispatcher rather than run inline, so this response can
        // still be returned to the window before the application closes.
#if WINDOWS
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() => System.Windows.Application.Current.Shutdown()));
#endif
        return Ok(request, new { quitting = true });
    }

    private static object AppInfo() => new
    {
        product = "Garlalor",
        identifier = "com.privedor.garlalor",
        publisher = "Privedor",
        version = PrivedorApp.Version,
        channel = PrivedorApp.Channel,
        copyright = "Proprietary software. © 2026 Privedor Technology OÜ. All rights reserved.",
        platform = PrivedorApp.Os + "-" + PrivedorApp.Arch
    };

    private async Task<BridgeResponse> OpenBillingAsync(BridgeRequest request, string path, object payload)
    {
        BillingUrl? answer;
        try
        {
            answer = await _relay.Value.PostAsync<BillingUrl>(path, payload);
        }
        catch (RelayException ex)
        {
            GarlalorLog.Warn("billing", $"{path} başarısız · HTTP {ex.Status}");
            return Error(request, ex.Message);
        }

        var url = answer?.Url;
        // A browser that opens on an arbitrary URL would turn a compromised answer into a phishing page
        // wearing our name, so only Stripe's own hosts are ever opened.
        if (url is null || !StripeUrlValidator.IsStripeUrl(url))
        {
            GarlalorLog.Warn("billing", $"{path} beklenmeyen adres döndürdü; açılmadı.");
            return Error(request, Strings.Get("relay.no_answer", 200));
        }

        GarlalorLog.Info("billing", $"{path} → ödeme sayfası tarayıcıda açılıyor.");
        return Ok(request, new { opened = OpenInBrowser(url), url });
    }

    /// <summary>
    /// Opens one of Privedor's own pages in the system browser. The check is deliberately narrow rather than
    /// "any https URL": a compromised page must not be able to turn the app into an arbitrary URL
    /// launcher, which could hand a user to a phishing site wearing our name.
    /// </summary>
    private static BridgeResponse OpenExternalUrl(BridgeRequest request) => OpenExternal(request, request.Url);

    private static BridgeResponse OpenExternal(BridgeRequest request, string? url)
    {
        // Only http(s) on a Privedor-owned host may be opened: anything else could turn a compromised page
        // into a phishing launcher wearing our name.
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            !(uri.Host.Equals("privedor.com", StringComparison.OrdinalIgnoreCase) ||
              uri.Host.EndsWith(".privedor.com", StringComparison.OrdinalIgnoreCase)))
        {
            GarlalorLog.Warn("bridge", "openUrl reddedildi: alan adı dışı");
            return Error(request, "Bu adres açılamıyor.");
        }
        return Ok(request, new { opened = OpenInBrowser(uri.ToString()) });
    }

    private static bool OpenInBrowser(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the user's default handler. Without it,
            // Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // A missing browser handler must not lose the code that is about to be displayed.
            return false;
        }
    }

    /// <summary>
    /// The JSON name is fixed to "url", so the relay's reply binds regardless of serializer naming
    /// policy.
    /// </summary>
    private sealed record BillingUrl([property: JsonPropertyName("url")] string? Url);

    private static BridgeResponse Ok(BridgeRequest request, object data) =>
        new() { Id = request.Id, Kind = "result", Data = data };

    private static BridgeResponse Error(BridgeRequest request, string message) =>
        new() { Id = request.Id, Kind = "error", Message = message };

    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _handler;
        public InlineProgress(Action<T> handler) => _handler = handler;
        public void Report(T value) => _handler(value);
    }
}
