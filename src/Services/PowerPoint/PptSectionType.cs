namespace Timerinator.Services.PowerPoint;

/// <summary>
/// The slides, demo or Q&amp;A split as read from a slide deck, kept as a separate enum from the
/// document model.
/// </summary>
public enum PptSectionType
{
    Slides,
    Demo,
    QA
}
