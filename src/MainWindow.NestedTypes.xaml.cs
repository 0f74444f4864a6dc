/*
 * Declares the main window's nested helper types: a three-way choice for an embedded timer, Win32
 * monitor-query interop shapes, and a taskbar overlay kind.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace Timerinator;

public partial class MainWindow : Window
{
    private sealed partial record PowerPointSyncSnapshot;

    /// <summary>
    /// Cancel is 0, so an unset or default value of this enum means Cancel.
    /// </summary>
    private enum EmbeddedTimerChoice
    {
        Cancel = 0,
        ReadExisting = 1,
        CreateNew = 2,
    }

    /// <summary>
    /// Matches the Win32 EnumDisplayMonitors callback signature; returning true continues the
    /// enumeration.
    /// </summary>
    private delegate bool MonitorEnumProc(nint hMonitor, nint hdcMonitor, nint lprcMonitor, nint dwData);

    /// <summary>
    /// Sequential layout mirrors MONITORINFOEX, and cbSize must hold the struct's size before a
    /// native call fills it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MonitorInfoEx
    {
        public int cbSize;
        public NativeRect rcMonitor;
        public NativeRect rcWork;
        public int dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szDevice;
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    internal enum TaskbarProgressOverlayKind
    {
        None = 0,
        Paused = 1,
        Overtime = 2,
    }
}
