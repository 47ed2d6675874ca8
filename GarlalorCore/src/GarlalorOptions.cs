/*
 * Exposes runtime settings as static properties that read the environment again on every access,
 * so a changed variable takes effect on the next read. Each setting has a built-in default, except
 * the fixed grace period. An empty value is kept as it is for the URL and client-id settings but
 * replaced by the default for the quarantine path.
 */
namespace Garlalor.Core;

/// <summary>
/// Runtime options read from the environment, with built-in defaults.
/// </summary>
public static class GarlalorOptions
{
    public static string HubUrl =>
        Environment.GetEnvironmentVariable("GARLALOR_HUB_URL") ?? "https://privedor.example";

    public static string RelayUrl =>
        Environment.GetEnvironmentVariable("GARLALOR_RELAY_URL") ?? "https://garlalor.privedor.example";

    public static string OAuthClientId =>
        Environment.GetEnvironmentVariable("GARLALOR_OAUTH_CLIENT_ID") ??
        "YOUR_OAUTH_CLIENT_ID";

    /// <summary>
    /// Fixed; no environment variable changes it.
    /// </summary>
    public static int OfflineGraceHours => 72;

    /// <summary>
    /// The default follows GarlalorPaths.DataRoot, so in portable mode the quarantine folder sits
    /// beside the exe as well.
    /// </summary>
    public static string QuarantinePath =>
        Environment.GetEnvironmentVariable("GARLALOR_QUARANTINE_PATH") is { Length: > 0 } path
            ? path
            : Path.Combine(GarlalorPaths.DataRoot, "Quarantine");

    public static int QuarantineDays => ParseIntEnv("GARLALOR_QUARANTINE_DAYS", 30);

    public static int DownloadsMinAgeDays => ParseIntEnv("GARLALOR_DOWNLOADS_MIN_AGE_DAYS", 90);

    public static int DuplicatesMinSize => ParseIntEnv("GARLALOR_DUPLICATES_MIN_SIZE", 1_048_576);

    /// <summary>
    /// An unset or non-numeric variable gives the fallback, so "abc" yields 30 for QuarantineDays,
    /// while "45" yields 45.
    /// </summary>
    private static int ParseIntEnv(string name, int fallback) =>
        int.TryParse(Environment.GetEnvironmentVariable(name), out var value) ? value : fallback;
}
