/*
 * Walks MainViewModel through start, pause, resume, stop and restart. Elapsed time should follow
 * the harness clock only while running, and the dispatcher timer should run and stop with the run.
 * Each run should be kept as a session that is closed when the run ends.
 */
using Timerinator.ViewModels;
using static Timerinator.Tests.ViewModels.TimerHarness;

namespace Timerinator.Tests.ViewModels;

public sealed class RunTests
{
    [Fact]
    public void ElapsedTimeMovesOnlyWhileRunningAndAStoppedRunIsRecorded()
    {
        var vm = ThreeSections();
        var completed = 0;
        // Counts how often a finished run is reported.
        vm.PresentationSessionCompleted += (_, _) => completed++;

        vm.StartCommand.Execute(null);
        Assert.True(vm.Timer().IsEnabled);
        Assert.Equal(TimeSpan.FromMinutes(20), vm.TotalStartDuration);
        vm.Pass(2);
        AssertAbout(2, vm.TotalElapsed);
        AssertAbout(2, vm.Sections[0].Elapsed);

        vm.PauseCommand.Execute(null);
        // Five paused minutes add nothing, so both clocks stay at 2.
        vm.Pass(5);
        AssertAbout(2, vm.TotalElapsed);
        AssertAbout(2, vm.Sections[0].Elapsed);

        vm.ResumeCommand.Execute(null);
        vm.Pass(1);
        AssertAbout(3, vm.TotalElapsed);
        // Three of 20 minutes spent leaves 17.
        AssertAbout(17, vm.TotalRemainingDisplay);

        vm.StopCommand.Execute(null);
        Assert.Equal(TimerState.Stopped, vm.State);
        Assert.False(vm.Timer().IsEnabled);
        // Stopping resets the total to zero, keeps the session with an end time and raises the
        // completion event once.
        Assert.Equal(TimeSpan.Zero, vm.TotalElapsed);
        Assert.Equal(1, completed);
        Assert.NotNull(Assert.Single(vm.Sessions).EndedAt);
    }

    [Fact]
    public void PausingTicksOnceWithTheStateAlreadyPaused()
    {
        var vm = ThreeSections();
        vm.StartCommand.Execute(null);
        var statesAtTick = new List<TimerState>();
        // The handler reads State inside the tick that pausing raises, so the state must already
        // be Paused when that tick fires.
        vm.Tick += (_, _) => statesAtTick.Add(vm.State);

        vm.PauseCommand.Execute(null);

        Assert.Equal([TimerState.Paused], statesAtTick);
    }

    [Fact]
    public void StartOffsetCountsAsTimeAlreadyUsed()
    {
        var vm = ThreeSections();
        // An offset set before the start counts toward the total but not toward the first section:
        // 5 minutes spent and 15 of 20 left.
        vm.StartOffsetMinutes = 5;

        vm.StartCommand.Execute(null);

        AssertAbout(5, vm.TotalElapsed);
        AssertAbout(15, vm.TotalRemainingDisplay);
        AssertAbout(0, vm.Sections[0].Elapsed);
    }

    [Fact]
    public void RestartFromPauseClosesTheRunAndOpensANewOne()
    {
        var vm = ThreeSections();
        vm.StartCommand.Execute(null);
        vm.Pass(3);
        vm.PauseCommand.Execute(null);

        // Restarting from pause closes the first session and opens a second one that runs from
        // zero.
        vm.RestartCommand.Execute(null);

        Assert.Equal(TimerState.Running, vm.State);
        AssertAbout(0, vm.TotalElapsed);
        Assert.Equal(2, vm.Sessions.Count);
        Assert.NotNull(vm.Sessions[0].EndedAt);
        Assert.Null(vm.Sessions[1].EndedAt);
    }
}
