/*
 * Runs the window's two sharing roles: hosting a session through SharingService, and joining one
 * as a client through ConnectClientService. Hosting hooks the presentation-state and presence
 * events before starting, and unhooks them both on failure and on stop. The client role copies
 * each remote status into the view model and then drives the local PowerPoint slide show to the
 * same slide and animation step. Handlers raised by either service marshal onto the UI thread with
 * Dispatcher.Invoke. The same status updates feed a repeating chime keyed per slide and section,
 * haptic overtime alerts, and taskbar progress with a paused or overtime overlay.
 */
using System.IO;
using System.IO.Packaging;
using System.Media;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using Timerinator.Controls;
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;
using Timerinator.Views;

namespace Timerinator;

public partial class MainWindow
{
    /// <summary>
    /// Returns false and does nothing when a host service already exists, and true once the service
    /// has started. On failure it rethrows after undoing its setup, so the caller gets the
    /// exception and a later call can start from scratch.
    /// </summary>
    private async Task<bool> StartSharingAsync()
    {
        if (_sharingService is not null) return false;
        _sharingService = new SharingService();
        ShareDiagnostics.Write($"Main window created sharing service. ServiceBaseUrl={_sharingService.ServiceBaseUrl}");
        _sharingService.PresentationState.ClientSignalReceived += OnClientSignalReceived;
        _sharingService.PresentationState.SignalDismissed += OnSignalDismissed;
        _sharingService.PresentationState.SlideNavigationReceived += OnSlideNavigationReceived;
        _sharingService.PresentationState.SlideSyncReceived += OnSlideSyncReceived;
        _sharingService.PresentationState.BreakStartRequested += OnBreakStartRequested;
        _sharingService.SpeakerPresenceChanged += OnSpeakerPresenceChanged;
        // The presentation JSON is put into the shared state before StartAsync, so the state
        // already holds the current presentation when the connection begins.
        _sharingService.PresentationState.PresentationJson = GetCurrentPresentationJson();
        try
        {
            await _sharingService.StartAsync(_activationService.GetActivationRequest());
            ShareDiagnostics.Write($"Main window sharing active. HostCode={_sharingService.ShareCode}; ParticipantCode={_sharingService.ParticipantCode}; Relay={_sharingService.ServiceBaseUrl}");
            // The associated slide show is only tried after the service has started; a failed
            // start never reaches this line.
            TryStartAssociatedPowerPointSlideShow();
            _vm.IsSharing = true;
            _vm.IsTrustedSpeaker = false;
            UpdateSpeakerConnectionStatuses();
            UpdateSyncBadge();
            // Pushes the current timer status once the sharing flags and badges are set.
            BroadcastStatusIfSharing();
            return true;
        }
        catch (Exception ex)
        {
            ShareDiagnostics.WriteException("Main window failed to start sharing", ex);
            // Mirrors the subscriptions made above so the failed service keeps no references to
            // this window's handlers, and the null field lets the guard at the top pass on a
            // retry.
            _sharingService.PresentationState.ClientSignalReceived -= OnClientSignalReceived;
            _sharingService.PresentationState.SignalDismissed -= OnSignalDismissed;
            _sharingService.PresentationState.SlideNavigationReceived -= OnSlideNavigationReceived;
            _sharingService.PresentationState.SlideSyncReceived -= OnSlideSyncReceived;
            _sharingService.PresentationState.BreakStartRequested -= OnBreakStartRequested;
            _sharingService.SpeakerPresenceChanged -= OnSpeakerPresenceChanged;
            _sharingService = null;
            // The stored token is cleared only for a "not activated" failure; any other error,
            // such as a network fault, keeps it.
            if (IsActivationFailure(ex))
            {
                _activationService.ClearActivationToken();
            }
            throw;
        }
    }

    /// <summary>
    /// True only for a HubException or InvalidOperationException whose message contains "not
    /// activated", ignoring case. For example, a HubException reading "Session Not Activated"
    /// matches, while a TimeoutException with the same text does not.
    /// </summary>
    private static bool IsActivationFailure(Exception exception)
    {
        return exception is Microsoft.AspNetCore.SignalR.HubException or InvalidOperationException
            && exception.Message.Contains("not activated", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true at once when the stored activation validates. A validation that throws is
    /// treated like an invalid one, and the user is asked for the code. The result is true only
    /// when the dialog returns true; false or null both give false.
    /// </summary>
    private async Task<bool> EnsureSharingActivatedAsync()
    {
        try
        {
            var validation = await _activationService.ValidateStoredActivationAsync();
            if (validation.IsActivated) return true;
        }
        catch
        {
            // If we cannot verify activation, ask the user to enter the code again.
        }

        var dialog = new ActivationDialog(_activationService) { Owner = this };
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// The field is cleared before anything else, so a second call returns at the guard and code
    /// running during the awaited StopAsync already sees the window as not sharing. The UI is reset
    /// before the stop, and errors from StopAsync are ignored.
    /// </summary>
    private async Task StopSharingAsync()
    {
        if (_sharingService is null) return;
        var s = _sharingService;
        _sharingService = null;
        s.PresentationState.ClientSignalReceived -= OnClientSignalReceived;
        s.PresentationState.SignalDismissed -= OnSignalDismissed;
        s.PresentationState.SlideNavigationReceived -= OnSlideNavigationReceived;
        s.PresentationState.SlideSyncReceived -= OnSlideSyncReceived;
        s.PresentationState.BreakStartRequested -= OnBreakStartRequested;
        s.SpeakerPresenceChanged -= OnSpeakerPresenceChanged;
        _vm.IsSharing = false;
        _vm.IsTrustedSpeaker = false;
        _vm.ActiveClientSignal = null;
        _vm.SetSpeakerConnectionStatuses([]);
        UpdateSyncBadge();
        // Redraws the timer so visuals that depend on the sharing state drop at once.
        TimerDisplay.InvalidateVisual();
        try { await s.StopAsync(); } catch { }
    }

    /// <summary>
    /// Presence changes can arrive off the UI thread; Invoke runs the refresh synchronously on the
    /// dispatcher.
    /// </summary>
    private void OnSpeakerPresenceChanged(object? sender, EventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            UpdateSpeakerConnectionStatuses();
            UpdateSyncBadge();
        });
    }

    /// <summary>
    /// When not sharing, the null-conditional chain yields null and the empty fallback clears every
    /// status. Otherwise each speaker link becomes an Id-to-connected pair.
    /// </summary>
    private void UpdateSpeakerConnectionStatuses()
    {
        _vm.SetSpeakerConnectionStatuses(_sharingService?.SpeakerLinks
            .Select(static link => new KeyValuePair<string, bool>(link.Id, link.IsConnected))
            ?? []);
    }

    private async void StopSharing_Click(object sender, RoutedEventArgs e) => await StopSharingAsync();

    // ------------------------------------------------------------------ //
    // Connect client
    // ------------------------------------------------------------------ //
    private async void ConnectToHub(string address)
    {
        // Only one client connection at a time. The view model switches to client mode before the
        // connection attempt, and the handlers are attached before ConnectAsync so the first
        // messages reach them.
        if (_connectClient is not null) return;
        _vm.IsConnectedAsClient = true;
        _vm.IsTrustedSpeaker = false;
        _vm.MySpeakerName = "";
        _vm.MySpeakerId = "";
        HidePowerPointChangeNotification();
        UpdatePowerPointSyncTimer();
        UpdateSyncBadge();
        var client = new ConnectClientService();
        _connectClient = client;
        client.StatusReceived += OnRemoteStatusReceived;
        client.PresentationReceived += OnRemotePresentationReceived;
        client.Disconnected += OnRemoteDisconnected;
        client.SignalDismissed += OnRemoteSignalDismissed;
        client.ClientSignalReceived += OnRemoteClientSignalReceived;
        // The connection runs on a thread-pool thread; the handlers above bring results back to
        // the UI thread. Once joined, the trusted-speaker identity the session granted is copied
        // into the view model; a failed join leaves client mode and says why.
        try
        {
            await Task.Run(() => client.ConnectAsync(address));
        }
        catch (Exception ex)
        {
            // A refused join has usually dropped the connection already, and OnRemoteDisconnected
            // has then marked the session ended; either way client mode is left.
            if (_connectClient == client)
            {
                DisconnectFromHub();
            }
            else if (_connectClient is null)
            {
                _vm.IsConnectedAsClient = false;
                _vm.ClearSharedSessionEnded();
                UpdateSyncBadge();
            }
            ThemedConfirmationDialog.ShowMessage(this, "Connect to session", ex.Message, "OK");
            return;
        }

        if (_connectClient != client)
            return;
        _vm.IsTrustedSpeaker = client.IsTrustedSpeaker;
        if (client.IsTrustedSpeaker && !string.IsNullOrWhiteSpace(client.TrustedSpeakerName))
            _vm.MySpeakerName = client.TrustedSpeakerName;
    }

    private void DisconnectFromHub()
    {
        // The chime stops first so no alert from the left session keeps repeating. Handlers are
        // detached before the disconnect so late events are not handled.
        if (_connectClient is null) return;
        StopCurrentSpeakerTimeChime();
        _connectClient.StatusReceived -= OnRemoteStatusReceived;
        _connectClient.PresentationReceived -= OnRemotePresentationReceived;
        _connectClient.Disconnected -= OnRemoteDisconnected;
        _connectClient.SignalDismissed -= OnRemoteSignalDismissed;
        _connectClient.ClientSignalReceived -= OnRemoteClientSignalReceived;
        _connectClient.DisconnectFireAndForget();
        _connectClient = null;
        _vm.IsConnectedAsClient = false;
        _vm.IsTrustedSpeaker = false;
        // Leaving by choice clears the ended flag, whereas a drop from the remote side marks it
        // (see OnRemoteDisconnected).
        _vm.ClearSharedSessionEnded();
        _vm.MySpeakerName = "";
        _vm.MySpeakerId = "";
        ResetClientSignalButtons();
        UpdateSyncBadge();
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e) => DisconnectFromHub();

    private void OnRemoteStatusReceived(object? sender, PresentationStatusMessage msg)
    {
        Dispatcher.Invoke(() =>
        {
            HidePowerPointChangeNotification();
            // Slide index, slide id and step are captured before ApplyRemoteStatus overwrites
            // them, so the code below can tell what changed.
            var previousSlideIndex = _vm.CurrentSlideIndexInPresentation;
            var previousSlideId = _vm.CurrentSlideId;
            var previousStep = _vm.CurrentAnimationStep;
            // ApplyRemoteStatus copies the host's slide-show flag, so the flag from before it tells
            // whether the local show still has to be started.
            var wasPptSlideShowActive = _vm.IsPptSlideShowActive;
            _vm.ApplyRemoteStatus(msg);
            LogRemoteStatus(msg, previousSlideIndex, previousSlideId, previousStep);
            TimerDisplay.InvalidateVisual();
            UpdateCurrentSpeakerTimeChime();
            UpdateTimerElapsedFeedback();
            UpdateTaskbarProgress();
            // The remote slide show is running on a real slide of a named file. The local show is
            // started by file name if needed, and then navigated.
            if (msg.IsPptSlideShowActive && msg.CurrentSlideIndexInPresentation > 0 && !string.IsNullOrWhiteSpace(msg.PowerPointFileName))
            {
                if (!wasPptSlideShowActive)
                    _pptService.TryStartSlideShowByFileName(msg.PowerPointFileName);
                // && binds tighter than ||, so this reads (id > 0 and id changed) or (id is 0 and
                // index changed). Example: id 0 with index 4 then 5 calls TryGoToSlide(5); id 257
                // unchanged with step 1 then 2 falls through to TryAdvanceAnimationStep(1, 2).
                if (_vm.CurrentSlideId > 0 && _vm.CurrentSlideId != previousSlideId ||
                    _vm.CurrentSlideId == 0 && _vm.CurrentSlideIndexInPresentation != previousSlideIndex)
                {
                    if (_vm.CurrentSlideId > 0)
                    {
                        _pptService.TryGoToSlideByIdAtStep(
                            _vm.CurrentSlideId,
                            _vm.CurrentAnimationStep,
                            msg.PowerPointFileName);
                    }
                    else
                    {
                        _pptService.TryGoToSlide(_vm.CurrentSlideIndexInPresentation, msg.PowerPointFileName);
                    }
                }
                else if (_vm.CurrentAnimationStep != previousStep)
                {
                    _pptService.TryAdvanceAnimationStep(previousStep, _vm.CurrentAnimationStep, msg.PowerPointFileName);
                }
            }
            else if (_vm.CurrentSlideIndexInPresentation != previousSlideIndex &&
                     _vm.CurrentSlideIndexInPresentation > 0 &&
                     IsSamePresentation(msg.PowerPointFileName))
            {
                if (_vm.CurrentSlideId > 0)
                {
                    _pptService.TryGoToSlideByIdAtStep(
                        _vm.CurrentSlideId,
                        _vm.CurrentAnimationStep,
                        msg.PowerPointFileName);
                }
                else
                {
                    _pptService.TryGoToSlide(_vm.CurrentSlideIndexInPresentation, msg.PowerPointFileName);
                }
            }
        });
    }

    private void UpdateCurrentSpeakerTimeChime()
    {
        // The key sequence is materialized once, so the set, the stale pruning and the due check
        // all see the same keys.
        var activeAlertKeys = GetCurrentSpeakerTimeAlertKeys().ToArray();
        // With no active alert, the repeat timer stops and the play history is cleared, so the
        // next alert plays at once.
        if (activeAlertKeys.Length == 0)
        {
            StopCurrentSpeakerTimeChime();
            return;
        }

        var activeAlertKeySet = new HashSet<string>(activeAlertKeys, StringComparer.Ordinal);
        // Keys that are no longer active are dropped. An alert that ends and later returns then
        // counts as new and chimes right away, instead of waiting out the repeat interval.
        foreach (var staleKey in _currentSpeakerTimeChimeLastPlayedUtc.Keys
                     .Where(key => !activeAlertKeySet.Contains(key))
                     .ToList())
        {
            _currentSpeakerTimeChimeLastPlayedUtc.Remove(staleKey);
        }

        var now = DateTime.UtcNow;
        // A key is due if it has never played, or if at least
        // CurrentSpeakerTimeChimeRepeatInterval has passed since it last played.
        var alertKeysToPlay = activeAlertKeys
            .Where(key => !_currentSpeakerTimeChimeLastPlayedUtc.TryGetValue(key, out var lastPlayedUtc) ||
                          now - lastPlayedUtc >= CurrentSpeakerTimeChimeRepeatInterval)
            .ToList();

        if (alertKeysToPlay.Count > 0)
        {
            // A single chime is played however many keys are due, and every due key is stamped
            // with the same time.
            PlayCurrentSpeakerTimeChime();
            foreach (var alertKey in alertKeysToPlay)
            {
                _currentSpeakerTimeChimeLastPlayedUtc[alertKey] = now;
            }
        }

        // The timer keeps running while any alert is active.
        if (!_currentSpeakerTimeChimeTimer.IsEnabled)
        {
            _currentSpeakerTimeChimeTimer.Start();
        }
    }

    /// <summary>
    /// The slide key uses the slide id when positive, or else the index clamped at 0. For example,
    /// id 0 with index 7 gives "slide:7", and id 256 gives "slide:256". The section index is
    /// clamped as well, so -1 gives "section:0".
    /// </summary>
    private IEnumerable<string> GetCurrentSpeakerTimeAlertKeys()
    {
        if (_vm.ShouldPlayCurrentSpeakerSlideTimeAlert)
        {
            var slideKey = _vm.CurrentSlideId > 0
                ? _vm.CurrentSlideId
                : Math.Max(0, _vm.CurrentSlideIndexInPresentation);
            yield return $"slide:{slideKey}";
        }

        if (_vm.ShouldPlayCurrentSpeakerSectionTimeAlert)
        {
            yield return $"section:{Math.Max(0, _vm.CurrentSectionIndex)}";
        }
    }

    private void UpdateTimerElapsedFeedback()
    {
        // Both overtime flags are sent only while the timer is running, not on a break, the
        // session has not ended, and this user is in active control. Otherwise the haptic service
        // is told that neither is overtime.
        var timerIsActive = _vm.State == TimerState.Running && !_vm.IsOnBreak && !_vm.IsSharedSessionEnded && _vm.IsCurrentUserInActiveControl;
        _hapticFeedback.UpdateTimerElapsedAlerts(
            timerIsActive && _vm.IsCurrentSlideOvertime,
            timerIsActive && _vm.IsCurrentSectionOvertime,
            _vm.CurrentSlideId,
            _vm.CurrentSlideIndexInPresentation,
            _vm.CurrentSectionIndex);
    }

    private void UpdateTaskbarProgress()
    {
        // The taskbar info object is created on first use and reused afterwards.
        TaskbarItemInfo ??= new TaskbarItemInfo();

        var (state, value, overlay) = GetTaskbarProgress(_vm.State, _vm.IsDelayedStartActive, _vm.IsCurrentSectionOvertime, _vm.CurrentSection);
        TaskbarItemInfo.ProgressState = state;
        TaskbarItemInfo.ProgressValue = value;
        TaskbarItemInfo.Overlay = GetTaskbarOverlay(overlay);
    }

    /// <summary>
    /// The checks run in priority order: delayed start shows an empty normal bar; any state other
    /// than Running or Paused hides the bar; section overtime shows a full error bar with the
    /// overtime overlay. Then a missing or zero-length section hides the bar, Paused shows paused
    /// progress with its overlay, and Running shows normal progress. Example: Running with 10
    /// minutes allocated and 2.5 elapsed gives (Normal, 0.25, None).
    /// </summary>
    internal static (TaskbarItemProgressState State, double Value, TaskbarProgressOverlayKind Overlay) GetTaskbarProgress(
        TimerState timerState,
        bool isDelayedStartActive,
        bool isCurrentSectionOvertime,
        PresentationSection? currentSection)
    {
        if (isDelayedStartActive)
        {
            return (TaskbarItemProgressState.Normal, 0, TaskbarProgressOverlayKind.None);
        }

        if (timerState is not (TimerState.Running or TimerState.Paused))
        {
            return (TaskbarItemProgressState.None, 0, TaskbarProgressOverlayKind.None);
        }

        if (isCurrentSectionOvertime)
        {
            return (TaskbarItemProgressState.Error, 1, TaskbarProgressOverlayKind.Overtime);
        }

        // Computing progress before the null check is harmless, because the method returns 0 for a
        // null section.
        var progress = CalculateCurrentSectionProgress(currentSection);

        if (currentSection is null || currentSection.AllocatedDuration <= TimeSpan.Zero)
        {
            return (TaskbarItemProgressState.None, 0, TaskbarProgressOverlayKind.None);
        }

        return timerState == TimerState.Paused
            ? (TaskbarItemProgressState.Paused, progress, TaskbarProgressOverlayKind.Paused)
            : (TaskbarItemProgressState.Normal, progress, TaskbarProgressOverlayKind.None);
    }

    /// <summary>
    /// Elapsed divided by allocated time, clamped to 0..1. For example, 90 s elapsed of 60 s gives
    /// 1.5, reported as 1; a null section or a non-positive allocation gives 0.
    /// </summary>
    internal static double CalculateCurrentSectionProgress(PresentationSection? currentSection)
    {
        if (currentSection is null)
        {
            return 0;
        }

        var allocatedDuration = currentSection.AllocatedDuration;
        var elapsedDuration = currentSection.Elapsed;

        if (allocatedDuration <= TimeSpan.Zero)
        {
            return 0;
        }

        return ClampProgress(elapsedDuration.TotalMilliseconds / allocatedDuration.TotalMilliseconds);
    }

    internal static double ClampProgress(double value)
    {
        // NaN and infinities map to 0, so the taskbar never gets a value outside 0..1.
        if (double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0;
        }

        return Math.Clamp(value, 0, 1);
    }

    /// <summary>
    /// Lists the view-model properties whose change can alter the taskbar result. TotalElapsed is
    /// included so the bar also follows elapsed time, not only state and section changes.
    /// </summary>
    private static bool ShouldUpdateTaskbarProgress(string? propertyName)
    {
        return propertyName is nameof(MainViewModel.State)
            or nameof(MainViewModel.IsDelayedStartActive)
            or nameof(MainViewModel.CurrentSection)
            or nameof(MainViewModel.CurrentSectionIndex)
            or nameof(MainViewModel.IsCurrentSectionOvertime)
            or nameof(MainViewModel.TotalElapsed);
    }

    private static ImageSource? GetTaskbarOverlay(TaskbarProgressOverlayKind overlay)
    {
        // The overlay images are shared static instances read through .Value; the None kind clears
        // the overlay.
        return overlay switch
        {
            TaskbarProgressOverlayKind.Paused => PausedTaskbarOverlay.Value,
            TaskbarProgressOverlayKind.Overtime => OvertimeTaskbarOverlay.Value,
            _ => null
        };
    }

    /// <summary>
    /// Builds a 16 by 16 pause badge: an amber circle with two dark rounded bars. Frozen brushes
    /// and drawings are unmodifiable in WPF, which lets one static instance be shared.
    /// </summary>
    private static ImageSource CreatePausedTaskbarOverlay()
    {
        var amber = CreateFrozenBrush(Color.FromRgb(255, 193, 7));
        var dark = CreateFrozenBrush(Color.FromRgb(31, 31, 31));
        var drawing = new DrawingGroup();
        // The transparent full-size square fixes the drawing bounds at 16 by 16, so the circle
        // stays centred instead of being cropped to its own bounds.
        drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
        drawing.Children.Add(new GeometryDrawing(amber, null, new EllipseGeometry(new Point(8, 8), 7.25, 7.25)));
        drawing.Children.Add(new GeometryDrawing(dark, null, new RectangleGeometry(new Rect(5.25, 4.25, 2, 7.5), 0.35, 0.35)));
        drawing.Children.Add(new GeometryDrawing(dark, null, new RectangleGeometry(new Rect(8.75, 4.25, 2, 7.5), 0.35, 0.35)));
        drawing.Freeze();

        var overlay = new DrawingImage(drawing);
        overlay.Freeze();
        return overlay;
    }

    /// <summary>
    /// Builds the overtime badge on the same 16 by 16 frame: a red circle holding a white bar above
    /// a white dot.
    /// </summary>
    private static ImageSource CreateOvertimeTaskbarOverlay()
    {
        var red = CreateFrozenBrush(Color.FromRgb(209, 52, 56));
        var white = CreateFrozenBrush(Colors.White);
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
        drawing.Children.Add(new GeometryDrawing(red, null, new EllipseGeometry(new Point(8, 8), 7.25, 7.25)));
        drawing.Children.Add(new GeometryDrawing(white, null, new RectangleGeometry(new Rect(7.1, 3.6, 1.8, 7), 0.35, 0.35)));
        drawing.Children.Add(new GeometryDrawing(white, null, new EllipseGeometry(new Point(8, 12.35), 1.1, 1.1)));
        drawing.Freeze();

        var overlay = new DrawingImage(drawing);
        overlay.Freeze();
        return overlay;
    }

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private void StopCurrentSpeakerTimeChime()
    {
        if (_currentSpeakerTimeChimeTimer.IsEnabled)
        {
            _currentSpeakerTimeChimeTimer.Stop();
        }

        _currentSpeakerTimeChimeLastPlayedUtc.Clear();
    }

    /// <summary>
    /// The player is null when the chime asset is missing or failed to load, and the
    /// null-conditional then skips playback.
    /// </summary>
    private static void PlayCurrentSpeakerTimeChime()
    {
        try
        {
            CurrentSpeakerTimeChimePlayer.Value?.Play();
        }
        catch (InvalidOperationException)
        {
            // Ignore local audio-device errors; timing alerts should not affect timer control.
        }
        catch (IOException)
        {
            // Ignore missing or locked audio resources; timing alerts should not affect timer control.
        }
    }

    /// <summary>
    /// Fire-and-forget by design of async void. Every exception is caught here, because one
    /// escaping an async void method would go to the dispatcher unhandled.
    /// </summary>
    private static async void SendPresenterPlusHapticFeedback(int burstCount)
    {
        try
        {
            await MicrosoftPresenterPlusHaptics.TrySendShortBurstsAsync(burstCount);
        }
        catch
        {
            // Haptics are advisory; never let device failures affect timing.
        }
    }

    /// <summary>
    /// Returns null when the asset file is absent or cannot be loaded. Load reads the file up
    /// front, so a bad file is found here rather than on the first chime.
    /// </summary>
    private static SoundPlayer? CreateCurrentSpeakerTimeChimePlayer()
    {
        var chimePath = Path.Combine(AppContext.BaseDirectory, CurrentSpeakerTimeChimeAssetPath);

        if (!File.Exists(chimePath))
        {
            return null;
        }

        try
        {
            var player = new SoundPlayer(chimePath);
            player.Load();
            return player;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    private void OnRemoteDisconnected(object? sender, EventArgs e)
    {
        // Stops the chime, then detaches from the client only if the field is still set; a user
        // disconnect may already have cleared it.
        Dispatcher.Invoke(() =>
        {
            StopCurrentSpeakerTimeChime();
            if (_connectClient is not null)
            {
                _connectClient.StatusReceived -= OnRemoteStatusReceived;
                _connectClient.PresentationReceived -= OnRemotePresentationReceived;
                _connectClient.Disconnected -= OnRemoteDisconnected;
                _connectClient.SignalDismissed -= OnRemoteSignalDismissed;
                _connectClient.ClientSignalReceived -= OnRemoteClientSignalReceived;
                _connectClient.DisconnectAsync();
                _connectClient = null;
            }
            // Unlike a user disconnect, a drop from the remote side marks the shared session as
            // ended, which also removes it from the active-timer check in
            // UpdateTimerElapsedFeedback.
            _vm.MarkSharedSessionEnded();
            ResetClientSignalButtons();
            UpdateSyncBadge();
            TimerDisplay.InvalidateVisual();
        });
    }

    private void OnRemotePresentationReceived(object? sender, string json)
    {
        Dispatcher.Invoke(() =>
        {
            try
            {
                HidePowerPointChangeNotification();
                // If parsing throws, LoadPresentation is never reached and the catch ignores the
                // error, so the presentation already loaded stays in place.
                var presentation = PresentationFileService.LoadFromJson(json);
                _vm.LoadPresentation(presentation);
                // A presentation received from the host has no local document source, so any
                // earlier one is cleared.
                SetCurrentDocumentSource(null);
                SetTimerLoaded(true);
                HidePowerPointChangeNotification();
                UpdateTitleBar();
                TimerDisplay.InvalidateVisual();
            }
            catch { }
        });
    }
}
