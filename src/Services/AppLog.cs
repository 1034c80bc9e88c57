/*
 * Appends timestamped lines to a log file under the local application data folder, but only while
 * a flag stored in the app's settings table is on. The flag is read from the database once and
 * cached. The setter updates both the cache and the stored row, and ResetEnabledCache makes the
 * next read go back to the database. Writing, trimming and deleting share one lock, and file or
 * database errors are caught and ignored.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Developer debug log. Writes to %LocalAppData%\JALVOTRO Astronomy\AstroPM\Logs\astropm.log
/// when enabled. Disabled by default.
/// </summary>
public static class AppLog
{
    private const string EnabledKey = "Settings_LoggingEnabled";
    /// <summary>
    /// Once the file grows past this size, TruncateIfNeeded drops the oldest third of its lines.
    /// </summary>
    private const long MaxLogBytes = 5 * 1024 * 1024; // 5 MB
    private static readonly object _lock = new();
    private static string? _logPath;
    /// <summary>
    /// Null means the setting has not been read yet.
    /// </summary>
    private static bool? _enabled;

    /// <summary>The log directory path.</summary>
    public static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JALVOTRO Astronomy", "AstroPM", "Logs");

    /// <summary>The full log file path.</summary>
    public static string LogFilePath => _logPath ??= Path.Combine(LogDirectory, "astropm.log");

    /// <summary>Is logging enabled? Cached from database.</summary>
    public static bool IsEnabled
    {
        get
        {
            if (_enabled != null) return _enabled.Value;
            try
            {
                using var db = new LogbookDbContext();
                var setting = db.AppSettings.FirstOrDefault(s => s.Key == EnabledKey);
                // A missing row, or any value other than exactly "true", counts as disabled.
                _enabled = setting?.Value == "true";
            }
            catch { _enabled = false; }
            return _enabled.Value;
        }
        set
        {
            // The cache is set before saving, so the new state applies in this process even if
            // persisting fails.
            _enabled = value;
            try
            {
                using var db = new LogbookDbContext();
                var setting = db.AppSettings.FirstOrDefault(s => s.Key == EnabledKey);
                if (setting != null) setting.Value = value ? "true" : "false";
                else db.AppSettings.Add(new AppSetting { Key = EnabledKey, Value = value ? "true" : "false" });
                db.SaveChanges();
            }
            catch { }
        }
    }

    /// <summary>Write a log entry. No-op if logging is disabled.</summary>
    public static void Log(string category, string message)
    {
        if (!IsEnabled) return;
        // ClearLog takes the same lock, so a delete cannot interleave with an append or a
        // truncation.
        lock (_lock)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);
                // Trimming happens before the append, so the file can pass the limit by at most
                // one entry.
                TruncateIfNeeded();
                string ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string line = $"[{ts}] [{category}] {message}{Environment.NewLine}";
                File.AppendAllText(LogFilePath, line);
            }
            catch { }
        }
    }

    /// <summary>Get the current log file size in bytes.</summary>
    public static long GetLogSizeBytes()
    {
        try
        {
            var info = new FileInfo(LogFilePath);
            return info.Exists ? info.Length : 0;
        }
        catch { return 0; }
    }

    /// <summary>Get a display string for the log size.</summary>
    public static string GetLogSizeDisplay()
    {
        long bytes = GetLogSizeBytes();
        if (bytes == 0) return "Empty";
        if (bytes < 1024) return $"{bytes} B";
        // For example, 1536 bytes gives "1.5 KB".
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024):F2} MB";
    }

    /// <summary>Clear and delete the log file.</summary>
    public static void ClearLog()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(LogFilePath)) File.Delete(LogFilePath);
            }
            catch { }
        }
    }

    /// <summary>Truncate the log file if it exceeds the size limit.</summary>
    private static void TruncateIfNeeded()
    {
        try
        {
            var info = new FileInfo(LogFilePath);
            if (!info.Exists || info.Length <= MaxLogBytes) return;

            var lines = File.ReadAllLines(LogFilePath);
            // For example, 900 lines gives keepFrom 300, so the newest 600 lines are kept.
            int keepFrom = lines.Length / 3;
            string header = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [SYSTEM] Log truncated (was {info.Length / (1024.0 * 1024):F2} MB, kept {lines.Length - keepFrom} of {lines.Length} lines){Environment.NewLine}";
            // This overwrites the file with only the header, and the kept lines are then appended
            // after it.
            File.WriteAllText(LogFilePath, header);
            File.AppendAllLines(LogFilePath, lines.Skip(keepFrom));
        }
        catch { }
    }

    /// <summary>Reset the cached enabled state.</summary>
    public static void ResetEnabledCache() => _enabled = null;
}
