using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Timerinator.Services;

/// <summary>
/// Stores up to five recently opened documents per user in recent.txt, newest first, one
/// "kind|path" line each; unreadable or unrecognised lines are dropped on read.
/// </summary>
public static class RecentFileService
{
    private const int MaxRecentFiles = 5;
    private static readonly string _settingsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Timerinator");
    private static readonly string _recentFilePath = Path.Combine(_settingsDirectory, "recent.txt");

    public static void SaveLastFilePath(string filePath) => AddRecentFile(filePath);

    public static void SaveLastPowerPointPath(string filePath)
        => AddRecentEntry(new RecentFileEntry(DocumentSourceKind.PowerPointFile, filePath));

    public static string? TryGetLastFilePath() => GetRecentEntries().FirstOrDefault()?.Path;

    public static IReadOnlyList<string> GetRecentFiles() => GetRecentEntries().Select(entry => entry.Path).ToList();

    public static IReadOnlyList<RecentFileEntry> GetRecentEntries()
    {
        if (!File.Exists(_recentFilePath)) return Array.Empty<RecentFileEntry>();
        try
        {
            // Duplicates keep only their first (newest) line, so a file with repeated entries
            // still yields distinct results; any read failure gives an empty list instead of
            // throwing.
            return File.ReadAllLines(_recentFilePath)
                .Select(TryParseEntry)
                .Where(entry => entry is not null)
                .Select(entry => entry!)
                .GroupBy(entry => GetEntryKey(entry), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .Take(MaxRecentFiles)
                .ToList();
        }
        catch { return Array.Empty<RecentFileEntry>(); }
    }

    public static void AddRecentFile(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;
        // Only .timer paths are accepted here; slide decks must go through SaveLastPowerPointPath.
        if (!string.Equals(Path.GetExtension(filePath), ".timer", StringComparison.OrdinalIgnoreCase)) return;
        AddRecentEntry(new RecentFileEntry(DocumentSourceKind.TimerFile, filePath));
    }

    public static void AddRecentEntry(RecentFileEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Path) || entry.Kind == DocumentSourceKind.None) return;

        string normalizedPath;
        // Full paths make "a.timer" and "C:\dir\a.timer" match; if the path can't be resolved, the
        // trimmed text is stored as is.
        try { normalizedPath = Path.GetFullPath(entry.Path); }
        catch { normalizedPath = entry.Path.Trim(); }

        var normalizedEntry = entry with { Path = normalizedPath };
        var normalizedKey = GetEntryKey(normalizedEntry);
        var existing = GetRecentEntries()
            .Where(existing => !string.Equals(GetEntryKey(existing), normalizedKey, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // The new entry goes first and any older copy with the same key was filtered out, so
        // re-adding moves it to the top rather than duplicating it.
        var recent = new List<RecentFileEntry> { normalizedEntry };
        recent.AddRange(existing);

        Directory.CreateDirectory(_settingsDirectory);
        File.WriteAllLines(_recentFilePath, recent.Take(MaxRecentFiles).Select(FormatEntry));
    }

    public static void RemoveRecentFile(string filePath) => RemoveRecentEntry(filePath, null);

    public static void RemoveRecentEntry(RecentFileEntry entry) => RemoveRecentEntry(entry.Path, entry.Kind);

    public static void RemoveRecentEntry(string filePath, DocumentSourceKind? kind)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;

        string normalizedPath;
        try { normalizedPath = Path.GetFullPath(filePath); }
        catch { normalizedPath = filePath.Trim(); }

        // A null kind removes every entry with that path whatever its kind; a given kind removes
        // only the matching one.
        var entries = GetRecentEntries()
            .Where(entry =>
                !string.Equals(entry.Path, normalizedPath, StringComparison.OrdinalIgnoreCase) ||
                (kind.HasValue && entry.Kind != kind.Value))
            .Take(MaxRecentFiles)
            .ToList();

        Directory.CreateDirectory(_settingsDirectory);
        File.WriteAllLines(_recentFilePath, entries.Select(FormatEntry));
    }

    private static RecentFileEntry? TryParseEntry(string line)
    {
        var trimmed = line.Trim();
        if (string.IsNullOrWhiteSpace(trimmed)) return null;

        var separatorIndex = trimmed.IndexOf('|');
        // A separator at index 0 or an unknown kind falls through to the bare-path checks below,
        // which is how lines without a kind prefix are still read.
        if (separatorIndex > 0)
        {
            var kindText = trimmed[..separatorIndex];
            var path = trimmed[(separatorIndex + 1)..].Trim();
            var kind = kindText switch
            {
                "timer" => DocumentSourceKind.TimerFile,
                "powerpoint" => DocumentSourceKind.PowerPointFile,
                _ => DocumentSourceKind.None,
            };
            if (kind != DocumentSourceKind.None && !string.IsNullOrWhiteSpace(path))
                return new RecentFileEntry(kind, path);
        }

        if (string.Equals(Path.GetExtension(trimmed), ".timer", StringComparison.OrdinalIgnoreCase))
            return new RecentFileEntry(DocumentSourceKind.TimerFile, trimmed);
        if (PowerPointTimerStorageService.IsSupportedPowerPointFile(trimmed))
            return new RecentFileEntry(DocumentSourceKind.PowerPointFile, trimmed);

        return null;
    }

    private static string FormatEntry(RecentFileEntry entry)
    {
        // Any kind other than PowerPointFile is written as "timer".
        var kind = entry.Kind == DocumentSourceKind.PowerPointFile ? "powerpoint" : "timer";
        return kind + "|" + entry.Path;
    }

    private static string GetEntryKey(RecentFileEntry entry) => entry.Kind + "|" + entry.Path;
}
