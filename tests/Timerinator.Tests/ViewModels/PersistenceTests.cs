/*
 * Round-trips a presentation that has been loaded, given notes and run briefly through
 * ToPresentation and Load. The JSON of the first save is compared with a save of the reloaded
 * copy. Any field that a load drops or alters therefore shows up as a difference.
 */
using System.Text.Json;
using Timerinator.Models;
using static Timerinator.Tests.ViewModels.TimerHarness;

namespace Timerinator.Tests.ViewModels;

public sealed class PersistenceTests
{
    [Fact]
    public void SavedDocumentLoadsBackUnchanged()
    {
        var vm = Load(new Presentation
        {
            Name = "Talk",
            Title = "The talk",
            PowerPointPath = "/decks/talk.pptx",
            StartTime = new TimeOnly(9, 30),
            DelayedStartSlideIndex = 2,
            StartOffsetMinutes = 1,
            TotalAvailableMinutes = 40,
            Sections = [Section("Intro", 5, 3), Section("Body", 15, 9)],
            Breaks = [new PresentationBreak { Name = "Coffee", DurationMinutes = 10, SpecificTime = new TimeOnly(10, 0) }],
            SlideMaximumSecondsBySlideId = new() { [300] = 50 },
        });
        // The notes give slide 1 a speaker and slide 3 a 40 s limit, and the saved document is
        // checked for both below.
        vm.ApplyNotesData(
            new Dictionary<int, string> { [1] = "Ann Bee" },
            new Dictionary<int, string> { [2] = "Poll" },
            new Dictionary<int, double> { [3] = 40 },
            new Dictionary<int, int> { [3] = 2 });
        vm.StartCommand.Execute(null);
        vm.ShowSlide(3, slideId: 300);
        vm.Pass(1);
        // Stopping before the save closes the run, so Sessions holds one finished session with the
        // one slide that was shown.
        vm.StopCommand.Execute(null);

        var saved = vm.ToPresentation();
        var savedJson = JsonSerializer.Serialize(saved);

        // Serializing both sides compares every public property at once, including the nested
        // lists and dictionaries.
        Assert.Equal(savedJson, JsonSerializer.Serialize(Load(saved).ToPresentation()));
        Assert.Equal((new TimeOnly(9, 30), 40, 1), (saved.StartTime, saved.TotalAvailableMinutes, saved.StartOffsetMinutes));
        Assert.Equal("Ann Bee", Assert.Single(saved.Speakers).Name);
        // Limits keyed by slide position and by slide id are stored apart: the notes' 40 s sits
        // under position 3, and the loaded 50 s stays under id 300.
        Assert.Equal(40, saved.SlideMaximumSeconds![3]);
        Assert.Equal(50, saved.SlideMaximumSecondsBySlideId![300]);
        Assert.Single(Assert.Single(saved.Sessions).Slides);
    }
}
