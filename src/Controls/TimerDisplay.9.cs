using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Timerinator.Models;
using Timerinator.ViewModels;

namespace Timerinator.Controls;

public partial class TimerDisplay : FrameworkElement
{
    /// <summary>
    /// A speaker marker on the clock ring: where it sits, how far around the ring it is,
    /// and the radius used to hit-test it.
    /// </summary>
    private sealed partial record SpeakerMarkerInfo;
    /// <summary>
    /// The current and next speaker, how many slides remain until the next one, and the
    /// slide runs of both.
    /// </summary>
    private sealed record SpeakerPanelSnapshot(
        Speaker? Current,
        Speaker? Next,
        int SlidesUntilNext,
        SpeakerSlideRunInfo? CurrentRun,
        SpeakerSlideRunInfo? NextRun);
    /// <summary>
    /// One speaker's wedge of the ring: the centre, the inner and outer radius, and the
    /// angle range it covers.
    /// </summary>
    private sealed record SpeakerRingSegmentInfo(
        double Cx,
        double Cy,
        double InnerRadius,
        double OuterRadius,
        double StartDegrees,
        double SweepDegrees,
        Speaker Speaker);
    /// <summary>
    /// A button on the clock face: the action it triggers, its hit-box and the hint its
    /// tooltip shows.
    /// </summary>
    private sealed record CenterActionButton(
        CenterAction Action,
        Rect Bounds,
        string ToolTip);
    /// <summary>
    /// Resolved layout of the overview indicator: its centre and the height where its stem bends.
    /// </summary>
    private sealed record OverviewIndicatorPlacement(
        Point Center,
        double StemElbowY);
    /// <summary>
    /// One block on the section timeline, with the section backing it, its base color and
    /// the time span it covers.
    /// </summary>
    private sealed record TimelineSectionBlock(
        Rect Block,
        PresentationSection Section,
        Color BaseColor,
        double StartSeconds,
        double DurationSeconds);
    /// <summary>
    /// How the session time warning looks at a given level: its color, pulse period and
    /// the opacity range of the pulse.
    /// </summary>
    internal readonly partial record struct SessionTimeWarningVisual(
        TimerDisplay.SessionTimeWarningLevel Level,
        Color Color,
        TimeSpan PulsePeriod,
        double MinimumOpacity,
        double MaximumOpacity);
}
