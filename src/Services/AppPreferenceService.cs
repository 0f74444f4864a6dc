/*
 * Keeps the app's own settings (overlay and timeline options, haptics, the Stream Deck API
 * port) in preferences.json beside recent.txt in the user's application data folder. A missing or
 * unreadable file loads the defaults; a field the file lacks keeps its default.
 */
namespace Timerinator.Services;

using System.IO;
using System.Text.Json;
using Timerinator.Controls;

public sealed record AppPreferences
{
    public int StreamDeckApiPort { get; init; } = 8787;
    public bool ShowSpeakerOverlay { get; init; }
    public bool ShowTimerOverlay { get; init; }
    public SessionTimelineLayoutMode SessionTimelineLayout { get; init; }
    public bool ShowTimelineSpeakerIndicators { get; init; } = true;
    public bool ShowTimelineCalloutIndicators { get; init; } = true;
    public bool ShowTimelineBreakIndicators { get; init; } = true;
    public bool AlwaysOpenLastTimerOnLaunch { get; init; } = true;
    public bool HidePersonalMessagingAppsOnTimerStart { get; init; }
    public string SelectedOverlayScreenDeviceName { get; init; } = "";
    public string OverlaySize { get; init; } = "Small";
    public bool EnableHapticFeedback { get; init; }
}

public static class AppPreferenceService
{
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    private static string PreferencesPath => Path.Combine(RecentFileService.SettingsDirectory, "preferences.json");

    public static AppPreferences Load()
    {
        try
        {
            return File.Exists(PreferencesPath)
                ? JsonSerializer.Deserialize<AppPreferences>(File.ReadAllText(PreferencesPath), _jsonOptions) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    public static void Save(AppPreferences preferences)
    {
        Directory.CreateDirectory(RecentFileService.SettingsDirectory);
        File.WriteAllText(PreferencesPath, JsonSerializer.Serialize(preferences, _jsonOptions));
    }
}
