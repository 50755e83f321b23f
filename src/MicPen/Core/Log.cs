/*
 * Appends lines carrying a timestamp, level and managed thread id to a per-day file, chosen from
 * the local date at each write. One static lock serializes the writes, and any exception is
 * swallowed.
 */
using System.IO;

namespace MicPen.Core;

/// <summary>
/// 動作の記録。AppPaths.LogsDir に日ごとのファイル（MicPen-yyyyMMdd.log）で残す。どのスレッドから呼んでもよく、失敗しても投げない
/// </summary>
public static class Log
{
    private static readonly Lock Gate = new();

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message) => Write("WARN", message, null);

    public static void Warn(string message, Exception error) => Write("WARN", message, error);

    public static void Error(string message, Exception error) => Write("ERROR", message, error);

    private static string FileFor(DateTime day) => Path.Combine(AppPaths.LogsDir, $"MicPen-{day:yyyyMMdd}.log");

    private static void Write(string level, string message, Exception? error)
    {
        try
        {
            var now = DateTime.Now;
            var line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{Environment.CurrentManagedThreadId}] {message}";
            if (error is not null)
            {
                // ToString of the exception puts its type, message and stack trace on the lines
                // that follow.
                line += Environment.NewLine + error;
            }

            // The lock keeps lines from different threads of this process whole. The directory is
            // created on every write so logging continues even if the folder is removed.
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.LogsDir);
                File.AppendAllText(FileFor(now), line + Environment.NewLine);
            }
        }
        catch
        {
            // 記録できなくても、アプリは止めない
        }
    }
}
