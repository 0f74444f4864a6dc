/*
 * Connects live sharing to the timer view model. It builds status snapshots and broadcasts them,
 * and it applies incoming slide navigation, slide sync, break requests and speaker signals on the
 * UI thread. It also drives the six signal toggle buttons, whose active state lives only in each
 * button's Tag string. Remote slide changes open a 900 ms window in which status broadcasts are
 * dropped. The diagnostics helpers each keep the last logged signature string and write only when
 * that signature changes, so repeated identical states produce a single log line.
 */
using Timerinator.Controls;
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Timerinator;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a complete snapshot of timer, slide, section and break state from the view model and
    /// sends it to connected devices, but only while this instance is sharing and not inside the
    /// suppression window.
    /// </summary>
    private void BroadcastStatusIfSharing()
    {
        if (_sharingService == null || !_vm.IsSharing) return;
        // The window is set to now plus 900 ms when remote navigation or an accepted slide sync
        // arrives. A call inside it is dropped rather than deferred, so the new state goes out
        // only with the next call after the window ends. For example, navigation at time t blocks
        // calls until t + 0.9 s.
        if (DateTime.Now < _suppressSharedStatusUntil)
        {
            ShareDiagnostics.Write(
                $"BroadcastStatus suppressed. Until={_suppressSharedStatusUntil:O}; " +
                $"Slide={_vm.CurrentSlideIndexInPresentation}; SlideId={_vm.CurrentSlideId}; Animation={_vm.CurrentAnimationStep}; " +
                $"CurrentSpeaker={SpeakerDiagnosticsName(_vm.CurrentSpeaker)}; ActiveControl={_vm.ActiveControlSpeakerId}");
            return;
        }

        // The per-section and per-break arrays follow the order of Sections, Breaks and
        // BreakCallouts, so receivers must pair them by index. The animation-step map is copied
        // into a new dictionary, so later changes to the view model's map don't alter a message
        // already built. Only the deck's file name is sent, never its folder. A missing
        // delayed-start remaining time is sent as 0.
        var msg = new PresentationStatusMessage
        {
            TimerState = _vm.State.ToString(),
            CurrentSectionIndex = _vm.CurrentSectionIndex,
            CurrentSlideIndexInPresentation = _vm.CurrentSlideIndexInPresentation,
            CurrentSlideId = _vm.CurrentSlideId,
            CurrentAnimationStep = _vm.CurrentAnimationStep,
            PowerPointFileName = string.IsNullOrWhiteSpace(_vm.PowerPointPath) ? null : Path.GetFileName(_vm.PowerPointPath),
            PresentationName = _vm.SharedDisplayTitle,
            HostSpeakerId = string.IsNullOrWhiteSpace(_vm.MySpeakerId) ? null : _vm.MySpeakerId,
            SectionElapsedSeconds = _vm.Sections.Select(s => s.Elapsed.TotalSeconds).ToArray(),
            SectionAllocatedSeconds = _vm.Sections.Select(s => s.AllocatedDuration.TotalSeconds).ToArray(),
            SectionSlideCounts = _vm.Sections.Select(s => s.Slides).ToArray(),
            SlideAnimationStepCounts = new Dictionary<int, int>(_vm.SlideAnimationStepCountsMap),
            TotalElapsedSeconds = _vm.TotalElapsed.TotalSeconds,
            TotalStartDurationSeconds = _vm.TotalStartDuration.TotalSeconds,
            CurrentBreakIndex = _vm.CurrentBreakIndex,
            BreakElapsedSeconds = _vm.Breaks.Select(b => b.Elapsed.TotalSeconds).ToArray(),
            BreakCompleted = _vm.Breaks.Select(b => b.IsComplete).ToArray(),
            BreakTimelineOffsetSeconds = _vm.BreakCallouts.Select(b => b.TimelineOffsetSeconds).ToArray(),
            IsPptSlideShowActive = _vm.IsPptSlideShowActive,
            CurrentSlideIndexInSection = _vm.CurrentSlideIndexInSection,
            CurrentSlideCountInSection = _vm.CurrentSlideCountInSection,
            CurrentSlideElapsedSeconds = _vm.CurrentSlideElapsed.TotalSeconds,
            CurrentSlideMaximumSeconds = _vm.CurrentSlideMaximumSeconds,
            SlideNavigationFeedbackSequence = _slideNavigationFeedbackSequence,
            SlideNavigationFeedbackDirection = _slideNavigationFeedbackDirection,
            IsCurrentSectionOvertime = _vm.IsCurrentSectionOvertime,
            IsTotalOvertime = _vm.IsTotalOvertime,
            IsDelayedStartActive = _vm.IsDelayedStartActive,
            DelayedStartRemainingSeconds = _vm.DelayedStartRemaining?.TotalSeconds ?? 0,
            DelayedStartTotalSeconds = _vm.DelayedStartTotal.TotalSeconds,
        };
        // Logging runs before the send and writes only when the status signature differs from the
        // last broadcast one.
        LogBroadcastStatus(msg);
        // Fire-and-forget: the returned task is discarded, so a failed send is not observed here.
        _ = _sharingService.BroadcastStatusAsync(msg);
    }

    /// <summary>
    /// Compares file names only, ignoring case and folder, so "Talk.pptx" matches "talk.PPTX" from
    /// any directory. A blank remote name or a blank local path always gives false.
    /// </summary>
    private bool IsSamePresentation(string? remoteFileName)
    {
        if (string.IsNullOrWhiteSpace(remoteFileName) || string.IsNullOrWhiteSpace(_vm.PowerPointPath))
            return false;
        var localFileName = Path.GetFileName(_vm.PowerPointPath);
        return string.Equals(localFileName, remoteFileName, StringComparison.OrdinalIgnoreCase);
    }

    private void UpdateSyncBadge()
    {
        // Always collapses the badge, whatever the sync state.
        SyncBadge.Visibility = Visibility.Collapsed;
    }

    private void OnClientSignalReceived(ClientSignalMessage msg)
    {
        // Dispatcher.Invoke runs the body on the UI thread and blocks the calling thread until it
        // finishes. This is required because view model properties and buttons are touched inside.
        Dispatcher.Invoke(() =>
        {
            // An inactive message clears the shown signal instead of storing it.
            _vm.ActiveClientSignal = msg.IsActive ? msg : null;
            SyncClientSignalButtons();
            _hapticFeedback.NotifyLiveSignalReceived(msg, IsSignalFromMe(msg));
            // An active break request starts a break only when the command allows it. Otherwise
            // the request is shown but has no effect on the timer.
            if (msg.IsActive && msg.SignalType == ClientSignalType.RequestBreak && _vm.StartBreakCommand.CanExecute(null))
            {
                _vm.StartBreakCommand.Execute(null);
            }
            TimerDisplay.InvalidateVisual();
        });
    }

    private void OnSlideNavigationReceived(SlideNavigationMessage message)
    {
        Dispatcher.Invoke(() =>
        {
            // The suppression is set before navigating, so broadcasts caused by the resulting
            // local slide change within 900 ms are dropped.
            _suppressSharedStatusUntil = DateTime.Now.AddMilliseconds(900);
            ShareDiagnostics.Write(
                $"Remote slide navigation received. Direction={message.Direction}; Speaker={message.SpeakerName}; " +
                $"SuppressUntil={_suppressSharedStatusUntil:O}; BeforeSlide={_vm.CurrentSlideIndexInPresentation}; BeforeSlideId={_vm.CurrentSlideId}; BeforeAnimation={_vm.CurrentAnimationStep}; " +
                $"CurrentSpeaker={SpeakerDiagnosticsName(_vm.CurrentSpeaker)}; ActiveControl={_vm.ActiveControlSpeakerId}");
            // Any negative value means back, and zero or positive means forward. For example, -3
            // becomes -1 and 0 becomes 1.
            var direction = message.Direction < 0 ? -1 : 1;
            // When the slide show takes the step, the timeline is not moved as well, so one
            // request never advances both.
            if (TryNavigateAssociatedPowerPointSlideShow(direction))
                return;

            NavigateTimeline(direction);
        });
    }

    private void OnSlideSyncReceived(SlideSyncMessage message)
    {
        Dispatcher.Invoke(() =>
        {
            // A sync for another deck is logged and dropped before any state or suppression
            // changes.
            if (!SlideSyncTargetResolver.MatchesDeck(_vm.PowerPointPath, message.PowerPointFileName))
            {
                ShareDiagnostics.Write(
                    $"Remote slide sync ignored for different deck. RemoteFileName={message.PowerPointFileName}; " +
                    $"LocalPath={_vm.PowerPointPath}; Speaker={message.SpeakerName}; SlideId={message.SlideId}; SlideIndex={message.SlideIndex}");
                return;
            }

            var target = SlideSyncTargetResolver.Resolve(message);
            // A None target means the message carried no usable slide id or index, so nothing is
            // navigated.
            if (target.Kind == SlideSyncTargetKind.None)
            {
                ShareDiagnostics.Write(
                    $"Remote slide sync ignored without target. Speaker={message.SpeakerName}; SlideId={message.SlideId}; SlideIndex={message.SlideIndex}");
                return;
            }

            // Suppression starts only after the message is accepted, so ignored syncs never block
            // status broadcasts.
            _suppressSharedStatusUntil = DateTime.Now.AddMilliseconds(900);
            ShareDiagnostics.Write(
                $"Remote slide sync received. Target={target.Kind}; Value={target.Value}; Speaker={message.SpeakerName}; " +
                $"SuppressUntil={_suppressSharedStatusUntil:O}; BeforeSlide={_vm.CurrentSlideIndexInPresentation}; BeforeSlideId={_vm.CurrentSlideId}; " +
                $"CurrentSpeaker={SpeakerDiagnosticsName(_vm.CurrentSpeaker)}; ActiveControl={_vm.ActiveControlSpeakerId}");
            // A SlideId target navigates by slide id, and every other kind navigates by slide
            // index. The success results of both calls are ignored.
            if (target.Kind == SlideSyncTargetKind.SlideId)
                _pptService.TryGoToSlideById(target.Value, _vm.PowerPointPath);
            else
                _pptService.TryGoToSlide(target.Value, _vm.PowerPointPath);
        });
    }

    private void LogPowerPointStatus(PptSlideStatus status)
    {
        // The signature mixes PowerPoint status with view model fields, so a view model change
        // logs even if the slide show is unchanged. The animation step count is logged but not
        // part of the signature, so a change to it alone is not logged.
        var signature = string.Join('|',
            status.IsSlideShowActive,
            status.SectionIndex,
            status.SlideIndexInPresentation,
            status.SlideId,
            status.AnimationStep,
            _vm.CurrentSlideIndexInPresentation,
            _vm.CurrentSlideId,
            _vm.CurrentSlideMaximumSeconds,
            _vm.ActiveControlSpeakerId);
        if (signature == _lastPptStatusDiagnosticsSignature)
            return;

        _lastPptStatusDiagnosticsSignature = signature;
        ShareDiagnostics.Write(
            $"PPT status changed. Active={status.IsSlideShowActive}; Section={status.SectionIndex}; Slide={status.SlideIndexInPresentation}; SlideId={status.SlideId}; " +
            $"Animation={status.AnimationStep}; AnimationCount={status.AnimationStepCount}; VmSlide={_vm.CurrentSlideIndexInPresentation}; VmSlideId={_vm.CurrentSlideId}; VmAnimation={_vm.CurrentAnimationStep}; VmVisual={_vm.CurrentSlideVisualIndex:F3}; {DescribeCurrentSlideMaximum()}; " +
            $"VmCurrentSpeaker={SpeakerDiagnosticsName(_vm.CurrentSpeaker)}; ActiveControl={_vm.ActiveControlSpeakerId}; Sharing={_vm.IsSharing}");
    }

    private void LogRemoteStatus(PresentationStatusMessage msg, int previousSlide, int previousSlideId, int previousAnimationStep)
    {
        // The signature is built from the message alone. A repeated message is therefore skipped
        // even if the previous-slide values passed in differ.
        var signature = StatusDiagnosticsSignature(msg);
        if (signature == _lastRemoteStatusDiagnosticsSignature)
            return;

        _lastRemoteStatusDiagnosticsSignature = signature;
        ShareDiagnostics.Write(
            $"Remote status applied. PrevSlide={previousSlide}; PrevSlideId={previousSlideId}; PrevAnimation={previousAnimationStep}; " +
            $"StatusSlide={msg.CurrentSlideIndexInPresentation}; StatusSlideId={msg.CurrentSlideId}; StatusAnimation={msg.CurrentAnimationStep}; " +
            $"StatusSlideMax={msg.CurrentSlideMaximumSeconds:F3}; StatusSlideElapsed={msg.CurrentSlideElapsedSeconds:F3}; " +
            $"ActiveControl={msg.ActiveControlSpeakerId}; TimerState={msg.TimerState}; PptActive={msg.IsPptSlideShowActive}; " +
            $"{DescribeCurrentSlideMaximum()}; VmCurrentSpeaker={SpeakerDiagnosticsName(_vm.CurrentSpeaker)}; " +
            $"My={_vm.MySpeakerName}/{_vm.MySpeakerId}; CanSpeakerNavigate={_vm.CanNavigateSlidesAsSpeaker}; StatusKind={_vm.StatusIndicatorKind}");
    }

    private void LogBroadcastStatus(PresentationStatusMessage msg)
    {
        // This uses its own last-signature field, so broadcast and remote-status logs are
        // de-duplicated independently of each other.
        var signature = StatusDiagnosticsSignature(msg);
        if (signature == _lastBroadcastStatusDiagnosticsSignature)
            return;

        _lastBroadcastStatusDiagnosticsSignature = signature;
        ShareDiagnostics.Write(
            $"Broadcast status. Slide={msg.CurrentSlideIndexInPresentation}; SlideId={msg.CurrentSlideId}; Animation={msg.CurrentAnimationStep}; " +
            $"SlideMax={msg.CurrentSlideMaximumSeconds:F3}; SlideElapsed={msg.CurrentSlideElapsedSeconds:F3}; ActiveControl={msg.ActiveControlSpeakerId}; " +
            $"TimerState={msg.TimerState}; PptActive={msg.IsPptSlideShowActive}; {DescribeCurrentSlideMaximum()}; " +
            $"CurrentSpeaker={SpeakerDiagnosticsName(_vm.CurrentSpeaker)}; NextSpeaker={SpeakerDiagnosticsName(_vm.NextSpeaker)}; " +
            $"CanSpeakerNavigate={_vm.CanNavigateSlidesAsSpeaker}; StatusKind={_vm.StatusIndicatorKind}");
    }

    /// <summary>
    /// Covers timer state, slide position and slide timing, but not section or total elapsed
    /// arrays. Because current-slide elapsed seconds are included, every change to them while a
    /// slide timer runs yields a new signature.
    /// </summary>
    private static string StatusDiagnosticsSignature(PresentationStatusMessage msg)
    {
        return string.Join('|',
            msg.TimerState,
            msg.CurrentSectionIndex,
            msg.CurrentSlideIndexInPresentation,
            msg.CurrentSlideId,
            msg.CurrentAnimationStep,
            msg.ActiveControlSpeakerId,
            msg.IsPptSlideShowActive,
            msg.CurrentSlideIndexInSection,
            msg.CurrentSlideCountInSection,
            msg.CurrentSlideMaximumSeconds,
            msg.CurrentSlideElapsedSeconds);
    }

    private string DescribeCurrentSlideMaximum()
    {
        // Looks up the current slide's maximum both by slide id and by slide index so the two can
        // be compared in the log. An id or index of 0 or less, or a missing key, reports 0.
        var maximumById = _vm.CurrentSlideId > 0 && _vm.SlideMaximumSecondsBySlideIdMap.TryGetValue(_vm.CurrentSlideId, out var byId)
            ? byId
            : 0;
        var maximumByVisibleSlide = _vm.CurrentSlideIndexInPresentation > 0 && _vm.SlideMaximumSecondsMap.TryGetValue(_vm.CurrentSlideIndexInPresentation, out var byVisible)
            ? byVisible
            : 0;

        // Invariant culture keeps the decimal separator as "." regardless of system settings.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"VmSlideMax={_vm.CurrentSlideMaximumSeconds:F3}; VmSlideElapsed={_vm.CurrentSlideElapsed.TotalSeconds:F3}; " +
            $"MaxBySlideId={maximumById:F3}; MaxByVisibleSlide={maximumByVisibleSlide:F3}");
    }

    private static string DescribeNotesSlideMaximums(PptNotesData notesData)
    {
        // Entries are sorted by key, so {3:90, 1:60} is written as "1:60.000,3:90.000". An empty
        // map is written as "(none)".
        var bySlide = notesData.SlideMaximumSecondsMap.Count == 0
            ? "(none)"
            : string.Join(",", notesData.SlideMaximumSecondsMap
                .OrderBy(pair => pair.Key)
                .Select(pair => string.Create(CultureInfo.InvariantCulture, $"{pair.Key}:{pair.Value:F3}")));
        var bySlideId = notesData.SlideMaximumSecondsBySlideId.Count == 0
            ? "(none)"
            : string.Join(",", notesData.SlideMaximumSecondsBySlideId
                .OrderBy(pair => pair.Key)
                .Select(pair => string.Create(CultureInfo.InvariantCulture, $"{pair.Key}:{pair.Value:F3}")));

        return $"SlideMaximums={bySlide}; SlideMaximumsById={bySlideId}";
    }

    private static string SpeakerDiagnosticsName(Speaker? speaker)
    {
        // Null becomes "(none)". Otherwise the format is Name/Initials/Id.
        return speaker == null
            ? "(none)"
            : $"{speaker.Name}/{speaker.Initials}/{speaker.Id}";
    }

    private void OnBreakStartRequested(BreakStartRequestMessage message)
    {
        Dispatcher.Invoke(() =>
        {
            // A remote request starts the break only if the view model allows that break index
            // right now.
            if (_vm.CanStartBreakAt(message.BreakIndex))
                _vm.StartBreak(message.BreakIndex);
        });
    }

    private void OnSignalDismissed()
    {
        Dispatcher.Invoke(() =>
        {
            _vm.ActiveClientSignal = null;
            ResetClientSignalButtons();
            TimerDisplay.InvalidateVisual();
        });
    }

    private void OnSignalOverlayDismissRequested(object? sender, EventArgs e)
    {
        // While a connect client exists, an overlay click does not dismiss a stage hook signal.
        // Every other case goes through the full dismissal, which also notifies the other side.
        if (_vm.ActiveClientSignal?.SignalType == ClientSignalType.StageHook && _connectClient != null)
            return;

        DismissActiveClientSignal();
    }

    private void OnSlideNavigationRequested(object? sender, TimerDisplay.SlideNavigationRequestedEventArgs e)
    {
        // Local navigation from the timer display moves only the timeline and does not try the
        // slide show first, unlike remote navigation.
        NavigateTimeline(e.Direction);
    }

    private void OnRemoteSignalDismissed(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            _vm.ActiveClientSignal = null;
            ResetClientSignalButtons();
            TimerDisplay.InvalidateVisual();
        });
    }

    private void OnRemoteClientSignalReceived(object? sender, ClientSignalMessage msg)
    {
        Dispatcher.Invoke(() =>
        {
            // Unlike OnClientSignalReceived, an active break request arriving here is only
            // displayed and never starts a break.
            _vm.ActiveClientSignal = msg.IsActive ? msg : null;
            SyncClientSignalButtons();
            _hapticFeedback.NotifyLiveSignalReceived(msg, IsSignalFromMe(msg));
            TimerDisplay.InvalidateVisual();
        });
    }

    private void ResetClientSignalButtons()
    {
        // Writes Tag "False" on every button. ToggleClientSignal later reads the Tag to decide
        // between sending and dismissing.
        SetSignalButtonActive(BtnRaiseHand, false);
        SetSignalButtonActive(BtnRequestPause, false);
        SetSignalButtonActive(BtnRequestBreak, false);
        SetSignalButtonActive(BtnStageHook, false);
        SetSignalButtonActive(BtnRequestSpeedUp, false);
        SetSignalButtonActive(BtnRequestSlowDown, false);
    }

    private void SyncClientSignalButtons()
    {
        // All buttons are cleared first, then at most the one button matching the active signal is
        // marked.
        ResetClientSignalButtons();

        var signal = _vm.ActiveClientSignal;
        if (signal is { IsActive: true } && ShouldMarkSignalButtonActive(signal))
        {
            SetSignalButtonActive(GetSignalButton(signal.SignalType), true);
        }
    }

    private bool ShouldMarkSignalButtonActive(ClientSignalMessage msg)
    {
        // A signal counts as this user's own when its speaker name matches. A stage hook is also
        // marked whenever this instance hosts sharing, whoever sent it.
        return IsSignalFromMe(msg) || (msg.SignalType == ClientSignalType.StageHook && _sharingService != null);
    }

    private void ClientSignal_RaiseHand_Click(object sender, RoutedEventArgs e) =>
        ToggleClientSignal(BtnRaiseHand, ClientSignalType.RaiseHand);

    private void ClientSignal_RequestPause_Click(object sender, RoutedEventArgs e) =>
        ToggleClientSignal(BtnRequestPause, ClientSignalType.RequestPause);

    private void ClientSignal_RequestBreak_Click(object sender, RoutedEventArgs e) =>
        ToggleClientSignal(BtnRequestBreak, ClientSignalType.RequestBreak);

    private void ClientSignal_StageHook_Click(object sender, RoutedEventArgs e) =>
        ToggleClientSignal(BtnStageHook, ClientSignalType.StageHook);

    private void ClientSignal_RequestSpeedUp_Click(object sender, RoutedEventArgs e) =>
        ToggleClientSignal(BtnRequestSpeedUp, ClientSignalType.RequestSpeedUp);

    private void ClientSignal_RequestSlowDown_Click(object sender, RoutedEventArgs e) =>
        ToggleClientSignal(BtnRequestSlowDown, ClientSignalType.RequestSlowDown);

    private void ToggleClientSignal(Button button, ClientSignalType signalType)
    {
        // A signal needs either a connection to a host or an active hosting service. Without both,
        // the click does nothing.
        if (_connectClient == null && _sharingService == null)
            return;

        // A stage hook can only be raised while hosting, and only when the view model reports the
        // primary presenter signal as available.
        if (signalType == ClientSignalType.StageHook && _sharingService == null)
            return;

        if (signalType == ClientSignalType.StageHook && !_vm.IsPrimaryPresenterSignalAvailable)
            return;

        // Only the exact Tag string "True" counts as active. Any other Tag, including null, is
        // treated as inactive.
        var wasActive = button.Tag is string tag && tag == "True";
        // Clearing every button first keeps at most one active. Pressing a different button
        // therefore replaces the current signal rather than adding a second one.
        ResetClientSignalButtons();

        if (!wasActive)
        {
            SetSignalButtonActive(button, true);
            var signal = new ClientSignalMessage
            {
                SignalType = signalType,
                SpeakerName = string.IsNullOrWhiteSpace(_vm.MySpeakerName) ? "Presenter" : _vm.MySpeakerName,
                IsActive = true,
            };
            // Optimistic local update
            _vm.ActiveClientSignal = signal;
            TimerDisplay.InvalidateVisual();
            // When both a client and a sharing service exist, the client path wins and the host
            // broadcast is skipped. The send task is not awaited.
            if (_connectClient != null)
                _ = _connectClient.SendSignalAsync(signal);
            else if (_sharingService != null)
                _ = _sharingService.BroadcastHostSignalAsync(signal);
        }
        else
        {
            // Pressing the button that is already active withdraws the signal.
            DismissActiveClientSignal();
        }
    }

    private void DismissActiveClientSignal()
    {
        _vm.ActiveClientSignal = null;
        ResetClientSignalButtons();
        TimerDisplay.InvalidateVisual();
        // Local state is cleared before notifying, so the UI updates even if the notification
        // fails. The client path takes priority here as well.
        if (_connectClient != null)
            _ = _connectClient.DismissSignalAsync();
        else if (_sharingService != null)
            _ = _sharingService.BroadcastSignalDismissedAsync();
    }

    private static void SetSignalButtonActive(Button button, bool active)
    {
        // The Tag string is the only place the active state is kept. Opacity is always reset to 1,
        // so the Tag alone carries the state.
        button.Tag = active ? "True" : "False";
        button.Opacity = 1;
    }

    private string? GetCurrentPresentationJson()
    {
        try
        {
            // The snapshot's name and title are overwritten with the shared display title. Any
            // exception during conversion yields null instead of propagating.
            var pres = _vm.ToPresentation();
            pres.Name = _vm.SharedDisplayTitle;
            pres.Title = _vm.SharedDisplayTitle;
            return PresentationFileService.ToJson(pres);
        }
        catch { return null; }
    }

    private void RefreshSharedPresentationState()
    {
        if (_sharingService == null) return;
        // The JSON may be null if conversion failed, and it is stored and broadcast as is. The
        // broadcast task is not awaited.
        _sharingService.PresentationState.PresentationJson = GetCurrentPresentationJson();
        _sharingService.BroadcastPresentationAsync();
    }

    private bool IsSignalFromMe(ClientSignalMessage msg)
    {
        // Matching is by name only and ignores case. Two speakers with the same name both count as
        // "me", and a blank own name matches nothing.
        return !string.IsNullOrWhiteSpace(_vm.MySpeakerName) &&
            string.Equals(msg.SpeakerName, _vm.MySpeakerName, StringComparison.OrdinalIgnoreCase);
    }

    private Button GetSignalButton(ClientSignalType signalType) => signalType switch
    {
        ClientSignalType.RaiseHand => BtnRaiseHand,
        ClientSignalType.RequestPause => BtnRequestPause,
        ClientSignalType.RequestBreak => BtnRequestBreak,
        ClientSignalType.StageHook => BtnStageHook,
        ClientSignalType.RequestSpeedUp => BtnRequestSpeedUp,
        ClientSignalType.RequestSlowDown => BtnRequestSlowDown,
        _ => BtnRaiseHand,
    };

    private void UpdateTitleBar()
    {
        // Uses the document's file name without extension, or "Timerinator" when no document is
        // open. For example, "Demo.json" with unsaved changes shows "Demo *".
        var name = _currentDocumentSource != null
            ? Path.GetFileNameWithoutExtension(_currentDocumentSource.Path)
            : "Timerinator";
        var title = _vm.IsDirty ? name + " *" : name;
        TitleText.Text = title;
        Title = title;
    }

    public Task BeginStartupTimerLoadAsync()
    {
        // A new load starts only when the previous task has completed. Callers arriving while a
        // load runs get that same task, so concurrent calls share one load, and a call after
        // completion starts a fresh one.
        if (_startupTimerLoadTask.IsCompleted)
        {
            _startupTimerLoadTask = this.RunWithStartupLoadingStatusAsync(
                "Opening timer...",
                "Checking startup timer",
                async () =>
                {
                    await ResolveStartupTimerAsync();
                    // The true result only satisfies the helper's result type. Errors from
                    // ResolveStartupTimerAsync surface through the returned task.
                    return true;
                });
        }

        return _startupTimerLoadTask;
    }
}
