/*
 * Saves and loads AppPreferences and the recent-files list while each test instance redirects the
 * settings directory. The tests check the preferences file name, the fallback to defaults, and how
 * the recent list orders, caps and filters entries.
 */
using Timerinator.Controls;
using Timerinator.Services;

namespace Timerinator.Tests.Services;

/// <summary>
/// Preferences and the recent-files list share the settings folder, pointed here at a temporary one.
/// </summary>
public sealed class AppSettingsStorageTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("timerinator-settings-").FullName;
    private readonly IDisposable _settingsDirectory;

    public AppSettingsStorageTests()
    {
        // The returned handle undoes the redirect when disposed.
        _settingsDirectory = RecentFileService.UseSettingsDirectoryForTests(_folder);
    }

    public void Dispose()
    {
        // The redirect is dropped first, then the folder and everything the test wrote into it is
        // removed.
        _settingsDirectory.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public void SavedPreferencesLoadAgainBesideTheRecentList()
    {
        // Every field is moved off its default, so a field that fails to round-trip breaks the
        // whole-object equality check below.
        var saved = new AppPreferences
        {
            StreamDeckApiPort = 9123,
            ShowTimerOverlay = true,
            SessionTimelineLayout = SessionTimelineLayoutMode.RelativeSectionSizes,
            ShowTimelineCalloutIndicators = false,
            AlwaysOpenLastTimerOnLaunch = false,
            SelectedOverlayScreenDeviceName = @"\\.\DISPLAY2",
            OverlaySize = "Large",
            EnableHapticFeedback = true,
        };

        AppPreferenceService.Save(saved);

        Assert.True(File.Exists(Path.Combine(_folder, "preferences.json")));
        Assert.Equal(saved, AppPreferenceService.Load());
    }

    [Fact]
    public void AMissingOrBrokenPreferencesFileGivesTheDefaults()
    {
        var defaults = new AppPreferences();
        Assert.Equal(defaults, AppPreferenceService.Load());

        // A truncated JSON object: Load must fall back to the defaults rather than throw.
        File.WriteAllText(Path.Combine(_folder, "preferences.json"), "{ \"StreamDeckApiPort\": ");
        Assert.Equal(defaults, AppPreferenceService.Load());
    }

    [Fact]
    public void RecentFilesKeepTheNewestFiveWithTheirKind()
    {
        var timers = Enumerable.Range(1, 4).Select(i => Path.Combine(_folder, $"talk{i}.timer")).ToList();
        var deck = Path.Combine(_folder, "deck.pptx");

        // Saves, oldest first: talk1, deck, talk2, talk3, talk4, notes.txt, talk2 again,
        // other.pptm. Expected, newest first: other.pptm, talk2 (moved up, not duplicated), talk4,
        // talk3, deck. talk1 falls off as the sixth entry, and notes.txt, being neither kind,
        // never appears.
        RecentFileService.SaveLastFilePath(timers[0]);
        RecentFileService.SaveLastPowerPointPath(deck);
        foreach (var timer in timers.Skip(1))
            RecentFileService.SaveLastFilePath(timer);
        RecentFileService.SaveLastFilePath(Path.Combine(_folder, "notes.txt"));
        RecentFileService.SaveLastFilePath(timers[1]);
        RecentFileService.SaveLastPowerPointPath(Path.Combine(_folder, "other.pptm"));

        var entries = RecentFileService.GetRecentEntries();
        Assert.Equal(
            [
                (DocumentSourceKind.PowerPointFile, Path.Combine(_folder, "other.pptm")),
                (DocumentSourceKind.TimerFile, timers[1]),
                (DocumentSourceKind.TimerFile, timers[3]),
                (DocumentSourceKind.TimerFile, timers[2]),
                (DocumentSourceKind.PowerPointFile, deck),
            ],
            entries.Select(entry => (entry.Kind, entry.Path)));
        // The last file path is the newest entry of either kind, here the PowerPoint file.
        Assert.Equal(Path.Combine(_folder, "other.pptm"), RecentFileService.TryGetLastFilePath());
    }
}
