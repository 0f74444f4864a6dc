/*
 * Lets the user edit a presentation plan in this window, working on copies of the view model's
 * sections, breaks, speakers and per-slide maps held in local observable collections. The
 * constructor fills those collections and binds them to the grids, then subscribes to collection
 * and row changes so that any edit affecting time reruns UpdateTotals. UpdateTotals turns section
 * seconds, break minutes and the total available time into allocated, remaining and over-allocated
 * minutes, then writes the labels and the proportional bar. Pivot clicks switch which panel is
 * visible and log timing checkpoints through the dispatcher. Import availability is probed
 * asynchronously, with a flag that stops overlapping probes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;

namespace Timerinator.Views;

public partial class SectionEditorWindow : Window, INotifyPropertyChanged
{
    private readonly MainViewModel _vm;
    private SpeakerSearchMode _speakerSearchMode;
    private SpeakerRow _speakerSearchReplacementSource;
    /// <summary>
    /// Total presentation length in minutes from the Settings tab; zero or less means no limit is
    /// set, and then no time is treated as available for sections.
    /// </summary>
    private int _totalAvailableMinutes;
    private int _startOffsetMinutes;
    private readonly PowerPointService _powerPointService;
    private readonly bool _isPowerPointTimer;
    private bool _powerPointAvailabilityInitialized;
    /// <summary>
    /// Set before the async availability probe starts and cleared in its finally block, so a second
    /// request made while one is awaiting is dropped rather than queued.
    /// </summary>
    private bool _powerPointAvailabilityRefreshInProgress;
    private string _presentationPath;
    private Point? _sectionDragStartPoint;
    private SectionRow _sectionDragSourceRow;
    private DataGridRow _sectionDragSourceContainer;
    private SectionDragPreviewAdorner _sectionDragPreviewAdorner;
    private RowDropHintAdorner _sectionDropHintAdorner;
    private bool _isSectionDragActive;
    private Point? _breakDragStartPoint;
    private BreakRow _breakDragSourceRow;
    private DataGridRow _breakDragSourceContainer;
    private BreakDragPreviewAdorner _breakDragPreviewAdorner;
    private RowDropHintAdorner _breakDropHintAdorner;
    private bool _isBreakDragActive;
    /// <summary>
    /// Both of these are non-null only between a pivot click and its ContextIdle checkpoint; a null
    /// stopwatch tells the checkpoint logger there is nothing to measure.
    /// </summary>
    private Stopwatch _pivotSelectionStopwatch;
    private string _pendingPivotDiagnosticsName;
    private long _constructorStartTimestamp;

    private readonly ObservableCollection<SectionRow> _rows = new ObservableCollection<SectionRow>();
    private readonly ObservableCollection<SpeakerRow> _speakerRows = new ObservableCollection<SpeakerRow>();
    private readonly ObservableCollection<SpeakerRow> _speakerCacheRows = new ObservableCollection<SpeakerRow>();
    private readonly ObservableCollection<SpeakerSearchResult> _speakerSearchResults = new ObservableCollection<SpeakerSearchResult>();
    private readonly ObservableCollection<BreakRow> _breakRows = new ObservableCollection<BreakRow>();
    private readonly Dictionary<SpeakerRow, SpeakerEditSnapshot> _speakerEditSnapshots = new Dictionary<SpeakerRow, SpeakerEditSnapshot>();
    private readonly HashSet<SpeakerRow> _newSpeakerRows = new HashSet<SpeakerRow>();
    private readonly List<PendingSpeakerReplacement> _pendingSpeakerReplacements = new List<PendingSpeakerReplacement>();
    /// <summary>
    /// Defaults to the first slide, but the constructor always overwrites it with the view model's
    /// value.
    /// </summary>
    private int _delayedStartSlideIndex = 1;
    private int _sectionDropIndex = -1;
    private int _breakDropIndex = -1;
    private Dictionary<int, string> _importedSlideSpeakers = new Dictionary<int, string>();
    private Dictionary<int, string> _importedSlideCallouts = new Dictionary<int, string>();
    private Dictionary<int, double> _importedSlideMaximumSeconds = new Dictionary<int, double>();
    private Dictionary<int, double> _importedSlideMaximumSecondsBySlideId = new Dictionary<int, double>();
    private Dictionary<int, int> _importedSlideAnimationStepCounts = new Dictionary<int, int>();
    private List<int> _committedPowerPointSectionOrder = new List<int>();

    public string PresentationPath
    {
        // Callers always get a string; the setter stores null for blank input, so whitespace
        // clears the path and reads back as empty.
        get => _presentationPath ?? string.Empty;
        set
        {
            _presentationPath = string.IsNullOrWhiteSpace(value) ? null : value;
            OnPropertyChanged("PresentationPath");
        }
    }

    /// <summary>
    /// These flags are computed, not stored, so bindings only refresh when the collection-changed
    /// handlers or NotifyEmptyStatePropertiesChanged raise their names.
    /// </summary>
    public bool ShowSectionEmptyState => _rows.Count == 0;

    public bool ShowBreakEmptyState => _breakRows.Count == 0;

    public bool ShowSpeakerEmptyState => _speakerRows.Count == 0;

    /// <summary>
    /// Each choice pairs an enum value with a display label and a hex colour string for the pickers
    /// bound through DataContext.
    /// </summary>
    public IReadOnlyList<SectionTypeChoice> SectionTypeChoices { get; } = new[]
    {
        new SectionTypeChoice(PresentationSectionType.Slides, "Slides", "#1E88E5"),
        new SectionTypeChoice(PresentationSectionType.Demo, "Demo", "#43A047"),
        new SectionTypeChoice(PresentationSectionType.QA, "Q&A", "#8E24AA")
    };

    public IReadOnlyList<SectionFlexibilityChoice> SectionFlexibilityChoices { get; } = new[]
    {
        new SectionFlexibilityChoice(SectionFlexibility.Fixed, "Fixed", "#D89535"),
        new SectionFlexibilityChoice(SectionFlexibility.Flexible, "Flexible", "#3B82F6"),
        new SectionFlexibilityChoice(SectionFlexibility.GrowOnly, "Grow only", "#4E9F3D"),
        new SectionFlexibilityChoice(SectionFlexibility.ShrinkOnly, "Shrink only", "#C65D5D")
    };

    /// <summary>
    /// Starts with the text for the available case and is replaced by the availability probe, which
    /// also raises change notification for it.
    /// </summary>
    public string PowerPointImportToolTip { get; private set; } = "Import sections and slide counts from the active PowerPoint presentation.";

    public bool IsPowerPointAvailable { get; private set; }

    public event EventHandler AppInitiatedPowerPointStructureChanged;

    public SectionEditorWindow(MainViewModel viewModel, bool isPowerPointTimer = false)
    {
        // The local stopwatch times the stages of this constructor for the performance log; the
        // raw timestamp is kept in a field.
        var stopwatch = Stopwatch.StartNew();
        _constructorStartTimestamp = Stopwatch.GetTimestamp();
        _vm = viewModel;
        _isPowerPointTimer = isPowerPointTimer;
        _powerPointService = new PowerPointService();
        // Must run before SelectEditorPivot and every later line, since they use the named
        // controls that it creates.
        InitializeComponent();
        SelectEditorPivot("Settings");
        ThemeService.ApplyCurrentTheme();
        ThemeService.ApplyWindowTheme(this);
        LogPerformance($"SectionEditor ctor shell ready. ElapsedMs={stopwatch.ElapsedMilliseconds}; Sections={_vm.Sections.Count}; Breaks={_vm.Breaks.Count}; Speakers={_vm.Speakers.Count}; SlideSpeakers={_vm.SlideSpeakerMap.Count}; SlideCallouts={_vm.SlideCalloutMap.Count}");
        // Pointing DataContext at the window itself lets the XAML bind to the empty-state flags,
        // choice lists, tooltip and availability property.
        DataContext = this;
        TxtPresentationName.Text = _vm.PresentationTitle;
        InitializeStartTimeInputs();
        PresentationPath = _vm.PowerPointPath;

        // Section rows are numbered from 1 in view-model order.
        int sectionIndex = 1;
        foreach (PresentationSection section in _vm.Sections)
        {
            _rows.Add(SectionRow.FromSection(section, sectionIndex++));
        }
        SectionGrid.ItemsSource = _rows;

        foreach (Speaker speaker in _vm.Speakers)
        {
            _speakerRows.Add(SpeakerRow.FromSpeaker(speaker));
        }
        // Cached speakers go into a separate collection from the presentation's own speakers; only
        // _speakerRows feeds the speaker grid.
        foreach (Speaker cachedSpeaker in SpeakerCacheService.Load())
        {
            _speakerCacheRows.Add(SpeakerRow.FromSpeaker(cachedSpeaker));
        }
        SpeakerGrid.ItemsSource = _speakerRows;
        SpeakerSearchResultsList.ItemsSource = _speakerSearchResults;

        int breakIndex = 1;
        foreach (PresentationBreak presentationBreak in _vm.Breaks)
        {
            _breakRows.Add(BreakRow.FromBreak(presentationBreak, breakIndex++));
        }
        BreakGrid.ItemsSource = _breakRows;
        LogPerformance($"SectionEditor ctor rows loaded. ElapsedMs={stopwatch.ElapsedMilliseconds}; SectionRows={_rows.Count}; BreakRows={_breakRows.Count}; SpeakerRows={_speakerRows.Count}; CachedSpeakers={_speakerCacheRows.Count}");

        // Copying each map means later edits in this window do not change the view model's
        // dictionaries.
        _importedSlideSpeakers = new Dictionary<int, string>(_vm.SlideSpeakerMap);
        _importedSlideCallouts = new Dictionary<int, string>(_vm.SlideCalloutMap);
        _importedSlideMaximumSeconds = new Dictionary<int, double>(_vm.SlideMaximumSecondsMap);
        _importedSlideMaximumSecondsBySlideId = new Dictionary<int, double>(_vm.SlideMaximumSecondsBySlideIdMap);
        _importedSlideAnimationStepCounts = new Dictionary<int, int>(_vm.SlideAnimationStepCountsMap);

        _totalAvailableMinutes = _vm.TotalAvailableMinutes;
        TxtTotalAvailable.Text = FormatHoursMinutes(_totalAvailableMinutes);
        _startOffsetMinutes = _vm.StartOffsetMinutes;
        TxtStartOffset.Text = FormatHoursMinutes(_startOffsetMinutes);
        _delayedStartSlideIndex = _vm.DelayedStartSlideIndex;
        TxtDelayedStartSlide.Text = _delayedStartSlideIndex.ToString(CultureInfo.InvariantCulture);
        ChkLaunchPowerPointOnOpen.IsChecked = _vm.LaunchPowerPointOnOpen;
        ApplyPowerPointTimerUiState();

        // Handlers are attached only after the rows are loaded, so the initial fill does not
        // recompute totals once per row; existing rows must be hooked one by one because
        // CollectionChanged reports only later changes.
        _rows.CollectionChanged += Rows_CollectionChanged;
        foreach (SectionRow row in _rows)
        {
            row.PropertyChanged += Row_PropertyChanged;
        }
        _breakRows.CollectionChanged += BreakRows_CollectionChanged;
        foreach (BreakRow breakRow in _breakRows)
        {
            breakRow.PropertyChanged += BreakRow_PropertyChanged;
        }
        // Speaker edits never affect the time totals, so this handler only refreshes the speaker
        // empty state.
        _speakerRows.CollectionChanged += SpeakerRows_CollectionChanged;

        // After the handlers are hooked, the empty states and totals are computed once from the
        // fully loaded data, and the availability probe starts without blocking the constructor.
        CaptureCommittedPowerPointSectionOrder();
        NotifyEmptyStatePropertiesChanged();
        UpdateTotals();
        UpdatePowerPointAvailability();
        Loaded += SectionEditorWindow_Loaded;
        LogPerformance($"SectionEditor ctor completed. ElapsedMs={stopwatch.ElapsedMilliseconds}");
    }

    /// <summary>
    /// The focus call is attached to Loaded, so calling this after the window has loaded switches
    /// the tab but does not move focus.
    /// </summary>
    public void FocusSectionsTab()
    {
        SelectEditorPivot("Sections");
        Loaded += (_, _) => SectionGrid.Focus();
    }

    private void EditorPivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event, so selection changes in grids or combo boxes inside
        // the panels bubble up here; only changes on the pivot itself switch panels.
        if (e.Source != EditorPivot)
        {
            return;
        }

        string pivotName = GetSelectedPivotName();
        ShowEditorPivot(pivotName);
        _pendingPivotDiagnosticsName = pivotName;
        _pivotSelectionStopwatch = Stopwatch.StartNew();
        LogPerformance($"SectionEditor pivot selection started. Pivot={_pendingPivotDiagnosticsName}; Added={e.AddedItems.Count}; Removed={e.RemovedItems.Count}");
        // The dispatcher runs these three checkpoints by priority, not in the order queued; the
        // ContextIdle one runs last and ends the measurement.
        Dispatcher.InvokeAsync(() => LogPivotSelectionCheckpoint("Loaded"), DispatcherPriority.Loaded);
        Dispatcher.InvokeAsync(() => LogPivotSelectionCheckpoint("Render"), DispatcherPriority.Render);
        Dispatcher.InvokeAsync(() => LogPivotSelectionCheckpoint("ContextIdle"), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Finds the pivot item whose Tag matches the name exactly; an unknown name changes nothing.
    /// ShowEditorPivot is called directly as well, because setting the index that is already
    /// selected raises no SelectionChanged.
    /// </summary>
    private void SelectEditorPivot(string pivotName)
    {
        for (int i = 0; i < EditorPivot.Items.Count; i++)
        {
            if (EditorPivot.Items[i] is ListBoxItem item && string.Equals(item.Tag as string, pivotName, StringComparison.Ordinal))
            {
                EditorPivot.SelectedIndex = i;
                ShowEditorPivot(pivotName);
                return;
            }
        }
    }

    private void ShowEditorPivot(string pivotName)
    {
        // Returns early while any panel is still null, so a selection change raised before the
        // named elements are connected does nothing.
        if (SettingsPanel == null || SectionsPanel == null || BreaksPanel == null || SpeakersPanel == null)
        {
            return;
        }

        // A known name leaves exactly one panel visible; any other name, including "(unknown)",
        // collapses all four.
        SettingsPanel.Visibility = string.Equals(pivotName, "Settings", StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
        SectionsPanel.Visibility = string.Equals(pivotName, "Sections", StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
        BreaksPanel.Visibility = string.Equals(pivotName, "Breaks", StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
        SpeakersPanel.Visibility = string.Equals(pivotName, "Speakers", StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// If the pivot is clicked again before ContextIdle, the earlier queued checkpoints log against
    /// the new stopwatch and pivot name.
    /// </summary>
    private void LogPivotSelectionCheckpoint(string checkpoint)
    {
        if (_pivotSelectionStopwatch == null)
        {
            return;
        }

        LogPerformance($"SectionEditor pivot checkpoint. Pivot={_pendingPivotDiagnosticsName}; Checkpoint={checkpoint}; ElapsedMs={_pivotSelectionStopwatch.ElapsedMilliseconds}; SectionContainers={CountRealizedRows(SectionGrid)}; BreakContainers={CountRealizedRows(BreakGrid)}; SpeakerContainers={CountRealizedRows(SpeakerGrid)}");
        if (string.Equals(checkpoint, "ContextIdle", StringComparison.Ordinal))
        {
            _pivotSelectionStopwatch = null;
            _pendingPivotDiagnosticsName = null;
        }
    }

    private string GetSelectedPivotName()
    {
        if (EditorPivot.SelectedItem is ListBoxItem item && item.Tag is string name)
        {
            return name;
        }
        return "(unknown)";
    }

    /// <summary>
    /// Returns how many row containers are generated, not how many items exist: ContainerFromIndex
    /// yields null for rows the grid has not created, and those are skipped.
    /// </summary>
    private static int CountRealizedRows(DataGrid grid)
    {
        int count = 0;
        for (int i = 0; i < grid.Items.Count; i++)
        {
            if (grid.ItemContainerGenerator.ContainerFromIndex(i) is DataGridRow)
            {
                count++;
            }
        }
        return count;
    }

    private static void LogPerformance(string message)
    {
        ShareDiagnostics.Write("PERF " + message);
    }

    private void ApplyPowerPointTimerUiState()
    {
        // Only the timer mode changes the UI: the file chooser and launch option are hidden, and
        // the import action is relabelled as a refresh.
        if (!_isPowerPointTimer)
        {
            return;
        }

        TxtPowerPointFileLabel.Text = "PowerPoint timer";
        BtnBrowsePresentation.Visibility = Visibility.Collapsed;
        BtnClearPresentation.Visibility = Visibility.Collapsed;
        ChkLaunchPowerPointOnOpen.Visibility = Visibility.Collapsed;
        TxtImportPowerPointAction.Text = "Refresh from PowerPoint";
        BtnImportPpt.ToolTip = "Refresh sections, slide counts, speakers, callouts, and slide timing directives from the PowerPoint presentation.";
    }

    private void UpdatePowerPointAvailability()
    {
        if (_powerPointAvailabilityRefreshInProgress)
        {
            return;
        }

        _powerPointAvailabilityRefreshInProgress = true;
        // The task is discarded on purpose; errors are handled inside the async method, whose
        // finally block clears the in-progress flag.
        _ = UpdatePowerPointAvailabilityAsync();
    }

    private async Task UpdatePowerPointAvailabilityAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        LogPerformance($"PowerPoint availability started. HasPath={!string.IsNullOrWhiteSpace(_presentationPath)}; PathExists={!string.IsNullOrWhiteSpace(_presentationPath) && File.Exists(_presentationPath)}");
        try
        {
            // An existing local file counts as available without asking the slide service; only
            // when it is missing is the service probed for open presentations or slide-show
            // sections.
            bool available = !string.IsNullOrWhiteSpace(_presentationPath) && File.Exists(_presentationPath);
            if (!available)
            {
                available = await RunOnStaThreadAsync(() =>
                    _powerPointService.TryGetPresentationNames().Count > 0 || _powerPointService.TryLoadSectionsFromSlideShow().Count > 0);
            }

            IsPowerPointAvailable = available;
            PowerPointImportToolTip = available
                ? "Import sections and slide counts from the active PowerPoint presentation."
                : "Open PowerPoint with a presentation to import sections.";
            OnPropertyChanged("IsPowerPointAvailable");
            OnPropertyChanged("PowerPointImportToolTip");
            // Set only on a successful probe; the catch path leaves it unchanged.
            _powerPointAvailabilityInitialized = true;
            LogPerformance($"PowerPoint availability completed. Available={available}; ElapsedMs={stopwatch.ElapsedMilliseconds}");
        }
        catch (Exception ex)
        {
            // If the probe throws, availability falls back to the file check alone, and the
            // tooltip text refers to the selected presentation instead of the active one.
            IsPowerPointAvailable = !string.IsNullOrWhiteSpace(_presentationPath) && File.Exists(_presentationPath);
            PowerPointImportToolTip = IsPowerPointAvailable
                ? "Import sections and slide counts from the selected PowerPoint presentation."
                : "Open PowerPoint with a presentation to import sections.";
            OnPropertyChanged("IsPowerPointAvailable");
            OnPropertyChanged("PowerPointImportToolTip");
            LogPerformance($"PowerPoint availability failed. FallbackAvailable={IsPowerPointAvailable}; ElapsedMs={stopwatch.ElapsedMilliseconds}; Error={ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _powerPointAvailabilityRefreshInProgress = false;
        }
    }

    /// <summary>
    /// Only break rows with a positive slide id are looked up; with none, the method returns before
    /// any call to the slide service.
    /// </summary>
    private async Task ResolveBreakSlideIndexesAsync()
    {
        var stopwatch = Stopwatch.StartNew();
        List<BreakRow> rowsWithSlideIds = _breakRows.Where(row => row.BreakSlideId > 0).ToList();
        if (rowsWithSlideIds.Count == 0)
        {
            LogPerformance("Break slide index resolution skipped. RowsWithSlideIds=0");
            return;
        }

        // The path is read into a local before the await, so the lookup uses the value current
        // when resolution started.
        string presentationPath = _presentationPath;
        LogPerformance($"Break slide index resolution started. RowsWithSlideIds={rowsWithSlideIds.Count}");
        int[] slideIndexes = await RunOnStaThreadAsync(() =>
            rowsWithSlideIds.Select(row => _powerPointService.TryGetSlideIndexById(row.BreakSlideId, presentationPath)).ToArray());

        // Results line up with rowsWithSlideIds by position, because Select keeps order. A result
        // of zero or less leaves that row's index as it was; for example, results [4, 0] update
        // only the first row.
        for (int i = 0; i < rowsWithSlideIds.Count && i < slideIndexes.Length; i++)
        {
            if (slideIndexes[i] > 0)
            {
                rowsWithSlideIds[i].BreakSlideIndex = slideIndexes[i];
            }
        }
        LogPerformance($"Break slide index resolution completed. RowsWithSlideIds={rowsWithSlideIds.Count}; ElapsedMs={stopwatch.ElapsedMilliseconds}");
    }

    private void Rows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        // Rows leaving the collection are unhooked and arriving rows hooked, so row edits keep
        // reaching UpdateTotals without handlers piling up on removed rows.
        if (e.OldItems != null)
        {
            foreach (object item in e.OldItems)
            {
                ((SectionRow)item).PropertyChanged -= Row_PropertyChanged;
            }
        }
        if (e.NewItems != null)
        {
            foreach (object item in e.NewItems)
            {
                ((SectionRow)item).PropertyChanged += Row_PropertyChanged;
            }
        }
        OnPropertyChanged("ShowSectionEmptyState");
        UpdateTotals();
    }

    private void BreakRows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (object item in e.OldItems)
            {
                ((BreakRow)item).PropertyChanged -= BreakRow_PropertyChanged;
            }
        }
        if (e.NewItems != null)
        {
            foreach (object item in e.NewItems)
            {
                ((BreakRow)item).PropertyChanged += BreakRow_PropertyChanged;
            }
        }
        // Breaks are renumbered on every add, remove or move, before the empty state and totals
        // are refreshed.
        RenumberBreakRows();
        OnPropertyChanged("ShowBreakEmptyState");
        UpdateTotals();
    }

    private void SpeakerRows_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged("ShowSpeakerEmptyState");
    }

    private void NotifyEmptyStatePropertiesChanged()
    {
        OnPropertyChanged("ShowSectionEmptyState");
        OnPropertyChanged("ShowBreakEmptyState");
        OnPropertyChanged("ShowSpeakerEmptyState");
    }

    private void Row_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only duration and slide-count changes can alter the totals; other edits skip the
        // recompute.
        if (e.PropertyName is "DurationText" or "Slides")
        {
            UpdateTotals();
        }
    }

    private void BreakRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "DurationText" or "DurationMinutes")
        {
            UpdateTotals();
        }
    }

    /// <summary>
    /// Worked example: sections of 125s and 200s give 325s, which rounds up to 6 minutes; a
    /// 60-minute total with breaks of 10 and -5 minutes counts 10 break minutes (negatives clamp to
    /// 0), leaving 50 available and 44 remaining. With 55 allocated instead, remaining is 0 and
    /// over is 5, shown as "-" plus 5 minutes.
    /// </summary>
    private void UpdateTotals()
    {
        int allocatedMinutes = (int)Math.Ceiling(_rows.Sum(r => r.DurationSeconds) / 60d);
        int breakMinutes = _breakRows.Sum(r => Math.Max(0, r.DurationMinutes));
        int availableMinutes = GetAvailableMinutesForSections();
        int remainingMinutes = Math.Max(0, availableMinutes - allocatedMinutes);
        // Over-allocation is reported only when some time is available, so with no total set, or
        // breaks using all of it, there is never a warning.
        int overAllocatedMinutes = availableMinutes > 0 ? Math.Max(0, allocatedMinutes - availableMinutes) : 0;

        TxtTotalAllocated.Text = FormatHoursMinutes(allocatedMinutes);
        TxtBreakTotal.Text = FormatHoursMinutes(breakMinutes);
        TxtAvailableForSlides.Text = FormatHoursMinutes(availableMinutes);
        TxtRemainingTime.Text = overAllocatedMinutes > 0
            ? "-" + FormatHoursMinutes(overAllocatedMinutes)
            : FormatHoursMinutes(remainingMinutes);
        TxtRemainingDetail.Text = overAllocatedMinutes > 0
            ? FormatHoursMinutes(overAllocatedMinutes) + " over allocated"
            : remainingMinutes > 0
                ? FormatHoursMinutes(remainingMinutes) + " remaining"
                : "No remaining time";
        SetBreakdownBar(allocatedMinutes, breakMinutes, availableMinutes, remainingMinutes, overAllocatedMinutes);

        bool isOverAllocated = availableMinutes > 0 && allocatedMinutes > availableMinutes;
        WarnOverAllocated.Visibility = isOverAllocated ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Sets star widths, so each column's share of the bar is proportional to its minutes.
    /// </summary>
    private void SetBreakdownBar(int allocatedMinutes, int breakMinutes, int availableForSectionsMinutes, int remainingMinutes, int overAllocatedMinutes)
    {
        // When over-allocated, the allocated part is capped at the available minutes and the
        // excess is drawn in its own column; for example, 55 allocated against 50 available draws
        // 50 plus 5.
        int allocatedBarMinutes = overAllocatedMinutes > 0
            ? Math.Min(Math.Max(0, allocatedMinutes), Math.Max(0, availableForSectionsMinutes))
            : Math.Max(0, allocatedMinutes);

        // With nothing to show, the remaining column takes the whole bar so the bar still renders
        // as empty.
        if (allocatedBarMinutes + Math.Max(0, breakMinutes) + Math.Max(0, remainingMinutes) + Math.Max(0, overAllocatedMinutes) <= 0)
        {
            AllocatedBarColumn.Width = new GridLength(0d, GridUnitType.Star);
            BreakBarColumn.Width = new GridLength(0d, GridUnitType.Star);
            RemainingBarColumn.Width = new GridLength(1d, GridUnitType.Star);
            OverAllocatedBarColumn.Width = new GridLength(0d, GridUnitType.Star);
            return;
        }

        AllocatedBarColumn.Width = new GridLength(allocatedBarMinutes, GridUnitType.Star);
        BreakBarColumn.Width = new GridLength(Math.Max(0, breakMinutes), GridUnitType.Star);
        RemainingBarColumn.Width = new GridLength(Math.Max(0, remainingMinutes), GridUnitType.Star);
        OverAllocatedBarColumn.Width = new GridLength(Math.Max(0, overAllocatedMinutes), GridUnitType.Star);
    }

    private int GetAvailableMinutesForSections()
    {
        // A total of zero or less means no limit, so no minutes are reported as available for
        // sections.
        if (_totalAvailableMinutes <= 0)
        {
            return 0;
        }
        // Break minutes are clamped at zero here as in UpdateTotals, and the result never goes
        // below zero even if breaks exceed the total.
        return Math.Max(0, _totalAvailableMinutes - _breakRows.Sum(r => Math.Max(0, r.DurationMinutes)));
    }

    private void TxtTotalAvailable_LostFocus(object sender, RoutedEventArgs e)
    {
        CommitTotalAvailable();
    }

    private void CommitTotalAvailable()
    {
        // Text that does not parse resets the total to 0, which removes the limit; valid text is
        // rewritten in the standard hours-and-minutes format.
        if (!TryParseDurationMinutes(TxtTotalAvailable.Text, out int minutes))
        {
            minutes = 0;
            TxtTotalAvailable.Text = FormatHoursMinutes(0);
        }
        else
        {
            TxtTotalAvailable.Text = FormatHoursMinutes(minutes);
        }
        _totalAvailableMinutes = minutes;
        UpdateTotals();
    }
}
