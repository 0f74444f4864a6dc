/*
 * Keeps the speakers met in earlier timers in speakers.json under the user's application data
 * folder, so the section editor can offer them again and a notes scan can resolve a speaker that a
 * timer no longer holds. Save merges by id, newest first; a missing or unreadable file loads empty.
 */
namespace Timerinator.Services;

using System.IO;
using System.Text.Json;
using Timerinator.Models;

public static class SpeakerCacheService
{
    private static readonly string _settingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Timerinator");
    private static readonly string _cachePath = Path.Combine(_settingsDirectory, "speakers.json");

    public static IReadOnlyList<Speaker> Load()
    {
        try
        {
            return File.Exists(_cachePath)
                ? JsonSerializer.Deserialize<List<Speaker>>(File.ReadAllText(_cachePath)) ?? []
                : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// The given speakers replace cached ones with the same id; speakers without a name are not kept.
    /// </summary>
    public static void Save(IEnumerable<Speaker> speakers)
    {
        var named = speakers.Where(sp => !string.IsNullOrWhiteSpace(sp.Name)).Select(sp => sp.Clone()).ToList();
        var merged = named
            .Concat(Load().Where(cached => named.All(sp => sp.Id != cached.Id)))
            .ToList();
        Directory.CreateDirectory(_settingsDirectory);
        File.WriteAllText(_cachePath, JsonSerializer.Serialize(merged));
    }
}
