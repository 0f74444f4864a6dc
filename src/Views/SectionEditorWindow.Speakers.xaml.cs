/*
 * The editor's Speakers tab: adding, editing (with a snapshot that Cancel restores) and deleting
 * speaker rows, searching the cross-presentation speaker cache to add a saved speaker, and
 * replacing a speaker on its slides with another. Replacements are kept pending and applied to the
 * slide speaker map only when Save asks for the effective map, so a renamed replacement is written
 * under its final name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Timerinator.Models;

namespace Timerinator.Views;

public partial class SectionEditorWindow : Window, INotifyPropertyChanged
{
    private const int MaxSpeakerSearchResults = 20;

    private void AddSpeaker_Click(object sender, RoutedEventArgs e)
    {
        var row = new SpeakerRow { ColorHex = _defaultColors[_speakerRows.Count % _defaultColors.Length] };
        _speakerRows.Add(row);
        _newSpeakerRows.Add(row);
        BeginSpeakerEdit(row);
        SpeakerGrid.ScrollIntoView(row);
        SpeakerGrid.SelectedItem = row;
    }

    private void EditSpeakerRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SpeakerRow row })
            BeginSpeakerEdit(row);
    }

    private void CommitSpeakerRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SpeakerRow row })
            TryCommitSpeakerEdit(row);
    }

    private void CancelSpeakerRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: SpeakerRow row })
            CancelSpeakerEdit(row);
    }

    private void DeleteSpeakerRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SpeakerRow row })
            return;

        _speakerRows.Remove(row);
        _newSpeakerRows.Remove(row);
        _speakerEditSnapshots.Remove(row);
        _pendingSpeakerReplacements.RemoveAll(replacement => replacement.Replacement == row);
        if (_speakerSearchReplacementSource == row)
            EndSpeakerSearch();
        else
            UpdateSpeakerSearchResults();
    }

    private void BeginSpeakerEdit(SpeakerRow row)
    {
        if (!_speakerEditSnapshots.ContainsKey(row))
            _speakerEditSnapshots[row] = new SpeakerEditSnapshot(row.Name, row.Initials, row.ColorHex, row.AvatarDataUrl);
        row.EditError = string.Empty;
        row.IsEditing = true;
    }

    /// <summary>
    /// A speaker needs a name that no other speaker of this timer has, since slides refer to
    /// speakers by name or initials.
    /// </summary>
    private bool TryCommitSpeakerEdit(SpeakerRow row)
    {
        string name = row.Name?.Trim() ?? string.Empty;
        if (name.Length == 0)
        {
            row.EditError = "Enter the speaker's name.";
            return false;
        }
        if (_speakerRows.Any(other => other != row && string.Equals(other.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase)))
        {
            row.EditError = "Another speaker already has this name.";
            return false;
        }

        if (row.Name != name)
            row.Name = name;
        if (string.IsNullOrWhiteSpace(row.Initials))
            row.Initials = Speaker.GenerateInitials(name);
        row.EditError = string.Empty;
        row.IsEditing = false;
        _speakerEditSnapshots.Remove(row);
        _newSpeakerRows.Remove(row);
        UpdateSpeakerSearchResults();
        return true;
    }

    /// <summary>
    /// A speaker added in this edit goes away again; an existing one gets its earlier fields back.
    /// </summary>
    private void CancelSpeakerEdit(SpeakerRow row)
    {
        if (_newSpeakerRows.Remove(row))
        {
            _speakerRows.Remove(row);
        }
        else if (_speakerEditSnapshots.TryGetValue(row, out SpeakerEditSnapshot? snapshot))
        {
            row.Name = snapshot.Name;
            row.Initials = snapshot.Initials;
            row.ColorHex = snapshot.ColorHex;
            row.AvatarDataUrl = snapshot.AvatarDataUrl;
        }

        _speakerEditSnapshots.Remove(row);
        row.EditError = string.Empty;
        row.IsEditing = false;
    }

    /// <summary>
    /// Save keeps an open edit when it is valid and cancels it otherwise.
    /// </summary>
    private void FinishSpeakerEdits()
    {
        foreach (SpeakerRow row in _speakerRows.Where(r => r.IsEditing).ToList())
        {
            if (!TryCommitSpeakerEdit(row))
                CancelSpeakerEdit(row);
        }
    }

    private void ReplaceSpeakerRow_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SpeakerRow row })
            return;

        _speakerSearchMode = SpeakerSearchMode.Replace;
        _speakerSearchReplacementSource = row;
        TxtSpeakerSearchPrompt.Text = $"Replace {(string.IsNullOrWhiteSpace(row.Name) ? row.Initials : row.Name)} on its slides with:";
        BtnCancelSpeakerSearch.Visibility = Visibility.Visible;
        TxtSpeakerSearch.Text = string.Empty;
        UpdateSpeakerSearchResults();
        TxtSpeakerSearch.Focus();
    }

    private void CancelSpeakerSearch_Click(object sender, RoutedEventArgs e)
    {
        EndSpeakerSearch();
    }

    private void EndSpeakerSearch()
    {
        _speakerSearchMode = SpeakerSearchMode.Add;
        _speakerSearchReplacementSource = null;
        TxtSpeakerSearchPrompt.Text = "Add a saved speaker";
        BtnCancelSpeakerSearch.Visibility = Visibility.Collapsed;
        TxtSpeakerSearch.Text = string.Empty;
        UpdateSpeakerSearchResults();
    }

    private void TxtSpeakerSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        UpdateSpeakerSearchResults();
    }

    /// <summary>
    /// Adding offers the cached speakers, greyed out when the timer already has them; replacing
    /// offers the timer's other speakers and then cached ones it lacks.
    /// </summary>
    private void UpdateSpeakerSearchResults()
    {
        _speakerSearchResults.Clear();
        string query = TxtSpeakerSearch.Text?.Trim() ?? string.Empty;
        bool replacing = _speakerSearchMode == SpeakerSearchMode.Replace && _speakerSearchReplacementSource != null;
        IEnumerable<SpeakerRow> candidates = replacing
            ? _speakerRows.Where(r => !r.IsEditing).Concat(_speakerCacheRows.Where(c => FindTimerSpeaker(c) == null))
            : _speakerCacheRows;

        foreach (SpeakerRow speaker in candidates.Where(s => MatchesSpeakerQuery(s, query)).Take(MaxSpeakerSearchResults))
        {
            SpeakerRow? timerSpeaker = _speakerRows.Contains(speaker) ? speaker : FindTimerSpeaker(speaker);
            bool canChoose = replacing ? timerSpeaker != _speakerSearchReplacementSource : timerSpeaker == null;
            string detail = !canChoose
                ? replacing ? "Speaker being replaced" : "Already in this timer"
                : timerSpeaker != null ? "In this timer" : "Saved speaker";
            _speakerSearchResults.Add(new SpeakerSearchResult(speaker, timerSpeaker!, canChoose, detail));
        }
    }

    private static bool MatchesSpeakerQuery(SpeakerRow speaker, string query) =>
        query.Length == 0
        || (speaker.Name?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
        || (speaker.Initials?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false);

    private SpeakerRow? FindTimerSpeaker(SpeakerRow speaker) =>
        _speakerRows.FirstOrDefault(row => row.Id == speaker.Id
            || (!string.IsNullOrWhiteSpace(speaker.Name) && string.Equals(row.Name?.Trim(), speaker.Name.Trim(), StringComparison.OrdinalIgnoreCase)));

    private void ChooseSpeakerSearchResult_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: SpeakerSearchResult result } || !result.CanChoose)
            return;

        SpeakerRow chosen = result.TimerSpeaker;
        if (chosen == null)
        {
            chosen = SpeakerRow.FromSpeaker(result.Speaker.ToSpeaker());
            _speakerRows.Add(chosen);
        }

        if (_speakerSearchMode == SpeakerSearchMode.Replace && _speakerSearchReplacementSource != null)
            ReplaceSpeaker(_speakerSearchReplacementSource, chosen);
        EndSpeakerSearch();
    }

    /// <summary>
    /// Records which slides the source speaker holds now (earlier replacements included), to be
    /// handed to the replacement on Save.
    /// </summary>
    private void ReplaceSpeaker(SpeakerRow source, SpeakerRow replacement)
    {
        var aliases = new HashSet<string>(
            new[] { source.Id, source.Name?.Trim(), source.Initials }.OfType<string>().Where(alias => alias.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        var slides = GetEffectiveSlideSpeakers()
            .Where(pair => aliases.Contains(pair.Value?.Trim() ?? string.Empty))
            .Select(pair => pair.Key)
            .ToHashSet();
        _pendingSpeakerReplacements.Add(new PendingSpeakerReplacement(aliases, replacement, slides));
        LogPerformance($"SectionEditor speaker replaced. Slides={slides.Count}");
    }

    /// <summary>
    /// The slide speaker map with the pending replacements applied in the order they were made;
    /// a slide given to a replacement names it by its name, or its initials when it has none.
    /// </summary>
    private Dictionary<int, string> GetEffectiveSlideSpeakers()
    {
        var map = new Dictionary<int, string>(_importedSlideSpeakers);
        foreach (PendingSpeakerReplacement replacement in _pendingSpeakerReplacements)
        {
            string reference = string.IsNullOrWhiteSpace(replacement.Replacement.Name)
                ? replacement.Replacement.Initials
                : replacement.Replacement.Name.Trim();
            foreach (int slide in replacement.SlideIndices)
                map[slide] = reference;
        }
        return map;
    }
}
