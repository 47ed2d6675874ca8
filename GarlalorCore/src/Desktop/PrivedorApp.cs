/*
 * Reports the running build: the version from UpdateChecker.CurrentVersion, a fixed stable
 * channel, the lowercased process architecture, and an OS name where anything other than Windows
 * or macOS counts as linux.
 */
using System.Runtime.InteropServices;
using Garlalor.Core.Support;

namespace Garlalor.Core.Desktop;

/// <summary>What the running build is, for the app_info screen.</summary>
public static class PrivedorApp
{
    public static string Version => UpdateChecker.CurrentVersion;

    public static string Channel => "stable";

    public static string Os =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux";

    public static string Arch => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
}
