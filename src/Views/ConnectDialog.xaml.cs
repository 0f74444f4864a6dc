/*
 * The share dialog in its two modes. Hosting: it asks the window to start or stop sharing and to
 * turn remote start on or off for the chosen main presenter, and shows the participant code, the
 * participant link and each speaker's link with its presence once the window hands them back.
 * Joining: it takes a session code or link (offered from, and saved to, RecentConnectionService)
 * and the speaker's name, and returns them with a true result.
 */
using System.Windows;
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.Services.Sync;

namespace Timerinator.Views;

public partial class ConnectDialog : Window
{
    private bool _settingRemoteStart;

    public event EventHandler? ShareRequested;
    /// <summary>
    /// Carries the id of the speaker chosen as main presenter, or an empty string when the
    /// presentation has no speakers.
    /// </summary>
    public event EventHandler<string>? RemoteStartEnableRequested;
    public event EventHandler? RemoteStartDisableRequested;
    public event EventHandler? StopSharingRequested;

    public string SpeakerName { get; private set; } = "";
    public string? RemoteAddress { get; private set; }

    public ConnectDialog(bool isHosting, IReadOnlyList<Speaker>? presentationSpeakers)
    {
        InitializeComponent();
        ThemeService.ApplyCurrentTheme();
        ThemeService.ApplyWindowTheme(this);

        var speakers = presentationSpeakers ?? [];
        if (isHosting)
        {
            Title = "Share timer";
            HostPanel.Visibility = Visibility.Visible;
            ConnectButton.Visibility = Visibility.Collapsed;
            CancelButton.Content = "Close";
            MainPresenterBox.ItemsSource = speakers;
            MainPresenterBox.SelectedIndex = speakers.Count > 0 ? 0 : -1;
            MainPresenterPanel.Visibility = speakers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Loaded += (_, _) => ShareButton.Focus();
        }
        else
        {
            Title = "Connect to session";
            JoinPanel.Visibility = Visibility.Visible;
            AddressBox.Text = RecentConnectionService.TryGetLastAddress() ?? "";
            SpeakerNameBox.ItemsSource = speakers
                .Select(speaker => speaker.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToList();
            Loaded += (_, _) => AddressBox.Focus();
        }
    }

    /// <summary>
    /// Shows the window's remote-start state without raising the enable or disable events.
    /// </summary>
    public void SetRemoteStartEnabled(bool enabled)
    {
        _settingRemoteStart = true;
        RemoteStartCheckBox.IsChecked = enabled;
        _settingRemoteStart = false;
    }

    /// <summary>
    /// Replaces what is shown, so the window may call it again when a speaker's presence changes.
    /// </summary>
    public void ShowShareResult(string participantCode, string participantWebUrl, IReadOnlyList<SharedSpeakerLink> speakerLinks)
    {
        ParticipantCodeBox.Text = participantCode;
        ParticipantLinkBox.Text = participantWebUrl;
        SpeakerLinksList.ItemsSource = speakerLinks;
        SpeakerLinksHeader.Visibility = speakerLinks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShareResultPanel.Visibility = Visibility.Visible;
        ShareButton.Visibility = Visibility.Collapsed;
    }

    private void ShareButton_Click(object sender, RoutedEventArgs e)
        => ShareRequested?.Invoke(this, EventArgs.Empty);

    private void StopSharingButton_Click(object sender, RoutedEventArgs e)
    {
        StopSharingRequested?.Invoke(this, EventArgs.Empty);
        ShareResultPanel.Visibility = Visibility.Collapsed;
        SpeakerLinksList.ItemsSource = null;
        ShareButton.Visibility = Visibility.Visible;
    }

    private void RemoteStartCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_settingRemoteStart)
            return;

        if (RemoteStartCheckBox.IsChecked == true)
            RemoteStartEnableRequested?.Invoke(this, (MainPresenterBox.SelectedItem as Speaker)?.Id ?? "");
        else
            RemoteStartDisableRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        var address = AddressBox.Text.Trim();
        if (address.Length == 0)
        {
            ErrorText.Text = "Enter a session code or link.";
            ErrorText.Visibility = Visibility.Visible;
            AddressBox.Focus();
            return;
        }

        RecentConnectionService.SaveLastAddress(address);
        SpeakerName = SpeakerNameBox.Text.Trim();
        RemoteAddress = address;
        DialogResult = true;
    }
}
