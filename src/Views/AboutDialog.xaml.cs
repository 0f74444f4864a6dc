using System;
using System.Windows;
using Timerinator.Services;

namespace Timerinator.Views;

/// <summary>
/// About dialog that displays application information, version, and legal links.
/// </summary>
public partial class AboutDialog : Window
{
    // Legal links
    private const string PrivacyUrl = "https://product.example/privacy";
    private const string TermsUrl = "https://product.example/terms";
    private const string LicenseUrl = "https://product.example/license";

    public AboutDialog()
    {
        InitializeComponent();
        ThemeService.ApplyCurrentTheme();
        ThemeService.ApplyWindowTheme(this);

        // Populate dynamic fields
        VersionText.Text = "Version " + AppUpdateService.DisplayVersion;
        // The year is read from the local clock each time the dialog is built.
        CopyrightText.Text = $"© {DateTime.Now.Year} Miderel Quarevia. All rights reserved.";

        // Focus the close button when dialog loads (keyboard navigation)
        Loaded += (_, _) => CloseButton.Focus();
    }

    // ── Legal link handlers ──

    private void PrivacyButton_Click(object sender, RoutedEventArgs e)
        => OpenLink(PrivacyUrl);

    private void TermsButton_Click(object sender, RoutedEventArgs e)
        => OpenLink(TermsUrl);

    private void LicenseButton_Click(object sender, RoutedEventArgs e)
        => OpenLink(LicenseUrl);

    // ── Close ──

    private void CloseButton_Click(object sender, RoutedEventArgs e)
        => DialogResult = true;

    // ── Helper ──

    private void OpenLink(string url)
    {
        try
        {
            // UseShellExecute must be true so the URL opens in the default browser, because .NET
            // does not start a URL as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            // Any launch exception is caught and shown as a message owned by this dialog.
            ThemedConfirmationDialog.ShowMessage(this, "About Timerinator", "We couldn't open the link.", "OK");
        }
    }
}
