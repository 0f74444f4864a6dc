/*
 * Shows progress for an update download; each SetProgress call replaces the constructor's status
 * text with a percentage line.
 */
using System.Windows;
using Timerinator.Services;

namespace Timerinator.Views;

public partial class UpdateProgressDialog : Window
{
    public UpdateProgressDialog(string statusText)
    {
        InitializeComponent();
        ThemeService.ApplyCurrentTheme();
        ThemeService.ApplyWindowTheme(this);
        StatusText.Text = statusText;
    }

    public void SetProgress(int progress)
    {
        // Out-of-range input is clamped to the bar's range: 130 shows as 100% and -5 as 0%.
        var normalizedProgress = Math.Clamp(progress, 0, 100);
        DownloadProgress.Value = normalizedProgress;
        StatusText.Text = $"Downloading update... {normalizedProgress}%";
    }
}
