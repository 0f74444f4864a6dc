/*
 * Moves a deck section, identified by the ID of its first slide, to a zero-based target position
 * in whichever running slide-show application has the matching presentation open. The public
 * method walks every application instance and each of its presentations, stops at the first path
 * match and passes that presentation's section properties to the private helper. The helper clamps
 * the target, tries candidate move positions and locates the section again after each move until
 * it sits where requested. Objects obtained along the way are tracked by one ComScope, which is
 * disposed when the public method returns, and every failure becomes a readable message through
 * the out parameter.
 */
using System;
using System.Runtime.Versioning;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService : IDisposable
{
    [SupportedOSPlatform("windows")]
    public bool TryMoveSectionByFirstSlideId(
        string presentationPath,
        int firstSlideId,
        int targetSectionIndex0Based,
        out string? errorMessage)
    {
        errorMessage = null;

        if (firstSlideId <= 0)
        {
            errorMessage = "The section is not linked to a PowerPoint slide.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(presentationPath))
        {
            errorMessage = "Open the associated PowerPoint presentation and try again.";
            return false;
        }

        using var scope = new ComScope();

        try
        {
            // An exception anywhere inside one instance is swallowed by the inner catch, so the
            // search simply moves on to the next instance.
            foreach (dynamic app in scope.TrackAll(GetAllPowerPointApplications()))
            {
                try
                {
                    dynamic presentations = scope.Track(app.Presentations);
                    int count = (int)presentations.Count;

                    // The presentations collection is indexed from 1 through Count.
                    for (int presentationIndex = 1; presentationIndex <= count; presentationIndex++)
                    {
                        // This flag tells an error raised before the path match, which just skips
                        // this presentation, apart from one raised after it, which is reported.
                        bool foundMatchingPresentation = false;

                        try
                        {
                            dynamic presentation = scope.Track(presentations[presentationIndex]);

                            string openPath = TryGetPresentationPathFromPresentation(presentation);

                            if (!PresentationPathsMatch(openPath, presentationPath, presentation))
                            {
                                continue;
                            }

                            foundMatchingPresentation = true;

                            dynamic sectionProps =
                                scope.Track(presentation.SectionProperties);

                            bool moved =
                                TryMoveOpenPresentationSectionByFirstSlideId(
                                    presentation,
                                    sectionProps,
                                    firstSlideId,
                                    targetSectionIndex0Based,
                                    out errorMessage);

                            // The method returns at the first matching presentation whether or not
                            // the move worked, so later presentations and instances are not
                            // searched.
                            return moved;
                        }
                        catch (Exception presentationException)
                        {
                            if (foundMatchingPresentation)
                            {
                                errorMessage =
                                    "PowerPoint could not move the section.\n\n" +
                                    presentationException.Message;

                                return false;
                            }
                        }
                    }
                }
                catch
                {
                    // Try the next PowerPoint instance.
                }
            }
        }
        catch (Exception ex)
        {
            errorMessage =
                "Timerinator could not communicate with PowerPoint.\n\n" +
                ex.Message;

            return false;
        }

        // This is reached only when no instance had an open presentation whose path matched.
        errorMessage = "Open the associated PowerPoint presentation and try again.";

        return false;
    }

    private static bool TryMoveOpenPresentationSectionByFirstSlideId(
        dynamic presentation,
        dynamic sectionProps,
        int firstSlideId,
        int targetSectionIndex0Based,
        out string? errorMessage)
    {
        errorMessage = null;

        int sectionCount = (int)sectionProps.Count;

        if (sectionCount <= 0)
        {
            errorMessage = "The PowerPoint presentation does not contain sections.";
            return false;
        }

        // Out-of-range targets are pinned to the ends: with 4 sections a target of 7 becomes 3
        // (position 4), and -2 becomes 0 (position 1).
        targetSectionIndex0Based =
            Math.Clamp(
                targetSectionIndex0Based,
                0,
                sectionCount - 1);

        int desiredPosition1Based = targetSectionIndex0Based + 1;

        int currentPosition1Based =
            FindSectionIndexByFirstSlideId(
                presentation,
                sectionProps,
                firstSlideId);

        // A non-positive position means no section starting with that slide was found.
        if (currentPosition1Based <= 0)
        {
            errorMessage =
                "The section could not be found in the PowerPoint presentation. Refresh from PowerPoint and try again.";

            return false;
        }

        // A section already in place counts as success without calling Move.
        if (currentPosition1Based == desiredPosition1Based)
        {
            return true;
        }

        int[] positionsToTry =
            GetSectionMovePositionsToTry(
                currentPosition1Based,
                desiredPosition1Based,
                sectionCount);

        foreach (int positionToTry in positionsToTry)
        {
            try
            {
                // Success is judged by finding the section again rather than by this call; a
                // throwing attempt leaves the old position in place and the next candidate is
                // tried from it.
                sectionProps.Move(currentPosition1Based, positionToTry);

                currentPosition1Based =
                    FindSectionIndexByFirstSlideId(
                        presentation,
                        sectionProps,
                        firstSlideId);

                if (currentPosition1Based == desiredPosition1Based)
                {
                    return true;
                }
            }
            catch
            {
            }

            // Once the section can no longer be found, later moves have no source position, so the
            // loop stops.
            if (currentPosition1Based <= 0)
            {
                break;
            }
        }

        errorMessage =
            "PowerPoint did not move the section to the requested position.";

        return false;
    }
}
