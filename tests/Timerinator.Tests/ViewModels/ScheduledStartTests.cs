/*
 * Covers the countdown to a chosen clock time. ScheduledIn sets a start time relative to
 * DateTime.Now and a slide index to show, and DelayedStartCommand begins the countdown. The tests
 * check each way the countdown ends: reaching its time, an early start, or a stop.
 */
using Timerinator.ViewModels;
using static Timerinator.Tests.ViewModels.TimerHarness;

namespace Timerinator.Tests.ViewModels;

public sealed class ScheduledStartTests
{
    private static MainViewModel ScheduledIn(TimeSpan fromNow)
    {
        var vm = ThreeSections();
        // TimeOnly drops the date, so a negative span gives a time that has already passed today.
        vm.ScheduledStartTime = TimeOnly.FromDateTime(DateTime.Now + fromNow);
        vm.DelayedStartSlideIndex = 3;
        return vm;
    }

    [Fact]
    public void CountdownRunsToTheChosenTimeAndThenStartsTheRun()
    {
        var vm = ScheduledIn(TimeSpan.FromMinutes(10));

        vm.DelayedStartCommand.Execute(null);
        // Four of the ten minutes pass; the state is still NotStarted and about 6 minutes remain.
        vm.Pass(4);
        Assert.True(vm.IsDelayedStartActive);
        Assert.Equal(TimerState.NotStarted, vm.State);
        AssertAbout(10, vm.DelayedStartTotal);
        AssertAbout(6, vm.DelayedStartRemaining!.Value);

        // The tick comes three minutes late: the run still starts at the chosen time.
        vm.Pass(9);
        Assert.Equal(TimerState.Running, vm.State);
        Assert.False(vm.IsDelayedStartActive);
        AssertAbout(3, vm.TotalElapsed);
        AssertAbout(3, vm.Sections[0].Elapsed);
        // The chosen slide index is handed out once, and a second call gets null.
        Assert.Equal(3, vm.ConsumePendingDelayedStartSlideIndex());
        Assert.Null(vm.ConsumePendingDelayedStartSlideIndex());
        Assert.Single(vm.Sessions);
    }

    [Fact]
    public void TimeAlreadyPassedTodayIsTakenAsTomorrow()
    {
        var vm = ScheduledIn(TimeSpan.FromHours(-1));

        // One hour ago today is taken as that time tomorrow, which gives a 23 hour countdown.
        vm.DelayedStartCommand.Execute(null);

        AssertAbout(TimeSpan.FromHours(23), vm.DelayedStartTotal);
    }

    [Fact]
    public void StartNowDuringTheCountdownRunsFromNow()
    {
        var vm = ScheduledIn(TimeSpan.FromMinutes(10));
        vm.DelayedStartCommand.Execute(null);

        // Calling Start directly drops the countdown, the 12 minutes that follow count from now,
        // and only one session is made.
        vm.Start();
        vm.Pass(12);

        Assert.False(vm.IsDelayedStartActive);
        AssertAbout(12, vm.TotalElapsed);
        Assert.Single(vm.Sessions);
    }

    [Fact]
    public void StopCancelsTheCountdown()
    {
        var vm = ScheduledIn(TimeSpan.FromMinutes(10));
        vm.DelayedStartCommand.Execute(null);

        vm.StopCommand.Execute(null);
        // After the stop, eleven minutes pass the scheduled time without anything starting: the
        // timer is off and there is no session.
        vm.Pass(11);

        Assert.False(vm.IsDelayedStartActive);
        Assert.False(vm.Timer().IsEnabled);
        Assert.Equal(TimerState.Stopped, vm.State);
        Assert.Empty(vm.Sessions);
    }
}
