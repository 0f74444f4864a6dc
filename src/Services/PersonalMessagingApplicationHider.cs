/*
 * Hides visible top-level windows that belong to listed chat applications, so they stay off screen
 * while presenting. HideKnownApplications enumerates windows through user32 and passes the list to
 * HideWindows, which filters by process name and title and calls a hide delegate for each match.
 * Because the filtering takes plain records and a delegate, it can run without real windows. It
 * returns the number of windows it asked to hide.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Timerinator.Services;

internal readonly record struct PersonalMessagingApplicationWindow(
    nint Handle,
    string ProcessName,
    string WindowTitle,
    bool IsVisible);

internal static class PersonalMessagingApplicationHider
{
    /// <summary>
    /// Zero is the ShowWindow command that hides a window.
    /// </summary>
    private const int HideWindowCommand = 0;
    private delegate bool EnumWindowsProc(nint handle, nint lParam);
    /// <summary>
    /// Matched case-insensitively against Process.ProcessName, which has no ".exe" suffix.
    /// </summary>
    private static readonly HashSet<string> TargetProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Discord",
        "WhatsApp",
        "WhatsAppBeta",
        "WhatsAppDesktop",
        "WhatsApp.Root"
    };
    /// <summary>
    /// Generic host processes count as targets only when the window title contains "WhatsApp".
    /// </summary>
    private static readonly HashSet<string> WebViewHostProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "ApplicationFrameHost",
        "msedgewebview2"
    };

    public static int HideKnownApplications()
    {
        // Returns before any user32 call on other platforms.
        if (!OperatingSystem.IsWindows())
            return 0;

        return HideWindows(EnumerateOpenWindows(), HideWindow);
    }

    internal static int HideWindows(IEnumerable<PersonalMessagingApplicationWindow> windows, Action<nint> hideWindow)
    {
        ArgumentNullException.ThrowIfNull(windows);
        ArgumentNullException.ThrowIfNull(hideWindow);

        var hiddenWindowCount = 0;
        foreach (var window in windows)
        {
            // Zero handles and hidden windows are skipped, so running this twice does not count
            // already-hidden windows again.
            if (window.Handle == nint.Zero || !window.IsVisible || !IsTargetWindow(window.ProcessName, window.WindowTitle))
                continue;

            hideWindow(window.Handle);
            // Counts requests made; the hide delegate's outcome is not checked.
            hiddenWindowCount++;
        }

        return hiddenWindowCount;
    }

    internal static bool IsTargetProcessName(string processName) =>
        !string.IsNullOrWhiteSpace(processName) && TargetProcessNames.Contains(processName);

    internal static bool IsTargetWindow(string processName, string windowTitle)
    {
        if (IsTargetProcessName(processName))
            return true;

        return !string.IsNullOrWhiteSpace(processName)
            && !string.IsNullOrWhiteSpace(windowTitle)
            && WebViewHostProcessNames.Contains(processName)
            && windowTitle.Contains("WhatsApp", StringComparison.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<PersonalMessagingApplicationWindow> EnumerateOpenWindows()
    {
        var windows = new List<PersonalMessagingApplicationWindow>();
        // The callback always returns true so that enumeration continues through every top-level
        // window.
        EnumWindows((handle, lParam) =>
        {
            var visible = IsWindowVisible(handle);
            if (!visible)
                return true;

            GetWindowThreadProcessId(handle, out var processId);
            // A window whose process id cannot be read is skipped.
            if (processId == 0)
                return true;

            // The process can exit between enumeration and lookup, so any failure here silently
            // drops that window.
            try
            {
                using var process = Process.GetProcessById((int)processId);
                windows.Add(new PersonalMessagingApplicationWindow(handle, process.ProcessName, GetWindowTitle(handle), visible));
            }
            catch
            {
            }

            return true;
        }, nint.Zero);

        return windows;
    }

    private static string GetWindowTitle(nint handle)
    {
        // The reported length excludes the terminating null, so the buffer gets one extra
        // character.
        var length = GetWindowTextLength(handle);
        if (length <= 0)
            return "";

        var title = new StringBuilder(length + 1);
        GetWindowText(handle, title, title.Capacity);
        return title.ToString();
    }

    /// <summary>
    /// ShowWindowAsync posts the request instead of waiting, so a hung application cannot block the
    /// caller.
    /// </summary>
    private static void HideWindow(nint handle) => ShowWindowAsync(handle, HideWindowCommand);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc enumProc, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint handle, StringBuilder title, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(nint handle);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint handle, out uint processId);

    [DllImport("user32.dll")]
    private static extern bool ShowWindowAsync(nint handle, int command);
}
