namespace Timerinator.Controls;

/// <summary>
/// How the section overview bar divides its width: one equal slot per section, or slots sized by
/// each section's share of the time.
/// </summary>
public enum SessionTimelineLayoutMode
{
    EqualSections,
    RelativeSectionSizes
}
