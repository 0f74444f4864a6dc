/*
 * Handles the main window's document commands, section editing, slide navigation and remote-start
 * sessions. Routed commands forward to click handlers, which do one of three things: reset to a
 * default timer, build a timer from a PowerPoint file, or load a .timer or PowerPoint file chosen
 * by picker, by drag-drop or from a running PowerPoint instance. Saving goes through
 * SaveCurrentDocument when a document source is set, and otherwise through a save-as flow that
 * first offers the associated PowerPoint file. The section editor runs modally while live
 * rendering and the PowerPoint sync timer are paused; when accepted, it saves to PowerPoint if
 * needed and refreshes speaker indicators and shared state. Document changes check unsaved edits
 * first and then whether an active sharing session may end.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Timerinator.Services;
using Timerinator.Controls;
using Timerinator.Models;
using Timerinator.Services.PowerPoint;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;
using Timerinator.Views;

namespace Timerinator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pure decision, static and internal so it can be checked without a window. It is true
        /// only when both inputs are true: (true, true) saves to PowerPoint, while (false, true)
        /// keeps the edit in the app only.
        /// </summary>
        internal static bool ShouldSaveEditorChangesToPowerPointTimer(bool isPowerPointTimer, bool editorAccepted)
        {
            return isPowerPointTimer && editorAccepted;
        }

        /// <summary>
        /// Wraps SaveCurrentDocument so a failed write shows a themed message and returns false
        /// instead of throwing. OpenSectionEditor uses that false to report the editor as not
        /// accepted, even though the view model already holds the edits.
        /// </summary>
        private bool TrySaveEditedPowerPointTimer()
        {
            try
            {
                SaveCurrentDocument();
                return true;
            }
            catch (Exception ex)
            {
                ThemedConfirmationDialog.ShowMessage(this, "Save PowerPoint timer", "Timerinator updated the timer in the app, but could not save those changes to PowerPoint.\n\n" + ex.Message, "OK");
                return false;
            }
        }

        /// <summary>
        /// Rebuilds every speaker-dependent output after edits: the display's speaker panel, the
        /// presentation overlay, the current speaker's time chime and the shared-status broadcast.
        /// </summary>
        private void ForceSpeakerIndicatorsRefresh()
        {
            TimerDisplay.ForceSpeakerPanelRefresh();
            UpdatePresentationOverlay();
            UpdateCurrentSpeakerTimeChime();
            BroadcastStatusIfSharing();
        }

        /// <summary>
        /// Raised when the section editor itself changes the PowerPoint structure. Suppression
        /// begins before the pending notification is acknowledged and hidden, so this app-made
        /// change is handled apart from changes noticed by other means.
        /// </summary>
        private void SectionEditor_AppInitiatedPowerPointStructureChanged(object? sender, EventArgs e)
        {
            BeginAppInitiatedPowerPointChangeNotificationSuppression();
            AcknowledgePowerPointChangeNotification();
            HidePowerPointChangeNotification();
        }

        /// <summary>
        /// Requires sharing activation, then asks the sharing service to create a remote-start
        /// session from the current presentation JSON, the activation request and the chosen main
        /// presenter's speaker id. Throws InvalidOperationException when activation is not
        /// confirmed, before any service call.
        /// </summary>
        private async Task<ShareSessionCreated> PrepareRemoteStartSessionAsync(string mainPresenterSpeakerId)
        {
            if (!await EnsureSharingActivatedAsync())
            {
                throw new InvalidOperationException("Activate Timerinator before enabling remote start.");
            }

            var service = new SharingService();
            var created = await service.PrepareRemoteStartAsync(
                GetCurrentPresentationJson(),
                _activationService.GetActivationRequest(),
                mainPresenterSpeakerId);

            // These codes are stored before shared state is refreshed.
            // DisableRemoteStartSessionAsync later reads the session code to end the session on
            // the service and clears all three.
            _vm.RemoteStartSessionCode = created.Code;
            _vm.RemoteStartParticipantCode = created.ParticipantCode;
            _vm.RemoteStartPresenterCode = created.MainPresenterCode;

            RefreshSharedPresentationState();
            return created;
        }

        /// <summary>
        /// Activation is checked first, so when it is not confirmed even the local clearing below
        /// is skipped and an exception is thrown instead.
        /// </summary>
        private async Task DisableRemoteStartSessionAsync()
        {
            if (!await EnsureSharingActivatedAsync())
            {
                throw new InvalidOperationException("Activate Timerinator before disabling remote start.");
            }

            // Only a non-blank session code is sent to the service. With none stored the local
            // codes are still cleared, so a second call just clears values that are already empty.
            if (!string.IsNullOrWhiteSpace(_vm.RemoteStartSessionCode))
            {
                var service = new SharingService();
                await service.DisableRemoteStartAsync(
                    _vm.RemoteStartSessionCode,
                    _activationService.GetActivationRequest());
            }

            // Reached only after the service call returns; if DisableRemoteStartAsync throws, the
            // three codes stay set and shared state is not refreshed.
            _vm.RemoteStartSessionCode = null;
            _vm.RemoteStartParticipantCode = null;
            _vm.RemoteStartPresenterCode = null;
            RefreshSharedPresentationState();
        }

        /// <summary>
        /// Routes a previous/next request in priority order: speaker navigation over the session,
        /// then a stop for other connected clients, then the local slide show, then standalone
        /// sections. For feedback, the session and PowerPoint, a negative direction becomes -1 and
        /// anything else becomes 1, so -3 gives -1 and 0 gives 1.
        /// </summary>
        private void NavigateTimeline(int direction)
        {
            ShareDiagnostics.Write(
                $"NavigateTimeline requested. Direction={direction}; Connected={_vm.IsConnectedAsClient}; Trusted={_vm.IsTrustedSpeaker}; CanSpeakerNavigate={_vm.CanNavigateSlidesAsSpeaker}; PptActive={_vm.IsPptSlideShowActive}; Slide={_vm.CurrentSlideIndexInPresentation}; SlideId={_vm.CurrentSlideId}; CurrentSpeaker={SpeakerDiagnosticsName(_vm.CurrentSpeaker)}; ActiveControl={_vm.ActiveControlSpeakerId}; My={_vm.MySpeakerName}/{_vm.MySpeakerId}");
            // Feedback starts before the branches below decide who handles the request, whenever
            // any of the three navigation permissions is set.
            if (_vm.CanNavigateSlides || _vm.CanNavigateSlidesAsSpeaker || _vm.CanNavigateStandaloneSections)
            {
                TimerDisplay.BeginSlideNavigationFeedback(direction < 0 ? -1 : 1);
            }

            if (_vm.CanNavigateSlidesAsSpeaker)
            {
                // The send task is discarded rather than awaited, and nothing is sent when no
                // connect client exists; the local slide show is not touched on this path.
                _ = _connectClient?.SendSlideNavigationAsync(direction < 0 ? -1 : 1);
                return;
            }

            // A connected client without speaker navigation rights stops here, so it never drives
            // the local slide show or standalone sections.
            if (_vm.IsConnectedAsClient)
            {
                return;
            }

            if (_vm.IsPptSlideShowActive)
            {
                // Records when, in which direction and from which slide and animation step this
                // local request started, before the click is sent to PowerPoint.
                _lastLocalPowerPointNavigationRequestAt = DateTime.Now;
                _lastLocalPowerPointNavigationDirection = direction < 0 ? -1 : 1;
                _lastLocalPowerPointNavigationSlide = _vm.CurrentSlideIndexInPresentation;
                _lastLocalPowerPointNavigationAnimationStep = _vm.CurrentAnimationStep;
                ShareDiagnostics.Write(
                    $"PPT navigation request timestamp. Direction={_lastLocalPowerPointNavigationDirection}; RequestAt={_lastLocalPowerPointNavigationRequestAt:O}; Slide={_lastLocalPowerPointNavigationSlide}; Animation={_lastLocalPowerPointNavigationAnimationStep}");
                _pptService.TryNavigateSlideShowClick(direction < 0 ? -1 : 1, _vm.PowerPointPath);
                return;
            }

            // Without a slide show, the raw, unnormalised direction goes to the view model's
            // standalone section navigation.
            _vm.TryNavigateStandaloneSection(direction);
        }

        /// <summary>
        /// Shows the section editor modally and returns true only when the user accepted it and,
        /// for PowerPoint timers, the save also succeeded. The stopwatch only feeds the PERF
        /// diagnostics lines.
        /// </summary>
        private bool OpenSectionEditor(bool focusSectionsTab = false)
        {
            var perf = System.Diagnostics.Stopwatch.StartNew();
            ShareDiagnostics.Write($"PERF OpenSectionEditor starting. FocusSections={focusSectionsTab}; Sections={_vm.Sections.Count}; Breaks={_vm.Breaks.Count}; Speakers={_vm.Speakers.Count}; SlideSpeakers={_vm.SlideSpeakerMap.Count}; SlideCallouts={_vm.SlideCalloutMap.Count}; PptTimer={_currentDocumentSource?.Kind == DocumentSourceKind.PowerPointFile}; PptSyncTimer={_powerPointSyncTimer.IsEnabled}");
            // Decides both the editor's mode and whether acceptance triggers a PowerPoint save. A
            // null document source counts as not a PowerPoint timer.
            var isPowerPointTimer = _currentDocumentSource?.Kind == DocumentSourceKind.PowerPointFile;
            var dialog = new SectionEditorWindow(_vm, isPowerPointTimer)
            {
                Owner = this
            };
            ShareDiagnostics.Write($"PERF OpenSectionEditor constructed dialog. ElapsedMs={perf.ElapsedMilliseconds}");
            // Subscribed before ShowDialog and removed in the finally block, so this window's
            // handler is detached however the dialog ends.
            dialog.AppInitiatedPowerPointStructureChanged += SectionEditor_AppInitiatedPowerPointStructureChanged;
            if (focusSectionsTab)
            {
                dialog.FocusSectionsTab();
            }

            bool? result = null;
            // The editor can choose or clear the timer's deck; a changed deck is followed below.
            var powerPointPathBeforeEditor = _vm.PowerPointPath;
            // Remembers whether sync was running, so only a timer that this method stopped is
            // resumed afterwards.
            bool restorePowerPointSyncTimer = _powerPointSyncTimer.IsEnabled;
            // The using declaration disposes at the end of the method, so rendering stays
            // suspended through the finally block and the InvalidateVisual call below.
            using var liveRenderingSuspension = TimerDisplay.SuspendLiveRendering();
            if (restorePowerPointSyncTimer)
            {
                _powerPointSyncTimer.Stop();
            }
            ShareDiagnostics.Write($"PERF OpenSectionEditor showing dialog. ElapsedMs={perf.ElapsedMilliseconds}; RenderingSuspended=true; PptSyncPaused={restorePowerPointSyncTimer}");
            try
            {
                result = dialog.ShowDialog();
                ShareDiagnostics.Write($"PERF OpenSectionEditor ShowDialog returned. ElapsedMs={perf.ElapsedMilliseconds}; Result={result}");
                // Cancelling or closing the editor leaves result false or null and skips both
                // saving and the refreshes.
                if (result == true)
                {
                    // Inside this branch the second argument is always true, so the decision
                    // reduces to isPowerPointTimer. A failed save turns the result into false and
                    // skips the refreshes.
                    if (ShouldSaveEditorChangesToPowerPointTimer(isPowerPointTimer, result == true) && !TrySaveEditedPowerPointTimer())
                    {
                        result = false;
                    }
                    else
                    {
                        RefreshSharedPresentationState();
                        ForceSpeakerIndicatorsRefresh();
                    }

                    if (!string.Equals(powerPointPathBeforeEditor, _vm.PowerPointPath, StringComparison.Ordinal))
                    {
                        OnPowerPointAssociationChanged();
                    }
                }
            }
            finally
            {
                dialog.AppInitiatedPowerPointStructureChanged -= SectionEditor_AppInitiatedPowerPointStructureChanged;
                // Resumed through UpdatePowerPointSyncTimer only when it was running before the
                // dialog opened.
                if (restorePowerPointSyncTimer)
                {
                    UpdatePowerPointSyncTimer();
                }
                ShareDiagnostics.Write($"PERF OpenSectionEditor cleanup completed. ElapsedMs={perf.ElapsedMilliseconds}; PptSyncTimer={_powerPointSyncTimer.IsEnabled}");
            }

            TimerDisplay.InvalidateVisual();
            return result == true;
        }

        /// <summary>
        /// These routed-command handlers forward to the matching click handlers, so menus,
        /// shortcuts and buttons share one path.
        /// </summary>
        private void New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            New_Click(sender, e);
        }

        private void NewPowerPointTimer_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NewPowerPointTimer_Click(sender, e);
        }

        /// <summary>
        /// The unsaved-changes check runs before the sharing check, and either refusal leaves the
        /// current document untouched. Clearing the PowerPoint association and the document source
        /// before loading defaults means a later Save falls through to save-as.
        /// </summary>
        private void New_Click(object sender, RoutedEventArgs e)
        {
            // Only confirm if there are unsaved changes
            if (_vm.IsDirty && !ConfirmCreateNewTimer())
                return;
            if (!ConfirmEndSharingForDocumentChange("Creating a new timer"))
                return;

            ClearPowerPointAssociation();
            SetCurrentDocumentSource(null);
            _vm.LoadDefaultPresentation();
            SetTimerLoaded(true);
            UpdateTitleBar();
            RefreshSharedPresentationState();
            TimerDisplay.InvalidateVisual();
        }

        /// <summary>
        /// Prompts for the source presentation after the unsaved-changes check but before the
        /// sharing check, so cancelling the picker never asks about ending sharing.
        /// </summary>
        private async void NewPowerPointTimer_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.IsDirty && !ConfirmCreateNewTimer())
                return;

            var path = PromptForPowerPointTimerSource();
            if (string.IsNullOrWhiteSpace(path))
                return;
            if (!ConfirmEndSharingForDocumentChange("Creating a new PowerPoint timer"))
                return;

            // If the presentation already holds timer data, the user can read it or cancel. Any
            // other choice falls through to creating a fresh timer from the slides.
            if (PowerPointTimerStorageService.ContainsTimerData(path))
            {
                var choice = PromptForEmbeddedPowerPointTimerChoice(path);
                if (choice == EmbeddedTimerChoice.Cancel)
                    return;
                if (choice == EmbeddedTimerChoice.ReadExisting)
                {
                    await LoadPresentationFromPowerPointPathWithStartupStatusAsync(path, true, true);
                    return;
                }
            }

            // The pending flag is set around creation and cleared in finally, even if
            // CreatePowerPointTimerFromPresentation throws.
            SetExternalTimerLoadPending(true);
            try
            {
                CreatePowerPointTimerFromPresentation(path);
            }
            finally
            {
                SetExternalTimerLoadPending(false);
            }
        }

        private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Load_Click(sender, e);
        }

        private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Save_Click(sender, e);
        }

        private void SaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SaveAs_Click(sender, e);
        }

        /// <summary>
        /// At the end of a session, stats are written back to the current .timer or PowerPoint
        /// source. With no source there is nowhere to save, so only the title bar is refreshed.
        /// </summary>
        private void OnPresentationSessionCompleted(object sender, EventArgs e)
        {
            // Save the updated speaker stats back to the .timer file or PowerPoint
            if (_currentDocumentSource != null)
            {
                try
                {
                    SaveCurrentDocument();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to save presentation timing stats:\n" + ex.Message, "Timerinator",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                UpdateTitleBar();
            }
        }

        private void OnEditTimerRequested(object sender, EventArgs e)
        {
            OpenSectionEditor();
        }

        private void OnNewTimerRequested(object sender, EventArgs e)
        {
            // Passes this window and a new RoutedEventArgs; the click handlers do not read their
            // arguments.
            New_Click(this, new RoutedEventArgs());
        }

        private void OnOpenTimerRequested(object sender, EventArgs e)
        {
            Load_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// With a known source, saves in place and reports failures in a message box. With none, it
        /// falls into the save-as flow.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_currentDocumentSource != null)
            {
                try
                {
                    SaveCurrentDocument();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to save:\n" + ex.Message, "Timerinator",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                SaveAs_Click(sender, e);
            }
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            SaveAsWithFileTypeFilter();
        }

        /// <summary>
        /// The picker accepts .timer, .pptx and .pptm files. The chosen path goes through the same
        /// load call as drag-drop, including the discard-changes question.
        /// </summary>
        private async void Load_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Load Timer",
                Filter = "Timerinator and PowerPoint files (*.timer;*.pptx;*.pptm)|*.timer;*.pptx;*.pptm|Timerinator files (*.timer)|*.timer|PowerPoint files (*.pptx;*.pptm)|*.pptx;*.pptm"
            };

            if (dialog.ShowDialog(this) == true)
            {
                await LoadPresentationFromPathWithStartupStatusAsync(dialog.FileName, askToDiscardChanges: true, treatStartupTimerAsNewTimer: true, showSucceededStatus: true);
            }
        }

        // --- Open timer by drag-and-drop anywhere on the main window ------------

        private void Window_FileDragEnter(object sender, DragEventArgs e)
        {
            SetFileDropEffect(e);
        }

        private void Window_FileDragOver(object sender, DragEventArgs e)
        {
            SetFileDropEffect(e);
        }

        /// <summary>
        /// Only marks the event handled; no drag state was set on enter that would need undoing.
        /// </summary>
        private void Window_FileDragLeave(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Effects and Handled are set even for rejected drops, and only a single, existing,
        /// supported file is loaded.
        /// </summary>
        private async void Window_FileDrop(object sender, DragEventArgs e)
        {
            var path = GetSingleDroppedTimerPath(e);
            SetFileDropEffect(e);
            e.Handled = true;
            if (string.IsNullOrWhiteSpace(path))
                return;

            await LoadPresentationFromPathWithStartupStatusAsync(path, askToDiscardChanges: true, treatStartupTimerAsNewTimer: true, showSucceededStatus: true);
        }

        /// <summary>
        /// Called on enter, over and drop, so the cursor shows Copy only while exactly one
        /// supported file is dragged.
        /// </summary>
        private static void SetFileDropEffect(DragEventArgs e)
        {
            e.Effects = GetSingleDroppedTimerPath(e) != null ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Returns null for non-file data, for more than one file (two .timer files, for example)
        /// and for unsupported or missing files, so callers need only a null check.
        /// </summary>
        private static string? GetSingleDroppedTimerPath(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return null;
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths || paths.Length != 1)
                return null;
            var path = paths[0];
            if (!IsSupportedTimerDropPath(path))
                return null;
            return path;
        }

        /// <summary>
        /// The file must exist. The .timer extension matches case-insensitively, so Talk.TIMER
        /// passes. PowerPoint files qualify when the storage service accepts them as a current or
        /// legacy format.
        /// </summary>
        private static bool IsSupportedTimerDropPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return false;
            if (string.Equals(Path.GetExtension(path), ".timer", StringComparison.OrdinalIgnoreCase))
                return true;
            return PowerPointTimerStorageService.IsSupportedPowerPointFile(path)
                   || PowerPointTimerStorageService.IsLegacyPowerPointFile(path);
        }

        /// <summary>
        /// Lists every presentation PowerPoint has open and probes each one for timer data to build
        /// its status line. The probe's out values are discarded; only its success flag is used. A
        /// selection without a saved path is treated like cancelling.
        /// </summary>
        private async void OpenFromPowerPointInstance_Click(object sender, RoutedEventArgs e)
        {
            var allPresentations = _pptService.TryGetAllPresentationInfos();
            var presentations = allPresentations
                .Select(info => CreatePowerPointTimerPresentationOption(info, path =>
                {
                    return _pptService.TryLoadTimerDataFromOpenPresentation(path, out _, out _);
                }))
                .ToList();

            if (presentations.Count == 0)
            {
                MessageBox.Show(
                    "PowerPoint does not have any open presentations. Open a presentation in PowerPoint, then try again.",
                    "Connect to PowerPoint instance",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var selected = PromptForPowerPointTimerPresentation(presentations);
            if (selected?.FullPath == null)
                return;

            // The open runs inside the startup loading status, so progress text shows while
            // PowerPoint is read.
            await RunWithStartupLoadingStatusAsync(
                "Connecting to PowerPoint timer...",
                "Reading open presentation timer data",
                () => OpenSelectedPowerPointTimerInstance(selected));
        }

        /// <summary>
        /// Reads the open presentation's embedded timer first; on success it loads the timer and
        /// starts the associated slide show. New sections are created only for a presentation that
        /// had no timer data when listed (PowerPoint reports a deck without a timer as unreadable
        /// too, so the read error alone does not refuse).
        /// </summary>
        private bool OpenSelectedPowerPointTimerInstance(PowerPointTimerPresentationOption selected)
        {
            if (selected.FullPath == null)
                return false;

            if (_pptService.TryLoadTimerDataFromOpenPresentation(selected.FullPath, out var presentation, out var readError))
            {
                var loaded = LoadPresentationFromEmbeddedPowerPointTimer(presentation!, selected.FullPath, true);
                if (loaded)
                    TryStartAssociatedPowerPointSlideShow();
                return loaded;
            }

            // If the earlier probe saw timer data, creation is refused and a failure is shown, so
            // existing embedded data is not replaced.
            if (selected.HasTimerData)
            {
                ShowOpenPresentationTimerReadFailure(readError ?? "PowerPoint found the open presentation, but Timerinator could not read its current embedded timer metadata.");
                return false;
            }

            // The loading text switches to section creation before the timer is built from the
            // slides.
            UpdateStartupLoadingStatus("Connecting to PowerPoint timer...", "Creating timer sections");
            var createdOnOpen = CreatePowerPointTimerFromPresentation(selected.FullPath);
            if (createdOnOpen)
                TryStartAssociatedPowerPointSlideShow();
            return createdOnOpen;
        }

        /// <summary>
        /// Builds one picker entry. Timer data is probed only when a path exists, so unsaved
        /// presentations never reach the probe. For example, a blank path gives HasPath false,
        /// HasTimerData false and the "save first" status.
        /// </summary>
        internal static PowerPointTimerPresentationOption CreatePowerPointTimerPresentationOption(
            PptPresentationInfo info,
            Func<string, bool> hasOpenTimerData)
        {
            ArgumentNullException.ThrowIfNull(hasOpenTimerData);

            var hasPath = !string.IsNullOrWhiteSpace(info.FullPath);
            var hasTimerData = hasPath && hasOpenTimerData(info.FullPath!);
            var status = !hasPath
                ? "Save this presentation in PowerPoint before connecting"
                : hasTimerData
                    ? "Contains Timerinator data"
                    : "No Timerinator data - Timerinator will create it when you save";
            return new PowerPointTimerPresentationOption(info.Title, info.FullPath, hasTimerData, hasPath, status);
        }

        /// <summary>
        /// Offers the associated PowerPoint file first: true saves there, null (Cancel, Escape or
        /// closing) aborts, and false opens a file picker. In the picker, the chosen extension
        /// decides the format: a supported PowerPoint path is embedded, and anything else is saved
        /// as a .timer file.
        /// </summary>
        private void SaveAsWithFileTypeFilter()
        {
            var defaultName = GetDefaultSaveFileName();
            var associatedPowerPointPath = GetAssociatedPowerPointPath();
            var savePowerPointChoice = PromptSaveToAssociatedPowerPoint(associatedPowerPointPath);
            if (savePowerPointChoice == true)
            {
                SaveAsPowerPoint(associatedPowerPointPath);
                return;
            }

            if (savePowerPointChoice == null)
                return;

            var dialog = new SaveFileDialog
            {
                Title = "Save timer as",
                Filter = "Timerinator files (*.timer)|*.timer|PowerPoint presentations (*.pptx)|*.pptx|PowerPoint macro-enabled presentations (*.pptm)|*.pptm",
                DefaultExt = ".timer",
                AddExtension = true,
                OverwritePrompt = false,
                FileName = defaultName
            };

            if (dialog.ShowDialog(this) == true)
            {
                if (PowerPointTimerStorageService.IsSupportedPowerPointFile(dialog.FileName))
                {
                    SaveAsPowerPoint(dialog.FileName);
                    return;
                }

                try
                {
                    // Source, dirty flag, title and recent path change only after Save returns, so
                    // a failed write keeps the previous source and dirty state.
                    PresentationFileService.Save(_vm.ToPresentation(), dialog.FileName);
                    SetCurrentDocumentSource(DocumentSource.TimerFile(dialog.FileName));
                    _vm.ClearDirty();
                    UpdateTitleBar();
                    RecentFileService.SaveLastFilePath(dialog.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed to save:\n" + ex.Message, "Timerinator",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Embedding needs an existing presentation; a path that does not exist is rejected with a
        /// hint instead of being created. Failures from SaveToPowerPointPath are shown, not
        /// rethrown.
        /// </summary>
        private void SaveAsPowerPoint(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    MessageBox.Show(
                        "Choose an existing PowerPoint presentation. Timerinator embeds timer data into an existing .pptx or .pptm file.",
                        "Embed in PowerPoint",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                SaveToPowerPointPath(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to embed in PowerPoint:\n" + ex.Message, "Timerinator",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds a themed three-button dialog in code, and returns false at once when there is no
        /// associated path so save-as goes straight to the picker. Both choice buttons record their
        /// choice and then set DialogResult to true.
        /// </summary>
        private bool? PromptSaveToAssociatedPowerPoint(string? associatedPowerPointPath)
        {
            if (string.IsNullOrWhiteSpace(associatedPowerPointPath))
                return false;

            var dialog = new Window
            {
                Title = "Save as",
                Width = 540,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = ThemeBrush("Timerinator.WindowBrush"),
                Foreground = ThemeBrush("Timerinator.TextBrush"),
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = SystemFonts.MessageFontSize
            };
            ThemeService.ApplyWindowTheme(dialog);
            System.Windows.Automation.AutomationProperties.SetName(dialog, "Save as");
            bool? result = null;
            var text = new System.Windows.Controls.TextBlock
            {
                Text = $"Save this timer into the associated PowerPoint presentation?\n\n{associatedPowerPointPath}\n\nChoose \"Pick another file\" to save a .timer file or embed into a different PowerPoint presentation.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrush("Timerinator.TextBrush"),
                Margin = new Thickness(0, 0, 0, 24)
            };
            var cancel = CreateThemedDialogButton("Cancel");
            cancel.IsCancel = true;
            System.Windows.Automation.AutomationProperties.SetName(cancel, "Cancel");
            var openPicker = CreateThemedDialogButton("Pick another file");
            openPicker.MinWidth = 140;
            System.Windows.Automation.AutomationProperties.SetName(openPicker, "Pick another file");
            openPicker.Click += (_, _) =>
            {
                result = false;
                dialog.DialogResult = true;
            };
            var saveButton = CreateThemedDialogButton("Save to PowerPoint");
            saveButton.MinWidth = 140;
            saveButton.IsDefault = true;
            System.Windows.Automation.AutomationProperties.SetName(saveButton, "Save to associated PowerPoint presentation");
            saveButton.Click += (_, _) =>
            {
                result = true;
                dialog.DialogResult = true;
            };
            var buttons = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };
            buttons.Children.Add(cancel);
            buttons.Children.Add(openPicker);
            buttons.Children.Add(saveButton);
            dialog.Content = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(24),
                Background = ThemeBrush("Timerinator.WindowBrush"),
                Children = { text, buttons }
            };
            // Initial keyboard focus goes to the save-to-PowerPoint button.
            dialog.Loaded += (_, _) => saveButton.Focus();

            // ShowDialog returns true only from the two choice buttons, which always set result
            // first. Cancel, Escape or closing give null.
            return dialog.ShowDialog() == true ? result : null;
        }

        /// <summary>
        /// Returns the view model's PowerPoint path only when it is non-blank, a supported format
        /// and still on disk. Otherwise it returns null, which makes save-as skip the
        /// associated-file prompt.
        /// </summary>
        private string? GetAssociatedPowerPointPath()
        {
            if (!string.IsNullOrWhiteSpace(_vm.PowerPointPath)
                && PowerPointTimerStorageService.IsSupportedPowerPointFile(_vm.PowerPointPath)
                && File.Exists(_vm.PowerPointPath))
            {
                return _vm.PowerPointPath;
            }

            return null;
        }
    }
}
