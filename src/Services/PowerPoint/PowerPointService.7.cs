/*
 * Builds a snapshot of the running slide show from the PowerPoint COM objects of the tracked
 * presentation. It finds the section holding the current slide and works out the slide's place
 * among visible slides, overall and within that section. It also reads the animation click
 * position and writes one diagnostic line for each reading. Any failure yields null, and every COM
 * reference taken is released before the method returns.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Timerinator.Services.Models;
using Timerinator.Services.Sync;
using Timerinator.Services.Sync.Protocol;
using WpfApplication = System.Windows.Application;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService : IDisposable
{
    /// <summary>
    /// Returns null when no slide show is found, when the deck is empty, when the position falls in
    /// no section, or when any COM call throws.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static PptSlideStatus? ReadStatus(string trackingPresentationPath)
    {
        // Declared outside the try so the finally block can release whichever COM objects were
        // obtained before a failure.
        dynamic? presentation = null;
        dynamic? view = null;
        dynamic? slideShowPresentation = null;
        dynamic? sectionProperties = null;

        try
        {
            presentation = TryFindSlideShowWindow(trackingPresentationPath, false);
            if (presentation == null)
            {
                return null;
            }

            view = presentation.View;
            slideShowPresentation = presentation.Presentation;
            sectionProperties = slideShowPresentation.SectionProperties;

            int slideCount = (int)slideShowPresentation.Slides.Count;
            int rawSlideIndex = (int)view.CurrentShowPosition;
            int sectionCount = (int)sectionProperties.Count;
            // An empty deck has no slide to report, so the reading is abandoned.
            if (slideCount <= 0)
            {
                return null;
            }

            int sectionIndex = -1;
            int slideIndexInSection = 1;
            int slideCountInSection = 1;
            int visibleSlideIndex = GetVisibleSlideIndexInPresentation(slideShowPresentation, rawSlideIndex);
            int sectionFirstSlideId = 0;
            string sectionName = "";

            // A deck without sections is treated as one section at index 0 that spans every slide
            // and uses the default name.
            if (sectionCount == 0)
            {
                sectionIndex = 0;
                slideCountInSection = Math.Max(1, CountVisibleSlides(slideShowPresentation, 1, slideCount));
                // Clamping keeps the position within 1..count even if the visible index falls
                // outside that range.
                slideIndexInSection = Math.Clamp(visibleSlideIndex, 1, slideCountInSection);
                sectionFirstSlideId = TryGetSlideId(slideShowPresentation, 1);
                sectionName = DefaultSectionName;
            }
            else
            {
                // COM section indexes are 1-based, and the stored index is 0-based: a section with
                // FirstSlide 5 and SlidesCount 3 covers raw slides 5 to 7, so raw slide 6 in
                // section 2 gives sectionIndex 1.
                for (int index = 1; index <= sectionCount; index++)
                {
                    int sectionFirstSlide = (int)sectionProperties.FirstSlide(index);
                    int sectionSlidesCount = (int)sectionProperties.SlidesCount(index);

                    if (rawSlideIndex >= sectionFirstSlide && rawSlideIndex < sectionFirstSlide + sectionSlidesCount)
                    {
                        sectionIndex = index - 1;
                        // The floor of 1 keeps the count non-zero when every slide in the section
                        // is hidden.
                        slideCountInSection = Math.Max(1, CountVisibleSlides(slideShowPresentation, sectionFirstSlide, sectionSlidesCount));
                        slideIndexInSection = GetVisibleSlideIndexInSection(slideShowPresentation, sectionFirstSlide, sectionSlidesCount, rawSlideIndex);
                        sectionFirstSlideId = TryGetSlideId(slideShowPresentation, sectionFirstSlide);
                        sectionName = (string)sectionProperties.Name(index);
                        break;
                    }
                }
            }

            // Still -1 only when the raw position lies in no section's range.
            if (sectionIndex < 0)
            {
                return null;
            }

            string presentationName = (string)slideShowPresentation.Name;

            int slideId = TryGetSlideId(slideShowPresentation, rawSlideIndex);
            int animationStep = TryGetAnimationStep(view);
            int animationStepCount = TryGetAnimationStepCount(view);
            ShareDiagnostics.Write(
                $"PPT status read. RawSlide={rawSlideIndex}; VisibleSlide={visibleSlideIndex}; " +
                $"SlideId={slideId}; Section={sectionIndex}; LocalSlide={slideIndexInSection}; ClickIndex={animationStep}; ClickCount={animationStepCount}; Presentation={presentationName}");

            return new PptSlideStatus
            {
                PresentationName = presentationName,
                SectionIndex = sectionIndex,
                SectionName = sectionName,
                SectionFirstSlideId = sectionFirstSlideId,
                SlideIndexInPresentation = visibleSlideIndex,
                SlideId = slideId,
                SlideIndexInSection = slideIndexInSection,
                SlideCountInSection = slideCountInSection,
                IsSlideShowActive = true,
                AnimationStep = animationStep,
                AnimationStepCount = animationStepCount
            };
        }
        catch
        {
            // Any COM or cast failure, such as the show closing mid-read, is reported as no
            // status.
            return null;
        }
        finally
        {
            // Released in the reverse order of acquisition, and null is passed for any object that
            // was never obtained.
            ReleaseComObject(sectionProperties);
            ReleaseComObject(slideShowPresentation);
            ReleaseComObject(view);
            ReleaseComObject(presentation);
        }
    }
}
