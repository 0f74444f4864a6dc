/*
 * The messages that cross the share service: the status a sharing host sends on every tick, a live
 * signal from an audience device or a speaker, and a speaker's request to move the slide show.
 * Mutable classes with public setters, as SignalR's JSON fills them property by property.
 */
namespace Timerinator.Services.Sync;

public sealed class PresentationStatusMessage
{
    /// <summary>The TimerState member's name.</summary>
    public string TimerState { get; set; } = "";
    public int CurrentSectionIndex { get; set; }
    public double[]? SectionElapsedSeconds { get; set; }
    public double[]? SectionAllocatedSeconds { get; set; }
    public int[]? SectionSlideCounts { get; set; }
    public Dictionary<int, int>? SlideAnimationStepCounts { get; set; }
    public double TotalElapsedSeconds { get; set; }
    public double TotalStartDurationSeconds { get; set; }
    /// <summary>-1 when no break is running.</summary>
    public int CurrentBreakIndex { get; set; } = -1;
    public double[]? BreakElapsedSeconds { get; set; }
    public bool[]? BreakCompleted { get; set; }
    public double[]? BreakTimelineOffsetSeconds { get; set; }
    public bool IsPptSlideShowActive { get; set; }
    public int CurrentSlideIndexInSection { get; set; }
    public int CurrentSlideCountInSection { get; set; }
    public int CurrentSlideIndexInPresentation { get; set; }
    public int CurrentSlideId { get; set; }
    public int CurrentAnimationStep { get; set; }
    public string? ActiveControlSpeakerId { get; set; }
    public string? HostSpeakerId { get; set; }
    public double CurrentSlideMaximumSeconds { get; set; }
    public double CurrentSlideElapsedSeconds { get; set; }
    public bool IsCurrentSectionOvertime { get; set; }
    public bool IsTotalOvertime { get; set; }
    public bool IsDelayedStartActive { get; set; }
    public double DelayedStartRemainingSeconds { get; set; }
    public double DelayedStartTotalSeconds { get; set; }
    /// <summary>The deck's file name only, never its folder.</summary>
    public string? PowerPointFileName { get; set; }
    public string? PresentationName { get; set; }
    public int SlideNavigationFeedbackSequence { get; set; }
    public int SlideNavigationFeedbackDirection { get; set; }
}

public sealed class ClientSignalMessage
{
    public ClientSignalType SignalType { get; set; }
    public string SpeakerName { get; set; } = "";
    /// <summary>False when the signal is withdrawn.</summary>
    public bool IsActive { get; set; }
    /// <summary>The speaker the signal is meant for; null for everyone.</summary>
    public string? TargetSpeakerId { get; set; }
}

public sealed class SlideNavigationMessage
{
    /// <summary>+1 for the next slide, -1 for the previous one.</summary>
    public int Direction { get; set; }
    public string SpeakerName { get; set; } = "";
}
