using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using Garlalor.Core.Diagnostics;
using Garlalor.Core.Localization;

namespace Garlalor.Core.Support;

/// <summary>
/// Carries only a message, with no status code, unlike RelayException.
/// </summary>
public sealed class UpdateException(string message) : Exception(message);

/// <summary>A downloaded installer with its size and SHA-256 digest.</summary>
public sealed record DownloadedUpdate(string Path, long Size, string Sha256);

/// <summary>
/// Downloads a published installer into <see cref="DownloadRoot"/>, checks it against the digest
/// the relay published, and starts it.
/// </summary>
public sealed class UpdateInstaller(HttpClient? http = null)
{
    private readonly HttpClient _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

    public string DownloadRoot => Path.Combine(GarlalorPaths.DataRoot, "updates");

    /// <summary>
    /// Only privedor.com and its subdomains are downloaded from; the file is hashed as it arrives
    /// and deleted when the digest is not the published one.
    /// </summary>
    public async Task<DownloadedUpdate> DownloadAsync(UpdateStatus status, IProgress<(long received, long total)> progress,
        CancellationToken cancellationToken = default)
    {
        if (status.DownloadUrl is null) throw new UpdateException(Strings.Get("update.no_download"));
        if (status.Sha256 is null) throw new UpdateException(Strings.Get("update.no_checksum"));
        if (!Uri.TryCreate(status.DownloadUrl, UriKind.Absolute, out var uri) || !IsPrivedorHost(uri.Host))
            throw new UpdateException(Strings.Get("update.untrusted_host"));

        Directory.CreateDirectory(DownloadRoot);
        var name = Path.GetFileName(uri.AbsolutePath);
        var path = Path.Combine(DownloadRoot, name.Length > 0 ? name : "garlalor-setup.exe");
        long received = 0;
        string digest;
        try
        {
            using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new UpdateException(Strings.Get("update.download_failed", (int)response.StatusCode));
            // An unknown length is reported as a total of 0.
            var total = response.Content.Headers.ContentLength ?? 0;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    hash.AppendData(buffer, 0, read);
                    received += read;
                    progress.Report((received, total));
                }
            }
            digest = Convert.ToHexStringLower(hash.GetHashAndReset());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            GarlalorLog.Warn("update", "İndirme kesildi: " + ex.Message);
            throw new UpdateException(Strings.Get("update.download_failed", (int?)(ex as HttpRequestException)?.StatusCode ?? 0));
        }

        if (!string.Equals(digest, status.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new UpdateException(Strings.Get("update.hash_mismatch"));
        }
        return new DownloadedUpdate(path, received, digest);
    }

    /// <summary>The file is hashed again right before it runs, so a swap after the download is caught.</summary>
    public static async Task StartInstallerAsync(string path, string sha256)
    {
        string digest;
        try
        {
            await using var stream = File.OpenRead(path);
            digest = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new UpdateException(Strings.Get("update.install_failed", ex.Message));
        }

        if (!string.Equals(digest, sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new UpdateException(Strings.Get("update.hash_mismatch"));
        }

        try
        {
            // The shell starts the installer as the user would by opening it.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            throw new UpdateException(Strings.Get("update.install_failed", ex.Message));
        }
        GarlalorLog.Info("update", "Kurulum programı başlatıldı: " + Path.GetFileName(path));
    }

    private static bool IsPrivedorHost(string host) =>
        host.Equals("privedor.com", StringComparison.OrdinalIgnoreCase)
        || host.EndsWith(".privedor.com", StringComparison.OrdinalIgnoreCase);
}
