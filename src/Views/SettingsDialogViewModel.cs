/*
 * A plain settings holder for SettingsDialog; its properties raise no change notifications.
 */
namespace Timerinator.Views;

public sealed class SettingsDialogViewModel
{
    public bool EnableHapticFeedback { get; set; }
    public bool HidePersonalMessagingAppsOnTimerStart { get; set; }
}
