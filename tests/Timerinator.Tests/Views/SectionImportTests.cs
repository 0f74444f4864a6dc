/*
 * The section editor's import from PowerPoint merges the deck's sections into the rows through
 * the view model's matching rules; these tests hold those rules.
 */
using Timerinator.Models;
using Timerinator.Services.PowerPoint;
using Timerinator.ViewModels;

namespace Timerinator.Tests.Views;

public sealed class SectionImportTests
{
    [Fact]
    public void ReimportedSectionKeepsItsEditedTimingWhenMatchedByFirstSlide()
    {
        // Two rows already in the editor, each tied to a deck section by the id of its first
        // slide.
        var existing = new List<PresentationSection>
        {
            new() { Name = "Agenda", DurationSeconds = 120, PowerPointSectionFirstSlideId = 100 },
            new() { Name = "Intro", DurationSeconds = 600, ColorHex = "#123456", PowerPointSectionFirstSlideId = 256, CanGrow = false },
        };
        // Renamed and moved to the front in the deck.
        var deck = new PptSectionInfo("Opening", 1, 4, 256, null, PptSectionType.Slides, null, null);

        // Matching goes by first slide id 256 rather than by name or position, so the deck's first
        // section finds row 1.
        int match = MainViewModel.FindMatchingSectionIndex(deck, 0, existing, new HashSet<int>());
        Assert.Equal(1, match);
        // With isNewSection false, the deck supplies the name and slide count, while the edited
        // duration, colour and CanGrow stay.
        MainViewModel.ApplyPowerPointSectionData(existing[match], deck, 0, isNewSection: false);

        var section = existing[match];
        Assert.Equal(("Opening", 4, 600, "#123456", false), (section.Name, section.Slides, section.DurationSeconds, section.ColorHex, section.CanGrow));
    }

    [Fact]
    public void UnmatchedDeckSectionBecomesANewSectionFromItsDirectives()
    {
        var existing = new List<PresentationSection> { new() { Name = "Intro", PowerPointSectionFirstSlideId = 256 } };
        // A blank name and a first slide id that no row holds, along with colour, Q&A type, 900 s
        // duration and 300 s minimum.
        var deck = new PptSectionInfo("", 5, 3, 999, "#FF8800", PptSectionType.QA, 900, 300);

        Assert.Equal(-1, MainViewModel.FindMatchingSectionIndex(deck, 1, existing, new HashSet<int>()));
        // Index 1 gives the blank section the one-based name Section 2. Duration, minimum, colour
        // and type come from the deck, and AllocatedDuration starts at the full 900 s.
        var created = MainViewModel.CreateTimerSectionFromPowerPoint(deck, 1);

        Assert.Equal(("Section 2", 3, 900, 300, "#FF8800", PresentationSectionType.QA, 999),
            (created.Name, created.Slides, created.DurationSeconds, created.MinimumDurationSeconds, created.ColorHex, created.SectionType, created.PowerPointSectionFirstSlideId));
        Assert.Equal(TimeSpan.FromSeconds(900), created.AllocatedDuration);
    }
}
