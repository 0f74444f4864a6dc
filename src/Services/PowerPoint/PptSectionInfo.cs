namespace Timerinator.Services.PowerPoint;

/// <summary>
/// One section of a deck as read from PowerPoint: its visible slide count, its first slide, and
/// the colour, type and durations its notes directives give.
/// </summary>
public sealed record PptSectionInfo(
    string Name,
    int FirstSlideIndexInPresentation,
    int SlideCount,
    int FirstSlideId,
    string? SuggestedColorHex,
    PptSectionType SectionType,
    int? DurationSeconds,
    int? MinimumDurationSeconds);
