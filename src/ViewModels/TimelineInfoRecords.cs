/*
 * Immutable value-equality records for slide callouts, speaker slide runs with a derived remaining
 * count, and break callouts.
 */
using System;
using System.Linq;

namespace Timerinator.ViewModels;

public sealed record SlideCalloutInfo(
    int GlobalSlideIndex,
    int SectionIndex,
    int SlideIndexInSection,
    string Text);

public sealed record SpeakerSlideRunInfo(
    int StartSlideIndex,
    int SlideCount,
    int CompletedSlideCount)
{
    /// <summary>
    /// Clamped at zero, so a run of 10 slides with 12 completed reports 0 rather than -2.
    /// </summary>
    public int RemainingSlideCount => Math.Max(0, SlideCount - CompletedSlideCount);
}

public sealed record BreakCalloutInfo(
    int BreakIndex,
    string Name,
    int DurationMinutes,
    double TimelineOffsetSeconds,
    bool IsComplete,
    bool IsCurrent);
