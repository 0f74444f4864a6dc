/*
 * Runs Stream Deck commands and status reads on the UI thread and keeps the latest status for a
 * short time. Each command checks readiness, runs, then reads and caches the new status, so a
 * status request soon after a button press needs no extra UI-thread trip. When the cache is stale,
 * concurrent requests share one refresh task, and a continuation clears that shared slot when the
 * task ends. One lock guards the cached status, its timestamp and the pending refresh.
 */
using System.Diagnostics;
using Timerinator.Services.Sync;

namespace Timerinator.LocalApi;

public sealed class StreamDeckCommandService(
	IStreamDeckControlAdapter control,
	IStreamDeckUiDispatcher dispatcher
) : IStreamDeckCommandService
{
	/// <summary>
	/// Example: a status cached at t=0 ms is returned until t=250 ms, and a request at 260 ms
	/// starts a new refresh.
	/// </summary>
	private static readonly TimeSpan StatusCacheLifetime = TimeSpan.FromMilliseconds(250);

	private readonly object _statusSync = new();
	private TimerinatorStatusDto? _cachedStatus;
	private long _cachedStatusTimestamp;
	private Task<TimerinatorStatusDto>? _statusRefreshTask;

	public Task<TimerinatorStatusDto> GetStatusAsync(CancellationToken cancellationToken)
	{
		if (cancellationToken.IsCancellationRequested)
		{
			return Task.FromCanceled<TimerinatorStatusDto>(cancellationToken);
		}

		Task<TimerinatorStatusDto> refreshTask;
		lock (_statusSync)
		{
			long now = Stopwatch.GetTimestamp();
			if (_cachedStatus is not null &&
				Stopwatch.GetElapsedTime(_cachedStatusTimestamp, now) <= StatusCacheLifetime)
			{
				return Task.FromResult(_cachedStatus);
			}

			// A refresh that is still running is joined rather than repeated. WaitAsync lets each
			// caller cancel its own wait without cancelling the shared refresh.
			if (_statusRefreshTask is { IsCompleted: false })
			{
				return _statusRefreshTask.WaitAsync(cancellationToken);
			}

			refreshTask = RefreshStatusAsync();
			_statusRefreshTask = refreshTask;
		}

		// The slot is cleared only if it still holds this task, so a newer refresh stored later is
		// not dropped.
		_ = refreshTask.ContinueWith(
			task =>
			{
				lock (_statusSync)
				{
					if (ReferenceEquals(_statusRefreshTask, task))
					{
						_statusRefreshTask = null;
					}
				}
			},
			CancellationToken.None,
			TaskContinuationOptions.ExecuteSynchronously,
			TaskScheduler.Default);

		return refreshTask.WaitAsync(cancellationToken);
	}

	public Task<CommandResultDto> ToggleStartPauseAsync(CancellationToken cancellationToken)
	{
		return ExecuteAsync(
			"start/pause",
			() => control.CanToggleStartPause,
			control.ToggleStartPause,
			cancellationToken);
	}

	public Task<CommandResultDto> NextSlideAsync(CancellationToken cancellationToken)
	{
		return ExecuteAsync(
			"next slide",
			() => control.CanNavigateNext,
			control.NextSlide,
			cancellationToken);
	}

	public Task<CommandResultDto> PreviousSlideAsync(CancellationToken cancellationToken)
	{
		return ExecuteAsync(
			"previous slide",
			() => control.CanNavigatePrevious,
			control.PreviousSlide,
			cancellationToken);
	}

	public Task<CommandResultDto> SendLiveSignalAsync(LiveSignalKind signal, CancellationToken cancellationToken)
	{
		return ExecuteAsync(
			$"live signal {signal}",
			() => control.CanSendLiveSignal(signal),
			() => control.SendLiveSignal(signal),
			cancellationToken);
	}

	/// <summary>
	/// A rejected command returns Success false with no status and leaves the cache untouched.
	/// </summary>
	private Task<CommandResultDto> ExecuteAsync(
		string commandName,
		Func<bool> canExecute,
		Action execute,
		CancellationToken cancellationToken)
	{
		return dispatcher.InvokeAsync(
			() =>
			{
				if (!canExecute())
				{
					ShareDiagnostics.Write($"Stream Deck command rejected: {commandName}.");
					return new CommandResultDto
					{
						Success = false,
						Message = "Timer is not ready."
					};
				}

				ShareDiagnostics.Write($"Stream Deck command started: {commandName}.");
				execute();
				// Status is read after execute, so it already shows the command's effect. Caching
				// it lets a following GetStatusAsync skip the UI round trip.
				TimerinatorStatusDto status = control.GetStatus();
				CacheStatus(status);
				control.ReturnFocusToApplication();
				ShareDiagnostics.Write($"Stream Deck command completed: {commandName}.");

				return new CommandResultDto
				{
					Success = true,
					Message = "OK",
					Status = status
				};
			},
			cancellationToken);
	}

	/// <summary>
	/// The dispatch uses CancellationToken.None because the refresh is shared. A single caller's
	/// cancellation only ends that caller's wait. The status is cached on the UI thread, in order
	/// with the commands' own caching, so an older read never replaces a newer one.
	/// </summary>
	private async Task<TimerinatorStatusDto> RefreshStatusAsync()
	{
		return await dispatcher
			.InvokeAsync(
				() =>
				{
					TimerinatorStatusDto current = control.GetStatus();
					CacheStatus(current);
					return current;
				},
				CancellationToken.None)
			.ConfigureAwait(false);
	}

	private void CacheStatus(TimerinatorStatusDto status)
	{
		lock (_statusSync)
		{
			_cachedStatus = status;
			_cachedStatusTimestamp = Stopwatch.GetTimestamp();
		}
	}
}
