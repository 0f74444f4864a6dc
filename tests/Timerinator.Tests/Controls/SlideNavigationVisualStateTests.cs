using Timerinator.Services;

namespace Timerinator.Tests.Controls;

/// <summary>
/// The rules the timer's current-slide marker rests on: where a slide and its animation steps sit,
/// where one press of next or previous is expected to land, which position is drawn, and when a
/// navigation counts as confirmed.
/// </summary>
public sealed class SlideNavigationVisualStateTests
{
    // A four-slide section starting at slide 11 of the deck: slide 12 has one animation step, and
    // slides 13 and 14 have two.
    private const int SectionStart = 11;
    private const int SlideCount = 4;
    private static readonly Dictionary<int, int> Steps = new() { [12] = 1, [13] = 2, [14] = 2 };

    private static double Visual(int slideInSection, int step) =>
        SlideNavigationVisualState.GetSlideVisualIndex(slideInSection, SectionStart + slideInSection - 1, step, SlideCount, Steps);

    [Theory]
    [InlineData(1, 0, 1, 2, 0)] // no steps on the slide: on to the next slide
    [InlineData(2, 0, 1, 2, 1)] // a step left on the slide: on to that step
    [InlineData(2, 1, 1, 3, 0)] // steps used up: on to the next slide
    [InlineData(4, 0, 1, 4, 0)] // the section's last slide stays put
    [InlineData(3, 2, -1, 3, 1)] // back one step within the slide
    [InlineData(3, 0, -1, 2, 1)] // back off a slide onto the previous slide's last step
    [InlineData(1, 0, -1, 1, 0)] // the first slide stays put
    [InlineData(4, 2, -1, 4, 1)] // the last slide's steps aren't drawn: back a step stays on it
    public void ExpectedStepLandsWhereTheConfirmedSlideIsDrawn(int slide, int step, int direction, int landedSlide, int landedStep)
    {
        var expected = SlideNavigationVisualState.GetExpectedNavigationVisualIndex(
            direction, slide, SectionStart + slide - 1, step, SlideCount, Steps);

        Assert.Equal(Visual(landedSlide, landedStep), expected, 6);
    }

    [Fact]
    public void PressesFromTheOptimisticMarkerWalkEveryStepOfTheSection()
    {
        var forward = new List<double> { 1 };
        while (forward[^1] < SlideCount)
            forward.Add(SlideNavigationVisualState.GetExpectedNavigationVisualIndexFromVisualPosition(1, forward[^1], SectionStart, SlideCount, Steps));

        Assert.Equal(new[] { Visual(1, 0), Visual(2, 0), Visual(2, 1), Visual(3, 0), Visual(3, 1), Visual(3, 2), Visual(4, 0) }, forward);

        var back = new List<double> { SlideCount };
        while (back[^1] > 1)
            back.Add(SlideNavigationVisualState.GetExpectedNavigationVisualIndexFromVisualPosition(-1, back[^1], SectionStart, SlideCount, Steps));

        forward.Reverse();
        Assert.Equal(forward, back);
    }

    [Theory]
    [InlineData(true, true, true, 2.4)] // mid-animation the moving marker is drawn
    [InlineData(false, true, true, 3.0)] // a press not yet confirmed shows the optimistic slide
    [InlineData(false, false, true, 2.0)] // otherwise the live slide
    [InlineData(false, false, false, 1.5)] // with no live show, where the marker last was
    public void DrawnMarkerPrefersTheAnimationThenTheOptimisticThenTheLiveSlide(bool animating, bool optimistic, bool live, double drawn)
    {
        Assert.Equal(drawn, SlideNavigationVisualState.GetRenderedSlideVisualIndex(animating, 2.4, optimistic, 3.0, live, 2.0, 1.5));
    }

    [Theory]
    [InlineData(12, 0, 12, 0, false)]
    [InlineData(12, 0, 12, 1, true)]
    [InlineData(12, 1, 11, 1, true)]
    public void NavigationIsConfirmedByAnyChangeOfSlideOrStep(int baselineSlide, int baselineStep, int slide, int step, bool advanced)
    {
        Assert.Equal(advanced, SlideNavigationVisualState.HasSlideNavigationAdvanced(baselineSlide, baselineStep, slide, step));
    }
}
