/*
 * Builds a snapshot of the running slide show from the PowerPoint COM objects of the tracked
 * presentation. It finds the section holding the current slide and works out the slide's place
 * among visible slides, overall and within that section. It also reads the animation click
 * position and writes one diagnostic line for each reading. Any failure yields null, and every COM
 * reference taken is released before the method returns.
 *
 * The tracker polls that snapshot on a background thread and raises the service's events on the
 * UI thread: every poll gives a status (an inactive one while no show of the deck runs), a
 * changed position first gives a navigation event, and every two seconds the deck's sections and
 * notes are hashed, so an edit raises PresentationStructureChanged or NotesChanged.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Timerinator.Services.Sync;
using WpfApplication = System.Windows.Application;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService : IDisposable
{
    private static readonly TimeSpan TrackingInterval = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan ContentCheckInterval = TimeSpan.FromSeconds(2);

    private string? _trackingPath;
    private System.Windows.Threading.Dispatcher? _eventDispatcher;
    private PptSlideStatus? _lastTrackedStatus;
    private DateTime _lastContentCheck = DateTime.MinValue;
    private string _lastStructureSignature = "";
    private string _lastNotesSignature = "";

    public event EventHandler<PptSlideStatus>? SlideStatusChanged;
    public event EventHandler<PptSlideShowNavigationEventArgs>? SlideShowNavigationObserved;
    public event EventHandler? PresentationStructureChanged;
    public event EventHandler? NotesChanged;

    /// <summary>
    /// Follows the show of the deck at the path (of any deck when blank). A later call only
    /// switches the deck; Dispose stops the tracking.
    /// </summary>
    public void StartTracking(string? presentationPath)
    {
        lock (_trackingLock)
        {
            if (_disposed)
            {
                return;
            }

            _eventDispatcher ??= WpfApplication.Current?.Dispatcher;
            if (_trackingTimer == null || !string.Equals(_trackingPath, presentationPath, StringComparison.OrdinalIgnoreCase))
            {
                _trackingPath = presentationPath;
                _lastTrackedStatus = null;
                _lastContentCheck = DateTime.MinValue;
                _lastStructureSignature = "";
                _lastNotesSignature = "";
            }

            _trackingTimer ??= new System.Threading.Timer(_ => PollTrackedSlideShow(), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Runs on a pool thread, one poll at a time: the next one is scheduled when this one ends.
    /// </summary>
    private void PollTrackedSlideShow()
    {
        string path;
        lock (_trackingLock)
        {
            if (_disposed)
            {
                return;
            }

            path = _trackingPath ?? "";
        }

        try
        {
            PptSlideStatus status = (OperatingSystem.IsWindows() ? ReadStatus(path) : null)
                ?? new PptSlideStatus { IsSlideShowActive = false };
            PptSlideShowNavigationEventArgs? navigation = DescribeNavigation(_lastTrackedStatus, status, path);
            _lastTrackedStatus = status;

            bool structureChanged = false;
            bool notesChanged = false;
            if (DateTime.UtcNow - _lastContentCheck >= ContentCheckInterval)
            {
                _lastContentCheck = DateTime.UtcNow;
                (structureChanged, notesChanged) = CheckContentSignatures(path);
            }

            RaiseOnUiThread(() =>
            {
                if (navigation != null)
                {
                    SlideShowNavigationObserved?.Invoke(this, navigation);
                }

                SlideStatusChanged?.Invoke(this, status);
                if (structureChanged)
                {
                    PresentationStructureChanged?.Invoke(this, EventArgs.Empty);
                }

                if (notesChanged)
                {
                    NotesChanged?.Invoke(this, EventArgs.Empty);
                }
            });
        }
        catch (Exception ex)
        {
            ShareDiagnostics.WriteException("PPT tracking poll failed", ex);
        }
        finally
        {
            lock (_trackingLock)
            {
                _trackingTimer?.Change(TrackingInterval, Timeout.InfiniteTimeSpan);
            }
        }
    }

    private void RaiseOnUiThread(Action raise)
    {
        var dispatcher = _eventDispatcher;
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            raise();
            return;
        }

        dispatcher.InvokeAsync(() =>
        {
            if (!_disposed)
            {
                raise();
            }
        });
    }

    /// <summary>
    /// A move between two active readings: forward when the visible slide, or on the same slide
    /// the click, went up. Null when nothing moved.
    /// </summary>
    private static PptSlideShowNavigationEventArgs? DescribeNavigation(PptSlideStatus? previous, PptSlideStatus current, string path)
    {
        if (previous is not { IsSlideShowActive: true } || !current.IsSlideShowActive)
        {
            return null;
        }

        bool slideChanged = previous.SlideId != current.SlideId ||
                            previous.SlideIndexInPresentation != current.SlideIndexInPresentation;
        if (!slideChanged && previous.AnimationStep == current.AnimationStep)
        {
            return null;
        }

        int direction = slideChanged
            ? Math.Sign(current.SlideIndexInPresentation - previous.SlideIndexInPresentation)
            : Math.Sign(current.AnimationStep - previous.AnimationStep);
        string eventName = (slideChanged ? "Slide" : "Click") + (direction < 0 ? "Previous" : "Next");
        int rawSlideIndex = 0;
        if (OperatingSystem.IsWindows())
        {
            using var com = new ComScope();
            dynamic? window = com.Track(TryFindSlideShowWindow(path, false));
            if (window != null)
            {
                rawSlideIndex = TryGetCurrentShowPosition(com.Track(window.View));
            }
        }

        return new PptSlideShowNavigationEventArgs(
            eventName, direction, rawSlideIndex, current.SlideId, current.AnimationStep, string.IsNullOrWhiteSpace(path) ? null : path);
    }

    /// <summary>
    /// Hashes the deck's slide order, hidden flags and sections, and its notes, and tells which
    /// changed since the last check. The first reading of a deck changes nothing.
    /// </summary>
    private (bool StructureChanged, bool NotesChanged) CheckContentSignatures(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            return (false, false);
        }

        var structure = new StringBuilder();
        var notes = new StringBuilder();
        using (var com = new ComScope())
        {
            try
            {
                dynamic? presentation = TryFindPresentation(path, com);
                if (presentation == null)
                {
                    return (false, false);
                }

                dynamic slides = com.Track(presentation.Slides);
                int slideCount = (int)slides.Count;
                for (int index = 1; index <= slideCount; index++)
                {
                    dynamic slide = com.Track(slides[index]);
                    structure.Append((int)slide.SlideID).Append(IsSlideHidden(slide) ? 'h' : 'v').Append(';');
                    notes.Append(TryGetSlideNotesText(slide)).Append('\u0001');
                }

                dynamic sections = com.Track(presentation.SectionProperties);
                int sectionCount = (int)sections.Count;
                for (int index = 1; index <= sectionCount; index++)
                {
                    structure.Append('|').Append((string)sections.Name(index))
                        .Append(':').Append((int)sections.FirstSlide(index))
                        .Append(':').Append((int)sections.SlidesCount(index));
                }
            }
            catch
            {
                return (false, false);
            }
        }

        string structureSignature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(structure.ToString())));
        string notesSignature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(notes.ToString())));
        bool structureChanged = _lastStructureSignature.Length > 0 && structureSignature != _lastStructureSignature;
        bool notesChanged = _lastNotesSignature.Length > 0 && notesSignature != _lastNotesSignature;
        _lastStructureSignature = structureSignature;
        _lastNotesSignature = notesSignature;
        return (structureChanged, notesChanged);
    }

    /// <summary>
    /// Returns null when no slide show is found, when the deck is empty, when the position falls in
    /// no section, or when any COM call throws.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static PptSlideStatus? ReadStatus(string trackingPresentationPath)
    {
        // Declared outside the try so the finally block can release whichever COM objects were
        // obtained before a failure.
        dynamic? slideShowWindow = null;
        dynamic? view = null;
        dynamic? slideShowPresentation = null;
        dynamic? sectionProperties = null;

        try
        {
            slideShowWindow = TryFindSlideShowWindow(trackingPresentationPath, false);
            if (slideShowWindow == null)
            {
                return null;
            }

            view = slideShowWindow.View;
            slideShowPresentation = slideShowWindow.Presentation;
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
            ReleaseComObject(slideShowWindow);
        }
    }
}
