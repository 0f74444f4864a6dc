/*
 * The live-signal names a button panel may send, read and written by name. Speak, Faster and
 * Slower are aliases that the signal mapper folds into RaiseHand, SpeedUp and SlowDown.
 */
namespace Timerinator.LocalApi;

public enum LiveSignalKind
{
    Pause,
    RaiseHand,
    Speak,
    SpeedUp,
    Faster,
    SlowDown,
    Slower,
    Break,
    StageHook
}
