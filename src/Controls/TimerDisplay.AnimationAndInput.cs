/*
 * Keeps the timer display's animation state in step with the view model and the dispatcher timers,
 * and routes mouse and key input to events or view model calls. Property-change notifications and
 * timer ticks update private progress fields and then call InvalidateVisual, so drawing reads
 * those fields. The animations are a staggered section entrance, a speaker pop, a speaker panel
 * that expands and cross-fades, a sliding current-slide marker, and a 900 ms navigation feedback
 * with an optimistic marker that runs ahead of confirmed slide changes. While the view model is
 * connected as a client, every path sets these fields to their finished values and stops the
 * timers instead of animating. Every handler does nothing while IsLiveRenderingSuspended is true.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;

namespace Timerinator.Controls;

public partial class TimerDisplay
{
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // While rendering is suspended the change is dropped, and the animation fields stay as
        // they were.
        if (IsLiveRenderingSuspended)
            return;

        // This check comes before the per-property branches, so for these live-state properties a
        // connected client never starts an animation and always jumps to the final state.
        if (sender is MainViewModel clientViewModel
            && clientViewModel.IsConnectedAsClient
            && e.PropertyName is nameof(MainViewModel.Sections)
                or nameof(MainViewModel.CurrentSectionIndex)
                or nameof(MainViewModel.CurrentSlideIndexInSection)
                or nameof(MainViewModel.IsCurrentSlideSpeakerSlide)
                or nameof(MainViewModel.CurrentAnimationStep)
                or nameof(MainViewModel.CurrentSlideVisualIndex)
                or nameof(MainViewModel.CurrentSpeaker)
                or nameof(MainViewModel.NextSpeaker)
                or nameof(MainViewModel.SlidesUntilNextSpeaker))
        {
            // Stop every animation timer and set each progress value to its finished state: a null
            // entrance makes GetSectionEntranceT return 1.0, the pop sits at its full duration,
            // and the panel jumps straight to 0 or 1.
            _sectionEntranceTimer.Stop();
            _speakerPopTimer.Stop();
            _speakerPanelTimer.Stop();
            _currentSlideMarkerTimer.Stop();
            _sectionEntranceElapsedMs = null;
            _speakerPopElapsedMs = SpeakerPopDurationMs;
            _speakerPanelExpanded = clientViewModel.CurrentSpeaker is not null;
            _speakerPanelT = _speakerPanelExpanded ? 1.0 : 0.0;
            // The snapshot is rebuilt and the previous one cleared, so no cross-fade between
            // speakers is drawn.
            _lastSpeakerPanelSnapshot = CreateSpeakerPanelSnapshot(clientViewModel);
            _previousSpeakerPanelSnapshot = null;
            _speakerPanelSwitchElapsedMs = SpeakerPanelAnimDurationMs;
            // Snapping leaves the marker fields untouched when the view model has no positive
            // visual index or slide count.
            SnapCurrentSlideMarker(clientViewModel);
            // Feedback ends early only if the view model has moved past the slide and animation
            // step recorded when the feedback began.
            ClearSlideNavigationFeedbackIfConfirmed(clientViewModel);
            // Repeated calls with identical state write one diagnostics line.
            LogSpeakerPanelDiagnostics("connected-client-snap", clientViewModel, e.PropertyName);
            InvalidateVisual();
            return;
        }

        if (e.PropertyName == nameof(MainViewModel.Sections))
        {
            // A new section list may change which segment an index refers to, so the hover index
            // is reset.
            _hoveredSectionIndex = null;
            // The entrance does not start while suspended or connected as a client.
            TriggerSectionEntrance();
            if (sender is MainViewModel vm)
                UpdateSessionTimeWarningTimer(vm);
            InvalidateVisual();
        }
        else if (e.PropertyName == nameof(MainViewModel.CurrentSectionIndex))
        {
            // Restart speaker pop only — section entrance must not re-fire on section change
            _speakerPopElapsedMs = 0;
            // Pop progress restarts at 0 ms and OnSpeakerPopTick advances it to
            // SpeakerPopDurationMs.
            _speakerPopTimer.Start();
            if (sender is MainViewModel vm)
            {
                // The marker position belongs to one section, so a section change snaps it instead
                // of sliding it across sections.
                SnapCurrentSlideMarker(vm);
            }
            InvalidateVisual();
        }
        else if (e.PropertyName is nameof(MainViewModel.CurrentSlideIndexInSection)
                 or nameof(MainViewModel.CurrentAnimationStep)
                 or nameof(MainViewModel.CurrentSlideVisualIndex))
        {
            if (sender is MainViewModel vm)
            {
                // Confirmed feedback is cleared first. AnimateCurrentSlideMarkerTo then clears or
                // keeps the optimistic marker and aims at either it or the view model's visual
                // index.
                ClearSlideNavigationFeedbackIfConfirmed(vm);
                AnimateCurrentSlideMarkerTo(vm);
            }
            InvalidateVisual();
        }
        else if (e.PropertyName is nameof(MainViewModel.CurrentSpeaker)
                 or nameof(MainViewModel.NextSpeaker))
        {
            // A cross-fade starts only when the speaker ids differ from the last snapshot.
            if (sender is MainViewModel vm)
                BeginSpeakerPanelTransition(vm);

            // Expansion follows whether a current speaker exists. The timer restarts only when
            // that flips, and each tick moves _speakerPanelT toward 1 or 0.
            bool hasCurrent = (sender as MainViewModel)?.CurrentSpeaker is not null;
            if (hasCurrent != _speakerPanelExpanded)
            {
                _speakerPanelExpanded = hasCurrent;
                _speakerPanelTimer.Start();
            }
            InvalidateVisual();
        }
        else if (e.PropertyName == nameof(MainViewModel.IsCurrentSlideSpeakerSlide))
        {
            // This property does not rebuild the snapshot; it only re-checks whether the panel
            // should be expanded.
            bool hasCurrent = (sender as MainViewModel)?.CurrentSpeaker is not null;
            if (hasCurrent != _speakerPanelExpanded)
            {
                _speakerPanelExpanded = hasCurrent;
                _speakerPanelTimer.Start();
            }
            InvalidateVisual();
        }
        else if (e.PropertyName == nameof(MainViewModel.SlidesUntilNextSpeaker))
        {
            if (sender is MainViewModel vm)
            {
                // Only the countdown to the next speaker changes here, so the snapshot is replaced
                // without starting a cross-fade.
                _lastSpeakerPanelSnapshot = CreateSpeakerPanelSnapshot(vm);
                InvalidateVisual();
            }
        }
        else if (e.PropertyName == nameof(MainViewModel.SpeakerConnectionStatuses))
        {
            InvalidateVisual();
        }
        else if (e.PropertyName is nameof(MainViewModel.State)
                 or nameof(MainViewModel.IsRunning)
                 or nameof(MainViewModel.IsPaused)
                 or nameof(MainViewModel.IsDelayedStartActive)
                 or nameof(MainViewModel.CurrentSection)
                 or nameof(MainViewModel.TotalRemainingDisplay)
                 or nameof(MainViewModel.TotalStartDuration)
                 or nameof(MainViewModel.IsTotalOvertime)
                 or nameof(MainViewModel.SlideCallouts))
        {
            // These properties can change the session-time warning, so its timer is re-evaluated
            // before redrawing.
            if (sender is MainViewModel vmWarning)
                UpdateSessionTimeWarningTimer(vmWarning);
            InvalidateVisual();
        }
        else if (e.PropertyName is nameof(MainViewModel.IsConnectedAsClient)
                 or nameof(MainViewModel.IsSharedSessionEnded)
                 or nameof(MainViewModel.IsTrustedSpeaker)
                 or nameof(MainViewModel.ActiveClientSignal))
        {
            // Entering client mode also stops the session warning timer. Leaving client mode stops
            // nothing, so later changes animate normally.
            if ((sender as MainViewModel)?.IsConnectedAsClient == true)
            {
                _sectionEntranceTimer.Stop();
                _speakerPopTimer.Stop();
                _speakerPanelTimer.Stop();
                _currentSlideMarkerTimer.Stop();
                _sessionTimeWarningTimer.Stop();
                _sectionEntranceElapsedMs = null;
                _speakerPopElapsedMs = SpeakerPopDurationMs;
                _speakerPanelSwitchElapsedMs = SpeakerPanelAnimDurationMs;
                _previousSpeakerPanelSnapshot = null;
            }
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Compares snapshots by speaker ids. With equal ids the snapshot is refreshed in place and any
    /// running cross-fade continues. With different ids the old snapshot becomes the previous one
    /// that fades out, and the switch timer restarts at 0; OnSpeakerPanelTick drops it once the
    /// switch finishes.
    /// </summary>
    private void BeginSpeakerPanelTransition(MainViewModel vm)
    {
        var next = CreateSpeakerPanelSnapshot(vm);
        if (SpeakerPanelSpeakerIdsEqual(_lastSpeakerPanelSnapshot, next))
        {
            _lastSpeakerPanelSnapshot = next;
            return;
        }

        _previousSpeakerPanelSnapshot = _lastSpeakerPanelSnapshot;
        _lastSpeakerPanelSnapshot = next;
        _speakerPanelSwitchElapsedMs = 0;
        _speakerPanelTimer.Start();
        LogSpeakerPanelDiagnostics("transition-start", vm);
    }

    private void LogSpeakerPanelDiagnostics(string reason, MainViewModel vm, string? propertyName = null)
    {
        // The signature leaves out trust and status kind, so a change in only those fields writes
        // nothing. Null parts join as empty strings.
        var signature = string.Join('|',
            reason,
            propertyName,
            vm.IsConnectedAsClient,
            vm.CurrentSlideIndexInPresentation,
            vm.CurrentSlideId,
            vm.CurrentAnimationStep,
            vm.CurrentSpeaker?.Id,
            vm.NextSpeaker?.Id,
            vm.ActiveControlSpeakerId,
            vm.CanNavigateSlidesAsSpeaker);
        // Consecutive identical signatures are skipped to keep the diagnostics log from repeating
        // on every notification.
        if (signature == _lastSpeakerPanelDiagnosticsSignature)
            return;

        _lastSpeakerPanelDiagnosticsSignature = signature;
        ShareDiagnostics.Write(
            $"Speaker panel {reason}. Property={propertyName ?? "(none)"}; " +
            $"Connected={vm.IsConnectedAsClient}; Trusted={vm.IsTrustedSpeaker}; " +
            $"Slide={vm.CurrentSlideIndexInPresentation}; SlideId={vm.CurrentSlideId}; " +
            $"Animation={vm.CurrentAnimationStep}; " +
            $"Current={SpeakerDiagnosticsName(vm.CurrentSpeaker)}; " +
            $"Next={SpeakerDiagnosticsName(vm.NextSpeaker)}; " +
            $"ActiveControl={vm.ActiveControlSpeakerId}; " +
            $"CanSpeakerNavigate={vm.CanNavigateSlidesAsSpeaker}; " +
            $"StatusKind={vm.StatusIndicatorKind}");
    }

    private static string SpeakerDiagnosticsName(Speaker? speaker)
        => speaker is null ? "(none)" : $"{speaker.Name}/{speaker.Initials}/{speaker.Id}";

    /// <summary>
    /// Advances speaker pop progress by a fixed 16 ms per tick, not the timer's interval, so the
    /// pop length in ticks is SpeakerPopDurationMs divided by 16.
    /// </summary>
    private void OnSpeakerPopTick(object? sender, EventArgs e)
    {
        if (IsLiveRenderingSuspended)
        {
            _speakerPopTimer.Stop();
            return;
        }

        // A client never shows the pop; progress jumps to done.
        if (ViewModel?.IsConnectedAsClient == true)
        {
            _speakerPopElapsedMs = SpeakerPopDurationMs;
            _speakerPopTimer.Stop();
            return;
        }
        _speakerPopElapsedMs += 16.0;
        if (_speakerPopElapsedMs >= SpeakerPopDurationMs)
        {
            // Clamped to the duration so drawing never sees progress beyond the end.
            _speakerPopElapsedMs = SpeakerPopDurationMs;
            _speakerPopTimer.Stop();
        }
        InvalidateVisual();
    }

    private void OnSpeakerPanelTick(object? sender, EventArgs e)
    {
        if (IsLiveRenderingSuspended)
        {
            _speakerPanelTimer.Stop();
            return;
        }

        // A client snaps the panel to its end state and drops any cross-fade.
        if (ViewModel?.IsConnectedAsClient == true)
        {
            _speakerPanelT = _speakerPanelExpanded ? 1.0 : 0.0;
            _speakerPanelSwitchElapsedMs = SpeakerPanelAnimDurationMs;
            _previousSpeakerPanelSnapshot = null;
            _speakerPanelTimer.Stop();
            InvalidateVisual();
            return;
        }

        // 350 ms at 16 ms per tick.
        const double step = 16.0 / SpeakerPanelAnimDurationMs;
        _speakerPanelT = _speakerPanelExpanded
            ? Math.Min(1.0, _speakerPanelT + step)
            : Math.Max(0.0, _speakerPanelT - step);
        // The switch cross-fade runs alongside the expand or collapse, and its elapsed time stops
        // at SpeakerPanelAnimDurationMs.
        _speakerPanelSwitchElapsedMs = Math.Min(SpeakerPanelAnimDurationMs, _speakerPanelSwitchElapsedMs + 16.0);
        bool switchComplete = _speakerPanelSwitchElapsedMs >= SpeakerPanelAnimDurationMs;
        if (switchComplete)
            _previousSpeakerPanelSnapshot = null;

        // The timer stops only when both the expand or collapse and the cross-fade have finished;
        // either one still running keeps it ticking.
        if ((_speakerPanelExpanded && _speakerPanelT >= 1.0 || !_speakerPanelExpanded && _speakerPanelT <= 0.0)
            && switchComplete)
            _speakerPanelTimer.Stop();

        InvalidateVisual();
    }

    /// <summary>
    /// Moves the displayed marker index from its from-index to its to-index with an eased curve,
    /// using the timer's real interval.
    /// </summary>
    private void OnCurrentSlideMarkerTick(object? sender, EventArgs e)
    {
        if (IsLiveRenderingSuspended)
        {
            _currentSlideMarkerTimer.Stop();
            return;
        }

        if (ViewModel?.IsConnectedAsClient == true)
        {
            if (ViewModel is not null)
                SnapCurrentSlideMarker(ViewModel);
            _currentSlideMarkerTimer.Stop();
            InvalidateVisual();
            return;
        }

        _currentSlideMarkerElapsedMs += _currentSlideMarkerTimer.Interval.TotalMilliseconds;
        // Example: halfway through the duration rawT is 0.5 and easedT is 0.875, so moving from 3
        // to 4 shows 3.875.
        double rawT = Math.Clamp(_currentSlideMarkerElapsedMs / CurrentSlideMarkerDurationMs, 0.0, 1.0);
        double easedT = EaseOutCubic(rawT);
        _currentSlideMarkerDisplayedIndex = _currentSlideMarkerFromIndex
            + ((_currentSlideMarkerToIndex - _currentSlideMarkerFromIndex) * easedT);

        if (rawT >= 1.0)
        {
            // On the last tick the index is set exactly to the target so easing arithmetic leaves
            // no fractional remainder.
            _currentSlideMarkerDisplayedIndex = _currentSlideMarkerToIndex;
            _currentSlideMarkerTimer.Stop();
        }

        InvalidateVisual();
    }

    private void OnSlideNavigationFeedbackTick(object? sender, EventArgs e)
    {
        if (IsLiveRenderingSuspended)
        {
            _slideNavigationFeedbackTimer.Stop();
            return;
        }

        // Only navigation feedback may end early on confirmation; a pulse runs its full time here.
        if (_slideNavigationFeedbackCanClearOnConfirmation && ViewModel is not null)
            ClearSlideNavigationFeedbackIfConfirmed(ViewModel);

        // The confirmation check above may have stopped the timer, and then this tick must not
        // advance or redraw.
        if (!_slideNavigationFeedbackTimer.IsEnabled)
            return;

        _slideNavigationFeedbackElapsedMs += _slideNavigationFeedbackTimer.Interval.TotalMilliseconds;
        // Feedback lasts 900 ms. Elapsed is pinned at 900, the same value used when confirmation
        // ends it early.
        if (_slideNavigationFeedbackElapsedMs >= 900.0)
        {
            _slideNavigationFeedbackElapsedMs = 900.0;
            _slideNavigationFeedbackTimer.Stop();
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Starts feedback for a local slide step and moves an optimistic marker ahead of confirmation.
    /// If an optimistic marker is still waiting, the new step starts from it, so two quick presses
    /// move two slides before the view model catches up.
    /// </summary>
    public void BeginSlideNavigationFeedback(int direction)
    {
        if (ViewModel is null || direction == 0)
            return;

        // A confirmed optimistic marker is dropped first so it is not used as the source of the
        // next step.
        ClearOptimisticSlideMarkerIfConfirmed(ViewModel);

        double source = _hasOptimisticSlideMarker
            ? _optimisticSlideMarkerIndex
            : ViewModel.CurrentSlideVisualIndex;
        double target = _hasOptimisticSlideMarker
            ? ViewModel.GetExpectedSlideNavigationVisualIndex(direction, source)
            : ViewModel.GetExpectedSlideNavigationVisualIndex(direction);
        // A non-positive index means there is no slide to point at, and nothing is started.
        if (source <= 0 || target <= 0)
            return;

        _slideNavigationFeedbackFromIndex = source;
        _slideNavigationFeedbackToIndex = target;
        _slideNavigationFeedbackBaselineSlide = ViewModel.CurrentSlideIndexInPresentation;
        _slideNavigationFeedbackBaselineAnimationStep = ViewModel.CurrentAnimationStep;
        _slideNavigationFeedbackCanClearOnConfirmation = true;
        _slideNavigationFeedbackElapsedMs = 0;
        _slideNavigationFeedbackTimer.Start();

        // The baseline slide and step let ClearOptimisticSlideMarkerIfConfirmed tell when the view
        // model has advanced past this press.
        _hasOptimisticSlideMarker = true;
        _optimisticSlideMarkerIndex = target;
        _optimisticSlideMarkerBaselineSlide = ViewModel.CurrentSlideIndexInPresentation;
        _optimisticSlideMarkerBaselineAnimationStep = ViewModel.CurrentAnimationStep;
        // Only the sign of direction is kept, for the no-backward guard in
        // AnimateCurrentSlideMarkerTo.
        _optimisticSlideMarkerDirection = direction < 0 ? -1 : 1;

        LogSlideMarkerState("begin-feedback", ViewModel, source, target);
        AnimateCurrentSlideMarkerTo(ViewModel, target);
        InvalidateVisual();
    }

    /// <summary>
    /// Starts feedback for navigation observed elsewhere. The baseline is the confirmed position
    /// passed in, not the view model's current one, and any optimistic marker is dropped.
    /// </summary>
    public void BeginObservedSlideNavigationFeedback(
        int direction,
        int confirmedSlideIndexInPresentation,
        int confirmedAnimationStep)
    {
        if (ViewModel is null || direction == 0)
            return;

        double source = ViewModel.CurrentSlideVisualIndex;
        double target = ViewModel.GetExpectedSlideNavigationVisualIndex(direction);
        if (source <= 0 || target <= 0)
            return;

        _slideNavigationFeedbackFromIndex = source;
        _slideNavigationFeedbackToIndex = target;
        _slideNavigationFeedbackBaselineSlide = confirmedSlideIndexInPresentation;
        _slideNavigationFeedbackBaselineAnimationStep = confirmedAnimationStep;
        _slideNavigationFeedbackCanClearOnConfirmation = true;
        _slideNavigationFeedbackElapsedMs = 0;
        _slideNavigationFeedbackTimer.Start();

        _hasOptimisticSlideMarker = false;
        _optimisticSlideMarkerDirection = 0;
        LogSlideMarkerState("begin-observed-feedback", ViewModel, source, target);
        AnimateCurrentSlideMarkerTo(ViewModel, target);
        InvalidateVisual();
    }

    public void BeginCurrentSlideIndicatorPulse()
    {
        if (ViewModel is null)
            return;

        // The pulse is centred where the marker is drawn now, even mid-slide, and falls back to
        // the view model index when nothing is displayed.
        double current = _currentSlideMarkerDisplayedIndex > 0
            ? _currentSlideMarkerDisplayedIndex
            : ViewModel.CurrentSlideVisualIndex;
        if (current <= 0)
            return;

        _slideNavigationFeedbackFromIndex = current;
        _slideNavigationFeedbackToIndex = current;
        _slideNavigationFeedbackBaselineSlide = ViewModel.CurrentSlideIndexInPresentation;
        _slideNavigationFeedbackBaselineAnimationStep = ViewModel.CurrentAnimationStep;
        // Because the tick skips the confirmation check, the pulse runs its 900 ms unless a
        // property-change path clears it.
        _slideNavigationFeedbackCanClearOnConfirmation = false;
        _slideNavigationFeedbackElapsedMs = 0;
        _slideNavigationFeedbackTimer.Start();
        LogSlideMarkerState("begin-pulse", ViewModel, current, current);
        InvalidateVisual();
    }

    /// <summary>
    /// Does nothing unless feedback is running, and ends it only once the view model's slide or
    /// animation step has advanced past the baseline.
    /// </summary>
    private void ClearSlideNavigationFeedbackIfConfirmed(MainViewModel vm)
    {
        if (!_slideNavigationFeedbackTimer.IsEnabled)
            return;

        if (SlideNavigationVisualState.HasSlideNavigationAdvanced(
                _slideNavigationFeedbackBaselineSlide,
                _slideNavigationFeedbackBaselineAnimationStep,
                vm.CurrentSlideIndexInPresentation,
                vm.CurrentAnimationStep))
        {
            _slideNavigationFeedbackElapsedMs = 900.0;
            _slideNavigationFeedbackTimer.Stop();
            LogSlideMarkerState("clear-feedback-confirmed", vm);
        }
    }

    /// <summary>
    /// Clears the optimistic marker in two stages: the view model must have advanced past the
    /// baseline, and its clamped visual index must have reached the optimistic index in the step's
    /// direction, within 0.0001. Example: optimistic 5 going forward; a confirmed 4 holds it, and 5
    /// clears it.
    /// </summary>
    private void ClearOptimisticSlideMarkerIfConfirmed(MainViewModel vm)
    {
        if (!_hasOptimisticSlideMarker)
            return;

        if (SlideNavigationVisualState.HasSlideNavigationAdvanced(
                _optimisticSlideMarkerBaselineSlide,
                _optimisticSlideMarkerBaselineAnimationStep,
                vm.CurrentSlideIndexInPresentation,
                vm.CurrentAnimationStep))
        {
            int slideCount = vm.CurrentSection?.Slides ?? 0;
            double confirmedVisual = slideCount > 0
                ? Math.Clamp(vm.CurrentSlideVisualIndex, 1.0, slideCount)
                : vm.CurrentSlideVisualIndex;
            bool confirmedCatchUp = _optimisticSlideMarkerDirection > 0
                ? confirmedVisual >= _optimisticSlideMarkerIndex - 0.0001
                : _optimisticSlideMarkerDirection < 0 && confirmedVisual <= _optimisticSlideMarkerIndex + 0.0001;

            if (confirmedCatchUp)
            {
                LogSlideMarkerState("clear-optimistic-caught-up", vm, confirmedVisual, _optimisticSlideMarkerIndex);
                _hasOptimisticSlideMarker = false;
                _optimisticSlideMarkerDirection = 0;
            }
            else
            {
                LogSlideMarkerState("hold-optimistic-waiting", vm, confirmedVisual, _optimisticSlideMarkerIndex);
            }
        }
    }

    /// <summary>
    /// Puts the marker directly at the view model's visual index with from, to and displayed equal
    /// and elapsed at full duration, so the marker tick has nothing left to do.
    /// </summary>
    private void SnapCurrentSlideMarker(MainViewModel vm)
    {
        int slideCount = vm.CurrentSection?.Slides ?? 0;
        double currentIndex = vm.CurrentSlideVisualIndex;
        if (currentIndex <= 0 || slideCount <= 0)
            return;

        _currentSlideMarkerTimer.Stop();
        _currentSlideMarkerSectionIndex = vm.CurrentSectionIndex;
        _currentSlideMarkerSlideCount = slideCount;
        _currentSlideMarkerDisplayedIndex = currentIndex;
        _currentSlideMarkerFromIndex = _currentSlideMarkerDisplayedIndex;
        _currentSlideMarkerToIndex = _currentSlideMarkerDisplayedIndex;
        _currentSlideMarkerElapsedMs = CurrentSlideMarkerDurationMs;
    }

    private void AnimateCurrentSlideMarkerTo(MainViewModel vm)
    {
        int slideCount = vm.CurrentSection?.Slides ?? 0;
        if (vm.CurrentSlideIndexInSection <= 0 || slideCount <= 0)
            return;

        ClearOptimisticSlideMarkerIfConfirmed(vm);
        // While the optimistic marker waits, it is the target, and late view model values cannot
        // pull the marker back.
        double target = _hasOptimisticSlideMarker
            ? _optimisticSlideMarkerIndex
            : Math.Clamp(vm.CurrentSlideVisualIndex, 1.0, slideCount);
        AnimateCurrentSlideMarkerTo(vm, target);
    }

    private void AnimateCurrentSlideMarkerTo(MainViewModel vm, double target)
    {
        int slideCount = vm.CurrentSection?.Slides ?? 0;
        if (vm.CurrentSlideIndexInSection <= 0 || slideCount <= 0)
            return;

        // Any target is kept within the section's slides, 1 to slideCount.
        target = Math.Clamp(target, 1.0, slideCount);
        if (_hasOptimisticSlideMarker)
        {
            // This final guard ensures delayed server updates can never move the optimistic
            // marker backwards while it is waiting to catch up with the server.
            if (_optimisticSlideMarkerDirection > 0)
            {
                double requestedTarget = target;
                // Forward: the target never falls below the optimistic index, the drawn position
                // or the current destination. Example: optimistic 6, drawn 5.4, view model 5 gives
                // a target of 6.
                target = Math.Max(target, _optimisticSlideMarkerIndex);
                target = Math.Max(target, _currentSlideMarkerDisplayedIndex);
                target = Math.Max(target, _currentSlideMarkerToIndex);
                if (target > requestedTarget + 0.0001)
                    LogSlideMarkerState("prevent-backward-forward", vm, requestedTarget, target);
            }
            else if (_optimisticSlideMarkerDirection < 0)
            {
                double requestedTarget = target;
                target = Math.Min(target, _optimisticSlideMarkerIndex);
                // Backward uses Min, so an unset index of 0 would drag the target to 0; the
                // positive checks skip such values.
                if (_currentSlideMarkerDisplayedIndex > 0)
                    target = Math.Min(target, _currentSlideMarkerDisplayedIndex);
                if (_currentSlideMarkerToIndex > 0)
                    target = Math.Min(target, _currentSlideMarkerToIndex);
                if (target < requestedTarget - 0.0001)
                    LogSlideMarkerState("prevent-forward-previous", vm, requestedTarget, target);
            }
        }

        if (vm.IsConnectedAsClient)
        {
            // A client ignores the computed target and snaps to the view model index.
            SnapCurrentSlideMarker(vm);
            return;
        }

        // After a section change, a slide-count change or with no marker drawn yet, the start
        // point is reset to the view model index so the marker does not slide in from another
        // section.
        bool sectionChanged = vm.CurrentSectionIndex != _currentSlideMarkerSectionIndex
            || slideCount != _currentSlideMarkerSlideCount
            || _currentSlideMarkerDisplayedIndex <= 0;
        if (sectionChanged)
        {
            _currentSlideMarkerSectionIndex = vm.CurrentSectionIndex;
            _currentSlideMarkerSlideCount = slideCount;
            _currentSlideMarkerDisplayedIndex = Math.Clamp(vm.CurrentSlideVisualIndex, 1.0, slideCount);
            _currentSlideMarkerFromIndex = _currentSlideMarkerDisplayedIndex;
            _currentSlideMarkerToIndex = _currentSlideMarkerDisplayedIndex;
        }

        // Starting from the drawn position lets a retarget mid-animation continue smoothly instead
        // of jumping.
        _currentSlideMarkerFromIndex = _currentSlideMarkerDisplayedIndex;
        _currentSlideMarkerToIndex = target;
        _currentSlideMarkerElapsedMs = 0;
        _currentSlideMarkerTimer.Start();
        LogSlideMarkerState("animate-target", vm, _currentSlideMarkerFromIndex, target);
    }

    private void LogSlideMarkerState(
        string reason,
        MainViewModel vm,
        double? from = null,
        double? to = null)
    {
        // Invariant culture keeps the decimal format of the log the same in every locale.
        ShareDiagnostics.Write(FormattableString.Invariant(
            $"Slide marker {reason}. VmSlide={vm.CurrentSlideIndexInPresentation}; VmLocal={vm.CurrentSlideIndexInSection}; VmAnimation={vm.CurrentAnimationStep}; VmVisual={vm.CurrentSlideVisualIndex:F3}; HasOptimistic={_hasOptimisticSlideMarker}; Optimistic={_optimisticSlideMarkerIndex:F3}; OptimisticDirection={_optimisticSlideMarkerDirection}; Displayed={_currentSlideMarkerDisplayedIndex:F3}; Target={_currentSlideMarkerToIndex:F3}; Timer={_currentSlideMarkerTimer.IsEnabled}; Feedback={_slideNavigationFeedbackTimer.IsEnabled}; From={from?.ToString("F3", CultureInfo.InvariantCulture) ?? "-"}; To={to?.ToString("F3", CultureInfo.InvariantCulture) ?? "-"}"));
    }

    private void OnSectionEntranceTick(object? sender, EventArgs e)
    {
        if (IsLiveRenderingSuspended)
        {
            _sectionEntranceTimer.Stop();
            return;
        }

        if (ViewModel?.IsConnectedAsClient == true)
        {
            _sectionEntranceElapsedMs = null;
            _sectionEntranceTimer.Stop();
            return;
        }
        // A null elapsed value is counted from 0 ms.
        _sectionEntranceElapsedMs = (_sectionEntranceElapsedMs ?? 0) + _sectionEntranceTimer.Interval.TotalMilliseconds;
        int sectionCount = ViewModel?.Sections.Count ?? 0;
        // The last segment starts (count − 1) staggers later. With 4 sections the entrance lasts
        // SectionEntranceDurationMs plus 3 staggers.
        double totalDuration = SectionEntranceDurationMs + Math.Max(0, sectionCount - 1) * SectionEntranceStaggerMs;
        if (_sectionEntranceElapsedMs >= totalDuration)
        {
            // Null marks the entrance as finished, and GetSectionEntranceT then returns 1.0 for
            // every segment.
            _sectionEntranceElapsedMs = null;
            _sectionEntranceTimer.Stop();
        }
        InvalidateVisual();
    }

    private void TriggerSectionEntrance()
    {
        if (IsLiveRenderingSuspended)
            return;

        if (ViewModel?.IsConnectedAsClient == true)
        {
            _sectionEntranceElapsedMs = null;
            return;
        }
        _sectionEntranceElapsedMs = 0.0;
        _sectionEntranceTimer.Start();
    }

    /// <summary>
    /// Returns the eased [0,1] entry progress for a section segment at the given index.
    /// Each segment is staggered by SectionEntranceStaggerMs.
    /// </summary>
    private double GetSectionEntranceT(int sectionIndex)
    {
        // With no entrance running, every segment is fully shown.
        if (_sectionEntranceElapsedMs is not { } elapsed)
            return 1.0;

        double delay = sectionIndex * SectionEntranceStaggerMs;
        // Before its stagger delay a segment's raw progress clamps to 0, and after delay plus
        // duration it clamps to 1.
        double rawT = Math.Clamp((elapsed - delay) / SectionEntranceDurationMs, 0.0, 1.0);
        return EaseOutCubic(rawT);
    }

    /// <summary>
    /// Cubic ease-out: 0 gives 0, 0.5 gives 0.875, 1 gives 1, so motion starts fast and settles
    /// slowly.
    /// </summary>
    private static double EaseOutCubic(double t) => 1.0 - Math.Pow(1.0 - t, 3.0);

    private void OnTick(object? sender, EventArgs e)
    {
        if (IsLiveRenderingSuspended)
            return;

        // The warning timer is re-evaluated only when the tick's sender is the view model;
        // otherwise the tick just redraws.
        if (sender is MainViewModel vm)
            UpdateSessionTimeWarningTimer(vm);
        InvalidateVisual();
    }

    private void OnSessionTimeWarningTick(object? sender, EventArgs e)
    {
        if (IsLiveRenderingSuspended)
        {
            _sessionTimeWarningTimer.Stop();
            return;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Runs the 500 ms repaint timer only while something drawn follows the wall clock between
    /// model ticks: the overview bar's session-time warning pulse, or the slide-maximum bar
    /// blinking past its limit. A suspended display or an empty timer stops it.
    /// </summary>
    private void UpdateSessionTimeWarningTimer(MainViewModel vm)
    {
        bool needsTimer = !IsLiveRenderingSuspended
            && !vm.IsSharedSessionEnded
            && vm.Sections.Count > 0
            && (GetSessionTimeWarningVisual(vm.TotalRemainingDisplay, vm.IsTotalOvertime, vm.State == TimerState.Running) is not null
                || (vm.CanNavigateSlidesAsSpeaker && vm.IsCurrentSlideOvertime));
        if (!needsTimer)
            _sessionTimeWarningTimer.Stop();
        else if (!_sessionTimeWarningTimer.IsEnabled)
            _sessionTimeWarningTimer.Start();
    }

    // ── Mouse Input ──────────────────────────────────────────────────────

    protected override HitTestResult? HitTestCore(PointHitTestParameters hitTestParameters)
    {
        // Every point counts as a hit, so clicks anywhere in the control's bounds reach it, even
        // where nothing is drawn.
        return new PointHitTestResult(this, hitTestParameters.HitPoint);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);

        MainViewModel? vm = ViewModel;

        // Grab keyboard focus whenever the display is clicked. Do NOT return early
        // on null vm, since some click actions (new timer, edit timer, open timer)
        // don't require a loaded timer.
        Focus();

        Point pos = e.GetPosition(this);

        // Check center buttons first — they work in any state (loaded or not)
        foreach (CenterActionButton button in _centerActionButtons)
        {
            // The first button whose bounds contain the point wins. Timer and slide-navigation
            // actions are raised as events, and other actions run on the view model only when one
            // is loaded.
            if (button.Bounds.Contains(pos))
            {
                if (button.Action == CenterAction.EditTimer)
                    EditTimerRequested?.Invoke(this, EventArgs.Empty);
                else if (button.Action == CenterAction.NewTimer)
                    NewTimerRequested?.Invoke(this, EventArgs.Empty);
                else if (button.Action == CenterAction.OpenTimer)
                    OpenTimerRequested?.Invoke(this, EventArgs.Empty);
                else if (button.Action == CenterAction.PreviousSlide)
                    SlideNavigationRequested?.Invoke(this, new SlideNavigationRequestedEventArgs(-1));
                else if (button.Action == CenterAction.NextSlide)
                    SlideNavigationRequested?.Invoke(this, new SlideNavigationRequestedEventArgs(1));
                else if (vm is not null)
                    ExecuteCenterAction(vm, button.Action);
                InvalidateVisual();
                // The floating label is cleared after any handled click so it does not linger over
                // the changed view.
                SetFloatingLabel(null, default);
                e.Handled = true;
                return;
            }
        }

        // The remaining click targets need a loaded, live session that has sections.
        if (vm is null || vm.IsSharedSessionEnded || vm.Sections.Count == 0)
            return;

        // An empty rectangle means no signal overlay is shown, so nothing can be dismissed.
        if (!_signalOverlayRect.IsEmpty && _signalOverlayRect.Contains(pos))
        {
            SignalDismissRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        // Check break markers in main bar
        foreach ((Point drawPos, double r, string? label, int breakIndex) in _breakMarkerHitRegions)
        {
            double dx = pos.X - drawPos.X, dy = pos.Y - drawPos.Y;
            // Break markers are circles. Example: a marker at (100, 20) with r = 6 is hit by a
            // click at (104, 23), 5 pixels away, but only if the view model allows a break at that
            // index.
            if (Math.Sqrt(dx * dx + dy * dy) <= r && vm.CanStartBreakAt(breakIndex))
            {
                vm.StartBreak(breakIndex);
                InvalidateVisual();
                SetFloatingLabel(null, default);
                e.Handled = true;
                return;
            }
        }

        // Check overview bar clicks
        Rect overviewBarRect = GetOverviewBarRect(ActualWidth, ActualHeight);
        // The bar rectangle is recomputed from the current size. A click outside any section falls
        // through unhandled.
        int? clickedSection = GetOverviewSectionIndexAtPoint(vm, pos, overviewBarRect);
        if (clickedSection.HasValue)
        {
            vm.SelectSection(clickedSection.Value);
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);

        // Keys already handled by the base class or earlier handlers are left alone.
        if (e.Handled) return;

        var vm = ViewModel;
        // Keys act only when the view model has no sections, where Enter or Space edits a loaded
        // timer or asks for a new one.
        if (vm is null || vm.IsSharedSessionEnded || vm.Sections.Count != 0) return;

        // Enter or Space
        if (e.Key == Key.Enter || e.Key == Key.Space)
        {
            if (HasLoadedTimer)
                EditTimerRequested?.Invoke(this, EventArgs.Empty);
            else
                NewTimerRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }
}
