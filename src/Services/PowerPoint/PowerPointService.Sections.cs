/*
 * Turns a presentation's section list into PptSectionInfo records, one per section, in index
 * order, reporting progress as each is read. Each record gets the section's name, first slide,
 * visible slide count, first slide id, stored metadata and colour. A presentation without sections
 * yields a single record spanning all slides.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService : IDisposable
{
    /// <summary>
    /// Returns a list that may be empty or partial; with includeSuggestedColors false, a section
    /// with no stored colour gets null instead of a computed one.
    /// </summary>
    private static IEnumerable<PptSectionInfo> BuildSectionsFromPresentation(
        dynamic presentation,
        IProgress<string> progress = null,
        bool includeSuggestedColors = true)
    {
        // Disposed when the method returns, on every path including the early return.
        using var scope = new ComScope();
        var sections = new List<PptSectionInfo>();

        try
        {
            dynamic properties = scope.Track(presentation.SectionProperties);

            int count = (int)properties.Count;
            // In this branch a single record is added only when at least one slide is visible;
            // otherwise the list comes back empty.
            if (count == 0)
            {
                // No sections — treat the whole presentation as one section.
                dynamic slides = scope.Track(presentation.Slides);
                int slideCount = (int)slides.Count;
                int visibleCount = CountVisibleSlides(presentation, 1, slideCount);
                if (visibleCount > 0)
                {
                    progress?.Report("Reading section \"All Slides\" (1/1)…");
                    var metadata = TryReadSectionMetadata(presentation, 1, slideCount);
                    sections.Add(new PptSectionInfo(
                        Name: DefaultSectionName,
                        FirstSlideIndexInPresentation: 1,
                        SlideCount: visibleCount,
                        FirstSlideId: TryGetSlideId(presentation, 1),
                        SuggestedColorHex: metadata.SectionColorHex ?? (includeSuggestedColors ? TryGetRepresentativeSectionColorHex(presentation, 1, slideCount) : null),
                        SectionType: metadata.SectionType,
                        DurationSeconds: metadata.DurationSeconds,
                        MinimumDurationSeconds: metadata.MinimumDurationSeconds));
                }
                return sections;
            }

            // Section indexes run from 1 to count, and sections with no visible slides are still
            // added here.
            for (int i = 1; i <= count; i++)
            {
                string name = (string)properties.Name(i);
                progress?.Report($"Reading section \"{name}\" ({i}/{count})…");

                int first = (int)properties.FirstSlide(i);
                int slideCount = (int)properties.SlidesCount(i);
                int visibleCount = CountVisibleSlides(presentation, first, slideCount);

                var metadata = TryReadSectionMetadata(presentation, first, slideCount);
                sections.Add(new PptSectionInfo(
                    Name: name,
                    FirstSlideIndexInPresentation: first,
                    SlideCount: visibleCount,
                    FirstSlideId: TryGetSlideId(presentation, first),
                    SuggestedColorHex: metadata.SectionColorHex ?? (includeSuggestedColors ? TryGetRepresentativeSectionColorHex(presentation, first, slideCount) : null),
                    SectionType: metadata.SectionType,
                    DurationSeconds: metadata.DurationSeconds,
                    MinimumDurationSeconds: metadata.MinimumDurationSeconds));
            }
        }
        catch
        {
        }

        // Also reached after any exception, returning the sections read before it.
        return sections;
    }
}
