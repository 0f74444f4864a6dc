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
    /// <summary>
    /// The step asked for by a centre slide button: -1 for the previous slide, 1 for the next.
    /// </summary>
    public sealed class SlideNavigationRequestedEventArgs(int direction) : EventArgs
    {
        public int Direction { get; } = direction;
    }
    /// <summary>
    /// What a centre button does: slide steps and timer commands on a live timer, and the
    /// new, open and edit requests of the empty screen.
    /// </summary>
    private enum CenterAction
    {
        PreviousSlide,
        NextSlide,
        Play,
        Stop,
        Pause,
        Resume,
        Restart,
        Break,
        BreakDelayedStart,
        EndBreak,
        DelayedStart,
        EditTimer,
        NewTimer,
        OpenTimer
    }
    /// <summary>
    /// One button of the empty screen: its action, its caption and where it is drawn.
    /// </summary>
    private sealed record CenterEmptyButton(
        CenterAction Action,
        string Text,
        Rect Bounds);
    /// <summary>
    /// The session time warning tiers, from the tightest to the widest.
    /// </summary>
    internal enum SessionTimeWarningLevel
    {
        OneMinute,
        TwoMinutes,
        FiveMinutes
    }
    /// <summary>
    /// The speaker panel's layout, colours, drawing context and view model, filled once per render
    /// by DrawNextSpeakerCallout and passed by reference to the card renderer.
    /// </summary>
    private struct SpeakerRenderMetrics
    {
        public DrawingContext dc;
        public MainViewModel vm;
        public double scale;
        public double panelPad;
        public double avatarSize;
        public double headerFs;
        public double nameFs;
        public double subFs;
        public double panelX;
        public double panelW;
        public double cornerR;
        public double detailedCardH;
        public double compactCardH;
        public double currentY;
        public double nextY;
        public double rowTravel;
        public double eased;
        public Color headerColor;
        public Color cardBackground;
        public Color cardBorder;
        public Color nameColor;
        public Color connectedColor;
        public Color disconnectedColor;
    }
    /// <summary>
    /// The handle SuspendLiveRendering returns. Disposing it releases its one level of suspension;
    /// a second Dispose does nothing, so a handle can never release another one's level.
    /// </summary>
    private sealed class LiveRenderingSuspension(TimerDisplay owner) : IDisposable
    {
        private TimerDisplay? _owner = owner;

        public void Dispose()
        {
            _owner?.ResumeLiveRendering();
            _owner = null;
        }
    }
}
