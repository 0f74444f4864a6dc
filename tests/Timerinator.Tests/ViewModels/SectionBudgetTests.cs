/*
 * Checks how MainViewModel respreads section budgets during a run. A section that overruns grows
 * in whole minutes and later sections share what is left of the total. A Q&A section gives up time
 * first, down to its minimum, and a section that may not grow stays overtime. It also covers
 * sections handing over by time when no slide show is active, and a section chosen by hand.
 */
using Timerinator.Models;
using Timerinator.ViewModels;
using static Timerinator.Tests.ViewModels.TimerHarness;

namespace Timerinator.Tests.ViewModels;

public sealed class SectionBudgetTests
{
    [Fact]
    public void OverrunningSectionGrowsByWholeMinutesAndLaterSectionsShareWhatIsLeft()
    {
        var vm = ThreeSections();
        vm.StartCommand.Execute(null);
        // Slide 2 lies in the intro, so the intro stays the current section while time passes.
        vm.ShowSlide(2);

        // 6:20 in a 5 minute section grows it to 7 whole minutes.
        vm.Pass(TimeSpan.FromSeconds(6 * 60 + 20));

        Assert.True(vm.IsCurrentSectionOvertime);
        // 20 min budget, 6:20 spent in a section grown to 7 min: 13 min left for 10 and 5 slides.
        Assert.Equal(
            [7.0, 9.0, 4.0],
            vm.Sections.Select(s => s.AllocatedDuration.TotalMinutes));
        Assert.Equal(TimeSpan.FromMinutes(20), vm.TotalDuration);
    }

    [Fact]
    public void QuestionSectionGivesUpTimeBeforeTheOthersAreRespread()
    {
        var qa = Section("Q&A", 10, 5);
        qa.SectionType = PresentationSectionType.QA;
        qa.MinimumDurationSeconds = 300;
        var vm = Load(Section("Intro", 5, 5), qa, Section("End", 5, 5));
        vm.StartCommand.Execute(null);
        vm.ShowSlide(2);

        vm.Pass(TimeSpan.FromSeconds(6 * 60 + 20));

        // The Q&A minimum is 5 minutes; the 2 minutes the intro grew by come out of Q&A (10 to 8),
        // while End keeps its 5.
        Assert.Equal([7.0, 8.0, 5.0], vm.Sections.Select(s => s.AllocatedDuration.TotalMinutes));
    }

    [Fact]
    public void SectionThatMayNotGrowKeepsItsTimeAndStaysOvertime()
    {
        var vm = ThreeSections();
        // CanGrow is cleared on the loaded section before the run starts.
        vm.Sections[0].CanGrow = false;
        vm.StartCommand.Execute(null);
        vm.ShowSlide(2);

        vm.Pass(7);

        Assert.True(vm.IsCurrentSectionOvertime);
        Assert.Equal(TimeSpan.FromMinutes(5), vm.Sections[0].AllocatedDuration);
    }

    [Fact]
    public void RunPastTheWholeBudgetIsTotalOvertimeAndLaterSectionsKeepOnlyTheirFloors()
    {
        var vm = ThreeSections();
        vm.StartCommand.Execute(null);
        vm.ShowSlide(2);

        // 21 minutes pass the 20 minute budget: the first section grows to 22 and the remaining
        // time shows zero rather than a negative span.
        vm.Pass(21);

        Assert.True(vm.IsTotalOvertime);
        Assert.Equal(TimeSpan.Zero, vm.TotalRemainingDisplay);
        // Five seconds a slide, rounded up to a whole minute.
        Assert.Equal([22.0, 1.0, 1.0], vm.Sections.Select(s => s.AllocatedDuration.TotalMinutes));
    }

    [Fact]
    public void WithoutASlideShowAFinishedSectionHandsOverAndTheLastOneEndsTheRun()
    {
        var vm = ThreeSections();
        // No slide is shown, so sections change by time alone.
        vm.StartCommand.Execute(null);

        // 5.1 minutes passes the intro's 5, which moves the run to section 1 with the budgets
        // unchanged and no overtime.
        vm.Pass(5.1);
        Assert.Equal(1, vm.CurrentSectionIndex);
        Assert.False(vm.IsCurrentSectionOvertime);
        Assert.Equal([5.0, 10.0, 5.0], vm.Sections.Select(s => s.AllocatedDuration.TotalMinutes));

        vm.Pass(10.1);
        Assert.Equal(2, vm.CurrentSectionIndex);
        vm.Pass(5.1);
        // Running past the last section stops the run and closes its session.
        Assert.Equal(TimerState.Stopped, vm.State);
        Assert.NotNull(Assert.Single(vm.Sessions).EndedAt);
    }

    [Fact]
    public void ChosenSectionFixesEarlierSectionsAtTheirRoundedTimeAndTakesTheRest()
    {
        var vm = ThreeSections();
        var selected = new List<int>();
        vm.SectionSelected += (_, index) => selected.Add(index);
        vm.StartCommand.Execute(null);
        vm.Pass(TimeSpan.FromSeconds(4 * 60 + 31));

        vm.SelectSection(2);

        Assert.Equal(2, vm.CurrentSectionIndex);
        Assert.Equal([2], selected);
        // 4:31 spent rounds to 5 min; the skipped section had none; 15:29 is left for the last.
        Assert.Equal([5.0, 0.0, 15.0], vm.Sections.Select(s => s.AllocatedDuration.TotalMinutes));
        // The chosen section's clock starts at the selection, so one minute later it shows one
        // minute.
        vm.Pass(1);
        AssertAbout(1, vm.CurrentSection!.Elapsed);
    }
}
