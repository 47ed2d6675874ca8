namespace Garlalor.Core.Support;

/// <summary>
/// Carries only a message, with no status code, unlike RelayException.
/// </summary>
public sealed class UpdateException(string message) : Exception(message);

/// <summary>A downloaded installer with its size and SHA-256 digest.</summary>
public sealed record DownloadedUpdate(string Path, long Size, string Sha256);
