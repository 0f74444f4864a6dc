/*
 * Holds one slide's timing values and can copy them with Clone, so callers get a snapshot that
 * later edits to the original won't change.
 */
using System;

namespace Timerinator.Models;

/// <summary>
/// Timing captured for one slide during a presentation.
/// </summary>
public class SlideTiming
{
    public int SlideId { get; set; }
    public int SlideIndex { get; set; }
    public double DurationSeconds { get; set; }
    public int VisitCount { get; set; }
    public DateTime? FirstSeenAt { get; set; }
    public DateTime? LastSeenAt { get; set; }

    /// <summary>
    /// Every property is a value type, so the new instance shares no state with the source.
    /// </summary>
    public SlideTiming Clone() => new()
    {
        SlideId = SlideId,
        SlideIndex = SlideIndex,
        DurationSeconds = DurationSeconds,
        VisitCount = VisitCount,
        FirstSeenAt = FirstSeenAt,
        LastSeenAt = LastSeenAt
    };
}
