/*
 * Holds the timing of one break, with a start, an end that may be null, and a duration in seconds
 * kept as its own value.
 */
using System;

namespace Timerinator.Models;

/// <summary>
/// Timing captured for one break taken during a presentation run.
/// </summary>
public class BreakTiming
{
    public int BreakIndex { get; set; }
    public string Name { get; set; } = "";
    public int PlannedDurationMinutes { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public double DurationSeconds { get; set; }

    /// <summary>
    /// Every property is an int, string, DateTime or double, so the copy shares no mutable state
    /// with the original.
    /// </summary>
    public BreakTiming Clone() => new()
    {
        BreakIndex = BreakIndex,
        Name = Name,
        PlannedDurationMinutes = PlannedDurationMinutes,
        StartedAt = StartedAt,
        EndedAt = EndedAt,
        DurationSeconds = DurationSeconds
    };
}
