/*
 * Pairs a recent path with its document kind; every kind other than PowerPointFile is displayed as
 * "Timer".
 */
using Timerinator.Models;

namespace Timerinator.Services;

public sealed record RecentFileEntry(DocumentSourceKind Kind, string Path)
{
    public string DisplayKind => Kind == DocumentSourceKind.PowerPointFile ? "PowerPoint" : "Timer";
}
