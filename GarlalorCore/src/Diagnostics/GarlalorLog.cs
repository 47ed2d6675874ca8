/*
 * Appends timestamped lines to garlalor.log in a logs folder under the data root, creating that
 * folder on the first read of Directory and caching its path. Start decides verbose mode once,
 * rolls the current file into numbered archives if it has reached MaxBytes, and then writes a
 * separator and a header line. Writes, rolls and clears all take the same lock, so lines from
 * threads in this process never interleave, and file errors inside them are swallowed. The
 * archives run from garlalor.1.log (newest) to garlalor.3.log (oldest), and ReadAll joins them
 * oldest first and then the current file, which puts the text in time order.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Garlalor.Core.Diagnostics;

/// <summary>
/// Garlalor'nun kendi günlüğü. Konum: veri kökü altındaki logs klasörü.
/// Dosya 2 MiB'ı geçince başlangıçta döndürülür; en çok üç arşiv tutulur.
/// </summary>
public static class GarlalorLog
{
    /// <summary>
    /// Size is checked only by Roll, which only Start calls, so the current file can grow past this
    /// during one run. The test is "Length &lt; MaxBytes", so a file of exactly 2,097,152 bytes is
    /// rolled.
    /// </summary>
    public const long MaxBytes = 2 * 1024 * 1024; // 2 MiB
    private const int KeptArchives = 3;

    private static readonly object Gate = new();
    /// <summary>
    /// Set by the Directory getter on first use, so EnsureDirectory runs once per process after a
    /// successful first call.
    /// </summary>
    private static string? _cachedDirectory;

    public static string Directory => _cachedDirectory ??= EnsureDirectory();

    public static string CurrentFile => Path.Combine(Directory, "garlalor.log");

    /// <summary>Günlük klasöründe garlalor.debug dosyası varsa açılır.</summary>
    public static bool VerboseEnabled { get; private set; }

    /// <summary>
    /// Her girişte tek satır başlık — hangi sürüm, hangi Windows.
    /// </summary>
    public static void Start(string role)
    {
        try
        {
            // Verbose mode is decided once per Start; creating or removing garlalor.debug later has
            // no effect until the next start.
            VerboseEnabled = File.Exists(Path.Combine(Directory, "garlalor.debug"));
            // Rolling comes before the header so that, when a roll happens, the new session's
            // header is the first thing in the fresh file.
            Roll();
            string? path = Environment.ProcessPath ?? typeof(GarlalorLog).Assembly.Location;
            // Splitting on '+' drops any build metadata, so "A+B" becomes "A". A null
            // ProductVersion becomes "?", and any exception here only skips the header.
            string version = FileVersionInfo.GetVersionInfo(path).ProductVersion?.Split('+')[0] ?? "?";
            Write(LogLevel.Info, role, "─────────────────────────────────────────────");
            Write(LogLevel.Info, role, $"Garlalor {version} · {Environment.OSVersion.VersionString} · {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture} · pid {Environment.ProcessId}");
        }
        catch
        {
            // Günlük başlatılamasa da uygulama sürmeli.
        }
    }

    /// <summary>Yalnız ayrıntı modu açıkken yazılır.</summary>
    public static void Debug(string source, string message)
    {
        if (VerboseEnabled)
        {
            Write(LogLevel.Debug, source, message);
        }
    }

    public static void Info(string source, string message) => Write(LogLevel.Info, source, message);
    public static void Warn(string source, string message) => Write(LogLevel.Warn, source, message);

    /// <summary>
    /// İstisna verilmişse türünü, mesajını, varsa Win32 hata kodunu ve yığın izini de yazar.
    /// </summary>
    public static void Error(string source, string message, Exception? exception = null)
    {
        // With no exception the line is only the message, with no extra detail.
        if (exception is null)
        {
            Write(LogLevel.Error, source, message);
            return;
        }

        // Example: message "copy failed" with an IOException whose message is "Disk full" gives
        // "copy failed · IOException: Disk full".
        StringBuilder detail = new StringBuilder(message).Append(" · ").Append(exception.GetType().Name)
            .Append(": ").Append(exception.Message);

        if (exception is System.ComponentModel.Win32Exception win32)
        {
            detail.Append(" (Win32 ").Append(win32.NativeErrorCode).Append(')');
        }

        string? stack = exception.StackTrace;

        if (!string.IsNullOrEmpty(stack))
        {
            // The stack trace goes after a newline, so one Error entry can span several lines, and
            // only the first of them has the timestamp and tag.
            detail.Append('\n').Append(stack);
        }

        Write(LogLevel.Error, source, detail.ToString());
    }

    public static string ReadAll()
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            // Counts down from 3 to 1 so the oldest archive comes first and the current file last.
            for (int i = KeptArchives; i >= 1; i--)
            {
                string archive = Path.Combine(Directory, $"garlalor.{i}.log");
                if (File.Exists(archive))
                {
                    sb.Append(ReadShared(archive));
                }
            }
            sb.Append(ReadShared(CurrentFile));
            return sb.ToString();
        }
        catch (Exception ex)
        {
            // A failure is returned as text rather than thrown, so callers such as the support
            // bundle still get a string to show.
            return "(günlük okunamadı: " + ex.Message + ")";
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            try
            {
                // The pattern covers garlalor.log and every garlalor.N.log but not garlalor.debug, so
                // verbose mode survives a clear.
                foreach (string file in System.IO.Directory.GetFiles(Directory, "garlalor*.log"))
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static void Write(LogLevel level, string source, string message)
    {
        // The invariant culture fixes the timestamp format whatever the user's locale is. Each
        // line ends with "\n" alone.
        string line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {Tag(level)} [{source}] {message}\n");

        // The lock only orders writers inside this process. Other processes sharing the file rely
        // on FileShare.ReadWrite and append mode.
        lock (Gate)
        {
            try
            {
                // FileShare.ReadWrite: başka süreçler dosyayı açıkken de eklenebilsin.
                using FileStream stream = new FileStream(
                    CurrentFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                byte[] bytes = Encoding.UTF8.GetBytes(line);
                stream.Write(bytes, 0, bytes.Length);
            }
            catch
            {
                // Günlük tutamadım diye başka bir işlem durmamalı.
            }
        }
    }

    /// <summary>
    /// Any level outside the four known ones is tagged "???".
    /// </summary>
    private static string Tag(LogLevel level) => level switch
    {
        LogLevel.Debug => "DBG",
        LogLevel.Info => "INF",
        LogLevel.Warn => "WRN",
        LogLevel.Error => "ERR",
        _ => "???",
    };

    private static void Roll()
    {
        lock (Gate)
        {
            try
            {
                if (!File.Exists(CurrentFile) || new FileInfo(CurrentFile).Length < MaxBytes)
                {
                    return;
                }

                // The oldest archive is deleted first so that its name is free for the shift
                // below.
                string oldest = Path.Combine(Directory, $"garlalor.{KeptArchives}.log");
                if (File.Exists(oldest))
                {
                    File.Delete(oldest);
                }

                // Shifting from the highest number down moves each file into a name that has just
                // been freed: 2 goes to 3, then 1 goes to 2.
                for (int i = KeptArchives - 1; i >= 1; i--)
                {
                    string from = Path.Combine(Directory, $"garlalor.{i}.log");
                    if (File.Exists(from))
                    {
                        File.Move(from, Path.Combine(Directory, $"garlalor.{i + 1}.log"), overwrite: true);
                    }
                }

                // After this move there is no current file; the next Write creates a new one
                // because it opens in append mode.
                File.Move(CurrentFile, Path.Combine(Directory, "garlalor.1.log"), overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static string? ReadShared(string path)
    {
        // A missing file gives an empty string, so gaps in the archive numbers add nothing to
        // ReadAll.
        if (!File.Exists(path))
        {
            return string.Empty;
        }

        using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using StreamReader reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static string EnsureDirectory()
    {
        string dir = Path.Combine(GarlalorPaths.DataRoot, "logs");
        // CreateDirectory does nothing if the folder already exists, so this is safe to call when
        // the folder is already there.
        System.IO.Directory.CreateDirectory(dir);
        return dir;
    }
}
