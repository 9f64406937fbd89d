/*
 * Drops entries below MinLevel, keeps the newest ones in a capped in-memory queue for the UI,
 * raises OnEntry for live listeners, and appends each entry as a line to a daily file in
 * AppPaths.LogDir. File appends share one lock. Write swallows listener and file errors, so
 * logging does not throw into its callers. Cleanup deletes daily files whose last write is older
 * than KeepDays.
 */
using System.Collections.Concurrent;
using System.Text;

namespace CyreLor.Core;

/// <summary>
/// Nhật ký đơn giản: ghi file (logs/agent-yyyy-MM-dd.log) và đẩy sự kiện cho UI.
/// </summary>
public sealed record LogEntry(DateTime Time, LogLevel Level, string Source, string Message);

public static class AppLog
{
    private static readonly object FileLock = new();
    private const int BufferMax = 2000;

    /// <summary>Bộ đệm gần đây cho UI (tab Nhật ký).</summary>
    private static readonly ConcurrentQueue<LogEntry> Buffer = new();

    public static event Action<LogEntry>? OnEntry;

    public static LogLevel MinLevel { get; set; } = LogLevel.Info;
    public static int KeepDays { get; set; } = 30;

    public static void Debug(string message, string source = "app") => Write(LogLevel.Debug, source, message);
    public static void Info(string message, string source = "app") => Write(LogLevel.Info, source, message);
    public static void Warn(string message, string source = "app") => Write(LogLevel.Warn, source, message);

    public static void Error(string message, Exception? ex = null, string source = "app")
        => Write(LogLevel.Error, source, ex is null ? message : message + " :: " + ex.GetType().Name + ": " + ex.Message);

    public static IReadOnlyList<LogEntry> Recent(int max = 500)
        => Buffer.Reverse().Take(max).Reverse().ToList();

    private static void Write(LogLevel level, string source, string message)
    {
        if (level < MinLevel) return;

        var entry = new LogEntry(DateTime.Now, level, source, message);
        Buffer.Enqueue(entry);
        while (Buffer.Count > BufferMax) Buffer.TryDequeue(out _);
        try { OnEntry?.Invoke(entry); } catch { /* lỗi UI không được làm hỏng agent */ }

        try
        {
            AppPaths.EnsureDirectories();
            string file = Path.Combine(AppPaths.LogDir, $"agent-{entry.Time:yyyy-MM-dd}.log");
            // The level is padded to 5 characters and the source to 10, for example "[INFO ] app
            // started".
            string line = $"{entry.Time:yyyy-MM-dd HH:mm:ss} [{level.ToString().ToUpperInvariant(),-5}] {source,-10} {message}{Environment.NewLine}";
            lock (FileLock) File.AppendAllText(file, line, Encoding.UTF8);
        }
        catch { /* không được làm hỏng agent vì log */ }
    }

    public static void Cleanup()
    {
        try
        {
            if (!Directory.Exists(AppPaths.LogDir)) return;
            // Math.Max keeps at least one day of logs even when KeepDays is zero or negative. The
            // default of 30 deletes files last written more than 30 days ago.
            var cutoff = DateTime.Now.AddDays(-Math.Max(1, KeepDays));
            foreach (var f in Directory.GetFiles(AppPaths.LogDir, "agent-*.log"))
                if (File.GetLastWriteTime(f) < cutoff) File.Delete(f);
        }
        catch (Exception ex) { Error("Dọn log cũ thất bại", ex, "app"); }
    }
}
