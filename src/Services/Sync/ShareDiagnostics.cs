/*
 * Writes an opt-in diagnostic trace for sharing. When the trace environment variable is exactly
 * "1", each message is stamped with local time and process id, sent to the debugger output and
 * appended to a per-user log file. Every failure is swallowed, so tracing never reaches the
 * caller.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace Timerinator.Services.Sync;

internal static class ShareDiagnostics
{
    /// <summary>
    /// Serialises appends from threads of this process only; other processes writing the same file
    /// are not covered by this lock.
    /// </summary>
    private static readonly object SyncRoot = new();

    public const string TraceEnvironmentVariable = "TIMERINATOR_SHARE_TRACE";

    /// <summary>
    /// Read on every call, so setting or clearing the variable takes effect without a restart.
    /// </summary>
    public static bool IsEnabled =>
        string.Equals(
            Environment.GetEnvironmentVariable(TraceEnvironmentVariable),
            "1",
            StringComparison.OrdinalIgnoreCase);

    public static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Timerinator",
        "share-debug.log");

    public static void Write(string message)
    {
        if (!IsEnabled)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            var line = $"{DateTimeOffset.Now:O} [{Environment.ProcessId}] {message}{Environment.NewLine}";
            WriteToDebugWindow(line);
            lock (SyncRoot)
            {
                File.AppendAllText(LogPath, line);
            }
        }
        catch
        {
            // Diagnostics must never interfere with presentation or sharing.
        }
    }

    public static void WriteException(string message, Exception exception) =>
        Write($"{message}: {exception.GetType().Name}: {exception.Message}");

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern void OutputDebugString(string lpOutputString);

    private static void WriteToDebugWindow(string line)
    {
        try { OutputDebugString(line); }
        catch { }
    }
}
