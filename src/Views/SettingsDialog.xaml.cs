/*
 * Shows the settings bound to the given view model, applies the theme first, focuses the haptic
 * checkbox on load, and closes with a true result.
 */
using System.Windows;
using Timerinator.Services;

namespace Timerinator.Views;

public partial class SettingsDialog : Window
{
    public SettingsDialog(SettingsDialogViewModel viewModel)
    {
        InitializeComponent();
        ThemeService.ApplyCurrentTheme();
        ThemeService.ApplyWindowTheme(this);
        DataContext = viewModel;
        Loaded += (_, _) => HapticFeedbackCheckBox.Focus();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
