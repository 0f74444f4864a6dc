/*
 * Checks how a MainViewModel marked as a connected client takes the host's
 * PresentationStatusMessage through ApplyRemoteStatus. The client copies state, section, slide and
 * times from the message instead of its own clock, and it ignores a list or index that does not
 * fit its local plan. It also shows breaks, the break-request button and a scheduled start from
 * what the host sends. HostStatus builds one message for the 5, 10 and 5 minute plan, and each
 * test edits a fresh copy before applying it.
 */
using Timerinator.Models;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;
using static Timerinator.Tests.ViewModels.TimerHarness;

namespace Timerinator.Tests.ViewModels;

public sealed class RemoteStatusTests
{
    /// <summary>
    /// Uses the three-section plan, with IsConnectedAsClient set before any status arrives.
    /// </summary>
    private static MainViewModel Client()
    {
        var vm = ThreeSections();
        vm.IsConnectedAsClient = true;
        return vm;
    }

    /// <summary>
    /// The same three sections plus one 10 min break with no time of day, so its place on the
    /// timeline must come from the host.
    /// </summary>
    private static MainViewModel ClientWithABreak()
    {
        var vm = Load(new Presentation
        {
            Sections = [Section("Intro", 5, 5), Section("Body", 10, 10), Section("End", 5, 5)],
            Breaks = [new PresentationBreak { Name = "Coffee", DurationMinutes = 10 }],
        });
        vm.IsConnectedAsClient = true;
        return vm;
    }

    /// <summary>
    /// The host is running in the second section with 7 of 20 minutes spent: all 300 s of the intro
    /// and 120 s of the body. Slide 8 of the deck is the third of ten in that section.
    /// </summary>
    private static PresentationStatusMessage HostStatus() => new()
    {
        TimerState = nameof(TimerState.Running),
        CurrentSectionIndex = 1,
        SectionElapsedSeconds = [300, 120, 0],
        SectionAllocatedSeconds = [300, 600, 300],
        SectionSlideCounts = [5, 10, 5],
        TotalElapsedSeconds = 420,
        TotalStartDurationSeconds = 1200,
        IsPptSlideShowActive = true,
        CurrentSlideIndexInPresentation = 8,
        CurrentSlideId = 262,
        CurrentSlideIndexInSection = 3,
        CurrentSlideCountInSection = 10,
        CurrentSlideMaximumSeconds = 45,
        CurrentSlideElapsedSeconds = 12,
    };

    [Fact]
    public void ClientFollowsTheStateSectionSlideAndTotalsTheHostSends()
    {
        var vm = Client();

        vm.ApplyRemoteStatus(HostStatus());

        Assert.Equal(TimerState.Running, vm.State);
        Assert.Equal(1, vm.CurrentSectionIndex);
        // Times come only from the message: 120 s for the current section, 420 s in total, and
        // 1200 minus 420 leaves 13 minutes.
        Assert.Equal(TimeSpan.FromMinutes(2), vm.CurrentSection!.Elapsed);
        Assert.Equal(TimeSpan.FromMinutes(7), vm.TotalElapsed);
        Assert.Equal(TimeSpan.FromMinutes(13), vm.TotalRemainingDisplay);
        Assert.Equal((true, 8, 262), (vm.IsPptSlideShowActive, vm.CurrentSlideIndexInPresentation, vm.CurrentSlideId));
        Assert.Equal(TimeSpan.FromSeconds(45), vm.CurrentSlideMaximum);
        Assert.Equal(TimeSpan.FromSeconds(12), vm.CurrentSlideElapsed);
        // The client cannot pause, even though the state it copied is Running.
        Assert.False(vm.CanPause);
    }

    [Fact]
    public void ClientsPacePanelFollowsTheHostStartingAndStopping()
    {
        var vm = Client();
        var shown = new List<bool>();
        // Records each change notice for the sidebar, together with the value read at that moment.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.ShowPaceAnalysisSidebar))
                shown.Add(vm.ShowPaceAnalysisSidebar);
        };

        vm.ApplyRemoteStatus(HostStatus());
        var stopped = HostStatus();
        stopped.TimerState = nameof(TimerState.Stopped);
        vm.ApplyRemoteStatus(stopped);

        // Exactly one change each way: shown when the host runs, hidden when it stops.
        Assert.Equal([true, false], shown);
    }

    [Fact]
    public void ListsThatDoNotFitTheLocalPlanAndAnUnknownSectionAreIgnored()
    {
        var vm = Client();
        var status = HostStatus();
        // Index 7 is past the three local sections, and two elapsed values do not fit three
        // sections. Both are dropped, while the total of 420 s still applies.
        status.CurrentSectionIndex = 7;
        status.SectionElapsedSeconds = [300, 120];

        vm.ApplyRemoteStatus(status);

        Assert.Equal(0, vm.CurrentSectionIndex);
        Assert.All(vm.Sections, s => Assert.Equal(TimeSpan.Zero, s.Elapsed));
        Assert.Equal(TimeSpan.FromMinutes(7), vm.TotalElapsed);
    }

    [Fact]
    public void ClientShowsOnlyTheHostsSlideLimit()
    {
        var vm = Client();
        // The local notes give slide 8 a 90 s limit, but the host sends 0; the client keeps the
        // host's value and so reports no overtime.
        vm.ApplyNotesData(new Dictionary<int, string>(), new Dictionary<int, string>(), new Dictionary<int, double> { [8] = 90 });
        var status = HostStatus();
        status.CurrentSlideMaximumSeconds = 0;

        vm.ApplyRemoteStatus(status);

        Assert.Equal(TimeSpan.Zero, vm.CurrentSlideMaximum);
        Assert.False(vm.IsCurrentSlideOvertime);
    }

    [Fact]
    public void HostsBreakIsShownAndPlacedAtTheHostsSlideWhenNoPlaceIsSent()
    {
        var vm = ClientWithABreak();
        var status = HostStatus();
        // The host is on break 0 with 120 s spent and sends no position for it; 10 minutes minus 2
        // leaves 8.
        status.CurrentBreakIndex = 0;
        status.BreakElapsedSeconds = [120];
        status.BreakCompleted = [false];

        vm.ApplyRemoteStatus(status);

        Assert.True(vm.IsOnBreak);
        Assert.Equal(TimeSpan.FromMinutes(8), vm.BreakRemaining);
        // Slide 8 is the third of ten slides in the 10 min section after the 5 min one.
        Assert.Equal(300 + 600 * 2 / 10, Assert.Single(vm.BreakCallouts).TimelineOffsetSeconds);
    }

    [Fact]
    public void ClientsBreakRequestButtonHidesWhenTheRunningHostEntersABreak()
    {
        var vm = ClientWithABreak();
        // A running status is applied first so the button is already showing, and the later break
        // status hides it with exactly one change.
        vm.ApplyRemoteStatus(HostStatus());
        var shown = new List<bool>();
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.IsBreakSignalAvailable))
                shown.Add(vm.IsBreakSignalAvailable);
        };
        var status = HostStatus();
        status.CurrentBreakIndex = 0;

        vm.ApplyRemoteStatus(status);

        Assert.False(Assert.Single(shown));
    }

    [Fact]
    public void HostsScheduledStartCountsDownFromTheSecondsItSends()
    {
        var vm = Client();
        var status = HostStatus();
        status.TimerState = nameof(TimerState.NotStarted);
        status.IsDelayedStartActive = true;
        // Remaining and total come from the message. One minute passing on the client then takes 5
        // minutes down to about 4, while the state stays NotStarted.
        status.DelayedStartRemainingSeconds = 300;
        status.DelayedStartTotalSeconds = 600;

        vm.ApplyRemoteStatus(status);
        vm.Pass(1);

        Assert.True(vm.IsDelayedStartActive);
        AssertAbout(4, vm.DelayedStartRemaining!.Value);
        Assert.Equal(TimeSpan.FromMinutes(10), vm.DelayedStartTotal);
        Assert.Equal(TimerState.NotStarted, vm.State);
    }
}
