namespace Timerinator.Models;

/// <summary>
/// Each section of a talk is slides, a demo or questions and answers; this enum keeps that split in the document
/// model.
/// </summary>
public enum PresentationSectionType
{
    Slides,
    Demo,
    QA
}
