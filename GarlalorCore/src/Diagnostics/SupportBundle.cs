/*
 * Builds a plain-text support report. It starts with a header of version, OS, architecture,
 * runtime, language, portable mode, data root and verbose state, followed by any extra key/value
 * lines the caller passes in. Next comes the list of antivirus products registered with Windows,
 * and the report ends with the whole log text from GarlalorLog.ReadAll. Write saves this report in
 * the log folder under a timestamped name and returns the path.
 */
using System.Diagnostics;
using System.Management;
using System.Text;

namespace Garlalor.Core.Diagnostics;

public static class SupportBundle
{
    /// <summary>Kullanıcı bunu paylaşır; tek bakışta ne olduğu anlaşılmalı.</summary>
    public static string Write(IReadOnlyDictionary<string, string>? extra = null)
    {
        // The name is in local time to the second, so two calls within the same second write to
        // the same path and the later one replaces the file.
        string path = Path.Combine(GarlalorLog.Directory,
            $"garlalor-destek-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        File.WriteAllText(path, Build(extra), Encoding.UTF8);
        return path;
    }

    public static string Build(IReadOnlyDictionary<string, string>? extra = null)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("Garlalor destek paketi")
          .AppendLine("════════════════════════════════════════════")
          .AppendLine($"Üretildi   : {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}")
          .AppendLine($"Sürüm      : {Version()}")
          .AppendLine($"Windows    : {Environment.OSVersion.VersionString}")
          .AppendLine($"Mimari     : {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}")
          .AppendLine($".NET       : {Environment.Version}")
          .AppendLine($"Dil        : {Localization.Strings.Language}")
          .AppendLine($"Taşınabilir: {(GarlalorPaths.IsPortable ? "evet" : "hayır")}")
          .AppendLine($"Veri kökü  : {GarlalorPaths.DataRoot}")
          .AppendLine($"Ayrıntı    : {(GarlalorLog.VerboseEnabled ? "açık" : "kapalı")}");

        if (extra is not null)
        {
            foreach ((string k, string v) in extra)
            {
                // Each key is padded on the right to 11 characters so its colon lines up with the
                // fixed labels above. A longer key pushes its colon further right.
                sb.AppendLine($"{k,-11}: {v}");
            }
        }

        sb.AppendLine().AppendLine("Güvenlik yazılımı").AppendLine("────────────────────────");
        sb.AppendLine(SecurityProducts());

        sb.AppendLine().AppendLine("Günlük").AppendLine("────────────────────────");
        // The log goes last because it can be long. ReadAll returns an error note instead of
        // throwing, so the report is still complete.
        sb.Append(GarlalorLog.ReadAll());
        return sb.ToString();
    }

    private static string Version()
    {
        try
        {
            // This uses the same version rule as the log header. Any exception while reading the
            // version gives "?".
            string? path = Environment.ProcessPath ?? typeof(SupportBundle).Assembly.Location;
            FileVersionInfo v = FileVersionInfo.GetVersionInfo(path);
            return v.ProductVersion?.Split('+')[0] ?? "?";
        }
        catch
        {
            return "?";
        }
    }

    /// <summary>Windows Güvenlik Merkezi'ne kayıtlı virüs koruma ürünleri ve gerçek zamanlı koruma durumları.</summary>
    private static string SecurityProducts()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "(yalnız Windows)";
        }

        try
        {
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                "root\\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
            List<string> lines = new List<string>();

            using ManagementObjectCollection products = searcher.Get();
            foreach (ManagementBaseObject product in products)
            {
                using ManagementBaseObject disposed = product;
                string name = product["displayName"]?.ToString() ?? "?";
                object? state = product["productState"];
                // The value is shifted right by 8 and then masked with 0x10. Example: 0x1000 >> 8
                // = 0x10, and 0x10 & 0x10 is nonzero, so the line shows "AÇIK".
                bool realTime = state is not null && ((Convert.ToInt32(state) >> 8) & 0x10) != 0;
                lines.Add("  " + name + " · gerçek zamanlı koruma: " + (realTime ? "AÇIK" : "kapalı"));
            }

            return lines.Count > 0 ? string.Join('\n', lines) : "  (kayıtlı ürün yok)";
        }
        catch (Exception ex)
        {
            // A failed query becomes a note inside the report, so building the rest of the report
            // is not stopped.
            return "  (okunamadı: " + ex.Message + ")";
        }
    }
}
