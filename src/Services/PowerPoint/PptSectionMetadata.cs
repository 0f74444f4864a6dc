namespace Timerinator.Services.PowerPoint;

/// <summary>
/// What a section's notes directives say about it: its type, its duration and minimum in seconds,
/// and its colour as "#RRGGBB". Null means the notes do not say.
/// </summary>
internal sealed record PptSectionMetadata(
    PptSectionType SectionType,
    int? DurationSeconds,
    int? MinimumDurationSeconds,
    string? SectionColorHex);
