using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Garlalor.Core.Diagnostics;

namespace Garlalor.Core.Support;

/// <summary>
/// The result of comparing the running version against what the relay
/// reports. When the server can't be reached, `UpdateAvailable` is false and
/// the other fields apart from `Current` are null.
///
/// <paramref name="Sha256"/> is the release installer's expected digest —
/// present only when the relay publishes one.
/// </summary>
public sealed record UpdateStatus(
    string Current,
    string? Latest,
    bool UpdateAvailable,
    bool Required,
    string? DownloadUrl,
    string? Sha256 = null)
{
    /// <summary>
    /// Installing is possible only with a digest to check the download against.
    /// </summary>
    public bool CanInstall => UpdateAvailable && DownloadUrl != null && Sha256?.Length == 64;
}

/// <summary>
/// Checks whether a newer release exists, by asking the Garlalor relay.
/// Fails silently (logs and returns a non-available status) rather than
/// surfacing a network error: an offline box is treated the same as
/// "already current," not nagged every time.
/// </summary>
public sealed class UpdateChecker(HttpClient? http = null)
{
    /// <summary>
    /// Kept short so an offline check gives up quickly; it too applies only to a client created
    /// here.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = Timeout };

    /// <summary>
    /// The running version, read from the executable's product version with
    /// any '+' build metadata stripped.
    /// </summary>
    public static string CurrentVersion
    {
        get
        {
            try
            {
                var info = FileVersionInfo.GetVersionInfo(Environment.ProcessPath ?? typeof(UpdateChecker).Assembly.Location);
                // Build metadata after '+' is dropped, so "1.4.0+abc" becomes "1.4.0".
                return info.ProductVersion?.Split('+')[0] ?? "0.0.0";
            }
            catch
            {
                return "0.0.0";
            }
        }
    }

    public async Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken = default)
    {
        var current = CurrentVersion;
        try
        {
            var url = GarlalorOptions.RelayUrl.TrimEnd('/') + "/api/version";
            var payload = await _http.GetFromJsonAsync<VersionPayload>(url, cancellationToken);
            if (payload?.Latest == null)
            {
                // Connected — but the server reported nothing, so "you're
                // up to date" here would be a guess dressed as a fact.
                GarlalorLog.Debug("update", "Sunucu sürüm bildirmedi; denetim atlandı.");
                return new UpdateStatus(current, null, false, false, null);
            }

            var available = Compare(payload.Latest, current) > 0;
            // Required is independent of Latest: it is set whenever the running version is below
            // the published minimum.
            var required = payload.Minimum != null && Compare(payload.Minimum, current) > 0;
            // A version the user skipped is not offered again, unless it is required.
            available &= required || payload.Latest != UpdatePreferences.SkippedVersion;
            GarlalorLog.Info("update",
                $"Sürüm denetimi · çalışan {current} · yayındaki {payload.Latest}{(available ? " · YENİSİ VAR" : "")}{(required ? " · ZORUNLU" : "")}");
            // The download URL is passed through unchecked; CanInstall still needs a valid digest
            // alongside it.
            return new UpdateStatus(current, payload.Latest, available, required, payload.Url, Normalise(payload.Sha256));
        }
        catch (Exception ex)
        {
            GarlalorLog.Debug("update", "Sürüm denetimi yapılamadı: " + ex.Message);
            return new UpdateStatus(current, null, false, false, null);
        }
    }

    /// <summary>
    /// Missing segments count as zero, so "1.2" equals "1.2.0"; "1.10" is above "1.9" because
    /// segments compare as numbers.
    /// </summary>
    public static int Compare(string a, string b)
    {
        var pa = Parts(a);
        var pb = Parts(b);
        for (var i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var x = i < pa.Length ? pa[i] : 0;
            var y = i < pb.Length ? pb[i] : 0;
            // The first differing segment decides, e.g. Compare("2.0.1", "2.0.0") returns 1.
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    // Only a well-formed SHA-256 is kept: a malformed one would make every
    // install fail, and an absent one still leaves the release page to visit.
    private static string? Normalise(string? sha256)
    {
        // Trimming and lowercasing first lets an uppercase digest from the server pass the
        // lowercase hex check.
        var value = sha256?.Trim().ToLowerInvariant();
        return value is { Length: 64 } && value.All(c =>
            char.IsAsciiHexDigitLower(c))
            ? value
            : null;
    }

    private static int[] Parts(string version) =>
        version.Trim().Split('.', '-', '+').Select(part => int.TryParse(part, out var n) ? n : 0).ToArray();

    private sealed record VersionPayload
    {
        [JsonPropertyName("latest")] public string? Latest { get; init; }
        [JsonPropertyName("url")] public string? Url { get; init; }
        [JsonPropertyName("minimum")] public string? Minimum { get; init; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; init; }
    }
}
