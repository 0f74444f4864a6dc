/*
 * Lets one update flow run at a time: the startup check and any later check share one gate, and a
 * flow that finds the gate taken gives up at once instead of waiting.
 */
namespace Timerinator.Services;

public static class AppUpdateCoordinator
{
    private static readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// True when the caller now owns the gate and must call Leave exactly once.
    /// </summary>
    public static Task<bool> TryEnterAsync() => _gate.WaitAsync(0);

    public static void Leave() => _gate.Release();
}
