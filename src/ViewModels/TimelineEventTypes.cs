using Timerinator.Models;

namespace Timerinator.ViewModels;

/// <summary>
/// Represents a speaker change in the timeline visualization.
/// </summary>
public sealed record SpeakerChangeInfo(
    /// Global slide index (0-based) where the speaker change occurs
    int GlobalSlideIndex,
    /// Speaker information
    Speaker Speaker,
    /// Section index for reference
    int SectionIndex,
    /// Slide index within the section
    int SlideIndexInSection);

/// <summary>
/// Represents a callout/annotation for a slide in the timeline.
/// </summary>
public sealed record SlideCalloutInfo(
    /// Global slide index (0-based)
    int GlobalSlideIndex,
    /// Section index
    int SectionIndex,
    /// Slide index within the section
    int SlideIndexInSection,
    /// Text to display for this slide
    string Text);

/// <summary>
/// Represents a break marker in the timeline visualization.
/// </summary>
public sealed record BreakCalloutInfo(
    /// Break index
    int BreakIndex,
    /// Break name
    string Name,
    /// Duration in minutes
    int DurationMinutes,
    /// Offset from timeline start in seconds
    double TimelineOffsetSeconds,
    /// Whether this break has been completed
    bool IsComplete,
    /// Whether this break is currently active
    bool IsCurrent);
