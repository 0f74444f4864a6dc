/*
 * Moves PowerPoint to and from break slides as the timer's break state changes, builds the modal
 * dialogs the presenter uses around breaks, and opens the share and join dialogs.
 * HandleBreakSlideNavigation compares the view model's break index with _lastObservedBreakIndex to
 * tell entering a break from leaving one. On entry it goes to the break slide; on exit it goes to
 * a resume slide that is either stored or picked in a prompt. Every jump first goes through
 * EnsurePowerPointIsRunningForTimer, which opens or starts the slide show and begins tracking
 * once. Dialogs are built in code from theme brushes, and OnClosed undoes every subscription
 * before it disposes the services.
 */
using System.Globalization;
using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Timerinator.Controls;
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;
using Timerinator.Views;

namespace Timerinator;

public partial class MainWindow : Window
{
    /// <summary>
    /// Handles break slide navigation when the timer auto-navigates to or from a break slide.
    /// </summary>
    private void HandleBreakSlideNavigation()
    {
        // A connected client never drives PowerPoint, so only the host or a standalone timer moves
        // slides.
        if (_vm.IsConnectedAsClient)
            return;

        // A non-negative index means a break is running. Storing it in _lastObservedBreakIndex is
        // what lets a later call with no break detect that a break has just ended.
        var breakIndex = _vm.CurrentBreakIndex;
        if (breakIndex >= 0)
        {
            _lastObservedBreakIndex = breakIndex;
            var currentBreak = _vm.CurrentBreak;
            if (currentBreak == null)
                return;

            EnsurePowerPointIsRunningForTimer();
            // The stored slide id is tried first and the slide index is only a fallback. If
            // neither is positive, the show is started but nothing is navigated.
            if (currentBreak.BreakSlideId > 0)
            {
                _pptService.TryGoToSlideById(currentBreak.BreakSlideId, _vm.PowerPointPath);
                return;
            }

            if (currentBreak.BreakSlideIndex > 0)
            {
                _pptService.TryGoToSlide(currentBreak.BreakSlideIndex, _vm.PowerPointPath);
            }

            return;
        }

        // No break is active now. If none was active last time either, there is no break to leave,
        // so repeated calls outside breaks do nothing.
        if (_lastObservedBreakIndex < 0)
            return;

        // This is cleared before any prompt, so a call made while the modal dialog is open sees no
        // break to leave and returns early.
        _lastObservedBreakIndex = -1;

        int resumeSlideIndex;
        int resumeSlideId;

        // When the view model says to skip the prompt, the stored resume slide and id are used
        // exactly as they are.
        if (_vm.ConsumeSuppressNextBreakResumePrompt())
        {
            resumeSlideIndex = _vm.BreakResumeSlideIndex;
            resumeSlideId = _vm.BreakResumeSlideId;
        }
        else
        {
            // Keeping the default number reuses the stored id, and any other number has its id
            // looked up. For example, with a stored index of 12 and id 260, typing 15 looks up the
            // id of slide 15, while accepting 12 reuses 260.
            resumeSlideIndex = PromptForResumeSlide(_vm.BreakResumeSlideIndex);
            resumeSlideId = resumeSlideIndex == _vm.BreakResumeSlideIndex
                ? _vm.BreakResumeSlideId
                : _pptService.TryGetSlideIdByIndex(resumeSlideIndex, _vm.PowerPointPath);
        }

        // Leaving a break follows the same order as entering one: the id first, then the index.
        EnsurePowerPointIsRunningForTimer();
        if (resumeSlideId > 0)
        {
            _pptService.TryGoToSlideById(resumeSlideId, _vm.PowerPointPath);
            return;
        }

        if (resumeSlideIndex > 0)
        {
            _pptService.TryGoToSlide(resumeSlideIndex, _vm.PowerPointPath);
        }
    }

    private void OnBreakDelayedStartRequested(object? sender, EventArgs e)
    {
        // The default resume slide is the stored resume index. Without one it is the current
        // slide, and never below 1; a current index of 0 gives 1.
        var defaultSlideIndex = _vm.BreakResumeSlideIndex > 0
            ? _vm.BreakResumeSlideIndex
            : Math.Max(1, _vm.CurrentSlideIndexInPresentation);
        // The default start is when the break would end. At 14:05 with 10 minutes left, that is
        // 14:15.
        var defaultStartTime = DateTime.Now + _vm.BreakRemaining;

        // Cancelling leaves any existing schedule untouched.
        if (!PromptForBreakDelayedResume(defaultSlideIndex, defaultStartTime, out var slideIndex, out var startTime))
            return;

        // As with the resume prompt, the stored id is reused only when the slide number was not
        // changed.
        var slideId = slideIndex == _vm.BreakResumeSlideIndex
            ? _vm.BreakResumeSlideId
            : _pptService.TryGetSlideIdByIndex(slideIndex, _vm.PowerPointPath);
        _vm.ScheduleBreakDelayedResume(slideIndex, slideId, startTime);
    }

    private bool PromptForBreakDelayedResume(int defaultSlideIndex, DateTime defaultStartTime, out int slideIndex, out DateTime startTime)
    {
        // Out parameters must be assigned on every path, including the cancel return, so they
        // start at the defaults.
        slideIndex = defaultSlideIndex;
        startTime = defaultStartTime;

        var dialog = new Window
        {
            Title = "Delayed resume",
            Width = 400,
            Height = 270,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = ThemeBrush("Timerinator.WindowBrush"),
            Foreground = ThemeBrush("Timerinator.TextBrush"),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = SystemFonts.MessageFontSize
        };
        ThemeService.ApplyWindowTheme(dialog);

        var stack = new StackPanel { Margin = new Thickness(24), Background = ThemeBrush("Timerinator.WindowBrush") };
        stack.Children.Add(CreateDialogLabel("Resume at slide"));
        var slideBox = new TextBox
        {
            Text = defaultSlideIndex.ToString(CultureInfo.InvariantCulture),
            Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 0, 12),
            Background = ThemeBrush("Timerinator.ControlBrush"),
            Foreground = ThemeBrush("Timerinator.TextBrush"),
            BorderBrush = ThemeBrush("Timerinator.BorderBrush"),
            CaretBrush = ThemeBrush("Timerinator.TextBrush")
        };
        stack.Children.Add(slideBox);
        stack.Children.Add(CreateDialogLabel("Start at"));
        var timeBox = new TextBox
        {
            Text = defaultStartTime.ToString("h:mm tt", CultureInfo.InvariantCulture),
            Padding = new Thickness(8, 4, 8, 4),
            Background = ThemeBrush("Timerinator.ControlBrush"),
            Foreground = ThemeBrush("Timerinator.TextBrush"),
            BorderBrush = ThemeBrush("Timerinator.BorderBrush"),
            CaretBrush = ThemeBrush("Timerinator.TextBrush"),
            ToolTip = "Use 9:30 AM, 9:30 PM, or 24-hour time like 13:30"
        };
        stack.Children.Add(timeBox);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 24, 0, 0) };
        var cancel = CreateThemedDialogButton("Cancel");
        cancel.IsCancel = true;
        var ok = CreateThemedDialogButton("OK");
        ok.IsDefault = true;
        // OK closes the dialog with a true result. Cancel relies on IsCancel, so the Escape key or
        // a click closes it with false.
        ok.Click += (_, _) => { dialog.DialogResult = true; };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        stack.Children.Add(buttons);
        dialog.Content = stack;
        // The slide number is preselected so typing replaces it instead of appending to it.
        slideBox.SelectAll();
        _ = slideBox.Focus();

        // ShowDialog blocks until the dialog closes. Any result other than true (Cancel, Escape or
        // the close box) returns false with the outs left at their defaults.
        if (dialog.ShowDialog() != true)
            return false;

        // On failure TryParse writes 0, so the check below covers bad text, zero and negative
        // numbers alike. For example, "abc" gives 0, which becomes the default.
        _ = int.TryParse(slideBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out slideIndex);
        if (slideIndex <= 0)
            slideIndex = defaultSlideIndex;
        startTime = ParseTimeForToday(timeBox.Text, defaultStartTime);
        return true;
    }

    private static DateTime ParseTimeForToday(string text, DateTime fallback)
    {
        // Both 24-hour and 12-hour forms are accepted, with or without a space before the
        // designator, and hour-only 12-hour forms such as "9PM" (format "htt") too. "9:30 PM"
        // gives 21:30 and "13:30" gives 13:30.
        string[] formats =
        [
            "H:mm", "HH:mm", "h:mm tt", "hh:mm tt", "h:mmtt", "hh:mmtt", "h tt", "hh tt", "htt", "hhtt"
        ];

        if (TimeOnly.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out var time))
        {
            // The date is today, so a time that has already passed becomes a moment earlier today;
            // a time more than 12 hours before the default (one past midnight) is tomorrow.
            var start = DateTime.Today + time.ToTimeSpan();
            return start < fallback.AddHours(-12) ? start.AddDays(1) : start;
        }

        // Empty or unmatched text returns the caller's fallback unchanged.
        return fallback;
    }

    private void EnsurePowerPointIsRunningForTimer()
    {
        // With an associated file, that specific deck is opened and its show started, with
        // warnings on failure and the result ignored. Without a file, a show is started on
        // whatever PowerPoint has open.
        if (!string.IsNullOrWhiteSpace(_vm.PowerPointPath))
        {
            EnsureAssociatedPowerPointReadyForTimer(showMessages: true);
        }
        else
        {
            _ = _pptService.TryStartSlideShow();
        }

        // The flag makes StartTracking run once per window. The path passed on that first call is
        // the one tracking uses.
        if (!_pptTracking)
        {
            _pptService.StartTracking(_vm.PowerPointPath);
            _pptTracking = true;
        }
    }

    private bool EnsureAssociatedPowerPointReadyForTimer(bool showMessages)
    {
        if (string.IsNullOrWhiteSpace(_vm.PowerPointPath))
            return false;

        var associatedPath = _vm.PowerPointPath;
        var fileName = TryGetFileName(associatedPath);

        // For a missing file, an already open presentation is tried as the association before any
        // warning; success counts as ready.
        if (!File.Exists(associatedPath))
        {
            if (TryUseOpenPowerPointPresentationAssociation(associatedPath))
                return true;

            if (showMessages)
            {
                MessageBox.Show(
                    $"We couldn’t find the PowerPoint presentation associated with this timer:\n\n{associatedPath}\n\nThe timer will keep running, but it won’t sync with PowerPoint until you reconnect the file.",
                    "Presentation not found",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return false;
        }

        // The file is opened only when it is not already open, and false is returned only if that
        // open fails.
        if (!_pptService.IsPresentationOpen(associatedPath) && !_pptService.TryOpenPresentation(associatedPath))
        {
            if (showMessages)
            {
                MessageBox.Show(
                    $"We found the associated PowerPoint file, but couldn’t open it:\n\n{fileName}\n\nOpen the file in PowerPoint and start the slide show to sync it with the timer.",
                    "Couldn’t open presentation",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            return false;
        }

        // The result is true only when the slide show actually started. Every other path returns
        // false after an optional warning, and the timer keeps running either way.
        if (_pptService.TryStartSlideShowForPresentation(associatedPath))
            return true;

        if (showMessages)
        {
            MessageBox.Show(
                $"We opened the associated PowerPoint file, but couldn’t start presentation mode for:\n\n{fileName}\n\nStart the slide show in PowerPoint to sync it with the timer.",
                "Start the PowerPoint slide show",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        return false;
    }

    private int PromptForResumeSlide(int defaultSlideIndex)
    {
        // With no known resume slide there is no dialog and the result is 0, so the caller
        // navigates only if a stored id exists.
        if (defaultSlideIndex <= 0)
            return 0;

        var dialog = new Window
        {
            Title = "Resume presentation",
            Width = 380,
            Height = 210,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            Background = ThemeBrush("Timerinator.WindowBrush"),
            Foreground = ThemeBrush("Timerinator.TextBrush"),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = SystemFonts.MessageFontSize
        };
        ThemeService.ApplyWindowTheme(dialog);

        var stack = new StackPanel { Margin = new Thickness(24), Background = ThemeBrush("Timerinator.WindowBrush") };
        stack.Children.Add(CreateDialogLabel("Resume at slide"));
        var textBox = new TextBox
        {
            Text = defaultSlideIndex.ToString(CultureInfo.InvariantCulture),
            Padding = new Thickness(8, 4, 8, 4),
            Background = ThemeBrush("Timerinator.ControlBrush"),
            Foreground = ThemeBrush("Timerinator.TextBrush"),
            BorderBrush = ThemeBrush("Timerinator.BorderBrush"),
            CaretBrush = ThemeBrush("Timerinator.TextBrush")
        };
        stack.Children.Add(textBox);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 24, 0, 0) };
        var cancel = CreateThemedDialogButton("Cancel");
        cancel.IsCancel = true;
        var ok = CreateThemedDialogButton("OK");
        ok.IsDefault = true;
        ok.Click += (_, _) => { dialog.DialogResult = true; };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        stack.Children.Add(buttons);
        dialog.Content = stack;
        textBox.SelectAll();
        _ = textBox.Focus();

        // Unlike the delayed-resume dialog, cancelling here returns the default slide, so leaving
        // a break still navigates.
        if (dialog.ShowDialog() != true)
            return defaultSlideIndex;

        // No culture is passed here, so the current culture parses the number. Non-numeric, zero
        // or negative text falls back to the default.
        return int.TryParse(textBox.Text.Trim(), out var resumeSlideIndex) && resumeSlideIndex > 0
            ? resumeSlideIndex
            : defaultSlideIndex;
    }

    /// <summary>
    /// Labels use the muted text brush, with a small gap above the control they name.
    /// </summary>
    private static TextBlock CreateDialogLabel(string text) => new()
    {
        Text = text,
        Foreground = ThemeBrush("Timerinator.MutedTextBrush"),
        Margin = new Thickness(0, 0, 0, 4)
    };

    /// <summary>
    /// Each button gets a freshly built style, so every call creates a new template and new
    /// triggers.
    /// </summary>
    private static System.Windows.Controls.Button CreateThemedDialogButton(string content) => new()
    {
        Content = content,
        MinWidth = 120,
        MinHeight = 30,
        Padding = new Thickness(12, 4, 12, 4),
        Margin = new Thickness(8, 0, 0, 0),
        Background = ThemeBrush("Timerinator.ControlBrush"),
        Foreground = ThemeBrush("Timerinator.TextBrush"),
        BorderBrush = ThemeBrush("Timerinator.BorderBrush"),
        Style = CreateThemedDialogButtonStyle()
    };

    /// <summary>
    /// The template is a bare Border around a ContentPresenter, bound to the button's Background,
    /// BorderBrush, BorderThickness, Padding and Foreground. The look therefore comes only from
    /// those properties and the triggers below.
    /// </summary>
    private static Style CreateThemedDialogButtonStyle()
    {
        var style = new Style(typeof(System.Windows.Controls.Button));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, ThemeBrush("Timerinator.ControlBrush")));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, ThemeBrush("Timerinator.TextBrush")));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, ThemeBrush("Timerinator.BorderBrush")));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.BorderThicknessProperty, new Thickness(1)));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.PaddingProperty, new Thickness(12, 4, 12, 4)));
        style.Setters.Add(new Setter(FocusVisualStyleProperty, CreateButtonFocusVisualStyle()));

        var borderFactory = new FrameworkElementFactory(typeof(Border));
        borderFactory.Name = "ButtonBorder";
        borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BackgroundProperty));
        borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BorderBrushProperty));
        borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(System.Windows.Controls.Control.BorderThicknessProperty));
        var contentFactory = new FrameworkElementFactory(typeof(ContentPresenter));
        contentFactory.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        contentFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        contentFactory.SetValue(MarginProperty, new TemplateBindingExtension(System.Windows.Controls.Control.PaddingProperty));
        // Setting TextElement.Foreground on the presenter makes plain string content inherit the
        // button's foreground.
        contentFactory.SetValue(TextElement.ForegroundProperty, new TemplateBindingExtension(System.Windows.Controls.Control.ForegroundProperty));
        borderFactory.AppendChild(contentFactory);
        var template = new ControlTemplate(typeof(System.Windows.Controls.Button)) { VisualTree = borderFactory };

        style.Setters.Add(new Setter(System.Windows.Controls.Control.TemplateProperty, template));

        // When several triggers are true, the later ones override the earlier ones. Because
        // pressed comes after mouse-over, its colors win while a pressed button is under the
        // pointer.
        var mouseOverTrigger = new Trigger { Property = IsMouseOverProperty, Value = true };
        mouseOverTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, ThemeBrush("Timerinator.ControlAltBrush")));
        mouseOverTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, ThemeBrush("Timerinator.HighlightBrush")));
        style.Triggers.Add(mouseOverTrigger);

        var pressedTrigger = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressedTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, ThemeBrush("Timerinator.HighlightBrush")));
        pressedTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, ThemeBrush("Timerinator.HighlightTextBrush")));
        pressedTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, ThemeBrush("Timerinator.HighlightBrush")));
        style.Triggers.Add(pressedTrigger);

        // A disabled button keeps the normal control background but uses muted text and 0.65
        // opacity.
        var disabledTrigger = new Trigger { Property = IsEnabledProperty, Value = false };
        disabledTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.BackgroundProperty, ThemeBrush("Timerinator.ControlBrush")));
        disabledTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.ForegroundProperty, ThemeBrush("Timerinator.MutedTextBrush")));
        disabledTrigger.Setters.Add(new Setter(System.Windows.Controls.Control.BorderBrushProperty, ThemeBrush("Timerinator.BorderBrush")));
        disabledTrigger.Setters.Add(new Setter(OpacityProperty, 0.65));
        style.Triggers.Add(disabledTrigger);

        return style;
    }

    /// <summary>
    /// The focus cue is a 2-pixel highlight border with a margin of -3, so it is drawn just outside
    /// the button's edges.
    /// </summary>
    private static Style CreateButtonFocusVisualStyle()
    {
        var style = new Style();
        var focusVisual = new FrameworkElementFactory(typeof(Border));
        focusVisual.SetValue(Border.BorderBrushProperty, ThemeBrush("Timerinator.HighlightBrush"));
        focusVisual.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        focusVisual.SetValue(MarginProperty, new Thickness(-3));
        style.Setters.Add(new Setter(System.Windows.Controls.Control.TemplateProperty, new ControlTemplate { VisualTree = focusVisual }));
        return style;
    }

    /// <summary>
    /// The application resource is used when it exists and is a brush. Otherwise, or when there is
    /// no Application, a fixed color is used. Unknown keys get a dark gray of 32, 32, 32, and each
    /// fallback call creates a new brush.
    /// </summary>
    private static Brush ThemeBrush(string key)
        => Application.Current?.Resources[key] as Brush
           ?? key switch
           {
               "Timerinator.TextBrush" => Brushes.White,
               "Timerinator.MutedTextBrush" => Brushes.Gray,
               "Timerinator.BorderBrush" => Brushes.Gray,
               "Timerinator.ControlBrush" => new SolidColorBrush(Color.FromRgb(45, 45, 48)),
               _ => new SolidColorBrush(Color.FromRgb(32, 32, 32))
           };

    /// <summary>
    /// Handlers are removed before the services they came from are disposed or stopped, so no event
    /// reaches a closing window.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _resizeHwndSource?.RemoveHook(WindowMessageHook);
        _resizeHwndSource = null;
        _pptService.SlideStatusChanged -= OnPptSlideStatusChanged;
        _pptService.SlideShowNavigationObserved -= OnPptSlideShowNavigationObserved;
        _pptService.PresentationStructureChanged -= OnPptStructureChanged;
        _pptService.NotesChanged -= OnPptNotesChanged;
        _powerPointSyncTimer.Stop();
        _presentationChromeHideDelayTimer.Stop();
        StopCurrentSpeakerTimeChime();
        _vm.PropertyChanged -= OnVmPropertyChanged;
        _vm.SectionSelected -= OnSectionSelected;
        _vm.BreakDelayedStartRequested -= OnBreakDelayedStartRequested;
        _vm.PresentationSessionCompleted -= OnPresentationSessionCompleted;
        // PowerPoint is disposed only after its events are unhooked and the sync timer has
        // stopped.
        _pptService.Dispose();
        _presentationOverlayWindow?.Close();
        _presentationOverlayWindow = null;
        TimerDisplay.SignalDismissRequested -= OnSignalOverlayDismissRequested;
        TimerDisplay.EditTimerRequested -= OnEditTimerRequested;
        TimerDisplay.NewTimerRequested -= OnNewTimerRequested;
        TimerDisplay.OpenTimerRequested -= OnOpenTimerRequested;
        TimerDisplay.SlideNavigationRequested -= OnSlideNavigationRequested;
        if (_sharingService != null)
        {
            _sharingService.PresentationState.ClientSignalReceived -= OnClientSignalReceived;
            _sharingService.PresentationState.SignalDismissed -= OnSignalDismissed;
            _sharingService.PresentationState.SlideNavigationReceived -= OnSlideNavigationReceived;
            _sharingService.PresentationState.SlideSyncReceived -= OnSlideSyncReceived;
            _sharingService.PresentationState.BreakStartRequested -= OnBreakStartRequested;
            _sharingService.SpeakerPresenceChanged -= OnSpeakerPresenceChanged;
            // StopAsync is not awaited, so closing goes on while the sharing shutdown runs; the
            // field is cleared right away.
            _ = _sharingService.StopAsync();
            _sharingService = null;
        }
        if (_connectClient != null)
        {
            _connectClient.StatusReceived -= OnRemoteStatusReceived;
            _connectClient.PresentationReceived -= OnRemotePresentationReceived;
            _connectClient.Disconnected -= OnRemoteDisconnected;
            _connectClient.SignalDismissed -= OnRemoteSignalDismissed;
            _connectClient.ClientSignalReceived -= OnRemoteClientSignalReceived;
            _connectClient.DisconnectFireAndForget();
            _connectClient = null;
        }
        // Preferences are saved last, after every service is stopped and before the base class
        // finishes closing.
        SaveAppPreferences();
        base.OnClosed(e);
    }

    private void Share_Click(object sender, RoutedEventArgs e)
    {
        // With no speakers the dialog gets null, not an empty list.
        var speakers = _vm.Speakers.Count > 0 ? _vm.Speakers : null;
        var dlg = new ConnectDialog(isHosting: true, presentationSpeakers: speakers)
        {
            Owner = this
        };
        dlg.SetRemoteStartEnabled(_vm.AllowRemoteStart);
        // Sharing first makes sure this computer is activated (the activation dialog asks for a
        // code otherwise), then starts hosting with the current presentation and shows the
        // participant code, the web link and the per-speaker links. A refusal is shown, not thrown.
        dlg.ShareRequested += async (_, _) =>
        {
            try
            {
                if (!await EnsureSharingActivatedAsync())
                    return;
                await StartSharingAsync();
            }
            catch (Exception ex)
            {
                ThemedConfirmationDialog.ShowMessage(dlg, "Share timer", "Sharing could not start.\n\n" + ex.Message, "OK");
                return;
            }
            var svc = _sharingService!;
            svc.SpeakerPresenceChanged += ShowSpeakerPresence;
            dlg.ShowShareResult(svc.ParticipantCode!, svc.ParticipantWebUrl!, svc.SpeakerLinks);
        };
        // Turning remote start on or off creates or ends the remote-start session on the service
        // (which republishes to connected clients) and saves the working file.
        dlg.RemoteStartEnableRequested += async (_, mainPresenterSpeakerId) =>
        {
            try
            {
                await PrepareRemoteStartSessionAsync(mainPresenterSpeakerId);
                PersistPresentationToWorkingFile();
            }
            catch (Exception ex)
            {
                dlg.SetRemoteStartEnabled(_vm.AllowRemoteStart);
                ThemedConfirmationDialog.ShowMessage(dlg, "Remote start", ex.Message, "OK");
            }
        };
        dlg.RemoteStartDisableRequested += async (_, _) =>
        {
            try
            {
                await DisableRemoteStartSessionAsync();
                PersistPresentationToWorkingFile();
            }
            catch (Exception ex)
            {
                dlg.SetRemoteStartEnabled(_vm.AllowRemoteStart);
                ThemedConfirmationDialog.ShowMessage(dlg, "Remote start", ex.Message, "OK");
            }
        };
        dlg.StopSharingRequested += async (_, _) => await StopSharingAsync();
        // If sharing is already running, its result is shown at once. While the dialog is open, a
        // speaker's presence change shows the speaker links again (the service replaces them).
        if (_sharingService != null)
        {
            _sharingService.SpeakerPresenceChanged += ShowSpeakerPresence;
            dlg.ShowShareResult(_sharingService.ParticipantCode ?? "", _sharingService.ParticipantWebUrl ?? "", _sharingService.SpeakerLinks);
        }
        _ = dlg.ShowDialog();
        if (_sharingService != null)
            _sharingService.SpeakerPresenceChanged -= ShowSpeakerPresence;

        void ShowSpeakerPresence(object? sender, EventArgs args) => Dispatcher.Invoke(() =>
        {
            if (_sharingService is { } current)
                dlg.ShowShareResult(current.ParticipantCode ?? "", current.ParticipantWebUrl ?? "", current.SpeakerLinks);
        });
    }

    private void ConnectToSession_Click(object sender, RoutedEventArgs e)
    {
        // The same command disconnects when a client connection or client state exists.
        if (_connectClient != null || _vm.IsConnectedAsClient)
        {
            DisconnectFromHub();
            return;
        }

        if (_vm.IsSharing)
            return; // Can't connect as client while sharing

        IReadOnlyList<Speaker>? speakers = _vm.Speakers.Count > 0 ? _vm.Speakers : null;
        var dlg = new ConnectDialog(isHosting: false, presentationSpeakers: speakers) { Owner = this };
        if (dlg.ShowDialog() != true)
            return;

        // Connecting happens only when the dialog gives an address. The speaker name is stored
        // even when no address is returned, after ConnectToHub has reset the client identity.
        if (dlg.RemoteAddress != null)
            ConnectToHub(dlg.RemoteAddress);
        _vm.MySpeakerName = dlg.SpeakerName;
    }
}
