/*
 * What the tracker reads from a running slide show: the deck, the section and the slide it is on,
 * and the animation step of that slide. Slide indexes count visible slides from 1.
 */
namespace Timerinator.Services.PowerPoint;

public sealed class PptSlideStatus
{
    public string PresentationName { get; set; } = "";
    public bool IsSlideShowActive { get; set; }
    /// <summary>0-based position among the sections that have visible slides.</summary>
    public int SectionIndex { get; set; }
    public string SectionName { get; set; } = "";
    public int SectionFirstSlideId { get; set; }
    public int SlideIndexInPresentation { get; set; }
    public int SlideId { get; set; }
    public int SlideIndexInSection { get; set; }
    public int SlideCountInSection { get; set; }
    public int AnimationStep { get; set; }
    public int AnimationStepCount { get; set; }
}
