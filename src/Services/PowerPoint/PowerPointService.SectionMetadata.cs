/*
 * Reads a section's timing and colour from speaker notes through late-bound COM calls. Colour
 * comes from the section's first slide and timing from its first visible slide, and failures yield
 * defaults instead of exceptions.
 */
using Timerinator.Models;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService : IDisposable
{
    private static PptSectionMetadata TryReadSectionMetadata(dynamic presentation, int firstSlideIndex, int slideCount)
    {
        // Read before the hidden check, so a hidden opening slide still supplies the colour.
        string? sectionColor = TryReadSectionColorMetadata(presentation, firstSlideIndex);

        using var com = new ComScope();
        try
        {
            dynamic slides = com.Track(presentation.Slides);
            int totalSlides = (int)slides.Count;
            // Clamps to the deck: first 4, count 3, deck of 5 gives last 5. A count of 0 or less
            // gives first minus one, so the loop never runs.
            int lastSlideIndex = Math.Min(totalSlides, firstSlideIndex + Math.Max(0, slideCount) - 1);

            for (int slideIndex = firstSlideIndex; slideIndex <= lastSlideIndex; slideIndex++)
            {
                dynamic? slide = null;
                try
                {
                    slide = slides[slideIndex];
                    if (IsSlideHidden(slide))
                    {
                        // Skipping hidden slides makes timing come from the first visible one.
                        continue;
                    }

                    dynamic notesText = TryGetSlideNotesText(slide);
                    dynamic metadata = ParseSectionTimingMetadata(notesText);
                    // Returns on the first visible slide even if its notes hold no timing.
                    return new PptSectionMetadata(metadata.SectionType, metadata.DurationSeconds, metadata.MinimumDurationSeconds, sectionColor);
                }
                finally
                {
                    ReleaseComObject(slide);
                }
            }
        }
        catch
        {
        }

        // Reached on an empty range, all-hidden slides or a thrown call.
        return new PptSectionMetadata(PptSectionType.Slides, null, null, sectionColor);
    }

    private static string? TryReadSectionColorMetadata(dynamic presentation, int firstSlideIndex)
    {
        // Slide indexes start at 1.
        if (firstSlideIndex <= 0)
        {
            return null;
        }

        using var com = new ComScope();
        try
        {
            dynamic slides = com.Track(presentation.Slides);
            int totalSlides = (int)slides.Count;
            if (firstSlideIndex > totalSlides)
            {
                return null;
            }

            dynamic? slide = null;
            try
            {
                slide = slides[firstSlideIndex];
                dynamic notesText = TryGetSlideNotesText(slide);
                return TryParseSectionColorFromNotes(notesText);
            }
            finally
            {
                ReleaseComObject(slide);
            }
        }
        catch
        {
            return null;
        }
    }
}
