/*
 * What a sharing host holds for its session: the presentation JSON it publishes, and the events
 * through which the share service's pushes (audience signals, slide navigation and slide sync
 * requests, break start requests, signal dismissals) reach the main window. SharingService calls
 * the Raise methods from its hub handlers, off the UI thread.
 */
namespace Timerinator.Services.Sync;

public sealed class SharedPresentationState
{
    public string? PresentationJson { get; set; }

    public event Action<ClientSignalMessage>? ClientSignalReceived;
    public event Action? SignalDismissed;
    public event Action<SlideNavigationMessage>? SlideNavigationReceived;
    public event Action<SlideSyncMessage>? SlideSyncReceived;
    public event Action<BreakStartRequestMessage>? BreakStartRequested;

    public void RaiseClientSignal(ClientSignalMessage message) => ClientSignalReceived?.Invoke(message);

    public void RaiseSignalDismissed() => SignalDismissed?.Invoke();

    public void RaiseSlideNavigation(SlideNavigationMessage message) => SlideNavigationReceived?.Invoke(message);

    public void RaiseSlideSync(SlideSyncMessage message) => SlideSyncReceived?.Invoke(message);

    public void RaiseBreakStartRequest(BreakStartRequestMessage message) => BreakStartRequested?.Invoke(message);
}
