/*
 * Reads and writes the timer directives a deck carries in its speaker notes. A directive is a
 * key and a value in square brackets, anywhere in the notes, such as "[speaker: Ana]" or
 * "[max: 90s]"; keys ignore case, unknown keys and unreadable values are ignored, and the first
 * directive of a key on a slide wins. Slide keys: speaker, callout, max. Section keys, read from
 * the section's first slide: section (slides, demo or qa), duration, minimum, color. Durations use
 * the editor's duration input ("90s", "2m", "1h 30m", "1:30" as hours and minutes, a bare number
 * as minutes); colours are six hex digits with or without "#". This is plain text code, so it runs
 * without PowerPoint.
 */
using System.Text.RegularExpressions;
using Timerinator.Views;

namespace Timerinator.Services.PowerPoint;

/// <summary>
/// One slide as the notes scan reads it, in deck order.
/// </summary>
internal readonly record struct PptSlideNotes(int SlideId, bool IsHidden, string? NotesText, int AnimationStepCount);

internal static class PptNotesDirectives
{
    private static readonly Regex DirectivePattern = new(
        @"\[\s*(?<key>[A-Za-z]+)\s*:\s*(?<value>[^\]\r\n\v]*)\]",
        RegexOptions.CultureInvariant);

    private static readonly Regex SpeakerDirectivePattern = new(
        @"\[\s*speaker\s*:[^\]\r\n\v]*\]",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Hidden slides get no position, so their speaker, callout and click count are dropped; their
    /// limit is still kept by slide id, since the show can be sent to them by id.
    /// </summary>
    public static PptNotesData BuildNotesData(IEnumerable<PptSlideNotes> slides)
    {
        var speakers = new Dictionary<int, string>();
        var callouts = new Dictionary<int, string>();
        var maximums = new Dictionary<int, double>();
        var stepCounts = new Dictionary<int, int>();
        var maximumsBySlideId = new Dictionary<int, double>();
        int visibleIndex = 0;

        foreach (var slide in slides)
        {
            var directives = ReadDirectives(slide.NotesText);
            int? maximum = TryGetDuration(directives, "max");
            if (maximum is int seconds && slide.SlideId > 0)
            {
                maximumsBySlideId[slide.SlideId] = seconds;
            }

            if (slide.IsHidden)
            {
                continue;
            }

            visibleIndex++;
            if (directives.TryGetValue("speaker", out var speaker))
            {
                speakers[visibleIndex] = speaker;
            }

            if (directives.TryGetValue("callout", out var callout))
            {
                callouts[visibleIndex] = callout;
            }

            if (maximum is int visibleSeconds)
            {
                maximums[visibleIndex] = visibleSeconds;
            }

            if (slide.AnimationStepCount > 0)
            {
                stepCounts[visibleIndex] = slide.AnimationStepCount;
            }
        }

        return new PptNotesData
        {
            SpeakerMap = speakers,
            CalloutMap = callouts,
            SlideMaximumSecondsMap = maximums,
            SlideAnimationStepCountsMap = stepCounts,
            SlideMaximumSecondsBySlideId = maximumsBySlideId
        };
    }

    public static PptSectionMetadata ParseSectionMetadata(string? notes)
    {
        var directives = ReadDirectives(notes);
        var sectionType = PptSectionType.Slides;
        if (directives.TryGetValue("section", out var typeText))
        {
            sectionType = typeText.Replace("&", "").ToLowerInvariant() switch
            {
                "demo" => PptSectionType.Demo,
                "qa" => PptSectionType.QA,
                _ => PptSectionType.Slides
            };
        }

        return new PptSectionMetadata(
            sectionType,
            TryGetDuration(directives, "duration"),
            TryGetDuration(directives, "minimum"),
            TryParseSectionColor(directives));
    }

    public static string? TryParseSectionColor(string? notes) => TryParseSectionColor(ReadDirectives(notes));

    /// <summary>
    /// Replaces the first speaker directive in place and drops any others; without one, the
    /// directive goes on a new paragraph at the end.
    /// </summary>
    public static string SetSpeaker(string? notes, string speakerReference)
    {
        string directive = $"[speaker: {speakerReference.Trim()}]";
        notes ??= "";
        if (!SpeakerDirectivePattern.IsMatch(notes))
        {
            return notes.Length == 0 ? directive : notes.TrimEnd('\r', '\n') + "\r" + directive;
        }

        bool replaced = false;
        return SpeakerDirectivePattern.Replace(notes, _ =>
        {
            if (replaced)
            {
                return "";
            }

            replaced = true;
            return directive;
        });
    }

    private static Dictionary<string, string> ReadDirectives(string? notes)
    {
        var directives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(notes))
        {
            return directives;
        }

        foreach (Match match in DirectivePattern.Matches(notes))
        {
            string value = match.Groups["value"].Value.Trim();
            if (value.Length > 0)
            {
                directives.TryAdd(match.Groups["key"].Value, value);
            }
        }

        return directives;
    }

    private static int? TryGetDuration(Dictionary<string, string> directives, string key)
    {
        return directives.TryGetValue(key, out var text)
            && DurationInput.TryParseSeconds(text, out int seconds)
            && seconds > 0
            ? seconds
            : null;
    }

    private static string? TryParseSectionColor(Dictionary<string, string> directives)
    {
        if (!directives.TryGetValue("color", out var text) && !directives.TryGetValue("colour", out text))
        {
            return null;
        }

        string hex = text.TrimStart('#');
        return hex.Length == 6 && hex.All(Uri.IsHexDigit) ? "#" + hex.ToUpperInvariant() : null;
    }
}
