/*
 * Handles the editor's commands for timed sections and breaks: sharing available minutes across
 * sections, normalising the start-offset and delayed-start-slide fields, adding, deleting and
 * reordering rows, and reordering sections by drag and drop. Command handlers commit pending grid
 * edits and the total-available field before reading _rows, then write results back through
 * DurationText and refresh totals with UpdateTotals. Slide-count and history-based distribution
 * both end in AllocateMinutesByWeights, which keeps rows that cannot grow or shrink at their
 * current minutes. Drag state is set on mouse down, used while DoDragDrop runs, and always reset
 * in its finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Timerinator.ViewModels;
using System.Linq;

namespace Timerinator.Views;

public partial class SectionEditorWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Commits grid edits and the total field first, so DistributeTime works from what the user
    /// typed rather than stale committed values.
    /// </summary>
    private void DistributeTime_Click(object sender, RoutedEventArgs e)
    {
        CommitGridEdits(SectionGrid);
        CommitTotalAvailable();
        if (_totalAvailableMinutes <= 0 || _rows.Count == 0) return;
        DistributeTime();
    }

    /// <summary>
    /// Only a failed allocation produces a message box; success updates the grid silently.
    /// </summary>
    private void UseAverages_Click(object sender, RoutedEventArgs e)
    {
        CommitGridEdits(SectionGrid);
        CommitTotalAvailable();
        if (_rows.Count == 0) return;
        var result = ApplyHistoricalAverages();
        if (!result.Applied)
        {
            MessageBox.Show(result.Message, "Timerinator - Historical Averages", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Unparseable text resets the offset to zero; valid text is rewritten in the canonical
    /// hours-minutes form so the field always shows what is stored.
    /// </summary>
    private void TxtStartOffset_LostFocus(object sender, RoutedEventArgs e)
    {
        if (!TryParseDurationMinutes(TxtStartOffset.Text, out var mins))
        {
            mins = 0;
            TxtStartOffset.Text = FormatHoursMinutes(0);
        }
        else
        {
            TxtStartOffset.Text = FormatHoursMinutes(mins);
        }
        _startOffsetMinutes = mins;
    }

    private void TxtDelayedStartSlide_LostFocus(object sender, RoutedEventArgs e)
    {
        // Parsed with the invariant culture; empty, non-numeric, zero or negative input all fall
        // back to slide 1, and the field is rewritten with the stored value.
        if (!int.TryParse(TxtDelayedStartSlide.Text?.Trim() ?? string.Empty, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var slideIndex) || slideIndex <= 0)
        {
            slideIndex = 1;
        }
        _delayedStartSlideIndex = slideIndex;
        TxtDelayedStartSlide.Text = _delayedStartSlideIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Shares the available minutes in proportion to slide counts, except time blocks, which are
    /// weighted by their own current minutes. For example, two slide sections with 2 and 6 slides
    /// sharing 40 minutes get 10 and 30.
    /// </summary>
    private void DistributeTime()
    {
        if (_rows.Count == 0) return;

        int totalMinutes = GetAvailableMinutesForSections();
        if (totalMinutes <= 0) return;

        // Current durations rounded to whole minutes; these are the values that locked rows keep
        // and the limits CanAdjustAllocation checks.
        int[] currentMins = _rows.Select(r => Math.Max(0, (int)Math.Round(r.DurationSeconds / 60.0))).ToArray();
        // A 90-second time block weighs 1.5 and any time block weighs at least 1, while a slide
        // section with no slides weighs 0 and gets no proportional share.
        double[] weights = _rows
            .Select(r => r.IsTimeBlock ? Math.Max(1.0, r.DurationSeconds / 60.0) : Math.Max(0, r.Slides))
            .ToArray();
        int[] allocated = AllocateMinutesByWeights(totalMinutes, currentMins, weights);
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].DurationText = SectionRow.FormatDurationMinutes(allocated[i]);
        UpdateTotals();
    }

    private AverageAllocationResult ApplyHistoricalAverages()
    {
        // Checks run in order: no history, no slides, then history that matches no current slide;
        // each failure returns a message instead of changing rows.
        var averages = BuildWeightedSlideAverages();
        if (averages.Count == 0)
        {
            return new AverageAllocationResult(
                Applied: false,
                Message: "No completed slide timing history was found. Run the presentation once, or open a .timer file with saved session timings, then try again.");
        }

        int totalSlides = _rows.Sum(r => Math.Max(0, r.Slides));
        if (totalSlides <= 0)
            return new AverageAllocationResult(Applied: false, Message: "No slides are configured for the current sections.");

        int totalMinutes = GetAvailableMinutesForSections();
        // With no available time set, the current sum of section durations is reused, at least 1
        // minute, so the sections are rebalanced without changing their total; 1850 seconds gives
        // 31 minutes.
        if (totalMinutes <= 0)
            totalMinutes = Math.Max(1, (int)Math.Round(_rows.Sum(r => r.DurationSeconds) / 60.0));

        double[] weights = BuildSectionAverageWeights(averages);
        if (weights.Sum() <= 0)
            return new AverageAllocationResult(Applied: false, Message: "The saved timing history does not match the current slide layout.");

        int[] currentMins = _rows.Select(r => Math.Max(0, (int)Math.Round(r.DurationSeconds / 60.0))).ToArray();
        int[] allocated = AllocateMinutesByWeights(totalMinutes, currentMins, weights);
        // Finishes any open row edit before DurationText values are overwritten.
        SectionGrid.CommitEdit(DataGridEditingUnit.Row, true);
        for (int i = 0; i < _rows.Count; i++)
            _rows[i].DurationText = SectionRow.FormatDurationMinutes(allocated[i]);
        UpdateTotals();
        return new AverageAllocationResult(Applied: true, Message: "");
    }

    /// <summary>
    /// Returns a per-slide mean duration in seconds, keyed by slide index, built only from sessions
    /// that have an end time and at least one slide timing.
    /// </summary>
    private Dictionary<int, double> BuildWeightedSlideAverages()
    {
        var completed = _vm.Sessions
            .Where(s => s.EndedAt.HasValue && s.Slides.Count > 0)
            .OrderBy(s => s.StartedAt)
            .ToList();
        if (completed.Count == 0) return new Dictionary<int, double>();

        var totals = new Dictionary<int, (double Seconds, double Weight)>();
        int newestIndex = completed.Count - 1;
        for (int i = 0; i < completed.Count; i++)
        {
            var session = completed[i];
            // Exponential weighting favours recent runs while still using older history.
            double age = newestIndex - i;
            // The newest session weighs 1, the one before 0.72 and the third 0.5184; a slide timed
            // at 60 s last run and 100 s the run before averages (60 + 72) / 1.72, about 76.7 s.
            double weight = Math.Pow(0.72d, age);
            foreach (var slide in session.Slides)
            {
                // Slide indices below 1 are skipped, because BuildSectionAverageWeights numbers
                // slides from 1.
                if (slide.SlideIndex <= 0) continue;
                // Clamp very short or very long samples.
                double sample = Math.Clamp(slide.DurationSeconds, 2.0, 600.0);
                var current = totals.TryGetValue(slide.SlideIndex, out var value) ? value : (0, 0);
                totals[slide.SlideIndex] = (current.Seconds + sample * weight, current.Weight + weight);
            }
        }

        // Each slide's weighted sum of seconds is divided by its summed weights to give the
        // weighted mean.
        return totals
            .Where(kvp => kvp.Value.Weight > 0)
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Seconds / kvp.Value.Weight);
    }

    /// <summary>
    /// Slides are numbered consecutively across rows in grid order starting at 1, so a row's slides
    /// are matched to history by position, not by any id. A row with no slides runs its inner loop
    /// zero times and keeps weight 0.
    /// </summary>
    private double[] BuildSectionAverageWeights(IReadOnlyDictionary<int, double> slideAverages)
    {
        double[] weights = new double[_rows.Count];
        int slide = 1;
        for (int i = 0; i < _rows.Count; i++)
        {
            var row = _rows[i];
            int count = Math.Max(0, row.Slides);
            // The row's current seconds per slide, at least 1, used both as a fallback and as the
            // pacing blended with history.
            double currentPerSlide = count > 0
                ? Math.Max(1.0, row.DurationSeconds / (double)count)
                : Math.Max(1, row.DurationSeconds);

            for (int n = 0; n < count; n++, slide++)
            {
                bool hasHistory = slideAverages.TryGetValue(slide, out var historyPerSlide);
                // Blend history with the section's current pacing.
                double provisional = hasHistory ? historyPerSlide : currentPerSlide;
                // Slides with history weigh 70% history and 30% current pacing. For a row of 2
                // slides lasting 300 s (150 s each) where only the first has a 90 s history:
                // 0.7*90 + 0.3*150 = 108, plus 150 for the second slide, gives 258.
                double slideWeight = hasHistory ? provisional * 0.7 + currentPerSlide * 0.3 : currentPerSlide;
                weights[i] += Math.Max(1.0, slideWeight);
            }
        }
        return weights;
    }

    /// <summary>
    /// Repeatedly shares the minutes left after locked rows among unlocked rows by weight. A row
    /// whose share would break CanGrow or CanShrink is locked at its current minutes and the pass
    /// repeats with the smaller pool, until a pass locks nothing. Example: 60 minutes, A (weight 1,
    /// 10 min, cannot grow) and B (weight 1, 20 min): pass one gives 30 each and locks A at 10,
    /// pass two gives B all 50.
    /// </summary>
    private int[] AllocateMinutesByWeights(int totalMinutes, int[] currentMins, double[] weights)
    {
        int[] allocated = new int[_rows.Count];
        bool[] locked = new bool[_rows.Count];
        bool changed = true;

        while (changed)
        {
            changed = false;

            int lockedTotal = 0;
            double remainingWeight = 0.0;
            for (int i = 0; i < _rows.Count; i++)
            {
                if (locked[i])
                    lockedTotal += allocated[i];
                else
                    remainingWeight += Math.Max(0.0, weights[i]);
            }

            // Can go negative when locked rows already exceed the total; the Math.Max below then
            // clamps each share to zero.
            int remainingMinutes = totalMinutes - lockedTotal;
            int unlockedCount = locked.Count(isLocked => !isLocked);
            for (int i = 0; i < _rows.Count; i++)
            {
                if (locked[i]) continue;

                // When every unlocked weight is zero, the remaining minutes are split evenly
                // across unlocked rows instead.
                double rawAllocation = remainingWeight > 0
                    ? remainingMinutes * Math.Max(0.0, weights[i]) / remainingWeight
                    : (double)remainingMinutes / Math.Max(1, unlockedCount);
                int next = Math.Max(0, (int)Math.Round(rawAllocation));

                if (!_rows[i].CanGrow && next > currentMins[i])
                {
                    allocated[i] = currentMins[i];
                    locked[i] = true;
                    changed = true;
                }
                else if (!_rows[i].CanShrink && next < currentMins[i])
                {
                    allocated[i] = currentMins[i];
                    locked[i] = true;
                    changed = true;
                }
                else
                {
                    allocated[i] = Math.Max(0, next);
                }
            }
        }

        // Rounding can leave the sum a few minutes off; three equal weights sharing 10 minutes
        // give 3 each, leaving a remainder of 1.
        int remainder = totalMinutes - allocated.Sum();
        if (remainder != 0)
        {
            int direction = remainder > 0 ? 1 : -1;
            int pass = Math.Abs(remainder);
            while (pass > 0)
            {
                // Each pass moves one minute per eligible row; growth goes to the heaviest weights
                // first and shrinking takes from the largest allocations first, so in the example
                // above the first of the tied rows ends with 4.
                var candidates = Enumerable.Range(0, _rows.Count)
                    .Where(i => CanAdjustAllocation(i, allocated[i], currentMins[i], direction))
                    .OrderByDescending(i => direction > 0 ? weights[i] : allocated[i])
                    .ToList();
                // Stops when no row can take the adjustment, so the result may then not add up
                // exactly to totalMinutes.
                if (candidates.Count == 0) break;

                foreach (int i in candidates)
                {
                    allocated[i] += direction;
                    pass--;
                    if (pass == 0) break;
                }
            }
        }

        return allocated;
    }

    /// <summary>
    /// A row is never taken below zero. A row that cannot shrink may still lose minutes while above
    /// its configured minutes, and a row that cannot grow may still gain while below them.
    /// </summary>
    private bool CanAdjustAllocation(int index, int currentAllocation, int configuredMinutes, int direction)
    {
        if (direction < 0)
        {
            if (currentAllocation <= 0) return false;
            return _rows[index].CanShrink || currentAllocation - 1 >= configuredMinutes;
        }

        return _rows[index].CanGrow || currentAllocation + 1 <= configuredMinutes;
    }

    private void AddSection_Click(object sender, RoutedEventArgs e)
    {
        // Cycle through a small palette of accent colors so newly added
        // sections are visually distinguishable from the defaults.
        int paletteIndex = _rows.Count % _defaultColors.Length;
        // Number and name use the count before adding, so they are 1-based; new sections start
        // with one slide and default duration text "00:05".
        _rows.Add(new SectionRow
        {
            RowNumber = _rows.Count + 1,
            Name = $"Section {_rows.Count + 1}",
            DurationText = "00:05",
            ColorHex = _defaultColors[paletteIndex],
            Slides = 1,
        });
        // Scrolls to and selects the new row so it can be edited straight away.
        SectionGrid.ScrollIntoView(_rows[^1]);
        SectionGrid.SelectedIndex = _rows.Count - 1;
    }

    private void DeleteSection_Click(object sender, RoutedEventArgs e)
    {
        if (SectionGrid.SelectedItem is SectionRow row)
            DeleteSectionRow(row);
    }

    private void DeleteSectionRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is SectionRow row)
            DeleteSectionRow(row);
    }

    /// <summary>
    /// Rows not in the collection are ignored. After removal the rows are renumbered and the
    /// selection moves to the row now at the same position, or to the last row when the removed one
    /// was last.
    /// </summary>
    private void DeleteSectionRow(SectionRow row)
    {
        int removedAt = _rows.IndexOf(row);
        if (removedAt < 0)
            return;

        _rows.RemoveAt(removedAt);
        RenumberRows();
        if (_rows.Count > 0)
            SectionGrid.SelectedIndex = Math.Min(removedAt, _rows.Count - 1);
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        // A selection of -1 or the first row does nothing.
        int idx = SectionGrid.SelectedIndex;
        if (idx <= 0) return;
        MoveSectionRow(_rows[idx], direction: -1);
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        int idx = SectionGrid.SelectedIndex;
        // Nothing selected or the last row selected means there is nowhere to move down.
        if (idx < 0 || idx >= _rows.Count - 1) return;
        MoveSectionRow(_rows[idx], direction: 1);
    }

    private void MoveSectionRowUp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is SectionRow row)
            MoveSectionRow(row, direction: -1);
    }

    private void MoveSectionRowDown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is SectionRow row)
            MoveSectionRow(row, direction: 1);
    }

    /// <summary>
    /// Moves one step; a step past either end is ignored rather than clamped.
    /// </summary>
    private void MoveSectionRow(SectionRow row, int direction)
    {
        int from = _rows.IndexOf(row);
        int to = from + direction;
        if (from < 0 || to < 0 || to >= _rows.Count)
            return;

        TryMoveSectionRow(row, to);
    }

    /// <summary>
    /// The target is clamped into range; returns true even when the row is already there.
    /// ObservableCollection.Move keeps the same instance, so the selection is re-pointed to it
    /// after RowNumber values are rebuilt.
    /// </summary>
    private bool TryMoveSectionRow(SectionRow row, int targetIndex)
    {
        int from = _rows.IndexOf(row);
        if (from < 0) return false;

        int boundedTarget = Math.Clamp(targetIndex, 0, _rows.Count - 1);
        if (from == boundedTarget) return true;

        _rows.Move(from, boundedTarget);
        RenumberRows();
        SectionGrid.SelectedItem = row;
        SectionGrid.ScrollIntoView(row);
        return true;
    }

    #region Section drag-and-drop

    private void SectionGrid_PreviewMouseLeftButtonDown(object? sender, MouseButtonEventArgs e)
    {
        // Position is taken relative to the window and drag state is reset on every press.
        _sectionDragStartPoint = e.GetPosition(null);
        _sectionDragSourceRow = null;
        _sectionDragSourceContainer = null;

        // Presses on buttons, text boxes or combo boxes inside a row leave no drag source, so
        // those controls keep working normally.
        if (IsInteractiveElement(e.OriginalSource as DependencyObject))
            return;

        var dataGridRow = FindVisualParent<DataGridRow>(e.OriginalSource as DependencyObject);
        _sectionDragSourceRow = dataGridRow?.Item as SectionRow;
        _sectionDragSourceContainer = dataGridRow;
    }

    /// <summary>
    /// A drag starts only after the pointer passes the system minimum drag distance, so ordinary
    /// clicks and cell selection are unaffected.
    /// </summary>
    private void SectionGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || !_sectionDragStartPoint.HasValue || _sectionDragSourceRow == null)
            return;

        var currentPoint = e.GetPosition(null);
        var dragDelta = _sectionDragStartPoint.Value - currentPoint;
        if (Math.Abs(dragDelta.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(dragDelta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Any pending cell edit is committed before the row is moved.
        CommitGridEdits(SectionGrid);

        _isSectionDragActive = true;
        CreateSectionDragAdorners(e.GetPosition(SectionGrid));
        Mouse.OverrideCursor = Cursors.SizeNS;
        try
        {
            // DoDragDrop blocks until the drop completes or is cancelled; the finally block
            // restores the cursor, dimmed row and adorners and clears drag state whichever way it
            // ends.
            DragDrop.DoDragDrop(SectionGrid, _sectionDragSourceRow, DragDropEffects.Move);
        }
        finally
        {
            _isSectionDragActive = false;
            Mouse.OverrideCursor = null;
            ClearSectionDragAdorners();
            _sectionDragSourceRow = null;
            _sectionDragSourceContainer = null;
            _sectionDragStartPoint = null;
            _sectionDropIndex = -1;
        }
    }

    private void SectionGrid_DragOver(object? sender, DragEventArgs e)
    {
        // Only a SectionRow payload is accepted; anything else shows no drop effect and gets no
        // insertion hint.
        e.Effects = e.Data.GetDataPresent(typeof(SectionRow))
            ? DragDropEffects.Move
            : DragDropEffects.None;

        if (e.Effects == DragDropEffects.Move)
            UpdateSectionDragFeedback(e.GetPosition(SectionGrid));

        e.Handled = true;
    }

    /// <summary>
    /// The drop target is a gap index from 0 to Count, normally the one recorded by the last
    /// DragOver, recomputed from the drop point if none was recorded.
    /// </summary>
    private void SectionGrid_Drop(object? sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(typeof(SectionRow)))
            return;

        if (e.Data.GetData(typeof(SectionRow)) is not SectionRow sourceRow)
            return;

        int from = _rows.IndexOf(sourceRow);
        int insertionIndex = _sectionDropIndex >= 0
            ? _sectionDropIndex
            : GetSectionInsertionIndex(e.GetPosition(SectionGrid));
        if (from < 0 || insertionIndex < 0)
            return;

        // Moving downward removes the source first, shifting later rows up by one: with 4 rows,
        // dragging row 0 to gap 3 gives target 2, which puts it just before the old row 3.
        if (from < insertionIndex)
            insertionIndex--;

        insertionIndex = Math.Clamp(insertionIndex, 0, _rows.Count - 1);
        if (from == insertionIndex)
            return;

        if (TryMoveSectionRow(sourceRow, insertionIndex))
            e.Handled = true;
    }

    /// <summary>
    /// Keeps the vertical-resize cursor for the whole section drag instead of the system drag
    /// cursors.
    /// </summary>
    private void SectionGrid_GiveFeedback(object? sender, GiveFeedbackEventArgs e)
    {
        if (!_isSectionDragActive)
            return;

        e.UseDefaultCursors = false;
        Mouse.SetCursor(Cursors.SizeNS);
        e.Handled = true;
    }

    /// <summary>
    /// If the grid has no adorner layer, the drag continues without a preview or hint. The hint
    /// line is added before the preview, and the source row is dimmed to 0.45 opacity until
    /// ClearSectionDragAdorners restores it.
    /// </summary>
    private void CreateSectionDragAdorners(Point position)
    {
        var row = _sectionDragSourceRow;
        if (row == null)
            return;

        var layer = AdornerLayer.GetAdornerLayer(SectionGrid);
        if (layer == null)
            return;

        _sectionDragPreviewAdorner = new SectionDragPreviewAdorner(SectionGrid, row);
        _sectionDropHintAdorner = new RowDropHintAdorner(SectionGrid);
        layer.Add(_sectionDropHintAdorner);
        layer.Add(_sectionDragPreviewAdorner);

        if (_sectionDragSourceContainer != null)
            _sectionDragSourceContainer.Opacity = 0.45;

        UpdateSectionDragFeedback(position);
    }

    /// <summary>
    /// Safe to call when creation was skipped: each adorner is removed only if it exists, and the
    /// source row's opacity is set back to 1.
    /// </summary>
    private void ClearSectionDragAdorners()
    {
        var layer = AdornerLayer.GetAdornerLayer(SectionGrid);
        if (layer != null)
        {
            if (_sectionDragPreviewAdorner != null)
                layer.Remove(_sectionDragPreviewAdorner);
            if (_sectionDropHintAdorner != null)
                layer.Remove(_sectionDropHintAdorner);
        }

        if (_sectionDragSourceContainer != null)
            _sectionDragSourceContainer.Opacity = 1;

        _sectionDragPreviewAdorner = null;
        _sectionDropHintAdorner = null;
    }

    private void UpdateSectionDragFeedback(Point position)
    {
        // The stored index is what SectionGrid_Drop uses, so the drop lands where the hint line
        // was last drawn.
        _sectionDropIndex = GetSectionInsertionIndex(position);
        var insertionY = GetSectionInsertionY(_sectionDropIndex);
        _sectionDropHintAdorner?.SetInsertionY(insertionY);
        _sectionDragPreviewAdorner?.SetPosition(position);
    }

    /// <summary>
    /// Returns the gap before the first row whose vertical midpoint is below the pointer, or Count
    /// after all rows. A row whose top is at 40 with height 20 has its midpoint at 50, so a pointer
    /// at 45 gives gap 1. Rows with no generated container are skipped.
    /// </summary>
    private int GetSectionInsertionIndex(Point position)
    {
        if (_rows.Count == 0)
            return 0;

        for (int i = 0; i < _rows.Count; i++)
        {
            if (SectionGrid.ItemContainerGenerator.ContainerFromIndex(i) is not DataGridRow container)
                continue;

            var rowTopLeft = container.TranslatePoint(new Point(0, 0), SectionGrid);
            if (position.Y < rowTopLeft.Y + container.ActualHeight / 2)
                return i;
        }

        return _rows.Count;
    }

    /// <summary>
    /// Gap 0 maps to the top of the first row, the end gap to the bottom of the last row, and any
    /// other gap to the top of the row at that index; when no container is available the line sits
    /// just under the column header.
    /// </summary>
    private double GetSectionInsertionY(int insertionIndex)
    {
        if (_rows.Count == 0)
            return SectionGrid.ColumnHeaderHeight;

        if (insertionIndex <= 0)
        {
            if (SectionGrid.ItemContainerGenerator.ContainerFromIndex(0) is DataGridRow firstRow)
            {
                var topLeft = firstRow.TranslatePoint(new Point(0, 0), SectionGrid);
                return topLeft.Y;
            }
        }

        if (insertionIndex >= _rows.Count && SectionGrid.ItemContainerGenerator.ContainerFromIndex(_rows.Count - 1) is DataGridRow lastRow)
        {
            var topLeft = lastRow.TranslatePoint(new Point(0, 0), SectionGrid);
            return topLeft.Y + lastRow.ActualHeight;
        }

        if (SectionGrid.ItemContainerGenerator.ContainerFromIndex(insertionIndex) is DataGridRow row)
        {
            var topLeft = row.TranslatePoint(new Point(0, 0), SectionGrid);
            return topLeft.Y;
        }

        return SectionGrid.ColumnHeaderHeight;
    }

    #endregion

    #region Break drag-and-drop

    /// <summary>
    /// Mirrors the section adorners for BreakGrid, reusing the same insertion-line adorner with its
    /// own preview.
    /// </summary>
    private void CreateBreakDragAdorners(Point position)
    {
        var row = _breakDragSourceRow;
        if (row == null)
            return;

        var layer = AdornerLayer.GetAdornerLayer(BreakGrid);
        if (layer == null)
            return;

        _breakDragPreviewAdorner = new BreakDragPreviewAdorner(BreakGrid, row);
        _breakDropHintAdorner = new RowDropHintAdorner(BreakGrid);
        layer.Add(_breakDropHintAdorner);
        layer.Add(_breakDragPreviewAdorner);

        if (_breakDragSourceContainer != null)
            _breakDragSourceContainer.Opacity = 0.45;

        UpdateBreakDragFeedback(position);
    }

    private void ClearBreakDragAdorners()
    {
        var layer = AdornerLayer.GetAdornerLayer(BreakGrid);
        if (layer != null)
        {
            if (_breakDragPreviewAdorner != null)
                layer.Remove(_breakDragPreviewAdorner);
            if (_breakDropHintAdorner != null)
                layer.Remove(_breakDropHintAdorner);
        }

        if (_breakDragSourceContainer != null)
            _breakDragSourceContainer.Opacity = 1;

        _breakDragPreviewAdorner = null;
        _breakDropHintAdorner = null;
    }

    private void UpdateBreakDragFeedback(Point position)
    {
        _breakDropIndex = GetBreakInsertionIndex(position);
        var insertionY = GetBreakInsertionY(_breakDropIndex);
        _breakDropHintAdorner?.SetInsertionY(insertionY);
        _breakDragPreviewAdorner?.SetPosition(position);
    }

    /// <summary>
    /// Same midpoint rule as GetSectionInsertionIndex, applied to break rows.
    /// </summary>
    private int GetBreakInsertionIndex(Point position)
    {
        if (_breakRows.Count == 0)
            return 0;

        for (int i = 0; i < _breakRows.Count; i++)
        {
            if (BreakGrid.ItemContainerGenerator.ContainerFromIndex(i) is not DataGridRow container)
                continue;

            var rowTopLeft = container.TranslatePoint(new Point(0, 0), BreakGrid);
            if (position.Y < rowTopLeft.Y + container.ActualHeight / 2)
                return i;
        }

        return _breakRows.Count;
    }

    /// <summary>
    /// Same line placement as GetSectionInsertionY, applied to BreakGrid.
    /// </summary>
    private double GetBreakInsertionY(int insertionIndex)
    {
        if (_breakRows.Count == 0)
            return BreakGrid.ColumnHeaderHeight;

        if (insertionIndex <= 0)
        {
            if (BreakGrid.ItemContainerGenerator.ContainerFromIndex(0) is DataGridRow firstRow)
            {
                var topLeft = firstRow.TranslatePoint(new Point(0, 0), BreakGrid);
                return topLeft.Y;
            }
        }

        if (insertionIndex >= _breakRows.Count && BreakGrid.ItemContainerGenerator.ContainerFromIndex(_breakRows.Count - 1) is DataGridRow lastRow)
        {
            var topLeft = lastRow.TranslatePoint(new Point(0, 0), BreakGrid);
            return topLeft.Y + lastRow.ActualHeight;
        }

        if (BreakGrid.ItemContainerGenerator.ContainerFromIndex(insertionIndex) is DataGridRow row)
        {
            var topLeft = row.TranslatePoint(new Point(0, 0), BreakGrid);
            return topLeft.Y;
        }

        return BreakGrid.ColumnHeaderHeight;
    }

    #endregion

    /// <summary>
    /// Walks up the visual tree from the clicked element; reaching the DataGridRow first means the
    /// press was on the row itself, while a button, text input or combo box found before it counts
    /// as interactive.
    /// </summary>
    private static bool IsInteractiveElement(DependencyObject? source)
    {
        while (source != null)
        {
            if (source is DataGridRow)
                return false;

            if (source is ButtonBase || source is TextBoxBase || source is System.Windows.Controls.ComboBox)
                return true;

            source = VisualTreeHelper.GetParent(source);
        }

        return false;
    }

    private static Brush GetTimerinatorBrush(string resourceKey, Brush fallback)
    {
        // Falls back when there is no application, the key is missing, or the resource is not a
        // Brush.
        return Application.Current?.TryFindResource(resourceKey) as Brush ?? fallback;
    }

    private static Brush GetSectionColorBrush(string colorHex)
    {
        // A colour string that fails to parse falls back to the application highlight brush.
        try
        {
            if (ColorConverter.ConvertFromString(colorHex) is Color color)
                return new SolidColorBrush(color);
        }
        catch (FormatException)
        {
            // Ignore invalid colour strings and use the highlight brush.
        }

        return GetTimerinatorBrush("Timerinator.HighlightBrush", SystemColors.HighlightBrush);
    }

    private void AddBreak_Click(object sender, RoutedEventArgs e)
    {
        // New breaks get a 1-based row number, the name "Break" and default duration text "00:15",
        // and are then scrolled to and selected.
        _breakRows.Add(new BreakRow
        {
            RowNumber = _breakRows.Count + 1,
            Name = "Break",
            DurationText = "00:15",
        });
        BreakGrid.ScrollIntoView(_breakRows[^1]);
        BreakGrid.SelectedIndex = _breakRows.Count - 1;
    }

    private void DeleteBreak_Click(object sender, RoutedEventArgs e)
    {
        // Deletes the selected break; with no selection nothing happens.
        if (BreakGrid.SelectedItem is BreakRow row)
            DeleteBreakRow(row);
    }

    private void DeleteBreakRow_Click(object sender, RoutedEventArgs e)
    {
        // Deletes the break whose row-level button was clicked, taken from the button's
        // DataContext.
        if (sender is FrameworkElement element && element.DataContext is BreakRow row)
            DeleteBreakRow(row);
    }
}
