/*
 * How the main window follows PowerPoint: the tracker's slide status, navigation, structure and
 * notes events; the association with a deck (tracking it, and the two-second sync that merges the
 * deck's sections and notes directives into the timer, with a notice when a later edit changed
 * them); starting and stepping the associated slide show; and the click-through overlay window
 * drawn over the slide show on the chosen screen.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;
using Timerinator.Views;

namespace Timerinator;

public partial class MainWindow
{
    /// <summary>
    /// A slide-show move seen within this time of a local request in the same direction is taken
    /// as that request's result rather than a click made in PowerPoint itself.
    /// </summary>
    private static readonly TimeSpan LocalPowerPointNavigationWindow = TimeSpan.FromMilliseconds(1500);

    private List<OverlayScreenInfo> _overlayScreens = [];

    /// <summary>
    /// A client's slide position comes from the host, so local readings are ignored there. A
    /// reading that the show ended is applied only once it has lasted the grace period, so a
    /// single missed poll does not end slide timing. An active reading raises the view model's
    /// Tick (broadcast, overlay, taskbar); the end of the show is passed on here.
    /// </summary>
    private void OnPptSlideStatusChanged(object? sender, PptSlideStatus status)
    {
        if (_vm.IsConnectedAsClient)
            return;

        if (!status.IsSlideShowActive)
        {
            if (!_vm.IsPptSlideShowActive)
                return;
            if (_pendingInactivePptStatusSince == DateTime.MinValue)
                _pendingInactivePptStatusSince = DateTime.Now;
            if (DateTime.Now - _pendingInactivePptStatusSince < PowerPointInactiveStatusGrace)
                return;
        }

        _pendingInactivePptStatusSince = DateTime.MinValue;
        LogPowerPointStatus(status);
        _vm.UpdatePptSlideStatus(status);
        if (status.IsSlideShowActive)
        {
            _vm.HandlePptSectionChange(status);
            return;
        }

        BroadcastStatusIfSharing();
        UpdatePresentationOverlay();
    }

    /// <summary>
    /// Every observed move is numbered for the clients' navigation feedback. A move this window
    /// asked for already showed its feedback; one made in PowerPoint shows it now, from the
    /// position the view model still holds (the tracker raises this before the new status).
    /// </summary>
    private void OnPptSlideShowNavigationObserved(object? sender, PptSlideShowNavigationEventArgs e)
    {
        if (_vm.IsConnectedAsClient)
            return;

        var direction = e.Direction < 0 ? -1 : 1;
        var requestedHere = DateTime.Now - _lastLocalPowerPointNavigationRequestAt <= LocalPowerPointNavigationWindow
            && direction == _lastLocalPowerPointNavigationDirection;
        ShareDiagnostics.Write(
            $"PPT navigation observed. Event={e.EventName}; Direction={direction}; Slide={e.RawSlideIndex}; SlideId={e.SlideId}; Animation={e.AnimationStep}; " +
            $"RequestedHere={requestedHere}; RequestedFromSlide={_lastLocalPowerPointNavigationSlide}; RequestedFromAnimation={_lastLocalPowerPointNavigationAnimationStep}");
        _slideNavigationFeedbackSequence++;
        _slideNavigationFeedbackDirection = direction;
        if (requestedHere)
            _lastLocalPowerPointNavigationRequestAt = DateTime.MinValue;
        else
            TimerDisplay.BeginObservedSlideNavigationFeedback(direction, _vm.CurrentSlideIndexInPresentation, _vm.CurrentAnimationStep);
    }

    private void OnPptStructureChanged(object? sender, EventArgs e) => _ = SyncPowerPointTimerFromSourceAsync(initialLoad: false);

    private void OnPptNotesChanged(object? sender, EventArgs e) => _ = SyncPowerPointTimerFromSourceAsync(initialLoad: false);

    /// <summary>
    /// Called whenever the timer's deck may have changed: the sync starts afresh (the first
    /// snapshot of a deck counts as a change), the tracker follows the deck's slide show, and the
    /// sync timer runs while there is a deck.
    /// </summary>
    private void OnPowerPointAssociationChanged()
    {
        _powerPointAssociationVersion++;
        _lastPowerPointStructureSignature = "";
        _lastPowerPointNotesSignature = "";
        _acknowledgedPowerPointChangeSignature = "";
        HidePowerPointChangeNotification();
        if (!_vm.IsConnectedAsClient && !string.IsNullOrWhiteSpace(_vm.PowerPointPath))
        {
            _pptService.StartTracking(_vm.PowerPointPath);
            _pptTracking = true;
        }
        UpdatePowerPointSyncTimer();
    }

    /// <summary>
    /// The sync runs for a deck-associated timer on the presenting side, never on a client.
    /// </summary>
    private void UpdatePowerPointSyncTimer()
    {
        if (!_vm.IsConnectedAsClient && !string.IsNullOrWhiteSpace(_vm.PowerPointPath))
        {
            if (!_powerPointSyncTimer.IsEnabled)
                _powerPointSyncTimer.Start();
        }
        else
        {
            _powerPointSyncTimer.Stop();
        }
    }

    /// <summary>
    /// Reads the deck's sections and notes off the UI thread and merges what changed into the
    /// timer. A deck that is not open gives no sections and changes nothing; a snapshot taken
    /// before the association changed is dropped. A later change (not the deck's first snapshot)
    /// raises the change notice.
    /// </summary>
    private async Task SyncPowerPointTimerFromSourceAsync(bool initialLoad)
    {
        var path = _vm.PowerPointPath;
        if (_powerPointSyncInProgress || _vm.IsConnectedAsClient || string.IsNullOrWhiteSpace(path))
            return;

        _powerPointSyncInProgress = true;
        var associationVersion = _powerPointAssociationVersion;
        try
        {
            var snapshot = await Task.Run(() => new PowerPointSyncSnapshot(
                _pptService.TryLoadSectionsByPath(path),
                _pptService.TryExtractNotesData(path)));
            if (associationVersion != _powerPointAssociationVersion || _vm.IsConnectedAsClient || snapshot.Sections.Count == 0)
                return;

            var structureSignature = string.Join("\n", snapshot.Sections);
            var notesSignature = DescribeNotesSignature(snapshot.Notes);
            var structureChanged = structureSignature != _lastPowerPointStructureSignature;
            var notesChanged = notesSignature != _lastPowerPointNotesSignature;
            if (!structureChanged && !notesChanged)
                return;

            var isFirstSnapshot = _lastPowerPointStructureSignature.Length == 0;
            _lastPowerPointStructureSignature = structureSignature;
            _lastPowerPointNotesSignature = notesSignature;
            if (structureChanged)
                _vm.UpdateSectionSlideCounts(snapshot.Sections);
            if (notesChanged)
            {
                _vm.ApplyNotesData(
                    snapshot.Notes.SpeakerMap,
                    snapshot.Notes.CalloutMap,
                    snapshot.Notes.SlideMaximumSecondsMap,
                    snapshot.Notes.SlideAnimationStepCountsMap,
                    snapshot.Notes.SlideMaximumSecondsBySlideId);
                ShareDiagnostics.Write($"PPT notes synced. Path={path}; {DescribeNotesSlideMaximums(snapshot.Notes)}");
            }

            RefreshSharedPresentationState();
            TimerDisplay.InvalidateVisual();
            if (!initialLoad && !isFirstSnapshot)
                ShowPowerPointChangeNotification();
        }
        catch (Exception ex)
        {
            ShareDiagnostics.WriteException("PPT timer sync failed", ex);
        }
        finally
        {
            _powerPointSyncInProgress = false;
        }
    }

    private static string DescribeNotesSignature(PptNotesData notes)
    {
        static string Join<TValue>(IReadOnlyDictionary<int, TValue> map)
            => string.Join(",", map.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}={pair.Value}"));

        return string.Join("\n",
            Join(notes.SpeakerMap),
            Join(notes.CalloutMap),
            Join(notes.SlideMaximumSecondsMap),
            Join(notes.SlideAnimationStepCountsMap),
            Join(notes.SlideMaximumSecondsBySlideId));
    }

    private string CurrentPowerPointChangeSignature => _lastPowerPointStructureSignature + "\n\n" + _lastPowerPointNotesSignature;

    /// <summary>
    /// Not shown again for a state already acknowledged; while an app-made change is being
    /// absorbed, the notice is skipped and that state counts as acknowledged.
    /// </summary>
    private void ShowPowerPointChangeNotification()
    {
        var signature = CurrentPowerPointChangeSignature;
        if (signature == _acknowledgedPowerPointChangeSignature)
            return;

        if (DateTime.Now < _suppressAppInitiatedPowerPointChangeNotificationUntil
            && _pendingAppInitiatedPowerPointChangeNotificationsToSuppress > 0)
        {
            _pendingAppInitiatedPowerPointChangeNotificationsToSuppress--;
            _acknowledgedPowerPointChangeSignature = signature;
            return;
        }

        PowerPointChangeNotice.Visibility = Visibility.Visible;
    }

    private void BeginAppInitiatedPowerPointChangeNotificationSuppression()
    {
        _suppressAppInitiatedPowerPointChangeNotificationUntil = DateTime.Now + AppInitiatedPowerPointChangeNotificationSuppression;
        _pendingAppInitiatedPowerPointChangeNotificationsToSuppress = AppInitiatedPowerPointChangeNotificationsToSuppress;
    }

    private void AcknowledgePowerPointChangeNotification() => _acknowledgedPowerPointChangeSignature = CurrentPowerPointChangeSignature;

    private void HidePowerPointChangeNotification() => PowerPointChangeNotice.Visibility = Visibility.Collapsed;

    private void PowerPointChangeNotice_Click(object sender, RoutedEventArgs e)
    {
        AcknowledgePowerPointChangeNotification();
        HidePowerPointChangeNotification();
    }

    /// <summary>
    /// Opens the associated deck and starts its show (quietly; the result says whether it runs),
    /// and follows that show.
    /// </summary>
    private bool TryStartAssociatedPowerPointSlideShow()
    {
        var started = EnsureAssociatedPowerPointReadyForTimer(showMessages: false);
        if (!string.IsNullOrWhiteSpace(_vm.PowerPointPath))
        {
            _pptService.StartTracking(_vm.PowerPointPath);
            _pptTracking = true;
        }
        return started;
    }

    /// <summary>
    /// Steps the associated, running slide show one click; false when there is none, so the
    /// caller can move the timeline instead.
    /// </summary>
    private bool TryNavigateAssociatedPowerPointSlideShow(int direction)
    {
        if (!_vm.IsPptSlideShowActive || string.IsNullOrWhiteSpace(_vm.PowerPointPath))
            return false;

        _lastLocalPowerPointNavigationRequestAt = DateTime.Now;
        _lastLocalPowerPointNavigationDirection = direction < 0 ? -1 : 1;
        _lastLocalPowerPointNavigationSlide = _vm.CurrentSlideIndexInPresentation;
        _lastLocalPowerPointNavigationAnimationStep = _vm.CurrentAnimationStep;
        _pptService.TryNavigateSlideShowClick(_lastLocalPowerPointNavigationDirection, _vm.PowerPointPath);
        return true;
    }

    /// <summary>
    /// When the associated file is gone, a deck of the same file name open in PowerPoint becomes
    /// the association, and its show is started.
    /// </summary>
    private bool TryUseOpenPowerPointPresentationAssociation(string path)
    {
        var fileName = TryGetFileName(path);
        var match = _pptService.TryGetAllPresentationInfos()
            .FirstOrDefault(info => !string.IsNullOrWhiteSpace(info.FullPath)
                && string.Equals(Path.GetFileName(info.FullPath), fileName, StringComparison.OrdinalIgnoreCase));
        if (match?.FullPath == null)
            return false;

        _vm.PowerPointPath = match.FullPath;
        if (_currentDocumentSource?.Kind == DocumentSourceKind.PowerPointFile)
            SetCurrentDocumentSource(DocumentSource.PowerPointFile(match.FullPath));
        OnPowerPointAssociationChanged();
        return _pptService.TryStartSlideShowForPresentation(match.FullPath);
    }

    /// <summary>
    /// A section picked on the timeline takes the running slide show to that section's first
    /// slide (by id, else by its position among the sections' slides).
    /// </summary>
    private void OnSectionSelected(object? sender, int sectionIndex)
    {
        if (_vm.IsConnectedAsClient || !_vm.IsPptSlideShowActive || sectionIndex < 0 || sectionIndex >= _vm.Sections.Count)
            return;

        var firstSlideId = _vm.Sections[sectionIndex].PowerPointSectionFirstSlideId;
        if (firstSlideId > 0)
        {
            _pptService.TryGoToSlideById(firstSlideId, _vm.PowerPointPath);
            return;
        }

        var firstSlideIndex = 1 + _vm.Sections.Take(sectionIndex).Sum(section => Math.Max(0, section.Slides));
        _pptService.TryGoToSlide(firstSlideIndex, _vm.PowerPointPath);
    }

    /// <summary>
    /// Shows the overlay over the slide show while one runs and an overlay part is on, on the
    /// chosen screen (by default the first screen that is not the primary one).
    /// </summary>
    private void UpdatePresentationOverlay()
    {
        if (!(_showSpeakerOverlay || _showTimerOverlay) || !_vm.IsPptSlideShowActive)
        {
            _presentationOverlayWindow?.Hide();
            return;
        }

        // Read again each time the overlay comes up, so a projector attached since is found.
        if (_overlayScreens.Count == 0 || _presentationOverlayWindow?.IsVisible != true)
            _overlayScreens = GetDisplayScreens();
        var screen = _overlayScreens.FirstOrDefault(s => s.DeviceName == _selectedOverlayScreenDeviceName)
            ?? _overlayScreens.FirstOrDefault(s => !s.IsPrimary)
            ?? _overlayScreens.FirstOrDefault();
        if (screen == null)
            return;

        _presentationOverlayWindow ??= new PresentationOverlayWindow();
        _presentationOverlayWindow.MoveToPresentationBounds(screen.Bounds);
        if (!_presentationOverlayWindow.IsVisible)
            _presentationOverlayWindow.Show();
        _presentationOverlayWindow.UpdateOverlay(
            _showSpeakerOverlay,
            TryParseColor(_vm.CurrentSpeaker?.ColorHex),
            TryParseColor(_vm.NextSpeaker?.ColorHex),
            _showTimerOverlay,
            CalculateCurrentSectionProgress(_vm.CurrentSection),
            _vm.IsCurrentSectionOvertime,
            _vm.CurrentSlideElapsed.TotalSeconds,
            _vm.CurrentSlideMaximumSeconds,
            _overlaySize switch
            {
                OverlaySizeMedium => 1.5,
                OverlaySizeLarge => 2.0,
                _ => 1.0
            });
    }

    private static Color? TryParseColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return null;
        try
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
