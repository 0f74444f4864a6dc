/*
 * Builds a themed modal window with a message and one or two buttons. The constructor fills in the
 * text and sets each button's automation name to its caption, so screen readers announce the same
 * words. The primary button sets the result to true and the secondary one to false. Closing the
 * window any other way leaves the result null.
 */
using System.Windows;
using System.Windows.Automation;
using Timerinator.Services;

namespace Timerinator.Views;

public partial class ThemedConfirmationDialog : Window
{
    public ThemedConfirmationDialog(
        string title,
        string message,
        string primaryButtonText,
        string? secondaryButtonText)
    {
        InitializeComponent();
        ThemeService.ApplyCurrentTheme();
        ThemeService.ApplyWindowTheme(this);

        Title = title;
        MessageText.Text = message;
        PrimaryButton.Content = primaryButtonText;
        PrimaryButton.SetValue(AutomationProperties.NameProperty, primaryButtonText);

        // Passing null or whitespace hides the second button, leaving a single-choice message box.
        if (string.IsNullOrWhiteSpace(secondaryButtonText))
        {
            SecondaryButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            SecondaryButton.Content = secondaryButtonText;
            SecondaryButton.SetValue(AutomationProperties.NameProperty, secondaryButtonText);
        }

        Loaded += (_, _) => PrimaryButton.Focus();
    }

    public static bool Show(
        Window owner,
        string title,
        string message,
        string primaryButtonText,
        string? secondaryButtonText)
    {
        // ShowDialog returns bool?; comparing it with true treats both the secondary button and a
        // plain close as no.
        return new ThemedConfirmationDialog(title, message, primaryButtonText, secondaryButtonText)
        {
            Owner = owner
        }.ShowDialog() == true;
    }

    public static void ShowMessage(
        Window owner,
        string title,
        string message,
        string buttonText)
    {
        // The result is discarded because a message offers only one choice.
        _ = new ThemedConfirmationDialog(title, message, buttonText, null)
        {
            Owner = owner
        }.ShowDialog();
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
