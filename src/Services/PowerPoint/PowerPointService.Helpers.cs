/*
 * The service's lifetime and the small late-bound helpers the other pieces share: reaching the
 * running PowerPoint instances (the registered active object, else the decks in the running
 * object table), matching a deck by full path or bare file name, finding a slide show window,
 * reading the show's position and click index, counting visible slides, reading and writing slide
 * notes, and moving sections. Every helper swallows COM failures and answers with a neutral value
 * (null, 0, false or ""), and without COM (any system but Windows) nothing is found.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService : IDisposable
{
    private const string DefaultSectionName = "All Slides";
    private const int MsoTrue = -1;
    private const int PpPlaceholderBody = 2;
    private const int MsoFillSolid = 1;
    private const int MsoAnimTriggerOnPageClick = 1;

    private readonly object _trackingLock = new();
    private System.Threading.Timer? _trackingTimer;
    private volatile bool _disposed;

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved, [MarshalAs(UnmanagedType.IUnknown)] out object activeObject);

    /// <summary>
    /// Stops tracking; a poll already running finishes, but raises nothing more.
    /// </summary>
    public void Dispose()
    {
        lock (_trackingLock)
        {
            _disposed = true;
            _trackingTimer?.Dispose();
            _trackingTimer = null;
        }
    }

    private static object? GetComActiveObject(string progId)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            if (CLSIDFromProgID(progId, out Guid clsid) != 0)
            {
                return null;
            }

            return GetActiveObject(ref clsid, IntPtr.Zero, out object activeObject) == 0 ? activeObject : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// PowerPoint registers one active instance; only when none is registered yet are the decks
    /// in the running object table asked for their application. The caller releases the list.
    /// </summary>
    private static IEnumerable<object> GetAllPowerPointApplications()
    {
        var applications = new List<object>();
        object? active = GetComActiveObject("PowerPoint.Application");
        if (active != null)
        {
            applications.Add(active);
            return applications;
        }

        if (!OperatingSystem.IsWindows())
        {
            return applications;
        }

        IRunningObjectTable? rot = null;
        IEnumMoniker? enumMoniker = null;
        try
        {
            if (GetRunningObjectTable(0, out rot) != 0)
            {
                return applications;
            }

            rot.EnumRunning(out enumMoniker);
            var monikers = new IMoniker[1];
            while (enumMoniker.Next(1, monikers, IntPtr.Zero) == 0)
            {
                object? runningObject = null;
                try
                {
                    if (CreateBindCtx(0, out var bindCtx) != 0)
                    {
                        continue;
                    }

                    string displayName;
                    try
                    {
                        monikers[0].GetDisplayName(bindCtx, null, out displayName);
                    }
                    finally
                    {
                        Marshal.ReleaseComObject(bindCtx);
                    }

                    if (!PowerPointTimerStorageService.IsSupportedPowerPointFile(displayName) &&
                        !PowerPointTimerStorageService.IsLegacyPowerPointFile(displayName))
                    {
                        continue;
                    }

                    rot.GetObject(monikers[0], out runningObject);
                    object application = ((dynamic)runningObject).Application;
                    // Two decks of one instance give the same wrapper; its extra reference goes.
                    if (applications.Any(known => ReferenceEquals(known, application)))
                    {
                        ReleaseComObject(application);
                    }
                    else
                    {
                        applications.Add(application);
                    }
                }
                catch
                {
                }
                finally
                {
                    ReleaseComObject(runningObject);
                    ReleaseComObject(monikers[0]);
                }
            }
        }
        catch
        {
        }
        finally
        {
            ReleaseComObject(enumMoniker);
            ReleaseComObject(rot);
        }

        return applications;
    }

    private static void ReleaseComObject(object? comObject)
    {
        try
        {
            if (comObject != null && OperatingSystem.IsWindows() && Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The saved full path (a local path or, for a cloud deck, a URL); "" for a deck never saved.
    /// </summary>
    private static string TryGetPresentationPathFromPresentation(dynamic presentation)
    {
        try
        {
            return string.IsNullOrWhiteSpace((string)presentation.Path) ? "" : (string)presentation.FullName;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A requested bare file name, or a URL on either side, is compared by file name; two local
    /// paths are compared in full. Both ignore case. A blank side never matches.
    /// </summary>
    private static bool PresentationPathsMatch(string? openPath, string? requestedPath, dynamic? presentation)
    {
        if (string.IsNullOrWhiteSpace(openPath) && presentation != null)
        {
            openPath = TryGetPresentationPathFromPresentation(presentation);
        }

        if (string.IsNullOrWhiteSpace(openPath) || string.IsNullOrWhiteSpace(requestedPath))
        {
            return false;
        }

        string open = openPath.Trim();
        string requested = requestedPath.Trim();
        bool requestedIsFileName = requested.IndexOfAny(['\\', '/']) < 0;
        if (requestedIsFileName || IsWebAddress(open) || IsWebAddress(requested))
        {
            return string.Equals(GetFileNameOfPathOrAddress(open), GetFileNameOfPathOrAddress(requested), StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(NormalizeLocalPath(open), NormalizeLocalPath(requested), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsWebAddress(string path) =>
        Uri.TryCreate(path, UriKind.Absolute, out Uri? uri) && !uri.IsFile;

    private static string GetFileNameOfPathOrAddress(string path) =>
        IsWebAddress(path) ? Uri.UnescapeDataString(Path.GetFileName(new Uri(path).AbsolutePath)) : Path.GetFileName(path);

    private static string NormalizeLocalPath(string path)
    {
        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// The first running show of the deck at the path or file name (of any deck when it is
    /// blank); with none and fallbackToAnyShow, any running show. The caller releases it.
    /// </summary>
    private static dynamic? TryFindSlideShowWindow(string? presentationPathOrFileName, bool fallbackToAnyShow)
    {
        using var com = new ComScope();
        object? fallback = null;
        foreach (dynamic application in com.TrackAll(GetAllPowerPointApplications()))
        {
            try
            {
                dynamic windows = com.Track(application.SlideShowWindows);
                int count = (int)windows.Count;
                for (int i = 1; i <= count; i++)
                {
                    object window = windows[i];
                    bool keep = false;
                    try
                    {
                        if (string.IsNullOrWhiteSpace(presentationPathOrFileName))
                        {
                            keep = true;
                        }
                        else
                        {
                            dynamic presentation = com.Track(((dynamic)window).Presentation);
                            string openPath = TryGetPresentationPathFromPresentation(presentation);
                            keep = PresentationPathsMatch(openPath, presentationPathOrFileName, presentation);
                        }

                        if (keep)
                        {
                            ReleaseComObject(fallback);
                            return window;
                        }

                        if (fallbackToAnyShow && fallback == null)
                        {
                            fallback = window;
                            keep = true;
                        }
                    }
                    finally
                    {
                        if (!keep)
                        {
                            ReleaseComObject(window);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        return fallback;
    }

    private static void TryActivateSlideShowWindow(dynamic window)
    {
        try
        {
            window.Activate();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clicks played on the current slide: 0 at its start.
    /// </summary>
    private static int TryGetAnimationStep(dynamic view)
    {
        try
        {
            return (int)view.GetClickIndex();
        }
        catch
        {
            return 0;
        }
    }

    private static int TryGetAnimationStepCount(dynamic view)
    {
        try
        {
            return (int)view.GetClickCount();
        }
        catch
        {
            return 0;
        }
    }

    private static int TryGetCurrentShowPosition(dynamic view)
    {
        try
        {
            return (int)view.CurrentShowPosition;
        }
        catch
        {
            return 0;
        }
    }

    private static int TryGetViewSlideIndex(dynamic view)
    {
        using var com = new ComScope();
        try
        {
            dynamic slide = com.Track(view.Slide);
            return (int)slide.SlideIndex;
        }
        catch
        {
            return 0;
        }
    }

    private static int TryGetSlideId(dynamic presentation, int slideIndex)
    {
        if (slideIndex <= 0)
        {
            return 0;
        }

        using var com = new ComScope();
        try
        {
            dynamic slides = com.Track(presentation.Slides);
            if (slideIndex > (int)slides.Count)
            {
                return 0;
            }

            dynamic slide = com.Track(slides[slideIndex]);
            return (int)slide.SlideID;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The slide's position in the deck, 0 when no slide has that id.
    /// </summary>
    private static int TryGetRawSlideIndexById(dynamic presentation, int slideId)
    {
        using var com = new ComScope();
        try
        {
            dynamic slides = com.Track(presentation.Slides);
            dynamic slide = com.Track(slides.FindBySlideID(slideId));
            return (int)slide.SlideIndex;
        }
        catch
        {
            return 0;
        }
    }

    private static bool IsSlideHidden(dynamic slide)
    {
        using var com = new ComScope();
        try
        {
            dynamic transition = com.Track(slide.SlideShowTransition);
            return (int)transition.Hidden != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Visible slides among the slideCount slides from firstSlideIndex, clamped to the deck.
    /// </summary>
    private static int CountVisibleSlides(dynamic presentation, int firstSlideIndex, int slideCount)
    {
        using var com = new ComScope();
        int visible = 0;
        try
        {
            dynamic slides = com.Track(presentation.Slides);
            int last = Math.Min((int)slides.Count, firstSlideIndex + Math.Max(0, slideCount) - 1);
            for (int index = Math.Max(1, firstSlideIndex); index <= last; index++)
            {
                if (!IsSlideHidden(com.Track(slides[index])))
                {
                    visible++;
                }
            }
        }
        catch
        {
        }

        return visible;
    }

    /// <summary>
    /// The 1-based place of a deck position among the visible slides; a hidden slide takes the
    /// place of the visible slide before it, and never less than 1.
    /// </summary>
    private static int GetVisibleSlideIndexInPresentation(dynamic presentation, int rawSlideIndex)
    {
        return rawSlideIndex <= 0 ? 0 : Math.Max(1, CountVisibleSlides(presentation, 1, rawSlideIndex));
    }

    private static int GetVisibleSlideIndexInSection(dynamic presentation, int sectionFirstSlide, int sectionSlideCount, int rawSlideIndex)
    {
        int slidesUpToCurrent = Math.Min(sectionSlideCount, rawSlideIndex - sectionFirstSlide + 1);
        return Math.Max(1, CountVisibleSlides(presentation, sectionFirstSlide, slidesUpToCurrent));
    }

    /// <summary>
    /// The deck position of the n-th visible slide, 0 when the deck has fewer.
    /// </summary>
    private static int GetRawSlideIndexForVisibleIndex(dynamic presentation, int visibleSlideIndex)
    {
        if (visibleSlideIndex <= 0)
        {
            return 0;
        }

        using var com = new ComScope();
        try
        {
            dynamic slides = com.Track(presentation.Slides);
            int count = (int)slides.Count;
            int visible = 0;
            for (int index = 1; index <= count; index++)
            {
                if (!IsSlideHidden(com.Track(slides[index])) && ++visible == visibleSlideIndex)
                {
                    return index;
                }
            }
        }
        catch
        {
        }

        return 0;
    }

    /// <summary>
    /// The text range of the notes page's body placeholder, tracked in com; null when the page has
    /// none.
    /// </summary>
    private static dynamic? TryGetNotesTextRange(dynamic slide, ComScope com)
    {
        dynamic notesPage = com.Track(slide.NotesPage);
        dynamic shapes = com.Track(notesPage.Shapes);
        dynamic placeholders = com.Track(shapes.Placeholders);
        int count = (int)placeholders.Count;
        for (int i = 1; i <= count; i++)
        {
            dynamic shape = com.Track(placeholders[i]);
            dynamic format = com.Track(shape.PlaceholderFormat);
            if ((int)format.Type == PpPlaceholderBody && (int)shape.HasTextFrame != 0)
            {
                dynamic textFrame = com.Track(shape.TextFrame);
                return com.Track(textFrame.TextRange);
            }
        }

        return null;
    }

    private static string TryGetSlideNotesText(dynamic slide)
    {
        using var com = new ComScope();
        try
        {
            dynamic? textRange = TryGetNotesTextRange(slide, com);
            return textRange == null ? "" : (string)textRange.Text ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Throws when the slide has no notes body, so the caller can report it.
    /// </summary>
    private static void SetSlideSpeakerNotes(dynamic slide, string speakerReference)
    {
        using var com = new ComScope();
        dynamic? textRange = TryGetNotesTextRange(slide, com);
        if (textRange == null)
        {
            throw new InvalidOperationException("The slide has no speaker notes area.");
        }

        textRange.Text = PptNotesDirectives.SetSpeaker((string)textRange.Text, speakerReference);
    }

    /// <summary>
    /// Effects of the slide's main sequence that wait for a click, as the show counts clicks.
    /// </summary>
    private static int TryCountClickAnimations(dynamic slide)
    {
        using var com = new ComScope();
        int clicks = 0;
        try
        {
            dynamic timeLine = com.Track(slide.TimeLine);
            dynamic sequence = com.Track(timeLine.MainSequence);
            int count = (int)sequence.Count;
            for (int i = 1; i <= count; i++)
            {
                dynamic effect = com.Track(sequence[i]);
                dynamic timing = com.Track(effect.Timing);
                if ((int)timing.TriggerType == MsoAnimTriggerOnPageClick)
                {
                    clicks++;
                }
            }
        }
        catch
        {
        }

        return clicks;
    }

    private static PptSectionMetadata ParseSectionTimingMetadata(string notes) =>
        PptNotesDirectives.ParseSectionMetadata(notes);

    private static string? TryParseSectionColorFromNotes(string notes) =>
        PptNotesDirectives.TryParseSectionColor(notes);

    /// <summary>
    /// The colour of the largest solid, clearly coloured shape on the section's first visible
    /// slide, else of that slide's background when it is coloured; null for a white, grey or
    /// black slide.
    /// </summary>
    private static string? TryGetRepresentativeSectionColorHex(dynamic presentation, int firstSlideIndex, int slideCount)
    {
        using var com = new ComScope();
        try
        {
            dynamic slides = com.Track(presentation.Slides);
            int last = Math.Min((int)slides.Count, firstSlideIndex + Math.Max(0, slideCount) - 1);
            for (int index = Math.Max(1, firstSlideIndex); index <= last; index++)
            {
                dynamic slide = com.Track(slides[index]);
                if (IsSlideHidden(slide))
                {
                    continue;
                }

                int? bestColor = null;
                double bestArea = 0;
                dynamic shapes = com.Track(slide.Shapes);
                int shapeCount = (int)shapes.Count;
                for (int i = 1; i <= shapeCount; i++)
                {
                    try
                    {
                        dynamic shape = com.Track(shapes[i]);
                        double area = (double)shape.Width * (double)shape.Height;
                        int? color = TryGetSolidFillColor(com.Track(shape.Fill));
                        if (color is int rgb && area > bestArea)
                        {
                            (bestColor, bestArea) = (rgb, area);
                        }
                    }
                    catch
                    {
                    }
                }

                if (bestColor == null)
                {
                    dynamic background = com.Track(slide.Background);
                    bestColor = TryGetSolidFillColor(com.Track(background.Fill));
                }

                return bestColor is int found ? ToColorHex(found) : null;
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// A visible solid fill's colour (PowerPoint's 0x00BBGGRR) when it is clearly coloured.
    /// </summary>
    private static int? TryGetSolidFillColor(dynamic fill)
    {
        using var com = new ComScope();
        try
        {
            if ((int)fill.Visible != MsoTrue || (int)fill.Type != MsoFillSolid)
            {
                return null;
            }

            dynamic foreColor = com.Track(fill.ForeColor);
            int bgr = (int)foreColor.RGB;
            int r = bgr & 0xFF, g = (bgr >> 8) & 0xFF, b = (bgr >> 16) & 0xFF;
            return Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) >= 48 ? bgr : null;
        }
        catch
        {
            return null;
        }
    }

    private static string ToColorHex(int bgr) =>
        $"#{bgr & 0xFF:X2}{(bgr >> 8) & 0xFF:X2}{(bgr >> 16) & 0xFF:X2}";

    /// <summary>
    /// The 1-based section whose first slide has the id; 0 when none has.
    /// </summary>
    private static int FindSectionIndexByFirstSlideId(dynamic presentation, dynamic sectionProps, int firstSlideId)
    {
        int count = (int)sectionProps.Count;
        for (int index = 1; index <= count; index++)
        {
            if ((int)sectionProps.SlidesCount(index) > 0 &&
                TryGetSlideId(presentation, (int)sectionProps.FirstSlide(index)) == firstSlideId)
            {
                return index;
            }
        }

        return 0;
    }

    /// <summary>
    /// Whether Move's target counts before or after the section leaves its place is not the same
    /// in every PowerPoint version, so the desired position comes first, then its neighbours, the
    /// one beyond it first.
    /// </summary>
    private static int[] GetSectionMovePositionsToTry(int currentPosition1Based, int desiredPosition1Based, int sectionCount)
    {
        int beyond = desiredPosition1Based > currentPosition1Based ? 1 : -1;
        return new[] { desiredPosition1Based, desiredPosition1Based + beyond, desiredPosition1Based - beyond }
            .Where(position => position >= 1 && position <= sectionCount && position != currentPosition1Based)
            .Distinct()
            .ToArray();
    }
}
