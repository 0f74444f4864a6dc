/*
 * Keeps the live state of a timed presentation and exposes it to WPF bindings as properties,
 * commands and events. A 100 ms DispatcherTimer calls OnTimerTick, which recomputes total, section
 * and break time from wall-clock anchors, grows an overrunning section and spreads the leftover
 * budget over later sections. Slide-show status, host status pushes in a shared session and
 * notes-scan data arrive through public Update, Apply and Load methods, which refresh slide,
 * speaker and per-slide limit maps and their version-keyed caches. While a run is open, each slide
 * and break visit is also recorded into a PresentationSession. Setters raise PropertyChanged for
 * every computed property they affect.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Threading;
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.Services.Sync;

namespace Timerinator.ViewModels
{
    /// <summary>
    /// No locking is used anywhere: the timer path runs on the dispatcher thread because
    /// DispatcherTimer raises Tick there, and the ObservableCollections it edits are bound to the
    /// UI.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Drives OnTimerTick; it is started for a run, a scheduled start countdown or a break, and
        /// stopped by Stop, Pause, CancelDelayedStart, MarkSharedSessionEnded and the loaders.
        /// </summary>
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Written through the State setter everywhere except ApplyRemoteStatus, which assigns the
        /// field directly and raises its own shorter list of notifications.
        /// </summary>
        private TimerState _state;
        /// <summary>
        /// Index into Sections; CurrentSection yields null when it falls outside the list, and
        /// OnTimerTick stops the run in that case.
        /// </summary>
        private int _currentSectionIndex;
        private bool _alwaysOnTop = true;
        private bool _transparentWindow = true;
        private bool _isPaceAnalysisPanelVisible = true;
        private bool _isTimerLoading;
        private string? _powerPointPath;
        private string _presentationName = "My Presentation";
        private string _presentationTitle = "My Presentation";
        private string? _remoteStartSessionCode;
        private string? _remoteStartParticipantCode;
        private string? _remoteStartPresenterCode;
        /// <summary>
        /// Time of day the user picks; StartDelayed turns it into the next concrete occurrence
        /// stored in _scheduledStartDateTime, and TryComputeTimedBreakTimelineOffsetSeconds
        /// measures fixed break times from it.
        /// </summary>
        private TimeOnly? _scheduledStartTime;
        /// <summary>
        /// Concrete moment a scheduled start fires, null whenever no countdown is pending. Start
        /// also uses it, once passed, as the exact run start, so a tick that fires late loses no
        /// time.
        /// </summary>
        private DateTime? _scheduledStartDateTime;
        private bool _isDelayedStartActive;
        /// <summary>
        /// Budget the total countdown runs against, captured from TotalBudgetDuration at Start and
        /// Stop; while running or paused only ApplyRemoteStatus changes it, and
        /// RefreshTotalBudgetIfIdle recomputes it only when idle.
        /// </summary>
        private TimeSpan _totalStartDuration = TimeSpan.Zero;
        /// <summary>
        /// Never accumulated tick by tick; SynchronizeWallClockElapsed rebuilds it as
        /// _totalElapsedBeforeRun plus the time since _totalRunStartedAt, so missed or late ticks
        /// cannot make the clock drift.
        /// </summary>
        private TimeSpan _totalElapsed = TimeSpan.Zero;
        /// <summary>
        /// Full countdown length captured when the scheduled start was set and exposed as
        /// DelayedStartTotal for progress; OnTimerTick zeroes it once the countdown fires.
        /// </summary>
        private TimeSpan _delayedStartDuration = TimeSpan.Zero;
        /// <summary>
        /// Slide the deck should open on after a scheduled start fires; set in Start, handed out
        /// once by ConsumePendingDelayedStartSlideIndex and cleared by the loaders.
        /// </summary>
        private int? _pendingDelayedStartSlideIndex;
        private int _startOffsetMinutes;
        /// <summary>
        /// Zero or less means no outside time limit: TotalBudgetDuration then uses sections plus
        /// breaks, and IsTotalExceedingAvailableTime stays false.
        /// </summary>
        private int _totalAvailableMinutes;
        private bool _isPptSlideShowActive;
        private int _currentSlideIndexInSection;
        private int _currentSlideCountInSection;
        private bool _isCurrentSectionOvertime;
        private bool _isTotalOvertime;
        /// <summary>
        /// Slide position fields are 1-based as reported by the slide show; 0 means no live
        /// position, so slide timing, speaker lookups and navigation checks treat the slide as
        /// absent.
        /// </summary>
        private int _currentSlideIndexInPresentation;
        private int _currentSlideId;
        private int _currentAnimationStep;
        /// <summary>
        /// -1 means no break is running; IsOnBreak also rejects any index outside Breaks, so a
        /// stale value left after breaks are removed reads as not on break.
        /// </summary>
        private int _currentBreakIndex = -1;
        /// <summary>
        /// Scheduled break resume: _breakDelayedResumeDateTime is non-null exactly while a resume
        /// is pending, the total is the countdown length at scheduling time, and the slide fields
        /// name the slide to return to.
        /// </summary>
        private TimeSpan _breakDelayedResumeTotal = TimeSpan.Zero;
        private int _breakResumeSlideIndex;
        private int _breakResumeSlideId;
        private DateTime? _breakDelayedResumeDateTime;
        /// <summary>
        /// Set when a scheduled resume ends the break by itself; read and cleared once by
        /// ConsumeSuppressNextBreakResumePrompt.
        /// </summary>
        private bool _suppressNextBreakResumePrompt;
        /// <summary>
        /// Open run record, null outside a run. Every slide and break timing method returns early
        /// without it, and GetOrCreateSlideTiming throws if reached without one.
        /// </summary>
        private PresentationSession? _currentSession;
        /// <summary>
        /// Slide being timed right now for the session record; a null _activeSlideStartedAt means
        /// no slide visit is open.
        /// </summary>
        private DateTime? _activeSlideStartedAt;
        private int _activeSlideId;
        private int _activeSlideIndex;
        /// <summary>
        /// Break visit being timed for the session record, with -1 as the no-break index; kept
        /// apart from the break countdown clock below.
        /// </summary>
        private DateTime? _activeBreakStartedAt;
        private int _activeBreakTimingIndex = -1;
        /// <summary>
        /// Break index to the timeline second at which that break actually began, captured from the
        /// slide position; these values override planned positions in ComputeBreakTimelineOffsets.
        /// </summary>
        private readonly Dictionary<int, double> _breakRuntimeTimelineOffsets = new();
        /// <summary>
        /// Each clock pair reads as elapsed = ElapsedBeforeRun + (now - RunStartedAt). A null
        /// RunStartedAt freezes that clock, and pausing or switching between break and section
        /// first banks the current value into ElapsedBeforeRun.
        /// </summary>
        private DateTime? _totalRunStartedAt;
        private TimeSpan _totalElapsedBeforeRun = TimeSpan.Zero;
        private DateTime? _currentSectionRunStartedAt;
        private TimeSpan _currentSectionElapsedBeforeRun = TimeSpan.Zero;
        private DateTime? _currentBreakRunStartedAt;
        private TimeSpan _currentBreakElapsedBeforeRun = TimeSpan.Zero;
        /// <summary>
        /// The PaceAnalysis result is reused while _cachedPaceAnalysisVersion equals
        /// _paceAnalysisVersion; every invalidation bumps the latter, and the initial -1 guarantees
        /// a miss on the first read.
        /// </summary>
        private PaceAnalysisResult? _cachedPaceAnalysis;
        private long _cachedPaceAnalysisVersion = -1;
        private long _paceAnalysisVersion;
        /// <summary>
        /// Maps each speaker's trimmed id, name and initials, case-insensitively, to that speaker.
        /// TryAdd keeps the first speaker for a repeated key, so the order in Speakers decides
        /// ties.
        /// </summary>
        private readonly Dictionary<string, Speaker> _speakerLookup = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Slide numbers above zero that start a speaker assignment, sorted ascending for the
        /// binary search in FindSpeakerAssignmentIndex.
        /// </summary>
        private int[] _orderedSpeakerAssignmentSlides = [];
        /// <summary>
        /// Reference at the lowest assigned slide; slides before any assignment resolve to it
        /// rather than to nobody.
        /// </summary>
        private string? _firstSpeakerRef;
        /// <summary>
        /// Derived lists with version stamps: a cached list is reused only while its stamps equal
        /// the current section, speaker or callout versions, and the -1 stamps force the first
        /// build.
        /// </summary>
        private IReadOnlyList<SpeakerChangeInfo>? _cachedSpeakerChanges;
        private IReadOnlyList<SlideCalloutInfo>? _cachedSlideCallouts;
        private int _sectionsVersion;
        private int _speakerVersion;
        private int _slideCalloutVersion;
        private int _cachedSpeakerChangesSectionsVersion = -1;
        private int _cachedSpeakerChangesSpeakerVersion = -1;
        private int _cachedSlideCalloutsSectionsVersion = -1;
        private int _cachedSlideCalloutsVersion = -1;
        /// <summary>
        /// Sharing flags: _isSharing marks this instance as the publishing side,
        /// _isConnectedAsClient marks it as a receiver, and _isSharedSessionEnded switches every
        /// control off once a shared session closes.
        /// </summary>
        private bool _isSharing;
        private bool _isConnectedAsClient;
        private bool _isTrustedSpeaker;
        private bool _isSharedSessionEnded;
        /// <summary>
        /// Connection flag per speaker id, compared case-insensitively; replaced as a whole by
        /// SetSpeakerConnectionStatuses.
        /// </summary>
        private IReadOnlyDictionary<string, bool> _speakerConnectionStatuses =
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        private string _mySpeakerName = "";
        private string _mySpeakerId = "";
        private string _activeControlSpeakerId = "";
        private string _hostSpeakerId = "";
        private ClientSignalMessage? _activeClientSignal;
        /// <summary>
        /// _suppressDirty makes MarkDirty a no-op during loads and RunWithoutDirtyTracking, so
        /// programmatic changes are not reported as unsaved edits.
        /// </summary>
        private bool _isDirty;
        private bool _suppressDirty;
        /// <summary>
        /// Slide elapsed time pushed by the host; while set it replaces local measurement in
        /// CurrentSlideElapsed, and live slide status updates and loads clear it.
        /// </summary>
        private TimeSpan? _currentSlideElapsedOverride;

        public ObservableCollection<Speaker> Speakers { get; } = [];
        /// <summary>
        /// 1-based slide number in the whole deck mapped to a speaker reference (id, name or
        /// initials). An assignment holds from its slide until the next assigned slide.
        /// </summary>
        public Dictionary<int, string> SlideSpeakerMap { get; private set; } = new();
        private Dictionary<int, string> _slideCalloutMap = new();
        /// <summary>
        /// Per-slide limits in seconds. The synced maps come from saved data or ApplySpeakers, the
        /// notes maps from ApplyNotesData, and the two effective maps are their merge with notes
        /// winning per key; CurrentSlideMaximum tries the slide-id map before the index map.
        /// </summary>
        private Dictionary<int, double> _slideMaximumSecondsMap = new();
        private Dictionary<int, double> _syncedSlideMaximumSecondsMap = new();
        private Dictionary<int, double> _notesSlideMaximumSecondsMap = new();
        private Dictionary<int, double> _slideMaximumSecondsBySlideIdMap = new();
        private Dictionary<int, double> _syncedSlideMaximumSecondsBySlideIdMap = new();
        private Dictionary<int, double> _notesSlideMaximumSecondsBySlideIdMap = new();
        /// <summary>
        /// Animation step count per slide index, used only by the visual index calculations; slide
        /// status updates store only positive counts.
        /// </summary>
        private Dictionary<int, int> _slideAnimationStepCountsMap = new();
        /// <summary>
        /// Limit pushed by the host for the current slide; clients read only this value, and null
        /// means no limit.
        /// </summary>
        private double? _currentSlideMaximumSecondsOverride;
        public ObservableCollection<PresentationSection> Sections { get; } = [];
        public ObservableCollection<PresentationBreak> Breaks { get; } = [];
        public ObservableCollection<PresentationSession> Sessions { get; } = [];

        /// <summary>
        /// Raised after almost every visible change, not only on timer ticks, so listeners can
        /// redraw without subscribing to each property.
        /// </summary>
        public event EventHandler? Tick;
        /// <summary>
        /// Carries the new section index whenever a section change should move the slide show to
        /// that section; changes that came from the slide show itself do not raise it.
        /// </summary>
        public event EventHandler<int>? SectionSelected;
        public event EventHandler? BreakDelayedStartRequested;
        public event EventHandler? PresentationSessionCompleted;

        /// <summary>
        /// With no sections, breaks or available minutes yet, TotalBudgetDuration is zero when read
        /// at the end of this constructor.
        /// </summary>
        public MainViewModel()
        {
            // Ticks every 100 ms; elapsed values come from wall-clock anchors, so the interval
            // only sets how often the display refreshes and the checks in OnTimerTick run.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(TickMs),
            };
            _timer.Tick += OnTimerTick;

            // Each CanExecute lambda re-reads the matching Can* property;
            // RaiseCommandCanExecuteChanged re-queries them after state changes.
            StartCommand = new RelayCommand(Start, () => CanStart);
            DelayedStartCommand = new RelayCommand(StartDelayed, () => CanDelayedStart);
            StopCommand = new RelayCommand(Stop, () => CanStop);
            PauseCommand = new RelayCommand(Pause, () => CanPause);
            ResumeCommand = new RelayCommand(Resume, () => CanResume);
            SkipCommand = new RelayCommand(Skip, () => CanSkip);
            PlayPauseCommand = new RelayCommand(PlayPause, () => CanPlayPause);
            StartBreakCommand = new RelayCommand(StartNextBreak, () => CanStartBreak);
            EndBreakCommand = new RelayCommand(EndCurrentBreak, () => CanEndBreak);
            ScheduleBreakResumeCommand = new RelayCommand(RequestBreakDelayedStart, () => CanScheduleBreakResume);
            RestartCommand = new RelayCommand(Restart, () => CanRestart);

            _totalStartDuration = TotalBudgetDuration;

            // Adding, removing or replacing sections bumps the section version and drops the
            // speaker-change and callout caches; edits inside an existing section raise no
            // CollectionChanged and so do not run this handler.
            Sections.CollectionChanged += (_, _) =>
            {
                InvalidateSectionDerivedCaches();
                MarkDirty();
            };
            // Every add or remove rebuilds the whole lookup, so a Clear followed by N adds
            // rebuilds it N+1 times; in exchange the lookup is current as soon as each speaker is
            // added.
            Speakers.CollectionChanged += (_, _) =>
            {
                RebuildSpeakerLookup();
                InvalidateSpeakerDerivedCaches();
                MarkDirty();
            };
            // Break edits change the idle budget, the timeline and the pace input, hence the
            // invalidation and the full NotifyBreaksChanged refresh.
            Breaks.CollectionChanged += (_, _) =>
            {
                InvalidatePaceAnalysis();
                MarkDirty();
                NotifyBreaksChanged();
            };
            Sessions.CollectionChanged += (_, _) => MarkDirty();
        }

        /// <summary>
        /// Only bumps the version; the next PaceAnalysis read recomputes, so many invalidations
        /// within one tick cost a single analysis.
        /// </summary>
        private void InvalidatePaceAnalysis()
        {
            _paceAnalysisVersion++;
        }

        /// <summary>
        /// Slide ranges of speaker changes and callouts depend on section slide counts, so both
        /// caches and the pace result go stale together.
        /// </summary>
        private void InvalidateSectionDerivedCaches()
        {
            _sectionsVersion++;
            _cachedSpeakerChanges = null;
            _cachedSlideCallouts = null;
            InvalidatePaceAnalysis();
        }

        /// <summary>
        /// Only speaker changes depend on speaker identity; callouts do not, so their cache
        /// survives.
        /// </summary>
        private void InvalidateSpeakerDerivedCaches()
        {
            _speakerVersion++;
            _cachedSpeakerChanges = null;
        }

        private void InvalidateSlideCalloutDerivedCaches()
        {
            _slideCalloutVersion++;
            _cachedSlideCallouts = null;
        }

        /// <summary>
        /// Adds id, then name, then initials for each speaker in order; with TryAdd the earlier
        /// entry wins, so a later speaker whose initials equal an earlier speaker's name cannot
        /// take that key.
        /// </summary>
        private void RebuildSpeakerLookup()
        {
            _speakerLookup.Clear();
            foreach (var speaker in Speakers)
            {
                AddSpeakerLookup(speaker.Id, speaker);
                AddSpeakerLookup(speaker.Name, speaker);
                AddSpeakerLookup(speaker.Initials, speaker);
            }
        }

        private void AddSpeakerLookup(string? key, Speaker speaker)
        {
            // Blank keys are skipped and stored keys are trimmed; lookups use the reference
            // exactly as given.
            if (string.IsNullOrWhiteSpace(key))
            {
                return;
            }

            _speakerLookup.TryAdd(key.Trim(), speaker);
        }

        /// <summary>
        /// Keys above zero only, sorted: a map {9:B, 1:A, 5:A} gives [1, 5, 9] and first reference
        /// A. Rebuilding bumps the speaker version because SpeakerChanges depends on the map as
        /// well.
        /// </summary>
        private void RebuildSpeakerAssignmentLookup()
        {
            _orderedSpeakerAssignmentSlides = SlideSpeakerMap.Keys
                .Where(slide => slide > 0)
                .OrderBy(slide => slide)
                .ToArray();
            _firstSpeakerRef = _orderedSpeakerAssignmentSlides.Length > 0
                ? SlideSpeakerMap[_orderedSpeakerAssignmentSlides[0]]
                : null;
            InvalidateSpeakerDerivedCaches();
        }

        private void EnsureSpeakerAssignmentLookupCurrent()
        {
            // Compares only the array length with the map's key count, so it catches entries added
            // or removed in place; ApplySpeakers, ApplyNotesData and the loaders rebuild
            // explicitly.
            if (_orderedSpeakerAssignmentSlides.Length != SlideSpeakerMap.Count)
            {
                RebuildSpeakerAssignmentLookup();
            }
        }

        private const int TickMs = 100;

        public void Start()
        {
            // Starts a fresh run from the first section: every section and break is reset, a new
            // session record opens and all clocks are anchored at runStart.
            if (!CanStart)
            {
                return;
            }

            var now = DateTime.Now;
            var wasDelayedStart = IsDelayedStartActive;
            // A scheduled start that fired after its moment anchors at the scheduled time itself;
            // any other start truncates now to the whole second, e.g. 10:00:05.730 becomes
            // 10:00:05.
            var runStart = _scheduledStartDateTime is { } scheduledStart && scheduledStart <= now
                ? scheduledStart
                : TimerClockSecond(now);
            // Captured before the flag is cleared below, because IsDelayedStartActive is what
            // marks this call as the end of a countdown.
            if (wasDelayedStart)
            {
                _pendingDelayedStartSlideIndex = DelayedStartSlideIndex;
            }

            IsDelayedStartActive = false;
            _scheduledStartDateTime = null;

            // Runtime state of all sections and breaks is reset, and break positions captured in
            // an earlier run are dropped so the timeline shows planned positions again.
            ResetAllSections();
            ResetAllBreaks();
            _breakRuntimeTimelineOffsets.Clear();
            CurrentBreakIndex = -1;
            CurrentSectionIndex = 0;
            _totalStartDuration = TotalBudgetDuration;
            // The start offset counts as time already used, capped at the budget: an offset of 10
            // min against a 60 min budget begins at 10:00 elapsed, an offset of 90 at 60:00.
            _totalElapsedBeforeRun = TimeSpan.FromMinutes(Math.Min(StartOffsetMinutes, _totalStartDuration.TotalMinutes));
            _totalRunStartedAt = runStart;
            // Computed right away so a start anchored in the past shows its catch-up time on the
            // first frame; PositiveElapsed yields zero while runStart is still ahead of now.
            _totalElapsed = _totalElapsedBeforeRun + PositiveElapsed(runStart, now);
            _currentSectionElapsedBeforeRun = TimeSpan.Zero;
            _currentSectionRunStartedAt = runStart;
            // The first section gets the same catch-up as the total, with nothing banked before
            // this run.
            if (CurrentSection is not null)
            {
                CurrentSection.Elapsed = PositiveElapsed(runStart, now);
            }

            _currentBreakElapsedBeforeRun = TimeSpan.Zero;
            _currentBreakRunStartedAt = null;
            IsCurrentSectionOvertime = false;
            IsTotalOvertime = false;
            // Opens the session record at the anchored start, closing any record still open first.
            BeginPresentationSession(runStart);
            // State must be Running before ResumeActiveTiming, which does nothing otherwise; the
            // setter also refreshes command and toolbar states.
            State = TimerState.Running;
            ResumeActiveTiming();
            OnPropertyChanged(nameof(TotalElapsed));
            OnPropertyChanged(nameof(TotalRemainingDisplay));
            _timer.Start();
        }

        public void Stop()
        {
            // Ends the run and returns everything to the not-started layout: the session record
            // closes, sections and breaks reset and the budget is recomputed from current
            // settings.
            if (!CanStop)
            {
                return;
            }

            // Brings the clocks up to now while State is still Running; the resets below then
            // clear those values.
            SynchronizeWallClockElapsed(DateTime.Now);
            _timer.Stop();
            // Closes open slide and break visits, stamps EndedAt and raises
            // PresentationSessionCompleted before the run state is discarded.
            EndPresentationSession();
            ClearRuntimeClockAnchors();

            IsDelayedStartActive = false;
            _scheduledStartDateTime = null;

            ResetAllSections();
            ResetAllBreaks();
            CurrentBreakIndex = -1;
            CurrentSectionIndex = 0;
            _totalElapsed = TimeSpan.Zero;
            _totalStartDuration = TotalBudgetDuration;
            IsCurrentSectionOvertime = false;
            IsTotalOvertime = false;
            State = TimerState.Stopped;

            OnPropertyChanged(nameof(TotalElapsed));
            OnPropertyChanged(nameof(TotalRemainingDisplay));
            OnPropertyChanged(nameof(TotalRemaining));
            // Raised by hand because the timer is stopped and no further tick will redraw.
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Pause()
        {
            if (!CanPause)
            {
                return;
            }

            // During a scheduled countdown there is no run to freeze, so pausing cancels the
            // countdown.
            if (IsDelayedStartActive)
            {
                CancelDelayedStart();
                return;
            }

            // Banks each clock's value into its ElapsedBeforeRun and nulls its anchor, which
            // freezes total, section and break time until Resume re-anchors them.
            SynchronizeWallClockElapsed(DateTime.Now);
            _totalElapsedBeforeRun = _totalElapsed;
            _totalRunStartedAt = null;
            _currentSectionElapsedBeforeRun = CurrentSection?.Elapsed ?? TimeSpan.Zero;
            _currentSectionRunStartedAt = null;
            _currentBreakElapsedBeforeRun = CurrentBreak?.Elapsed ?? TimeSpan.Zero;
            _currentBreakRunStartedAt = null;
            // Closes the open slide or break visit so paused time is not added to the session
            // record.
            PauseActiveTiming();
            _timer.Stop();
            State = TimerState.Paused;
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Resume()
        {
            if (!CanResume)
            {
                return;
            }

            // All resumed clocks anchor at the whole second, so the first update already includes
            // the part of the current second that has passed.
            var runStart = DateTime.Now;
            _totalElapsedBeforeRun = _totalElapsed;
            _totalRunStartedAt = TimerClockSecond(runStart);
            // On a break the break clock resumes unless a scheduled resume is pending, in which
            // case break time stays frozen and the resume countdown governs; the section clock
            // stays frozen either way.
            if (IsOnBreak)
            {
                _currentBreakElapsedBeforeRun = CurrentBreak?.Elapsed ?? TimeSpan.Zero;
                _currentBreakRunStartedAt = IsBreakDelayedResumeActive
                    ? null
                    : TimerClockSecond(runStart);
                _currentSectionRunStartedAt = null;
            }
            else
            {
                // Off break only the section clock resumes, continuing from its banked elapsed
                // time.
                _currentSectionElapsedBeforeRun = CurrentSection?.Elapsed ?? TimeSpan.Zero;
                _currentSectionRunStartedAt = TimerClockSecond(runStart);
                _currentBreakRunStartedAt = null;
            }

            // Setting Running before ResumeActiveTiming is required, since that method ignores any
            // other state.
            State = TimerState.Running;
            ResumeActiveTiming();
            _timer.Start();
        }

        // ── Breaks ───────────────────────────────────────────────────────────────
        public void StartNextBreak()
        {
            // Picks the first break in list order that is not complete, regardless of where it
            // sits on the timeline; does nothing once every break is done.
            if (!CanStartBreak)
            {
                return;
            }

            var nextIndex = Breaks.ToList().FindIndex(b => !b.IsComplete);
            if (nextIndex < 0)
            {
                return;
            }

            StartBreak(nextIndex);
        }

        /// <summary>
        /// A break can start only during a run with no other break active, and only if it has not
        /// been completed yet.
        /// </summary>
        public bool CanStartBreakAt(int breakIndex)
            => CanStartBreak && breakIndex >= 0 && breakIndex < Breaks.Count && !Breaks[breakIndex].IsComplete;

        public void StartBreak(int breakIndex)
        {
            // Switches a running or paused run onto the given break: the section clock freezes,
            // the break clock starts from zero and the total keeps running.
            if (!CanStartBreakAt(breakIndex))
            {
                return;
            }

            var now = DateTime.Now;
            // Read before any change, because a paused run has no total anchor and needs one
            // below.
            var wasPaused = State == TimerState.Paused;
            // Banks section time up to now while still off break; once CurrentBreakIndex changes,
            // synchronization would update the break instead of the section.
            SynchronizeWallClockElapsed(now);
            EndActiveSlideTiming(now);
            // A break always restarts from zero, even if it was begun before and left without
            // completing.
            Breaks[breakIndex].Elapsed = TimeSpan.Zero;
            _currentSectionElapsedBeforeRun = CurrentSection?.Elapsed ?? TimeSpan.Zero;
            _currentSectionRunStartedAt = null;
            _currentBreakElapsedBeforeRun = TimeSpan.Zero;
            _currentBreakRunStartedAt = TimerClockSecond(now);
            // While running, the total clock keeps its anchor, so break time counts toward total
            // elapsed; a paused run gets a fresh anchor here because starting a break also resumes
            // it.
            if (wasPaused)
            {
                _totalElapsedBeforeRun = _totalElapsed;
                _totalRunStartedAt = TimerClockSecond(now);
            }
            // Stores the slide the break began on; ScheduleBreakDelayedResume may replace it, and
            // EndCurrentBreak and the end of the slide show reset it to 0.
            BreakResumeSlideIndex = CurrentSlideIndexInPresentation;
            BreakResumeSlideId = CurrentSlideId;
            // Records the break's actual timeline position from the current slide before the index
            // switches, so BreakCallouts places it where it really happened.
            CaptureBreakTimelineOffset(breakIndex, BreakResumeSlideIndex);
            CurrentBreakIndex = breakIndex;
            // Clears any leftover scheduled resume; when State is already Running it re-anchors
            // the break clock at zero elapsed, matching the anchor set above.
            ClearBreakDelayedResume();
            // Starting a break from Paused also resumes the run.
            State = TimerState.Running;
            BeginActiveBreakTiming(breakIndex);
            _timer.Start();
            OnPropertyChanged(nameof(BreakRemaining));
            OnPropertyChanged(nameof(BreakCallouts));
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void EndCurrentBreak()
        {
            // Ends the active break, early or on time, and resumes the section clock from its
            // banked value.
            if (!IsOnBreak)
            {
                return;
            }

            var now = DateTime.Now;
            // Brings break and total time up to now before the break visit closes.
            SynchronizeWallClockElapsed(now);
            EndActiveBreakTiming(now);
            var current = CurrentBreak;
            if (current is not null)
            {
                // Elapsed is forced to the planned duration so Remaining reads zero and the break
                // counts as fully used, whatever time actually passed.
                current.IsComplete = true;
                current.Elapsed = current.Duration;
            }

            CurrentBreakIndex = -1;
            BreakResumeSlideIndex = 0;
            BreakResumeSlideId = 0;
            ClearBreakDelayedResume();
            // The run continues as Running even if the break had been paused; Pause banked the
            // total, which then only needs a fresh anchor.
            if (State == TimerState.Paused)
                _totalRunStartedAt = TimerClockSecond(now);
            State = TimerState.Running;
            _currentBreakElapsedBeforeRun = TimeSpan.Zero;
            _currentBreakRunStartedAt = null;
            // Section time continues from the value banked when the break began.
            _currentSectionElapsedBeforeRun = CurrentSection?.Elapsed ?? TimeSpan.Zero;
            _currentSectionRunStartedAt = TimerClockSecond(now);
            // Opens a new slide visit for the slide now shown; nothing happens without a session
            // or a live slide.
            BeginActiveSlideTiming(CurrentSlideId, CurrentSlideIndexInPresentation);
            _timer.Start();
            OnPropertyChanged(nameof(BreakRemaining));
            OnPropertyChanged(nameof(BreakCallouts));
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void RequestBreakDelayedStart()
        {
            // Schedules nothing itself: it only raises BreakDelayedStartRequested, and
            // ScheduleBreakDelayedResume does the scheduling when called with the chosen slide and
            // time.
            if (!CanScheduleBreakResume)
            {
                return;
            }

            BreakDelayedStartRequested?.Invoke(this, EventArgs.Empty);
        }

        public void ScheduleBreakDelayedResume(int slideIndex, int slideId, DateTime startTime)
        {
            // Sets a wall-clock time at which the break ends and the run resumes on the given
            // slide; until then break time stays frozen.
            if (!IsOnBreak)
            {
                return;
            }

            // Banks break time up to now, since SynchronizeWallClockElapsed stops updating the
            // break once a resume is scheduled.
            SynchronizeWallClockElapsed(DateTime.Now);
            // A time not after now is taken as tomorrow: asking for 09:00 at 09:30 schedules 09:00
            // the next day, a countdown of 23.5 hours.
            if (startTime <= DateTime.Now)
            {
                startTime = startTime.AddDays(1);
            }
            BreakResumeSlideIndex = slideIndex;
            BreakResumeSlideId = slideId;
            _breakDelayedResumeDateTime = startTime;
            _breakDelayedResumeTotal = startTime - DateTime.Now;
            // The break clock is frozen at its banked value; OnTimerTick ends the break when
            // BreakDelayedResumeRemaining reaches zero.
            _currentBreakElapsedBeforeRun = CurrentBreak?.Elapsed ?? TimeSpan.Zero;
            _currentBreakRunStartedAt = null;
            OnPropertyChanged(nameof(IsBreakDelayedResumeActive));
            OnPropertyChanged(nameof(BreakDelayedResumeRemaining));
            OnPropertyChanged(nameof(BreakDelayedResumeTotal));
            OnPropertyChanged(nameof(BreakRemaining));
            Tick?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// One-shot read: returns the flag and clears it, so only the first caller after an
        /// automatic resume sees true.
        /// </summary>
        public bool ConsumeSuppressNextBreakResumePrompt()
        {
            var value = _suppressNextBreakResumePrompt;
            _suppressNextBreakResumePrompt = false;
            return value;
        }

        private void ClearBreakDelayedResume()
        {
            _breakDelayedResumeDateTime = null;
            _breakDelayedResumeTotal = TimeSpan.Zero;
            // When running on a break, the break clock restarts from its frozen value at the
            // current second, so cancelling a scheduled resume makes break time count again.
            if (IsOnBreak && State == TimerState.Running)
            {
                _currentBreakElapsedBeforeRun = CurrentBreak?.Elapsed ?? TimeSpan.Zero;
                _currentBreakRunStartedAt = TimerClockSecond(DateTime.Now);
            }

            OnPropertyChanged(nameof(IsBreakDelayedResumeActive));
            OnPropertyChanged(nameof(BreakDelayedResumeRemaining));
            OnPropertyChanged(nameof(BreakDelayedResumeTotal));
        }
        public void PlayPause()
        {
            // Priority is pause, then resume, then start, so one toggle serves every state.
            if (CanPause) Pause();
            else if (CanResume) Resume();
            else if (CanStart) Start();
        }

        public void Restart()
        {
            // Allowed only from Paused; Stop closes the current session record and Start opens a
            // new one, so a restart leaves two records.
            if (!CanRestart)
                return;

            Stop();
            Start();
        }

        public void StartDelayed()
        {
            // Checks only for sections and a chosen time; the state and sharing conditions live in
            // CanDelayedStart, which gates the command.
            if (Sections.Count == 0)
                return;

            if (ScheduledStartTime == null)
                return;

            var now = DateTime.Now;
            // Next occurrence of the chosen time: at 14:00 a time of 15:30 gives today 15:30, a 90
            // min countdown, and a time of 13:00 gives tomorrow 13:00.
            var todayStart = now.Date + ScheduledStartTime.Value.ToTimeSpan();

            if (todayStart <= now)
                todayStart = todayStart.AddDays(1);

            _scheduledStartDateTime = todayStart;
            _delayedStartDuration = todayStart - now;

            // State stays NotStarted during the countdown; the flag alone marks it.
            IsDelayedStartActive = true;
            State = TimerState.NotStarted;

            // The timer runs during the countdown so OnTimerTick can refresh it and call Start
            // when it reaches zero.
            _timer.Start();
            OnPropertyChanged(nameof(DelayedStartRemaining));
            OnPropertyChanged(nameof(DelayedStartTotal));
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void CancelDelayedStart()
        {
            // Clears the countdown and stops the timer; State is left as it was.
            _scheduledStartDateTime = null;
            _delayedStartDuration = TimeSpan.Zero;
            IsDelayedStartActive = false;
            _timer.Stop();
            OnPropertyChanged(nameof(DelayedStartRemaining));
            OnPropertyChanged(nameof(DelayedStartTotal));
            Tick?.Invoke(this, EventArgs.Empty);
        }

        public void Skip()
        {
            // Moves to the next section, treating every earlier section as finished at its actual
            // time.
            if (!CanSkip) return;
            SynchronizeWallClockElapsed(DateTime.Now);
            int next = _currentSectionIndex + 1;
            ApplySectionChange(next, markSkippedAsCompleted: true);
        }

        public void HandlePptSectionChange(Services.PowerPoint.PptSlideStatus status)
        {
            // Follows section changes from the slide show forward only: a mapped index at or
            // before the current one, or past the last section, is ignored, so stepping back in
            // the deck never rewinds timing.
            if (State != TimerState.Running && State != TimerState.Paused) return;

            int newSectionIndex = MapPptSectionToTimerSectionIndex(status);

            if (newSectionIndex <= _currentSectionIndex) return;
            if (newSectionIndex >= Sections.Count) return;

            SynchronizeWallClockElapsed(DateTime.Now);
            // navigatePowerPoint is false because the slide show is already in that section;
            // raising SectionSelected would move it again.
            ApplySectionChange(newSectionIndex, markSkippedAsCompleted: true,
                navigatePowerPoint: false);
        }

        private int MapPptSectionToTimerSectionIndex(Services.PowerPoint.PptSlideStatus status)
        {
            // Resolves a slide-show section by first-slide id, then by name, then by position
            // among timer sections that have slides. Sections [Intro 3 slides, Demo 0 slides, Body
            // 5 slides] with reported index 1 map to Body at 2, because Demo is skipped. A
            // negative or unmatched index comes back unchanged for the caller's range check.
            int linkedBySlideId = FindSectionIndexByPowerPointFirstSlideId(status.SectionFirstSlideId);
            if (linkedBySlideId >= 0) return linkedBySlideId;

            int linkedByName = FindSectionIndexByName(status.SectionName);
            if (linkedByName >= 0) return linkedByName;

            int pptSectionIndex = status.SectionIndex;
            if (pptSectionIndex < 0) return pptSectionIndex;

            int positionalIndex = 0;
            for (int i = 0; i < Sections.Count; i++)
            {
                if (Sections[i].Slides <= 0) continue;
                if (positionalIndex == pptSectionIndex) return i;
                positionalIndex++;
            }

            return pptSectionIndex;
        }

        private int FindSectionIndexByPowerPointFirstSlideId(int sectionFirstSlideId)
        {
            // Ids of zero or less mean the section has no first slide to link by.
            if (sectionFirstSlideId <= 0) return -1;

            for (int i = 0; i < Sections.Count; i++)
            {
                if (Sections[i].PowerPointSectionFirstSlideId == sectionFirstSlideId)
                {
                    return i;
                }
            }

            return -1;
        }

        private int FindSectionIndexByName(string sectionName)
        {
            // The name match ignores case; the first section with that name wins.
            if (string.IsNullOrWhiteSpace(sectionName)) return -1;

            for (int i = 0; i < Sections.Count; i++)
            {
                if (string.Equals(Sections[i].Name, sectionName, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        public void UpdatePptSlideStatus(
            Services.PowerPoint.PptSlideStatus status)
        {
            // When the slide show ends, the open slide visit closes and every position field
            // returns to 0, the break resume slide included.
            if (!status.IsSlideShowActive)
            {
                EndActiveSlideTiming(DateTime.Now);
                IsPptSlideShowActive = false;
                CurrentSlideIndexInSection = 0;
                CurrentSlideCountInSection = 0;
                CurrentSlideIndexInPresentation = 0;
                CurrentSlideId = 0;
                CurrentAnimationStep = 0;
                BreakResumeSlideIndex = 0;
                BreakResumeSlideId = 0;
                return;
            }

            IsPptSlideShowActive = status.IsSlideShowActive;
            // Timing is recorded from the incoming status before the position properties change,
            // so BeginActiveSlideTiming receives the new slide directly.
            RecordSlideStatus(status);
            // Only positive counts are stored, so a status without animation data keeps the count
            // learned earlier.
            if (status.SlideIndexInPresentation > 0 && status.AnimationStepCount > 0)
            {
                _slideAnimationStepCountsMap[status.SlideIndexInPresentation] = status.AnimationStepCount;
                OnPropertyChanged(nameof(SlideAnimationStepCountsMap));
            }
            CurrentSlideId = status.SlideId;
            CurrentSlideIndexInSection = status.SlideIndexInSection;
            CurrentSlideCountInSection = status.SlideCountInSection;
            CurrentSlideIndexInPresentation = status.SlideIndexInPresentation;
            CurrentAnimationStep = status.AnimationStep;
            // A local status update replaces any host-pushed slide elapsed value, so local
            // measurement takes over.
            _currentSlideElapsedOverride = null;

            Tick?.Invoke(this, EventArgs.Empty);
        }

        private void BeginPresentationSession(DateTime? startedAt = null)
        {
            // Closing first keeps at most one record open at a time.
            EndPresentationSession();
            _currentSession = new PresentationSession
            {
                StartedAt = startedAt ?? DateTime.Now,
                StartOffsetMinutes = StartOffsetMinutes,
            };
            Sessions.Add(_currentSession);
            OnPropertyChanged(nameof(Sessions));
        }

        private void EndPresentationSession()
        {
            if (_currentSession is null)
            {
                return;
            }

            // One timestamp closes both the slide and the break visit, so their ends line up with
            // EndedAt.
            var now = DateTime.Now;
            EndActiveSlideTiming(now);
            EndActiveBreakTiming(now);
            _currentSession.EndedAt = now;
            _currentSession = null;
            OnPropertyChanged(nameof(Sessions));
            // Session records are part of the saved presentation, so closing one counts as an
            // unsaved change.
            MarkDirty();
            PresentationSessionCompleted?.Invoke(this, EventArgs.Empty);
        }

        private void RecordSlideStatus(Services.PowerPoint.PptSlideStatus status)
        {
            // Slide visits are timed only while running and off break, so paused or break time
            // never lands on a slide.
            if (State != TimerState.Running || IsOnBreak)
            {
                return;
            }

            BeginActiveSlideTiming(status.SlideId, status.SlideIndexInPresentation);
        }

        private void PauseActiveTiming()
        {
            // Closes whichever visit is open; the other call returns early.
            var now = DateTime.Now;
            EndActiveSlideTiming(now);
            EndActiveBreakTiming(now);
        }

        private void ResumeActiveTiming()
        {
            // Reopens the break visit when on break, otherwise the current slide's visit; both
            // require State to be Running already.
            if (State != TimerState.Running)
            {
                return;
            }

            if (IsOnBreak)
            {
                BeginActiveBreakTiming(CurrentBreakIndex);
                return;
            }

            BeginActiveSlideTiming(CurrentSlideId, CurrentSlideIndexInPresentation);
        }

        private void BeginActiveSlideTiming(int slideId, int slideIndex)
        {
            // Slide index 0 means no live slide, so nothing is timed without a slide show.
            if (_currentSession is null || slideIndex <= 0)
            {
                return;
            }

            // Repeated status updates for the same slide, such as animation steps, must not close
            // and reopen the visit or raise VisitCount.
            if (_activeSlideStartedAt is not null && _activeSlideId == slideId && _activeSlideIndex == slideIndex)
            {
                return;
            }

            var now = DateTime.Now;
            // Closes the previous slide's visit at the same instant the new one opens, so no time
            // is lost or counted twice between them.
            EndActiveSlideTiming(now);
            _activeSlideStartedAt = now;
            _activeSlideId = slideId;
            _activeSlideIndex = slideIndex;

            var timing = GetOrCreateSlideTiming(slideId, slideIndex);
            // A slide shown several times keeps one record per session, with VisitCount rising and
            // FirstSeenAt fixed at the first visit.
            timing.VisitCount++;
            timing.FirstSeenAt ??= now;
            timing.LastSeenAt = now;
            MarkDirty();
        }

        private void EndActiveSlideTiming(DateTime endedAt)
        {
            if (_currentSession is null || _activeSlideStartedAt is null)
            {
                return;
            }

            var timing = GetOrCreateSlideTiming(_activeSlideId, _activeSlideIndex);
            // Clamped at zero so a backwards clock change cannot subtract time from the slide.
            var elapsedSeconds = Math.Max(0, (endedAt - _activeSlideStartedAt.Value).TotalSeconds);
            timing.DurationSeconds += elapsedSeconds;
            timing.LastSeenAt = endedAt;
            // Fields reset so the next Begin never treats this slide as still open.
            _activeSlideStartedAt = null;
            _activeSlideId = 0;
            _activeSlideIndex = 0;
            MarkDirty();
        }

        private SlideTiming GetOrCreateSlideTiming(int slideId, int slideIndex)
        {
            // Records with a positive slide id match by id alone; without an id only id-less
            // records match, by slide index. An id-less record found by index gains the id once
            // one is known, and the index is overwritten because a slide can move in the deck
            // between visits. Throws when no session is open, which every caller checks first.
            var session = _currentSession ?? throw new InvalidOperationException("No active presentation session.");
            var timing = session.Slides.FirstOrDefault(s =>
                (slideId > 0 && s.SlideId == slideId) ||
                (slideId <= 0 && s.SlideId <= 0 && s.SlideIndex == slideIndex));
            if (timing is not null)
            {
                if (timing.SlideId <= 0 && slideId > 0)
                {
                    timing.SlideId = slideId;
                }

                timing.SlideIndex = slideIndex;
                return timing;
            }

            timing = new SlideTiming
            {
                SlideId = slideId,
                SlideIndex = slideIndex,
            };
            session.Slides.Add(timing);
            return timing;
        }

        private void BeginActiveBreakTiming(int breakIndex)
        {
            // Out-of-range indexes and a missing session are ignored.
            if (_currentSession is null || breakIndex < 0 || breakIndex >= Breaks.Count)
            {
                return;
            }

            // The same break already open needs nothing, so a repeated resume does not reset
            // StartedAt.
            if (_activeBreakStartedAt is not null && _activeBreakTimingIndex == breakIndex)
            {
                return;
            }

            var now = DateTime.Now;
            EndActiveBreakTiming(now);

            var breakModel = Breaks[breakIndex];
            // The latest record for this break is reused after a pause, keeping StartedAt and
            // adding further time; a completed break gets a new record instead.
            var existing = _currentSession.Breaks.LastOrDefault(b => b.BreakIndex == breakIndex);
            if (existing is null || Breaks[breakIndex].IsComplete)
            {
                existing = new BreakTiming
                {
                    BreakIndex = breakIndex,
                    Name = string.IsNullOrWhiteSpace(breakModel.Name) ? "Break" : breakModel.Name,
                    PlannedDurationMinutes = breakModel.DurationMinutes,
                    StartedAt = now,
                };
                _currentSession.Breaks.Add(existing);
            }
            else
            {
                // Reopens the record and refreshes name and planned length from the current break
                // settings.
                existing.EndedAt = null;
                existing.Name = string.IsNullOrWhiteSpace(breakModel.Name) ? "Break" : breakModel.Name;
                existing.PlannedDurationMinutes = breakModel.DurationMinutes;
            }

            _activeBreakStartedAt = now;
            _activeBreakTimingIndex = breakIndex;
            MarkDirty();
        }

        private void EndActiveBreakTiming(DateTime endedAt)
        {
            if (_currentSession is null || _activeBreakStartedAt is null)
            {
                return;
            }

            // Only an open record for the active break is closed; the added time spans this visit
            // only, so pauses are excluded from DurationSeconds.
            var timing = _currentSession.Breaks.LastOrDefault(b => b.BreakIndex == _activeBreakTimingIndex && b.EndedAt is null);
            if (timing is not null)
            {
                timing.EndedAt = endedAt;
                timing.DurationSeconds += Math.Max(0, (endedAt - _activeBreakStartedAt.Value).TotalSeconds);
            }

            _activeBreakStartedAt = null;
            _activeBreakTimingIndex = -1;
            MarkDirty();
        }

        // Called by client (sync) to update the display from host push
        public void ApplyRemoteStatus(PresentationStatusMessage status)
        {
            // Writes _state directly and raises only the state-dependent notifications listed
            // here; the public State setter and its command refresh are not used.
            if (Enum.TryParse<TimerState>(status.TimerState, out var remoteState) && _state != remoteState)
            {
                _state = remoteState;
                OnPropertyChanged(nameof(State));
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(PlayPauseIcon));
                OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlides));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnPropertyChanged(nameof(PreviousNavigationLabel));
                OnPropertyChanged(nameof(NextNavigationLabel));
                OnPropertyChanged(nameof(IsPrimaryPresenterSignalAvailable));
                OnPropertyChanged(nameof(IsSignalToolbarAvailable));
                OnPropertyChanged(nameof(ShowConnectedClientToolbar));
                OnPropertyChanged(nameof(ShowPaceAnalysisSidebar));
                OnPropertyChanged(nameof(IsBreakRequestAvailable));
                OnPropertyChanged(nameof(IsBreakSignalAvailable));
                OnStatusIndicatorChanged();
            }

            // An out-of-range section index from the host is ignored and the local index stays.
            if (status.CurrentSectionIndex >= 0 && status.CurrentSectionIndex < Sections.Count)
            {
                CurrentSectionIndex = status.CurrentSectionIndex;
            }

            // Per-section arrays apply only when their length equals the local section count, so a
            // host with a different section list leaves local values alone; slide counts are taken
            // only when positive.
            if (status.SectionElapsedSeconds?.Length == Sections.Count)
            {
                for (int i = 0; i < Sections.Count; i++)
                {
                    Sections[i].Elapsed = TimeSpan.FromSeconds(status.SectionElapsedSeconds[i]);
                    if (status.SectionAllocatedSeconds?.Length == Sections.Count)
                    {
                        Sections[i].AllocatedDuration = TimeSpan.FromSeconds(status.SectionAllocatedSeconds[i]);
                    }
                    if (status.SectionSlideCounts?.Length == Sections.Count && status.SectionSlideCounts[i] > 0)
                    {
                        Sections[i].Slides = status.SectionSlideCounts[i];
                    }
                }
            }

            // Step counts are replaced as a whole; a missing map clears them.
            _slideAnimationStepCountsMap = new Dictionary<int, int>(
                status.SlideAnimationStepCounts ?? new Dictionary<int, int>());

            _totalElapsed = TimeSpan.FromSeconds(status.TotalElapsedSeconds);
            // Zero from the host keeps the local budget instead of replacing it with nothing.
            if (status.TotalStartDurationSeconds > 0)
            {
                _totalStartDuration = TimeSpan.FromSeconds(status.TotalStartDurationSeconds);
            }

            // Break arrays follow the same length rule as the section arrays.
            if (status.BreakElapsedSeconds?.Length == Breaks.Count)
            {
                for (int i = 0; i < Breaks.Count; i++)
                {
                    Breaks[i].Elapsed = TimeSpan.FromSeconds(status.BreakElapsedSeconds[i]);
                    if (status.BreakCompleted?.Length == Breaks.Count)
                    {
                        Breaks[i].IsComplete = status.BreakCompleted[i];
                    }
                }
            }

            // Clients never run local clocks: with every anchor cleared, the values above stay as
            // received until the next push.
            ClearRuntimeClockAnchors();
            CurrentBreakIndex = status.CurrentBreakIndex >= 0 && status.CurrentBreakIndex < Breaks.Count
                ? status.CurrentBreakIndex
                : -1;
            // Host break positions are clamped to the local timeline, taken as at least 1 second
            // long so the clamp range stays valid without sections.
            if (status.BreakTimelineOffsetSeconds?.Length == Breaks.Count)
            {
                var maxTimeline = Math.Max(1, TotalDuration.TotalSeconds);
                for (int i = 0; i < Breaks.Count; i++)
                {
                    _breakRuntimeTimelineOffsets[i] = Math.Clamp(status.BreakTimelineOffsetSeconds[i], 0, maxTimeline);
                }
            }

            // If the host sent no position for the active break, one is derived locally from the
            // host's slide.
            if (CurrentBreakIndex >= 0
                && !_breakRuntimeTimelineOffsets.ContainsKey(CurrentBreakIndex)
                && status.CurrentSlideIndexInPresentation > 0)
            {
                CaptureBreakTimelineOffset(CurrentBreakIndex, status.CurrentSlideIndexInPresentation);
            }
            OnPropertyChanged(nameof(TotalElapsed));
            OnPropertyChanged(nameof(TotalRemainingDisplay));
            OnPropertyChanged(nameof(TotalRemaining));
            OnPropertyChanged(nameof(TotalStartDuration));
            OnPropertyChanged(nameof(BreakRemaining));
            OnPropertyChanged(nameof(BreakCallouts));

            IsPptSlideShowActive = status.IsPptSlideShowActive;
            CurrentSlideIndexInSection = status.CurrentSlideIndexInSection;
            CurrentSlideCountInSection = status.CurrentSlideCountInSection;
            CurrentSlideIndexInPresentation = status.CurrentSlideIndexInPresentation;
            CurrentSlideId = status.CurrentSlideId;
            CurrentAnimationStep = status.CurrentAnimationStep;
            ActiveControlSpeakerId = status.ActiveControlSpeakerId ?? "";
            SetHostSpeakerId(status.HostSpeakerId ?? "");
            // A non-positive host limit becomes null, which CurrentSlideMaximum treats as no
            // limit.
            _currentSlideMaximumSecondsOverride = status.CurrentSlideMaximumSeconds > 0
                ? status.CurrentSlideMaximumSeconds
                : null;
            // Host slide time is shown as sent, never negative.
            _currentSlideElapsedOverride = TimeSpan.FromSeconds(Math.Max(0, status.CurrentSlideElapsedSeconds));
            OnPropertyChanged(nameof(CurrentSlideMaximumSeconds));
            OnPropertyChanged(nameof(CurrentSlideElapsed));
            OnPropertyChanged(nameof(CurrentSlideRemaining));
            OnPropertyChanged(nameof(IsCurrentSlideOvertime));
            OnCurrentSpeakerTimeAlertPropertiesChanged();
            OnPropertyChanged(nameof(CurrentSlideVisualIndex));
            NotifyPaceAnalysisChanged();
            IsCurrentSectionOvertime = status.IsCurrentSectionOvertime;
            IsTotalOvertime = status.IsTotalOvertime;

            // The countdown is rebuilt from remaining seconds against the local clock, so an
            // offset between host and client clocks does not shift it; notifications fire on a
            // state change, and on every push for the remaining time.
            var wasDelayed = _isDelayedStartActive;
            _isDelayedStartActive = status.IsDelayedStartActive;
            if (status.IsDelayedStartActive)
            {
                _scheduledStartDateTime = DateTime.Now.AddSeconds(status.DelayedStartRemainingSeconds);
                _delayedStartDuration = TimeSpan.FromSeconds(status.DelayedStartTotalSeconds);
            }
            else
            {
                _scheduledStartDateTime = null;
                _delayedStartDuration = TimeSpan.Zero;
            }

            if (wasDelayed != _isDelayedStartActive)
            {
                OnPropertyChanged(nameof(IsDelayedStartActive));
                OnPropertyChanged(nameof(DelayedStartRemaining));
                OnPropertyChanged(nameof(DelayedStartTotal));
            }
            else if (status.IsDelayedStartActive)
            {
                OnPropertyChanged(nameof(DelayedStartRemaining));
            }

            Tick?.Invoke(this, EventArgs.Empty);
        }

        // ── Timer logic ──────────────────────────────────────────────────────────
        private void OnTimerTick(object? sender, EventArgs e)
        {
            // One timestamp serves the whole tick so every clock advances to the same instant.
            var now = DateTime.Now;

            // Scheduled start countdown: nothing else is timed until it fires.
            if (IsDelayedStartActive)
            {
                var remaining = DelayedStartRemaining;
                // No remaining value means no scheduled moment is set, so the countdown is
                // cancelled.
                if (remaining is null)
                {
                    CancelDelayedStart();
                    return;
                }
                // Start anchors the run at the scheduled moment; the countdown total is zeroed
                // after Start so DelayedStartTotal reads zero during the run.
                if (remaining.Value <= TimeSpan.Zero)
                {
                    Start();
                    _delayedStartDuration = TimeSpan.Zero;
                }
                else
                {
                    OnPropertyChanged(nameof(DelayedStartRemaining));
                    OnPropertyChanged(nameof(DelayedStartTotal));
                    NotifyPaceAnalysisChanged();
                    Tick?.Invoke(this, EventArgs.Empty);
                }
                return;
            }

            // Break branch: section timing and overtime growth are skipped while a break runs.
            if (IsOnBreak)
            {
                var breakItem = CurrentBreak;
                // A break index that points at a removed break is reset here.
                if (breakItem is null)
                {
                    CurrentBreakIndex = -1;
                    return;
                }

                // Scheduled resume: the break clock stays frozen, the total keeps running, and the
                // break ends only when the countdown reaches zero.
                if (IsBreakDelayedResumeActive)
                {
                    if ((BreakDelayedResumeRemaining ?? TimeSpan.Zero) <= TimeSpan.Zero)
                    {
                        // Set before EndCurrentBreak so the resume prompt is skipped for a resume
                        // that happened on schedule.
                        _suppressNextBreakResumePrompt = true;
                        EndCurrentBreak();
                        return;
                    }

                    SynchronizeWallClockElapsed(now);
                    IsTotalOvertime = _totalElapsed > _totalStartDuration;
                    OnPropertyChanged(nameof(BreakDelayedResumeRemaining));
                    OnPropertyChanged(nameof(BreakRemaining));
                    OnPropertyChanged(nameof(TotalElapsed));
                    OnPropertyChanged(nameof(TotalRemainingDisplay));
                    NotifyPaceAnalysisChanged();
                    Tick?.Invoke(this, EventArgs.Empty);
                    return;
                }

                SynchronizeWallClockElapsed(now);
                IsTotalOvertime = _totalElapsed > _totalStartDuration;
                // A break ends on its own once its elapsed time reaches the planned duration; the
                // notifications below still run in the same tick.
                if (breakItem.Elapsed >= breakItem.Duration)
                {
                    EndCurrentBreak();
                }
                OnPropertyChanged(nameof(BreakRemaining));
                OnPropertyChanged(nameof(TotalElapsed));
                OnPropertyChanged(nameof(TotalRemainingDisplay));
                NotifyPaceAnalysisChanged();
                Tick?.Invoke(this, EventArgs.Empty);
                return;
            }

            // With no current section there is nothing to time, so the run stops.
            if (CurrentSection is null) { Stop(); return; }

            SynchronizeWallClockElapsed(now);
            IsTotalOvertime = _totalElapsed > _totalStartDuration;

            // Overrun handling applies only while a slide show is active: a section past its
            // allocation is flagged, grown, and the rest of the budget is re-spread.
            if (IsPptSlideShowActive && CurrentSection.Elapsed > CurrentSection.AllocatedDuration)
            {
                IsCurrentSectionOvertime = true;

                // Grows in whole minutes until the allocation covers elapsed time: 5 min allocated
                // with 6:20 elapsed becomes 7 min. A section that cannot grow stays overtime.
                while (CurrentSection.CanGrow &&
                       CurrentSection.Elapsed > CurrentSection.AllocatedDuration)
                {
                    CurrentSection.AllocatedDuration += TimeSpan.FromMinutes(1);
                }

                // Only later sections take up the change; finished ones keep their allocations.
                var futureSections = Sections.Skip(_currentSectionIndex + 1).ToList();
                if (futureSections.Count > 0)
                {
                    // What is left for later sections is the total remaining budget minus the
                    // unused part of the grown section: with 20 min left overall and the section
                    // at 6:20 of 7:00, later sections share 19:20. A negative result becomes zero.
                    var totalRemainingAfterGrowth =
                        TotalRemainingDisplay - (CurrentSection.AllocatedDuration - CurrentSection.Elapsed);
                    if (totalRemainingAfterGrowth < TimeSpan.Zero)
                        totalRemainingAfterGrowth = TimeSpan.Zero;

                    RedistributeRemainingTime(futureSections, totalRemainingAfterGrowth);
                }

                OnPropertyChanged(nameof(TotalDuration));
                OnPropertyChanged(nameof(TotalRemaining));
            }

            // Without a slide show a finished section advances by itself, and the last one stops
            // the run.
            if (!IsPptSlideShowActive && CurrentSection.IsComplete)
            {
                if (_currentSectionIndex < Sections.Count - 1)
                    AdvanceToNextSection();
                else
                    Stop();
            }

            OnPropertyChanged(nameof(TotalRemaining));
            OnPropertyChanged(nameof(TotalElapsed));
            OnPropertyChanged(nameof(TotalRemainingDisplay));
            OnPropertyChanged(nameof(CurrentSlideElapsed));
            OnPropertyChanged(nameof(CurrentSlideRemaining));
            OnPropertyChanged(nameof(IsCurrentSlideOvertime));
            NotifyPaceAnalysisChanged();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        private void AdvanceToNextSection()
        {
            // Does nothing on the last section.
            if (_currentSectionIndex < Sections.Count - 1)
                ApplySectionChange(_currentSectionIndex + 1, markSkippedAsCompleted: true);
        }

        /// <summary>
        /// Trusted clients may navigate and signal; changing trust re-evaluates every control and
        /// alert that depends on it.
        /// </summary>
        public bool IsTrustedSpeaker
        {
            get => _isTrustedSpeaker;
            set
            {
                if (_isTrustedSpeaker == value) return;
                _isTrustedSpeaker = value;
                OnPropertyChanged(nameof(IsTrustedSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlides));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnPropertyChanged(nameof(PreviousNavigationLabel));
                OnPropertyChanged(nameof(NextNavigationLabel));
                OnPropertyChanged(nameof(IsSignalToolbarAvailable));
                OnPropertyChanged(nameof(ShowConnectedClientToolbar));
                OnCurrentSpeakerTimeAlertPropertiesChanged();
                OnStatusIndicatorChanged();
            }
        }

        // ── Redistribution ───────────────────────────────────────────────────────
        private static void RedistributeTime(List<PresentationSection> sections, TimeSpan variance)
        {
            // Spreads a signed variance over sections by weight, on top of their current
            // allocations. Without QA sections, allocations of 10 and 5 min with weights 4 and 2
            // and a variance of -3 min become 8 and 4 min. QA sections take the whole variance
            // first when they can.
            var totalWeight = sections.Sum(s => RedistributionWeight(s, sections));
            // All weights zero, for example slide sections without slides, leaves allocations
            // unchanged.
            if (totalWeight <= 0) return;

            // Target sum after the variance, never below zero.
            var totalPlanned = sections.Sum(s => s.AllocatedDuration.TotalSeconds) + variance.TotalSeconds;
            if (totalPlanned < 0) totalPlanned = 0;

            if (TryRedistributeFlexibleBuffers(sections, totalPlanned))
                return;

            foreach (var section in sections)
            {
                var weight = RedistributionWeight(section, sections);
                var fraction = weight / totalWeight;
                var newSeconds = section.AllocatedDuration.TotalSeconds + variance.TotalSeconds * fraction;

                // The floor applies first, then the grow and shrink locks, which hold a locked
                // section at its original duration on that side.
                var minSeconds = MinimumRedistributionSeconds(section);
                newSeconds = Math.Max(newSeconds, minSeconds);

                if (!section.CanShrink)
                    newSeconds = Math.Max(newSeconds, section.OriginalDuration.TotalSeconds);

                if (!section.CanGrow)
                    newSeconds = Math.Min(newSeconds, section.OriginalDuration.TotalSeconds);

                // Allocations are whole minutes: 310 s rounds to 300 s and 330 s to 360 s, because
                // Math.Round sends a midpoint to the even minute.
                var rounded = Math.Round(newSeconds / 60.0) * 60.0;
                section.AllocatedDuration = TimeSpan.FromSeconds(rounded);
            }

            var finalTotal = sections.Sum(s => s.AllocatedDuration.TotalSeconds);
            // Rounding and clamping can leave the sum off target; the gap, in whole minutes, is
            // handed out one minute at a time.
            var remainder = (int)Math.Round((totalPlanned - finalTotal) / 60.0);

            if (remainder != 0)
            {
                // Added minutes go to the heaviest sections first, removed minutes come from the
                // lightest first.
                var ordered = remainder > 0
                    ? sections.OrderByDescending(s => RedistributionWeight(s, sections)).ToList()
                    : sections.OrderBy(s => RedistributionWeight(s, sections)).ToList();

                var sign = remainder > 0 ? 1 : -1;
                var absRemainder = Math.Abs(remainder);

                while (absRemainder > 0)
                {
                    var adjusted = false;
                    foreach (var section in ordered)
                    {
                        var minSeconds = MinimumRedistributionSeconds(section);

                        var newSeconds = section.AllocatedDuration.TotalSeconds + sign * 60.0;

                        // A section at its floor or its shrink lock is skipped when removing; a
                        // grow-locked section at its original duration is skipped when adding.
                        if (newSeconds < minSeconds && sign < 0) continue;

                        if (sign < 0 && !section.CanShrink &&
                            newSeconds < section.OriginalDuration.TotalSeconds) continue;

                        if (sign > 0 && !section.CanGrow &&
                            newSeconds > section.OriginalDuration.TotalSeconds) continue;

                        section.AllocatedDuration = TimeSpan.FromSeconds(newSeconds);
                        absRemainder--;
                        adjusted = true;
                        if (absRemainder == 0) break;
                    }
                    // A full pass in which no section could change ends the loop, leaving any
                    // leftover minutes unplaced.
                    if (!adjusted) break;
                }
            }
        }

        private static TimeSpan PositiveElapsed(DateTime startedAt, DateTime now)
        {
            // Negative spans, from an anchor still in the future, count as zero.
            var elapsed = now - startedAt;
            return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        }

        private static DateTime TimerClockSecond(DateTime value)
        {
            // Drops the sub-second part and keeps Kind: 10:00:05.730 becomes 10:00:05.000. An
            // anchor set this way counts the passed part of the current second at once.
            return new DateTime(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);
        }

        private void SynchronizeWallClockElapsed(DateTime now)
        {
            // Recomputes clocks from their anchors only while Running, so paused and idle values
            // stay as banked. The total always advances, and at most one of break or section
            // advances with it.
            if (State != TimerState.Running)
            {
                return;
            }

            if (_totalRunStartedAt is { } totalStartedAt)
            {
                _totalElapsed = _totalElapsedBeforeRun + PositiveElapsed(totalStartedAt, now);
            }

            if (IsOnBreak)
            {
                // A scheduled resume freezes the break's own time.
                if (!IsBreakDelayedResumeActive
                    && CurrentBreak is { } breakItem
                    && _currentBreakRunStartedAt is { } breakStartedAt)
                {
                    breakItem.Elapsed = _currentBreakElapsedBeforeRun + PositiveElapsed(breakStartedAt, now);
                }
            }
            else if (CurrentSection is { } section && _currentSectionRunStartedAt is { } sectionStartedAt)
            {
                section.Elapsed = _currentSectionElapsedBeforeRun + PositiveElapsed(sectionStartedAt, now);
            }
        }

        private void ClearRuntimeClockAnchors()
        {
            // Leaves every clock frozen with nothing banked; callers that need values bank or
            // overwrite them separately.
            _totalRunStartedAt = null;
            _totalElapsedBeforeRun = TimeSpan.Zero;
            _currentSectionRunStartedAt = null;
            _currentSectionElapsedBeforeRun = TimeSpan.Zero;
            _currentBreakRunStartedAt = null;
            _currentBreakElapsedBeforeRun = TimeSpan.Zero;
        }

        public int? ConsumePendingDelayedStartSlideIndex()
        {
            // One-shot: returns the pending slide and clears it.
            var pending = _pendingDelayedStartSlideIndex;
            _pendingDelayedStartSlideIndex = null;
            return pending;
        }

        private static double RedistributionWeight(
            PresentationSection section,
            IReadOnlyCollection<PresentationSection> pool)
        {
            // Slide sections weigh by slide count, so a section without slides gets nothing beyond
            // its floor; time blocks weigh by their current allocation in minutes, at least 1.
            if (!section.IsTimeBlock)
            {
                return Math.Max(0, section.Slides);
            }

            return Math.Max(1, section.AllocatedDuration.TotalMinutes);
        }

        private static double MinimumRedistributionSeconds(PresentationSection section)
        {
            // Floor in whole minutes: the larger of the per-slide minimum and the section minimum,
            // rounded up. 13 slides with no section minimum need 65 s, hence 120 s; a QA section
            // with no minimum set needs 300 s. Negative minimums count as zero.
            var slideMinimum = section.Slides > 0 ? section.Slides * MinSecondsPerSlide : 0;
            var sectionMinimum = section.SectionType == PresentationSectionType.QA && section.MinimumDurationSeconds is null
                ? DefaultQaMinimumSeconds
                : Math.Max(0, section.MinimumDurationSeconds ?? 0);
            return Math.Ceiling(Math.Max(slideMinimum, sectionMinimum) / 60.0) * 60.0;
        }

        /// <summary>
        /// Per-slide floor in seconds, and the QA floor used when no minimum is set;
        /// DefaultQaMinimumSeconds also serves as a default section length in this class.
        /// </summary>
        private const int MinSecondsPerSlide = 5;
        private const int DefaultQaMinimumSeconds = 300;

        private static bool TryRedistributeFlexibleBuffers(
            IReadOnlyList<PresentationSection> sections,
            double targetTotalSeconds)
        {
            // Lets QA sections absorb the whole change before any proportional spread. Returns
            // true once the target is met within half a second, false when there is no QA section
            // or the QA sections cannot cover the change, and the caller then spreads
            // proportionally.
            var flexible = sections.Where(s => s.SectionType == PresentationSectionType.QA).ToList();
            if (flexible.Count == 0)
                return false;

            var currentTotal = sections.Sum(s => s.AllocatedDuration.TotalSeconds);
            var delta = targetTotalSeconds - currentTotal;
            if (Math.Abs(delta) < 0.5)
                return true;

            // Shrinking: QA sections give time in list order down to their floors, skipping
            // shrink-locked ones. Needing 200 s from QA sections of 600 s and 400 s with 300 s
            // floors takes all 200 s from the first.
            if (delta < 0)
            {
                var needed = -delta;
                foreach (var section in flexible)
                {
                    if (!section.CanShrink) continue;
                    var minimum = MinimumRedistributionSeconds(section);
                    var available = Math.Max(0, section.AllocatedDuration.TotalSeconds - minimum);
                    if (available <= 0) continue;
                    var take = Math.Min(needed, available);
                    section.AllocatedDuration -= TimeSpan.FromSeconds(take);
                    needed -= take;
                    if (needed <= 0.5)
                        return true;
                }
                // The QA sections could not cover the whole reduction.
                return false;
            }

            // Growing: only growable QA sections take time, split by their current minutes and not
            // rounded, so +120 s over QA sections of 5 and 10 min adds 40 s and 80 s.
            var growable = flexible.Where(s => s.CanGrow).ToList();
            if (growable.Count == 0)
                return false;

            var totalWeight = growable.Sum(s => Math.Max(1, s.AllocatedDuration.TotalMinutes));
            foreach (var section in growable)
            {
                var weight = Math.Max(1, section.AllocatedDuration.TotalMinutes) / totalWeight;
                section.AllocatedDuration += TimeSpan.FromSeconds(delta * weight);
            }
            return true;
        }

        private void ResetAllSections()
        {
            foreach (var s in Sections) s.ResetRuntime();
        }

        private void ResetAllBreaks()
        {
            foreach (var b in Breaks) b.ResetRuntime();
        }

        public void SelectSection(int index)
        {
            // Out-of-range indexes are ignored.
            if (index < 0 || index >= Sections.Count)
            {
                return;
            }

            // If a presentation session is active, a manual section jump is still
            // a live presentation event: preserve the outgoing section runtime and
            // walk the PowerPoint deck from current position to the target section.
            if (State is TimerState.Running or TimerState.Paused)
            {
                ApplySectionChange(index, markSkippedAsCompleted: false);
            }
            else
            {
                // Without a running/paused session there is no live timing state to
                // mutate. Keep this as a simple preview selection instead of resetting
                // unrelated sections for a future start.
                CurrentSectionIndex = index;
            }
        }

        public bool TryNavigateStandaloneSection(int direction)
        {
            // Steps one section forward or back when no slide show drives navigation; only the
            // sign of direction matters. Forward marks the left section complete through
            // ApplySectionChange, back goes through SelectSection without marking anything
            // complete. Returns false at either end or when navigation is not allowed.
            if (direction == 0 || !CanNavigateStandaloneSections)
            {
                return false;
            }

            var target = _currentSectionIndex + (direction < 0 ? -1 : 1);
            if (target < 0 || target >= Sections.Count)
            {
                return false;
            }

            if (target > _currentSectionIndex)
            {
                ApplySectionChange(target, markSkippedAsCompleted: true);
            }
            else
            {
                SelectSection(target);
            }

            return true;
        }

        private void RefreshCommandStates()
        {
            // Full refresh of every availability, toolbar and navigation property, followed by the
            // command re-query; used after loads, section and break changes and when a shared
            // session ends.
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(CanStop));
            OnPropertyChanged(nameof(CanPause));
            OnPropertyChanged(nameof(CanResume));
            OnPropertyChanged(nameof(CanPlayPause));
            OnPropertyChanged(nameof(CanSkip));
            OnPropertyChanged(nameof(CanDelayedStart));
            OnPropertyChanged(nameof(CanRestart));
            OnPropertyChanged(nameof(CanStartBreak));
            OnPropertyChanged(nameof(CanEndBreak));
            OnPropertyChanged(nameof(CanScheduleBreakResume));
            OnPropertyChanged(nameof(IsBreakRequestAvailable));
            OnPropertyChanged(nameof(IsBreakSignalAvailable));
            OnPropertyChanged(nameof(ShowRunningToolbar));
            OnPropertyChanged(nameof(ShowPresentationRunningToolbar));
            OnPropertyChanged(nameof(ShowBreakRunningToolbar));
            OnPropertyChanged(nameof(ShowPausedToolbar));
            OnPropertyChanged(nameof(ShowPresentationPausedToolbar));
            OnPropertyChanged(nameof(ShowBreakPausedToolbar));
            OnPropertyChanged(nameof(ShowStoppedToolbar));
            OnPropertyChanged(nameof(ShowDelayedStartToolbar));
            OnPropertyChanged(nameof(ShowConnectedClientToolbar));
            OnPropertyChanged(nameof(ShowPaceAnalysisSidebar));
            OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
            OnPropertyChanged(nameof(CanNavigateSlides));
            OnPropertyChanged(nameof(CanNavigatePrevious));
            OnPropertyChanged(nameof(CanNavigateNext));
            OnPropertyChanged(nameof(PreviousNavigationLabel));
            OnPropertyChanged(nameof(NextNavigationLabel));
            RaiseCommandCanExecuteChanged();
        }

        public void NotifySectionsChanged()
        {
            // Refresh point for edits inside sections, which raise no collection events; the idle
            // budget is recomputed first so the notifications read new values.
            RefreshTotalBudgetIfIdle();
            OnPropertyChanged(nameof(Sections));
            OnPropertyChanged(nameof(TotalDuration));
            OnPropertyChanged(nameof(TotalStartDuration));
            OnPropertyChanged(nameof(TotalRemaining));
            OnPropertyChanged(nameof(CurrentSection));
            OnPropertyChanged(nameof(CurrentSectionIndex));
            OnPropertyChanged(nameof(IsTotalExceedingAvailableTime));
            OnPropertyChanged(nameof(SpeakerChanges));
            OnPropertyChanged(nameof(TotalTimelineDuration));
            OnPropertyChanged(nameof(ShowPaceAnalysisSidebar));
            NotifyPaceAnalysisChanged();
            RefreshCommandStates();
        }

        public void NotifyBreaksChanged()
        {
            // Also runs from the Breaks CollectionChanged handler; the Tick at the end lets break
            // markers redraw.
            RefreshTotalBudgetIfIdle();
            OnPropertyChanged(nameof(Breaks));
            OnPropertyChanged(nameof(TotalBreakDuration));
            OnPropertyChanged(nameof(TotalTimelineDuration));
            OnPropertyChanged(nameof(TotalStartDuration));
            OnPropertyChanged(nameof(TotalRemainingDisplay));
            OnPropertyChanged(nameof(BreakCallouts));
            OnPropertyChanged(nameof(IsBreakRequestAvailable));
            OnPropertyChanged(nameof(IsBreakSignalAvailable));
            NotifyPaceAnalysisChanged();
            RefreshCommandStates();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        private void RefreshTotalBudgetIfIdle()
        {
            // A running, paused or scheduled run keeps the budget it started with; only idle edits
            // change it.
            if (State is TimerState.Running or TimerState.Paused || IsDelayedStartActive)
            {
                return;
            }

            _totalStartDuration = TotalBudgetDuration;
            // Elapsed time beyond the new budget is dropped to zero and the overtime flag cleared,
            // so an idle display never starts out overtime.
            if (_totalElapsed > _totalStartDuration)
            {
                _totalElapsed = TimeSpan.Zero;
            }
            IsTotalOvertime = false;
        }

        // Called after notes scan completes to apply speaker data
        public void ApplySpeakers(
            IEnumerable<Speaker> speakers,
            Dictionary<int, string> slideSpeakerMap,
            Dictionary<int, string>? slideCalloutMap = null,
            Dictionary<int, double>? slideMaximumSecondsMap = null,
            Dictionary<int, int>? slideAnimationStepCountsMap = null,
            Dictionary<int, double>? slideMaximumSecondsBySlideIdMap = null)
        {
            // Replaces speakers and speaker assignments; each optional map is replaced only when
            // given, so null leaves the current one. The maximum maps update the synced layer, and
            // notes-derived limits still win when the layers merge.
            Speakers.Clear();
            foreach (var sp in speakers) Speakers.Add(sp.Clone());
            SlideSpeakerMap = new Dictionary<int, string>(slideSpeakerMap);
            // Rebuilt before anything reads assignments, because the new map may have the same key
            // count as the old one, which EnsureSpeakerAssignmentLookupCurrent would not notice.
            RebuildSpeakerAssignmentLookup();
            if (slideCalloutMap is not null)
            {
                _slideCalloutMap = new Dictionary<int, string>(slideCalloutMap);
                InvalidateSlideCalloutDerivedCaches();
            }
            if (slideMaximumSecondsMap is not null)
            {
                _syncedSlideMaximumSecondsMap = new Dictionary<int, double>(slideMaximumSecondsMap);
            }
            if (slideMaximumSecondsBySlideIdMap is not null)
            {
                _syncedSlideMaximumSecondsBySlideIdMap = new Dictionary<int, double>(slideMaximumSecondsBySlideIdMap);
            }
            RebuildEffectiveSlideMaximumMaps();
            if (slideAnimationStepCountsMap is not null)
                _slideAnimationStepCountsMap = new Dictionary<int, int>(slideAnimationStepCountsMap);
            OnPropertyChanged(nameof(Speakers));
            OnPropertyChanged(nameof(SpeakerChanges));
            OnPropertyChanged(nameof(CurrentSpeaker));
            OnPropertyChanged(nameof(NextSlideSpeaker));
            OnPropertyChanged(nameof(IsCurrentSlideSpeakerSlide));
            OnPropertyChanged(nameof(NextSpeaker));
            OnPropertyChanged(nameof(SlidesUntilNextSpeaker));
            OnPropertyChanged(nameof(NextSpeakerSlideIndex));
            OnPropertyChanged(nameof(CurrentSpeakerSlideRun));
            OnPropertyChanged(nameof(NextSpeakerSlideRun));
            OnPropertyChanged(nameof(SlideCallouts));
            OnPropertyChanged(nameof(CurrentSlideMaximumSeconds));
            OnPropertyChanged(nameof(CurrentSlideRemaining));
            OnPropertyChanged(nameof(IsCurrentSlideOvertime));
            OnPropertyChanged(nameof(CurrentSlideVisualIndex));
        }

        public void ApplyNotesData(
            IReadOnlyDictionary<int, string> speakerMap,
            IReadOnlyDictionary<int, string> calloutMap,
            IReadOnlyDictionary<int, double> slideMaximumSecondsMap,
            IReadOnlyDictionary<int, int>? slideAnimationStepCountsMap = null,
            IReadOnlyDictionary<int, double>? slideMaximumSecondsBySlideIdMap = null)
        {
            // Replaces assignments, callouts and the notes layer of slide limits with scan
            // results; a missing by-id map clears that layer rather than keeping old values.
            // References that match no speaker get speakers created below.
            SlideSpeakerMap = new Dictionary<int, string>(speakerMap);
            RebuildSpeakerAssignmentLookup();
            _slideCalloutMap = new Dictionary<int, string>(calloutMap);
            InvalidateSlideCalloutDerivedCaches();
            _notesSlideMaximumSecondsMap = new Dictionary<int, double>(slideMaximumSecondsMap);
            _notesSlideMaximumSecondsBySlideIdMap = slideMaximumSecondsBySlideIdMap is not null
                ? new Dictionary<int, double>(slideMaximumSecondsBySlideIdMap)
                : new Dictionary<int, double>();
            RebuildEffectiveSlideMaximumMaps();
            if (slideAnimationStepCountsMap is not null)
                _slideAnimationStepCountsMap = new Dictionary<int, int>(slideAnimationStepCountsMap);
            // Added speakers raise their own collection notifications; the extra Speakers
            // notification fires only when any were added.
            if (EnsureSpeakersForSpeakerRefs(SlideSpeakerMap.Values))
                OnPropertyChanged(nameof(Speakers));
            OnPropertyChanged(nameof(SpeakerChanges));
            OnPropertyChanged(nameof(CurrentSpeaker));
            OnPropertyChanged(nameof(NextSlideSpeaker));
            OnPropertyChanged(nameof(IsCurrentSlideSpeakerSlide));
            OnPropertyChanged(nameof(NextSpeaker));
            OnPropertyChanged(nameof(SlidesUntilNextSpeaker));
            OnPropertyChanged(nameof(NextSpeakerSlideIndex));
            OnPropertyChanged(nameof(CurrentSpeakerSlideRun));
            OnPropertyChanged(nameof(NextSpeakerSlideRun));
            OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
            OnPropertyChanged(nameof(CanNavigateSlides));
            OnPropertyChanged(nameof(CanNavigatePrevious));
            OnPropertyChanged(nameof(CanNavigateNext));
            OnPropertyChanged(nameof(PreviousNavigationLabel));
            OnPropertyChanged(nameof(NextNavigationLabel));
            OnPropertyChanged(nameof(IsPrimaryPresenterSignalAvailable));
            OnPropertyChanged(nameof(IsSignalToolbarAvailable));
            OnPropertyChanged(nameof(ShowConnectedClientToolbar));
            OnPropertyChanged(nameof(SlideCallouts));
            OnPropertyChanged(nameof(CurrentSlideMaximumSeconds));
            OnPropertyChanged(nameof(CurrentSlideRemaining));
            OnPropertyChanged(nameof(IsCurrentSlideOvertime));
            OnPropertyChanged(nameof(CurrentSlideVisualIndex));
        }

        public void ApplySlideAnimationStepCounts(
            IReadOnlyDictionary<int, int> slideAnimationStepCountsMap)
        {
            // Replaces the whole map, unlike UpdatePptSlideStatus, which adds one slide at a time.
            _slideAnimationStepCountsMap = new Dictionary<int, int>(slideAnimationStepCountsMap);
            OnPropertyChanged(nameof(SlideAnimationStepCountsMap));
            OnPropertyChanged(nameof(CurrentSlideVisualIndex));
        }

        private void RebuildEffectiveSlideMaximumMaps()
        {
            // Both effective maps are rebuilt together whenever either layer changes.
            _slideMaximumSecondsMap = MergeSlideMaximumMaps(
                _syncedSlideMaximumSecondsMap,
                _notesSlideMaximumSecondsMap);
            _slideMaximumSecondsBySlideIdMap = MergeSlideMaximumMaps(
                _syncedSlideMaximumSecondsBySlideIdMap,
                _notesSlideMaximumSecondsBySlideIdMap);
        }

        private static Dictionary<int, double> MergeSlideMaximumMaps(
            IReadOnlyDictionary<int, double> fallback,
            IReadOnlyDictionary<int, double> preferred)
        {
            // Starts from fallback and overwrites with preferred: fallback {1:60, 2:90} and
            // preferred {2:45, 3:30} give {1:60, 2:45, 3:30}.
            var merged = new Dictionary<int, double>(fallback);
            foreach (var pair in preferred)
                merged[pair.Key] = pair.Value;
            return merged;
        }

        private Speaker? ResolveSpeakerForSlide(int globalSlide)
        {
            // A slide takes the speaker of the nearest assignment at or before it, and a slide
            // before the first assignment takes the first one. With assignments {3:A, 8:B}, slides
            // 1 to 7 give A and 8 onward B. Unknown references resolve to null.
            if (globalSlide <= 0 || SlideSpeakerMap.Count == 0 || Speakers.Count == 0)
                return null;

            EnsureSpeakerAssignmentLookupCurrent();

            var speakerRef = _firstSpeakerRef;
            var assignmentIndex = FindSpeakerAssignmentIndex(globalSlide);
            if (assignmentIndex >= 0 && SlideSpeakerMap.TryGetValue(_orderedSpeakerAssignmentSlides[assignmentIndex], out var assignedSpeakerRef))
            {
                speakerRef = assignedSpeakerRef;
            }

            if (speakerRef is null)
                return null;

            return FindSpeaker(speakerRef);
        }

        private int FindSpeakerAssignmentIndex(int globalSlide)
        {
            // Index of the last assignment at or before the slide, or -1 before the first. With
            // [1, 5, 9], slide 7 is not found, BinarySearch returns ~2, and ~(~2) - 1 gives index
            // 1, which is slide 5; slide 9 returns 2 directly.
            if (_orderedSpeakerAssignmentSlides.Length == 0)
            {
                return -1;
            }

            var foundIndex = Array.BinarySearch(_orderedSpeakerAssignmentSlides, globalSlide);
            return foundIndex >= 0 ? foundIndex : ~foundIndex - 1;
        }

        private Speaker? FindSpeaker(string? speakerRef)
        {
            // Fast path through the lookup; on a miss a linear scan compares current id, name and
            // initials, which also catches speakers whose fields changed in place after the lookup
            // was built.
            if (string.IsNullOrWhiteSpace(speakerRef)) return null;

            return _speakerLookup.TryGetValue(speakerRef, out var speaker)
                ? speaker
                : Speakers.FirstOrDefault(sp =>
                    string.Equals(sp.Id, speakerRef, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sp.Name, speakerRef, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(sp.Initials, speakerRef, StringComparison.OrdinalIgnoreCase));
        }

        private bool EnsureSpeakersForSpeakerRefs(IEnumerable<string> speakerRefs)
        {
            // Creates speakers for references that match nobody, preferring a match from the
            // shared speaker cache and otherwise building one from the text. Each add rebuilds the
            // lookup through CollectionChanged, so a later repeat of the same reference finds the
            // new speaker and is not added twice.
            var addedAny = false;
            IReadOnlyList<Speaker>? speakerCache = null;

            foreach (var speakerRef in speakerRefs)
            {
                if (string.IsNullOrWhiteSpace(speakerRef) || FindSpeaker(speakerRef) is not null)
                    continue;

                // Slide callouts persist generated speaker IDs. If a finished
                // app restart lost the presentation's embedded speaker profile,
                // resolve the name from the cross-presentation cache. This keeps
                // scanned notes usable without asking the host to scan again after
                // advancing to a new slide.
                speakerCache ??= SpeakerCacheService.Load();
                var cachedSpeaker = speakerCache.FirstOrDefault(sp => SpeakerMatchesRef(sp, speakerRef));
                Speakers.Add((cachedSpeaker ?? CreateSpeakerFromRef(speakerRef)).Clone());
                addedAny = true;
            }

            return addedAny;
        }

        private Speaker CreateSpeakerFromRef(string speakerRef)
        {
            // Two or three uppercase letters, such as "AB", are kept as initials; anything else
            // gets initials from Speaker.GenerateInitials. The colour cycles through the fallback
            // list by the current speaker count.
            var normalized = speakerRef.Trim();
            var looksLikeInitials = normalized.Length is >= 2 and <= 3
                && normalized.All(char.IsLetter)
                && string.Equals(normalized, normalized.ToUpperInvariant(), StringComparison.Ordinal);

            return new Speaker
            {
                Name = normalized,
                Initials = looksLikeInitials ? normalized : Speaker.GenerateInitials(normalized),
                ColorHex = SpeakerFallbackColors[Speakers.Count % SpeakerFallbackColors.Length],
            };
        }

        private static bool SpeakerMatchesRef(Speaker speaker, string speakerRef)
        {
            return string.Equals(speaker.Id, speakerRef, StringComparison.OrdinalIgnoreCase)
                || string.Equals(speaker.Name, speakerRef, StringComparison.OrdinalIgnoreCase)
                || string.Equals(speaker.Initials, speakerRef, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameSpeaker(Speaker? left, Speaker? right)
        {
            // Both null counts as the same speaker, one null as different. Initials alone match
            // only when one side has no name, so two named speakers sharing initials stay
            // distinct.
            if (left is null || right is null)
                return ReferenceEquals(left, right);

            return TextMatches(left.Id, right.Id)
                || TextMatches(left.Name, right.Name)
                || (TextMatches(left.Initials, right.Initials)
                    && (string.IsNullOrWhiteSpace(left.Name) || string.IsNullOrWhiteSpace(right.Name)));
        }

        /// <summary>
        /// Cycled by index for created speakers and for new sections without a suggested colour.
        /// </summary>
        private static readonly string[] SpeakerFallbackColors =
            ["#1E88E5", "#E53935", "#43A047", "#8E24AA", "#FB8C00", "#00ACC1", "#D81B60", "#6D4C41"];

        /// <summary>
        /// Falls back to slide 1 when no slide is live, so the opening speaker shows before the
        /// show starts.
        /// </summary>
        public Speaker? CurrentSpeaker => ResolveSpeakerForSlide(Math.Max(1, _currentSlideIndexInPresentation));
        public SpeakerSlideRunInfo? CurrentSpeakerSlideRun => GetSpeakerSlideRun(_currentSlideIndexInPresentation);
        /// <summary>
        /// Run of the next different speaker, found by jumping SlidesUntilNextSpeaker ahead; null
        /// without a live slide or a later speaker.
        /// </summary>
        public SpeakerSlideRunInfo? NextSpeakerSlideRun => _currentSlideIndexInPresentation > 0 && SlidesUntilNextSpeaker > 0
            ? GetSpeakerSlideRun(_currentSlideIndexInPresentation + SlidesUntilNextSpeaker)
            : null;

        /// <summary>
        /// A client may drive the slides only while connected, trusted, on a live slide and holding
        /// active control.
        /// </summary>
        public bool CanNavigateSlidesAsSpeaker =>
            !_isSharedSessionEnded
            && _isConnectedAsClient
            && _isTrustedSpeaker
            && IsPptSlideShowActive
            && _currentSlideIndexInPresentation > 0
            && IsSpeakerInActiveControl();

        /// <summary>
        /// Locally the run must be Running with a live slide show; a client also needs speaker
        /// control.
        /// </summary>
        public bool CanNavigateSlides =>
            !_isSharedSessionEnded
            && _state == TimerState.Running
            && IsPptSlideShowActive
            && (!_isConnectedAsClient || CanNavigateSlidesAsSpeaker);

        /// <summary>
        /// Section stepping is for local runs without a slide show; a client or an ended shared
        /// session never gets it.
        /// </summary>
        public bool CanNavigateStandaloneSections =>
            !_isSharedSessionEnded
            && !_isConnectedAsClient
            && State is TimerState.Running or TimerState.Paused
            && !IsPptSlideShowActive
            && Sections.Count > 1;

        /// <summary>
        /// Slide navigation has no edge check here; section navigation is blocked at the first and
        /// last section.
        /// </summary>
        public bool CanNavigatePrevious =>
            CanNavigateSlides || CanNavigateSlidesAsSpeaker
            || (CanNavigateStandaloneSections && _currentSectionIndex > 0);

        public bool CanNavigateNext =>
            CanNavigateSlides || CanNavigateSlidesAsSpeaker
            || (CanNavigateStandaloneSections && _currentSectionIndex < Sections.Count - 1);

        public string PreviousNavigationLabel => IsPptSlideShowActive || CanNavigateSlidesAsSpeaker
            ? "Previous slide"
            : "Previous section";

        public string NextNavigationLabel => IsPptSlideShowActive || CanNavigateSlidesAsSpeaker
            ? "Next slide"
            : "Next section";

        /// <summary>
        /// Offered while sharing whenever the current slide's speaker is someone other than this
        /// user.
        /// </summary>
        public bool IsPrimaryPresenterSignalAvailable => _isSharing && !IsMe(CurrentSpeaker);

        public bool IsSignalToolbarAvailable =>
            !_isSharedSessionEnded && (_isSharing || (_isConnectedAsClient && _isTrustedSpeaker));

        public Speaker? NextSlideSpeaker
        {
            get
            {
                // Speaker of the slide after the live one; null past the last slide or without a
                // live slide.
                if (_currentSlideIndexInPresentation <= 0)
                    return null;

                var nextSlide = _currentSlideIndexInPresentation + 1;
                var totalSlides = Sections.Sum(s => s.Slides);
                return nextSlide > totalSlides ? null : ResolveSpeakerForSlide(nextSlide);
            }
        }

        /// <summary>
        /// True only on a slide where an assignment begins, not on slides that inherit one.
        /// </summary>
        public bool IsCurrentSlideSpeakerSlide =>
            _currentSlideIndexInPresentation > 0 && SlideSpeakerMap.ContainsKey(_currentSlideIndexInPresentation);

        public Speaker? NextSpeaker
        {
            get
            {
                // Walks assignments after the current one and returns the first that resolves to a
                // different speaker; repeated assignments of the current speaker and unknown
                // references are skipped, and an assignment past the deck's last slide ends the
                // search.
                if (_currentSlideIndexInPresentation <= 0 || SlideSpeakerMap.Count == 0)
                    return null;

                var current = CurrentSpeaker;
                var totalSlides = TotalSlideCount;
                var assignmentIndex = FindSpeakerAssignmentIndex(_currentSlideIndexInPresentation);
                for (int i = Math.Max(0, assignmentIndex + 1); i < _orderedSpeakerAssignmentSlides.Length; i++)
                {
                    var slide = _orderedSpeakerAssignmentSlides[i];
                    if (slide > totalSlides) break;
                    if (!SlideSpeakerMap.TryGetValue(slide, out var speakerRef)) continue;

                    var speaker = FindSpeaker(speakerRef);
                    if (speaker is not null && !SameSpeaker(speaker, current))
                        return speaker;
                }

                return null;
            }
        }

        public int SlidesUntilNextSpeaker
        {
            get
            {
                // Distance to the slide where the next different speaker starts: live slide 4 with
                // the change at slide 9 gives 5; 0 when there is none.
                if (_currentSlideIndexInPresentation <= 0 || SlideSpeakerMap.Count == 0)
                    return 0;

                var current = CurrentSpeaker;
                var totalSlides = TotalSlideCount;
                var assignmentIndex = FindSpeakerAssignmentIndex(_currentSlideIndexInPresentation);
                for (int i = Math.Max(0, assignmentIndex + 1); i < _orderedSpeakerAssignmentSlides.Length; i++)
                {
                    var slide = _orderedSpeakerAssignmentSlides[i];
                    if (slide > totalSlides) break;
                    if (!SlideSpeakerMap.TryGetValue(slide, out var speakerRef)) continue;

                    var speaker = FindSpeaker(speakerRef);
                    if (speaker is not null && !SameSpeaker(speaker, current))
                        return slide - _currentSlideIndexInPresentation;
                }

                return 0;
            }
        }

        public int NextSpeakerSlideIndex
        {
            get
            {
                // Absolute slide of the next speaker change, 0 when there is none.
                var slidesUntil = SlidesUntilNextSpeaker;
                return _currentSlideIndexInPresentation <= 0 || slidesUntil <= 0
                    ? 0
                    : _currentSlideIndexInPresentation + slidesUntil;
            }
        }

        private SpeakerSlideRunInfo? GetSpeakerSlideRun(int globalSlide)
        {
            // Finds the stretch of consecutive assignments held by the same speaker around a
            // slide. With {1:A, 5:A, 8:B} in a 12-slide deck, slide 6 starts at its assignment 5,
            // walks back to 1 because slide 1 is also A, and ends at 7 before B: start 1, length
            // 7, position 5. Without a later change the run ends at the last slide.
            if (globalSlide <= 0 || Sections.Count == 0 || SlideSpeakerMap.Count == 0 || Speakers.Count == 0)
                return null;

            var speaker = ResolveSpeakerForSlide(globalSlide);
            if (speaker is null)
                return null;

            var totalSlides = Sections.Sum(s => Math.Max(0, s.Slides));
            if (globalSlide > totalSlides)
                return null;

            var assignmentIndex = FindSpeakerAssignmentIndex(globalSlide);
            var runStart = assignmentIndex >= 0 ? _orderedSpeakerAssignmentSlides[assignmentIndex] : 1;
            for (int i = assignmentIndex - 1; i >= 0; i--)
            {
                if (!SlideSpeakerMap.TryGetValue(_orderedSpeakerAssignmentSlides[i], out var previousRef))
                    continue;

                var previous = FindSpeaker(previousRef);
                if (previous is null || !SameSpeaker(previous, speaker))
                    break;

                runStart = _orderedSpeakerAssignmentSlides[i];
            }

            var runEnd = totalSlides;
            for (int i = Math.Max(0, assignmentIndex + 1); i < _orderedSpeakerAssignmentSlides.Length; i++)
            {
                var slide = _orderedSpeakerAssignmentSlides[i];
                var next = SlideSpeakerMap.TryGetValue(slide, out var nextRef) ? FindSpeaker(nextRef) : null;
                if (next is null || !SameSpeaker(next, speaker))
                {
                    // Max keeps the end at slide 1 or later.
                    runEnd = Math.Max(1, slide - 1);
                    break;
                }
            }

            var runLength = Math.Max(0, runEnd - runStart + 1);
            // Zero-based offset of the slide within the run, clamped to the run length.
            var position = Math.Clamp(globalSlide - runStart, 0, runLength);
            return new SpeakerSlideRunInfo(runStart, runLength, position);
        }

        public IReadOnlyList<Speaker> GetSpeakersForSection(int sectionIndex)
        {
            // Resolves every slide of the section and keeps distinct speakers in order of first
            // appearance, treating a matching id or name as the same speaker. The first slide is 1
            // plus the slides of all earlier sections.
            if (sectionIndex < 0 || sectionIndex >= Sections.Count || Speakers.Count == 0)
                return Array.Empty<Speaker>();

            var firstSlide = 1;
            for (int i = 0; i < sectionIndex; i++)
                firstSlide += Math.Max(0, Sections[i].Slides);

            var slideCount = Math.Max(0, Sections[sectionIndex].Slides);
            var sectionSpeakers = new List<Speaker>();
            for (int slide = firstSlide; slide < firstSlide + slideCount; slide++)
            {
                var speaker = ResolveSpeakerForSlide(slide);
                if (speaker is not null && !sectionSpeakers.Any(existing =>
                        string.Equals(existing.Id, speaker.Id, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(existing.Name, speaker.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    sectionSpeakers.Add(speaker);
                }
            }

            return sectionSpeakers;
        }

        /// <summary>
        /// Identity of this user for control and signal checks; each change re-evaluates everything
        /// that compares against it.
        /// </summary>
        public string MySpeakerName
        {
            get => _mySpeakerName;
            set
            {
                if (string.Equals(_mySpeakerName, value, StringComparison.Ordinal)) return;
                _mySpeakerName = value;
                OnPropertyChanged(nameof(MySpeakerName));
                OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlides));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnPropertyChanged(nameof(PreviousNavigationLabel));
                OnPropertyChanged(nameof(NextNavigationLabel));
                OnPropertyChanged(nameof(IsPrimaryPresenterSignalAvailable));
                OnPropertyChanged(nameof(IsCurrentUserInActiveControl));
                OnPropertyChanged(nameof(IsSignalToolbarAvailable));
                OnPropertyChanged(nameof(ShowConnectedClientToolbar));
                OnPropertyChanged(nameof(CurrentSpeaker));
                OnPropertyChanged(nameof(NextSlideSpeaker));
                OnPropertyChanged(nameof(NextSpeaker));
                OnPropertyChanged(nameof(NextSpeakerSlideIndex));
                OnCurrentSpeakerTimeAlertPropertiesChanged();
                OnStatusIndicatorChanged();
            }
        }

        public string MySpeakerId
        {
            get => _mySpeakerId;
            set
            {
                if (string.Equals(_mySpeakerId, value, StringComparison.Ordinal)) return;
                _mySpeakerId = value;
                OnPropertyChanged(nameof(MySpeakerId));
                OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlides));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnPropertyChanged(nameof(PreviousNavigationLabel));
                OnPropertyChanged(nameof(NextNavigationLabel));
                OnPropertyChanged(nameof(IsCurrentUserInActiveControl));
                OnCurrentSpeakerTimeAlertPropertiesChanged();
                OnStatusIndicatorChanged();
            }
        }

        /// <summary>
        /// Set only from host pushes and cleared when the shared session ends.
        /// </summary>
        public string ActiveControlSpeakerId
        {
            get => _activeControlSpeakerId;
            private set
            {
                if (string.Equals(_activeControlSpeakerId, value, StringComparison.Ordinal)) return;
                _activeControlSpeakerId = value;
                OnPropertyChanged(nameof(ActiveControlSpeakerId));
                OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlides));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnPropertyChanged(nameof(PreviousNavigationLabel));
                OnPropertyChanged(nameof(NextNavigationLabel));
                OnPropertyChanged(nameof(IsCurrentUserInActiveControl));
                OnCurrentSpeakerTimeAlertPropertiesChanged();
                OnStatusIndicatorChanged();
            }
        }

        public bool IsMe(Speaker? speaker)
        {
            // A non-blank name is required even when ids match. Matches by id when one is set, or
            // when the speaker's name or initials equal this user's name, all ignoring case.
            if (speaker is null || string.IsNullOrWhiteSpace(MySpeakerName))
                return false;
            return (!string.IsNullOrWhiteSpace(MySpeakerId) && string.Equals(speaker.Id, MySpeakerId, StringComparison.OrdinalIgnoreCase))
                || string.Equals(speaker.Name, MySpeakerName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(speaker.Initials, MySpeakerName, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSpeakerInActiveControl()
        {
            // When both ids are known, a case-insensitive id comparison alone decides.
            if (!string.IsNullOrWhiteSpace(ActiveControlSpeakerId)
                && !string.IsNullOrWhiteSpace(MySpeakerId))
            {
                return string.Equals(
                    ActiveControlSpeakerId,
                    MySpeakerId,
                    StringComparison.OrdinalIgnoreCase);
            }

            // Backward compatibility for older hosts that do not yet publish
            // the structured control session. The structured id remains the
            // source of truth when available because display names can repeat.
            return IsMe(CurrentSpeaker);
        }

        public bool IsCurrentUserInActiveControl => IsSpeakerInActiveControl();

        public ClientSignalMessage? ActiveClientSignal
        {
            // Raises PropertyChanged on every set, even when the value is unchanged.
            get => _activeClientSignal; set { _activeClientSignal = value; OnPropertyChanged(nameof(ActiveClientSignal)); }
        }

        public bool IsDirty
        {
            get => _isDirty;
            private set { _isDirty = value; OnPropertyChanged(nameof(IsDirty)); }
        }

        public void ClearDirty() => IsDirty = false;

        public void RunWithoutDirtyTracking(Action action)
        {
            // Restores the previous flag afterwards, so nested calls keep suppression until the
            // outermost returns, and an exception still restores it.
            ArgumentNullException.ThrowIfNull(action);
            var previous = _suppressDirty;
            _suppressDirty = true;
            try { action(); }
            finally { _suppressDirty = previous; }
        }

        private void MarkDirty()
        {
            if (!_suppressDirty) IsDirty = true;
        }

        /// <summary>
        /// Read-only views over the live dictionaries; a caller holding one keeps seeing the old
        /// instance after the field is replaced by a new dictionary.
        /// </summary>
        public IReadOnlyDictionary<int, string> SlideCalloutMap => _slideCalloutMap;
        public IReadOnlyDictionary<int, double> SlideMaximumSecondsMap => _slideMaximumSecondsMap;
        public IReadOnlyDictionary<int, double> SlideMaximumSecondsBySlideIdMap => _slideMaximumSecondsBySlideIdMap;
        public IReadOnlyDictionary<int, int> SlideAnimationStepCountsMap => _slideAnimationStepCountsMap;

        public string PresentationName
        {
            get => _presentationName;
            set { _presentationName = value; OnPropertyChanged(nameof(PresentationName)); OnPropertyChanged(nameof(SharedDisplayTitle)); MarkDirty(); }
        }
        public string TimerTitle
        {
            get => _presentationTitle;
            set { _presentationTitle = value; OnPropertyChanged(nameof(TimerTitle)); OnPropertyChanged(nameof(PresentationTitle)); OnPropertyChanged(nameof(SharedDisplayTitle)); MarkDirty(); }
        }
        /// <summary>
        /// Alias of TimerTitle; both write the same field.
        /// </summary>
        public string PresentationTitle
        {
            get => TimerTitle;
            set => TimerTitle = value;
        }
        /// <summary>
        /// Timer title first, then presentation name, then the app name when both are blank.
        /// </summary>
        public string SharedDisplayTitle => string.IsNullOrWhiteSpace(TimerTitle)
            ? string.IsNullOrWhiteSpace(PresentationName) ? "Timerinator" : PresentationName
            : TimerTitle;
        public string? PowerPointPath
        {
            get => _powerPointPath;
            set { _powerPointPath = value; OnPropertyChanged(nameof(PowerPointPath)); MarkDirty(); }
        }
        public bool LaunchPowerPointOnOpen
        {
            get => _launchPowerPointOnOpen;
            set { _launchPowerPointOnOpen = value; OnPropertyChanged(nameof(LaunchPowerPointOnOpen)); MarkDirty(); }
        }
        private bool _launchPowerPointOnOpen;

        public bool AllowRemoteStart => !string.IsNullOrWhiteSpace(RemoteStartSessionCode);

        public string? RemoteStartSessionCode
        {
            get => _remoteStartSessionCode;
            set
            {
                // Blank codes become null, and AllowRemoteStart follows the session code; its
                // notification fires only when that flag flips.
                var wasEnabled = AllowRemoteStart;
                _remoteStartSessionCode = string.IsNullOrWhiteSpace(value) ? null : value;
                OnPropertyChanged(nameof(RemoteStartSessionCode));
                if (wasEnabled != AllowRemoteStart)
                    OnPropertyChanged(nameof(AllowRemoteStart));
                MarkDirty();
            }
        }

        public string? RemoteStartParticipantCode
        {
            get => _remoteStartParticipantCode;
            set { _remoteStartParticipantCode = string.IsNullOrWhiteSpace(value) ? null : value; OnPropertyChanged(nameof(RemoteStartParticipantCode)); MarkDirty(); }
        }

        public string? RemoteStartPresenterCode
        {
            get => _remoteStartPresenterCode;
            set { _remoteStartPresenterCode = string.IsNullOrWhiteSpace(value) ? null : value; OnPropertyChanged(nameof(RemoteStartPresenterCode)); MarkDirty(); }
        }

        public int StartOffsetMinutes
        {
            get => _startOffsetMinutes;
            // Negative offsets are clamped to zero; Start caps larger ones at the budget.
            set { _startOffsetMinutes = Math.Max(0, value); OnPropertyChanged(nameof(StartOffsetMinutes)); NotifyPaceAnalysisChanged(); MarkDirty(); }
        }

        private int _delayedStartSlideIndex = 1;

        public int DelayedStartSlideIndex
        {
            get => _delayedStartSlideIndex;
            set
            {
                // Slide numbers start at 1, so lower values are raised to 1, and an unchanged
                // value raises nothing.
                var normalized = Math.Max(1, value);
                if (_delayedStartSlideIndex == normalized)
                    return;

                _delayedStartSlideIndex = normalized;
                OnPropertyChanged(nameof(DelayedStartSlideIndex));
                MarkDirty();
            }
        }

        public int TotalAvailableMinutes
        {
            get => _totalAvailableMinutes;
            set
            {
                // No clamping here; any value of zero or less disables the limit in
                // TotalBudgetDuration.
                _totalAvailableMinutes = value;
                RefreshTotalBudgetIfIdle();
                OnPropertyChanged(nameof(TotalAvailableMinutes));
                OnPropertyChanged(nameof(IsTotalExceedingAvailableTime));
                OnPropertyChanged(nameof(TotalStartDuration));
                OnPropertyChanged(nameof(TotalRemainingDisplay));
                NotifyPaceAnalysisChanged();
                MarkDirty();
            }
        }

        /// <summary>
        /// The section plan must fit the available time minus all breaks: 60 min available with 15
        /// min of breaks leaves 45, so a 50 min plan exceeds it.
        /// </summary>
        public bool IsTotalExceedingAvailableTime =>
            TotalAvailableMinutes > 0
            && TotalDuration.TotalMinutes > Math.Max(0, TotalAvailableMinutes - TotalBreakDuration.TotalMinutes);

        public TimeOnly? ScheduledStartTime
        {
            get => _scheduledStartTime;
            set { _scheduledStartTime = value; OnPropertyChanged(nameof(ScheduledStartTime)); MarkDirty(); }
        }

        public bool IsDelayedStartActive
        {
            get => _isDelayedStartActive;
            private set
            {
                // ApplyRemoteStatus bypasses this setter and writes the field, raising its own
                // notifications.
                if (_isDelayedStartActive == value) return;
                _isDelayedStartActive = value;
                OnPropertyChanged(nameof(IsDelayedStartActive));
                OnPropertyChanged(nameof(CanStart));
                OnPropertyChanged(nameof(CanStop));
                OnPropertyChanged(nameof(CanPause));
                OnPropertyChanged(nameof(CanResume));
                OnPropertyChanged(nameof(CanPlayPause));
                OnPropertyChanged(nameof(CanDelayedStart));
                OnPropertyChanged(nameof(ShowStoppedToolbar));
                OnPropertyChanged(nameof(ShowDelayedStartToolbar));
                OnStatusIndicatorChanged();
                RaiseCommandCanExecuteChanged();
            }
        }

        public TimeSpan? DelayedStartRemaining
        {
            get
            {
                // Null unless a countdown is active with a moment set; never negative.
                if (_scheduledStartDateTime is null || !_isDelayedStartActive) return null;
                var remaining = _scheduledStartDateTime.Value - DateTime.Now;
                return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
            }
        }

        public TimeSpan DelayedStartTotal => _delayedStartDuration;

        public TimerState State
        {
            get => _state;
            private set
            {
                // Every availability, toolbar, navigation, alert and status property depends on
                // State, so each change raises them all and re-queries the commands.
                if (_state == value) return;
                _state = value;
                OnPropertyChanged(nameof(State));
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(IsPaused));
                OnPropertyChanged(nameof(CanStart));
                OnPropertyChanged(nameof(CanStop));
                OnPropertyChanged(nameof(CanPause));
                OnPropertyChanged(nameof(CanResume));
                OnPropertyChanged(nameof(CanPlayPause));
                OnPropertyChanged(nameof(PlayPauseIcon));
                OnPropertyChanged(nameof(CanSkip));
                OnPropertyChanged(nameof(CanStartBreak));
                OnPropertyChanged(nameof(CanEndBreak));
                OnPropertyChanged(nameof(IsBreakRequestAvailable));
                OnPropertyChanged(nameof(IsBreakSignalAvailable));
                OnPropertyChanged(nameof(IsStopped));
                OnPropertyChanged(nameof(ShowRunningToolbar));
                OnPropertyChanged(nameof(ShowPresentationRunningToolbar));
                OnPropertyChanged(nameof(ShowBreakRunningToolbar));
                OnPropertyChanged(nameof(ShowPausedToolbar));
                OnPropertyChanged(nameof(ShowPresentationPausedToolbar));
                OnPropertyChanged(nameof(ShowBreakPausedToolbar));
                OnPropertyChanged(nameof(ShowStoppedToolbar));
                OnPropertyChanged(nameof(ShowDelayedStartToolbar));
                OnPropertyChanged(nameof(ShowPaceAnalysisSidebar));
                OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlides));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnPropertyChanged(nameof(PreviousNavigationLabel));
                OnPropertyChanged(nameof(NextNavigationLabel));
                OnPropertyChanged(nameof(IsPrimaryPresenterSignalAvailable));
                OnPropertyChanged(nameof(IsCurrentUserInActiveControl));
                OnPropertyChanged(nameof(IsSignalToolbarAvailable));
                OnPropertyChanged(nameof(ShowConnectedClientToolbar));
                OnCurrentSpeakerTimeAlertPropertiesChanged();
                OnStatusIndicatorChanged();
                RaiseCommandCanExecuteChanged();
            }
        }

        public bool IsRunning => _state == TimerState.Running;
        public bool IsPaused => _state == TimerState.Paused;
        public bool IsStopped => _state is TimerState.NotStarted or TimerState.Stopped;
        /// <summary>
        /// Local control toolbars are hidden for clients and after a shared session ends; a trusted
        /// client gets only the connected toolbar.
        /// </summary>
        public bool ShowRunningToolbar => !_isSharedSessionEnded && !_isConnectedAsClient && IsRunning;
        public bool ShowPresentationRunningToolbar => !_isSharedSessionEnded && !_isConnectedAsClient && IsRunning && !IsOnBreak;
        public bool ShowBreakRunningToolbar => !_isSharedSessionEnded && !_isConnectedAsClient && IsRunning && IsOnBreak;
        public bool ShowPausedToolbar => !_isSharedSessionEnded && !_isConnectedAsClient && IsPaused;
        public bool ShowPresentationPausedToolbar => !_isSharedSessionEnded && !_isConnectedAsClient && IsPaused && !IsOnBreak;
        public bool ShowBreakPausedToolbar => !_isSharedSessionEnded && !_isConnectedAsClient && IsPaused && IsOnBreak;
        public bool ShowStoppedToolbar => !_isSharedSessionEnded && !_isConnectedAsClient && IsStopped && !IsDelayedStartActive;
        public bool ShowDelayedStartToolbar => !_isSharedSessionEnded && !_isConnectedAsClient && IsDelayedStartActive;
        public bool ShowConnectedClientToolbar => !_isSharedSessionEnded && _isConnectedAsClient && _isTrustedSpeaker;

        /// <summary>
        /// All local controls are off for clients and after a shared session ends.
        /// </summary>
        public bool CanStart => !_isSharedSessionEnded && !_isConnectedAsClient && State is TimerState.NotStarted or TimerState.Stopped && Sections.Count > 0;
        public bool CanStop => !_isSharedSessionEnded && !_isConnectedAsClient && (State is TimerState.Running or TimerState.Paused || IsDelayedStartActive);
        public bool CanPause => !_isSharedSessionEnded && !_isConnectedAsClient && _state == TimerState.Running;
        public bool CanResume => !_isSharedSessionEnded && !_isConnectedAsClient && _state == TimerState.Paused;
        public bool CanPlayPause => CanStart || CanPause || CanResume;
        /// <summary>
        /// Restart is offered only from Paused; a stopped run uses Start.
        /// </summary>
        public bool CanRestart => !_isSharedSessionEnded && !_isConnectedAsClient && State == TimerState.Paused && Sections.Count > 0;
        public bool CanDelayedStart => !_isSharedSessionEnded && !_isConnectedAsClient
            && !IsDelayedStartActive
            && State is TimerState.NotStarted or TimerState.Stopped
            && Sections.Count > 0
            && ScheduledStartTime.HasValue;
        public bool IsOnBreak => _currentBreakIndex >= 0 && _currentBreakIndex < Breaks.Count;
        public int CurrentBreakIndex
        {
            get => _currentBreakIndex;
            private set
            {
                // Every change refreshes break-related toolbars, commands and the status
                // indicator.
                if (_currentBreakIndex == value) return;
                _currentBreakIndex = value;
                OnPropertyChanged(nameof(CurrentBreakIndex));
                OnPropertyChanged(nameof(IsOnBreak));
                OnPropertyChanged(nameof(CurrentBreak));
                OnPropertyChanged(nameof(BreakRemaining));
                OnPropertyChanged(nameof(IsBreakDelayedResumeActive));
                OnPropertyChanged(nameof(BreakDelayedResumeRemaining));
                OnPropertyChanged(nameof(ShowPresentationRunningToolbar));
                OnPropertyChanged(nameof(ShowBreakRunningToolbar));
                OnPropertyChanged(nameof(ShowPresentationPausedToolbar));
                OnPropertyChanged(nameof(ShowBreakPausedToolbar));
                OnPropertyChanged(nameof(ShowPaceAnalysisSidebar));
                OnPropertyChanged(nameof(CanStartBreak));
                OnPropertyChanged(nameof(CanEndBreak));
                OnPropertyChanged(nameof(CanScheduleBreakResume));
                OnPropertyChanged(nameof(IsBreakRequestAvailable));
                OnPropertyChanged(nameof(IsBreakSignalAvailable));
                OnStatusIndicatorChanged();
                RaiseCommandCanExecuteChanged();
            }
        }
        public PresentationBreak? CurrentBreak => IsOnBreak ? Breaks[_currentBreakIndex] : null;
        /// <summary>
        /// During a scheduled resume the countdown to the resume replaces the break's own remaining
        /// time.
        /// </summary>
        public TimeSpan BreakRemaining => IsBreakDelayedResumeActive
            ? BreakDelayedResumeRemaining ?? TimeSpan.Zero
            : CurrentBreak?.Remaining ?? TimeSpan.Zero;
        public bool IsBreakDelayedResumeActive => IsOnBreak && _breakDelayedResumeDateTime is not null;
        public TimeSpan? BreakDelayedResumeRemaining
        {
            get
            {
                if (_breakDelayedResumeDateTime is null)
                    return null;

                var remaining = _breakDelayedResumeDateTime.Value - DateTime.Now;
                return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
            }
        }
        public TimeSpan BreakDelayedResumeTotal => _breakDelayedResumeTotal;
        public int BreakResumeSlideIndex
        {
            get => _breakResumeSlideIndex;
            // Clamped at zero, where 0 means no slide to return to.
            set { _breakResumeSlideIndex = Math.Max(0, value); OnPropertyChanged(nameof(BreakResumeSlideIndex)); }
        }
        public int BreakResumeSlideId
        {
            get => _breakResumeSlideId;
            set { _breakResumeSlideId = Math.Max(0, value); OnPropertyChanged(nameof(BreakResumeSlideId)); }
        }
        /// <summary>
        /// Starting a break needs a run and at least one break not yet completed.
        /// </summary>
        public bool CanStartBreak => !_isSharedSessionEnded && !_isConnectedAsClient && !IsOnBreak && State is TimerState.Running or TimerState.Paused && Breaks.Any(b => !b.IsComplete);
        public bool CanEndBreak => !_isSharedSessionEnded && !_isConnectedAsClient && IsOnBreak;
        public bool CanScheduleBreakResume => !_isSharedSessionEnded && !_isConnectedAsClient && IsOnBreak;
        /// <summary>
        /// Clients may ask for a break only while the synced state is Running, off break, with
        /// breaks left.
        /// </summary>
        public bool IsBreakRequestAvailable => !_isSharedSessionEnded && _isConnectedAsClient && _state == TimerState.Running && !IsOnBreak
            && Breaks.Any(b => !b.IsComplete);
        public bool IsBreakSignalAvailable => _isSharing || IsBreakRequestAvailable;
        public string PlayPauseIcon => IsRunning ? "⏸" : "▶";

        /// <summary>
        /// No skipping past the last section.
        /// </summary>
        public bool CanSkip => !_isSharedSessionEnded && !_isConnectedAsClient && State is TimerState.Running or TimerState.Paused && _currentSectionIndex < Sections.Count - 1;

        public int CurrentSectionIndex
        {
            get => _currentSectionIndex;
            private set
            {
                if (_currentSectionIndex == value) return;
                _currentSectionIndex = value;
                // Changing section always clears the overtime flag; OnTimerTick sets it again if
                // the new section overruns.
                IsCurrentSectionOvertime = false;

                OnPropertyChanged(nameof(CurrentSectionIndex));
                OnPropertyChanged(nameof(CurrentSection));
                OnPropertyChanged(nameof(CanSkip));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnCurrentSpeakerTimeAlertPropertiesChanged();
                RaiseCommandCanExecuteChanged();
            }
        }

        public PresentationSection? CurrentSection => _currentSectionIndex >= 0 && _currentSectionIndex < Sections.Count
            ? Sections[_currentSectionIndex]
            : null;

        public bool AlwaysOnTop
        {
            get => _alwaysOnTop;
            set { _alwaysOnTop = value; OnPropertyChanged(nameof(AlwaysOnTop)); }
        }

        public bool TransparentWindow
        {
            get => _transparentWindow;
            set { _transparentWindow = value; OnPropertyChanged(nameof(TransparentWindow)); }
        }

        public bool IsPaceAnalysisPanelVisible
        {
            get => _isPaceAnalysisPanelVisible;
            set
            {
                if (_isPaceAnalysisPanelVisible == value) return;
                _isPaceAnalysisPanelVisible = value;
                OnPropertyChanged(nameof(IsPaceAnalysisPanelVisible));
                OnPropertyChanged(nameof(ShowPaceAnalysisSidebar));
            }
        }

        public bool IsTimerLoading
        {
            get => _isTimerLoading;
            set
            {
                if (_isTimerLoading == value) return;
                _isTimerLoading = value;
                OnPropertyChanged(nameof(IsTimerLoading));
                OnPropertyChanged(nameof(ShowPaceAnalysisSidebar));
            }
        }

        /// <summary>
        /// Shown only during a run, off break, with sections, while not loading and not after a
        /// shared session ends.
        /// </summary>
        public bool ShowPaceAnalysisSidebar =>
            IsPaceAnalysisPanelVisible
            && !IsSharedSessionEnded
            && !IsTimerLoading
            && Sections.Count > 0
            && State is TimerState.Running or TimerState.Paused
            && !IsOnBreak;

        /// <summary>
        /// Sum of the sections' own remaining time from their allocations; TotalRemainingDisplay
        /// instead measures the total budget, breaks and limits included.
        /// </summary>
        public TimeSpan TotalRemaining =>
            Sections.Aggregate(TimeSpan.Zero, (acc, s) => acc + s.Remaining);

        public TimeSpan TotalDuration =>
            Sections.Aggregate(TimeSpan.Zero, (acc, s) => acc + s.AllocatedDuration);

        public TimeSpan TotalBreakDuration =>
            Breaks.Aggregate(TimeSpan.Zero, (acc, b) => acc + b.Duration);

        public TimeSpan TotalTimelineDuration => TotalDuration + TotalBreakDuration;

        /// <summary>
        /// Available minutes, when set, replace planned sections plus breaks as the budget.
        /// </summary>
        private TimeSpan TotalBudgetDuration =>
            TotalAvailableMinutes > 0
                ? TimeSpan.FromMinutes(TotalAvailableMinutes)
                : TotalTimelineDuration;

        public TimeSpan TotalElapsed => _totalElapsed;
        /// <summary>
        /// Total budget minus elapsed, never below zero; IsTotalOvertime carries the overrun.
        /// </summary>
        public TimeSpan TotalRemainingDisplay =>
            (_totalStartDuration - _totalElapsed) < TimeSpan.Zero
                ? TimeSpan.Zero
                : (_totalStartDuration - _totalElapsed);

        public TimeSpan TotalStartDuration => _totalStartDuration;
        public int TotalSlideCount => Sections.Sum(section => Math.Max(0, section.Slides));

        /// <summary>
        /// Completed breaks contribute nothing; the others contribute their remaining time.
        /// </summary>
        private TimeSpan RemainingBreakTimeForPace =>
            Breaks.Aggregate(TimeSpan.Zero, (acc, b) => acc + (b.IsComplete ? TimeSpan.Zero : b.Remaining));

        private TimeSpan PaceBudgetDuration
        {
            get
            {
                // Speaking budget: the run budget, or the configured one before a start, minus all
                // break time. 60 min with 10 min of breaks gives 50; a zero or negative result
                // falls back to the planned section total.
                var configuredBudget = (TotalStartDuration > TimeSpan.Zero
                    ? TotalStartDuration
                    : TotalBudgetDuration) - TotalBreakDuration;
                return configuredBudget > TimeSpan.Zero ? configuredBudget : TotalDuration;
            }
        }

        public PaceAnalysisResult PaceAnalysis
        {
            get
            {
                // NotifyPaceAnalysisChanged bumps the version on every tick, so this recomputes at
                // most once per change however many bound properties read it.
                if (_cachedPaceAnalysisVersion == _paceAnalysisVersion && _cachedPaceAnalysis is not null)
                {
                    return _cachedPaceAnalysis;
                }

                _cachedPaceAnalysis = PaceAnalysisService.Analyze(new PaceAnalysisInput(
                    CurrentSlideIndexInPresentation,
                    TotalSlideCount,
                    TotalElapsed,
                    TotalRemainingDisplay,
                    PaceBudgetDuration,
                    CurrentSlideElapsed,
                    Sections: BuildPaceSections(),
                    BreakTimeRemaining: RemainingBreakTimeForPace));
                _cachedPaceAnalysisVersion = _paceAnalysisVersion;
                return _cachedPaceAnalysis;
            }
        }

        public string PaceStatusText => PaceAnalysis.StatusText;
        public string PaceRecommendationText => PaceAnalysis.RecommendationText;
        public string PaceRecommendationGlyph => PaceAnalysis.Recommendation switch
        {
            PaceRecommendation.SpeedUp => "↑",
            PaceRecommendation.SlowDown => "↓",
            PaceRecommendation.OnPace => "→",
            _ => "•",
        };
        /// <summary>
        /// Static brushes are frozen once and shared; frozen Freezables cannot be modified and can
        /// be read from any thread.
        /// </summary>
        private static readonly Brush PaceAccentNotAvailableBrush = FrozenBrush(Color.FromRgb(0xC6, 0xCD, 0xD1));
        private static readonly Brush PaceAccentSpeedUpBrush = FrozenBrush(Color.FromRgb(0xFF, 0x5A, 0x4F));
        private static readonly Brush PaceAccentSlowDownBrush = FrozenBrush(Color.FromRgb(0x7D, 0xDC, 0xFF));
        private static readonly Brush PaceAccentOnPaceBrush = FrozenBrush(Color.FromRgb(0x7A, 0xD3, 0x6B));
        private static readonly Brush PaceAccentSoftNotAvailableBrush = FrozenBrush(Color.FromArgb(0x46, 0x5D, 0x66, 0x70));
        private static readonly Brush PaceAccentSoftSpeedUpBrush = FrozenBrush(Color.FromArgb(0x46, 0xFF, 0x5A, 0x4F));
        private static readonly Brush PaceAccentSoftSlowDownBrush = FrozenBrush(Color.FromArgb(0x46, 0x7D, 0xDC, 0xFF));
        private static readonly Brush PaceAccentSoftOnPaceBrush = FrozenBrush(Color.FromArgb(0x46, 0x7A, 0xD3, 0x6B));
        private static readonly Brush PacePanelBorderNotAvailableBrush = FrozenBrush(Color.FromArgb(0xBE, 0x5D, 0x66, 0x70));
        private static readonly Brush PacePanelBorderSpeedUpBrush = FrozenBrush(Color.FromArgb(0xBE, 0xB4, 0x46, 0x41));
        private static readonly Brush PacePanelBorderSlowDownBrush = FrozenBrush(Color.FromArgb(0xBE, 0x3F, 0x9A, 0xBA));
        private static readonly Brush PacePanelBorderOnPaceBrush = FrozenBrush(Color.FromArgb(0xBE, 0x5C, 0x96, 0x55));
        private static readonly Brush PacePanelNotAvailableBrush = FrozenBrush(Color.FromArgb(0xE6, 0x1B, 0x21, 0x26));
        private static readonly Brush PacePanelSpeedUpBrush = FrozenBrush(Color.FromArgb(0xE6, 0x2B, 0x1E, 0x1F));
        private static readonly Brush PacePanelSlowDownBrush = FrozenBrush(Color.FromArgb(0xE6, 0x18, 0x27, 0x30));
        private static readonly Brush PacePanelOnPaceBrush = FrozenBrush(Color.FromArgb(0xE6, 0x1B, 0x26, 0x1F));

        /// <summary>
        /// Unknown recommendations fall back to the not-available colours, as in the three brushes
        /// below.
        /// </summary>
        public Brush PaceAccentBrush => PaceAnalysis.Recommendation switch
        {
            PaceRecommendation.NotAvailable => PaceAccentNotAvailableBrush,
            PaceRecommendation.SpeedUp => PaceAccentSpeedUpBrush,
            PaceRecommendation.SlowDown => PaceAccentSlowDownBrush,
            PaceRecommendation.OnPace => PaceAccentOnPaceBrush,
            _ => PaceAccentNotAvailableBrush,
        };
        public Brush PaceAccentSoftBrush => PaceAnalysis.Recommendation switch
        {
            PaceRecommendation.NotAvailable => PaceAccentSoftNotAvailableBrush,
            PaceRecommendation.SpeedUp => PaceAccentSoftSpeedUpBrush,
            PaceRecommendation.SlowDown => PaceAccentSoftSlowDownBrush,
            PaceRecommendation.OnPace => PaceAccentSoftOnPaceBrush,
            _ => PaceAccentSoftNotAvailableBrush,
        };
        public Brush PacePanelBorderBrush => PaceAnalysis.Recommendation switch
        {
            PaceRecommendation.NotAvailable => PacePanelBorderNotAvailableBrush,
            PaceRecommendation.SpeedUp => PacePanelBorderSpeedUpBrush,
            PaceRecommendation.SlowDown => PacePanelBorderSlowDownBrush,
            PaceRecommendation.OnPace => PacePanelBorderOnPaceBrush,
            _ => PacePanelBorderNotAvailableBrush,
        };
        public Brush PacePanelBrush => PaceAnalysis.Recommendation switch
        {
            PaceRecommendation.NotAvailable => PacePanelNotAvailableBrush,
            PaceRecommendation.SpeedUp => PacePanelSpeedUpBrush,
            PaceRecommendation.SlowDown => PacePanelSlowDownBrush,
            PaceRecommendation.OnPace => PacePanelOnPaceBrush,
            _ => PacePanelNotAvailableBrush,
        };

        /// <summary>
        /// Singular wording for exactly one slide.
        /// </summary>
        public string PaceSlidesLeftText => PaceAnalysis.IsAvailable
            ? $"{PaceAnalysis.RawSlidesRemaining} {(PaceAnalysis.RawSlidesRemaining == 1 ? "slide" : "slides")} left"
            : "No live slides";
        public string PaceEffectiveSlidesText
        {
            get
            {
                var analysis = PaceAnalysis;
                // Shown only when effective slides differ from raw slides by at least a quarter
                // slide; 6.4 prints as "6.4" and 6.0 as "6".
                return analysis.IsAvailable && Math.Abs(analysis.RawSlidesRemaining - analysis.EffectiveSlidesRemaining) >= 0.25
                    ? $"{analysis.EffectiveSlidesRemaining:0.#} effective slides"
                    : "";
            }
        }
        public string PaceMinutesLeftText => PaceAnalysis.IsAvailable
            ? $"{FormatWholeMinutes(PaceAnalysis.TimeRemaining)} left"
            : "Start slide tracking";
        /// <summary>
        /// Falls back to fixed text when analysis is unavailable or the needed pace is zero.
        /// </summary>
        public string PaceNeededText => PaceAnalysis.IsAvailable && PaceAnalysis.PaceNeededPerSlide > TimeSpan.Zero
            ? $"{FormatPaceTime(PaceAnalysis.PaceNeededPerSlide)} per slide needed"
            : "No pace needed";
        public string PacePlannedText => PaceAnalysis.IsAvailable && PaceAnalysis.PlannedPacePerSlide > TimeSpan.Zero
            ? $"planned {FormatPaceTime(PaceAnalysis.PlannedPacePerSlide)} per slide"
            : "planned pace unavailable";
        /// <summary>
        /// Confidence is scaled by 100 and rounded, so 0.834 shows "83% confidence".
        /// </summary>
        public string PaceConfidenceText => PaceAnalysis.IsAvailable
            ? $"{Math.Round(PaceAnalysis.Confidence * 100)}% confidence"
            : "Confidence unavailable";
        public string PaceAssumptionText => PaceAnalysis.AssumptionText;
        public double PaceScaleValue => PaceAnalysis.ScaleValue;
        /// <summary>
        /// The scale value maps linearly and is clamped: 50 gives 50/100*288 - 7 = 137, 0 clamps up
        /// to 0, and 100 gives 281, clamped down to 274.
        /// </summary>
        public double PaceScaleMarkerLeft => Math.Clamp((PaceScaleValue / 100.0 * 288.0) - 7.0, 0.0, 274.0);
        public bool HasEffectivePaceDetail => !string.IsNullOrWhiteSpace(PaceEffectiveSlidesText);

        private IReadOnlyList<PaceSectionInfo> BuildPaceSections()
        {
            // Describes each section that has slides for the pace service, with its 1-based first
            // slide, kind, remaining time and floor. Plain slide sections have no floor; other
            // types use the redistribution floor, capped at what remains so a nearly finished
            // section is not asked for more than it has left.
            var sections = new List<PaceSectionInfo>();
            var firstSlide = 1;
            foreach (var section in Sections)
            {
                var slides = Math.Max(0, section.Slides);
                if (slides > 0)
                {
                    var minimum = section.SectionType == PresentationSectionType.Slides
                        ? TimeSpan.Zero
                        : TimeSpan.FromSeconds(MinimumRedistributionSeconds(section));
                    if (section.Remaining < minimum)
                    {
                        minimum = section.Remaining < TimeSpan.Zero ? TimeSpan.Zero : section.Remaining;
                    }

                    sections.Add(new PaceSectionInfo(
                        firstSlide,
                        slides,
                        section.SectionType switch
                        {
                            PresentationSectionType.Demo => PaceSectionKind.Demo,
                            PresentationSectionType.QA => PaceSectionKind.QA,
                            _ => PaceSectionKind.Content,
                        },
                        section.Remaining < TimeSpan.Zero ? TimeSpan.Zero : section.Remaining,
                        minimum,
                        section.CanShrink));
                }

                // Sections without slides add nothing, so following sections keep contiguous slide
                // numbers.
                firstSlide += slides;
            }

            return sections;
        }

        private static string FormatWholeMinutes(TimeSpan value)
        {
            // Rounds up: 4.2 min prints "5 min", and negative values print "0 min".
            var minutes = Math.Max(0, (int)Math.Ceiling(value.TotalMinutes));
            return $"{minutes} min";
        }

        private static string FormatPaceTime(TimeSpan value)
        {
            // Rounded to whole seconds and shown as m:ss, so 95.4 s prints "1:35".
            var seconds = Math.Max(0, (int)Math.Round(value.TotalSeconds));
            var minutes = seconds / 60;
            var remainingSeconds = seconds % 60;
            return $"{minutes}:{remainingSeconds:00}";
        }

        private static SolidColorBrush FrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        public bool IsPptSlideShowActive
        {
            get => _isPptSlideShowActive;
            private set
            {
                // Set from slide show status, host pushes, teardown and loads; each change
                // re-evaluates navigation, status and pace.
                if (_isPptSlideShowActive == value) return;
                _isPptSlideShowActive = value;
                OnPropertyChanged(nameof(IsPptSlideShowActive));
                OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlides));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnPropertyChanged(nameof(PreviousNavigationLabel));
                OnPropertyChanged(nameof(NextNavigationLabel));
                OnStatusIndicatorChanged();
                NotifyPaceAnalysisChanged();
            }
        }

        public int CurrentSlideIndexInSection
        {
            get => _currentSlideIndexInSection;
            private set { if (_currentSlideIndexInSection == value) return; _currentSlideIndexInSection = value; OnPropertyChanged(nameof(CurrentSlideIndexInSection)); OnPropertyChanged(nameof(CurrentSlideVisualIndex)); NotifyPaceAnalysisChanged(); }
        }

        public int CurrentSlideCountInSection
        {
            get => _currentSlideCountInSection;
            private set { if (_currentSlideCountInSection == value) return; _currentSlideCountInSection = value; OnPropertyChanged(nameof(CurrentSlideCountInSection)); NotifyPaceAnalysisChanged(); }
        }

        public int CurrentSlideIndexInPresentation
        {
            get => _currentSlideIndexInPresentation;
            private set
            {
                if (_currentSlideIndexInPresentation == value) return;
                _currentSlideIndexInPresentation = value;
                OnPropertyChanged(nameof(CurrentSlideIndexInPresentation));
                OnPropertyChanged(nameof(CurrentSpeaker));
                OnPropertyChanged(nameof(CurrentSlideElapsed));
                OnPropertyChanged(nameof(CurrentSlideMaximumSeconds));
                OnPropertyChanged(nameof(CurrentSlideRemaining));
                OnPropertyChanged(nameof(IsCurrentSlideOvertime));
                OnPropertyChanged(nameof(CurrentSlideVisualIndex));
                OnPropertyChanged(nameof(NextSlideSpeaker));
                OnPropertyChanged(nameof(IsCurrentSlideSpeakerSlide));
                OnPropertyChanged(nameof(NextSpeaker));
                OnPropertyChanged(nameof(SlidesUntilNextSpeaker));
                OnPropertyChanged(nameof(NextSpeakerSlideIndex));
                OnPropertyChanged(nameof(CurrentSpeakerSlideRun));
                OnPropertyChanged(nameof(NextSpeakerSlideRun));
                OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlides));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnPropertyChanged(nameof(PreviousNavigationLabel));
                OnPropertyChanged(nameof(NextNavigationLabel));
                OnPropertyChanged(nameof(IsPrimaryPresenterSignalAvailable));
                OnPropertyChanged(nameof(IsCurrentUserInActiveControl));
                OnPropertyChanged(nameof(IsSignalToolbarAvailable));
                OnPropertyChanged(nameof(ShowConnectedClientToolbar));
                OnCurrentSpeakerTimeAlertPropertiesChanged();
                OnStatusIndicatorChanged();
                NotifyPaceAnalysisChanged();
            }
        }

        public TimeSpan CurrentSlideElapsed
        {
            get
            {
                // A host-pushed value wins; locally slide time runs only while Running, off break
                // and with an open slide visit, which itself needs a session record.
                if (_currentSlideElapsedOverride is { } syncedElapsed)
                    return syncedElapsed;

                return State == TimerState.Running && !IsOnBreak && _activeSlideStartedAt is { } startedAt
                    ? DateTime.Now - startedAt
                    : TimeSpan.Zero;
            }
        }

        public TimeSpan CurrentSlideMaximum
        {
            get
            {
                // Clients use only the host's limit. Locally the slide-id map is tried first, so a
                // limit follows its slide when slides move, then the slide index map; non-positive
                // entries mean no limit.
                if (_isConnectedAsClient)
                {
                    return _currentSlideMaximumSecondsOverride is > 0
                        ? TimeSpan.FromSeconds(_currentSlideMaximumSecondsOverride.Value)
                        : TimeSpan.Zero;
                }

                if (_currentSlideId > 0
                    && _slideMaximumSecondsBySlideIdMap.TryGetValue(_currentSlideId, out var slideIdMaximumSeconds)
                    && slideIdMaximumSeconds > 0
                )
                {
                    return TimeSpan.FromSeconds(slideIdMaximumSeconds);
                }

                return _slideMaximumSecondsMap.TryGetValue(_currentSlideIndexInPresentation, out var maximumSeconds)
                    && maximumSeconds > 0
                    ? TimeSpan.FromSeconds(maximumSeconds)
                    : TimeSpan.Zero;
            }
        }

        public double CurrentSlideMaximumSeconds => CurrentSlideMaximum.TotalSeconds;

        /// <summary>
        /// Goes negative once the slide is over its limit, and is zero when there is no limit.
        /// </summary>
        public TimeSpan CurrentSlideRemaining => CurrentSlideMaximum <= TimeSpan.Zero
            ? TimeSpan.Zero
            : CurrentSlideMaximum - CurrentSlideElapsed;

        public bool IsCurrentSlideOvertime => CurrentSlideMaximum > TimeSpan.Zero
            && CurrentSlideElapsed > CurrentSlideMaximum;

        /// <summary>
        /// Alerts play only for a trusted client holding control during a running presentation off
        /// break.
        /// </summary>
        private bool IsCurrentSpeakerTimeAlertEligible =>
            _isConnectedAsClient
            && _isTrustedSpeaker
            && _state == TimerState.Running
            && !IsOnBreak
            && !IsSharedSessionEnded
            && IsSpeakerInActiveControl();

        public bool ShouldPlayCurrentSpeakerSlideTimeAlert =>
            IsCurrentSpeakerTimeAlertEligible && IsCurrentSlideOvertime;

        public bool ShouldPlayCurrentSpeakerSectionTimeAlert =>
            IsCurrentSpeakerTimeAlertEligible && IsCurrentSectionOvertime;

        public bool ShouldPlayCurrentSpeakerTimeAlert =>
            ShouldPlayCurrentSpeakerSlideTimeAlert || ShouldPlayCurrentSpeakerSectionTimeAlert;

        private void OnCurrentSpeakerTimeAlertPropertiesChanged()
        {
            OnPropertyChanged(nameof(ShouldPlayCurrentSpeakerSlideTimeAlert));
            OnPropertyChanged(nameof(ShouldPlayCurrentSpeakerSectionTimeAlert));
            OnPropertyChanged(nameof(ShouldPlayCurrentSpeakerTimeAlert));
        }

        public int CurrentSlideId
        {
            get => _currentSlideId;
            private set { if (_currentSlideId == value) return; _currentSlideId = value; OnPropertyChanged(nameof(CurrentSlideId)); OnPropertyChanged(nameof(CurrentSlideMaximumSeconds)); OnPropertyChanged(nameof(CurrentSlideRemaining)); OnPropertyChanged(nameof(IsCurrentSlideOvertime)); OnCurrentSpeakerTimeAlertPropertiesChanged(); }
        }

        public int CurrentAnimationStep
        {
            get => _currentAnimationStep;
            private set
            {
                if (_currentAnimationStep == value) return;
                _currentAnimationStep = value;
                OnPropertyChanged(nameof(CurrentAnimationStep));
                OnPropertyChanged(nameof(CurrentSlideVisualIndex));
            }
        }

        /// <summary>
        /// The slide show's slide count for the section wins; when it reports none, the section's
        /// own slide count is used.
        /// </summary>
        public double CurrentSlideVisualIndex =>
            SlideNavigationVisualState.GetSlideVisualIndex(
                CurrentSlideIndexInSection,
                CurrentSlideIndexInPresentation,
                CurrentAnimationStep,
                CurrentSlideCountInSection > 0 ? CurrentSlideCountInSection : CurrentSection?.Slides ?? 0,
                SlideAnimationStepCountsMap);

        public double GetExpectedSlideNavigationVisualIndex(int direction) =>
            SlideNavigationVisualState.GetExpectedNavigationVisualIndex(
                direction,
                CurrentSlideIndexInSection,
                CurrentSlideIndexInPresentation,
                CurrentAnimationStep,
                CurrentSlideCountInSection > 0 ? CurrentSlideCountInSection : CurrentSection?.Slides ?? 0,
                SlideAnimationStepCountsMap);

        /// <summary>
        /// The section's first deck slide is derived as deck index - index in section + 1: slide 12
        /// as the 3rd of its section gives 10, never below 1.
        /// </summary>
        public double GetExpectedSlideNavigationVisualIndex(
            int direction,
            double currentVisualIndex) =>
            SlideNavigationVisualState.GetExpectedNavigationVisualIndexFromVisualPosition(
                direction,
                currentVisualIndex,
                Math.Max(1, CurrentSlideIndexInPresentation - CurrentSlideIndexInSection + 1),
                CurrentSlideCountInSection > 0 ? CurrentSlideCountInSection : CurrentSection?.Slides ?? 0,
                SlideAnimationStepCountsMap);

        public bool IsCurrentSectionOvertime
        {
            get => _isCurrentSectionOvertime;
            private set
            {
                if (_isCurrentSectionOvertime == value) return;
                _isCurrentSectionOvertime = value;
                OnPropertyChanged(nameof(IsCurrentSectionOvertime));
                OnCurrentSpeakerTimeAlertPropertiesChanged();
            }
        }

        public bool IsTotalOvertime
        {
            get => _isTotalOvertime;
            // Raises PropertyChanged on every set, including each tick that reassigns the same
            // value.
            private set { _isTotalOvertime = value; OnPropertyChanged(nameof(IsTotalOvertime)); }
        }

        public bool IsSharing
        {
            get => _isSharing;
            set
            {
                if (_isSharing == value) return;
                _isSharing = value;
                OnPropertyChanged(nameof(IsSharing));
                OnPropertyChanged(nameof(IsReadOnly));
                OnPropertyChanged(nameof(IsPrimaryPresenterSignalAvailable));
                OnPropertyChanged(nameof(IsSignalToolbarAvailable));
                OnPropertyChanged(nameof(ShowConnectedClientToolbar));
                OnPropertyChanged(nameof(IsBreakSignalAvailable));
                OnPropertyChanged(nameof(SpeakerConnectionStatuses));
                OnStatusIndicatorChanged();
                RaiseCommandCanExecuteChanged();
            }
        }

        public bool IsConnectedAsClient
        {
            get => _isConnectedAsClient;
            set
            {
                if (_isConnectedAsClient == value) return;
                _isConnectedAsClient = value;
                // Connecting as a client clears an ended shared session through the field, and the
                // notifications below report it.
                if (value) _isSharedSessionEnded = false;
                OnPropertyChanged(nameof(IsConnectedAsClient));
                OnPropertyChanged(nameof(IsSharedSessionEnded));
                OnPropertyChanged(nameof(ShowPaceAnalysisSidebar));
                OnPropertyChanged(nameof(IsReadOnly));
                OnPropertyChanged(nameof(CanStart));
                OnPropertyChanged(nameof(CanStop));
                OnPropertyChanged(nameof(CanPause));
                OnPropertyChanged(nameof(CanResume));
                OnPropertyChanged(nameof(CanPlayPause));
                OnPropertyChanged(nameof(CanSkip));
                OnPropertyChanged(nameof(CanDelayedStart));
                OnPropertyChanged(nameof(CanStartBreak));
                OnPropertyChanged(nameof(CanEndBreak));
                OnPropertyChanged(nameof(IsBreakRequestAvailable));
                OnPropertyChanged(nameof(IsBreakSignalAvailable));
                OnPropertyChanged(nameof(ShowRunningToolbar));
                OnPropertyChanged(nameof(ShowPresentationRunningToolbar));
                OnPropertyChanged(nameof(ShowBreakRunningToolbar));
                OnPropertyChanged(nameof(ShowPausedToolbar));
                OnPropertyChanged(nameof(ShowPresentationPausedToolbar));
                OnPropertyChanged(nameof(ShowBreakPausedToolbar));
                OnPropertyChanged(nameof(ShowStoppedToolbar));
                OnPropertyChanged(nameof(ShowDelayedStartToolbar));
                OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlides));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnPropertyChanged(nameof(PreviousNavigationLabel));
                OnPropertyChanged(nameof(NextNavigationLabel));
                OnPropertyChanged(nameof(IsPrimaryPresenterSignalAvailable));
                OnPropertyChanged(nameof(IsSignalToolbarAvailable));
                OnPropertyChanged(nameof(ShowConnectedClientToolbar));
                OnStatusIndicatorChanged();
                RaiseCommandCanExecuteChanged();
            }
        }

        public bool IsSharedSessionEnded
        {
            get => _isSharedSessionEnded;
            private set
            {
                if (_isSharedSessionEnded == value) return;
                _isSharedSessionEnded = value;
                OnPropertyChanged(nameof(IsSharedSessionEnded));
                OnPropertyChanged(nameof(IsReadOnly));
                RefreshCommandStates();
                OnPropertyChanged(nameof(CanNavigateSlidesAsSpeaker));
                OnPropertyChanged(nameof(CanNavigateSlides));
                OnPropertyChanged(nameof(CanNavigatePrevious));
                OnPropertyChanged(nameof(CanNavigateNext));
                OnPropertyChanged(nameof(IsSignalToolbarAvailable));
                OnPropertyChanged(nameof(ShowConnectedClientToolbar));
                OnStatusIndicatorChanged();
                Tick?.Invoke(this, EventArgs.Empty);
            }
        }

        public void MarkSharedSessionEnded()
        {
            // Tears down shared state: identity and control are cleared first, then the run and
            // slide show state, and IsSharedSessionEnded is set last so its full command refresh
            // reads the final values.
            _timer.Stop();
            IsConnectedAsClient = false;
            IsTrustedSpeaker = false;
            MySpeakerName = "";
            MySpeakerId = "";
            ActiveControlSpeakerId = "";
            SetHostSpeakerId("");
            ActiveClientSignal = null;
            State = TimerState.Stopped;
            IsPptSlideShowActive = false;
            IsDelayedStartActive = false;
            CurrentBreakIndex = -1;
            IsSharedSessionEnded = true;
        }

        public void ClearSharedSessionEnded() => IsSharedSessionEnded = false;

        public IReadOnlyDictionary<string, bool> SpeakerConnectionStatuses => _speakerConnectionStatuses;

        public void SetSpeakerConnectionStatuses(IEnumerable<KeyValuePair<string, bool>> statuses)
        {
            // Blank keys are dropped; keys that are equal up to case make ToDictionary throw an
            // ArgumentException.
            var next = statuses
                .Where(status => !string.IsNullOrWhiteSpace(status.Key))
                .ToDictionary(
                    status => status.Key,
                    status => status.Value,
                    StringComparer.OrdinalIgnoreCase);

            // An identical set, compared by key and value, raises nothing.
            if (_speakerConnectionStatuses.Count == next.Count
                && _speakerConnectionStatuses.All(status =>
                    next.TryGetValue(status.Key, out var connected)
                    && connected == status.Value))
            {
                return;
            }

            _speakerConnectionStatuses = next;
            OnPropertyChanged(nameof(SpeakerConnectionStatuses));
        }

        private void SetHostSpeakerId(string? value)
        {
            value ??= "";
            if (string.Equals(_hostSpeakerId, value, StringComparison.Ordinal))
            {
                return;
            }

            _hostSpeakerId = value;
            // IsSpeakerConnected treats the host as connected, so a host change refreshes the
            // status dictionary binding.
            OnPropertyChanged(nameof(SpeakerConnectionStatuses));
        }

        public bool IsSpeakerConnected(Speaker speaker)
        {
            // Speakers without an id are never reported connected, while this user during sharing
            // and the host always are.
            if (string.IsNullOrWhiteSpace(speaker.Id)) return false;
            if ((IsSharing && IsMe(speaker))
                || (!string.IsNullOrWhiteSpace(_hostSpeakerId)
                    && string.Equals(speaker.Id, _hostSpeakerId, StringComparison.OrdinalIgnoreCase)))
                return true;
            return _speakerConnectionStatuses.TryGetValue(speaker.Id, out var connected) && connected;
        }

        public string StatusIndicatorText
        {
            get
            {
                // Client role first, then the sharing host, then a scheduled start, a break and
                // finally the plain run state.
                if (_isConnectedAsClient)
                {
                    return CanNavigateSlidesAsSpeaker ? "In control" :
                        _isTrustedSpeaker ? "Co-presenter" :
                        "Viewing";
                }
                if (_isSharing)
                {
                    if (IsOnBreak)
                        return IsRunning ? "On break" : "Paused";
                    return IsRunning ? "Presenting" : IsPaused ? "Paused" : "Sharing";
                }
                if (IsDelayedStartActive) return "Scheduled";
                if (IsOnBreak) return IsRunning ? "On break" : "Break paused";
                return State switch
                {
                    TimerState.Running => "Presenting",
                    TimerState.Paused => "Paused",
                    _ => "Not presenting",
                };
            }
        }

        public string StatusIndicatorKind
        {
            get
            {
                if (_isConnectedAsClient)
                {
                    return CanNavigateSlidesAsSpeaker ? "Control" :
                        _isTrustedSpeaker ? "CoPresenter" :
                        "Viewing";
                }
                // Unlike the text, the sharing branch reports no separate break kind.
                if (_isSharing)
                    return IsRunning ? "Presenting" : IsPaused ? "Paused" : "Sharing";
                if (IsDelayedStartActive) return "Scheduled";
                if (IsOnBreak) return "Break";
                return State switch
                {
                    TimerState.Running => "Presenting",
                    TimerState.Paused => "Paused",
                    _ => "Idle",
                };
            }
        }

        /// <summary>
        /// Each kind maps to a one-character glyph; unknown kinds show an empty circle.
        /// </summary>
        public string StatusIndicatorGlyph => StatusIndicatorKind switch
        {
            "Control" => "✓",
            "CoPresenter" => "C",
            "Viewing" => "V",
            "Sharing" => "S",
            "Scheduled" => "T",
            "Break" => "B",
            "Presenting" => "▶",
            "Paused" => "||",
            _ => "○",
        };

        public string StatusIndicatorAccessibleText =>
            $"Timer status: {StatusIndicatorText}";

        private void OnStatusIndicatorChanged()
        {
            OnPropertyChanged(nameof(StatusIndicatorText));
            OnPropertyChanged(nameof(StatusIndicatorKind));
            OnPropertyChanged(nameof(StatusIndicatorGlyph));
            OnPropertyChanged(nameof(StatusIndicatorAccessibleText));
        }

        public IReadOnlyList<SpeakerChangeInfo> SpeakerChanges
        {
            get
            {
                // Refreshes the assignment array first; a rebuild there bumps the speaker version,
                // which then misses the cache below.
                EnsureSpeakerAssignmentLookupCurrent();
                if (_cachedSpeakerChanges is not null
                    && _cachedSpeakerChangesSectionsVersion == _sectionsVersion
                    && _cachedSpeakerChangesSpeakerVersion == _speakerVersion)
                {
                    return _cachedSpeakerChanges;
                }

                var changes = new List<SpeakerChangeInfo>();
                // Empty input still caches an empty list under the current versions.
                if (SlideSpeakerMap.Count == 0 || Speakers.Count == 0 || Sections.Count == 0)
                {
                    _cachedSpeakerChanges = changes;
                    _cachedSpeakerChangesSectionsVersion = _sectionsVersion;
                    _cachedSpeakerChangesSpeakerVersion = _speakerVersion;
                    return _cachedSpeakerChanges;
                }

                // Build a table of cumulative section starts (1-indexed).
                var firstSlides = new int[Sections.Count];
                int cum = 1;
                for (int i = 0; i < Sections.Count; i++)
                {
                    firstSlides[i] = cum;
                    cum += Sections[i].Slides;
                }

                // Walk the slide map in order and emit one entry per slide that assigns a speaker.
                foreach (var pair in SlideSpeakerMap.OrderBy(k => k.Key))
                {
                    int globalSlide = pair.Key;
                    var speaker = FindSpeaker(pair.Value);
                    if (speaker is null) continue;

                    // Locates the section whose slide range holds the slide: with sections of 3
                    // and 4 slides, firstSlides is [1, 4], so slide 6 is section 1, slide 3.
                    // Slides outside every section are dropped, as are unknown speakers.
                    int sectionIdx = -1;
                    int slideInSection = 1;
                    for (int i = 0; i < Sections.Count; i++)
                    {
                        int end = firstSlides[i] + Sections[i].Slides;
                        if (globalSlide >= firstSlides[i] && globalSlide < end)
                        {
                            sectionIdx = i;
                            slideInSection = globalSlide - firstSlides[i] + 1;
                            break;
                        }
                    }
                    if (sectionIdx < 0) continue;

                    changes.Add(new SpeakerChangeInfo(globalSlide, speaker, sectionIdx, slideInSection));
                }

                _cachedSpeakerChanges = changes;
                _cachedSpeakerChangesSectionsVersion = _sectionsVersion;
                _cachedSpeakerChangesSpeakerVersion = _speakerVersion;
                return _cachedSpeakerChanges;
            }
        }

        public IReadOnlyList<SlideCalloutInfo> SlideCallouts
        {
            get
            {
                // A stored list is reused while section and callout versions match; otherwise each
                // callout is placed in its section the same way as speaker changes.
                if (_cachedSlideCallouts is not null
                    && _cachedSlideCalloutsSectionsVersion == _sectionsVersion
                    && _cachedSlideCalloutsVersion == _slideCalloutVersion)
                {
                    return _cachedSlideCallouts;
                }

                var calloutInfos = new List<SlideCalloutInfo>();
                if (_slideCalloutMap.Count == 0 || Sections.Count == 0)
                {
                    _cachedSlideCallouts = calloutInfos;
                    _cachedSlideCalloutsSectionsVersion = _sectionsVersion;
                    _cachedSlideCalloutsVersion = _slideCalloutVersion;
                    return _cachedSlideCallouts;
                }

                var firstSlides = new int[Sections.Count];
                int cum = 1;
                for (int i = 0; i < Sections.Count; i++)
                {
                    firstSlides[i] = cum;
                    cum += Sections[i].Slides;
                }

                // Callouts on slides beyond the last section are left out.
                foreach (var pair in _slideCalloutMap.OrderBy(k => k.Key))
                {
                    int globalSlide = pair.Key;
                    for (int i = 0; i < Sections.Count; i++)
                    {
                        int end = firstSlides[i] + Sections[i].Slides;
                        if (globalSlide >= firstSlides[i] && globalSlide < end)
                        {
                            calloutInfos.Add(new SlideCalloutInfo(globalSlide, i, globalSlide - firstSlides[i] + 1, pair.Value));
                            break;
                        }
                    }
                }

                return calloutInfos;
            }
        }

        public IReadOnlyList<BreakCalloutInfo> BreakCallouts
        {
            get
            {
                // Built on every read, not cached; each marker carries its position in section
                // seconds on a timeline taken as at least 1 second long.
                var callouts = new List<BreakCalloutInfo>();
                if (Breaks.Count == 0) return callouts;

                double totalSectionSeconds = Math.Max(1, TotalDuration.TotalSeconds);
                var offsets = ComputeBreakTimelineOffsets(totalSectionSeconds);
                for (int i = 0; i < Breaks.Count; i++)
                {
                    var breakItem = Breaks[i];
                    callouts.Add(new BreakCalloutInfo(
                        i,
                        breakItem.Name,
                        breakItem.DurationMinutes,
                        offsets[i],
                        breakItem.IsComplete,
                        i == CurrentBreakIndex));
                }

                return callouts;
            }
        }

        private double[] ComputeBreakTimelineOffsets(double sectionSeconds)
        {
            // Places every break on the section timeline. Captured positions and fixed-time breaks
            // act as anchors, and breaks between anchors are spread evenly, with sentinels at
            // index -1 (0 s) and index Count (the end). Three unanchored breaks on a 3600 s
            // timeline span a gap of 4 steps from -1 to 3, giving 900, 1800 and 2700 s.
            var offsets = new double[Breaks.Count];
            if (Breaks.Count == 0)
            {
                return offsets;
            }

            var runtimeAnchors = new List<(int BreakIndex, double Offset)> { (-1, 0.0) };
            double cumulativeBreakSeconds = 0;
            for (int i = 0; i < Breaks.Count; i++)
            {
                if (_breakRuntimeTimelineOffsets.TryGetValue(i, out var runtimeOffset))
                {
                    runtimeAnchors.Add((i, Math.Clamp(runtimeOffset, 0, sectionSeconds)));
                }
                else if (TryComputeTimedBreakTimelineOffsetSeconds(i, cumulativeBreakSeconds, sectionSeconds, out var timedOffset))
                {
                    runtimeAnchors.Add((i, timedOffset));
                }

                // Break time planned before each break is passed to the fixed-time calculation,
                // because the timeline counts section seconds only.
                cumulativeBreakSeconds += Breaks[i].Duration.TotalSeconds;
            }

            runtimeAnchors.Add((Breaks.Count, sectionSeconds));
            // Sorted by index so each gap is walked left to right.
            runtimeAnchors = runtimeAnchors.OrderBy(anchor => anchor.BreakIndex).ToList();
            // Each anchor is raised to at least the previous one, so positions never run
            // backwards.
            for (int i = 0; i < runtimeAnchors.Count; i++)
            {
                var min = i > 0 ? runtimeAnchors[i - 1].Offset : 0;
                runtimeAnchors[i] = (runtimeAnchors[i].BreakIndex, Math.Clamp(Math.Max(min, runtimeAnchors[i].Offset), 0, sectionSeconds));
            }

            for (int i = 0; i < runtimeAnchors.Count - 1; i++)
            {
                var left = runtimeAnchors[i];
                var right = runtimeAnchors[i + 1];
                var gap = right.BreakIndex - left.BreakIndex;
                if (gap <= 0)
                {
                    continue;
                }

                for (int breakIndex = left.BreakIndex + 1; breakIndex < right.BreakIndex; breakIndex++)
                {
                    var ratio = (double)(breakIndex - left.BreakIndex) / gap;
                    offsets[breakIndex] = Math.Clamp(left.Offset + ((right.Offset - left.Offset) * ratio), 0, sectionSeconds);
                }

                // The end sentinel's index equals Count and is never written.
                if (right.BreakIndex >= 0 && right.BreakIndex < offsets.Length)
                {
                    offsets[right.BreakIndex] = Math.Clamp(right.Offset, 0, sectionSeconds);
                }
            }

            // A final pass keeps offsets non-decreasing in break order.
            for (int i = 1; i < offsets.Length; i++)
            {
                offsets[i] = Math.Max(offsets[i - 1], offsets[i]);
            }

            return offsets;
        }

        private bool TryComputeTimedBreakTimelineOffsetSeconds(
            int breakIndex,
            double elapsedBreakSeconds,
            double sectionSeconds,
            out double offsetSeconds)
        {
            // Converts a fixed break time into section seconds from the scheduled start, minus
            // breaks planned before it, clamped to the timeline. Start 09:00, break at 10:30 and
            // 10 min of earlier breaks give 5400 - 600 = 4800 s. A break time before the start
            // counts as the next day. Returns false when either time is missing.
            offsetSeconds = 0;
            var breakItem = Breaks[breakIndex];
            if (breakItem.SpecificTime is not { } specificTime || ScheduledStartTime is not { } currentStartTime)
            {
                return false;
            }

            var wallClockStartSeconds = (specificTime.ToTimeSpan() - currentStartTime.ToTimeSpan()).TotalSeconds;
            if (wallClockStartSeconds < 0)
            {
                wallClockStartSeconds += TimeSpan.FromDays(1).TotalSeconds;
            }

            offsetSeconds = Math.Clamp(
                wallClockStartSeconds - elapsedBreakSeconds,
                0,
                sectionSeconds);
            return true;
        }

        private void CaptureBreakTimelineOffset(int breakIndex, int slideIndex)
        {
            // Out-of-range breaks are ignored; the new position reaches the display through
            // BreakCallouts.
            if (breakIndex < 0 || breakIndex >= Breaks.Count) return;
            _breakRuntimeTimelineOffsets[breakIndex] = ComputeSlideTimelineOffsetSeconds(slideIndex);
            OnPropertyChanged(nameof(BreakCallouts));
        }

        private double ComputeSlideTimelineOffsetSeconds(int slideIndex)
        {
            // Maps a deck slide to seconds on the section timeline: whole sections before it count
            // fully, and inside its section each slide takes an equal share. With A = 3 slides in
            // 600 s and B = 4 slides in 1200 s, slide 5 is B's 2nd slide: 600 + 1200 x 1/4 = 900
            // s. Without a live slide, total elapsed time is used, capped at the timeline.
            var totalSeconds = Math.Max(0, TotalDuration.TotalSeconds);
            if (totalSeconds <= 0) return 0;
            if (slideIndex <= 0 || Sections.Count == 0)
            {
                return Math.Clamp(_totalElapsed.TotalSeconds, 0, totalSeconds);
            }

            var remainingSlides = slideIndex;
            double acc = 0;
            foreach (var section in Sections)
            {
                var slideCount = Math.Max(0, section.Slides);
                var sectionSeconds = Math.Max(0, section.AllocatedDuration.TotalSeconds);
                // Sections without slides lie wholly before any later slide.
                if (slideCount == 0)
                {
                    acc += sectionSeconds;
                    continue;
                }

                if (remainingSlides > slideCount)
                {
                    acc += sectionSeconds;
                    remainingSlides -= slideCount;
                    continue;
                }

                var slidePosition = (double)(remainingSlides - 1) / slideCount;
                return Math.Clamp(acc + (sectionSeconds * slidePosition), 0, totalSeconds);
            }

            // Slides past the last section sit at the end of the timeline.
            return totalSeconds;
        }

        public bool IsReadOnly => _isConnectedAsClient || _isSharedSessionEnded;

        // ── Commands ─────────────────────────────────────────────────────────────
        public RelayCommand StartCommand { get; }
        public RelayCommand DelayedStartCommand { get; }
        public RelayCommand StopCommand { get; }
        public RelayCommand PauseCommand { get; }
        public RelayCommand ResumeCommand { get; }
        public RelayCommand SkipCommand { get; }
        public RelayCommand PlayPauseCommand { get; }
        public RelayCommand StartBreakCommand { get; }
        public RelayCommand EndBreakCommand { get; }
        public RelayCommand ScheduleBreakResumeCommand { get; }
        public RelayCommand RestartCommand { get; }
        /// <summary>
        /// Blank values never match, not even each other; the comparison trims and ignores case.
        /// </summary>
        internal static bool TextMatches(string? first, string? second) =>
            !string.IsNullOrWhiteSpace(first)
            && !string.IsNullOrWhiteSpace(second)
            && string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);
        public void UpdateSectionSlideCounts(
            IReadOnlyList<Services.PowerPoint.PptSectionInfo> newSections,
            bool redistributeTimings = true)
        {
            // Merges the slide show's section list into the timer sections: each incoming section
            // reuses a matching timer section's settings or becomes a new one. Sections are
            // replaced only when something changed, the current index is kept in range, and time
            // from the current section on is re-spread over the remaining budget unless
            // redistributeTimings is false. An empty incoming list is ignored.
            if (newSections.Count == 0) return;

            // Works on Clone() results, and Sections is touched only after the whole merge is
            // built.
            var existingSections = Sections.Select(section => section.Clone()).ToList();
            var usedExistingIndexes = new HashSet<int>();
            var mergedSections = new List<PresentationSection>();
            // A different section count already counts as a change.
            var changed = existingSections.Count != newSections.Count;

            for (int i = 0; i < newSections.Count; i++)
            {
                var sourceSection = newSections[i];
                var existingIndex = FindMatchingSectionIndex(sourceSection, i, existingSections, usedExistingIndexes);
                var mergedSection = existingIndex >= 0
                    ? existingSections[existingIndex]
                    : CreateTimerSectionFromPowerPoint(sourceSection, i);

                if (existingIndex >= 0)
                {
                    usedExistingIndexes.Add(existingIndex);
                }

                changed |= ApplyPowerPointSectionData(
                    mergedSection,
                    sourceSection,
                    i,
                    isNewSection: existingIndex < 0);
                mergedSections.Add(mergedSection);
            }

            if (!changed)
            {
                return;
            }

            // Clear and Add raise CollectionChanged per item, which bumps versions, drops caches
            // and marks the presentation dirty.
            Sections.Clear();
            foreach (var section in mergedSections)
            {
                Sections.Add(section);
            }

            if (Sections.Count == 0)
                CurrentSectionIndex = 0;
            else if (_currentSectionIndex >= Sections.Count)
                CurrentSectionIndex = Sections.Count - 1;

            if (redistributeTimings)
            {
                // Includes the current section itself, so its allocation is re-spread too.
                var remainingSections = Sections.Skip(_currentSectionIndex).ToList();
                if (remainingSections.Count > 0)
                    RedistributeRemainingTime(remainingSections, TotalRemainingDisplay);
            }

            OnPropertyChanged(nameof(TotalDuration));
            OnPropertyChanged(nameof(TotalRemaining));
            OnPropertyChanged(nameof(SpeakerChanges));
            OnPropertyChanged(nameof(SlideCallouts));
            NotifySectionsChanged();
            Tick?.Invoke(this, EventArgs.Empty);
        }

        internal static int FindMatchingSectionIndex(
            Services.PowerPoint.PptSectionInfo sourceSection,
            int sourceIndex,
            IReadOnlyList<PresentationSection> existingSections,
            ISet<int> usedExistingIndexes)
        {
            // Match order: same first-slide id, then same name ignoring case, then the same
            // position. Each existing section is used at most once, and -1 means a new section is
            // created.
            if (sourceSection.FirstSlideId > 0)
            {
                for (int i = 0; i < existingSections.Count; i++)
                {
                    if (usedExistingIndexes.Contains(i)) continue;
                    if (existingSections[i].PowerPointSectionFirstSlideId == sourceSection.FirstSlideId)
                    {
                        return i;
                    }
                }
            }

            for (int i = 0; i < existingSections.Count; i++)
            {
                if (usedExistingIndexes.Contains(i)) continue;
                if (string.Equals(existingSections[i].Name, sourceSection.Name, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return sourceIndex < existingSections.Count && !usedExistingIndexes.Contains(sourceIndex)
                ? sourceIndex
                : -1;
        }

        internal static bool ApplyPowerPointSectionData(
            PresentationSection section,
            Services.PowerPoint.PptSectionInfo sourceSection,
            int sectionIndex,
            bool isNewSection)
        {
            // Copies slide-show data into a timer section and reports whether anything changed.
            // Blank names become "Section N" with N counted from 1; durations are taken only when
            // positive and colours only when suggested, while the minimum is always copied, null
            // included. New sections get fresh runtime state.
            bool changed = isNewSection;

            var normalizedName = string.IsNullOrWhiteSpace(sourceSection.Name)
                ? $"Section {sectionIndex + 1}"
                : sourceSection.Name;
            if (section.Name != normalizedName)
            {
                section.Name = normalizedName;
                changed = true;
            }

            var slideCount = Math.Max(0, sourceSection.SlideCount);
            if (section.Slides != slideCount)
            {
                section.Slides = slideCount;
                changed = true;
            }

            var sectionType = MapPowerPointSectionType(sourceSection.SectionType);
            if (section.SectionType != sectionType)
            {
                section.SectionType = sectionType;
                changed = true;
            }

            if (sourceSection.DurationSeconds is { } durationSeconds && durationSeconds > 0 &&
                section.DurationSeconds != durationSeconds)
            {
                section.DurationSeconds = durationSeconds;
                changed = true;
            }

            if (section.MinimumDurationSeconds != sourceSection.MinimumDurationSeconds)
            {
                section.MinimumDurationSeconds = sourceSection.MinimumDurationSeconds;
                changed = true;
            }

            if (section.PowerPointSectionFirstSlideId != sourceSection.FirstSlideId)
            {
                section.PowerPointSectionFirstSlideId = sourceSection.FirstSlideId;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(sourceSection.SuggestedColorHex) &&
                !string.Equals(section.ColorHex, sourceSection.SuggestedColorHex, StringComparison.OrdinalIgnoreCase))
            {
                section.ColorHex = sourceSection.SuggestedColorHex;
                changed = true;
            }

            if (isNewSection)
            {
                section.ResetRuntime();
            }

            return changed;
        }

        /// <summary>
        /// Unknown section types map to plain slides.
        /// </summary>
        private static PresentationSectionType MapPowerPointSectionType(Services.PowerPoint.PptSectionType sectionType) => sectionType switch
        {
            Services.PowerPoint.PptSectionType.Demo => PresentationSectionType.Demo,
            Services.PowerPoint.PptSectionType.QA => PresentationSectionType.QA,
            _ => PresentationSectionType.Slides,
        };

        internal static PresentationSection CreateTimerSectionFromPowerPoint(Services.PowerPoint.PptSectionInfo section, int index)
        {
            // A new section defaults to DefaultQaMinimumSeconds when the slide show gives no
            // duration, and to a fallback colour by position.
            var created = new PresentationSection
            {
                DurationSeconds = section.DurationSeconds ?? DefaultQaMinimumSeconds,
                ColorHex = section.SuggestedColorHex ?? SpeakerFallbackColors[index % SpeakerFallbackColors.Length],
            };
            ApplyPowerPointSectionData(created, section, index, true);
            return created;
        }

        private void RaiseCommandCanExecuteChanged()
        {
            StartCommand.RaiseCanExecuteChanged();
            StopCommand.RaiseCanExecuteChanged();
            PauseCommand.RaiseCanExecuteChanged();
            ResumeCommand.RaiseCanExecuteChanged();
            PlayPauseCommand.RaiseCanExecuteChanged();
            SkipCommand.RaiseCanExecuteChanged();
            DelayedStartCommand.RaiseCanExecuteChanged();
            RestartCommand.RaiseCanExecuteChanged();
            StartBreakCommand.RaiseCanExecuteChanged();
            EndBreakCommand.RaiseCanExecuteChanged();
            ScheduleBreakResumeCommand.RaiseCanExecuteChanged();
        }

        private void ApplySectionChange(int newIndex, bool markSkippedAsCompleted,
            bool navigatePowerPoint = true)
        {
            // Moves the run to section newIndex. Earlier sections get their actual time, rounded
            // to whole minutes, as allocation (4:29 becomes 4 min, 4:31 5 min) and, when
            // markSkippedAsCompleted, matching elapsed so they read complete. The target and all
            // later sections restart at zero elapsed, then the remaining budget is re-spread over
            // them.
            var now = DateTime.Now;
            // Brings the current section's elapsed up to now before it is rounded.
            SynchronizeWallClockElapsed(now);
            IsCurrentSectionOvertime = false;
            for (int i = 0; i < Sections.Count; i++)
            {
                if (i < newIndex)
                {
                    var s = Sections[i];
                    var roundedSeconds = Math.Round(s.Elapsed.TotalSeconds / 60.0) * 60.0;
                    s.AllocatedDuration = TimeSpan.FromSeconds(roundedSeconds);
                    if (markSkippedAsCompleted) s.Elapsed = s.AllocatedDuration;
                }
                else
                {
                    // Applies when moving back too: the target and every section after it lose
                    // their elapsed time.
                    Sections[i].Elapsed = TimeSpan.Zero;
                }
            }

            var future = Sections.Skip(newIndex).ToList();
            if (future.Count > 0)
                RedistributeRemainingTime(future, TotalRemainingDisplay);

            CurrentSectionIndex = newIndex;
            // Zero after the loop above, so the section clock restarts from nothing.
            _currentSectionElapsedBeforeRun = Sections[newIndex].Elapsed;
            // The section clock runs only while Running off break; otherwise it stays frozen until
            // a resume or the end of a break anchors it.
            _currentSectionRunStartedAt = State == TimerState.Running && !IsOnBreak
                ? TimerClockSecond(now)
                : null;
            _currentBreakRunStartedAt = null;
            OnPropertyChanged(nameof(TotalDuration));
            OnPropertyChanged(nameof(TotalRemaining));
            // Asks the slide show to follow unless the change came from it.
            if (navigatePowerPoint)
                SectionSelected?.Invoke(this, newIndex);
            Tick?.Invoke(this, EventArgs.Empty);
        }

        private static void RedistributeRemainingTime(List<PresentationSection> sections, TimeSpan totalRemaining)
        {
            // Sets absolute allocations so the sections share totalRemaining by weight. Two
            // unlocked slide-weighted sections with 4 and 2 slides sharing 1200 s get 800 s and
            // 400 s, rounded to 13 and 7 min. QA sections take the whole adjustment first when
            // they can.
            var totalWeight = sections.Sum(s => RedistributionWeight(s, sections));
            if (totalWeight <= 0) return;

            // A negative remaining budget is treated as zero.
            var totalSeconds = Math.Max(0, totalRemaining.TotalSeconds);
            if (TryRedistributeFlexibleBuffers(sections, totalSeconds))
                return;

            foreach (var section in sections)
            {
                var weight = RedistributionWeight(section, sections);
                var fraction = weight / totalWeight;
                var targetSeconds = totalSeconds * fraction;

                var minSeconds = MinimumRedistributionSeconds(section);
                targetSeconds = Math.Max(targetSeconds, minSeconds);

                if (!section.CanShrink)
                    targetSeconds = Math.Max(targetSeconds, section.OriginalDuration.TotalSeconds);

                if (!section.CanGrow)
                    targetSeconds = Math.Min(targetSeconds, section.OriginalDuration.TotalSeconds);

                var rounded = Math.Round(targetSeconds / 60.0) * 60.0;
                section.AllocatedDuration = TimeSpan.FromSeconds(rounded);
            }

            var currentTotal = sections.Sum(s => s.AllocatedDuration.TotalSeconds);
            // Rounding drift is fixed a minute at a time: three equal sections sharing 1000 s
            // round to 6 min each (1080 s), a remainder of -1, so one minute comes from the first
            // of the lightest sections, OrderBy keeping list order for ties.
            var remainder = (int)Math.Round((totalSeconds - currentTotal) / 60.0);

            if (remainder != 0)
            {
                var ordered = remainder > 0
                    ? sections.OrderByDescending(s => RedistributionWeight(s, sections)).ToList()
                    : sections.OrderBy(s => RedistributionWeight(s, sections)).ToList();

                var sign = remainder > 0 ? 1 : -1;
                var absRemainder = Math.Abs(remainder);

                while (absRemainder > 0)
                {
                    var adjusted = false;
                    foreach (var section in ordered)
                    {
                        var minSeconds = MinimumRedistributionSeconds(section);

                        var newSeconds = section.AllocatedDuration.TotalSeconds + sign * 60.0;

                        // Floors, shrink locks and grow locks are respected, and a pass with no
                        // change ends the loop.
                        if (newSeconds < minSeconds && sign < 0) continue;

                        if (sign < 0 && !section.CanShrink &&
                            newSeconds < section.OriginalDuration.TotalSeconds) continue;

                        if (sign > 0 && !section.CanGrow &&
                            newSeconds > section.OriginalDuration.TotalSeconds) continue;

                        section.AllocatedDuration = TimeSpan.FromSeconds(newSeconds);
                        absRemainder--;
                        adjusted = true;
                        if (absRemainder == 0) break;
                    }
                    if (!adjusted) break;
                }
            }
        }

        private void AddDefaultSections()
        {
            // Nine one-slide sections; only the Q&A section is a QA type that may grow and shrink
            // and has a floor, so it absorbs budget changes first.
            foreach (var section in new[]
            {
                new PresentationSection
                {
                    Name             = "Opening / hook",
                    DurationSeconds  = 240,
                    ColorHex         = "#E53935",
                    Slides           = 1,
                },
                new PresentationSection
                {
                    Name             = "Agenda / promise",
                    DurationSeconds  = 180,
                    ColorHex         = "#8E24AA",
                    Slides           = 1,
                },
                new PresentationSection
                {
                    Name             = "Main content block 1",
                    DurationSeconds  = 660,
                    ColorHex         = "#1E88E5",
                    Slides           = 1,
                },
                new PresentationSection
                {
                    Name             = "Main content block 2",
                    DurationSeconds  = 660,
                    ColorHex         = "#FDD835",
                    Slides           = 1,
                },
                new PresentationSection
                {
                    Name             = "Interaction / reflection / question",
                    DurationSeconds  = 240,
                    ColorHex         = "#43A047",
                    Slides           = 1,
                },
                new PresentationSection
                {
                    Name             = "Main content block 3",
                    DurationSeconds  = 660,
                    ColorHex         = "#00ACC1",
                    Slides           = 1,
                },
                new PresentationSection
                {
                    Name             = "Synthesis / key takeaways",
                    DurationSeconds  = DefaultQaMinimumSeconds,
                    ColorHex         = "#546E7A",
                    Slides           = 1,
                },
                new PresentationSection
                {
                    Name             = "Q&A",
                    DurationSeconds  = 540,
                    ColorHex         = "#FB8C00",
                    Slides           = 1,
                    SectionType      = PresentationSectionType.QA,
                    CanGrow          = true,
                    CanShrink        = true,
                    MinimumDurationSeconds = DefaultQaMinimumSeconds,
                },
                new PresentationSection
                {
                    Name             = "Closing / call to action",
                    DurationSeconds  = 120,
                    ColorHex         = "#6D4C41",
                    Slides           = 1,
                },
            })
            {
                // Runtime state is reset before each section joins the collection.
                section.ResetRuntime();
                Sections.Add(section);
            }
        }

        /// <summary>
        /// Saves Clone() results and copied dictionaries. The slide limit maps saved are the merged
        /// ones, so after LoadPresentation notes-derived limits come back in the synced layer.
        /// </summary>
        public Presentation ToPresentation() => new()
        {
            Name = PresentationName,
            Title = PresentationTitle,
            PowerPointPath = PowerPointPath,
            LaunchPowerPointOnOpen = LaunchPowerPointOnOpen,
            RemoteStartSessionCode = RemoteStartSessionCode,
            RemoteStartParticipantCode = RemoteStartParticipantCode,
            RemoteStartPresenterCode = RemoteStartPresenterCode,
            StartTime = ScheduledStartTime,
            DelayedStartSlideIndex = DelayedStartSlideIndex,
            StartOffsetMinutes = StartOffsetMinutes,
            TotalAvailableMinutes = TotalAvailableMinutes,
            Sections = [.. Sections.Select(s => s.Clone())],
            Breaks = [.. Breaks.Select(b => b.Clone())],
            Sessions = [.. Sessions.Select(s => s.Clone())],
            Speakers = [.. Speakers.Select(sp => sp.Clone())],
            SlideSpeakers = new Dictionary<int, string>(SlideSpeakerMap),
            SlideCallouts = new Dictionary<int, string>(_slideCalloutMap),
            SlideMaximumSeconds = new Dictionary<int, double>(_slideMaximumSecondsMap),
            SlideMaximumSecondsBySlideId = new Dictionary<int, double>(_slideMaximumSecondsBySlideIdMap),
            SlideAnimationStepCounts = new Dictionary<int, int>(_slideAnimationStepCountsMap),
        };

        public void LoadDefaultPresentation()
        {
            // Resets to the built-in template with dirty tracking off, so the many setters below
            // mark no unsaved changes; IsDirty is cleared explicitly at the end.
            _suppressDirty = true;
            try
            {
            // As in LoadPresentation, a new timer clears an ended shared session.
            IsSharedSessionEnded = false;
            _timer.Stop();
            State = TimerState.NotStarted;

            PresentationName = "My Presentation";
            PresentationTitle = "My Presentation";
            PowerPointPath = null;
            LaunchPowerPointOnOpen = false;
            RemoteStartSessionCode = null;
            RemoteStartParticipantCode = null;
            RemoteStartPresenterCode = null;
            ScheduledStartTime = null;
            DelayedStartSlideIndex = 1;
            StartOffsetMinutes = 0;
            TotalAvailableMinutes = 0;
            Sections.Clear();
            AddDefaultSections();
            Breaks.Clear();
            _breakRuntimeTimelineOffsets.Clear();
            Sessions.Clear();
            _currentSession = null;
            _activeSlideStartedAt = null;
            _activeSlideId = 0;
            _activeSlideIndex = 0;
            _currentSlideElapsedOverride = null;
            _activeBreakStartedAt = null;
            _activeBreakTimingIndex = -1;
            Speakers.Clear();
            SlideSpeakerMap = new Dictionary<int, string>();
            _slideCalloutMap = new Dictionary<int, string>();
            InvalidateSlideCalloutDerivedCaches();
            _syncedSlideMaximumSecondsMap = new Dictionary<int, double>();
            _syncedSlideMaximumSecondsBySlideIdMap = new Dictionary<int, double>();
            _notesSlideMaximumSecondsMap = new Dictionary<int, double>();
            _notesSlideMaximumSecondsBySlideIdMap = new Dictionary<int, double>();
            RebuildEffectiveSlideMaximumMaps();
            _slideAnimationStepCountsMap = new Dictionary<int, int>();
            // Rebuilt explicitly for the new, empty assignment map.
            RebuildSpeakerAssignmentLookup();
            CurrentSectionIndex = 0;
            _totalElapsed = TimeSpan.Zero;
            ClearRuntimeClockAnchors();
            CurrentBreakIndex = -1;
            // Computed here once sections, breaks and available minutes are in place, since
            // refreshes triggered by the setters above ran against partly replaced data.
            _totalStartDuration = TotalBudgetDuration;
            IsDelayedStartActive = false;
            _scheduledStartDateTime = null;
            _pendingDelayedStartSlideIndex = null;
            IsPptSlideShowActive = false;
            CurrentSlideIndexInSection = 0;
            CurrentSlideCountInSection = 0;
            CurrentSlideIndexInPresentation = 0;
            CurrentSlideId = 0;
            CurrentAnimationStep = 0;
            BreakResumeSlideIndex = 0;
            BreakResumeSlideId = 0;

            RefreshCommandStates();
            NotifySectionsChanged();
            OnPropertyChanged(nameof(TotalRemaining));
            OnPropertyChanged(nameof(TotalDuration));
            OnPropertyChanged(nameof(TotalBreakDuration));
            OnPropertyChanged(nameof(TotalTimelineDuration));
            OnPropertyChanged(nameof(TotalElapsed));
            OnPropertyChanged(nameof(TotalRemainingDisplay));
            OnPropertyChanged(nameof(Sessions));
            OnPropertyChanged(nameof(Speakers));
            OnPropertyChanged(nameof(CurrentSpeaker));
            OnPropertyChanged(nameof(NextSlideSpeaker));
            OnPropertyChanged(nameof(IsCurrentSlideSpeakerSlide));
            OnPropertyChanged(nameof(NextSpeaker));
            OnPropertyChanged(nameof(SlidesUntilNextSpeaker));
            OnPropertyChanged(nameof(NextSpeakerSlideIndex));
            OnPropertyChanged(nameof(CurrentSpeakerSlideRun));
            OnPropertyChanged(nameof(NextSpeakerSlideRun));
            OnPropertyChanged(nameof(SlideCallouts));
            OnPropertyChanged(nameof(CurrentSlideMaximumSeconds));
            OnPropertyChanged(nameof(CurrentSlideRemaining));
            OnPropertyChanged(nameof(IsCurrentSlideOvertime));
            OnPropertyChanged(nameof(CurrentSlideVisualIndex));
            OnPropertyChanged(nameof(BreakCallouts));
            IsDirty = false;
            Tick?.Invoke(this, EventArgs.Empty);
            }
            finally { _suppressDirty = false; }
        }

        public void LoadPresentation(Presentation presentation)
        {
            // Same reset as LoadDefaultPresentation but from saved data: sections and breaks are
            // the given objects with runtime reset, while sessions and speakers are added as
            // Clone() results. A missing break, session or map list loads as empty.
            _suppressDirty = true;
            try
            {
            // Loading clears an ended shared session so the controls come back.
            IsSharedSessionEnded = false;
            _timer.Stop();
            State = TimerState.NotStarted;

            PresentationName = presentation.Name;
            PresentationTitle = string.IsNullOrWhiteSpace(presentation.Title)
                ? presentation.Name
                : presentation.Title;
            PowerPointPath = string.IsNullOrWhiteSpace(presentation.PowerPointPath)
                ? null
                : presentation.PowerPointPath;
            LaunchPowerPointOnOpen = presentation.LaunchPowerPointOnOpen;
            RemoteStartSessionCode = presentation.RemoteStartSessionCode;
            RemoteStartParticipantCode = presentation.RemoteStartParticipantCode;
            RemoteStartPresenterCode = presentation.RemoteStartPresenterCode;
            ScheduledStartTime = presentation.StartTime;
            DelayedStartSlideIndex = presentation.DelayedStartSlideIndex <= 0
                ? 1
                : presentation.DelayedStartSlideIndex;
            StartOffsetMinutes = presentation.StartOffsetMinutes;
            TotalAvailableMinutes = presentation.TotalAvailableMinutes;
            Sections.Clear();

            foreach (var s in presentation.Sections)
            {
                s.ResetRuntime();
                Sections.Add(s);
            }

            Breaks.Clear();
            foreach (var b in presentation.Breaks ?? [])
            {
                b.ResetRuntime();
                Breaks.Add(b);
            }
            _breakRuntimeTimelineOffsets.Clear();

            Sessions.Clear();
            foreach (var session in presentation.Sessions ?? [])
            {
                Sessions.Add(session.Clone());
            }
            _currentSession = null;
            _activeSlideStartedAt = null;
            _activeSlideId = 0;
            _activeSlideIndex = 0;
            _currentSlideElapsedOverride = null;
            _activeBreakStartedAt = null;
            _activeBreakTimingIndex = -1;

            Speakers.Clear();
            foreach (var sp in presentation.Speakers)
                Speakers.Add(sp.Clone());
            SlideSpeakerMap = new Dictionary<int, string>(
                presentation.SlideSpeakers ?? new Dictionary<int, string>());
            _slideCalloutMap = new Dictionary<int, string>(
                presentation.SlideCallouts ?? new Dictionary<int, string>());
            InvalidateSlideCalloutDerivedCaches();
            _syncedSlideMaximumSecondsMap = new Dictionary<int, double>(
                presentation.SlideMaximumSeconds ?? new Dictionary<int, double>());
            _syncedSlideMaximumSecondsBySlideIdMap = new Dictionary<int, double>(
                presentation.SlideMaximumSecondsBySlideId ?? new Dictionary<int, double>());
            // Saved limits load into the synced layer, and the notes layer stays empty until
            // ApplyNotesData runs again.
            _notesSlideMaximumSecondsMap = new Dictionary<int, double>();
            _notesSlideMaximumSecondsBySlideIdMap = new Dictionary<int, double>();
            RebuildEffectiveSlideMaximumMaps();
            _slideAnimationStepCountsMap = new Dictionary<int, int>(
                presentation.SlideAnimationStepCounts ?? new Dictionary<int, int>());
            RebuildSpeakerAssignmentLookup();

            CurrentSectionIndex = 0;
            _totalElapsed = TimeSpan.Zero;
            ClearRuntimeClockAnchors();
            CurrentBreakIndex = -1;
            // Budget computed after sections, breaks and available minutes are loaded.
            _totalStartDuration = TotalBudgetDuration;
            IsDelayedStartActive = false;
            _scheduledStartDateTime = null;
            _pendingDelayedStartSlideIndex = null;
            IsPptSlideShowActive = false;
            CurrentSlideIndexInSection = 0;
            CurrentSlideCountInSection = 0;
            CurrentSlideIndexInPresentation = 0;
            CurrentSlideId = 0;
            CurrentAnimationStep = 0;

            RefreshCommandStates();
            OnPropertyChanged(nameof(TotalRemaining));
            OnPropertyChanged(nameof(TotalDuration));
            OnPropertyChanged(nameof(TotalBreakDuration));
            OnPropertyChanged(nameof(TotalTimelineDuration));
            OnPropertyChanged(nameof(TotalElapsed));
            OnPropertyChanged(nameof(TotalRemainingDisplay));
            OnPropertyChanged(nameof(IsTotalExceedingAvailableTime));
            OnPropertyChanged(nameof(Sessions));
            OnPropertyChanged(nameof(Speakers));
            OnPropertyChanged(nameof(SpeakerChanges));
            OnPropertyChanged(nameof(CurrentSpeaker));
            OnPropertyChanged(nameof(NextSlideSpeaker));
            OnPropertyChanged(nameof(IsCurrentSlideSpeakerSlide));
            OnPropertyChanged(nameof(NextSpeaker));
            OnPropertyChanged(nameof(SlidesUntilNextSpeaker));
            OnPropertyChanged(nameof(NextSpeakerSlideIndex));
            OnPropertyChanged(nameof(CurrentSpeakerSlideRun));
            OnPropertyChanged(nameof(NextSpeakerSlideRun));
            OnPropertyChanged(nameof(SlideCallouts));
            OnPropertyChanged(nameof(CurrentSlideMaximumSeconds));
            OnPropertyChanged(nameof(CurrentSlideRemaining));
            OnPropertyChanged(nameof(IsCurrentSlideOvertime));
            OnPropertyChanged(nameof(CurrentSlideVisualIndex));
            OnPropertyChanged(nameof(BreakCallouts));
            IsDirty = false;
            Tick?.Invoke(this, EventArgs.Empty);
            }
            finally { _suppressDirty = false; }
        }

        private void NotifyPaceAnalysisChanged()
        {
            // Bumps the pace version and raises every pace-derived property; PaceAnalysis
            // recomputes on the first of those reads.
            InvalidatePaceAnalysis();
            OnPropertyChanged(nameof(TotalSlideCount));
            OnPropertyChanged(nameof(PaceAnalysis));
            OnPropertyChanged(nameof(PaceStatusText));
            OnPropertyChanged(nameof(PaceRecommendationText));
            OnPropertyChanged(nameof(PaceRecommendationGlyph));
            OnPropertyChanged(nameof(PaceAccentBrush));
            OnPropertyChanged(nameof(PaceAccentSoftBrush));
            OnPropertyChanged(nameof(PacePanelBorderBrush));
            OnPropertyChanged(nameof(PacePanelBrush));
            OnPropertyChanged(nameof(PaceSlidesLeftText));
            OnPropertyChanged(nameof(PaceEffectiveSlidesText));
            OnPropertyChanged(nameof(PaceMinutesLeftText));
            OnPropertyChanged(nameof(PaceNeededText));
            OnPropertyChanged(nameof(PacePlannedText));
            OnPropertyChanged(nameof(PaceConfidenceText));
            OnPropertyChanged(nameof(PaceAssumptionText));
            OnPropertyChanged(nameof(PaceScaleValue));
            OnPropertyChanged(nameof(PaceScaleMarkerLeft));
            OnPropertyChanged(nameof(HasEffectivePaceDetail));
        }

        /// <summary>
        /// CallerMemberName fills the name when called from inside a property; everywhere else
        /// nameof is passed explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
