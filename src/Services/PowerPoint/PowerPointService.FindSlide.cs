/*
 * Finds a slide in a presentation by identifier, then by scanning every slide, then by 1-based
 * position, returning null if nothing matches.
 */
namespace Timerinator.Services.PowerPoint
{
    /// <summary>
    /// All PowerPoint interaction uses late binding (dynamic) so the app
    /// compiles and deploys without requiring the user to have the
    /// Office Interop assemblies installed.
    /// </summary>
    public sealed partial class PowerPointService : IDisposable
    {
        // ── Find a slide robustly ────────────────────────────────────────
        // Order of attempts:
        //   1. presentation.Slides.FindBySlideID(slideId)
        //   2. Fallback: walk presentation.Slides looking for matching SlideID
        //   3. Last resort: take the slide at slideIndex
        private static object? TryFindSlide(object presentation, int slideId, int slideIndex, ComScope com)
        {
            dynamic slides = com.Track(((dynamic)presentation).Slides);
            int count = (int)slides.Count;

            // A non-positive slideId skips both identifier lookups and goes straight to the
            // position fallback.
            if (slideId > 0)
            {
                // A failed direct lookup is swallowed so the scan below can still try.
                try { return slides.FindBySlideID(slideId); } catch { }
                for (int i = 1; i <= count; i++)
                {
                    dynamic? candidate = null;
                    try
                    {
                        candidate = slides[i];
                        // A match is returned unreleased, so the caller owns it; each miss is
                        // released before the next slide is fetched.
                        if ((int)candidate.SlideID == slideId) return candidate;
                        ReleaseComObject(candidate);
                        candidate = null;
                    }
                    catch
                    {
                        // If fetching or reading a slide throws, the scan moves on to the next
                        // index.
                        ReleaseComObject(candidate);
                    }
                }
            }

            // Positions are 1-based: with count 5, index 5 is returned, while 0 or 6 give null.
            if (slideIndex >= 1 && slideIndex <= count) return slides[slideIndex];
            return null;
        }
    }
}
