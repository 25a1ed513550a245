using System.IO;

namespace SpeakLord.Infrastructure;

/// <summary>
/// The log file <c>speaklord.log</c> in <see cref="AppPaths.LogDir"/>. Safe from any thread;
/// every line passes <see cref="SecretRedactor"/>. A log that cannot be written is ignored.
/// </summary>
public static class Log
{
    private const long MaxBytes = 2 * 1024 * 1024;
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    /// <summary>Logs only the exception's type and HResult: its text may carry user content.</summary>
    public static void WarnWithoutContent(string message, Exception ex) => Write("WARN", $"{message} ({Describe(ex)})", null);

    public static void ErrorWithoutContent(string message, Exception ex) => Write("ERROR", $"{message} ({Describe(ex)})", null);

    private static string Describe(Exception ex) => $"{ex.GetType().Name}, 0x{ex.HResult:X8}";

    private static void Write(string level, string message, Exception? ex)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{(ex is null ? "" : Environment.NewLine + ex)}";
        line = SecretRedactor.Redact(line) + Environment.NewLine;
        lock (Gate)
        {
            try
            {
                var path = Path.Combine(AppPaths.LogDir, "speaklord.log");
                var file = new FileInfo(path);
                // One older generation is kept, so the log cannot grow without bound.
                if (file.Exists && file.Length > MaxBytes) File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, line);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
