/*
 * Names the four states a timer can be in.
 */
namespace Timerinator.ViewModels;

public enum TimerState
{
    NotStarted,
    Running,
    Paused,
    Stopped
}
