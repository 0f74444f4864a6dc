/*
 * Runs PaceAnalysisService.Analyze on one fixed scene, slide 6 of a ten-slide, ten-minute talk.
 * Each test varies one input: the minutes left, per-slide minimums, the slide position or the
 * section kinds.
 */
using Timerinator.Services;

namespace Timerinator.Tests.Services;

public sealed class PaceAnalysisServiceTests
{
    // Ten slides planned for ten minutes: one minute a slide. On slide 6, five slides are left.
    private static PaceAnalysisInput OnSlideSix(double minutesLeft) => new(
        CurrentSlideIndex: 6,
        TotalSlideCount: 10,
        Elapsed: TimeSpan.FromMinutes(10 - minutesLeft),
        Remaining: TimeSpan.FromMinutes(minutesLeft),
        TotalDuration: TimeSpan.FromMinutes(10),
        CurrentSlideElapsed: TimeSpan.Zero,
        BreakTimeRemaining: TimeSpan.Zero);

    /// <summary>
    /// With five slides left at one minute each, 5 minutes is on pace. Three minutes means behind,
    /// so speed up; eight means ahead, so slow down.
    /// </summary>
    [Theory]
    [InlineData(3, PaceRecommendation.SpeedUp, "Behind pace")]
    [InlineData(8, PaceRecommendation.SlowDown, "Ahead of pace")]
    [InlineData(5, PaceRecommendation.OnPace, "On pace")]
    public void VerdictFollowsTheTimeLeftForTheSlidesLeft(double minutesLeft, PaceRecommendation expected, string status)
    {
        var result = PaceAnalysisService.Analyze(OnSlideSix(minutesLeft));

        Assert.Equal((true, expected, status), (result.IsAvailable, result.Recommendation, result.StatusText));
        // The raw count is 10 − 6 + 1 = 5, the current slide included, whatever the time left.
        Assert.Equal(5, result.RawSlidesRemaining);
    }

    [Fact]
    public void MinimumsBeyondTheTimeLeftCallForSpeedingUp()
    {
        // Five minutes for five slides is on pace, but slide 6 alone asks for eight.
        var minimums = new Dictionary<int, double> { [6] = 480 };

        // The with-copy keeps every other input of the on-pace scene, so the minimum is the only
        // change.
        var result = PaceAnalysisService.Analyze(OnSlideSix(5) with { SlideMinimumSeconds = minimums });

        Assert.Equal(PaceRecommendation.SpeedUp, result.Recommendation);
    }

    [Fact]
    public void WithoutASlidePositionThereIsNoVerdict()
    {
        // An index of 0 counts as no position: the result is marked unavailable with no
        // recommendation.
        var result = PaceAnalysisService.Analyze(OnSlideSix(5) with { CurrentSlideIndex = 0 });

        Assert.Equal((false, PaceRecommendation.NotAvailable), (result.IsAvailable, result.Recommendation));
    }

    [Fact]
    public void DemoAndQuestionSectionsWeighLessThanContentSlides()
    {
        var sections = new[]
        {
            new PaceSectionInfo(1, 5, PaceSectionKind.Content, TimeSpan.FromMinutes(5), TimeSpan.Zero, true),
            new PaceSectionInfo(6, 5, PaceSectionKind.QA, TimeSpan.FromMinutes(5), TimeSpan.Zero, true),
        };

        // With the second section marked QA, the slides left count as 2.5 effective slides, half
        // the raw 5. Comparing to 3 decimals allows for floating-point error.
        var result = PaceAnalysisService.Analyze(OnSlideSix(3) with { Sections = sections });

        Assert.Equal(2.5, result.EffectiveSlidesRemaining, 3);
    }
}
