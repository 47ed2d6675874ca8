using System.Net;
using System.Security.Cryptography;
using Garlalor.App.Bridge;
using Garlalor.Core.Localization;
using Garlalor.Core.Support;
using Garlalor.Stubs;
using static Garlalor.Tests.TestSupport;

namespace Garlalor.Tests;

/// <summary>Update check, download, install and skip against the stand-in relay, and app info.</summary>
public class UpdateTests
{
    /// <summary>A published release reached through the stand-in as the proxy for its privedor.com address.</summary>
    private static async Task<(StubServer Server, byte[] Installer, IDisposable Scope)> Published(string version = "9.1.0", string? minimum = null)
    {
        var file = Path.Combine(TempFolder(), "garlalor-setup-" + version + ".exe");
        // Random content means the digest can match only this file.
        var installer = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(file, installer);
        var server = await StubServer.StartAsync(0, file, version, minimum);
        var proxy = HttpClient.DefaultProxy;
        // DefaultProxy is process-wide; sending every request through the server lets the
        // release's privedor.com address resolve to it.
        HttpClient.DefaultProxy = new WebProxy(server.Url);
        var env = Against(server);
        // One Restore puts back the proxy and the environment together when the caller disposes
        // it.
        return (server, installer, new Restore(() => { HttpClient.DefaultProxy = proxy; env.Dispose(); }));
    }

    private sealed class Restore(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }

    [Fact]
    public async Task CheckDownloadAndInstallTheVerifiedRelease()
    {
        var (server, installer, scope) = await Published();
        // Declared before the scope, so the proxy and environment are restored before the server
        // stops.
        await using var _ = server;
        using var __ = scope;
        var bridge = new CleaningBridge();

        var check = await Result(bridge, new { id = 1, action = "check_update" });
        Assert.True(check.GetProperty("updateAvailable").GetBoolean());
        // The address is the published privedor.com one, not the local server's.
        Assert.Equal("http://updates.privedor.com/downloads/garlalor-setup-9.1.0.exe", check.GetProperty("downloadUrl").GetString());
        var digest = Convert.ToHexStringLower(SHA256.HashData(installer));
        Assert.Equal(digest, check.GetProperty("sha256").GetString());

        var (download, progress) = await Send(bridge, new { id = 2, action = "update_download" });
        Assert.Equal("result", download.GetProperty("kind").GetString());
        Assert.NotEmpty(progress);
        // The last progress frame reports 100 percent once every byte has arrived.
        Assert.Equal(100, progress[^1].GetProperty("data").GetProperty("percent").GetInt32());
        var path = download.GetProperty("data").GetProperty("path").GetString()!;
        // The download lands under DownloadRoot, the only folder install accepts.
        Assert.StartsWith(new UpdateInstaller().DownloadRoot, path);
        Assert.Equal(installer, File.ReadAllBytes(path));

        // The desktop's opener is what the shell hands the installer to; here it only notes what it was given.
        var opener = TempFolder();
        // The script writes its first argument beside itself, so the test can see which path the
        // opener was given.
        File.WriteAllText(Path.Combine(opener, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/opened\"\n");
        File.SetUnixFileMode(Path.Combine(opener, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The system folders stay on PATH so the script's sh and dirname still resolve.
        using (new Env(("PATH", opener + ":/usr/bin:/bin")))
        {
            var started = await Result(bridge, new { id = 3, action = "update_install", path, sha256 = digest });
            Assert.True(started.GetProperty("started").GetBoolean());
        }
        // The opener runs on its own; wait up to 50 × 100 ms = 5 s for its note.
        for (var i = 0; i < 50 && !File.Exists(Path.Combine(opener, "opened")); i++) await Task.Delay(100);
        Assert.Equal(path, File.ReadAllText(Path.Combine(opener, "opened")).Trim());
    }

    [Fact]
    public async Task InstallRefusesAPathOutsideTheDownloadFolderOrADigestOfAnotherLength()
    {
        var bridge = new CleaningBridge();
        var outside = Path.Combine(TempFolder(), "setup.exe");
        File.WriteAllBytes(outside, new byte[10]);
        var digest = Convert.ToHexStringLower(SHA256.HashData(new byte[10]));
        // This path starts with the root's text but lies in another folder, so the check has to
        // compare whole folder names.
        var sibling = new UpdateInstaller().DownloadRoot + "2" + Path.DirectorySeparatorChar + "setup.exe";
        // 63 hex characters is one short of a SHA-256 digest's 64.
        foreach (var (path, sha256) in new[] { (outside, digest), (sibling, digest), (outside, digest[..63]) })
        {
            var refused = await Ask(bridge, new { id = 1, action = "update_install", path, sha256 });
            Assert.Equal(Strings.Get("update.no_download"), refused.GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task EachDownloadFailureIsItsOwnUpdateException()
    {
        var (server, installer, scope) = await Published();
        await using var _ = server;
        using var __ = scope;
        var digest = Convert.ToHexStringLower(SHA256.HashData(installer));
        var url = "http://updates.privedor.com/downloads/garlalor-setup-9.1.0.exe";
        // A Progress with no handler; its reports go nowhere.
        var progress = new Progress<(long, long)>();

        async Task Fails(UpdateStatus status, string message) =>
            Assert.Equal(message, (await Assert.ThrowsAsync<UpdateException>(() => new UpdateInstaller().DownloadAsync(status, progress))).Message);

        // Each case stops at a different step: no URL, no checksum, a host that is not
        // updates.privedor.com, an HTTP 404, a wrong digest.
        await Fails(new UpdateStatus("1.0.0", "9.1.0", true, false, null, digest), Strings.Get("update.no_download"));
        await Fails(new UpdateStatus("1.0.0", "9.1.0", true, false, url), Strings.Get("update.no_checksum"));
        await Fails(new UpdateStatus("1.0.0", "9.1.0", true, false, "http://updates.privedor.com.evil.io/downloads/x.exe", digest), Strings.Get("update.untrusted_host"));
        await Fails(new UpdateStatus("1.0.0", "9.1.0", true, false, "http://updates.privedor.com/downloads/missing.exe", digest), Strings.Get("update.download_failed", 404));
        // Sixty-four zeros have the right length but cannot match, so the file is fetched and then
        // rejected.
        await Fails(new UpdateStatus("1.0.0", "9.1.0", true, false, url, new string('0', 64)), Strings.Get("update.hash_mismatch"));
        // A rejected download leaves no file under its name.
        Assert.False(File.Exists(Path.Combine(new UpdateInstaller().DownloadRoot, "garlalor-setup-9.1.0.exe")));

        var swapped = Path.Combine(new UpdateInstaller().DownloadRoot, "swapped.exe");
        File.WriteAllBytes(swapped, new byte[1]);
        // Install hashes the file again, so a file that no longer matches is refused even inside
        // DownloadRoot.
        var ex = await Assert.ThrowsAsync<UpdateException>(() => UpdateInstaller.StartInstallerAsync(swapped, digest));
        Assert.Equal(Strings.Get("update.hash_mismatch"), ex.Message);

        // With no handler for the file on PATH, the shell cannot start it.
        var unopened = Path.Combine(new UpdateInstaller().DownloadRoot, "unopened.exe");
        File.WriteAllBytes(unopened, installer);
        using (new Env(("PATH", TempFolder())))
        {
            var failed = await Assert.ThrowsAsync<UpdateException>(() => UpdateInstaller.StartInstallerAsync(unopened, digest));
            // With an empty detail the message is only its prefix; the real detail varies with the
            // shell's failure.
            Assert.StartsWith(Strings.Get("update.install_failed", ""), failed.Message);
        }
    }

    [Fact]
    public async Task SkippedVersionIsNotOfferedUnlessRequired()
    {
        var bridge = new CleaningBridge();
        // "1.2" has no patch number, so the skip is refused.
        Assert.Equal("Invalid version.", (await Ask(bridge, new { id = 1, action = "update_skip", version = "1.2" })).GetProperty("message").GetString());

        var (server, _, scope) = await Published("9.2.0");
        await using (server)
        using (scope)
        {
            Assert.Equal("9.2.0", (await Result(bridge, new { id = 2, action = "update_skip", version = "9.2.0" })).GetProperty("skipped").GetString());
            // The skipped version is not offered even though it is newer than the current one.
            Assert.False((await Result(bridge, new { id = 3, action = "check_update" })).GetProperty("updateAvailable").GetBoolean());
        }

        // With a minimum version set, the release is marked required and is offered despite the
        // skip.
        var (required, _, requiredScope) = await Published("9.2.0", minimum: "9.0.0");
        await using (required)
        using (requiredScope)
        {
            var check = await Result(bridge, new { id = 4, action = "check_update" });
            Assert.True(check.GetProperty("updateAvailable").GetBoolean() && check.GetProperty("required").GetBoolean());
        }
    }

    [Fact]
    public void VersionsCompareByNumberAndSemVersionRefusesOtherForms()
    {
        // Parts compare as numbers, so 10 is above 9, unlike text order.
        Assert.True(UpdateChecker.Compare("1.10", "1.9") > 0);
        // Missing parts count as zero.
        Assert.Equal(0, UpdateChecker.Compare("1.2", "1.2.0"));
        Assert.True(UpdateChecker.Compare("2.0.0", "2.0.1") < 0);

        Assert.True(SemVersion.TryParse("1.2.3-beta.1+build.5", out var version));
        Assert.Equal(new SemVersion(1, 2, 3, "beta.1", "build.5"), version);
        // Refused: nothing, an empty string, a missing patch, a leading "v", a leading zero, an
        // empty prerelease, a trailing space and a fourth part.
        foreach (var text in new[] { null, "", "1.2", "v1.2.3", "01.2.3", "1.2.3-", "1.2.3 ", "1.2.3.4" })
            Assert.False(SemVersion.TryParse(text, out _), text);
    }

    [Fact]
    public async Task AppInfoNamesProductVersionChannelAndPlatform()
    {
        var data = await Result(new CleaningBridge(), new { id = 1, action = "app_info" });
        Assert.Equal("Garlalor", data.GetProperty("product").GetString());
        Assert.Equal(UpdateChecker.CurrentVersion, data.GetProperty("version").GetString());
        Assert.Equal("stable", data.GetProperty("channel").GetString());
        Assert.Matches("^(windows|linux|macos)-[a-z0-9]+$", data.GetProperty("platform").GetString());
    }
}
