namespace Timerinator.Models;

/// <summary>
/// How a section's time may change when the budget is spread: the editor's choice for the
/// CanGrow and CanShrink pair of a section.
/// </summary>
public enum SectionFlexibility
{
    Fixed,
    Flexible,
    GrowOnly,
    ShrinkOnly
}
