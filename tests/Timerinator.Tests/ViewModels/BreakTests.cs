/*
 * Drives MainViewModel through breaks with TimerHarness, which loads a presentation and advances
 * time in minutes. The tests check what counts against the section, the total and the break, and
 * how scheduled resumes and pauses interact with a break. They also check which break is offered
 * next and where a taken break sits on the timeline.
 */
using Timerinator.Models;
using Timerinator.ViewModels;
using static Timerinator.Tests.ViewModels.TimerHarness;

namespace Timerinator.Tests.ViewModels;

public sealed class BreakTests
{
    /// <summary>
    /// Two sections, 10 minutes with 5 slides and 20 minutes with 10 slides, plus one break per
    /// argument, named Break 1, Break 2 and so on.
    /// </summary>
    private static MainViewModel WithBreaks(params int[] breakMinutes) => Load(new Presentation
    {
        Sections = [Section("Intro", 10, 5), Section("Body", 20, 10)],
        Breaks = [.. breakMinutes.Select((minutes, i) => new PresentationBreak { Name = $"Break {i + 1}", DurationMinutes = minutes })],
    });

    [Fact]
    public void BreakFreezesTheSectionWhileTheTotalRunsAndEndingItResumesTheSection()
    {
        var vm = WithBreaks(10);
        vm.StartCommand.Execute(null);
        vm.Pass(2);

        vm.StartBreakCommand.Execute(null);
        // Three minutes on break: the break shows 3 elapsed and 10 − 3 = 7 remaining, the section
        // stays at its 2 minutes, and the total runs on to 2 + 3 = 5.
        vm.Pass(3);
        Assert.True(vm.IsOnBreak);
        AssertAbout(3, vm.CurrentBreak!.Elapsed);
        AssertAbout(7, vm.BreakRemaining);
        AssertAbout(2, vm.Sections[0].Elapsed);
        AssertAbout(5, vm.TotalElapsed);

        vm.EndBreakCommand.Execute(null);
        // After the break the section resumes, reaching 2 + 1 = 3 minutes, and the session records
        // the break's actual 3 minutes.
        vm.Pass(1);
        Assert.False(vm.IsOnBreak);
        Assert.True(vm.Breaks[0].IsComplete);
        AssertAbout(3, vm.Sections[0].Elapsed);
        AssertAbout(3, TimeSpan.FromSeconds(Assert.Single(vm.Sessions[0].Breaks).DurationSeconds));
    }

    [Fact]
    public void ScheduledResumeHoldsBreakTimeAndEndsTheBreakAtThatTimeWithoutAPrompt()
    {
        var vm = WithBreaks(10);
        vm.StartCommand.Execute(null);
        vm.ShowSlide(4, slideId: 260);
        // Slide 4 with id 260 is on screen when the break starts, so it becomes the resume slide.
        vm.StartBreak(0);
        vm.Pass(1);
        Assert.Equal((4, 260), (vm.BreakResumeSlideIndex, vm.BreakResumeSlideId));
        var requested = 0;
        vm.BreakDelayedStartRequested += (_, _) => requested++;

        // The command raises BreakDelayedStartRequested, counted once below. The schedule itself,
        // fifteen minutes out and resuming at slide 6 with id 270, comes from the call after it.
        vm.ScheduleBreakResumeCommand.Execute(null);
        vm.ScheduleBreakDelayedResume(6, 270, DateTime.Now.AddMinutes(15));
        vm.Pass(10);
        Assert.Equal(1, requested);
        Assert.True(vm.IsOnBreak);
        Assert.True(vm.IsBreakDelayedResumeActive);
        Assert.Equal((6, 270), (vm.BreakResumeSlideIndex, vm.BreakResumeSlideId));
        // With a scheduled resume, the break's elapsed time stays at 1 minute through the 10 that
        // pass. Remaining shows 15 − 10 = 5, the time left until the scheduled resume, not the
        // break's own length.
        AssertAbout(1, vm.CurrentBreak!.Elapsed);
        AssertAbout(5, vm.BreakRemaining);

        // Reaching the scheduled time ends the break. The suppress flag reads true once and then
        // false, so only the next resume prompt is skipped.
        vm.Pass(5);
        Assert.False(vm.IsOnBreak);
        Assert.True(vm.Breaks[0].IsComplete);
        Assert.True(vm.ConsumeSuppressNextBreakResumePrompt());
        Assert.False(vm.ConsumeSuppressNextBreakResumePrompt());
    }

    [Fact]
    public void BreakEndsByItselfWhenItsTimeIsUp()
    {
        var vm = WithBreaks(5);
        vm.StartCommand.Execute(null);
        vm.Pass(1);
        vm.StartBreakCommand.Execute(null);

        // Running 0.05 minutes past the 5-minute break ends it on its own. The section gets only
        // the minute before and the 2 after, 3 in all, while the total counts everything: 1 + 5.05
        // + 2 = 8.05.
        vm.Pass(5.05);
        Assert.False(vm.IsOnBreak);
        Assert.True(vm.Breaks[0].IsComplete);
        vm.Pass(2);
        AssertAbout(3, vm.Sections[0].Elapsed);
        AssertAbout(8.05, vm.TotalElapsed);
    }

    [Fact]
    public void PausedBreakTimeCountsNowhere()
    {
        var vm = WithBreaks(10);
        vm.StartCommand.Execute(null);
        vm.StartBreakCommand.Execute(null);
        vm.Pass(2);

        vm.PauseCommand.Execute(null);
        // The ten paused minutes count toward neither the break nor the total. Both read 2 + 1 =
        // 3, and the session records a 3-minute break.
        vm.Pass(10);
        vm.ResumeCommand.Execute(null);
        vm.Pass(1);

        Assert.True(vm.IsOnBreak);
        AssertAbout(3, vm.CurrentBreak!.Elapsed);
        AssertAbout(3, vm.TotalElapsed);
        vm.EndBreakCommand.Execute(null);
        AssertAbout(3, TimeSpan.FromSeconds(Assert.Single(vm.Sessions[0].Breaks).DurationSeconds));
    }

    [Fact]
    public void EndingAPausedBreakResumesTheWholeRun()
    {
        var vm = WithBreaks(10);
        vm.StartCommand.Execute(null);
        vm.Pass(1);
        vm.StartBreakCommand.Execute(null);
        vm.Pass(2);
        vm.PauseCommand.Execute(null);

        // Ending the break while paused puts the run back to Running, so the next 4 minutes count:
        // section 1 + 4 = 5, total 1 + 2 + 4 = 7.
        vm.EndBreakCommand.Execute(null);
        vm.Pass(4);

        Assert.Equal(TimerState.Running, vm.State);
        AssertAbout(5, vm.Sections[0].Elapsed);
        AssertAbout(7, vm.TotalElapsed);
    }

    [Fact]
    public void BreakStartedFromPauseResumesTheRun()
    {
        var vm = WithBreaks(10);
        vm.StartCommand.Execute(null);
        vm.Pass(1);
        vm.PauseCommand.Execute(null);

        // Starting a break from pause resumes the run: the break gets the 2 minutes and the total
        // reaches 1 + 2 = 3.
        vm.StartBreak(0);
        vm.Pass(2);

        Assert.Equal(TimerState.Running, vm.State);
        AssertAbout(2, vm.CurrentBreak!.Elapsed);
        AssertAbout(3, vm.TotalElapsed);
    }

    [Fact]
    public void NextBreakIsTheFirstNotTakenAndNoneIsOfferedOnceAllAreTaken()
    {
        var vm = WithBreaks(5, 10);
        vm.StartCommand.Execute(null);
        // The second break is taken first, out of order. The next break offered is then index 0,
        // the first one not yet complete.
        vm.StartBreak(1);
        vm.EndBreakCommand.Execute(null);

        vm.StartBreakCommand.Execute(null);
        Assert.Equal(0, vm.CurrentBreakIndex);
        vm.EndBreakCommand.Execute(null);

        // Once both breaks are complete, neither the command nor a call for a specific completed
        // break can start one.
        Assert.False(vm.StartBreakCommand.CanExecute(null));
        Assert.False(vm.CanStartBreakAt(0));
    }

    [Fact]
    public void BreakIsDrawnWhereItWasTakenRatherThanWhereItWasPlanned()
    {
        var vm = WithBreaks(10);
        // Planned: midway along the 30 min of sections.
        Assert.Equal(900, Assert.Single(vm.BreakCallouts).TimelineOffsetSeconds);
        vm.StartCommand.Execute(null);
        vm.ShowSlide(8);

        vm.StartBreak(0);

        // Slide 8 is the third of ten slides in the 20 min section after the 10 min one.
        Assert.Equal(600 + 1200 * 2 / 10, Assert.Single(vm.BreakCallouts).TimelineOffsetSeconds);
    }
}
