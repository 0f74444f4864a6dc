/*
 * Immutable positional records that bundle pacing inputs: PaceAnalysisInput holds a progress
 * snapshot and can reference per-slide hints and minimums in int-keyed dictionaries and a list of
 * section budgets.
 */
using System;
using System.Collections.Generic;

namespace Timerinator.Services;

/// <summary>
/// By default, a hint describes a Content slide with weight 1.0 and no minimum time.
/// </summary>
public sealed record PaceSlideHint(
    int SlideIndex,
    PaceSlideKind Kind = PaceSlideKind.Content,
    double Weight = 1.0,
    double MinimumSeconds = 0.0,
    bool IgnoreBriefVisit = false);

public sealed record PaceSectionInfo(
    int FirstSlideIndex,
    int SlideCount,
    PaceSectionKind Kind,
    TimeSpan Remaining,
    TimeSpan MinimumRemaining,
    bool CanShrink);

/// <summary>
/// The optional collections default to null, and BreakTimeRemaining defaults to TimeSpan.Zero.
/// </summary>
public sealed record PaceAnalysisInput(
    int CurrentSlideIndex,
    int TotalSlideCount,
    TimeSpan Elapsed,
    TimeSpan Remaining,
    TimeSpan TotalDuration,
    TimeSpan CurrentSlideElapsed,
    IReadOnlyDictionary<int, PaceSlideHint>? SlideHints = null,
    IReadOnlyDictionary<int, double>? SlideMinimumSeconds = null,
    IReadOnlyList<PaceSectionInfo>? Sections = null,
    TimeSpan BreakTimeRemaining = default);

/// <summary>
/// Content is the default; Build and Transition slides weigh less, Ignore slides not at all.
/// </summary>
public enum PaceSlideKind
{
    Content,
    Build,
    Transition,
    Ignore
}

public enum PaceSectionKind
{
    Content,
    Demo,
    QA
}

public enum PaceRecommendation
{
    NotAvailable,
    OnPace,
    SpeedUp,
    SlowDown
}
