using System;
using System.Collections.Generic;
using System.Linq;

namespace Timerinator.Models;

/// <summary>
/// Timing summary for one presentation run.
/// </summary>
public class PresentationSession
{
    /// <summary>
    /// This is 32 hex digits with no hyphens, and Clone keeps it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public int StartOffsetMinutes { get; set; }

    public List<SlideTiming> Slides { get; set; } = new();
    public List<BreakTiming> Breaks { get; set; } = new();

    /// <summary>
    /// Both lists are rebuilt with cloned items, so changing the copy's timings leaves the original
    /// alone.
    /// </summary>
    public PresentationSession Clone() => new()
    {
        Id = Id,
        StartedAt = StartedAt,
        EndedAt = EndedAt,
        StartOffsetMinutes = StartOffsetMinutes,
        Slides = Slides.Select(s => s.Clone()).ToList(),
        Breaks = Breaks.Select(b => b.Clone()).ToList()
    };
}
