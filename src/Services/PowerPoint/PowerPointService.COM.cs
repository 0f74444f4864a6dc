/*
 * Finds an open slide deck whose path matches the given path and builds its section list through
 * late-bound COM calls. It first checks each deck open in the running presentation program. Only
 * if none yields sections does it walk the system's running object table, comparing each entry's
 * display name before fetching the object. Failures fall through to the next step, so the caller
 * gets an empty list rather than an exception.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService
{
    [DllImport("ole32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable pprot);

    [DllImport("ole32.dll")]
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public IReadOnlyList<PptSectionInfo> TryLoadSectionsByPath(string path, IProgress<string>? progress = null, bool includeSuggestedColors = true)
    {
        // A blank path can never match a deck, so all COM work is skipped.
        if (string.IsNullOrWhiteSpace(path))
        {
            return Array.Empty<PptSectionInfo>();
        }

        // Objects passed to Track are released when this scope is disposed at method exit,
        // including on the early returns.
        using var scope = new ComScope();

        // Prefer attaching to an existing PowerPoint instance so the already-open
        // presentation can be found and used directly.
        try
        {
            dynamic? app = scope.Track(GetComActiveObject("PowerPoint.Application"));
            if (app != null)
            {
                dynamic? collection = scope.Track(app.Presentations);
                int count = (int)collection.Count;

                // The collection is indexed from 1, so the loop runs from 1 through Count
                // inclusive.
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        dynamic? presentation = scope.Track(collection[i]);
                        string presentationPath = TryGetPresentationPathFromPresentation(presentation);

                        if (!PresentationPathsMatch(presentationPath, path, presentation))
                        {
                            continue;
                        }

                        var sections = BuildSectionsFromPresentation(presentation, progress, includeSuggestedColors);
                        // A matching deck with no sections is not returned; scanning goes on, so a
                        // later deck or the table scan may still supply them.
                        if (sections.Count > 0)
                        {
                            return sections;
                        }
                    }
                    catch
                    {
                        // Continue scanning open presentations.
                    }
                }
            }
        }
        catch
        {
            // PowerPoint is not open yet, or no matching presentation; fall through to ROT scan.
        }

        // Check all Running Object Table (ROT) entries for a matching PowerPoint object.
        // This is a second fallback for when GetComActiveObject did not resolve PowerPoint.
        try
        {
            IRunningObjectTable? rot = null;
            IEnumMoniker? enumMoniker = null;
            try
            {
                // A nonzero result means no table was handed out, so the method gives up with an
                // empty list.
                if (GetRunningObjectTable(0, out rot) != 0)
                {
                    return Array.Empty<PptSectionInfo>();
                }

                rot.EnumRunning(out enumMoniker);
                var monikers = new IMoniker[1];

                // Next fills the single-slot array with one moniker and returns zero only while
                // one was fetched, which ends the loop at the end of the table.
                while (enumMoniker.Next(1, monikers, IntPtr.Zero) == 0)
                {
                    object? runningObject = null;
                    try
                    {
                        try
                        {
                            // A fresh bind context is made for each moniker and released right
                            // after its display name is read.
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

                            // The name is checked before GetObject, so only entries named by a
                            // matching path are fetched.
                            if (!PresentationPathsMatch(displayName, path, null))
                            {
                                continue;
                            }

                            rot.GetObject(monikers[0], out runningObject);
                            if (runningObject is null)
                            {
                                continue;
                            }

                            try
                            {
                                // Late binding lets any matching entry be tried; one without the
                                // expected members throws and is skipped by the catch below.
                                dynamic presentation = runningObject;
                                var sections = BuildSectionsFromPresentation(presentation, progress, includeSuggestedColors);
                                if (sections.Count > 0)
                                {
                                    return sections;
                                }
                            }
                            catch
                            {
                                // Not a PowerPoint presentation object or could not inspect.
                            }
                        }
                        catch
                        {
                        }
                    }
                    finally
                    {
                        // Runs for every entry, including after continue, so each fetched object
                        // and its moniker are released before the next moniker; the object is
                        // still null when the entry was skipped before fetching.
                        ReleaseComObject(runningObject);
                        ReleaseComObject(monikers[0]);
                    }
                }
            }
            finally
            {
                // Reached even when the loop returns sections early.
                ReleaseComObject(enumMoniker);
                ReleaseComObject(rot);
            }
        }
        catch
        {
        }

        // Reached when neither pass produced a non-empty section list.
        return Array.Empty<PptSectionInfo>();
    }
}
