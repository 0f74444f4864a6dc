/*
 * Draws the presenter countdown as a custom FrameworkElement whose look comes from an attached
 * MainViewModel and a set of dependency-property flags. Attaching a model subscribes to its Tick
 * and PropertyChanged events and sets the speaker panel and slide marker to the current state
 * without animating; detaching unsubscribes and stops the timers tied to the old model. Six
 * Render-priority DispatcherTimers drive the speaker pop, panel slide, section entrance,
 * slide-marker move, navigation feedback and the 500 ms warning blink. SuspendLiveRendering keeps
 * a nested depth counter that stops every timer and holds back repaints until the last suspension
 * is released. The centre buttons are chosen from the model's state and sent back to its commands.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Timerinator.ViewModels;
using Timerinator.Models;

namespace Timerinator.Controls;

public partial class TimerDisplay : FrameworkElement
{
    /// <summary>
    /// True when the mouse is over any of the timer windows (the hovered
    /// one plus every visible clone). Drives the speaker overlay dot color.
    /// Set by MainWindow.
    /// </summary>
    public bool IsWindowMouseOver
    {
        // The getter casts the boxed value straight to bool, so the property's stored value must
        // always be a bool or the read throws InvalidCastException.
        get => (bool)GetValue(IsWindowMouseOverProperty);
        set => SetValue(IsWindowMouseOverProperty, value);
    }

    /// <summary>
    /// Horizontal padding (in DIP) applied above the donut's inner diameter
    /// while pace analysis is in Detailed mode, so the analysis labels don't
    /// overlap the timer. 0 when analysis is hidden or basic.
    /// </summary>
    public double PaceAnalysisInset
    {
        get => (double)GetValue(PaceAnalysisInsetProperty);
        set => SetValue(PaceAnalysisInsetProperty, value);
    }

    /// <summary>
    /// When true, the call-to-action overlay drawn over empty sections is
    /// suppressed - used by the audience look-ahead display, which shouldn't
    /// nag anyone to edit slides.
    /// </summary>
    public bool SuppressEmptySectionsMessage
    {
        get => (bool)GetValue(SuppressEmptySectionsMessageProperty);
        set => SetValue(SuppressEmptySectionsMessageProperty, value);
    }

    /// <summary>
    /// When false, the display is showing the no-timer placeholder and
    /// per-frame donut math is skipped entirely.
    /// </summary>
    public bool HasLoadedTimer
    {
        get => (bool)GetValue(HasLoadedTimerProperty);
        set => SetValue(HasLoadedTimerProperty, value);
    }

    /// <summary>
    /// Plain string wrapper over a dependency property; the cast means a non-string stored value
    /// throws on read, while null passes through as null.
    /// </summary>
    public string PendingTimerLoadTitle
    {
        get => (string)GetValue(PendingTimerLoadTitleProperty);
        set => SetValue(PendingTimerLoadTitleProperty, value);
    }

    public string PendingTimerLoadDetail
    {
        get => (string)GetValue(PendingTimerLoadDetailProperty);
        set => SetValue(PendingTimerLoadDetailProperty, value);
    }

    /// <summary>
    /// These three flags follow the same pattern as the others: GetValue and SetValue go through
    /// the dependency-property system, so bindings and styles can set them and the cast requires a
    /// stored bool.
    /// </summary>
    public bool ShowTimelineSpeakerIndicators
    {
        get => (bool)GetValue(ShowTimelineSpeakerIndicatorsProperty);
        set => SetValue(ShowTimelineSpeakerIndicatorsProperty, value);
    }

    public bool ShowTimelineCalloutIndicators
    {
        get => (bool)GetValue(ShowTimelineCalloutIndicatorsProperty);
        set => SetValue(ShowTimelineCalloutIndicatorsProperty, value);
    }

    public bool ShowTimelineBreakIndicators
    {
        get => (bool)GetValue(ShowTimelineBreakIndicatorsProperty);
        set => SetValue(ShowTimelineBreakIndicatorsProperty, value);
    }

    /// <summary>
    /// Selects how the overview bar divides its width. EqualSections gives every
    /// section the same block; RelativeSectionSizes sizes each block by the
    /// section's share of the time.
    /// </summary>
    public SessionTimelineLayoutMode SessionTimelineLayout
    {
        // The cast requires the stored value to be a SessionTimelineLayoutMode; an unrelated boxed
        // type would throw on read.
        get => (SessionTimelineLayoutMode)GetValue(SessionTimelineLayoutProperty);
        set => SetValue(SessionTimelineLayoutProperty, value);
    }

    /// <summary>
    /// All events are nullable delegates, so any code raising them has to allow for no subscriber;
    /// only slide navigation carries a payload.
    /// </summary>
    public event EventHandler? SignalDismissRequested;
    public event EventHandler? EditTimerRequested;
    public event EventHandler? NewTimerRequested;
    public event EventHandler? OpenTimerRequested;
    public event EventHandler<SlideNavigationRequestedEventArgs>? SlideNavigationRequested;

    private const double GAP_DEG = 1.5;
    private const double OverviewBarHeightFactor = 0.12;
    private const double OverviewBarMinHeight = 52;
    private const double OverviewBarMaxHeight = 86;
    private const double OverviewBarSidePadding = 10;
    private const double AngleOffsetTo12OClock = 90;
    private const double AdjustedTimeThresholdSeconds = 1;
    private const double HoverOverlayTextWidthFactor = 1.4;

    private const string BreakIconPathData =
        "M1408 592q-26 0-45-19t-19-45q0-51 19-98t56-83l79-80q38-38 38-91 0-26 19-45t45-19q26 0 45 19t19 45q0 51-19 98t-56 83l-79 80q-38 38-38 91 0 26-19 45t-45 19zm-384 0q-26 0-45-19t-19-45q0-51 19-98t56-83l79-80q38-38 38-91 0-26 19-45t45-19q26 0 45 19t19 45q0 51-19 98t-56 83l-79 80q-38 38-38 91 0 26-19 45t-45 19zm832 176q40 0 75 15t61 41 41 61 15 75v384q0 40-15 75t-41 61-61 41-75 15h-57q-2 7-3 13t-4 12v39q0 66-25 124t-69 102-102 69-124 25h-384q-78 0-144-35t-110-93H334q-66 0-124-25t-102-68-69-102-25-125v-64h256q0-79 30-149t83-122 122-83 149-30q30 0 58 5t56 14V640h1024v128h64zM654 1152q-53 0-99 20t-82 55-55 81-20 100h370v-228q-26-13-54-20t-60-8zm-320 512h441q-7-29-7-64v-64H153q10 28 28 51t41 41 52 26 60 10zm463 67v1l1 2v-1l-1-2zm867-131V768H896v832q0 40 15 75t41 61 61 41 75 15h384q40 0 75-15t61-41 41-61 15-75zm256-256V960q0-26-19-45t-45-19h-64v512h64q26 0 45-19t19-45z";

    private const string SignalHandIconPathData =
        "M1600 256q40 0 75 15t61 41 41 61 15 75v896q0 119-45 224t-124 183-183 123-224 46q-144 0-268-55t-226-156l-472-472q-28-28-43-65t-15-76q0-42 16-78t43-64 63-42 78-16q40 0 76 15t65 44l107 106V320q0-40 15-75t41-61 61-41 75-15q37 0 71 14 8-31 26-57t42-45 55-29 62-11q32 0 62 10t54 30 43 45 26 57q34-14 71-14 32 0 62 10t54 30 43 45 26 57q34-14 71-14zm64 192q0-26-19-45t-45-19q-26 0-45 19t-19 45v448q0 26-19 45t-45 19q-26 0-45-19t-19-45V320q0-26-19-45t-45-19q-26 0-45 19t-19 45v512q0 26-19 45t-45 19q-26 0-45-19t-19-45V192q0-26-19-45t-45-19q-26 0-45 19t-19 45v640q0 26-19 45t-45 19q-26 0-45-19t-19-45V320q0-26-19-45t-45-19q-26 0-45 19t-19 45v787q0 23-8 42t-23 35-35 23-42 9q-22 0-42-8t-37-24l-139-139q-21-21-50-21t-50 21-22 51q0 29 21 50l472 473q84 84 184 128t219 45q93 0 174-35t142-96 96-142 36-175V448z";

    private const string SignalPauseIconPathData =
        "M1168 946q86 33 161 85t138 121h-189q-83-62-180-95t-202-33q-88 0-170 23t-153 64-129 100-100 130-65 153-23 170H128q0-120 35-231t101-205 156-167 204-115q-113-74-176-186t-64-248q0-106 40-199t109-163T696 40 896 0q106 0 199 40t163 109 110 163 40 200q0 66-16 129t-48 119-75 103-101 83zM512 512q0 80 30 149t82 122 122 83 150 30q79 0 149-30t122-82 83-122 30-150q0-79-30-149t-82-122-123-83-149-30q-80 0-149 30t-122 82-83 123-30 149zm1408 768v768h-128v-768h128zm-512 0h128v768h-128v-768z";

    private const string SignalRewindIconPathData =
        "M896 1674L90 1024l806-645v1295zm-128-267V645l-474 379 474 383zm218-383l806-645v1295l-806-650zm678 383V645l-474 379 474 383z";

    private const string SignalFastForwardIconPathData =
        "M1152 379l806 645-806 650V379zm128 266v762l474-383-474-379zM256 1674V379l806 645-806 650zM384 645v762l474-383-474-379z";

    private const string StageHookIconPathData =
        "M22.25 7.75H10.7C7.35 7.75 5.5 9.55 5.5 11.8C5.5 14.15 7.3 15.95 9.75 15.95C11.5 15.95 12.75 14.9 12.75 13.45";

    private const string StatusEyeIconPathData =
        "M1024 512q150 0 292 39t272 107 246 163 214 203q-98 110-213 203t-246 162-273 108-292 39q-150 0-292-39t-272-107-247-162T0 1024q97-109 213-203t246-162 273-108 292-39zm0 878q76 0 142-29t116-78 79-116 29-143q0-76-29-142t-78-116-116-79-143-29q-76 0-142 29t-116 78-79 116-29 143q0 76 29 142t78 116 116 79 143 29zm-375-54q-55-66-84-146t-29-166q0-86 29-166t84-146q-134 53-251 132t-221 180q103 100 220 179t252 133zm1222-312q-103-100-220-179t-252-133q55 66 84 146t29 166q0 86-29 166t-84 146q134-53 251-132t221-180zm-847-171q35 0 66 13t54 37 37 55 14 66q0 35-13 66t-37 55-55 36-66 14q-35 0-66-13t-55-37-36-54-14-67q0-35 13-66t37-54 54-37 67-14z";

    private const string StatusHideIconPathData =
        "M1024 896q27 0 50 10t40 27 28 41 10 50q0 27-10 50t-27 40-41 28-50 10q-27 0-50-10t-40-27-28-41-10-50q0-27 10-50t27-40 41-28 50-10zm576 256q93 0 174 35t143 96 96 142 35 175q0 93-35 174t-96 143-142 96-175 35q-93 0-174-35t-143-96-96-142-35-175q0-93 35-174t96-143 142-96 175-35zm-320 448q0 66 25 124t68 102 102 69 125 25q47 0 92-13t84-40l-443-443q-26 39-39 84t-14 92zm587 176q26-39 39-84t14-92q0-66-25-124t-69-101-102-69-124-26q-47 0-92 13t-84 40l443 443zM640 1024q0 74 26 139t72 117 108 84 136 42q19 2 38 2t39 0q-22 63-29 128-152 0-294-38t-273-107-247-162T0 1024q97-109 213-203t246-162 273-108 292-39q153 0 296 36t272 104 245 161 211 211l-91 91-8-9q-108-126-232-224t-280-161q48 66 73 144t26 159v6q-65 7-128 29v-35q0-79-30-149t-83-122-122-82-149-31q-79 0-149 30t-122 83-82 122-31 149zm-37 291q-45-64-68-138t-23-153q0-78 23-152t68-139q-120 52-226 126t-200 165q94 91 200 165t226 126z";

    private const string StatusPlayIconPathData =
        "M1792 1024L512 1920V128l1280 896z";

    private const string StatusStopIconPathData =
        "M1024 0q141 0 272 36t244 104 207 160 161 207 103 245 37 272q0 141-36 272t-104 244-160 207-207 161-245 103-272 37q-141 0-272-36t-244-104-207-160-161-207-103-245-37-272q0-141 36-272t104-244 160-207 207-161T752 37t272-37zm384 640H640v768h768V640z";

    private const string StatusGroupIconPathData =
        "M735.385 336.094c218.24 0 395.977 177.624 395.977 395.976v113.137c0 121.96-56.568 229.78-143.57 302.526 94.13 13.916 187.354 34.959 278.315 64.6 122.414 39.825 204.664 155.676 204.664 288.159v200.364l-26.814 16.63c-148.434 92.32-392.017 202.515-708.572 202.515-174.795 0-439.76-35.186-708.685-202.514L0 1700.856v-189.39c0-140.629 89.264-263.042 221.973-304.79 85.418-26.7 172.533-46.498 260.327-59.509-86.55-72.746-142.891-180.339-142.891-301.96V732.07c0-218.352 177.623-395.976 395.976-395.976ZM1183.405 0c218.24 0 395.976 177.624 395.976 395.977v113.136c0 121.96-56.568 229.893-143.57 302.526 94.13 13.916 187.241 35.072 278.316 64.6 122.413 40.051 204.663 155.79 204.663 288.272v200.364l-26.7 16.631c-77.612 48.31-181.81 101.03-308.183 140.742v-21.723c0-181.696-113.589-340.766-282.727-395.75a1720.133 1720.133 0 0 0-111.553-32.244c35.751-69.805 54.871-147.416 54.871-227.29V732.104c0-250.483-182.036-457.975-420.414-500.175C886.762 95.487 1023.656 0 1183.404 0Z";

    private const string StatusControllerIconPathData =
        "M47.5857 7049 48.9997 7047.797 48.9997 7050.203 47.5857 7049ZM58.9997 7047.797 60.4147 7049 58.9997 7050.203 58.9997 7047.797ZM52.7967 7054 55.2027 7054 53.9997 7055.414 52.7967 7054ZM53.9997 7042.586 55.2027 7044 52.7967 7044 53.9997 7042.586ZM61.9997 7051C61.9997 7051.552 61.5527 7052 60.9997 7052L58.9997 7052C57.8957 7052 56.9997 7052.895 56.9997 7054L56.9997 7056C56.9997 7056.552 56.5527 7057 55.9997 7057L51.9997 7057C51.4477 7057 50.9997 7056.552 50.9997 7056L50.9997 7054C50.9997 7052.895 50.1047 7052 48.9997 7052L46.9997 7052C46.4477 7052 45.9997 7051.552 45.9997 7051L45.9997 7047C45.9997 7046.448 46.4477 7046 46.9997 7046L48.9997 7046C50.1047 7046 50.9997 7045.105 50.9997 7044L50.9997 7042C50.9997 7041.448 51.4477 7041 51.9997 7041L55.9997 7041C56.5527 7041 56.9997 7041.448 56.9997 7042L56.9997 7044C56.9997 7045.105 57.8957 7046 58.9997 7046L60.9997 7046C61.5527 7046 61.9997 7046.448 61.9997 7047L61.9997 7051ZM61.9997 7044 59.9997 7044C59.4477 7044 58.9997 7043.552 58.9997 7043L58.9997 7041C58.9997 7039.895 58.1047 7039 56.9997 7039L50.9997 7039C49.8957 7039 48.9997 7039.895 48.9997 7041L48.9997 7043C48.9997 7043.552 48.5527 7044 47.9997 7044L45.9997 7044C44.8957 7044 43.9997 7044.895 43.9997 7046L43.9997 7052.001C43.9997 7053.105 44.8947 7054 45.9987 7054L48.0007 7054C48.5527 7054 48.9997 7054.45 48.9997 7055.002L48.9997 7057C48.9997 7058.105 49.8957 7059 50.9997 7059L56.9997 7059C58.1047 7059 58.9997 7058.105 58.9997 7057L58.9997 7055C58.9997 7054.448 59.4477 7054 59.9997 7054L61.9997 7054C63.1047 7054 63.9997 7053.105 63.9997 7052L63.9997 7046C63.9997 7044.895 63.1047 7044 61.9997 7044Z";

    private const double SlideMaximumBarVerticalOffset = 0.56;

    private const double TimerRadiusDesignSize = 252;
    private const double MinimumCompactTimerRadius = 96;
    private const double MinimumSpeakerPanelScale = 0.72;
    private const int SafeBlinkIntervalMs = 500;
    /// <summary>
    /// Hit-test and hover state is kept in readonly lists that live as long as the control, so
    /// their contents change but the list instances never do.
    /// </summary>
    private readonly List<CenterActionButton> _centerActionButtons = [];
    private Rect _signalOverlayRect = Rect.Empty;
    private readonly List<SpeakerMarkerInfo> _speakerMarkerCache = [];
    /// <summary>
    /// Index into _speakerMarkerCache, starting at -1, which lies outside any valid list index.
    /// </summary>
    private int _hoveredSpeakerMarkerIdx = -1;
    private readonly List<SpeakerRingSegmentInfo> _speakerRingSegmentCache = [];
    /// <summary>
    /// Same convention as the marker index, but it indexes _speakerRingSegmentCache.
    /// </summary>
    private int _hoveredSpeakerRingSegmentIdx = -1;
    private string? _floatingLabelText;
    private Point _floatingLabelPoint;

    /// <summary>
    /// Nullable rather than -1, so "no section hovered" is null here, unlike the callout and
    /// speaker indices.
    /// </summary>
    private int? _hoveredSectionIndex;
    private int _hoveredCalloutIndex = -1;
    /// <summary>
    /// Kept alongside _calloutToolTips; a tooltip entry may be null.
    /// </summary>
    private readonly List<Rect> _calloutRects = [];
    private readonly List<string?> _calloutToolTips = [];

    // Break markers on the outer gray ring (for tooltip hit-testing).
    private readonly List<(Point Center, double Radius, string Tip, int BreakIndex)> _breakMarkerHitRegions = [];

    // Overview-bar markers for hit-testing: (Center, Radius, Text)
    private readonly List<(Point Center, double Radius, string Text)> _overviewMarkerHitRegions = [];
    private readonly List<(Rect Rect, string Text)> _innerCircleHitRects = [];

    // ── Speaker change animation ──────────────────────────────────────────────
    // elapsedMs counts from 0 (just started) to SpeakerPopDurationMs (done).
    private double _speakerPopElapsedMs = SpeakerPopDurationMs; // start idle
    private const double SpeakerPopDurationMs = 450;
    /// <summary>
    /// Created once in the constructor and only started or stopped afterwards, so its Tick handler
    /// is attached exactly once.
    /// </summary>
    private readonly DispatcherTimer _speakerPopTimer;

    // ── Speaker panel slide animation ─────────────────────────────────────────
    // _speakerPanelT: 0 = hidden (above), 1 = visible (normal position).
    // Driven by _speakerPanelTimer at ~60 fps.
    private double _speakerPanelT;
    /// <summary>
    /// A null previous snapshot together with _speakerPanelSwitchElapsedMs equal to
    /// SpeakerPanelAnimDurationMs marks the panel as settled on _lastSpeakerPanelSnapshot; both
    /// reset paths in this class set all three together.
    /// </summary>
    private SpeakerPanelSnapshot? _previousSpeakerPanelSnapshot;
    private SpeakerPanelSnapshot? _lastSpeakerPanelSnapshot;
    /// <summary>
    /// Holds whether a speaker is showing; both reset paths derive it from vm.CurrentSpeaker being
    /// non-null.
    /// </summary>
    private bool _speakerPanelExpanded;
    private readonly DispatcherTimer _speakerPanelTimer;
    private const double SpeakerPanelAnimDurationMs = 350;
    private double _speakerPanelSwitchElapsedMs = SpeakerPanelAnimDurationMs; // idle (complete) at start
    private string _lastSpeakerPanelDiagnosticsSignature = "";

    // ── Section entrance animation ────────────────────────────────────────────
    private double? _sectionEntranceElapsedMs; // null = idle (no entrance running)
    private const double SectionEntranceDurationMs = 400;
    private const double SectionEntranceStaggerMs = 120;
    private readonly DispatcherTimer _sectionEntranceTimer;

    /// <summary>
    /// The slide-marker fields use doubles for the from, to and shown indices, so the marker can be
    /// drawn between two slides while it moves.
    /// </summary>
    private readonly DispatcherTimer _currentSlideMarkerTimer;
    private double _currentSlideMarkerFromIndex;
    private double _currentSlideMarkerToIndex;
    private double _currentSlideMarkerDisplayedIndex;
    /// <summary>
    /// Starts equal to CurrentSlideMarkerDurationMs (260), so a freshly built control treats the
    /// marker move as already finished.
    /// </summary>
    private double _currentSlideMarkerElapsedMs = CurrentSlideMarkerDurationMs;
    /// <summary>
    /// Starts at -1, outside any section index, so the first real section is always seen as a
    /// change.
    /// </summary>
    private int _currentSlideMarkerSectionIndex = -1;
    private int _currentSlideMarkerSlideCount;
    private const double CurrentSlideMarkerDurationMs = 260;

    private readonly DispatcherTimer _slideNavigationFeedbackTimer;
    private double _slideNavigationFeedbackFromIndex;
    private double _slideNavigationFeedbackToIndex;
    private int _slideNavigationFeedbackBaselineSlide;
    private int _slideNavigationFeedbackBaselineAnimationStep;
    private double _slideNavigationFeedbackElapsedMs = 900; // idle (complete) at start
    private bool _slideNavigationFeedbackCanClearOnConfirmation = true;

    /// <summary>
    /// The optimistic marker fields form one group: the flag states whether the index, the two
    /// baselines and the direction currently mean anything.
    /// </summary>
    private bool _hasOptimisticSlideMarker;
    private double _optimisticSlideMarkerIndex;
    private int _optimisticSlideMarkerBaselineSlide;
    private int _optimisticSlideMarkerBaselineAnimationStep;
    private int _optimisticSlideMarkerDirection;

    // ── Session-time warning threshold animation ──────────────────────────────
    // A 500 ms tick drives the blink when adjusted time crosses a
    // warning threshold (running-low, or past-target).
    private readonly DispatcherTimer _sessionTimeWarningTimer;
    /// <summary>
    /// Counts outstanding SuspendLiveRendering handles so suspensions can nest; with two open,
    /// releasing one leaves the depth at 1 and rendering stays suspended.
    /// </summary>
    private int _liveRenderingSuspensionDepth;
    private long _lastRenderPerformanceLogTimestamp;
    private bool IsLiveRenderingSuspended => _liveRenderingSuspensionDepth > 0;

    public TimerDisplay()
    {
        // FrameworkElement does not take keyboard focus by default, so this has to be set for the
        // control to receive focus.
        Focusable = true;

        // Every animation timer ticks every 16 ms, about 60 updates a second, at Render priority
        // so ticks run alongside layout and rendering. None is started here; each runs only after
        // something calls Start.
        _speakerPopTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _speakerPopTimer.Tick += OnSpeakerPopTick;

        _speakerPanelTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _speakerPanelTimer.Tick += OnSpeakerPanelTick;

        _sectionEntranceTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _sectionEntranceTimer.Tick += OnSectionEntranceTick;

        _currentSlideMarkerTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _currentSlideMarkerTimer.Tick += OnCurrentSlideMarkerTick;

        _slideNavigationFeedbackTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _slideNavigationFeedbackTimer.Tick += OnSlideNavigationFeedbackTick;

        // The blink timer reuses SafeBlinkIntervalMs, so the warning blink changes state every 500
        // ms.
        _sessionTimeWarningTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(SafeBlinkIntervalMs)
        };
        _sessionTimeWarningTimer.Tick += OnSessionTimeWarningTick;
    }

    /// <summary>
    /// The depth goes up before the timers stop, so IsLiveRenderingSuspended is already true when
    /// StopTransientTimers runs. Stopping leaves every elapsed-time field as it is, so an animation
    /// caught mid-flight stays frozen at its current point. The returned LiveRenderingSuspension is
    /// bound to this control.
    /// </summary>
    public IDisposable SuspendLiveRendering()
    {
        _liveRenderingSuspensionDepth++;
        StopTransientTimers();
        return new LiveRenderingSuspension(this);
    }

    /// <summary>
    /// Snaps the speaker panel to the current speaker without running the slide
    /// transition. Used after an edit changes the speakers, so the panel shows the
    /// current speaker at once.
    /// </summary>
    public void ForceSpeakerPanelRefresh()
    {
        // The view model is read once into a local so the null check and the later uses see the
        // same instance.
        var vm = ViewModel;
        if (vm is not null)
        {
            // The snapshot is rebuilt from the live model, the previous snapshot is cleared and
            // the switch time is set to its full duration, so the next render shows the current
            // speaker with no cross-fade. As in the attach path, _speakerPanelT is snapped to the
            // expanded flag, so the panel doesn't slide.
            _lastSpeakerPanelSnapshot = CreateSpeakerPanelSnapshot(vm);
            _previousSpeakerPanelSnapshot = null;
            _speakerPanelSwitchElapsedMs = SpeakerPanelAnimDurationMs;
            _speakerPanelExpanded = vm.CurrentSpeaker != null;
            _speakerPanelT = _speakerPanelExpanded ? 1.0 : 0.0;
        }

        // The repaint is requested even when no view model is attached and even while rendering is
        // suspended.
        InvalidateVisual();
    }

    private void ResumeLiveRendering()
    {
        // Extra releases are ignored, so the depth never goes below zero and an unbalanced release
        // cannot bring rendering back early.
        if (_liveRenderingSuspensionDepth <= 0)
            return;

        // Only the release that brings the depth to 0 does any work; with depth 2, the first
        // release just lowers it to 1.
        _liveRenderingSuspensionDepth--;
        if (_liveRenderingSuspensionDepth == 0)
        {
            // The warning timer was stopped by StopTransientTimers, so it is re-evaluated against
            // the current model here; the short animation timers are not restarted by this method.
            if (ViewModel is { } viewModel)
                UpdateSessionTimeWarningTimer(viewModel);

            // One repaint on the final release catches up with everything that changed while
            // suspended.
            InvalidateVisual();
        }
    }

    /// <summary>
    /// The session-time warning timer is stopped here too, not just the short animations, so a
    /// suspended display does no timed work at all.
    /// </summary>
    private void StopTransientTimers()
    {
        _speakerPopTimer.Stop();
        _speakerPanelTimer.Stop();
        _sectionEntranceTimer.Stop();
        _currentSlideMarkerTimer.Stop();
        _slideNavigationFeedbackTimer.Stop();
        _sessionTimeWarningTimer.Stop();
    }

    public MainViewModel ViewModel
    {
        get => (MainViewModel)GetValue(ViewModelProperty);
        set => SetValue(ViewModelProperty, value);
    }

    /// <summary>
    /// Builds the centre buttons in a fixed order of precedence: speaker slide navigation comes
    /// first, even before the read-only check, then read-only (no buttons), then a pending delayed
    /// start, then break mode, then the plain timer state. Each entry pairs an action with its
    /// glyph and tooltip, in the order the list is returned.
    /// </summary>
    private static IReadOnlyList<(CenterAction Action, string Symbol, string Tooltip)> GetCenterActions(MainViewModel vm)
    {
        if (vm.CanNavigateSlidesAsSpeaker)
        {
            return
            [
                (CenterAction.PreviousSlide, "‹", "Previous slide"),
                (CenterAction.NextSlide, "›", "Next slide")
            ];
        }

        // A read-only model gets an empty list, so no centre buttons are offered.
        if (vm.IsReadOnly)
        {
            return [];
        }

        // During a delayed start, Play means start immediately; ExecuteCenterAction sends it to
        // Start() instead of PlayPause().
        if (vm.IsDelayedStartActive)
            return [(CenterAction.Play, "▶", "Start now"), (CenterAction.Stop, "■", "Cancel delayed start")];

        if (vm.IsOnBreak)
        {
            // On a break, only Running and Paused produce buttons; any other state returns an
            // empty list. For example, a running break yields Delayed resume, Resume presentation
            // and Pause break.
            return vm.State switch
            {
                TimerState.Running =>
                [
                    (CenterAction.BreakDelayedStart, "⏲", "Delayed resume"),
                    (CenterAction.EndBreak, "▶", "Resume presentation"),
                    (CenterAction.Pause, "⏸", "Pause break"),
                ],
                TimerState.Paused =>
                [
                    (CenterAction.Resume, "▶", "Resume break"),
                    (CenterAction.BreakDelayedStart, "⏲", "Delayed resume"),
                    (CenterAction.EndBreak, "↪", "Resume presentation"),
                ],
                _ => []
            };
        }

        // Outside breaks, a running timer offers Pause plus Go to next break only when
        // CanStartBreak is true; a paused one offers Resume, Restart and Stop; every other state
        // falls to the default arm, which offers Start plus Delayed start when CanDelayedStart
        // allows it.
        return vm.State switch
        {
            TimerState.Running => vm.CanStartBreak
                ?
                [
                    (CenterAction.Pause, "⏸", "Pause"),
                    (CenterAction.Break, "☕", "Go to next break"),
                ]
                : [(CenterAction.Pause, "⏸", "Pause")],
            TimerState.Paused =>
            [
                (CenterAction.Resume, "▶", "Resume"),
                (CenterAction.Restart, "↺", "Restart"),
                (CenterAction.Stop, "■", "Stop"),
            ],
            _ => vm.CanDelayedStart
                ? [(CenterAction.Play, "▶", "Start"), (CenterAction.DelayedStart, "⏲", "Delayed start")]
                : [(CenterAction.Play, "▶", "Start")]
        };
    }

    /// <summary>
    /// Every case except Play carries a when guard on its command's CanExecute. When the guard
    /// fails, the case does not match and the switch does nothing, so a stale button never runs a
    /// disabled command.
    /// </summary>
    private static void ExecuteCenterAction(MainViewModel vm, CenterAction action)
    {
        switch (action)
        {
            case CenterAction.Play:
                // Play skips the command layer and calls the model directly: Start() while a
                // delayed start is pending, otherwise PlayPause().
                if (vm.IsDelayedStartActive)
                    vm.Start();
                else
                    vm.PlayPause();
                break;
            case CenterAction.DelayedStart when vm.DelayedStartCommand.CanExecute(null):
                vm.DelayedStartCommand.Execute(null);
                break;
            case CenterAction.Pause when vm.PauseCommand.CanExecute(null):
                vm.PauseCommand.Execute(null);
                break;
            case CenterAction.Resume when vm.ResumeCommand.CanExecute(null):
                vm.ResumeCommand.Execute(null);
                break;
            case CenterAction.Restart when vm.RestartCommand.CanExecute(null):
                vm.RestartCommand.Execute(null);
                break;
            case CenterAction.Break when vm.StartBreakCommand.CanExecute(null):
                vm.StartBreakCommand.Execute(null);
                break;
            case CenterAction.BreakDelayedStart when vm.ScheduleBreakResumeCommand.CanExecute(null):
                vm.ScheduleBreakResumeCommand.Execute(null);
                break;
            case CenterAction.EndBreak when vm.EndBreakCommand.CanExecute(null):
                vm.EndBreakCommand.Execute(null);
                break;
            case CenterAction.Stop when vm.StopCommand.CanExecute(null):
                vm.StopCommand.Execute(null);
                break;
        }
    }

    private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The old model is detached first, so its ticks and property changes can no longer reach
        // this control. The blink and navigation-feedback timers are stopped because they reflect
        // the old model's state.
        var control = (TimerDisplay)d;
        if (e.OldValue is MainViewModel oldVm)
        {
            oldVm.Tick -= control.OnTick;
            oldVm.PropertyChanged -= control.OnViewModelPropertyChanged;
            control._sessionTimeWarningTimer.Stop();
            control._slideNavigationFeedbackTimer.Stop();
        }
        if (e.NewValue is MainViewModel newVm)
        {
            // The handlers are attached before any state is read from the new model, so changes it
            // raises from here on are seen.
            newVm.Tick += control.OnTick;
            newVm.PropertyChanged += control.OnViewModelPropertyChanged;
            // The section entrance runs only when there are sections to animate and rendering is
            // not suspended.
            if (!control.IsLiveRenderingSuspended && newVm.Sections.Count > 0)
                control.TriggerSectionEntrance();
            // Initialise panel state without animating — first render has
            // no "prior" state worth transitioning from.
            var expanded = newVm.CurrentSpeaker != null;
            // The panel is set directly to the current speaker: _speakerPanelT is 1 with a speaker
            // or 0 without, the previous snapshot is cleared and the switch time is full, so
            // nothing slides on the first render.
            control._speakerPanelExpanded = expanded;
            control._speakerPanelT = expanded ? 1.0 : 0.0;
            control._lastSpeakerPanelSnapshot = CreateSpeakerPanelSnapshot(newVm);
            control._previousSpeakerPanelSnapshot = null;
            control._speakerPanelSwitchElapsedMs = SpeakerPanelAnimDurationMs;
            // The slide marker is snapped even while suspended, so it is already in place when
            // rendering resumes.
            control.SnapCurrentSlideMarker(newVm);
            if (!control.IsLiveRenderingSuspended)
                control.UpdateSessionTimeWarningTimer(newVm);
        }
        // While suspended, the repaint is left to ResumeLiveRendering, which invalidates on its
        // final release.
        if (!control.IsLiveRenderingSuspended)
            control.InvalidateVisual();
    }

}
