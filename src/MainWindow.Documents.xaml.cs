/*
 * The main window's document side: what App calls to start the timer and to open a file or the
 * deck the PowerPoint add-in names, loading a .timer file or a deck's timer (embedded, read from
 * the open deck, or created from its sections), the startup loading status shown while that runs,
 * saving back to the current .timer file or deck, and the prompts and confirmations these need.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;
using Timerinator.Services.Sync;
using Timerinator.Views;

namespace Timerinator;

public partial class MainWindow
{
    private int _loadStatusVersion;

    public void StartTimer() => _vm.StartCommand.Execute(null);

    public void StartTimerDelayed() => _vm.DelayedStartCommand.Execute(null);

    /// <summary>
    /// Loads a .timer file, or the timer of a .pptx/.pptm deck. Failures are shown and give false.
    /// For a deck ("presentation mode") the empty-sections message can be held back while it
    /// loads, and its slide show can be started from the first slide.
    /// </summary>
    public bool LoadPresentationFromPath(
        string path,
        bool startPresentationFirstSlideWhenPresentationMode = false,
        bool suppressEmptySectionsWhenPresentationMode = false)
    {
        try
        {
            if (PowerPointTimerStorageService.IsLegacyPowerPointFile(path))
                throw new NotSupportedException(PowerPointTimerStorageService.UnsupportedLegacyPowerPointMessage);
            if (!File.Exists(path))
                throw new FileNotFoundException("The file could not be found.", path);
            if (PowerPointTimerStorageService.IsSupportedPowerPointFile(path))
                return LoadPowerPointTimerFromPath(path, startPresentationFirstSlideWhenPresentationMode, suppressEmptySectionsWhenPresentationMode);

            _vm.LoadPresentation(PresentationFileService.Load(path));
            SetCurrentDocumentSource(DocumentSource.TimerFile(path));
            OnPowerPointAssociationChanged();
            SetTimerLoaded(true);
            RecentFileService.SaveLastFilePath(path);
            RefreshSharedPresentationState();
            TimerDisplay.InvalidateVisual();
            if (_vm.LaunchPowerPointOnOpen && !string.IsNullOrWhiteSpace(_vm.PowerPointPath))
                TryStartAssociatedPowerPointSlideShow();
            return true;
        }
        catch (Exception ex)
        {
            ThemedConfirmationDialog.ShowMessage(this, "Open timer", $"Timerinator could not open {TryGetFileName(path)}.\n\n{ex.Message}", "OK");
            return false;
        }
    }

    /// <summary>
    /// A deck open in PowerPoint is read there first (it may hold unsaved edits); otherwise the
    /// timer embedded in the file is read, and a deck without one gets a timer from its sections.
    /// </summary>
    private bool LoadPowerPointTimerFromPath(string path, bool startPresentationFirstSlide, bool suppressEmptySections)
    {
        if (suppressEmptySections)
            SetExternalTimerLoadPending(true);
        try
        {
            bool loaded;
            if (_pptService.IsPresentationOpen(path)
                && _pptService.TryLoadTimerDataFromOpenPresentation(path, out var openPresentation, out _)
                && openPresentation != null)
            {
                loaded = LoadPresentationFromEmbeddedPowerPointTimer(openPresentation, path, fromOpenPresentation: true);
            }
            else if (PowerPointTimerStorageService.ContainsTimerData(path))
            {
                loaded = LoadPresentationFromEmbeddedPowerPointTimer(PowerPointTimerStorageService.Load(path), path, fromOpenPresentation: false);
            }
            else
            {
                loaded = CreatePowerPointTimerFromPresentation(path);
            }

            if (loaded && startPresentationFirstSlide && !_vm.IsPptSlideShowActive)
                TryStartAssociatedPowerPointSlideShow();
            return loaded;
        }
        finally
        {
            if (suppressEmptySections)
                SetExternalTimerLoadPending(false);
        }
    }

    /// <summary>
    /// The load behind the open picker, drag-drop, recent files and App's launch command. A load the
    /// user asked for waits for the startup timer first, so the startup load cannot replace it.
    /// </summary>
    public async Task<bool> LoadPresentationFromPathWithStartupStatusAsync(
        string path,
        bool askToDiscardChanges = false,
        bool treatStartupTimerAsNewTimer = false,
        bool showSucceededStatus = false,
        bool startPresentationFirstSlideWhenPresentationMode = false,
        bool showLoadingStatus = true,
        bool suppressEmptySectionsWhenPresentationMode = false)
    {
        if (treatStartupTimerAsNewTimer && !_startupTimerLoadTask.IsCompleted)
        {
            try { await _startupTimerLoadTask; } catch { }
        }

        if (askToDiscardChanges)
        {
            if (_vm.IsDirty && !ConfirmDiscardUnsavedChanges("Open timer", "Opening another timer"))
                return false;
            if (!ConfirmEndSharingForDocumentChange("Opening another timer"))
                return false;
        }

        bool Load() => LoadPresentationFromPath(path, startPresentationFirstSlideWhenPresentationMode, suppressEmptySectionsWhenPresentationMode);
        var loaded = showLoadingStatus
            ? await RunWithStartupLoadingStatusAsync("Opening timer...", TryGetFileName(path), Load)
            : Load();
        if (loaded && showSucceededStatus)
            ShowLoadSucceededStatus(path);
        return loaded;
    }

    private Task<bool> LoadPresentationFromPowerPointPathWithStartupStatusAsync(string path, bool treatStartupTimerAsNewTimer, bool showSucceededStatus)
        => LoadPresentationFromPathWithStartupStatusAsync(path, treatStartupTimerAsNewTimer: treatStartupTimerAsNewTimer, showSucceededStatus: showSucceededStatus);

    /// <summary>
    /// Opens the timer of the deck the PowerPoint add-in names, the same way as choosing that deck
    /// from the open PowerPoint instance, and starts its slide show.
    /// </summary>
    public Task OpenPowerPointTimerFromAddInAsync(PowerPointTimerLaunchRequest request)
    {
        OpenPowerPointTimerFromAddIn(request);
        return Task.CompletedTask;
    }

    public Task OpenPowerPointTimerFromAddInWithStartupStatusAsync(PowerPointTimerLaunchRequest request)
        => RunWithStartupLoadingStatusAsync(
            "Connecting to PowerPoint timer...",
            "Reading open presentation timer data",
            () => OpenPowerPointTimerFromAddIn(request));

    private bool OpenPowerPointTimerFromAddIn(PowerPointTimerLaunchRequest request)
    {
        var path = request.PresentationPath;
        var option = CreatePowerPointTimerPresentationOption(
            new PptPresentationInfo(TryGetFileName(path), path),
            deckPath => _pptService.TryLoadTimerDataFromOpenPresentation(deckPath, out _, out _));
        return OpenSelectedPowerPointTimerInstance(option);
    }

    private Task<T> RunWithStartupLoadingStatusAsync<T>(string title, string detail, Func<T> work)
        => RunWithStartupLoadingStatusAsync(title, detail, () => Task.FromResult(work()));

    /// <summary>
    /// Shows the loading status (the timer display's pending view, and the loading bar) while the
    /// work runs. The dispatcher is given a moment first so the status is drawn before work that
    /// blocks the UI thread starts.
    /// </summary>
    private async Task<T> RunWithStartupLoadingStatusAsync<T>(string title, string detail, Func<Task<T>> work)
    {
        SetExternalTimerLoadPending(true);
        UpdateStartupLoadingStatus(title, detail);
        try
        {
            await Dispatcher.Yield(DispatcherPriority.Background);
            return await work();
        }
        finally
        {
            SetExternalTimerLoadPending(false);
        }
    }

    private void UpdateStartupLoadingStatus(string title, string detail)
    {
        TimerDisplay.PendingTimerLoadTitle = title;
        TimerDisplay.PendingTimerLoadDetail = detail;
    }

    /// <summary>
    /// Loads may nest; while any runs, the timer display holds back its empty-timer message and
    /// the view model reports loading.
    /// </summary>
    private void SetExternalTimerLoadPending(bool pending)
    {
        _timerLoadPendingDepth = Math.Max(0, _timerLoadPendingDepth + (pending ? 1 : -1));
        TimerDisplay.SuppressEmptySectionsMessage = _timerLoadPendingDepth > 0;
        _vm.IsTimerLoading = _timerLoadPendingDepth > 0;
    }

    /// <summary>
    /// With "always open last timer" on, the newest recent document is opened; otherwise, or when
    /// it is gone, the window keeps its no-timer screen.
    /// </summary>
    private async Task ResolveStartupTimerAsync()
    {
        if (!_alwaysOpenLastTimerOnLaunch)
            return;

        var lastPath = RecentFileService.TryGetLastFilePath();
        if (string.IsNullOrWhiteSpace(lastPath) || !File.Exists(lastPath))
            return;

        UpdateStartupLoadingStatus("Opening timer...", TryGetFileName(lastPath));
        await LoadPresentationFromPathWithStartupStatusAsync(lastPath, showLoadingStatus: false);
    }

    private async void ShowLoadSucceededStatus(string path)
    {
        var version = ++_loadStatusVersion;
        LoadStatusText.Text = $"Opened {TryGetFileName(path)}";
        LoadStatusText.Visibility = Visibility.Visible;
        await Task.Delay(TimeSpan.FromSeconds(3));
        if (version == _loadStatusVersion)
            LoadStatusText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Saves to the current document: the .timer file, or the deck the timer is embedded in.
    /// Throws when there is none or the write fails.
    /// </summary>
    private void SaveCurrentDocument()
    {
        var source = _currentDocumentSource ?? throw new InvalidOperationException("This timer has not been saved yet.");
        if (source.Kind == DocumentSourceKind.PowerPointFile)
        {
            SaveToPowerPointPath(source.Path);
            return;
        }

        PresentationFileService.Save(_vm.ToPresentation(), source.Path);
        _vm.ClearDirty();
        UpdateTitleBar();
        RecentFileService.SaveLastFilePath(source.Path);
    }

    /// <summary>
    /// Embeds the timer in the deck (through PowerPoint when it has the deck open) and makes that
    /// deck the timer's document and PowerPoint association. Throws when the deck cannot be written.
    /// </summary>
    private void SaveToPowerPointPath(string path)
    {
        var presentation = _vm.ToPresentation();
        presentation.PowerPointPath = path;
        if (!_pptService.TrySaveTimerDataToOpenPresentation(path, PowerPointTimerStorageService.ToTimerXml(presentation)))
            PowerPointTimerStorageService.Save(presentation, path);

        if (!string.Equals(_vm.PowerPointPath, path, StringComparison.OrdinalIgnoreCase))
        {
            _vm.PowerPointPath = path;
            OnPowerPointAssociationChanged();
        }

        SetCurrentDocumentSource(DocumentSource.PowerPointFile(path));
        _vm.ClearDirty();
        UpdateTitleBar();
        RecentFileService.SaveLastPowerPointPath(path);
    }

    /// <summary>
    /// Saves quietly to the current document, if there is one; a failure is only logged.
    /// </summary>
    private void PersistPresentationToWorkingFile()
    {
        if (_currentDocumentSource == null)
            return;

        try
        {
            SaveCurrentDocument();
        }
        catch (Exception ex)
        {
            ShareDiagnostics.WriteException("Saving the working file failed", ex);
        }
    }

    private void SetCurrentDocumentSource(DocumentSource? source)
    {
        _currentDocumentSource = source;
        UpdateTitleBar();
    }

    /// <summary>
    /// False shows the no-timer screen (New / Open); true the timer, or "no sections" when empty.
    /// </summary>
    private void SetTimerLoaded(bool loaded) => TimerDisplay.HasLoadedTimer = loaded;

    private void ClearPowerPointAssociation()
    {
        _vm.RunWithoutDirtyTracking(() => _vm.PowerPointPath = null);
        OnPowerPointAssociationChanged();
    }

    private bool ConfirmCreateNewTimer() => ConfirmDiscardUnsavedChanges("New timer", "Creating a new timer");

    private bool ConfirmDiscardUnsavedChanges(string title, string actionDescription)
        => ThemedConfirmationDialog.Show(
            this,
            title,
            $"This timer has unsaved changes. {actionDescription} discards them.",
            "Discard changes",
            "Cancel");

    /// <summary>
    /// True when nothing is shared, or when the user agrees to end sharing (which then stops).
    /// </summary>
    private bool ConfirmEndSharingForDocumentChange(string actionDescription)
    {
        if (_sharingService == null)
            return true;

        if (!ThemedConfirmationDialog.Show(
                this,
                "Stop sharing",
                $"{actionDescription} ends the sharing session that is running.",
                "Stop sharing",
                "Cancel"))
        {
            return false;
        }

        _ = StopSharingAsync();
        return true;
    }

    private string? PromptForPowerPointTimerSource()
    {
        var dialog = new OpenFileDialog
        {
            Title = "New PowerPoint timer",
            Filter = "PowerPoint presentations (*.pptx;*.pptm)|*.pptx;*.pptm"
        };
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private EmbeddedTimerChoice PromptForEmbeddedPowerPointTimerChoice(string path)
    {
        var choice = EmbeddedTimerChoice.Cancel;
        var dialog = CreateThemedPromptWindow("New PowerPoint timer", 540);
        var cancel = CreateThemedDialogButton("Cancel");
        cancel.IsCancel = true;
        var createNew = CreateThemedDialogButton("Create new timer");
        createNew.Click += (_, _) => { choice = EmbeddedTimerChoice.CreateNew; dialog.DialogResult = true; };
        var readExisting = CreateThemedDialogButton("Open its timer");
        readExisting.IsDefault = true;
        readExisting.Click += (_, _) => { choice = EmbeddedTimerChoice.ReadExisting; dialog.DialogResult = true; };
        dialog.Content = CreateThemedPromptContent(
            $"{TryGetFileName(path)} already holds a Timerinator timer.\n\nOpen that timer, or create a new one from the slides? A new timer replaces the saved one when you save.",
            null,
            cancel, createNew, readExisting);
        dialog.Loaded += (_, _) => readExisting.Focus();
        _ = dialog.ShowDialog();
        return choice;
    }

    /// <summary>
    /// Lists the open decks with their status; only a saved deck can be chosen.
    /// </summary>
    private PowerPointTimerPresentationOption? PromptForPowerPointTimerPresentation(IReadOnlyList<PowerPointTimerPresentationOption> options)
    {
        var dialog = CreateThemedPromptWindow("Connect to PowerPoint instance", 640);
        var list = new ListBox
        {
            ItemsSource = options.Select(option => option.DisplayText).ToList(),
            MinHeight = 120,
            MaxHeight = 320,
            Margin = new Thickness(0, 0, 0, 24),
            Background = ThemeBrush("Timerinator.ControlBrush"),
            Foreground = ThemeBrush("Timerinator.TextBrush"),
            BorderBrush = ThemeBrush("Timerinator.BorderBrush")
        };
        var cancel = CreateThemedDialogButton("Cancel");
        cancel.IsCancel = true;
        var connect = CreateThemedDialogButton("Connect");
        connect.IsDefault = true;
        bool CanConnectSelected() => list.SelectedIndex >= 0 && options[list.SelectedIndex].CanConnect;
        list.SelectionChanged += (_, _) => connect.IsEnabled = CanConnectSelected();
        list.MouseDoubleClick += (_, _) => { if (CanConnectSelected()) dialog.DialogResult = true; };
        connect.Click += (_, _) => dialog.DialogResult = true;
        list.SelectedIndex = options.ToList().FindIndex(option => option.CanConnect);
        connect.IsEnabled = CanConnectSelected();
        dialog.Content = CreateThemedPromptContent("Choose the presentation whose timer to open.", list, cancel, connect);
        dialog.Loaded += (_, _) => list.Focus();
        return dialog.ShowDialog() == true && list.SelectedIndex >= 0 ? options[list.SelectedIndex] : null;
    }

    private Window CreateThemedPromptWindow(string title, double width)
    {
        var dialog = new Window
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = ThemeBrush("Timerinator.WindowBrush"),
            Foreground = ThemeBrush("Timerinator.TextBrush"),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            FontSize = SystemFonts.MessageFontSize
        };
        ThemeService.ApplyWindowTheme(dialog);
        return dialog;
    }

    private static StackPanel CreateThemedPromptContent(string message, UIElement? body, params Button[] buttons)
    {
        var content = new StackPanel { Margin = new Thickness(24), Background = ThemeBrush("Timerinator.WindowBrush") };
        content.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrush("Timerinator.TextBrush"),
            Margin = new Thickness(0, 0, 0, body == null ? 24 : 12)
        });
        if (body != null)
            content.Children.Add(body);
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var button in buttons)
            buttonRow.Children.Add(button);
        content.Children.Add(buttonRow);
        return content;
    }

    /// <summary>
    /// Builds a timer from the deck's sections (read from PowerPoint, which opens the deck when
    /// needed) and its notes directives. It is unsaved until saved into the deck.
    /// </summary>
    private bool CreatePowerPointTimerFromPresentation(string path)
    {
        if (!_pptService.IsPresentationOpen(path))
            _pptService.TryOpenPresentation(path);

        var sections = _pptService.TryLoadSectionsByPath(path);
        if (sections.Count == 0)
        {
            ThemedConfirmationDialog.ShowMessage(
                this,
                "New PowerPoint timer",
                $"Timerinator could not read the slides of {TryGetFileName(path)}. Open the presentation in PowerPoint, then try again.",
                "OK");
            return false;
        }

        var notes = _pptService.TryExtractNotesData(path);
        var name = Path.GetFileNameWithoutExtension(path);
        _vm.LoadPresentation(new Presentation
        {
            Name = name,
            Title = name,
            PowerPointPath = path,
            Sections = sections.Select((section, index) =>
            {
                var timerSection = App.ToPresentationSection(section);
                timerSection.ColorHex = section.SuggestedColorHex ?? DefaultSectionColors[index % DefaultSectionColors.Length];
                return timerSection;
            }).ToList()
        });
        _vm.ApplyNotesData(
            notes.SpeakerMap,
            notes.CalloutMap,
            notes.SlideMaximumSecondsMap,
            notes.SlideAnimationStepCountsMap,
            notes.SlideMaximumSecondsBySlideId);

        SetCurrentDocumentSource(DocumentSource.PowerPointFile(path));
        OnPowerPointAssociationChanged();
        SetTimerLoaded(true);
        RecentFileService.SaveLastPowerPointPath(path);
        RefreshSharedPresentationState();
        TimerDisplay.InvalidateVisual();
        return true;
    }

    /// <summary>
    /// The deck that holds the timer becomes its document and its PowerPoint association. A deck
    /// read from PowerPoint is synced at once; otherwise the sync timer reads it once it is open.
    /// </summary>
    private bool LoadPresentationFromEmbeddedPowerPointTimer(Presentation presentation, string powerPointPath, bool fromOpenPresentation)
    {
        presentation.PowerPointPath = powerPointPath;
        _vm.LoadPresentation(presentation);
        SetCurrentDocumentSource(DocumentSource.PowerPointFile(powerPointPath));
        OnPowerPointAssociationChanged();
        SetTimerLoaded(true);
        RecentFileService.SaveLastPowerPointPath(powerPointPath);
        RefreshSharedPresentationState();
        TimerDisplay.InvalidateVisual();
        if (fromOpenPresentation)
            _ = SyncPowerPointTimerFromSourceAsync(initialLoad: true);
        return true;
    }

    private void ShowOpenPresentationTimerReadFailure(string message)
        => ThemedConfirmationDialog.ShowMessage(this, "Connect to PowerPoint instance", message, "OK");

    /// <summary>
    /// The current document's name, else the associated deck's, else the timer's title.
    /// </summary>
    private string GetDefaultSaveFileName()
    {
        var name = _currentDocumentSource != null
            ? Path.GetFileNameWithoutExtension(_currentDocumentSource.Path)
            : !string.IsNullOrWhiteSpace(_vm.PowerPointPath)
                ? Path.GetFileNameWithoutExtension(_vm.PowerPointPath)
                : _vm.SharedDisplayTitle;
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');
        return string.IsNullOrWhiteSpace(name) ? "Timer" : name.Trim();
    }

    private static string TryGetFileName(string path)
    {
        try
        {
            return Path.GetFileName(path);
        }
        catch (ArgumentException)
        {
            return path;
        }
    }
}
