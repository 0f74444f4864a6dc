/*
 * The three seams of the Stream Deck local API: the command service the web host calls, the
 * control adapter through which that service reads and drives the main window, and the dispatcher
 * that runs each such call on the UI thread.
 */
namespace Timerinator.LocalApi;

public interface IStreamDeckCommandService
{
	Task<TimerinatorStatusDto> GetStatusAsync(CancellationToken cancellationToken);

	Task<CommandResultDto> ToggleStartPauseAsync(CancellationToken cancellationToken);

	Task<CommandResultDto> NextSlideAsync(CancellationToken cancellationToken);

	Task<CommandResultDto> PreviousSlideAsync(CancellationToken cancellationToken);

	Task<CommandResultDto> SendLiveSignalAsync(LiveSignalKind signal, CancellationToken cancellationToken);
}

public interface IStreamDeckControlAdapter
{
	TimerinatorStatusDto GetStatus();

	bool CanToggleStartPause { get; }

	bool CanNavigateNext { get; }

	bool CanNavigatePrevious { get; }

	bool CanSendLiveSignal(LiveSignalKind signal);

	void ToggleStartPause();

	void NextSlide();

	void PreviousSlide();

	void SendLiveSignal(LiveSignalKind signal);

	void ReturnFocusToApplication();
}

public interface IStreamDeckUiDispatcher
{
	Task<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken);
}
