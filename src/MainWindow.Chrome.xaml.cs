/*
 * The main window's own settings and frame: preferences kept across runs,
 * the screens (for placement, full screen and the overlay), the recent-files and overlay menus,
 * the presentation chrome that fades out while the timer runs and the mouse is away, the reaction
 * to view-model changes, the menu and caption handlers that open dialogs or close the window, and
 * the members the Stream Deck adapter calls.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Timerinator.LocalApi;
using Timerinator.Services;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;
using Timerinator.Views;

namespace Timerinator;

public partial class MainWindow
{
    /// <summary>
    /// Runs inside the constructor before the PowerPoint service and the timers exist, so it only
    /// sets fields, the timer display's timeline options and the menus' checks.
    /// </summary>
    private void LoadAppPreferences()
    {
        var preferences = AppPreferenceService.Load();
        _showSpeakerOverlay = preferences.ShowSpeakerOverlay;
        _showTimerOverlay = preferences.ShowTimerOverlay;
        _sessionTimelineLayout = preferences.SessionTimelineLayout;
        _showTimelineSpeakerIndicators = preferences.ShowTimelineSpeakerIndicators;
        _showTimelineCalloutIndicators = preferences.ShowTimelineCalloutIndicators;
        _showTimelineBreakIndicators = preferences.ShowTimelineBreakIndicators;
        _alwaysOpenLastTimerOnLaunch = preferences.AlwaysOpenLastTimerOnLaunch;
        _hidePersonalMessagingAppsOnTimerStart = preferences.HidePersonalMessagingAppsOnTimerStart;
        _selectedOverlayScreenDeviceName = preferences.SelectedOverlayScreenDeviceName;
        _overlaySize = preferences.OverlaySize;
        _hapticFeedback.IsEnabled = preferences.EnableHapticFeedback;

        TimerDisplay.SessionTimelineLayout = _sessionTimelineLayout;
        TimerDisplay.ShowTimelineSpeakerIndicators = _showTimelineSpeakerIndicators;
        TimerDisplay.ShowTimelineCalloutIndicators = _showTimelineCalloutIndicators;
        TimerDisplay.ShowTimelineBreakIndicators = _showTimelineBreakIndicators;
        UpdateOverlayMenuChecks();
    }

    /// <summary>
    /// Keeps what the window does not own (the Stream Deck port).
    /// </summary>
    private void SaveAppPreferences()
    {
        AppPreferenceService.Save(AppPreferenceService.Load() with
        {
            ShowSpeakerOverlay = _showSpeakerOverlay,
            ShowTimerOverlay = _showTimerOverlay,
            SessionTimelineLayout = _sessionTimelineLayout,
            ShowTimelineSpeakerIndicators = _showTimelineSpeakerIndicators,
            ShowTimelineCalloutIndicators = _showTimelineCalloutIndicators,
            ShowTimelineBreakIndicators = _showTimelineBreakIndicators,
            AlwaysOpenLastTimerOnLaunch = _alwaysOpenLastTimerOnLaunch,
            HidePersonalMessagingAppsOnTimerStart = _hidePersonalMessagingAppsOnTimerStart,
            SelectedOverlayScreenDeviceName = _selectedOverlayScreenDeviceName,
            OverlaySize = _overlaySize,
            EnableHapticFeedback = _hapticFeedback.IsEnabled,
        });
    }

    private void OpenSettingsDialog()
    {
        var settings = new SettingsDialogViewModel
        {
            EnableHapticFeedback = _hapticFeedback.IsEnabled,
            HidePersonalMessagingAppsOnTimerStart = _hidePersonalMessagingAppsOnTimerStart
        };
        if (new SettingsDialog(settings) { Owner = this }.ShowDialog() != true)
            return;

        _hapticFeedback.IsEnabled = settings.EnableHapticFeedback;
        _hidePersonalMessagingAppsOnTimerStart = settings.HidePersonalMessagingAppsOnTimerStart;
        SaveAppPreferences();
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettingsDialog();

    private void About_Click(object sender, RoutedEventArgs e) => new AboutDialog { Owner = this }.ShowDialog();

    private void Feedback_Click(object sender, RoutedEventArgs e) => new FeedbackDialog { Owner = this }.ShowDialog();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ── Screens ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Every display with its full and working area, converted from device pixels to this
    /// window's device-independent units.
    /// </summary>
    private List<OverlayScreenInfo> GetDisplayScreens()
    {
        var screens = new List<OverlayScreenInfo>();
        var dpi = VisualTreeHelper.GetDpi(this);
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            var info = new MonitorInfoEx { cbSize = Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfo(monitor, ref info))
            {
                screens.Add(new OverlayScreenInfo(
                    info.szDevice,
                    ToDeviceIndependentRect(info.rcMonitor, dpi),
                    ToDeviceIndependentRect(info.rcWork, dpi),
                    (info.dwFlags & MONITORINFOF_PRIMARY) != 0));
            }
            return true;
        }, IntPtr.Zero);
        return screens;
    }

    private static Rect ToDeviceIndependentRect(NativeRect rect, DpiScale dpi)
        => new(rect.Left / dpi.DpiScaleX, rect.Top / dpi.DpiScaleY, (rect.Right - rect.Left) / dpi.DpiScaleX, (rect.Bottom - rect.Top) / dpi.DpiScaleY);

    /// <summary>
    /// The full bounds of the display that holds the window's centre.
    /// </summary>
    private Rect GetCurrentMonitorBounds()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var handle = new WindowInteropHelper(this).Handle;
        var center = handle != IntPtr.Zero && GetWindowRect(handle, out var windowRect)
            ? new Point((windowRect.Left + windowRect.Right) / 2.0 / dpi.DpiScaleX, (windowRect.Top + windowRect.Bottom) / 2.0 / dpi.DpiScaleY)
            : new Point(Left + ActualWidth / 2, Top + ActualHeight / 2);
        var screens = GetDisplayScreens();
        var screen = screens.FirstOrDefault(s => s.Bounds.Contains(center))
            ?? screens.FirstOrDefault(s => s.IsPrimary)
            ?? screens.FirstOrDefault();
        return screen?.Bounds ?? new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight);
    }

    /// <summary>
    /// Keeps a saved placement that still overlaps a display's working area, moved and shrunk
    /// into it; one on a display that is gone goes to the primary display.
    /// </summary>
    private Rect EnsureWindowPlacementInView(Rect bounds)
    {
        var screens = GetDisplayScreens();
        var screen = screens.FirstOrDefault(s => s.WorkingArea.IntersectsWith(bounds))
            ?? screens.FirstOrDefault(s => s.IsPrimary)
            ?? screens.FirstOrDefault();
        if (screen == null)
            return bounds;

        var area = screen.WorkingArea;
        var width = Math.Min(bounds.Width, area.Width);
        var height = Math.Min(bounds.Height, area.Height);
        var left = Math.Clamp(bounds.Left, area.Left, area.Right - width);
        var top = Math.Clamp(bounds.Top, area.Top, area.Bottom - height);
        return new Rect(left, top, width, height);
    }

    // ── Menus ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Rebuilt whenever the submenu opens, so it lists what was opened or saved since.
    /// </summary>
    private void UpdateRecentFilesMenu()
    {
        MenuRecentFiles.Items.Clear();
        var entries = RecentFileService.GetRecentEntries();
        for (var index = 0; index < entries.Count; index++)
        {
            var entry = entries[index];
            var item = new MenuItem
            {
                Header = $"_{index + 1} {TryGetFileName(entry.Path)} ({entry.DisplayKind})",
                ToolTip = entry.Path
            };
            item.Click += async (_, _) =>
            {
                if (!File.Exists(entry.Path))
                {
                    RecentFileService.RemoveRecentEntry(entry);
                    ThemedConfirmationDialog.ShowMessage(this, "Open recent", $"{entry.Path}\n\nThis file no longer exists and was removed from the list.", "OK");
                    return;
                }
                await LoadPresentationFromPathWithStartupStatusAsync(entry.Path, askToDiscardChanges: true, treatStartupTimerAsNewTimer: true, showSucceededStatus: true);
            };
            MenuRecentFiles.Items.Add(item);
        }

        if (entries.Count == 0)
            MenuRecentFiles.Items.Add(new MenuItem { Header = "(none)", IsEnabled = false });
    }

    private void RecentFilesMenu_SubmenuOpened(object sender, RoutedEventArgs e) => UpdateRecentFilesMenu();

    /// <summary>
    /// "Automatic" (the first screen that is not the primary one) plus one item per display.
    /// </summary>
    private void RebuildOverlayScreenMenu()
    {
        _overlayScreens = GetDisplayScreens();
        MenuOverlayScreen.Items.Clear();
        MenuOverlayScreen.Items.Add(CreateOverlayScreenItem("Automatic", ""));
        for (var index = 0; index < _overlayScreens.Count; index++)
        {
            var screen = _overlayScreens[index];
            var header = $"Display {index + 1} ({screen.Bounds.Width:0}×{screen.Bounds.Height:0}){(screen.IsPrimary ? ", primary" : "")}";
            MenuOverlayScreen.Items.Add(CreateOverlayScreenItem(header, screen.DeviceName));
        }
    }

    private MenuItem CreateOverlayScreenItem(string header, string deviceName)
    {
        var item = new MenuItem
        {
            Header = header,
            Tag = deviceName,
            IsCheckable = true,
            IsChecked = string.Equals(_selectedOverlayScreenDeviceName, deviceName, StringComparison.Ordinal)
        };
        item.Click += (_, _) =>
        {
            _selectedOverlayScreenDeviceName = deviceName;
            foreach (var screenItem in MenuOverlayScreen.Items.OfType<MenuItem>())
                screenItem.IsChecked = Equals(screenItem.Tag, deviceName);
            UpdatePresentationOverlay();
        };
        return item;
    }

    private void OverlayScreenMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, MenuOverlayScreen))
            RebuildOverlayScreenMenu();
    }

    private void UpdateOverlayMenuChecks()
    {
        MenuSpeakerOverlay.IsChecked = _showSpeakerOverlay;
        MenuTimerOverlay.IsChecked = _showTimerOverlay;
        MenuOverlaySizeSmall.IsChecked = _overlaySize is not (OverlaySizeMedium or OverlaySizeLarge);
        MenuOverlaySizeMedium.IsChecked = _overlaySize == OverlaySizeMedium;
        MenuOverlaySizeLarge.IsChecked = _overlaySize == OverlaySizeLarge;
    }

    private void OverlayOption_Click(object sender, RoutedEventArgs e)
    {
        _showSpeakerOverlay = MenuSpeakerOverlay.IsChecked;
        _showTimerOverlay = MenuTimerOverlay.IsChecked;
        UpdatePresentationOverlay();
    }

    private void OverlaySize_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string size })
            _overlaySize = size;
        UpdateOverlayMenuChecks();
        UpdatePresentationOverlay();
    }

    // ── Presentation chrome auto-hide ───────────────────────────────────────

    /// <summary>
    /// The title bar and toolbars fade out while the timer runs and the mouse is away from the
    /// window, so only the timer shows; they come back as soon as the mouse returns.
    /// </summary>
    private bool ShouldHidePresentationChrome() => _vm.State == TimerState.Running && !IsMouseOver;

    /// <summary>
    /// Hiding waits for the delay timer (which checks again when it fires); showing is immediate.
    /// </summary>
    private void UpdatePresentationChromeAutoHide()
    {
        _presentationChromeHideDelayTimer.Stop();
        if (ShouldHidePresentationChrome())
            _presentationChromeHideDelayTimer.Start();
        else
            IsPresentationChromeHidden = false;
    }

    /// <summary>
    /// Full screen keeps NoResize; otherwise the edges resize only while the chrome shows.
    /// </summary>
    private void UpdateResizeModeForPresentationChrome()
    {
        if (_isFullScreen)
            return;
        ResizeMode = IsPresentationChromeHidden ? ResizeMode.NoResize : ResizeMode.CanResize;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property != IsPresentationChromeHiddenProperty)
            return;

        var fade = IsPresentationChromeHidden ? _fadeOut : _fadeIn;
        foreach (UIElement chrome in new UIElement[] { TitleBarBorder, MenuBar, CaptionButtonsPanel, CommandStrip })
            chrome.BeginAnimation(OpacityProperty, fade);
        UpdateResizeModeForPresentationChrome();
    }

    private void Window_MouseEnterOrLeave(object sender, MouseEventArgs e)
    {
        TimerDisplay.IsWindowMouseOver = IsMouseOver;
        UpdatePresentationChromeAutoHide();
    }

    // ── View-model changes ──────────────────────────────────────────────────

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (ShouldUpdateTaskbarProgress(e.PropertyName))
            UpdateTaskbarProgress();

        switch (e.PropertyName)
        {
            case nameof(MainViewModel.State):
                if (ShouldHidePersonalMessagingAppsOnTimerStart(_hidePersonalMessagingAppsOnTimerStart, _lastObservedTimerState, _vm.State, _vm.IsConnectedAsClient))
                    PersonalMessagingApplicationHider.HideKnownApplications();
                _lastObservedTimerState = _vm.State;
                UpdatePresentationChromeAutoHide();
                UpdateTimerElapsedFeedback();
                // A scheduled start opens the timer's deck on the editor's start slide.
                if (_vm.State == TimerState.Running
                    && _vm.ConsumePendingDelayedStartSlideIndex() is int startSlideIndex
                    && !string.IsNullOrWhiteSpace(_vm.PowerPointPath))
                {
                    EnsurePowerPointIsRunningForTimer();
                    _pptService.TryGoToSlide(startSlideIndex, _vm.PowerPointPath);
                }
                break;
            case nameof(MainViewModel.CurrentBreakIndex):
                HandleBreakSlideNavigation();
                break;
            case nameof(MainViewModel.IsDirty):
                UpdateTitleBar();
                break;
            case nameof(MainViewModel.IsConnectedAsClient):
                UpdatePowerPointSyncTimer();
                break;
            case nameof(MainViewModel.ShouldPlayCurrentSpeakerTimeAlert):
                UpdateCurrentSpeakerTimeChime();
                break;
            case nameof(MainViewModel.IsCurrentSlideOvertime):
            case nameof(MainViewModel.IsCurrentSectionOvertime):
                UpdateTimerElapsedFeedback();
                break;
        }
    }

    // ── Stream Deck ─────────────────────────────────────────────────────────

    internal IStreamDeckCommandService CreateStreamDeckCommandService()
        => new StreamDeckCommandService(new MainWindowStreamDeckControlAdapter(this), new WpfStreamDeckUiDispatcher(Dispatcher));

    internal TimerinatorStatusDto GetStreamDeckStatus() => StreamDeckStatusMapper.FromViewModel(_vm);

    internal bool CanStreamDeckToggleStartPause => _vm.PlayPauseCommand.CanExecute(null);

    internal bool CanStreamDeckNavigateNext => _vm.CanNavigateNext;

    internal bool CanStreamDeckNavigatePrevious => _vm.CanNavigatePrevious;

    /// <summary>
    /// The same conditions under which the window's signal buttons send anything.
    /// </summary>
    internal bool CanStreamDeckSendLiveSignal(LiveSignalKind signal)
    {
        if (_connectClient == null && _sharingService == null)
            return false;
        return StreamDeckLiveSignalMapper.ToClientSignalType(signal) != ClientSignalType.StageHook
            || (_sharingService != null && _vm.IsPrimaryPresenterSignalAvailable);
    }

    internal void ToggleStreamDeckStartPause() => _vm.PlayPauseCommand.Execute(null);

    internal void StreamDeckNextSlide() => NavigateTimeline(1);

    internal void StreamDeckPreviousSlide() => NavigateTimeline(-1);

    /// <summary>
    /// Presses the matching signal button: sends the signal, or withdraws it when it is the one
    /// already active.
    /// </summary>
    internal void SendStreamDeckLiveSignal(LiveSignalKind signal)
    {
        var signalType = StreamDeckLiveSignalMapper.ToClientSignalType(signal);
        ToggleClientSignal(GetSignalButton(signalType), signalType);
    }

    /// <summary>
    /// Keyboard focus goes back to the timer, so the window's keys work again after a command.
    /// </summary>
    internal void ReturnFocusAfterStreamDeckCommand()
    {
        if (IsActive)
            TimerDisplay.Focus();
    }
}
