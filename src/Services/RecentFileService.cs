/*
 * Keeps up to five recently opened documents in recent.txt, one "kind|path" line each, newest
 * first. Every change reads the current list through GetRecentEntries, edits it in memory and
 * rewrites the whole file, so line order is the displayed order. Entries are keyed by kind and
 * full path, ignoring case, so one path can appear once as a timer file and once as a slide deck.
 * A test-only override swaps the settings directory and restores the previous one on dispose.
 */
namespace Timerinator.Services;

using System.IO;
using Timerinator.Models;

public static class RecentFileService
{
    private static readonly string _settingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Timerinator");

    /// <summary>
    /// The cap is applied both when reading and when writing.
    /// </summary>
    private const int MaxRecentFiles = 5;
    private static string? _settingsDirectoryOverride;

    /// <summary>
    /// AppPreferenceService keeps preferences.json here too, so the test override covers both.
    /// </summary>
    internal static string SettingsDirectory => _settingsDirectoryOverride ?? _settingsDirectory;
    private static string RecentFilePath => Path.Combine(SettingsDirectory, "recent.txt");

    /// <summary>
    /// Overrides nest: each scope restores the directory that was active when it was created, so
    /// scopes must be disposed in reverse order. The field is static, so an active override applies
    /// to the whole process.
    /// </summary>
    internal static IDisposable UseSettingsDirectoryForTests(string settingsDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(settingsDirectory);
        var previous = _settingsDirectoryOverride;
        _settingsDirectoryOverride = settingsDirectory;
        return new SettingsDirectoryOverrideScope(previous);
    }

    /// <summary>
    /// Goes through AddRecentFile, so a path without a .timer extension is silently ignored.
    /// </summary>
    public static void SaveLastFilePath(string filePath) => AddRecentFile(filePath);
    public static void SaveLastPowerPointPath(string filePath)
        => AddRecentEntry(new RecentFileEntry(DocumentSourceKind.PowerPointFile, filePath));

    /// <summary>
    /// Returns the newest entry's path, or null when the list is empty or unreadable.
    /// </summary>
    public static string? TryGetLastFilePath()
        => GetRecentEntries().FirstOrDefault()?.Path;

    public static IReadOnlyList<string> GetRecentFiles()
        => GetRecentEntries().Select(entry => entry.Path).ToList();

    public static IReadOnlyList<RecentFileEntry> GetRecentEntries()
    {
        if (!File.Exists(RecentFilePath))
            return [];

        try
        {
            // Parses each line, drops unreadable ones, keeps the first line per kind-and-path key,
            // then caps at five. Example: "timer|C:\a.timer", "timer|C:\A.TIMER" and
            // "powerpoint|C:\a.pptx" give two entries, because the first two keys differ only in
            // case.
            return File.ReadAllLines(RecentFilePath)
                .Select(TryParseEntry)
                .Where(entry => entry != null)
                .Select(entry => entry!)
                .GroupBy(entry => GetEntryKey(entry), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(MaxRecentFiles)
                .ToList();
        }
        catch
        {
            // Any read failure, such as a locked file, reads as an empty list.
            return [];
        }
    }

    public static void AddRecentFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;
        if (!string.Equals(Path.GetExtension(filePath), ".timer", StringComparison.OrdinalIgnoreCase))
            return;

        AddRecentEntry(new RecentFileEntry(DocumentSourceKind.TimerFile, filePath));
    }

    public static void AddRecentEntry(RecentFileEntry entry)
    {
        // Entries with kind None are rejected, because FormatEntry would write them as timer.
        if (string.IsNullOrWhiteSpace(entry.Path) || entry.Kind == DocumentSourceKind.None)
            return;

        string normalizedPath;
        // A relative path becomes absolute against the current directory; if GetFullPath rejects
        // the path, the trimmed raw text is kept.
        try { normalizedPath = Path.GetFullPath(entry.Path); } catch { normalizedPath = entry.Path.Trim(); }
        var normalized = entry with { Path = normalizedPath };
        var normalizedKey = GetEntryKey(normalized);
        // The new entry goes first and any older entry with the same key is dropped, so reopening
        // a file moves it to the top instead of duplicating it.
        var entries = new List<RecentFileEntry> { normalized };
        entries.AddRange(GetRecentEntries()
            .Where(existing => !string.Equals(GetEntryKey(existing), normalizedKey, StringComparison.OrdinalIgnoreCase)));

        Directory.CreateDirectory(SettingsDirectory);
        // With five entries already stored, adding a sixth path keeps the new one plus the four
        // newest older ones.
        File.WriteAllLines(RecentFilePath, entries.Take(MaxRecentFiles).Select(FormatEntry));
    }

    public static void RemoveRecentFile(string filePath)
        => RemoveRecentEntry(filePath, kind: null);

    public static void RemoveRecentEntry(RecentFileEntry entry)
        => RemoveRecentEntry(entry.Path, entry.Kind);

    public static void RemoveRecentEntry(string filePath, DocumentSourceKind? kind)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        string normalizedPath;
        try { normalizedPath = Path.GetFullPath(filePath); } catch { normalizedPath = filePath.Trim(); }

        // With kind null every entry for the path is removed; with a kind, entries of other kinds
        // for the same path are kept. Paths are compared ignoring case.
        var entries = GetRecentEntries()
            .Where(entry => !string.Equals(entry.Path, normalizedPath, StringComparison.OrdinalIgnoreCase)
                         || (kind.HasValue && entry.Kind != kind.Value))
            .Take(MaxRecentFiles)
            .ToList();

        Directory.CreateDirectory(SettingsDirectory);
        // The file is rewritten even when no entry matched.
        File.WriteAllLines(RecentFilePath, entries.Select(FormatEntry));
    }

    private static RecentFileEntry? TryParseEntry(string line)
    {
        var trimmed = line.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return null;

        // Splits at the first '|' only, so a path that contains '|' stays whole.
        var parts = trimmed.Split('|', 2);
        if (parts.Length == 2)
        {
            // Prefixes match case-sensitively; an unknown prefix falls through to the extension
            // checks below, applied to the whole line.
            var kind = parts[0] switch
            {
                "timer" => DocumentSourceKind.TimerFile,
                "powerpoint" => DocumentSourceKind.PowerPointFile,
                _ => DocumentSourceKind.None
            };
            if (kind != DocumentSourceKind.None && !string.IsNullOrWhiteSpace(parts[1]))
                return new RecentFileEntry(kind, parts[1].Trim());
        }

        // A line without a known prefix, such as a bare path from an older list, is classified by
        // its extension; anything else is dropped.
        if (string.Equals(Path.GetExtension(trimmed), ".timer", StringComparison.OrdinalIgnoreCase))
            return new RecentFileEntry(DocumentSourceKind.TimerFile, trimmed);
        if (PowerPointTimerStorageService.IsSupportedPowerPointFile(trimmed))
            return new RecentFileEntry(DocumentSourceKind.PowerPointFile, trimmed);

        return null;
    }

    /// <summary>
    /// Every kind other than PowerPointFile is written with the timer prefix.
    /// </summary>
    private static string FormatEntry(RecentFileEntry entry)
        => $"{(entry.Kind == DocumentSourceKind.PowerPointFile ? "powerpoint" : "timer")}|{entry.Path}";

    /// <summary>
    /// Uses the enum name rather than the file prefix; the key is only compared in memory and is
    /// never written.
    /// </summary>
    private static string GetEntryKey(RecentFileEntry entry) => $"{entry.Kind}|{entry.Path}";

    private sealed class SettingsDirectoryOverrideScope : IDisposable
    {
        private string? _previous;

        public SettingsDirectoryOverrideScope(string? previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            RecentFileService._settingsDirectoryOverride = _previous;
        }
    }
}
