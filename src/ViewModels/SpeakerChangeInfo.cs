/*
 * Pairs a speaker with a slide position, given both globally and as a section plus in-section
 * index.
 */
namespace Timerinator.ViewModels;

public sealed record SpeakerChangeInfo(
    int GlobalSlideIndex,
    Models.Speaker Speaker,
    int SectionIndex,
    int SlideIndexInSection
);
