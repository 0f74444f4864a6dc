/*
 * Names the signals a client can send, such as pause or pacing requests.
 */
namespace Timerinator.Services.Sync;

public enum ClientSignalType
{
    RaiseHand,
    RequestPause,
    RequestSpeedUp,
    RequestSlowDown,
    RequestBreak,
    StageHook
}
