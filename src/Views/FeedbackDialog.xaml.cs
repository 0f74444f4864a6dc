/*
 * Runs the feedback dialog: the user picks a thumbs-up or thumbs-down rating, types a message, and
 * can add an e-mail and one screenshot before sending it through FeedbackService.SendAsync. A
 * screenshot can come from the Browse button, from a clipboard bitmap saved as a temporary PNG, or
 * from the first suitable file in a clipboard file list. All three sources pass through
 * AttachScreenshotPath, so the same type, existence and size checks apply to each.
 * ScreenshotPathBox.Text is the only record of the attachment, and _feedbackType holds the rating.
 * SetBusy, ShowError and ShowSuccess keep the controls and StatusText in step with each stage of a
 * send.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Timerinator.Services;

namespace Timerinator.Views;

public partial class FeedbackDialog : Window
{
    /// <summary>
    /// These two strings are the rating values passed to FeedbackRequest, and ThumbsUp is the
    /// starting rating.
    /// </summary>
    private const string ThumbsUp = "thumbs-up";
    private const string ThumbsDown = "thumbs-down";
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes, compared with FileInfo.Length, so a file of exactly this
    /// size is accepted.
    /// </summary>
    private const long MaxScreenshotBytes = 5 * 1024 * 1024;

    private readonly FeedbackService _feedbackService = new();
    /// <summary>
    /// Only the two thumbs handlers change this, and each one calls UpdateFeedbackTypeButtons
    /// afterwards so the highlighted button matches the stored rating.
    /// </summary>
    private string _feedbackType = ThumbsUp;

    public FeedbackDialog()
    {
        InitializeComponent();
        // The theme is applied before UpdateFeedbackTypeButtons runs, because that method looks up
        // themed brushes through FindBrush.
        ThemeService.ApplyCurrentTheme();
        ThemeService.ApplyWindowTheme(this);

        Loaded += FeedbackDialog_Loaded;
        UpdateFeedbackTypeButtons();
        UpdateAttachmentState();

        // The dialog still opens when feedback can't be sent, with the reason shown in StatusText.
        if (!_feedbackService.CanSendFeedback)
        {
            ShowError("Feedback is not configured in this build.");
        }
    }

    private void FeedbackDialog_Loaded(object sender, RoutedEventArgs e)
    {
        FeedbackBox.Focus();
    }

    private void ThumbsUpButton_Click(object sender, RoutedEventArgs e)
    {
        _feedbackType = ThumbsUp;
        UpdateFeedbackTypeButtons();
    }

    private void ThumbsDownButton_Click(object sender, RoutedEventArgs e)
    {
        _feedbackType = ThumbsDown;
        UpdateFeedbackTypeButtons();
    }

    private void BrowseScreenshot_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose screenshot",
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        AttachScreenshotPath(dialog.FileName);
    }

    private void FeedbackDialog_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only plain Ctrl+V counts, because Ctrl+Shift+V fails the equality test; as a Preview
        // event it runs before the focused TextBox handles the paste.
        if (e.Key != Key.V || Keyboard.Modifiers != ModifierKeys.Control)
        {
            return;
        }

        // Marking the key handled stops a focused text box from also pasting; on false the normal
        // text paste goes ahead.
        if (TryAttachClipboardImage())
        {
            e.Handled = true;
        }
    }

    private bool TryAttachClipboardImage()
    {
        try
        {
            // A bitmap is checked before a file list, and only the first supported file in a list
            // is attached.
            if (Clipboard.ContainsImage())
            {
                var image = Clipboard.GetImage();
                if (image is null)
                {
                    return false;
                }

                // A clipboard bitmap has no file of its own, so it is written to disk first and
                // then checked like any chosen file.
                var path = SaveClipboardImage(image);
                AttachScreenshotPath(path);
                return true;
            }

            if (Clipboard.ContainsFileDropList())
            {
                foreach (var path in Clipboard.GetFileDropList())
                {
                    if (!string.IsNullOrWhiteSpace(path) && IsSupportedImageFile(path))
                    {
                        AttachScreenshotPath(path);
                        return true;
                    }
                }
            }
        }
        catch
        {
            // Returning true still marks Ctrl+V handled, so the error message is not followed by a
            // text paste.
            ShowError("Timerinator couldn't read the image from the clipboard.");
            return true;
        }

        return false;
    }

    private static string SaveClipboardImage(BitmapSource image)
    {
        var folder = Path.Combine(Path.GetTempPath(), "Timerinator", "Feedback");
        Directory.CreateDirectory(folder);

        var path = Path.Combine(folder, $"feedback-screenshot-{DateTime.UtcNow:yyyyMMdd-HHmmss}.png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));

        // The using declaration closes the stream when the method returns, after Save, so the file
        // is complete before AttachScreenshotPath reads its length.
        using var stream = File.Create(path);
        encoder.Save(stream);
        return path;
    }

    private void AttachScreenshotPath(string path)
    {
        // Checks run in order: extension, then existence, then size; any failure shows an error
        // and leaves the previous attachment unchanged.
        if (!IsSupportedImageFile(path))
        {
            ShowError("Screenshot must be a PNG, JPEG, or WebP image.");
            return;
        }

        var info = new FileInfo(path);
        if (!info.Exists)
        {
            ShowError("The screenshot file could not be found.");
            return;
        }

        if (info.Length > MaxScreenshotBytes)
        {
            ShowError("Screenshot must be 5 MB or smaller.");
            return;
        }

        // The full path is stored because SendButton_Click reads the attachment from this box.
        ScreenshotPathBox.Text = info.FullName;
        UpdateAttachmentState();
        ClearStatus();
    }

    private static bool IsSupportedImageFile(string path)
    {
        var extension = Path.GetExtension(path);
        return extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)
               || extension.Equals(".webp", StringComparison.OrdinalIgnoreCase);
    }

    private void RemoveScreenshot_Click(object sender, RoutedEventArgs e)
    {
        ScreenshotPathBox.Text = string.Empty;
        UpdateAttachmentState();
    }

    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        // The message is trimmed, so text made only of whitespace counts as empty; e-mail and path
        // are also trimmed and sent as empty strings when blank.
        var message = FeedbackBox.Text.Trim();
        if (message.Length == 0)
        {
            ShowError("Enter feedback before sending.");
            FeedbackBox.Focus();
            return;
        }

        // SetBusy(true) disables every control, Cancel included, while SendAsync is awaited.
        SetBusy(true);
        try
        {
            var result = await _feedbackService.SendAsync(new FeedbackRequest(_feedbackType, message, EmailBox.Text.Trim(), ScreenshotPathBox.Text.Trim()));
            // On success the inputs stay disabled, and Cancel, relabelled Close, becomes the one
            // enabled control.
            if (result.IsSent)
            {
                ShowSuccess(result.Message);
                SendButton.IsEnabled = false;
                SendButton.Content = "Sent";
                FeedbackBox.IsEnabled = false;
                EmailBox.IsEnabled = false;
                ThumbsUpButton.IsEnabled = false;
                ThumbsDownButton.IsEnabled = false;
                ScreenshotPathBox.IsEnabled = false;
                RemoveScreenshotButton.IsEnabled = false;
                CancelButton.IsEnabled = true;
                CancelButton.Content = "Close";
                CancelButton.Focus();
            }
            else
            {
                ShowError(result.Message);
            }
        }
        finally
        {
            // CancelButton.IsEnabled acts as the success flag: only a successful send enables it
            // again, and the finally block then skips SetBusy(false) so the inputs aren't enabled
            // again; on failure or an exception the controls are restored.
            if (!CancelButton.IsEnabled)
            {
                SetBusy(false);
            }
        }
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult closes a dialog shown with ShowDialog; Escape reaches this handler
        // through IsCancel.
        DialogResult = true;
    }

    private void SetBusy(bool isBusy)
    {
        // Send stays disabled after a failed attempt if the service can't send feedback.
        SendButton.IsEnabled = !isBusy && _feedbackService.CanSendFeedback;
        CancelButton.IsEnabled = !isBusy;
        FeedbackBox.IsEnabled = !isBusy;
        EmailBox.IsEnabled = !isBusy;
        ThumbsUpButton.IsEnabled = !isBusy;
        ThumbsDownButton.IsEnabled = !isBusy;
        ScreenshotPathBox.IsEnabled = !isBusy;
        // Uses the same rule as UpdateAttachmentState: Remove is enabled only when a path is
        // present.
        RemoveScreenshotButton.IsEnabled = !isBusy && !string.IsNullOrWhiteSpace(ScreenshotPathBox.Text);
        SendButton.Content = isBusy ? "Sending..." : "Send feedback";
    }

    private void UpdateFeedbackTypeButtons()
    {
        // The ordinal comparisons make exactly one of the two buttons highlighted at any time.
        ApplyFeedbackTypeButtonState(ThumbsUpButton, string.Equals(_feedbackType, ThumbsUp, StringComparison.Ordinal));
        ApplyFeedbackTypeButtonState(ThumbsDownButton, string.Equals(_feedbackType, ThumbsDown, StringComparison.Ordinal));
    }

    private void ApplyFeedbackTypeButtonState(System.Windows.Controls.Button button, bool isSelected)
    {
        button.Background = FindBrush(isSelected ? "Timerinator.HighlightBrush" : "Timerinator.ControlBrush");
        button.Foreground = FindBrush(isSelected ? "Timerinator.HighlightTextBrush" : "Timerinator.TextBrush");
        button.BorderBrush = FindBrush(isSelected ? "Timerinator.HighlightBrush" : "Timerinator.BorderBrush");
    }

    private void UpdateAttachmentState()
    {
        RemoveScreenshotButton.IsEnabled = !string.IsNullOrWhiteSpace(ScreenshotPathBox.Text);
    }

    private void ShowError(string message)
    {
        StatusText.Foreground = FindBrush("Timerinator.ErrorBrush");
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    private void ShowSuccess(string message)
    {
        StatusText.Foreground = FindBrush("Timerinator.SuccessBrush");
        // A blank message from the service falls back to a default text.
        StatusText.Text = string.IsNullOrWhiteSpace(message) ? "Feedback sent." : message;
        StatusText.Visibility = Visibility.Visible;
    }

    private void ClearStatus()
    {
        StatusText.Text = string.Empty;
        StatusText.Visibility = Visibility.Collapsed;
    }

    private Brush FindBrush(string key)
    {
        // A missing key or a non-brush resource yields Transparent instead of throwing, so the
        // affected colour simply doesn't show.
        return TryFindResource(key) as Brush ?? Brushes.Transparent;
    }
}
