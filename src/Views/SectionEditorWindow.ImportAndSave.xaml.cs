/*
 * The editor's change notification, its small helpers (hours-and-minutes text, row numbering, grid
 * commits, the STA worker for PowerPoint calls), break deletion and drag-to-reorder, the PowerPoint
 * file and import actions, and Save and Cancel. Save is the only place the view model is written:
 * it copies the settings, replaces the sections and breaks, hands the speakers and slide maps to
 * ApplySpeakers and moves the deck's sections to the order the rows now have. Cancel writes nothing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;
using Timerinator.ViewModels;

namespace Timerinator.Views;

public partial class SectionEditorWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// New sections cycle through these colours by their position.
    /// </summary>
    private static readonly string[] _defaultColors =
    {
        "#4CAF50", "#1E88E5", "#FB8C00", "#8E24AA", "#E53935", "#00ACC1", "#6D4C41", "#546E7A"
    };

    /// <summary>
    /// Set while an import is running, so a second click on Import is ignored until the first one
    /// finishes, including its awaits.
    /// </summary>
    private bool _isImporting;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Takes the property name explicitly rather than through CallerMemberName, so every caller
    /// must pass it.
    /// </summary>
    private void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// A speaker row's fields when its edit began, restored by Cancel.
    /// </summary>
    private sealed record SpeakerEditSnapshot(string Name, string Initials, string ColorHex, string? AvatarDataUrl);

    private readonly record struct AverageAllocationResult(bool Applied, string Message);

    private void InitializeStartTimeInputs()
    {
        // Shows the view model's start time as 24-hour HH:mm, or empty text when none is
        // scheduled.
        TxtStartTime.Text = FormatStartTime(_vm.ScheduledStartTime);
    }

    /// <summary>
    /// Uses the invariant culture, so the text round-trips through ParseStartTime, for example
    /// 09:05.
    /// </summary>
    private static string FormatStartTime(TimeOnly? time) => time?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// Blank or unreadable text means no scheduled start.
    /// </summary>
    private static TimeOnly? ParseStartTime(string? text) =>
        TimeOnly.TryParse(text?.Trim(), CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var time) ? time : null;

    private void TxtStartTime_LostFocus(object sender, RoutedEventArgs e)
    {
        // Normalises the box on leaving it. For example " 9:05 " becomes "09:05", and unreadable
        // text clears the box, which matches how Save reads it.
        TxtStartTime.Text = FormatStartTime(ParseStartTime(TxtStartTime.Text));
    }

    /// <summary>
    /// Delegates to SectionRow so editor totals use the same text format as section rows. Negative
    /// minutes show as zero.
    /// </summary>
    private static string FormatHoursMinutes(int minutes) => SectionRow.FormatDurationMinutes(minutes);

    /// <summary>
    /// Blank text reads as 0; seconds round up to whole minutes.
    /// </summary>
    private static bool TryParseDurationMinutes(string? text, out int minutes)
    {
        bool parsed = DurationInput.TryParseSeconds(text, out int seconds, emptyAsZero: true);
        // The minutes are set from the out value even when parsing fails, so callers must decide
        // by the returned flag.
        minutes = DurationInput.SecondsToWholeMinutes(seconds);
        return parsed;
    }

    private void CaptureCommittedPowerPointSectionOrder()
    {
        // Records the deck's section order as the first-slide ids of linked rows. Ids of 0 or less
        // mark rows with no deck section and are left out. Save compares against this baseline.
        _committedPowerPointSectionOrder = _rows.Select(r => r.PowerPointSectionFirstSlideId).Where(id => id > 0).ToList();
    }

    private async void SectionEditorWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Measures the time since the constructor recorded its timestamp.
        LogPerformance($"SectionEditor loaded. ElapsedMs={Stopwatch.GetElapsedTime(_constructorStartTimestamp).TotalMilliseconds:F0}");
        UpdateSpeakerSearchResults();
        try
        {
            // Any failure here is logged and swallowed, because an exception leaving an async void
            // handler would go unhandled on the dispatcher.
            await ResolveBreakSlideIndexesAsync();
        }
        catch (Exception ex)
        {
            LogPerformance($"Break slide index resolution failed. Error={ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// PowerPoint is reached over COM, which needs a single-threaded apartment; the work runs on
    /// its own background thread so the window stays responsive.
    /// </summary>
    private static Task<T> RunOnStaThreadAsync<T>(Func<T> work)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the worker
        // thread when SetResult is called.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                // The result or exception is routed into the task, so awaiting it returns the
                // value or rethrows the error on the caller's side.
                completion.SetResult(work());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive if a call is still running when
            // the app exits.
            IsBackground = true
        };
        // The apartment state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    private void RenumberRows()
    {
        // Row numbers are one-based and follow the collection order.
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].RowNumber = i + 1;
    }

    private void RenumberBreakRows()
    {
        for (int i = 0; i < _breakRows.Count; i++)
            _breakRows[i].RowNumber = i + 1;
    }

    private static void CommitGridEdits(DataGrid grid)
    {
        // Commits the cell and then the row, so text still in an editing cell reaches the bound
        // row object before it is read or moved.
        grid.CommitEdit(DataGridEditingUnit.Cell, true);
        grid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        // Walks up the visual tree and returns null when no ancestor is a T, for example after a
        // click on empty grid space.
        while (child != null && child is not T)
            child = VisualTreeHelper.GetParent(child);
        return child as T;
    }

    /// <summary>
    /// Renumbering happens in BreakRows_CollectionChanged; the selection moves to the row now at
    /// the removed position, or to the last row.
    /// </summary>
    private void DeleteBreakRow(BreakRow row)
    {
        int removedAt = _breakRows.IndexOf(row);
        if (removedAt < 0)
            return;

        _breakRows.RemoveAt(removedAt);
        // With rows A, B and C, deleting C selects B (index min(2, 1)), and deleting A selects B,
        // which moved up into index 0.
        if (_breakRows.Count > 0)
            BreakGrid.SelectedIndex = Math.Min(removedAt, _breakRows.Count - 1);
    }

    #region Break drag-and-drop (mirrors the section handlers)

    private void BreakGrid_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // Each press clears the previous drag state. The start point is taken relative to the
        // window, as MouseMove measures it.
        _breakDragStartPoint = e.GetPosition(null);
        _breakDragSourceRow = null;
        _breakDragSourceContainer = null;

        // A press on an interactive element records no source row, so MouseMove never starts a
        // drag and the control keeps the click.
        if (IsInteractiveElement(e.OriginalSource as DependencyObject))
            return;

        var dataGridRow = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
        _breakDragSourceRow = dataGridRow?.Item as BreakRow;
        _breakDragSourceContainer = dataGridRow;
    }

    private void BreakGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || !_breakDragStartPoint.HasValue || _breakDragSourceRow == null)
            return;

        var dragDelta = _breakDragStartPoint.Value - e.GetPosition(null);
        // Movement below the system drag distance on both axes is treated as a click, not a drag.
        if (Math.Abs(dragDelta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(dragDelta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Pending edits are committed before the row is dragged away from its editing cell.
        CommitGridEdits(BreakGrid);

        _isBreakDragActive = true;
        CreateBreakDragAdorners(e.GetPosition(BreakGrid));
        Mouse.OverrideCursor = Cursors.SizeNS;
        try
        {
            // DoDragDrop blocks until the drop or cancel, and runs the DragOver, Drop and
            // GiveFeedback handlers meanwhile. The finally block resets the state in every case.
            DragDrop.DoDragDrop(BreakGrid, _breakDragSourceRow, DragDropEffects.Move);
        }
        finally
        {
            _isBreakDragActive = false;
            Mouse.OverrideCursor = null;
            ClearBreakDragAdorners();
            _breakDragSourceRow = null;
            _breakDragSourceContainer = null;
            _breakDragStartPoint = null;
            _breakDropIndex = -1;
        }
    }

    private void BreakGrid_DragOver(object? sender, DragEventArgs e)
    {
        // Only BreakRow data may be moved. Marking the event handled keeps the grid's own handling
        // from replacing these effects.
        e.Effects = e.Data.GetDataPresent(typeof(BreakRow))
            ? DragDropEffects.Move
            : DragDropEffects.None;

        if (e.Effects == DragDropEffects.Move)
            UpdateBreakDragFeedback(e.GetPosition(BreakGrid));

        e.Handled = true;
    }

    private void BreakGrid_Drop(object? sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(BreakRow)) is not BreakRow sourceRow)
            return;

        int from = _breakRows.IndexOf(sourceRow);
        // Uses the index computed during DragOver when there is one. Otherwise it is computed from
        // the drop position.
        int insertionIndex = _breakDropIndex >= 0
            ? _breakDropIndex
            : GetBreakInsertionIndex(e.GetPosition(BreakGrid));
        if (from < 0 || insertionIndex < 0)
            return;

        // The insertion index is a gap counted before removal, so moving down shifts it by one.
        // For rows A B C D, dropping A in gap 3 gives 2 and then B C A D.
        if (from < insertionIndex)
            insertionIndex--;

        // A drop after the last row gives gap Count, which becomes Count-1 here, so the row ends
        // up last.
        insertionIndex = Math.Clamp(insertionIndex, 0, _breakRows.Count - 1);
        if (from == insertionIndex)
            return;

        if (TryMoveBreakRow(sourceRow, insertionIndex))
            e.Handled = true;
    }

    private void BreakGrid_GiveFeedback(object? sender, GiveFeedbackEventArgs e)
    {
        // Only this window's break drag overrides the cursor, so it stays a vertical resize arrow
        // instead of the default drag cursors.
        if (!_isBreakDragActive)
            return;

        e.UseDefaultCursors = false;
        Mouse.SetCursor(Cursors.SizeNS);
        e.Handled = true;
    }

    private bool TryMoveBreakRow(BreakRow row, int targetIndex)
    {
        int from = _breakRows.IndexOf(row);
        if (from < 0) return false;

        // Clamped again because callers may pass any target index.
        int boundedTarget = Math.Clamp(targetIndex, 0, _breakRows.Count - 1);
        if (from == boundedTarget) return true;

        _breakRows.Move(from, boundedTarget);
        BreakGrid.SelectedItem = row;
        BreakGrid.ScrollIntoView(row);
        return true;
    }

    #endregion

    #region PowerPoint file and import

    private void BrowsePresentation_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose the PowerPoint presentation",
            Filter = "PowerPoint presentations (*.pptx;*.pptm;*.ppt)|*.pptx;*.pptm;*.ppt|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        PresentationPath = dialog.FileName;
        UpdatePowerPointAvailability();
    }

    private void ClearPresentation_Click(object sender, RoutedEventArgs e)
    {
        // With no path, Import reads the running slide show instead of a file.
        PresentationPath = null;
        UpdatePowerPointAvailability();
    }

    /// <summary>
    /// Reads the sections of the chosen deck (or, with no file chosen, of the running slide show),
    /// merges them into the rows by the view model's own matching rules, and with a file also
    /// takes its notes: speakers, callouts and slide timing directives.
    /// </summary>
    private async void ImportPpt_Click(object sender, RoutedEventArgs e)
    {
        if (_isImporting)
            return;

        _isImporting = true;
        // Commits pending edits first, so the merge sees the latest values.
        CommitGridEdits(SectionGrid);
        // The path is copied to a local before the lambda, so the worker thread reads a fixed
        // value rather than the window's field.
        string path = _presentationPath;
        try
        {
            // Both reads run on one STA thread. Without a path, notes are null.
            var (sections, notes) = await RunOnStaThreadAsync(() => string.IsNullOrWhiteSpace(path)
                ? (_powerPointService.TryLoadSectionsFromSlideShow(), (PptNotesData?)null)
                : (_powerPointService.TryLoadSectionsByPath(path), _powerPointService.TryExtractNotesData(path)));
            LogPerformance($"SectionEditor import read. Sections={sections.Count}; HasNotes={notes != null}");
            // When nothing is found, the rows stay as they were, and the finally block still
            // clears the import flag.
            if (sections.Count == 0)
            {
                MessageBox.Show(this, "No sections were found. Open the presentation in PowerPoint and try again.",
                    "Timerinator - PowerPoint", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Order matters. The rows are merged, the notes applied, and then the baseline order
            // is captured from the merged rows, so Save computes moves relative to the deck as
            // just read.
            ApplyImportedSections(sections);
            if (notes != null)
                ApplyImportedNotes(notes);
            CaptureCommittedPowerPointSectionOrder();
            await ResolveBreakSlideIndexesAsync();
        }
        catch (Exception ex)
        {
            LogPerformance($"SectionEditor import failed. Error={ex.GetType().Name}: {ex.Message}");
            MessageBox.Show(this, "Importing from PowerPoint failed: " + ex.Message,
                "Timerinator - PowerPoint", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _isImporting = false;
        }
    }

    private void ApplyImportedSections(IReadOnlyList<PptSectionInfo> sections)
    {
        // Rows are converted to sections so MainViewModel can match on model objects. Each index
        // in used is matched at most once.
        var existing = _rows.Select(r => r.ToSection()).ToList();
        var used = new HashSet<int>();
        var merged = new List<SectionRow>();
        for (int i = 0; i < sections.Count; i++)
        {
            int existingIndex = MainViewModel.FindMatchingSectionIndex(sections[i], i, existing, used);
            PresentationSection section;
            if (existingIndex >= 0)
            {
                used.Add(existingIndex);
                section = existing[existingIndex];
                // A matched section keeps its edited values and is updated with the deck's data.
                MainViewModel.ApplyPowerPointSectionData(section, sections[i], i, isNewSection: false);
            }
            else
            {
                section = MainViewModel.CreateTimerSectionFromPowerPoint(sections[i], i);
            }
            // Rows are rebuilt in deck order, numbered from 1. Existing rows that matched no deck
            // section are not carried over.
            merged.Add(SectionRow.FromSection(section, i + 1));
        }

        // The collection is replaced only after the whole merge has been built.
        _rows.Clear();
        foreach (SectionRow row in merged)
            _rows.Add(row);
    }

    /// <summary>
    /// A speaker named in the notes that no row matches is added, from the speaker cache when it
    /// knows the name.
    /// </summary>
    private void ApplyImportedNotes(PptNotesData notes)
    {
        // The notes' maps are copied into new dictionaries for the editor to keep.
        _importedSlideSpeakers = new Dictionary<int, string>(notes.SpeakerMap);
        _importedSlideCallouts = new Dictionary<int, string>(notes.CalloutMap);
        _importedSlideMaximumSeconds = new Dictionary<int, double>(notes.SlideMaximumSecondsMap);
        _importedSlideAnimationStepCounts = new Dictionary<int, int>(notes.SlideAnimationStepCountsMap);
        _importedSlideMaximumSecondsBySlideId = new Dictionary<int, double>(notes.SlideMaximumSecondsBySlideId);
        _pendingSpeakerReplacements.Clear();

        // The distinct pass ignores case, so "SAM" and "sam" add at most one row.
        foreach (string speakerRef in _importedSlideSpeakers.Values.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (_speakerRows.Any(row => SpeakerMatchesRef(row, speakerRef)))
                continue;

            SpeakerRow? cached = _speakerCacheRows.FirstOrDefault(row => SpeakerMatchesRef(row, speakerRef));
            // A cached speaker is copied through ToSpeaker and FromSpeaker and keeps its id.
            // Otherwise a new row uses the trimmed reference as its name, and its colour is picked
            // by count: 3 rows give index 3, and 9 rows give index 1.
            _speakerRows.Add(cached != null
                ? SpeakerRow.FromSpeaker(cached.ToSpeaker())
                : new SpeakerRow { Name = speakerRef.Trim(), ColorHex = _defaultColors[_speakerRows.Count % _defaultColors.Length] });
        }
    }

    private static bool SpeakerMatchesRef(SpeakerRow row, string speakerRef)
    {
        string reference = speakerRef.Trim();
        // Matches on the id, the trimmed name or the initials, all ignoring case. The initials are
        // compared untrimmed.
        return string.Equals(row.Id, reference, StringComparison.OrdinalIgnoreCase)
            || string.Equals(row.Name?.Trim(), reference, StringComparison.OrdinalIgnoreCase)
            || string.Equals(row.Initials, reference, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The deck's sections are in the committed order; the rows' linked sections must end in the
    /// rows' order, with sections whose rows were deleted staying where they are. Each move puts
    /// one section at its final zero-based index, working from the top.
    /// </summary>
    private static List<PowerPointSectionMove> BuildPowerPointSectionMoves(IEnumerable<int> committedOrder, IEnumerable<int> editedOrder)
    {
        var current = committedOrder.Distinct().ToList();
        // Keeps edited ids that the deck still has, in row order. Ids unknown to the baseline are
        // ignored.
        var kept = editedOrder.Where(current.Contains).Distinct().ToList();
        var target = current.ToList();
        // With current [10,20,30,40] and edited [30,10,40], kept is [30,10,40], slots are [0,2,3]
        // and target is [30,20,10,40]. Section 20, whose row was deleted, stays in slot 1.
        var slots = Enumerable.Range(0, current.Count).Where(i => kept.Contains(current[i])).ToList();
        for (int i = 0; i < slots.Count; i++)
            target[slots[i]] = kept[i];

        var moves = new List<PowerPointSectionMove>();
        for (int i = 0; i < target.Count; i++)
        {
            if (current[i] == target[i])
                continue;
            // Each move is applied to current so later comparisons see it. In the example the
            // moves are (30,0) then (20,1).
            current.Remove(target[i]);
            current.Insert(i, target[i]);
            moves.Add(new PowerPointSectionMove(target[i], i));
        }
        return moves;
    }

    private void MovePowerPointSections(IReadOnlyList<PowerPointSectionMove> moves)
    {
        // Raised once, before any section is moved.
        AppInitiatedPowerPointStructureChanged?.Invoke(this, EventArgs.Empty);
        string? error = null;
        foreach (PowerPointSectionMove move in moves)
        {
            // Stops at the first failure and keeps its message. Later moves are not attempted.
            if (!_powerPointService.TryMoveSectionByFirstSlideId(_presentationPath, move.FirstSlideId, move.TargetIndex0Based, out error))
                break;
            // Cleared after each success, so only a failing move leaves an error.
            error = null;
        }
        LogPerformance($"SectionEditor section moves. Moves={moves.Count}; Error={error ?? ""}");
        if (error != null)
        {
            // The view model is already saved at this point, so only a warning is shown.
            MessageBox.Show(this, "The timer was updated, but PowerPoint's sections could not be reordered: " + error,
                "Timerinator - PowerPoint", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    #endregion

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Pending edits from both grids, the text boxes and the speaker edits are committed before
        // anything is read below.
        CommitGridEdits(SectionGrid);
        CommitGridEdits(BreakGrid);
        CommitTotalAvailable();
        TxtStartOffset_LostFocus(sender, e);
        TxtDelayedStartSlide_LostFocus(sender, e);
        FinishSpeakerEdits();

        _vm.PresentationTitle = TxtPresentationName.Text?.Trim() ?? string.Empty;
        _vm.PowerPointPath = _presentationPath;
        _vm.LaunchPowerPointOnOpen = ChkLaunchPowerPointOnOpen.IsChecked == true;
        _vm.TotalAvailableMinutes = _totalAvailableMinutes;
        _vm.StartOffsetMinutes = _startOffsetMinutes;
        _vm.DelayedStartSlideIndex = _delayedStartSlideIndex;
        // Read again from the box, so unreadable text saves as no scheduled start.
        _vm.ScheduledStartTime = ParseStartTime(TxtStartTime.Text);

        // Sections are replaced wholesale, with ResetRuntime called on each one before it is
        // added. Listeners are notified once afterwards.
        _vm.Sections.Clear();
        foreach (SectionRow row in _rows)
        {
            PresentationSection section = row.ToSection();
            section.ResetRuntime();
            _vm.Sections.Add(section);
        }
        _vm.NotifySectionsChanged();

        _vm.Breaks.Clear();
        foreach (BreakRow row in _breakRows)
        {
            PresentationBreak presentationBreak = row.ToBreak();
            presentationBreak.ResetRuntime();
            _vm.Breaks.Add(presentationBreak);
        }
        _vm.NotifyBreaksChanged();

        List<Speaker> speakers = _speakerRows.Select(r => r.ToSpeaker()).ToList();
        // The slide maps from the last import are passed along with the speakers.
        _vm.ApplySpeakers(speakers, GetEffectiveSlideSpeakers(), _importedSlideCallouts, _importedSlideMaximumSeconds,
            _importedSlideAnimationStepCounts, _importedSlideMaximumSecondsBySlideId);
        try
        {
            // A failure to save the cache is only logged, and the dialog still closes with true.
            SpeakerCacheService.Save(speakers);
        }
        catch (Exception ex)
        {
            LogPerformance($"Speaker cache save failed. Error={ex.GetType().Name}: {ex.Message}");
        }

        // Only a chosen file is reordered. An import from the running slide show never moves deck
        // sections.
        if (!string.IsNullOrWhiteSpace(_presentationPath))
        {
            List<PowerPointSectionMove> moves = BuildPowerPointSectionMoves(
                _committedPowerPointSectionOrder, _rows.Select(r => r.PowerPointSectionFirstSlideId));
            if (moves.Count > 0)
                MovePowerPointSections(moves);
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is written to the view model, and the row edits are discarded.
        DialogResult = false;
    }
}
