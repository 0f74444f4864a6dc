/*
 * Checks how bracketed directives are read from PowerPoint notes. BuildNotesData takes each
 * slide's id, a flag that leaves it out of the visible numbering, its notes and its animation step
 * count, and returns speaker, callout, limit and step maps; ParseSectionMetadata reads a section's
 * type, duration, minimum and colour; SetSpeaker rewrites a slide's speaker directive. Keys and
 * values are matched without regard to case, and unreadable directives are dropped.
 */
using Timerinator.Services.PowerPoint;

namespace Timerinator.Tests.PowerPoint;

public sealed class NotesDirectivesTests
{
    [Fact]
    public void SlideDirectivesAreKeyedByVisibleSlideAndLimitsAlsoBySlideId()
    {
        // Slide 257 is flagged: it takes no visible number, so 258 is slide 2 and 259 slide 3, and
        // its speaker, callout and steps are dropped, yet its 5m limit is kept by id as 300.
        var notes = PptNotesDirectives.BuildNotesData(new[]
        {
            new PptSlideNotes(256, false, "Welcome everyone.\r[speaker: Ana]\r[max: 90s]", 0),
            new PptSlideNotes(257, true, "[speaker: Bo]\r[callout: Spare slide]\r[max: 5m]", 2),
            new PptSlideNotes(258, false, "[callout: Show the demo] [MAX: 2min]", 3),
            new PptSlideNotes(259, false, "Hand over. [Speaker:Bo]", 0),
        });

        Assert.Equal(new Dictionary<int, string> { [1] = "Ana", [3] = "Bo" }, notes.SpeakerMap);
        Assert.Equal(new Dictionary<int, string> { [2] = "Show the demo" }, notes.CalloutMap);
        // 90s gives 90 and 2min gives 120, with the bracket key matched whatever its case.
        Assert.Equal(new Dictionary<int, double> { [1] = 90, [2] = 120 }, notes.SlideMaximumSecondsMap);
        Assert.Equal(new Dictionary<int, int> { [2] = 3 }, notes.SlideAnimationStepCountsMap);
        Assert.Equal(new Dictionary<int, double> { [256] = 90, [257] = 300, [258] = 120 }, notes.SlideMaximumSecondsBySlideId);
    }

    [Fact]
    public void UnreadableDirectivesAreIgnoredAndTheFirstOfAKeyWins()
    {
        // An unreadable time, an empty speaker, an unknown key, an unclosed bracket, a zero limit
        // and null notes each yield nothing; of two speakers on one slide the first, Ana, is kept.
        var notes = PptNotesDirectives.BuildNotesData(new[]
        {
            new PptSlideNotes(1, false, "[max: soon] [speaker: ] [pause: 5s] [callout: no end", 0),
            new PptSlideNotes(2, false, "[max: 0]\r[speaker: Ana]\r[speaker: Bo]", 0),
            new PptSlideNotes(0, false, null, 0),
        });

        Assert.Equal(new Dictionary<int, string> { [2] = "Ana" }, notes.SpeakerMap);
        Assert.Empty(notes.CalloutMap);
        Assert.Empty(notes.SlideMaximumSecondsMap);
        Assert.Empty(notes.SlideMaximumSecondsBySlideId);
    }

    [Fact]
    public void SectionDirectivesGiveTypeDurationMinimumAndColour()
    {
        var metadata = PptNotesDirectives.ParseSectionMetadata(
            "Audience questions.\r[section: Q&A]\r[duration: 10m]\v[minimum: 5]\r[color: 1e88e5]");

        // 10m is 600 seconds, a bare 5 is read as minutes (300), and the colour gains a # in
        // capitals; a vertical tab separates directives like a carriage return.
        Assert.Equal(new PptSectionMetadata(PptSectionType.QA, 600, 300, "#1E88E5"), metadata);
        Assert.Equal(PptSectionType.Demo, PptNotesDirectives.ParseSectionMetadata("[Section: demo]").SectionType);
    }

    [Theory]
    [InlineData("[section: lunch] [duration: later] [minimum: -5m] [color: blue]")]
    [InlineData("[color: #12345]")]
    [InlineData(null)]
    public void SectionWithoutUsableDirectivesIsPlainSlides(string? notes)
    {
        // An unknown type, unreadable times, a negative minimum, a colour name or a five-digit hex
        // each fall back to plain slides with no values.
        Assert.Equal(new PptSectionMetadata(PptSectionType.Slides, null, null, null), PptNotesDirectives.ParseSectionMetadata(notes));
    }

    [Fact]
    public void WrittenSpeakerReplacesTheOldOnesAndReadsBack()
    {
        string replaced = PptNotesDirectives.SetSpeaker("Intro\r[speaker: Ana]\rOutro [Speaker: Cy]", " Bo ");
        string appended = PptNotesDirectives.SetSpeaker("Intro\r", "Bo");

        // Every speaker directive, in any case, is removed and one with the trimmed name takes the
        // first one's place, while the text around the old ones stays.
        Assert.Equal("Intro\r[speaker: Bo]\rOutro ", replaced);
        Assert.Equal("Intro\r[speaker: Bo]", appended);
        var notes = PptNotesDirectives.BuildNotesData(new[] { new PptSlideNotes(1, false, replaced, 0) });
        Assert.Equal("Bo", notes.SpeakerMap[1]);
    }
}
