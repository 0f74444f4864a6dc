/*
 * Round-trips a sample presentation through a standalone .timer file and through timer data stored
 * inside a PowerPoint package. The tests check that the plan survives, that run-time progress is
 * reset on load, and that the deck's own content remains. Legacy .ppt files must be refused on
 * both load and save.
 */
using System.IO.Packaging;
using Timerinator.Models;
using Timerinator.Services;

namespace Timerinator.Tests.Services;

public sealed class PresentationStorageTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("timerinator-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Besides the plan, this sets run-time state after ResetRuntime: section and break elapsed
    /// time and a completed break. The load tests can then prove that this state is not restored.
    /// </summary>
    private static Presentation SamplePresentation()
    {
        var section = new PresentationSection { Name = "Intro", DurationSeconds = 600, Slides = 4, SectionType = PresentationSectionType.QA };
        section.ResetRuntime();
        section.Elapsed = TimeSpan.FromMinutes(3);
        var pause = new PresentationBreak { Name = "Coffee", DurationMinutes = 15, SpecificTime = new TimeOnly(10, 30), BreakSlideId = 257 };
        pause.Elapsed = TimeSpan.FromMinutes(5);
        pause.IsComplete = true;
        return new Presentation
        {
            Name = "Talk",
            Title = "The talk",
            StartTime = new TimeOnly(9, 0),
            TotalAvailableMinutes = 45,
            Sections = [section],
            Breaks = [pause],
            Speakers = [new Speaker { Id = "s1", Name = "Ann Bee", Initials = "AB" }],
            SlideSpeakers = new() { [1] = "s1" },
            SlideCallouts = new() { [2] = "Demo next" },
            SlideMaximumSeconds = new() { [3] = 90 },
            SlideAnimationStepCounts = new() { [3] = 4 },
        };
    }

    [Fact]
    public void TimerFileSavedThenLoadedKeepsThePlanAndResetsRunTimeState()
    {
        var path = Path.Combine(_folder, "talk.timer");

        PresentationFileService.Save(SamplePresentation(), path);
        var loaded = PresentationFileService.Load(path);

        // The raw file text is checked too: the enum must be written by name, in indented form.
        Assert.Contains("\"SectionType\": \"QA\"", File.ReadAllText(path));
        Assert.Equal(("Talk", "The talk", new TimeOnly(9, 0), 45), (loaded.Name, loaded.Title, loaded.StartTime, loaded.TotalAvailableMinutes));
        var section = Assert.Single(loaded.Sections);
        Assert.Equal(("Intro", 600, PresentationSectionType.QA), (section.Name, section.DurationSeconds, section.SectionType));
        // Elapsed comes back as zero although 3 minutes were saved. AllocatedDuration is derived
        // from DurationSeconds: 600 s gives 10 minutes.
        Assert.Equal((TimeSpan.Zero, TimeSpan.FromMinutes(10)), (section.Elapsed, section.AllocatedDuration));
        var pause = Assert.Single(loaded.Breaks);
        Assert.Equal(("Coffee", 15, new TimeOnly(10, 30), 257), (pause.Name, pause.DurationMinutes, pause.SpecificTime, pause.BreakSlideId));
        // The finished break returns unfinished with nothing elapsed, so Remaining is the full 15
        // minutes.
        Assert.Equal((TimeSpan.Zero, false, TimeSpan.FromMinutes(15)), (pause.Elapsed, pause.IsComplete, pause.Remaining));
        Assert.Equal("Ann Bee", Assert.Single(loaded.Speakers).Name);
        // The per-slide maps keep their integer slide keys through the JSON round trip.
        Assert.Equal("s1", loaded.SlideSpeakers![1]);
        Assert.Equal("Demo next", loaded.SlideCallouts![2]);
        Assert.Equal(90, loaded.SlideMaximumSeconds![3]);
        Assert.Equal(4, loaded.SlideAnimationStepCounts![3]);
    }

    [Fact]
    public void TimerStoredInsideAPowerPointPackageIsReadBackAndTheDeckIsKept()
    {
        var deck = Path.Combine(_folder, "deck.pptx");
        // A minimal package with only a presentation part serves as the deck. The writer is
        // disposed before the package, so its text reaches the part before the package is written
        // out.
        using (var package = Package.Open(deck, FileMode.Create))
        {
            var slide = package.CreatePart(new Uri("/ppt/presentation.xml", UriKind.Relative), "application/xml");
            using var writer = new StreamWriter(slide.GetStream());
            writer.Write("<presentation/>");
        }
        Assert.False(PowerPointTimerStorageService.ContainsTimerData(deck));

        // Saving twice with a changed title checks that the second save replaces the stored timer
        // instead of adding another copy.
        PowerPointTimerStorageService.Save(SamplePresentation(), deck);
        var first = PowerPointTimerStorageService.Load(deck);
        first.Title = "Second save";
        PowerPointTimerStorageService.Save(first, deck);

        Assert.True(PowerPointTimerStorageService.ContainsTimerData(deck));
        var loaded = PowerPointTimerStorageService.Load(deck);
        Assert.Equal("Second save", loaded.Title);
        Assert.Equal("Intro", Assert.Single(loaded.Sections).Name);
        using var reopened = Package.Open(deck, FileMode.Open, FileAccess.Read);
        // After two saves the deck's own part survives and the package root has exactly one
        // relationship. No temporary file named after the deck is left in the folder.
        Assert.True(reopened.PartExists(new Uri("/ppt/presentation.xml", UriKind.Relative)));
        Assert.Single(reopened.GetRelationships());
        Assert.Empty(Directory.GetFiles(_folder, ".deck.*"));
    }

    [Fact]
    public void LegacyPptFileIsRefusedWithItsMessage()
    {
        var legacy = Path.Combine(_folder, "old.ppt");
        // The content is not a package at all. Both calls must still fail with
        // NotSupportedException carrying the public message, not with some other error.
        File.WriteAllText(legacy, "not a package");

        var load = Assert.Throws<NotSupportedException>(() => PowerPointTimerStorageService.Load(legacy));
        var save = Assert.Throws<NotSupportedException>(() => PowerPointTimerStorageService.Save(SamplePresentation(), legacy));

        Assert.Equal(PowerPointTimerStorageService.UnsupportedLegacyPowerPointMessage, load.Message);
        Assert.Equal(PowerPointTimerStorageService.UnsupportedLegacyPowerPointMessage, save.Message);
    }
}
