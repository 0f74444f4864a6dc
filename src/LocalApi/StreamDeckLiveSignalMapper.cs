/*
 * Converts between the signal names a button panel sends and the client signal types the sync
 * layer uses. Several panel names are aliases for one client type, so mapping to the client type
 * and back yields the canonical name, not the one sent.
 */
using Timerinator.Services.Sync;

namespace Timerinator.LocalApi;

public static class StreamDeckLiveSignalMapper
{
    /// <summary>
    /// Matching is case-sensitive, so "pause" fails. IsDefined rejects strings that Enum.TryParse
    /// still accepts, such as a numeric string like "42" that names no member. A null value makes
    /// TryParse return false.
    /// </summary>
    public static bool TryParse(string? value, out LiveSignalKind signal)
    {
        return Enum.TryParse(value, ignoreCase: false, out signal) &&
               Enum.IsDefined(signal);
    }

    /// <summary>
    /// Pairs of names collapse here: Speak and RaiseHand both become RaiseHand, Faster joins
    /// SpeedUp, and Slower joins SlowDown. Any other undefined value throws.
    /// </summary>
    public static ClientSignalType ToClientSignalType(LiveSignalKind signal)
    {
        return signal switch
        {
            LiveSignalKind.Pause => ClientSignalType.RequestPause,
            LiveSignalKind.RaiseHand => ClientSignalType.RaiseHand,
            LiveSignalKind.Speak => ClientSignalType.RaiseHand,
            LiveSignalKind.SpeedUp => ClientSignalType.RequestSpeedUp,
            LiveSignalKind.Faster => ClientSignalType.RequestSpeedUp,
            LiveSignalKind.SlowDown => ClientSignalType.RequestSlowDown,
            LiveSignalKind.Slower => ClientSignalType.RequestSlowDown,
            LiveSignalKind.Break => ClientSignalType.RequestBreak,
            LiveSignalKind.StageHook => ClientSignalType.StageHook,
            _ => throw new ArgumentOutOfRangeException(nameof(signal), signal, null)
        };
    }

    /// <summary>
    /// Returns only the primary names. For example, Faster maps to RequestSpeedUp, which maps back
    /// to SpeedUp.
    /// </summary>
    public static LiveSignalKind ToLiveSignalKind(ClientSignalType signalType)
    {
        return signalType switch
        {
            ClientSignalType.RequestPause => LiveSignalKind.Pause,
            ClientSignalType.RaiseHand => LiveSignalKind.RaiseHand,
            ClientSignalType.RequestSpeedUp => LiveSignalKind.SpeedUp,
            ClientSignalType.RequestSlowDown => LiveSignalKind.SlowDown,
            ClientSignalType.RequestBreak => LiveSignalKind.Break,
            ClientSignalType.StageHook => LiveSignalKind.StageHook,
            _ => throw new ArgumentOutOfRangeException(nameof(signalType), signalType, null)
        };
    }
}
