/*
 * Stand-in for the Microsoft Presenter+ clicker's vibration motor, a device that can't be had
 * here. It keeps the call that the main window makes when a live signal arrives or a timer runs
 * out, and reports whether bursts were sent: with no device attached, it sends none.
 */
namespace Timerinator.Services;

public static class MicrosoftPresenterPlusHaptics
{
    /// <summary>
    /// False when no Presenter+ is connected, which is always the case for this stand-in.
    /// </summary>
    public static Task<bool> TrySendShortBurstsAsync(int burstCount) => Task.FromResult(false);
}
