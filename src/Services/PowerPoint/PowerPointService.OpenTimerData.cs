/*
 * Searches every running PowerPoint instance for an open presentation whose path matches the given
 * one, and parses the timer JSON stored in its custom XML parts into a Presentation. Every COM
 * object obtained along the way is tracked in one ComScope for the whole call. Read failures set
 * errorMessage, while false with a null message means no match was found. Saving goes the other
 * way: the open deck's timer parts are replaced by one new part and the deck is saved.
 */
using System;
using System.Text.Json;
using Timerinator.Models;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService : IDisposable
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public bool TryLoadTimerDataFromOpenPresentation(string path, out Timerinator.Models.Presentation? presentation, out string? errorMessage)
    {
        presentation = null;
        errorMessage = null;

        // A blank path returns false with errorMessage still null, the same result as finding no
        // match.
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        using var comScope = new ComScope();

        try
        {
            foreach (dynamic app in comScope.TrackAll(GetAllPowerPointApplications()))
            {
                try
                {
                    var presentations = comScope.Track(app.Presentations);
                    var presentationCount = (int)presentations.Count;

                    // COM collections are 1-based, so the loop runs from 1 to Count inclusive.
                    for (var index = 1; index <= presentationCount; index++)
                    {
                        try
                        {
                            var openPresentation = comScope.Track(presentations[index]);
                            string openPresentationPath = TryGetPresentationPathFromPresentation(openPresentation);

                            // The first matching presentation decides the result; later
                            // presentations and instances are never checked.
                            if (!PresentationPathsMatch(openPresentationPath, path, openPresentation))
                            {
                                continue;
                            }

                            var customXmlParts = comScope.Track(openPresentation.CustomXMLParts);

                            if (!TryReadTimerJsonFromCustomXmlParts(customXmlParts, out string timerJson))
                            {
                                errorMessage = "PowerPoint found the open presentation, but Timerinator could not read its current embedded timer metadata.";
                                return false;
                            }

                            presentation = PresentationFileService.LoadFromJson(timerJson);
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // Any exception while handling a single presentation, even one that
                            // would not match, ends the whole search here, unlike the per-instance
                            // catch below.
                            errorMessage = "PowerPoint could not read embedded Timerinator data from the open presentation.\n\n" + ex.Message;
                            return false;
                        }
                    }
                }
                catch
                {
                    // Ignore one bad PowerPoint instance and keep checking the others.
                }
            }
        }
        catch (Exception ex)
        {
            errorMessage = "Timerinator could not communicate with PowerPoint.\n\n" + ex.Message;
            return false;
        }

        // Only reached when nothing matched, so errorMessage stays null.
        return false;
    }

    /// <summary>
    /// Writes the timer into the deck PowerPoint has open at the path and saves the deck, as the
    /// file itself cannot be rewritten while it is open. False when the deck is not open or
    /// PowerPoint refuses.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public bool TrySaveTimerDataToOpenPresentation(string path, string timerXml)
    {
        using var com = new ComScope();
        try
        {
            dynamic? presentation = TryFindPresentation(path, com);
            if (presentation == null)
            {
                return false;
            }

            dynamic parts = com.Track(presentation.CustomXMLParts);
            dynamic timerParts = com.Track(parts.SelectByNamespace(PowerPointTimerStorageService.TimerNamespaceUri));
            // Deleted from the end, so the remaining 1-based indexes stay valid.
            for (int index = (int)timerParts.Count; index >= 1; index--)
            {
                com.Track(timerParts[index]).Delete();
            }

            com.Track(parts.Add(timerXml));
            presentation.Save();
            return true;
        }
        catch (Exception ex)
        {
            Sync.ShareDiagnostics.WriteException("PPT timer save to the open presentation failed", ex);
            return false;
        }
    }
}
