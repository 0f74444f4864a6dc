/*
 * Hosts the main countdown window. The constructor builds the view model, wires its ticks, the
 * slide-show service events and three dispatcher timers, then brings menus, title bar and chrome
 * in line with the loaded preferences. Because the window has no native frame, it supplies its own
 * dragging, double-click maximizing and edge resizing. Edge resizing hooks the window procedure
 * and answers WM_NCHITTEST with border codes worked out from the cursor position and system frame
 * metrics. Full-screen mode lives in _isFullScreen, which several handlers check first. Width
 * changes move the top-level menus between the menu bar and a single compact root menu.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Timerinator.Controls;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;
using Timerinator.Services.Sync;
using Timerinator.Models;
using Timerinator.ViewModels;
using Timerinator.Views;

namespace Timerinator;

public partial class MainWindow : Window
{
    /// <summary>
    /// Overlay size choices kept as plain strings; _overlaySize starts at the small one.
    /// </summary>
    private const string OverlaySizeSmall = "Small";
    private const string OverlaySizeMedium = "Medium";
    private const string OverlaySizeLarge = "Large";
    private const string CurrentSpeakerTimeChimeAssetPath = @"Assets\Audio\current-speaker-overtime-chime.wav";
    /// <summary>
    /// Height in device-independent pixels that the title bar row gets outside full-screen;
    /// full-screen collapses the row to 0.
    /// </summary>
    private const double TitleBarHeight = 44;
    /// <summary>
    /// Windows narrower than this width get the folded menu; exactly 640 keeps the full menu bar.
    /// </summary>
    private const double CompactMenuWidthThreshold = 640;
    private const string HelpArticleBaseUrl = "https://product-site.example";
    #region Top-bar / command strip auto-hide

    /// <summary>
    /// Dependency property with a private setter, so only this class decides when the presentation
    /// chrome hides; the hide-delay timer tick sets it.
    /// </summary>
    public bool IsPresentationChromeHidden
    {
        get => (bool)GetValue(IsPresentationChromeHiddenProperty);
        private set => SetValue(IsPresentationChromeHiddenProperty, value);
    }

    /// <summary>
    /// Win32 hit-test codes returned from WM_NCHITTEST tell the system which resize edge or corner
    /// the cursor is over; HTCLIENT means ordinary client area.
    /// </summary>
    private const int WM_NCHITTEST = 0x0084;
    private const int HTCLIENT = 1;
    private const int HTLEFT = 10;
    private const int HTRIGHT = 11;
    private const int HTTOP = 12;
    private const int HTTOPLEFT = 13;
    private const int HTTOPRIGHT = 14;
    private const int HTBOTTOM = 15;
    private const int HTBOTTOMLEFT = 16;
    private const int HTBOTTOMRIGHT = 17;
    /// <summary>
    /// System metric indexes used to size the invisible resize band along each edge.
    /// </summary>
    private const int SM_CXSIZEFRAME = 32;
    private const int SM_CYSIZEFRAME = 33;
    private const int SM_CXPADDEDBORDER = 92;

    #endregion
    private readonly MainViewModel _vm;
    private readonly PowerPointService _pptService;
    private readonly ActivationService _activationService = new();
    /// <summary>
    /// Signatures start empty so the first structure or notes snapshot counts as a change.
    /// </summary>
    private string _lastPowerPointStructureSignature = "";
    private string _lastPowerPointNotesSignature = "";
    private string _acknowledgedPowerPointChangeSignature = "";
    /// <summary>
    /// Starts at -1, below any valid index, meaning no break has been observed yet.
    /// </summary>
    private int _lastObservedBreakIndex = -1;
    private readonly DispatcherTimer _powerPointSyncTimer;
    private readonly DispatcherTimer _presentationChromeHideDelayTimer;
    private bool _pptTracking;
    private bool _powerPointSyncInProgress;
    private int _powerPointAssociationVersion;
    private DocumentSource? _currentDocumentSource;
    private bool _showSpeakerOverlay;
    private bool _showTimerOverlay;
    private SessionTimelineLayoutMode _sessionTimelineLayout;
    private bool _showTimelineSpeakerIndicators = true;
    private bool _showTimelineCalloutIndicators = true;
    private bool _showTimelineBreakIndicators = true;
    private bool _alwaysOpenLastTimerOnLaunch = true;
    private bool _hidePersonalMessagingAppsOnTimerStart;
    private string _selectedOverlayScreenDeviceName = "";
    private string _overlaySize = OverlaySizeSmall;
    private PresentationOverlayWindow? _presentationOverlayWindow;
    private DateTime _suppressSharedStatusUntil = DateTime.MinValue;
    private DateTime _pendingInactivePptStatusSince = DateTime.MinValue;
    private TimerState _lastObservedTimerState;
    private string _lastBroadcastStatusDiagnosticsSignature = "";
    private string _lastRemoteStatusDiagnosticsSignature = "";
    private string _lastPptStatusDiagnosticsSignature = "";

    /// <summary>
    /// Fade to full opacity over 180 ms; fading out to 0 takes longer, at 400 ms.
    /// </summary>
    private readonly DoubleAnimation _fadeIn = new(1, TimeSpan.FromMilliseconds(180));
    private readonly DoubleAnimation _fadeOut = new(0, TimeSpan.FromMilliseconds(400));

    // ── Full-screen state ───────────────────────────────────────────────────
    private bool _isFullScreen;
    /// <summary>
    /// Placement saved on entering full-screen. For a maximized window this is RestoreBounds, so
    /// leaving full-screen can rebuild both the normal rect and the maximized state.
    /// </summary>
    private Rect _preFullScreenBounds;
    private WindowState _preFullScreenState;

    // ── PowerPoint presentation navigation state ────────────────────────────
    private int _pendingAppInitiatedPowerPointChangeNotificationsToSuppress;
    private DateTime _lastLocalPowerPointNavigationRequestAt = DateTime.MinValue;
    private int _lastLocalPowerPointNavigationDirection;
    private int _lastLocalPowerPointNavigationSlide;
    private int _lastLocalPowerPointNavigationAnimationStep;
    private DateTime _suppressAppInitiatedPowerPointChangeNotificationUntil = DateTime.MinValue;
    /// <summary>
    /// Count loaded into the pending-suppression counter above, so that many change notifications
    /// after an app-initiated navigation can be absorbed.
    /// </summary>
    private const int AppInitiatedPowerPointChangeNotificationsToSuppress = 4;
    private int _slideNavigationFeedbackSequence;
    private int _slideNavigationFeedbackDirection;

    // ── Current-speaker overtime chime state ─────────────────────────────────
    private bool _isCompactMenuLayout;
    private readonly DispatcherTimer _currentSpeakerTimeChimeTimer;
    /// <summary>
    /// Keyed with ordinal comparison, so keys that differ only in case or culture rules are tracked
    /// separately.
    /// </summary>
    private readonly Dictionary<string, DateTime> _currentSpeakerTimeChimeLastPlayedUtc =
        new(StringComparer.Ordinal);
    private readonly HapticFeedbackCoordinator _hapticFeedback;

    // ── Startup timer loading state ──────────────────────────────────────────
    private Task _startupTimerLoadTask = Task.CompletedTask;
    /// <summary>
    /// Nesting depth rather than a flag, so overlapping loads can each add and remove one level.
    /// </summary>
    private int _timerLoadPendingDepth;

    // ── Custom resize (window has no native frame) ──────────────────────────
    private HwndSource? _resizeHwndSource;

    // ── Sharing / connected-client services ─────────────────────────────────
    private SharingService? _sharingService;
    private ConnectClientService? _connectClient;

    /// <summary>
    /// Bit in the dwFlags returned by GetMonitorInfo that marks the primary display.
    /// </summary>
    private const int MONITORINFOF_PRIMARY = 1;

    /// <summary>
    /// EnumDisplayMonitors calls the callback once per monitor that intersects the clip area; here
    /// a null clip covers the whole desktop.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MonitorInfoEx lpmi);

    /// <summary>
    /// Returns the window rectangle in screen coordinates, the same space as the WM_NCHITTEST
    /// cursor position.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out NativeRect lpRect);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Order matters here. Preferences load before any handler is attached or UI state is
    /// refreshed, so the Update* calls at the end build menus, title bar, chrome and taskbar
    /// progress from the loaded settings.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;
        _hapticFeedback = new HapticFeedbackCoordinator(SendPresenterPlusHapticFeedback);

        LoadAppPreferences();

        TimerDisplay.ViewModel = _vm;
        // Three separate Tick handlers run in subscription order each tick: share broadcast,
        // overlay refresh, then taskbar progress.
        _vm.Tick += (_, _) => BroadcastStatusIfSharing();
        _vm.Tick += (_, _) => UpdatePresentationOverlay();
        _vm.Tick += (_, _) => UpdateTaskbarProgress();
        TimerDisplay.SignalDismissRequested += OnSignalOverlayDismissRequested;
        TimerDisplay.EditTimerRequested += OnEditTimerRequested;
        TimerDisplay.NewTimerRequested += OnNewTimerRequested;
        TimerDisplay.OpenTimerRequested += OnOpenTimerRequested;
        TimerDisplay.SlideNavigationRequested += OnSlideNavigationRequested;

        // ── PowerPoint service wiring ──────────────────────────────────────
        _pptService = new PowerPointService();
        _pptService.SlideStatusChanged += OnPptSlideStatusChanged;
        _pptService.SlideShowNavigationObserved += OnPptSlideShowNavigationObserved;
        _pptService.PresentationStructureChanged += OnPptStructureChanged;
        _pptService.NotesChanged += OnPptNotesChanged;

        // Polls the slide source every 2 seconds; the async handler awaits each sync with
        // initialLoad false.
        _powerPointSyncTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2),
        };
        _powerPointSyncTimer.Tick += async (_, _) => await SyncPowerPointTimerFromSourceAsync(initialLoad: false);

        _presentationChromeHideDelayTimer = new DispatcherTimer { Interval = PresentationChromeHideDelay };
        // One-shot delay: the tick stops its own timer first, then re-evaluates
        // ShouldHidePresentationChrome at that moment instead of using a value captured when the
        // delay began.
        _presentationChromeHideDelayTimer.Tick += (_, _) =>
        {
            _presentationChromeHideDelayTimer.Stop();
            IsPresentationChromeHidden = ShouldHidePresentationChrome();
        };

        // Fires every second to re-evaluate the current-speaker overtime chime.
        _currentSpeakerTimeChimeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _currentSpeakerTimeChimeTimer.Tick += (_, _) => UpdateCurrentSpeakerTimeChime();

        _vm.PropertyChanged += OnVmPropertyChanged;

        // Section navigation from timeline clicks
        _vm.SectionSelected += OnSectionSelected;
        _vm.BreakDelayedStartRequested += OnBreakDelayedStartRequested;
        _vm.PresentationSessionCompleted += OnPresentationSessionCompleted;

        UpdateRecentFilesMenu();
        RebuildOverlayScreenMenu();
        UpdateTitleBar();
        UpdateFullScreenChrome();
        UpdateMenuLayoutForWidth();
        UpdateResizeModeForPresentationChrome();
        UpdatePresentationChromeAutoHide();
        UpdateTaskbarProgress();
    }


    // ── Custom title/menu bar chrome ────────────────────────────────────────

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // No dragging or maximize toggling while in full-screen.
        if (_isFullScreen) return;
        // Don't start drag/maximize if the click originated on a menu or button
        if (e.OriginalSource is Button or System.Windows.Controls.Primitives.ToggleButton) return;
        // Walks up from the clicked element, so a click on text inside a menu item also counts as
        // a menu click.
        if (e.OriginalSource is DependencyObject originDep && IsWithinMenu(originDep)) return;

        // A double-click toggles maximize the way a native caption does; a single press starts a
        // drag.
        if (e.ClickCount == 2)
        {
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
        else
        {
            // Any exception from DragMove is swallowed, so a failed drag leaves the window where
            // it is.
            try { DragMove(); } catch { }
        }
    }

    /// <summary>
    /// Returns true if any ancestor is a menu or menu item. Visual parents are used where possible;
    /// content elements such as text runs are not visuals and have only logical parents, and
    /// VisualTreeHelper.GetParent accepts only visuals.
    /// </summary>
    private static bool IsWithinMenu(DependencyObject source)
    {
        DependencyObject? d = source;
        while (d is not null)
        {
            if (d is System.Windows.Controls.Primitives.MenuBase or System.Windows.Controls.MenuItem)
                return true;
            d = d is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(d)
                : System.Windows.LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    // ── Custom window resizing (the window uses WindowStyle="None") ────────
    // With the native chrome removed there are no resize borders, so we hit-test
    // the client-area edges ourselves.

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook must be added here because the window handle only exists once the source is
        // initialized.
        _resizeHwndSource = PresentationSource.FromVisual(this) as HwndSource;
        _resizeHwndSource?.AddHook(WindowMessageHook);
    }

    private IntPtr WindowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Returning zero without setting handled leaves every other message, and every hit test
        // while resizing is not allowed, to normal processing.
        if (msg != WM_NCHITTEST || !CanResizeFromWindowEdge())
            return IntPtr.Zero;

        int hit = HitTestResizeBorder(hwnd, lParam);
        // Client-area hits also pass through, so the title bar, menus and content keep their
        // normal behavior.
        if (hit == HTCLIENT)
            return IntPtr.Zero;

        handled = true;
        return new IntPtr(hit);
    }

    /// <summary>
    /// Edge resizing is offered only in the normal state with a resizable ResizeMode. Full-screen
    /// and maximized windows therefore never show resize cursors.
    /// </summary>
    private bool CanResizeFromWindowEdge()
        => !_isFullScreen
           && WindowState == WindowState.Normal
           && (ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip);

    /// <summary>
    /// The edge band is the system size-frame width plus padded border, never under 8 pixels.
    /// Example: bounds Left 100, Top 50, band 8, cursor (103, 55) makes onLeft and onTop true, so
    /// the first arm returns HTTOPLEFT. Corners are listed before single edges so they win when two
    /// flags are set. If GetWindowRect fails, the point is treated as client area.
    /// </summary>
    private static int HitTestResizeBorder(IntPtr hwnd, IntPtr lParam)
    {
        if (!GetWindowRect(hwnd, out var bounds))
            return HTCLIENT;

        int x = GetSignedLowWord(lParam);
        int y = GetSignedHighWord(lParam);
        // The Y band also adds SM_CXPADDEDBORDER, the padded-border metric.
        int xFrame = Math.Max(8, GetSystemMetrics(SM_CXSIZEFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER));
        int yFrame = Math.Max(8, GetSystemMetrics(SM_CYSIZEFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER));

        bool onLeft = x >= bounds.Left && x < bounds.Left + xFrame;
        bool onRight = x < bounds.Right && x >= bounds.Right - xFrame;
        bool onTop = y >= bounds.Top && y < bounds.Top + yFrame;
        bool onBottom = y < bounds.Bottom && y >= bounds.Bottom - yFrame;

        return (onLeft, onRight, onTop, onBottom) switch
        {
            (true, _, true, _) => HTTOPLEFT,
            (_, true, true, _) => HTTOPRIGHT,
            (true, _, _, true) => HTBOTTOMLEFT,
            (_, true, _, true) => HTBOTTOMRIGHT,
            (true, _, _, _) => HTLEFT,
            (_, true, _, _) => HTRIGHT,
            (_, _, true, _) => HTTOP,
            (_, _, _, true) => HTBOTTOM,
            _ => HTCLIENT,
        };
    }

    /// <summary>
    /// The cursor x sits in the low 16 bits of lParam as a signed value; the short cast keeps
    /// negative coordinates on monitors left of the primary, so 0xFFF6 becomes -10 instead of
    /// 65526.
    /// </summary>
    private static int GetSignedLowWord(IntPtr value)
        => unchecked((short)((long)value & 0xFFFF));

    /// <summary>
    /// Same for y, taken from bits 16–31; monitors above the primary give negative values.
    /// </summary>
    private static int GetSignedHighWord(IntPtr value)
        => unchecked((short)(((long)value >> 16) & 0xFFFF));

    private void Minimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// In full-screen this button leaves full-screen instead of toggling maximize.
    /// </summary>
    private void MaximizeRestore_Click(object sender, RoutedEventArgs e)
    {
        if (_isFullScreen)
        {
            ExitFullScreen();
            return;
        }

        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void Window_StateChanged(object sender, EventArgs e)
    {
        // While in full-screen the caption buttons are hidden; leave them alone.
        if (_isFullScreen) return;

        bool maximized = WindowState == WindowState.Maximized;
        BtnMaximizeRestore.Content = maximized ? "\uE923" : "\uE922"; // Restore / Maximize
        BtnMaximizeRestore.ToolTip = maximized ? "Restore Down" : "Maximize";
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateMenuLayoutForWidth();
    }

    /// <summary>
    /// Example: 639 gives compact and 640 does not. NaN or a non-positive width, as before layout,
    /// never selects compact.
    /// </summary>
    internal static bool ShouldUseCompactMenuLayout(double windowWidth)
        => !double.IsNaN(windowWidth)
           && windowWidth > 0
           && windowWidth < CompactMenuWidthThreshold;

    private void UpdateMenuLayoutForWidth()
    {
        // ActualWidth is 0 until the first layout pass, so the declared Width is used then; if
        // Width is NaN as well, the full menu bar is kept.
        bool useCompact = ShouldUseCompactMenuLayout(ActualWidth > 0 ? ActualWidth : Width);
        // Returns early when the layout is unchanged, so the menus move only when the width
        // crosses the threshold.
        if (useCompact == _isCompactMenuLayout)
            return;

        _isCompactMenuLayout = useCompact;
        // The compact submenu is closed before its items move, so it never stays open with its
        // items in the other container.
        CompactMenuRoot.IsSubmenuOpen = false;

        if (useCompact)
        {
            MoveTopLevelMenuItems(MenuBar, CompactMenuRoot);
            CompactMenuRoot.Visibility = Visibility.Visible;
            // The left title margin shrinks from 244 to 104 because the compact root takes less
            // room than the full menu set; the right margin of 158 stays in both layouts.
            TitleText.Margin = new Thickness(104, 0, 158, 0);
        }
        else
        {
            MoveTopLevelMenuItems(CompactMenuRoot, MenuBar);
            CompactMenuRoot.Visibility = Visibility.Collapsed;
            TitleText.Margin = new Thickness(244, 0, 158, 0);
        }
    }

    /// <summary>
    /// Each item is removed from source before it is added to target, because a WPF element can
    /// belong to only one items control. Moving into MenuBar inserts right after CompactMenuRoot
    /// and increments the index, so File, Edit, View, Help keep their order. Example: with MenuBar
    /// holding only CompactMenuRoot at index 0, they land at 1, 2, 3, 4. Items already in target
    /// are skipped.
    /// </summary>
    private void MoveTopLevelMenuItems(ItemsControl source, ItemsControl target)
    {
        MenuItem[] menuItems = [MenuFile, MenuEdit, MenuView, MenuHelp];
        int insertionIndex = target == MenuBar && MenuBar.Items.Contains(CompactMenuRoot)
            ? MenuBar.Items.IndexOf(CompactMenuRoot) + 1
            : target.Items.Count;

        foreach (MenuItem menuItem in menuItems)
        {
            if (source.Items.Contains(menuItem))
                source.Items.Remove(menuItem);

            if (target.Items.Contains(menuItem))
                continue;

            if (target == MenuBar)
                target.Items.Insert(insertionIndex++, menuItem);
            else
                target.Items.Add(menuItem);
        }
    }

    /// <summary>
    /// Checks run in a fixed order and each match returns. The Ctrl shortcuts give way to a focused
    /// text input and leave the key unhandled, so the control still receives it; F11 and Escape act
    /// whatever has focus.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (IsDelayedStartShortcut(e.Key, Keyboard.Modifiers))
        {
            if (IsTextInputElement(Keyboard.FocusedElement))
            {
                return;
            }

            if (_vm.DelayedStartCommand.CanExecute(null))
            {
                _vm.DelayedStartCommand.Execute(null);
            }

            e.Handled = true;
            return;
        }

        if (IsSharingShortcut(e.Key, Keyboard.Modifiers))
        {
            if (IsTextInputElement(Keyboard.FocusedElement))
            {
                return;
            }

            Share_Click(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }

        if (IsSettingsShortcut(e.Key, Keyboard.Modifiers))
        {
            if (IsTextInputElement(Keyboard.FocusedElement))
            {
                return;
            }

            OpenSettingsDialog();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F11)
        {
            ToggleFullScreen();
            e.Handled = true;
            return;
        }

        // Escape is consumed only in full-screen; otherwise it falls through to the later checks.
        if (e.Key == Key.Escape && _isFullScreen)
        {
            ExitFullScreen();
            e.Handled = true;
            return;
        }

        // Left/Right arrow → manual timeline slide navigation (when not editing text)
        if (_vm.State is not (TimerState.Stopped or TimerState.Paused))
        {
            return;
        }

        // This focus test uses its own list, adding MenuItem so arrow keys still move through open
        // menus.
        if (Keyboard.FocusedElement is TextBox or ComboBox or MenuItem)
        {
            return;
        }

        int navigationDirection = GetPresentationNavigationDirection(e.Key);
        if (navigationDirection != 0)
        {
            NavigateTimeline(navigationDirection);
            e.Handled = true;
        }
    }


    /// <summary>
    /// Down and PageDown go forward and Up and PageUp go back, alongside the arrows; any other key
    /// returns 0, meaning no navigation.
    /// </summary>
    internal static int GetPresentationNavigationDirection(Key key)
        => key switch
        {
            Key.Right or Key.Down or Key.PageDown => 1,
            Key.Left or Key.Up or Key.PageUp => -1,
            _ => 0,
        };

    /// <summary>
    /// The modifier test is exact equality, so Ctrl+Shift+H does not match.
    /// </summary>
    internal static bool IsSharingShortcut(Key key, ModifierKeys modifiers)
        => key == Key.H && modifiers == ModifierKeys.Control;

    internal static bool IsDelayedStartShortcut(Key key, ModifierKeys modifiers)
        => key == Key.Space && modifiers == ModifierKeys.Control;

    internal static bool IsSettingsShortcut(Key key, ModifierKeys modifiers)
        => key == Key.OemComma && modifiers == ModifierKeys.Control;

    /// <summary>
    /// True only on a transition into Running from NotStarted or Stopped (a scheduled start keeps
    /// NotStarted until it fires). Example: Paused to Running gives false, so resuming does not
    /// trigger it; a connected client never triggers it either.
    /// </summary>
    internal static bool ShouldHidePersonalMessagingAppsOnTimerStart(
        bool isEnabled,
        TimerState previousState,
        TimerState currentState,
        bool isConnectedAsClient)
    {
        return isEnabled
            && !isConnectedAsClient
            && currentState == TimerState.Running
            && previousState is TimerState.NotStarted or TimerState.Stopped;
    }

    /// <summary>
    /// TextBoxBase covers TextBox and RichTextBox alike; PasswordBox does not derive from it, so it
    /// is listed separately.
    /// </summary>
    private static bool IsTextInputElement(object? focusedElement)
    {
        return focusedElement is System.Windows.Controls.Primitives.TextBoxBase
            or ComboBox
            or System.Windows.Controls.PasswordBox;
    }

    // ── Full-screen ─────────────────────────────────────────────────────────

    private void FullScreen_Click(object sender, RoutedEventArgs e)
    {
        ToggleFullScreen();
    }

    private void ToggleFullScreen()
    {
        if (_isFullScreen)
        {
            ExitFullScreen();
        }
        else
        {
            EnterFullScreen();
        }
    }

    private void EnterFullScreen()
    {
        // Re-entry is ignored, so a second call cannot overwrite the saved placement with
        // full-screen bounds.
        if (_isFullScreen) return;

        // Remember the placement so Exit can restore it.
        _preFullScreenState  = WindowState;

        // Pre-fullscreen bounds: capture RESTORED placement so Exit lands us back
        // on the same monitor/rect the user had the timer on before going fullscreen.
        _preFullScreenBounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;

        // The monitor is read before the window leaves the maximized state, while its position
        // still shows which display it is on.
        var target = GetCurrentMonitorBounds();
        // The flag is set before WindowState changes, so Window_StateChanged returns early and
        // CanResizeFromWindowEdge already reports false during the transition.
        _isFullScreen = true;
        // Leave Maximized first, then cover the current monitor without a resize border.
        WindowState  = WindowState.Normal;
        ResizeMode   = ResizeMode.NoResize;
        Left         = target.Left;
        Top          = target.Top;
        Width        = target.Width;
        Height       = target.Height;

        UpdateFullScreenChrome();
    }

    private void ExitFullScreen()
    {
        // A call when not in full-screen does nothing, leaving the current placement untouched.
        if (!_isFullScreen) return;

        // The flag is cleared first so the state change below updates the caption buttons again,
        // and resize mode is worked out again after entry forced NoResize.
        _isFullScreen = false;
        UpdateResizeModeForPresentationChrome();
        WindowState  = WindowState.Normal;
        // The saved rect may lie on a display that is no longer there, so it goes through
        // EnsureWindowPlacementInView before being applied.
        var restoredBounds = EnsureWindowPlacementInView(_preFullScreenBounds);
        Left         = restoredBounds.Left;
        Top          = restoredBounds.Top;
        Width        = restoredBounds.Width;
        Height       = restoredBounds.Height;
        // Normal bounds are applied before maximizing, so a later restore-down returns to the
        // saved rect.
        if (_preFullScreenState == WindowState.Maximized)
        {
            WindowState = WindowState.Maximized;
        }

        UpdateFullScreenChrome();
    }

    /// <summary>
    /// Show/hide the menu bar + custom title bar based on full-screen state.
    /// The TimerDisplay expands to fill the freed rows when the rows collapse
    /// to a 0 height.
    /// </summary>
    private void UpdateFullScreenChrome()
    {
        MenuFullScreen.IsChecked = _isFullScreen;

        MenuBar.Visibility       = _isFullScreen ? Visibility.Collapsed : Visibility.Visible;
        TitleBarBorder.Visibility = _isFullScreen ? Visibility.Collapsed : Visibility.Visible;
        CaptionButtonsPanel.Visibility = _isFullScreen ? Visibility.Collapsed : Visibility.Visible;
        TitleBarRow.Height = _isFullScreen ? new GridLength(0) : new GridLength(TitleBarHeight);
        // The menu bar row stays collapsed in both modes; only the title bar row changes height.
        MenuBarRow.Height = new GridLength(0);
    }

    private void EditSections_Click(object sender, RoutedEventArgs e)
    {
        OpenSectionEditor(false);
    }

    /// <summary>
    /// The menu commands use the same NavigateTimeline path as the keyboard, with -1 for back and 1
    /// for forward, but without the stopped-or-paused check.
    /// </summary>
    private void PreviousSlide_Click(object sender, RoutedEventArgs e) => NavigateTimeline(-1);

    private void NextSlide_Click(object sender, RoutedEventArgs e) => NavigateTimeline(1);
}
