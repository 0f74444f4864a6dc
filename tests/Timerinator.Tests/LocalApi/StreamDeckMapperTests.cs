/*
 * The rules the Stream Deck snapshot and signal names rest on: how the whole-session clock is
 * chosen, when the snapshot is overtime, how seconds are rounded, how speakers are shown, and which
 * signal names are accepted and what they become.
 */
using Timerinator.LocalApi;
using Timerinator.Models;
using Timerinator.Services.PowerPoint;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;

namespace Timerinator.Tests.LocalApi;

/// <summary>
/// Each test builds its own view model, feeds it a remote status or slide status, then reads the
/// snapshot StreamDeckStatusMapper makes of it.
/// </summary>
public sealed class StreamDeckMapperTests
{
    /// <summary>
    /// Intro and Demo of two slides each, four in all; a passed presentation keeps its speakers but
    /// has its sections replaced.
    /// </summary>
    private static MainViewModel TwoSections(Presentation? presentation = null, int introSeconds = 300, int demoSeconds = 600)
    {
        presentation ??= new Presentation();
        presentation.Sections =
        [
            new PresentationSection { Name = "Intro", DurationSeconds = introSeconds, Slides = 2 },
            new PresentationSection { Name = "Demo", DurationSeconds = demoSeconds, Slides = 2 }
        ];
        var vm = new MainViewModel();
        vm.LoadPresentation(presentation);
        return vm;
    }

    [Fact]
    public void WithAStartBudgetTheSessionCountsDownFromItIntoNegativeOvertime()
    {
        var vm = TwoSections();
        // A budget of 3600 seconds with 4000 used gives 3600 − 4000 = −400 remaining; total
        // overtime makes the snapshot and the whole session overtime, but not the section.
        vm.ApplyRemoteStatus(new PresentationStatusMessage
        {
            TimerState = nameof(TimerState.Running),
            TotalStartDurationSeconds = 3600,
            TotalElapsedSeconds = 4000,
            IsTotalOvertime = true
        });

        var status = StreamDeckStatusMapper.FromViewModel(vm);

        Assert.Equal((3600, 4000, -400), (status.WholeSessionDurationSeconds, status.WholeSessionElapsedSeconds, status.WholeSessionRemainingSeconds));
        Assert.Equal((true, true, false), (status.IsOvertime, status.IsWholeSessionOvertime, status.IsCurrentSectionOvertime));
    }

    [Fact]
    public void WithoutAStartBudgetTheSessionElapsedIsWhatTheSectionsUsed()
    {
        // Sections planned without length leave no budget; the host's push then allocates them.
        var vm = TwoSections(introSeconds: 0, demoSeconds: 0);
        // Allocations of 300 + 600 give the 900-second duration and the used seconds 100 + 0 the
        // elapsed, leaving 800; the section's overtime alone makes the snapshot overtime.
        vm.ApplyRemoteStatus(new PresentationStatusMessage
        {
            SectionElapsedSeconds = [100, 0],
            SectionAllocatedSeconds = [300, 600],
            IsCurrentSectionOvertime = true
        });

        var status = StreamDeckStatusMapper.FromViewModel(vm);

        Assert.Equal((900, 100, 800), (status.WholeSessionDurationSeconds, status.WholeSessionElapsedSeconds, status.WholeSessionRemainingSeconds));
        Assert.Equal((true, false, true), (status.IsOvertime, status.IsWholeSessionOvertime, status.IsCurrentSectionOvertime));
    }

    [Fact]
    public void SecondsRoundHalfAwayFromZeroAndSaturateAtTheIntRange()
    {
        var vm = TwoSections();
        // Several halves here would round differently to even: 302.5 gives 303, 300 − 302.5 = −2.5
        // gives −3, 2.5 gives 3, 600 − 2.5 = 597.5 gives 598, and 3600 − 2.5 = 3597.5 gives 3598.
        vm.ApplyRemoteStatus(new PresentationStatusMessage
        {
            SectionElapsedSeconds = [302.5, 2.5],
            SectionAllocatedSeconds = [300, 600],
            TotalStartDurationSeconds = 3600,
            TotalElapsedSeconds = 2.5
        });

        var status = StreamDeckStatusMapper.FromViewModel(vm);

        Assert.Equal((303, -3), (status.Sections[0].ElapsedSeconds, status.Sections[0].RemainingSeconds));
        Assert.Equal((3, 598), (status.Sections[1].ElapsedSeconds, status.Sections[1].RemainingSeconds));
        Assert.Equal((3, 3598), (status.WholeSessionElapsedSeconds, status.WholeSessionRemainingSeconds));

        // 5e11 seconds is past int.MaxValue and 3600 − 5e11 below int.MinValue, so both clamp to
        // the int range instead of wrapping.
        vm.ApplyRemoteStatus(new PresentationStatusMessage { TotalStartDurationSeconds = 3600, TotalElapsedSeconds = 5e11 });
        status = StreamDeckStatusMapper.FromViewModel(vm);

        Assert.Equal((int.MaxValue, int.MinValue), (status.WholeSessionElapsedSeconds, status.WholeSessionRemainingSeconds));
    }

    [Fact]
    public void SpeakersAreShownByNameOrInitialsWithTheirPlaceAndConnection()
    {
        // Speaker a takes slide 1 and b slide 3, so a's turn covers slides 1 and 2 of the four,
        // the SlideCount of 2 checked below.
        var vm = TwoSections(new Presentation
        {
            Speakers =
            [
                new Speaker { Id = "a", Name = "mary ann smith", Initials = "" },
                new Speaker { Id = "b", Name = "", Initials = "BK" }
            ],
            SlideSpeakers = new() { [1] = "a", [3] = "b" }
        });
        // Matching MySpeakerName marks speaker a as this user, shown with (You).
        vm.MySpeakerName = "mary ann smith";
        vm.IsSharing = true;
        // Only b reports a connection, so only the next speaker's status reads Connected.
        vm.SetSpeakerConnectionStatuses([new("b", true)]);
        vm.UpdatePptSlideStatus(new PptSlideStatus
        {
            IsSlideShowActive = true,
            SlideIndexInPresentation = 1,
            SlideIndexInSection = 1,
            SlideCountInSection = 2
        });

        var status = StreamDeckStatusMapper.FromViewModel(vm);

        // With no initials given they come from the name, here MA; b has no name, so its initials
        // stand as the display name.
        Assert.Equal(("mary ann smith (You)", "MA", "", 2), (status.CurrentSpeaker.DisplayName, status.CurrentSpeaker.Initials, status.CurrentSpeaker.StatusText, status.CurrentSpeaker.SlideCount));
        Assert.Equal(("BK", "BK", "Connected"), (status.NextSpeaker.DisplayName, status.NextSpeaker.Initials, status.NextSpeaker.StatusText));
        // The presenter name is the plain name, without the (You) mark.
        Assert.Equal("mary ann smith", status.CurrentPresenterName);
        Assert.Equal((1, 4, 1, 2), (status.CurrentSlideNumber, status.TotalSlides, status.CurrentSlideNumberInSection, status.TotalSlidesInSection));
    }

    [Fact]
    public void OnlyDeclaredSignalNamesAsWrittenAreAccepted()
    {
        // Names are matched as declared: Faster is taken, while lowercase pause, a number, an
        // empty string and null are all refused.
        Assert.True(StreamDeckLiveSignalMapper.TryParse("Faster", out var signal));
        Assert.Equal(LiveSignalKind.Faster, signal);

        Assert.All(new[] { "pause", "42", "", null }, name => Assert.False(StreamDeckLiveSignalMapper.TryParse(name, out _)));
    }

    [Fact]
    public void AliasesFoldIntoOneClientSignalAndEveryClientSignalHasAName()
    {
        // Maps each kind to a client signal and back, so an alias shows up as the kind it folds
        // into.
        var canonical = Enum.GetValues<LiveSignalKind>().ToDictionary(
            kind => kind,
            kind => StreamDeckLiveSignalMapper.ToLiveSignalKind(StreamDeckLiveSignalMapper.ToClientSignalType(kind)));

        Assert.Equal(LiveSignalKind.RaiseHand, canonical[LiveSignalKind.Speak]);
        Assert.Equal(LiveSignalKind.SpeedUp, canonical[LiveSignalKind.Faster]);
        Assert.Equal(LiveSignalKind.SlowDown, canonical[LiveSignalKind.Slower]);
        // Every kind other than the three aliases comes back as itself.
        Assert.All(
            canonical.Where(pair => pair.Key is not (LiveSignalKind.Speak or LiveSignalKind.Faster or LiveSignalKind.Slower)),
            pair => Assert.Equal(pair.Key, pair.Value));
        // The reverse trip returns every client signal unchanged, so each has one canonical kind.
        Assert.All(Enum.GetValues<ClientSignalType>(), type =>
            Assert.Equal(type, StreamDeckLiveSignalMapper.ToClientSignalType(StreamDeckLiveSignalMapper.ToLiveSignalKind(type))));
    }
}
