/*
 * Turns a sync message into a slide target and checks that a remote deck name fits the file that
 * is open.
 */
using System;
using System.IO;

namespace Timerinator.Services;

internal enum SlideSyncTargetKind
{
    None,
    SlideId,
    SlideIndex
}

internal readonly record struct SlideSyncTarget(SlideSyncTargetKind Kind, int Value)
{
    public static SlideSyncTarget None { get; } = new(SlideSyncTargetKind.None, 0);
}

internal static class SlideSyncTargetResolver
{
    /// <summary>
    /// A positive SlideId wins over SlideIndex, and when neither is positive the target is None.
    /// </summary>
    public static SlideSyncTarget Resolve(Sync.SlideSyncMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        if (message.SlideId > 0)
            return new SlideSyncTarget(SlideSyncTargetKind.SlideId, message.SlideId);

        if (message.SlideIndex > 0)
            return new SlideSyncTarget(SlideSyncTargetKind.SlideIndex, message.SlideIndex);

        return SlideSyncTarget.None;
    }

    public static bool MatchesDeck(string? localPath, string? remoteFileName)
    {
        // A blank remote name matches any deck, while a blank local path matches none. Otherwise
        // only file names are compared, ignoring case.
        if (string.IsNullOrWhiteSpace(remoteFileName))
            return true;

        if (string.IsNullOrWhiteSpace(localPath))
            return false;

        return string.Equals(Path.GetFileName(localPath), remoteFileName, StringComparison.OrdinalIgnoreCase);
    }
}
