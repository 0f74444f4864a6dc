/*
 * Checks how PowerPointService picks one timer's JSON out of a deck's custom XML parts. Each timer
 * is wrapped with PowerPointTimerStorageService.ToTimerXml, and parts that are not timers are
 * mixed in. The tests assert which JSON comes back and whether anything is found at all.
 */
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;

namespace Timerinator.Tests.PowerPoint;

public sealed class TimerJsonSelectionTests
{
    /// <summary>
    /// Builds the JSON with the app's own serializer, so each expected string matches exactly what
    /// ToTimerXml embeds. The name carries both numbers so no two timers in a test give the same
    /// text.
    /// </summary>
    private static string TimerJson(int totalMinutes, int sectionCount) => PresentationFileService.ToJson(new Presentation
    {
        Name = $"Talk {totalMinutes}/{sectionCount}",
        TotalAvailableMinutes = totalMinutes,
        Sections = Enumerable.Range(1, sectionCount).Select(i => new PresentationSection { Name = $"Part {i}" }).ToList(),
    });

    [Fact]
    public void TheFullestTimerAmongADecksPartsIsChosen()
    {
        string full = TimerJson(45, 3);
        string older = TimerJson(0, 1);

        // The first timer is the fuller one and the other timer has no minutes and one section, so
        // simply taking the last part would fail.
        bool found = PowerPointService.TrySelectBestTimerJsonFromCustomXmlDocuments(new[]
        {
            "<cover xmlns=\"urn:example:cover\"><title>Deck</title></cover>",
            PowerPointTimerStorageService.ToTimerXml(full),
            PowerPointTimerStorageService.ToTimerXml(older),
        }, out string json);

        Assert.True(found);
        Assert.Equal(full, json);
    }

    [Fact]
    public void OfEquallyFullTimersTheLaterPartWins()
    {
        // Both timers have two sections and differ only in minutes and position; the later
        // document's JSON is expected.
        string first = TimerJson(30, 2);
        string later = TimerJson(60, 2);

        PowerPointService.TrySelectBestTimerJsonFromCustomXmlDocuments(
            new[] { PowerPointTimerStorageService.ToTimerXml(first), PowerPointTimerStorageService.ToTimerXml(later) },
            out string json);

        Assert.Equal(later, json);
    }

    [Fact]
    public void PartsWithoutATimerGiveNothing()
    {
        // Each entry misses in its own way: unterminated XML, a timer element in another
        // namespace, whitespace-only JSON, and an empty string. None may throw, and the out value
        // stays null.
        bool found = PowerPointService.TrySelectBestTimerJsonFromCustomXmlDocuments(new[]
        {
            "<timer xmlns=\"https://timerinator.app/powerpoint-timer/2026\"><presentationJson>",
            "<timer xmlns=\"urn:example:other\"><presentationJson>{}</presentationJson></timer>",
            "<timer xmlns=\"https://timerinator.app/powerpoint-timer/2026\"><presentationJson> </presentationJson></timer>",
            "",
        }, out string json);

        Assert.False(found);
        Assert.Null(json);
    }
}
