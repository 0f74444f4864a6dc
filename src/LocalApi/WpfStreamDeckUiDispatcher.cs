/*
 * Runs a function on the WPF dispatcher thread and hands its result back as a task. If the caller
 * is already on that thread, the function runs inline.
 */
using System.Windows.Threading;

namespace Timerinator.LocalApi;

public sealed class WpfStreamDeckUiDispatcher(Dispatcher dispatcher) : IStreamDeckUiDispatcher
{
	private readonly Dispatcher dispatcher = dispatcher;

	public Task<T> InvokeAsync<T>(Func<T> action, CancellationToken cancellationToken)
	{
		ArgumentNullException.ThrowIfNull(action);
		if (cancellationToken.IsCancellationRequested)
		{
			return Task.FromCanceled<T>(cancellationToken);
		}

		// On the UI thread the action runs at once. From any other thread it is queued at
		// Background priority, which is below input and rendering, and the dispatcher task is
		// returned.
		return dispatcher.CheckAccess()
			? Task.FromResult(action())
			: dispatcher.InvokeAsync(action, DispatcherPriority.Background, cancellationToken).Task;
	}
}
