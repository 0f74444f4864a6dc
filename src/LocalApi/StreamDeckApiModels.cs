/*
 * Plain data records that the local web API serializes to JSON for the button panel: speaker
 * details, command outcomes and a health reply.
 */
namespace Timerinator.LocalApi;

public sealed record StreamDeckSpeakerDto
{
    public required string DisplayName { get; init; }

    public required string Initials { get; init; }

    public required string ColorHex { get; init; }

    public required string AvatarDataUrl { get; init; }

    public required string StatusText { get; init; }

    public required int SlideCount { get; init; }

    public required int CompletedSlideCount { get; init; }
}

public sealed record CommandResultDto
{
    public required bool Success { get; init; }

    public required string Message { get; init; }

    /// <summary>
    /// Optional, so failure replies can carry only a success flag and message without a status
    /// snapshot.
    /// </summary>
    public TimerinatorStatusDto? Status { get; init; }
}

public sealed record StreamDeckHealthDto
{
    public required bool Ok { get; init; }

    public required string App { get; init; }

    public required string Version { get; init; }
}
