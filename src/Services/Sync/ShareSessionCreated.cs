/*
 * Immutable records describe a created share session and its per-speaker links.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Threading;
using Microsoft.AspNetCore.SignalR.Client;

namespace Timerinator.Services.Sync;

/// <summary>
/// Omitting the main presenter leaves its code empty and its URL null.
/// </summary>
public sealed record ShareSessionCreated(
    string Code,
    string WebUrl,
    string ParticipantCode,
    string ParticipantWebUrl,
    IReadOnlyList<SharedSpeakerLink> SpeakerLinks,
    string MainPresenterCode = "",
    string? MainPresenterWebUrl = null);

public sealed record SharedSpeakerLink(
    string Id,
    string Name,
    string Initials,
    string ColorHex,
    string AvatarDataUrl,
    string Code,
    string WebUrl,
    bool IsConnected)
{
    /// <summary>
    /// Whitespace-only names fall back to Initials.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Initials : Name;
    /// <summary>
    /// Yields empty text when WebUrl is null at runtime.
    /// </summary>
    public string Url => WebUrl ?? "";
}
