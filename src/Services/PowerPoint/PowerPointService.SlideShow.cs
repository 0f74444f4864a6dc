/*
 * What the windows ask of PowerPoint outside the tracker: list the open decks, open a deck and
 * start its show, move the show to a slide (by its place among the visible slides or by its
 * stable id) and to a click, translate between slide ids and places, and read a deck's sections
 * and notes. A deck is named by its full path or, from a remote host, by its bare file name; a
 * blank name means the deck of the running show, else the active deck. Every method reports
 * failure (false, 0 or an empty result) instead of throwing, which is all it can do where
 * PowerPoint is not running or COM does not exist.
 */
using System.IO;
using System.Runtime.Versioning;
using Timerinator.Services.Sync;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService : IDisposable
{
    [SupportedOSPlatform("windows")]
    public IReadOnlyList<PptPresentationInfo> TryGetAllPresentationInfos()
    {
        var infos = new List<PptPresentationInfo>();
        using var com = new ComScope();
        foreach (dynamic application in com.TrackAll(GetAllPowerPointApplications()))
        {
            try
            {
                dynamic presentations = com.Track(application.Presentations);
                int count = (int)presentations.Count;
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        dynamic presentation = com.Track(presentations[i]);
                        string title = (string)presentation.Name;
                        string path = TryGetPresentationPathFromPresentation(presentation);
                        infos.Add(new PptPresentationInfo(title, string.IsNullOrWhiteSpace(path) ? null : path));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        return infos;
    }

    [SupportedOSPlatform("windows")]
    public IReadOnlyList<string> TryGetPresentationNames() =>
        TryGetAllPresentationInfos().Select(info => info.Title).ToList();

    [SupportedOSPlatform("windows")]
    public IReadOnlyList<PptSectionInfo> TryLoadSectionsFromSlideShow()
    {
        using var com = new ComScope();
        try
        {
            dynamic? presentation = TryFindPresentation(null, com);
            if (presentation == null)
            {
                return Array.Empty<PptSectionInfo>();
            }

            return (IReadOnlyList<PptSectionInfo>)BuildSectionsFromPresentation(presentation);
        }
        catch
        {
            return Array.Empty<PptSectionInfo>();
        }
    }

    [SupportedOSPlatform("windows")]
    public bool IsPresentationOpen(string presentationPath)
    {
        if (string.IsNullOrWhiteSpace(presentationPath))
        {
            return false;
        }

        using var com = new ComScope();
        return TryFindPresentation(presentationPath, com) != null;
    }

    /// <summary>
    /// Opens the deck in the running PowerPoint, starting PowerPoint when none runs.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public bool TryOpenPresentation(string presentationPath)
    {
        if (string.IsNullOrWhiteSpace(presentationPath) || !OperatingSystem.IsWindows())
        {
            return false;
        }

        using var com = new ComScope();
        try
        {
            object? running = com.TrackAll(GetAllPowerPointApplications()).FirstOrDefault();
            if (running == null)
            {
                Type? applicationType = Type.GetTypeFromProgID("PowerPoint.Application");
                running = applicationType == null ? null : com.Track(Activator.CreateInstance(applicationType));
            }

            if (running == null)
            {
                return false;
            }

            dynamic application = running;
            application.Visible = MsoTrue;
            dynamic presentations = com.Track(application.Presentations);
            com.Track(presentations.Open(presentationPath));
            return true;
        }
        catch (Exception ex)
        {
            ShareDiagnostics.WriteException("PPT open presentation failed", ex);
            return false;
        }
    }

    /// <summary>
    /// True when a show already runs; otherwise starts the show of PowerPoint's active deck.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public bool TryStartSlideShow() => TryStartSlideShowFor(null);

    [SupportedOSPlatform("windows")]
    public bool TryStartSlideShowForPresentation(string presentationPath) =>
        !string.IsNullOrWhiteSpace(presentationPath) && TryStartSlideShowFor(presentationPath);

    [SupportedOSPlatform("windows")]
    public bool TryStartSlideShowByFileName(string fileName) =>
        !string.IsNullOrWhiteSpace(fileName) && TryStartSlideShowFor(Path.GetFileName(fileName));

    /// <summary>
    /// slideIndex counts visible slides from 1, as the timer does.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public bool TryGoToSlide(int slideIndex, string? presentationPathOrFileName)
    {
        if (slideIndex <= 0)
        {
            return false;
        }

        return TryWithSlideShowView(presentationPathOrFileName, "go to slide", (presentation, view) =>
        {
            int rawSlideIndex = GetRawSlideIndexForVisibleIndex(presentation, slideIndex);
            if (rawSlideIndex <= 0)
            {
                return false;
            }

            view.GotoSlide(rawSlideIndex);
            return true;
        });
    }

    [SupportedOSPlatform("windows")]
    public bool TryGoToSlideById(int slideId, string? presentationPathOrFileName) =>
        TryGoToSlideByIdAtStep(slideId, 0, presentationPathOrFileName);

    /// <summary>
    /// Goes to the slide, hidden or not, then plays its clicks up to animationStep (0 = its start).
    /// </summary>
    [SupportedOSPlatform("windows")]
    public bool TryGoToSlideByIdAtStep(int slideId, int animationStep, string? presentationPathOrFileName)
    {
        if (slideId <= 0)
        {
            return false;
        }

        return TryWithSlideShowView(presentationPathOrFileName, "go to slide id", (presentation, view) =>
        {
            int rawSlideIndex = TryGetRawSlideIndexById(presentation, slideId);
            if (rawSlideIndex <= 0)
            {
                return false;
            }

            view.GotoSlide(rawSlideIndex);
            int clickCount = TryGetAnimationStepCount(view);
            if (animationStep > 0 && clickCount > 0)
            {
                view.GotoClick(Math.Min(animationStep, clickCount));
            }

            return true;
        });
    }

    /// <summary>
    /// Moves the current slide to click toStep: one click forward is played with Next, anything
    /// else is jumped to.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public bool TryAdvanceAnimationStep(int fromStep, int toStep, string? presentationPathOrFileName)
    {
        if (toStep == fromStep)
        {
            return true;
        }

        return TryWithSlideShowView(presentationPathOrFileName, "animation step", (presentation, view) =>
        {
            int currentStep = Math.Max(0, TryGetAnimationStep(view));
            if (toStep == currentStep)
            {
                return true;
            }

            if (toStep == currentStep + 1)
            {
                view.Next();
            }
            else if (toStep <= 0)
            {
                view.GotoSlide(TryGetCurrentShowPosition(view));
            }
            else
            {
                view.GotoClick(toStep);
            }

            return true;
        });
    }

    /// <summary>
    /// The slide's place among the visible slides; 0 when it is not found.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public int TryGetSlideIndexById(int slideId, string? presentationPath)
    {
        if (slideId <= 0)
        {
            return 0;
        }

        using var com = new ComScope();
        try
        {
            dynamic? presentation = TryFindPresentation(presentationPath, com);
            if (presentation == null)
            {
                return 0;
            }

            int rawSlideIndex = TryGetRawSlideIndexById(presentation, slideId);
            return rawSlideIndex > 0 ? GetVisibleSlideIndexInPresentation(presentation, rawSlideIndex) : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// The id of the slide at a place among the visible slides; 0 when there is none.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public int TryGetSlideIdByIndex(int slideIndex, string? presentationPath)
    {
        using var com = new ComScope();
        try
        {
            dynamic? presentation = TryFindPresentation(presentationPath, com);
            return presentation == null
                ? 0
                : TryGetSlideId(presentation, GetRawSlideIndexForVisibleIndex(presentation, slideIndex));
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Reads every slide's notes directives and click count; empty when the deck is not open.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public PptNotesData TryExtractNotesData(string presentationPath)
    {
        using var com = new ComScope();
        try
        {
            dynamic? presentation = TryFindPresentation(presentationPath, com);
            if (presentation == null)
            {
                return new PptNotesData();
            }

            dynamic slides = com.Track(presentation.Slides);
            int count = (int)slides.Count;
            var slideNotes = new List<PptSlideNotes>(count);
            for (int index = 1; index <= count; index++)
            {
                dynamic slide = com.Track(slides[index]);
                int slideId = (int)slide.SlideID;
                bool hidden = IsSlideHidden(slide);
                string notes = TryGetSlideNotesText(slide);
                int clicks = TryCountClickAnimations(slide);
                slideNotes.Add(new PptSlideNotes(slideId, hidden, notes, clicks));
            }

            return PptNotesDirectives.BuildNotesData(slideNotes);
        }
        catch (Exception ex)
        {
            ShareDiagnostics.WriteException("PPT notes extraction failed", ex);
            return new PptNotesData();
        }
    }

    private static bool TryStartSlideShowFor(string? presentationPathOrFileName)
    {
        using var com = new ComScope();
        try
        {
            if (com.Track(TryFindSlideShowWindow(presentationPathOrFileName, false)) != null)
            {
                return true;
            }

            dynamic? presentation = TryFindPresentation(presentationPathOrFileName, com);
            if (presentation == null)
            {
                return false;
            }

            dynamic settings = com.Track(presentation.SlideShowSettings);
            com.Track(settings.Run());
            return true;
        }
        catch (Exception ex)
        {
            ShareDiagnostics.WriteException("PPT start slide show failed", ex);
            return false;
        }
    }

    /// <summary>
    /// Runs one step on the show of the named deck; false when there is no such show or a call
    /// fails.
    /// </summary>
    private static bool TryWithSlideShowView(string? presentationPathOrFileName, string action, Func<dynamic, dynamic, bool> step)
    {
        using var com = new ComScope();
        try
        {
            dynamic? window = com.Track(TryFindSlideShowWindow(presentationPathOrFileName, false));
            if (window == null)
            {
                return false;
            }

            dynamic view = com.Track(window.View);
            dynamic presentation = com.Track(window.Presentation);
            bool done = step(presentation, view);
            ShareDiagnostics.Write($"PPT {action}. Done={done}; Path={presentationPathOrFileName ?? "(active)"}");
            return done;
        }
        catch (Exception ex)
        {
            ShareDiagnostics.WriteException($"PPT {action} failed", ex);
            return false;
        }
    }

    /// <summary>
    /// The open deck the path or file name names; for a blank name, the deck of the running show,
    /// else the active deck. Tracked in com.
    /// </summary>
    private static dynamic? TryFindPresentation(string? presentationPathOrFileName, ComScope com)
    {
        bool anyDeck = string.IsNullOrWhiteSpace(presentationPathOrFileName);
        if (anyDeck)
        {
            dynamic? window = com.Track(TryFindSlideShowWindow(null, false));
            if (window != null)
            {
                return com.Track(window.Presentation);
            }
        }

        foreach (dynamic application in com.TrackAll(GetAllPowerPointApplications()))
        {
            try
            {
                dynamic presentations = com.Track(application.Presentations);
                int count = (int)presentations.Count;
                if (anyDeck)
                {
                    if (count > 0)
                    {
                        return com.Track(application.ActivePresentation);
                    }

                    continue;
                }

                for (int i = 1; i <= count; i++)
                {
                    dynamic presentation = com.Track(presentations[i]);
                    string openPath = TryGetPresentationPathFromPresentation(presentation);
                    if (PresentationPathsMatch(openPath, presentationPathOrFileName, presentation))
                    {
                        return presentation;
                    }
                }
            }
            catch
            {
            }
        }

        return null;
    }
}
