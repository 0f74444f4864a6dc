namespace Timerinator.Models;

/// <summary>
/// Each section of a talk is either slides or a demo; this enum keeps that split in the document
/// model.
/// </summary>
public enum PresentationSectionType
{
    Slides,
    Demo
}
