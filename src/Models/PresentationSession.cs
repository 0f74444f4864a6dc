/*
 * Records one run of a talk: start and end times, a start offset, per-slide timings and breaks.
 * Clone gives a deep copy by cloning every list element, so editing the copy's lists or their
 * items leaves the original untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Timerinator.Models;

public class PresentationSession
{
    /// <summary>
    /// A 32-character hex GUID without hyphens; Clone keeps it, so the copy has the same Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }

    public int StartOffsetMinutes { get; set; }

    public List<SlideTiming> Slides { get; set; } = new();
    public List<BreakTiming> Breaks { get; set; } = new();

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

/// <summary>
/// Accumulated display time for one slide. It keeps both the slide id and its index, and because
/// all its fields are plain values, Clone is a full copy.
/// </summary>
public class SlideTiming
{
    public int SlideId { get; set; }
    public int SlideIndex { get; set; }
    public double DurationSeconds { get; set; }
    public int VisitCount { get; set; }
    public DateTime? FirstSeenAt { get; set; }
    public DateTime? LastSeenAt { get; set; }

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
