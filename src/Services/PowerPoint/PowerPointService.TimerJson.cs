/*
 * Gathers the XML text of a presentation's custom XML parts and picks the embedded timer JSON to
 * load from them. Parts in the timer namespace are read first, then every part is read, and the
 * combined list goes to the selector. The selector extracts JSON from documents whose root is the
 * timer element and scores each by how much timing data it parses to. The highest score wins, and
 * ties go to the document that came later in the list.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Xml.Linq;

namespace Timerinator.Services.PowerPoint;

/// <summary>
/// Service for integrating Timerinator with PowerPoint presentations.
/// </summary>
public sealed partial class PowerPointService : IDisposable
{
    /// <summary>
    /// The parts collection is late-bound and 1-based, so the loops run from 1 to Count inclusive.
    /// Any part that throws is skipped rather than aborting the read.
    /// </summary>
    private static bool TryReadTimerJsonFromCustomXmlParts(dynamic parts, out string json)
    {
        json = null;
        var xmlDocuments = new List<string>();

        try
        {
            dynamic namedTimerParts = parts.SelectByNamespace(PowerPointTimerStorageService.TimerNamespaceUri);
            int namedTimerPartCount = (int)namedTimerParts.Count;
            for (int i = 1; i <= namedTimerPartCount; i++)
            {
                try { xmlDocuments.Add((string)namedTimerParts[i].XML); }
                catch { }
            }
        }
        catch { }

        // This pass revisits every part, so a namespace match can be added twice. Identical text
        // scores identically, so the duplicate does not change which JSON is returned.
        try
        {
            int partCount = (int)parts.Count;
            for (int i = 1; i <= partCount; i++)
            {
                try
                {
                    dynamic part = parts[i];
                    xmlDocuments.Add((string)part.XML);
                }
                catch { }
            }
        }
        catch { }

        return TrySelectBestTimerJsonFromCustomXmlDocuments(xmlDocuments, out json);
    }


    internal static bool TrySelectBestTimerJsonFromCustomXmlDocuments(IEnumerable<string> xmlDocuments, out string json)
    {
        ArgumentNullException.ThrowIfNull(xmlDocuments);
        json = null;

        var candidates = new List<(string Json, int Score, int Order)>();
        var order = 0;
        foreach (var xml in xmlDocuments)
        {
            // The counter advances before extraction, so rejected documents still consume a
            // position in the tie-break order.
            order++;
            if (TryExtractTimerJsonFromCustomXml(xml, out var candidate) && !string.IsNullOrWhiteSpace(candidate))
                candidates.Add((candidate, ScoreTimerJson(candidate), order));
        }

        if (candidates.Count == 0)
            return false;

        // Prefer the embedded JSON with the most complete timer-relevant data. This keeps
        // the UI robust if an exported presentation contains an older duplicate Custom XML
        // document before the current Timerinator document.
        json = candidates
            .OrderByDescending(candidate => candidate.Score)
            .ThenByDescending(candidate => candidate.Order)
            .First().Json;
        return true;
    }

    private static int ScoreTimerJson(string json)
    {
        try
        {
            // JSON that fails to load scores 0 but stays a candidate, so it can still win when
            // nothing else loads.
            var presentation = PresentationFileService.LoadFromJson(json);
            var score = 0;
            if (presentation.DelayedStartSlideIndex > 1) score += 8;
            if (presentation.TotalAvailableMinutes > 0) score += 8;
            if (presentation.StartOffsetMinutes > 0) score += 4;
            if (presentation.StartTime.HasValue) score += 4;
            // For example, a delayed start slide of 3, 90 minutes available, 5 sections and 1
            // speaker scores 8+8+4+1 = 21. The maximum score is 32.
            score += Math.Min(4, presentation.Sections.Count);
            score += Math.Min(2, presentation.Breaks.Count);
            score += Math.Min(2, presentation.Speakers.Count);
            return score;
        }
        catch
        {
            return 0;
        }
    }

    internal static bool TryExtractTimerJsonFromCustomXml(string xml, out string json)
    {
        json = null;
        if (string.IsNullOrWhiteSpace(xml))
            return false;

        try
        {
            var document = XDocument.Parse(xml);
            XNamespace ns = PowerPointTimerStorageService.TimerNamespaceUri;
            // A document that fails to parse returns false through the catch, just like one with a
            // different root.
            if (document.Root?.Name != ns + "timer")
                return false;

            json = document.Root.Element(ns + "presentationJson")?.Value;
            return !string.IsNullOrWhiteSpace(json);
        }
        catch
        {
            return false;
        }
    }
}
