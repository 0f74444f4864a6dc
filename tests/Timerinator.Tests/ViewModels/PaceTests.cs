/*
 * Checks the pace verdict MainViewModel gives during a run: each test loads a plan, starts it and
 * shows a slide, lets minutes pass through the harness, then reads PaceAnalysis and its texts.
 */
using Timerinator.Models;
using Timerinator.Services;
using static Timerinator.Tests.ViewModels.TimerHarness;

namespace Timerinator.Tests.ViewModels;

public sealed class PaceTests
{
    [Fact]
    public void PaceVerdictFollowsTheTimeAndSlidesLeft()
    {
        // Ten slides in ten minutes: one minute a slide.
        var vm = Load(Section("Talk", 10, 10));
        vm.StartCommand.Execute(null);
        vm.ShowSlide(6);

        // One minute in, 9 minutes remain for 5 slides (6 to 10, counting the shown one), which is
        // more than the planned minute each, so the verdict is to slow down.
        vm.Pass(1);
        Assert.Equal(PaceRecommendation.SlowDown, vm.PaceAnalysis.Recommendation);
        Assert.Equal("Ahead of pace", vm.PaceStatusText);
        Assert.Equal("5 slides left", vm.PaceSlidesLeftText);

        // Eight minutes in, 2 minutes remain for the same 5 slides, which is under a minute each,
        // so the verdict becomes speed up.
        vm.Pass(7);
        Assert.Equal(PaceRecommendation.SpeedUp, vm.PaceAnalysis.Recommendation);
        Assert.Equal("Behind pace", vm.PaceStatusText);
        Assert.Equal("2 min left", vm.PaceMinutesLeftText);
    }

    [Fact]
    public void BreakTimeStillToComeIsHeldBackFromTheSlidesButATakenBreakIsNot()
    {
        var vm = Load(new Presentation
        {
            Sections = [Section("Talk", 10, 10)],
            Breaks = [new PresentationBreak { Name = "Coffee", DurationMinutes = 5 }],
        });
        vm.StartCommand.Execute(null);
        vm.ShowSlide(6);

        vm.Pass(1);
        // 15 min budget, 1 min spent, 5 min of it still for the break.
        AssertAbout(9, vm.PaceAnalysis.TimeRemaining);
        Assert.Equal(TimeSpan.FromMinutes(1), vm.PaceAnalysis.PlannedPacePerSlide);

        // Starting the break and ending it at once stops the break's 5 minutes being held back, so
        // 15 minus the 2 minutes spent leaves 13.
        vm.StartBreakCommand.Execute(null);
        vm.EndBreakCommand.Execute(null);
        vm.Pass(1);
        AssertAbout(13, vm.PaceAnalysis.TimeRemaining);
    }
}
