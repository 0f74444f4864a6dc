/*
 * Passes each Stream Deck readiness check and action straight to the main window and adds no logic
 * of its own. The command service reaches these members only through the UI dispatcher, so every
 * call runs on the window's thread.
 */
namespace Timerinator.LocalApi;

internal sealed class MainWindowStreamDeckControlAdapter(MainWindow window) : IStreamDeckControlAdapter
{
	private readonly MainWindow window = window;

	public TimerinatorStatusDto GetStatus()
	{
		return window.GetStreamDeckStatus();
	}

	public bool CanToggleStartPause => window.CanStreamDeckToggleStartPause;

	public bool CanNavigateNext => window.CanStreamDeckNavigateNext;

	public bool CanNavigatePrevious => window.CanStreamDeckNavigatePrevious;

	public bool CanSendLiveSignal(LiveSignalKind signal) => window.CanStreamDeckSendLiveSignal(signal);

	public void ToggleStartPause() => window.ToggleStreamDeckStartPause();

	public void NextSlide() => window.StreamDeckNextSlide();

	public void PreviousSlide() => window.StreamDeckPreviousSlide();

	public void SendLiveSignal(LiveSignalKind signal) => window.SendStreamDeckLiveSignal(signal);

	/// <summary>
	/// The command service calls this last in a successful command, after the new status has been
	/// read and cached. Rejected commands never reach it.
	/// </summary>
	public void ReturnFocusToApplication() => window.ReturnFocusAfterStreamDeckCommand();
}
