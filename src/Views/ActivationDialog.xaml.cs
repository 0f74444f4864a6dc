/*
 * Modal window that takes an activation code, redeems it through the activation service and closes
 * with a true dialog result once it is activated. A rejected code or a failed call keeps the
 * window open with an inline error. Inputs are locked while a redemption is pending, and a link
 * opens the service's support page.
 */
using System.Windows;
using Timerinator.Services;
using Timerinator.Services.Sync;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Timerinator.Views;

public partial class ActivationDialog : Window
{
    private readonly ActivationService _activationService;

    public ActivationDialog(ActivationService activationService)
    {
        InitializeComponent();
        _activationService = activationService;
        ThemeService.ApplyCurrentTheme();
        ThemeService.ApplyWindowTheme(this);
        // Focus is set on Loaded so the code box receives it once the window is shown.
        Loaded += (_, _) => ActivationCodeBox.Focus();
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimming first means spaces-only input counts as empty and is rejected without a server
        // call.
        var activationCode = ActivationCodeBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            ShowError("Enter an activation code.");
            ActivationCodeBox.Focus();
            return;
        }

        // Cancel is locked too, so the dialog can't close or resubmit mid-request.
        SetBusy(true);
        try
        {
            var result = await _activationService.RedeemAsync(activationCode);
            if (result.IsActivated)
            {
                // Setting DialogResult closes the window; the finally block still runs.
                DialogResult = true;
                return;
            }

            // A non-activated result keeps the dialog open with the service's message.
            ShowError(result.Message);
            ActivationCodeBox.Focus();
        }
        catch
        {
            // Any exception is reported as a connection failure, whatever its cause.
            ShowError("We couldn't activate sharing because the server did not respond. Check your connection and try again.");
            ActivationCodeBox.Focus();
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void GetActivationCode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the shell open the URL in the default browser.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_activationService.SupportUrl)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            ShowError("We couldn't open the support page.");
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void SetBusy(bool isBusy)
    {
        ActivationCodeBox.IsEnabled = !isBusy;
        ActivateButton.IsEnabled = !isBusy;
        CancelButton.IsEnabled = !isBusy;
        ActivateButton.Content = isBusy ? "Activating..." : "Activate sharing";
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
