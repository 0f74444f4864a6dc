/*
 * Turns live signals and timer expiries into vibration bursts through a delegate that the caller
 * supplies. Timer expiries are deduplicated by key, so each slide or section expiry vibrates once
 * while it stays elapsed.
 */
using Timerinator.Services.Sync;

namespace Timerinator.Services;

internal sealed class HapticFeedbackCoordinator
{
    public const int LiveSignalBurstCount = 2;
    public const int TimerElapsedBurstCount = 4;

    private readonly Action<int> _sendBursts;
    /// <summary>
    /// Keys of elapsed timers already alerted, such as "slide:7"; each is kept only while that
    /// timer stays elapsed.
    /// </summary>
    private readonly HashSet<string> _sentTimerElapsedAlertKeys;

    public HapticFeedbackCoordinator(Action<int> sendBursts)
    {
        _sendBursts = sendBursts;
        _sentTimerElapsedAlertKeys = new HashSet<string>(StringComparer.Ordinal);
    }

    public bool IsEnabled { get; set; }

    public void NotifyLiveSignalReceived(ClientSignalMessage signal, bool isSignalFromCurrentUser)
    {
        ArgumentNullException.ThrowIfNull(signal);

        if (!IsEnabled || !signal.IsActive || isSignalFromCurrentUser)
            return;

        Send(LiveSignalBurstCount);
    }

    public void UpdateTimerElapsedAlerts(
        bool isSlideTimerElapsed,
        bool isSectionTimerElapsed,
        int currentSlideId,
        int currentSlideIndex,
        int currentSectionIndex)
    {
        var activeAlertKeySet = new HashSet<string>(
            GetTimerElapsedAlertKeys(
                isSlideTimerElapsed,
                isSectionTimerElapsed,
                currentSlideId,
                currentSlideIndex,
                currentSectionIndex),
            StringComparer.Ordinal);

        // Pruning runs even when disabled, so a timer that resets and later expires again alerts
        // anew.
        _sentTimerElapsedAlertKeys.RemoveWhere(key => !activeAlertKeySet.Contains(key));

        if (!IsEnabled)
            return;

        var newAlertKeys = activeAlertKeySet
            .Where(key => !_sentTimerElapsedAlertKeys.Contains(key))
            .ToArray();
        if (newAlertKeys.Length == 0)
            return;

        foreach (var alertKey in newAlertKeys)
        {
            _sentTimerElapsedAlertKeys.Add(alertKey);
        }

        // One send covers every new key: a slide and a section expiring in the same update give
        // four bursts, not eight.
        Send(TimerElapsedBurstCount);
    }

    private static IEnumerable<string> GetTimerElapsedAlertKeys(
        bool isSlideTimerElapsed,
        bool isSectionTimerElapsed,
        int currentSlideId,
        int currentSlideIndex,
        int currentSectionIndex)
    {
        if (isSlideTimerElapsed)
        {
            // Prefers a positive slide ID and otherwise falls back to the index clamped at zero;
            // for example, ID 0 and index 3 give "slide:3".
            var slideAlertId = currentSlideId > 0
                ? currentSlideId
                : Math.Max(0, currentSlideIndex);
            yield return $"slide:{slideAlertId}";
        }

        if (isSectionTimerElapsed)
        {
            yield return $"section:{Math.Max(0, currentSectionIndex)}";
        }
    }

    private void Send(int burstCount)
    {
        try
        {
            // Keys are recorded before this call, so a burst that throws is not retried for the
            // same expiry.
            _sendBursts(burstCount);
        }
        catch
        {
            // Haptic feedback should never interrupt sync processing or presentation navigation.
        }
    }
}
