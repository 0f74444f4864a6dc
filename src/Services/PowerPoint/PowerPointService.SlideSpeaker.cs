/*
 * Looks through every running PowerPoint instance for an open presentation whose path matches the
 * given path. It then finds the slide by ID or index, writes the trimmed speaker into that slide's
 * notes and saves the deck. Argument checks run first, and each one returns a message the user can
 * read. COM objects are tracked in a ComScope, which is disposed when the method exits.
 */
using System;
using System.Runtime.Versioning;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService : IDisposable
{
    /// <summary>
    /// Updates attribution for the exact current slide by stable PowerPoint slide ID.
    /// The presentation is matched by full platform path, not just file name.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public bool TrySetSlideSpeaker(string path, int slideId, int slideIndex,
        string speakerReference, out string? errorMessage)
    {
        errorMessage = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            errorMessage = "Timerinator could not identify the PowerPoint presentation.";
            return false;
        }

        // Either a positive ID or a positive index is enough; only both at or below zero is
        // rejected, so slideId 0 with slideIndex 3 still proceeds.
        if (slideId <= 0 && slideIndex <= 0)
        {
            errorMessage = "Select a slide in PowerPoint before choosing a speaker.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(speakerReference))
        {
            errorMessage = "Choose a speaker before updating the slide.";
            return false;
        }

        using var references = new ComScope();
        try
        {
            foreach (dynamic application in references.TrackAll(GetAllPowerPointApplications()))
            {
                // A failure while reading one instance's presentations is swallowed, so the search
                // moves on to the next instance.
                try
                {
                    dynamic presentations = references.Track(application.Presentations);
                    int presentationCount = (int)presentations.Count;
                    // The Presentations collection is 1-based, so the index runs from 1 to Count
                    // inclusive.
                    for (int presentationIndex = 1; presentationIndex <= presentationCount; presentationIndex++)
                    {
                        dynamic? presentation = null;
                        dynamic? targetSlide = null;
                        try
                        {
                            presentation = references.Track(presentations[presentationIndex]);
                            string presentationPath = TryGetPresentationPathFromPresentation(presentation);
                            // The first presentation with a matching path decides the outcome:
                            // success or an error message, with no further search.
                            if (!PresentationPathsMatch(presentationPath, path, presentation))
                            {
                                continue;
                            }

                            targetSlide = TryFindSlide(presentation, slideId, slideIndex, references);
                            if (targetSlide == null)
                            {
                                errorMessage = "Timerinator could not find the selected slide in PowerPoint.";
                                return false;
                            }

                            SetSlideSpeakerNotes(targetSlide, speakerReference.Trim());
                            // Saving runs only after the notes are written; an exception from
                            // either step goes to the catch below.
                            presentation.Save();
                            return true;
                        }
                        catch (Exception exception)
                        {
                            errorMessage = "PowerPoint could not update the selected slide speaker notes.\n\n" +
                                exception.Message;
                            return false;
                        }
                        finally
                        {
                            // The slide reference is released on every exit from this
                            // presentation's attempt, including the early returns.
                            ReleaseComObject(targetSlide!);
                        }
                    }
                }
                catch
                {
                }
            }
        }
        catch (Exception exception)
        {
            // Catches failures while listing the running PowerPoint instances themselves.
            errorMessage = "Timerinator could not communicate with PowerPoint.\n\n" +
                exception.Message;
            return false;
        }

        // Reached only when no instance has an open presentation matching the path.
        errorMessage = "Timerinator could not find the open PowerPoint presentation.";
        return false;
    }
}
