/*
 * Checks the speakers, callouts and slide limits MainViewModel derives from notes and speaker
 * lists. ApplyNotesData and ApplySpeakers attach speakers to slides, and ShowSlide picks the
 * current one. From these the view model reports the next speaker, the slides until that speaker,
 * the slide runs each holds and the limit for the shown slide. One test seeds the speaker cache
 * through SpeakerCacheService, which reads from the temporary folder set up by the harness.
 */
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.ViewModels;
using static Timerinator.Tests.ViewModels.TimerHarness;

namespace Timerinator.Tests.ViewModels;

public sealed class SpeakerTests
{
    /// <summary>Twelve slides: 1-3 in the first section, 4-12 in the second.</summary>
    private static MainViewModel TwelveSlides() => Load(Section("Intro", 5, 3), Section("Body", 15, 9));

    [Fact]
    public void NotesScanThenSlideShowGiveTheSpeakersAndTheSlideLimit()
    {
        var vm = TwelveSlides();

        // Speaker notes on slides 1, 5 and 8, a callout on slide 4 and a 30 s limit on slide 6.
        vm.ApplyNotesData(
            new Dictionary<int, string> { [1] = "AB", [5] = "AB", [8] = "Carl Diaz" },
            new Dictionary<int, string> { [4] = "Live demo" },
            new Dictionary<int, double> { [6] = 30 });
        vm.ShowSlide(6);

        // The same initials on slides 1 and 5 make one speaker, and a full name gets initials from
        // its two words, so Carl Diaz becomes CD.
        Assert.Equal(["AB", "CD"], vm.Speakers.Select(sp => sp.Initials));
        Assert.Equal("AB", vm.CurrentSpeaker!.Initials);
        Assert.Equal("Carl Diaz", vm.NextSpeaker!.Name);
        // From slide 6 the next change of speaker is slide 8, two slides on.
        Assert.Equal(2, vm.SlidesUntilNextSpeaker);
        // The first speaker's run spans slides 1 to 7, since Carl Diaz takes over at slide 8.
        Assert.Equal(new SpeakerSlideRunInfo(1, 7, 5), vm.CurrentSpeakerSlideRun);
        Assert.Equal(TimeSpan.FromSeconds(30), vm.CurrentSlideMaximum);
        Assert.Equal(new SlideCalloutInfo(4, 1, 1, "Live demo"), Assert.Single(vm.SlideCallouts));
    }

    [Fact]
    public void AssignmentNamesASpeakerByIdNameOrInitialsAndSlidesBeforeTheFirstTakeIt()
    {
        var vm = TwelveSlides();
        vm.ApplySpeakers(
            [new Speaker { Id = "s1", Name = "Ann Bee", Initials = "AB" }, new Speaker { Id = "s2", Name = "Carl Diaz", Initials = "CD" }],
            new Dictionary<int, string> { [3] = "s1", [7] = "carl diaz", [10] = "ab" });

        vm.ShowSlide(1);
        Assert.Equal("Ann Bee", vm.CurrentSpeaker!.Name);
        vm.ShowSlide(8);
        Assert.Equal("Carl Diaz", vm.CurrentSpeaker!.Name);
        vm.ShowSlide(11);
        Assert.Equal("Ann Bee", vm.CurrentSpeaker!.Name);
        Assert.Equal(2, vm.Speakers.Count);
    }

    [Fact]
    public void UnknownSpeakerComesFromTheSpeakerCacheOrIsMadeFromTheNotes()
    {
        // The cache holds Dana Eve with an id and a colour, and a note naming her in lower case
        // picks up that entry.
        SpeakerCacheService.Save([new Speaker { Id = "cached-7", Name = "Dana Eve", Initials = "DE", ColorHex = "#123456" }]);
        var vm = TwelveSlides();

        vm.ApplyNotesData(
            new Dictionary<int, string> { [1] = "dana eve", [4] = "XY", [6] = "frank ogden", [9] = "Frank Ogden" },
            new Dictionary<int, string>(),
            new Dictionary<int, double>());

        // Unknown names become new speakers in slide order. A two-letter note serves as both name
        // and initials, and the first spelling of a name is kept when a later note repeats it in
        // another case.
        Assert.Equal(
            [("Dana Eve", "DE"), ("XY", "XY"), ("frank ogden", "FO")],
            vm.Speakers.Select(sp => (sp.Name, sp.Initials)));
        Assert.Equal(("cached-7", "#123456"), (vm.Speakers[0].Id, vm.Speakers[0].ColorHex));
    }

    [Fact]
    public void NextSpeakerSkipsFurtherSlidesOfTheCurrentOneAndTellsNamesakesApart()
    {
        var vm = TwelveSlides();
        // Both speakers have the initials AB, so the assignments use full names to tell them
        // apart.
        vm.ApplySpeakers(
            [new Speaker { Name = "Ann Bee", Initials = "AB" }, new Speaker { Name = "Amy Brown", Initials = "AB" }],
            new Dictionary<int, string> { [1] = "Ann Bee", [4] = "Ann Bee", [6] = "Amy Brown" });

        vm.ShowSlide(2);

        // Ann's note on slide 4 continues her run rather than counting as a change, so from slide
        // 2 the next speaker is Amy Brown on slide 6, four slides on.
        Assert.Equal("Amy Brown", vm.NextSpeaker!.Name);
        Assert.Equal(4, vm.SlidesUntilNextSpeaker);
        Assert.Equal(new SpeakerSlideRunInfo(1, 5, 1), vm.CurrentSpeakerSlideRun);
        Assert.Equal(new SpeakerSlideRunInfo(6, 7, 0), vm.NextSpeakerSlideRun);
    }

    [Fact]
    public void SlideLimitFollowsTheSlideIdFirstAndNotesOverrideSavedLimits()
    {
        // Limits are saved by position for slides 2 and 3, and by slide id for id 500.
        var vm = Load(new Presentation
        {
            Sections = [Section("Intro", 5, 3), Section("Body", 15, 9)],
            SlideMaximumSeconds = new() { [2] = 90, [3] = 60 },
            SlideMaximumSecondsBySlideId = new() { [500] = 20 },
        });
        // The notes give slide 3 a 45 s limit, which wins over the saved 60, while slide 2 keeps
        // its saved 90. Showing position 3 with id 500 then takes the id's 20 s.
        vm.ApplyNotesData(new Dictionary<int, string>(), new Dictionary<int, string>(), new Dictionary<int, double> { [3] = 45 });
        vm.StartCommand.Execute(null);

        vm.ShowSlide(2);
        Assert.Equal(90, vm.CurrentSlideMaximumSeconds);
        vm.ShowSlide(3);
        Assert.Equal(45, vm.CurrentSlideMaximumSeconds);
        vm.ShowSlide(3, slideId: 500);
        Assert.Equal(20, vm.CurrentSlideMaximumSeconds);

        // Half a minute is 30 s, past the 20 s limit.
        vm.Pass(0.5);
        Assert.True(vm.IsCurrentSlideOvertime);
    }
}
