namespace Garlalor.Core.Diagnostics;

/// <summary>Severity of a diagnostic log entry.</summary>
public enum LogLevel
{
    /// <summary>
    /// Declared in rising severity, so numeric comparisons follow severity.
    /// </summary>
    Debug,
    Info,
    Warn,
    Error,
}
