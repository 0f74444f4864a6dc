/*
 * Connects the timer to a sharing service over SignalR and holds the session's codes and links.
 * The constructor fixes an ordered list of candidate base URLs. StartAsync and both remote-start
 * methods walk that list, validating activation over HTTP before opening a hub connection, and
 * move to the next URL when an attempt fails. StartAsync keeps one long-lived connection whose
 * incoming messages are forwarded to PresentationState, while remote-start calls use a short-lived
 * connection disposed after one invocation. Broadcasts send only while the long-lived connection
 * is connected, and StopAsync tears it down and clears the session fields so StartAsync can run
 * again.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Timerinator;
using Timerinator.Services.Sync;

namespace Timerinator.Services.Sync;

public sealed class SharingService : IAsyncDisposable
{
    public const string ServiceBaseUrlEnvironmentVariable = "TIMERINATOR_SHARE_SERVICE_URL";
    private const string ServiceBaseUrlMetadataKey = "TimerinatorShareServiceUrl";
    public const string DefaultServiceBaseUrl = "http://localhost:5173";
    public const string ProductionServiceBaseUrl = "https://timerinator.example";
    public const int DefaultPort = 5173;

    /// <summary>
    /// The long-lived session connection: set by StartCoreAsync and cleared by StopAsync, and
    /// StartAsync refuses to run while it is non-null.
    /// </summary>
    private HubConnection? _connection;
    /// <summary>
    /// Trimmed, non-blank, case-insensitively distinct base URLs in the order they are tried; the
    /// constructor guarantees at least one.
    /// </summary>
    private readonly IReadOnlyList<string> _serviceBaseUrls;

    /// <summary>
    /// Starts as the first candidate and is overwritten by every attempt, including remote-start
    /// calls, so after a failover it holds the URL last tried, whether or not that attempt
    /// succeeded.
    /// </summary>
    public string? ServiceBaseUrl { get; private set; }
    public string? ShareCode { get; private set; }
    public string? WebUrl { get; private set; }
    public string? ParticipantCode { get; private set; }
    public string? ParticipantWebUrl { get; private set; }
    public string? MainPresenterCode { get; private set; }
    public string? MainPresenterWebUrl { get; private set; }
    public IReadOnlyList<SharedSpeakerLink> SpeakerLinks { get; private set; } = [];
    public event EventHandler? SpeakerPresenceChanged;
    public SharedPresentationState PresentationState { get; } = new();
    public string? HubUrl { get; private set; }
    public string? LocalIpAddress => null;
    public int Port => DefaultPort;
    /// <summary>
    /// False while an automatic reconnect is in progress, even though _connection is still set.
    /// </summary>
    public bool IsRunning => _connection?.State == HubConnectionState.Connected;

    public SharingService()
        : this(ResolveServiceBaseUrlCandidates())
    {
    }

    public SharingService(string serviceBaseUrl)
        : this([serviceBaseUrl])
    {
    }

    private SharingService(IReadOnlyList<string> serviceBaseUrls)
    {
        var candidates = serviceBaseUrls
            .Select(value => value.TrimEnd('/'))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty or all-blank input falls back to the local default, so index 0 below is always
        // valid.
        if (candidates.Count == 0)
        {
            candidates.Add(DefaultServiceBaseUrl);
        }
        _serviceBaseUrls = candidates;
        ServiceBaseUrl = _serviceBaseUrls[0];
    }

    public async Task StartAsync(ActivationRequest activation, int port = DefaultPort)
    {
        if (_connection is not null)
        {
            throw new InvalidOperationException("Sharing is already active.");
        }

        Exception? lastException = null;
        // The last candidate's exception is rethrown unwrapped once its connection is torn down,
        // unlike the remote-start methods, which wrap theirs.
        for (var index = 0; index < _serviceBaseUrls.Count; index++)
        {
            var serviceBaseUrl = _serviceBaseUrls[index];
            try
            {
                await StartCoreAsync(serviceBaseUrl, activation).ConfigureAwait(false);
                return;
            }
            catch (Exception exception)
            {
                lastException = exception;
                if (index < _serviceBaseUrls.Count - 1)
                    ShareDiagnostics.WriteException($"Sharing start failed for {serviceBaseUrl}; trying {_serviceBaseUrls[index + 1]}", exception);
                // Resets _connection and the session fields before the next candidate or the
                // rethrow; if activation failed before a connection was built, StopAsync returns
                // at once.
                await StopAsync().ConfigureAwait(false);
                if (index == _serviceBaseUrls.Count - 1)
                    throw;
            }
        }

        if (lastException is not null)
        {
            throw lastException;
        }
    }

    private async Task StartCoreAsync(string serviceBaseUrl, ActivationRequest activation)
    {
        ServiceBaseUrl = serviceBaseUrl.TrimEnd('/');
        // A rejected activation throws here, before any connection or handler exists.
        await EnsureActivationAcceptedAsync(ServiceBaseUrl, activation).ConfigureAwait(false);
        HubUrl = BuildHubUrl(ServiceBaseUrl);
        ShareDiagnostics.Write($"Sharing start requested. ServiceBaseUrl={ServiceBaseUrl}; HubUrl={HubUrl}");
        // Automatic reconnect reuses this connection object after drops, so the handlers
        // registered below stay attached across reconnects.
        _connection = new HubConnectionBuilder()
            .WithUrl(HubUrl)
            .WithAutomaticReconnect()
            .Build();

        // Handlers are registered before the connection starts so that messages arriving right
        // after connecting are not missed; each one only passes its payload to PresentationState.
        _connection.On<ClientSignalMessage>("ReceiveClientSignal", msg =>
        {
            PresentationState.RaiseClientSignal(msg);
        });

        _connection.On<SlideNavigationMessage>("ReceiveSlideNavigation", msg =>
        {
            PresentationState.RaiseSlideNavigation(msg);
        });

        _connection.On<SlideSyncMessage>("ReceiveSlideSync", msg =>
        {
            PresentationState.RaiseSlideSync(msg);
        });

        _connection.On<BreakStartRequestMessage>("ReceiveBreakStartRequest", msg =>
        {
            PresentationState.RaiseBreakStartRequest(msg);
        });

        _connection.On("ReceiveSignalDismissed", () =>
        {
            PresentationState.RaiseSignalDismissed();
        });

        _connection.On<string, bool>("SpeakerPresenceChanged", (speakerId, isConnected) =>
        {
            // Rebuilds the list instead of mutating it: the link whose Id matches
            // case-insensitively is replaced by a copy with the new IsConnected, and the others
            // are kept. An unknown id changes nothing but still raises the event, and the handler
            // runs outside the WPF UI thread.
            SpeakerLinks = SpeakerLinks.Select(link => string.Equals(link.Id, speakerId, StringComparison.OrdinalIgnoreCase) ? link with { IsConnected = isConnected } : link).ToList();
            SpeakerPresenceChanged?.Invoke(this, EventArgs.Empty);
        });

        await _connection.StartAsync().ConfigureAwait(false);
        ShareDiagnostics.Write("Sharing hub connection started.");
        // Sends the current presentation JSON and the activation; the returned codes fill the
        // session properties below.
        var created = await _connection
            .InvokeAsync<ShareSessionCreated>("StartSession", PresentationState.PresentationJson, activation)
            .ConfigureAwait(false);
        ShareCode = created.Code;
        WebUrl = created.WebUrl ?? $"{ServiceBaseUrl}/connect?code={created.ParticipantCode}";
        ParticipantCode = created.ParticipantCode;
        ParticipantWebUrl = created.ParticipantWebUrl ?? WebUrl;
        MainPresenterCode = created.MainPresenterCode;
        MainPresenterWebUrl = created.MainPresenterWebUrl;
        SpeakerLinks = created.SpeakerLinks;
        ShareDiagnostics.Write($"Sharing session created. HostCode={ShareCode}; ParticipantCode={ParticipantCode}; ParticipantWebUrl={ParticipantWebUrl}; SpeakerCodes={string.Join(",", SpeakerLinks.Select(link => link.Code))}");
    }

    /// <summary>
    /// Works whether or not a session is running: it uses its own connection without automatic
    /// reconnect, and await using disposes it on every exit. Each failure is wrapped with a
    /// user-facing message; non-final failures are logged and the next URL is tried, and the final
    /// one is thrown.
    /// </summary>
    public async Task<ShareSessionCreated> PrepareRemoteStartAsync(string presentationJson, ActivationRequest activation, string? mainPresenterSpeakerId = null)
    {
        Exception? lastException = null;
        for (var index = 0; index < _serviceBaseUrls.Count; index++)
        {
            var serviceBaseUrl = _serviceBaseUrls[index];
            try
            {
                ServiceBaseUrl = serviceBaseUrl.TrimEnd('/');
                await EnsureActivationAcceptedAsync(ServiceBaseUrl, activation).ConfigureAwait(false);
                var hubUrl = BuildHubUrl(ServiceBaseUrl);
                await using var connection = new HubConnectionBuilder()
                    .WithUrl(hubUrl)
                    .Build();
                await connection.StartAsync().ConfigureAwait(false);
                return await connection
                    .InvokeAsync<ShareSessionCreated>("PrepareRemoteStartSession", presentationJson, activation, mainPresenterSpeakerId)
                    .ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                var wrapped = CreateSharingOperationException("Remote start could not be prepared.", exception);
                if (index < _serviceBaseUrls.Count - 1)
                {
                    lastException = wrapped;
                    ShareDiagnostics.WriteException($"Remote-start preparation failed for {serviceBaseUrl}; trying {_serviceBaseUrls[index + 1]}", exception);
                    continue;
                }
                throw wrapped;
            }
        }

        if (lastException is not null)
        {
            throw lastException;
        }
        throw new InvalidOperationException("Remote start could not be prepared.");
    }

    public async Task DisableRemoteStartAsync(string sessionCode, ActivationRequest activation)
    {
        Exception? lastException = null;
        for (var index = 0; index < _serviceBaseUrls.Count; index++)
        {
            var serviceBaseUrl = _serviceBaseUrls[index];
            try
            {
                ServiceBaseUrl = serviceBaseUrl.TrimEnd('/');
                await EnsureActivationAcceptedAsync(ServiceBaseUrl, activation).ConfigureAwait(false);
                var hubUrl = BuildHubUrl(ServiceBaseUrl);
                await using var connection = new HubConnectionBuilder()
                    .WithUrl(hubUrl)
                    .Build();
                await connection.StartAsync().ConfigureAwait(false);
                // The boolean result is not inspected; only an exception counts as failure.
                await connection.InvokeAsync<bool>("DisableRemoteStartSession", sessionCode, activation).ConfigureAwait(false);
                return;
            }
            catch (Exception exception)
            {
                var wrapped = CreateSharingOperationException("Remote start could not be disabled.", exception);
                if (index < _serviceBaseUrls.Count - 1)
                {
                    lastException = wrapped;
                    ShareDiagnostics.WriteException($"Remote-start disable failed for {serviceBaseUrl}; trying {_serviceBaseUrls[index + 1]}", exception);
                    continue;
                }
                throw wrapped;
            }
        }

        if (lastException is not null)
        {
            throw lastException;
        }
        throw new InvalidOperationException("Remote start could not be disabled.");
    }

    /// <summary>
    /// Creates a new HttpClient per call and posts the installation id and token; any 2xx status
    /// accepts. Otherwise the body's Message, if the body parses as ActivationResponse, becomes the
    /// exception text, else a generic one is used.
    /// </summary>
    private static async Task EnsureActivationAcceptedAsync(string serviceBaseUrl, ActivationRequest activation)
    {
        using var client = new HttpClient();
        var payload = new ActivationValidateRequest(activation.InstallationId, activation.ActivationToken);
        var response = await client.PostAsJsonAsync($"{serviceBaseUrl}/api/activation/validate", payload).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            ShareDiagnostics.Write($"Sharing start activation accepted by {serviceBaseUrl}.");
            return;
        }
        var result = await ReadActivationResponseAsync(response).ConfigureAwait(false);
        throw new InvalidOperationException(result?.Message ?? "Sharing activation could not be validated.");
    }

    private static async Task<ActivationResponse?> ReadActivationResponseAsync(HttpResponseMessage response)
    {
        // Returns null for an empty or non-JSON body, so a parse error never replaces the
        // activation failure raised by the caller.
        try { return await response.Content.ReadFromJsonAsync<ActivationResponse>().ConfigureAwait(false); }
        catch { return null; }
    }

    public async Task BroadcastStatusAsync(PresentationStatusMessage message)
    {
        // Never send queued status updates. After wifi/server hiccups, old updates arriving late can
        // push the controller backwards and cause repeated audience clicks.
        if (_connection?.State != HubConnectionState.Connected)
        {
            ShareDiagnostics.Write($"BroadcastStatus skipped. Connected={_connection?.State}; Slide={message.CurrentSlideIndexInPresentation}; ActiveControl={message.ActiveControlSpeakerId}");
            return;
        }

        try
        {
            // Send failures are logged and swallowed, so a broken link never throws into the
            // status path.
            await _connection.InvokeAsync("UpdateStatus", message).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            ShareDiagnostics.WriteException($"BroadcastStatus failed. Slide={message.CurrentSlideIndexInPresentation}; SlideId={message.CurrentSlideId}; Animation={message.CurrentAnimationStep}; ActiveControl={message.ActiveControlSpeakerId}", exception);
        }
    }

    public Task BroadcastPresentationAsync()
    {
        if (_connection?.State != HubConnectionState.Connected)
        {
            return Task.CompletedTask;
        }

        // Unlike the status broadcast, failures here reach the caller through the returned task.
        return _connection.InvokeAsync("UpdatePresentation", PresentationState.PresentationJson);
    }

    public Task BroadcastSignalDismissedAsync()
    {
        // Also requires the host code, which is set only after StartSession has returned.
        if (_connection?.State != HubConnectionState.Connected || string.IsNullOrWhiteSpace(ShareCode))
        {
            return Task.CompletedTask;
        }

        return _connection.InvokeAsync("DismissSignal", ShareCode);
    }

    public Task BroadcastHostSignalAsync(ClientSignalMessage signal)
    {
        if (_connection?.State != HubConnectionState.Connected)
        {
            return Task.CompletedTask;
        }

        return _connection.InvokeAsync("SendHostSignal", signal);
    }

    /// <summary>
    /// Returns at once when nothing is running, so repeated calls and DisposeAsync after StopAsync
    /// do nothing.
    /// </summary>
    public async Task StopAsync()
    {
        if (_connection is null)
        {
            return;
        }

        try
        {
            await _connection.StopAsync().ConfigureAwait(false);
        }
        catch
        {
            // Ignore SignalR shutdown errors during application close.
        }

        // Stop and dispose errors are ignored separately, so the fields below are always reset.
        try
        {
            await _connection.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            // Ignore
        }

        // PresentationState is left untouched, so the presentation survives a stop and restart.
        _connection = null;
        ShareCode = null;
        WebUrl = null;
        ParticipantCode = null;
        ParticipantWebUrl = null;
        MainPresenterCode = null;
        MainPresenterWebUrl = null;
        SpeakerLinks = [];
        HubUrl = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
    }

    internal static string ResolveServiceBaseUrl() =>
        ResolveServiceBaseUrlCandidates()[0];

    /// <summary>
    /// The environment variable wins, then the assembly metadata attribute; each yields a single
    /// candidate with no failover. Only when both are blank are the local and production defaults
    /// tried, in that order.
    /// </summary>
    internal static IReadOnlyList<string> ResolveServiceBaseUrlCandidates()
    {
        var url = Environment.GetEnvironmentVariable(ServiceBaseUrlEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(url))
        {
            ShareDiagnostics.Write($"Share service URL resolved from environment: {url}");
            return [url];
        }

        var metadataUrl = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == ServiceBaseUrlMetadataKey)
            ?.Value;
        if (!string.IsNullOrWhiteSpace(metadataUrl))
        {
            ShareDiagnostics.Write($"Share service URL resolved from assembly metadata: {metadataUrl}");
            return [metadataUrl];
        }

        ShareDiagnostics.Write($"Share service URL resolved from release fallback defaults: {DefaultServiceBaseUrl}, {ProductionServiceBaseUrl}");
        return [DefaultServiceBaseUrl, ProductionServiceBaseUrl];
    }

    internal static string BuildHubUrl(string serviceBaseUrl) =>
        $"{serviceBaseUrl.TrimEnd('/')}/presentationHub";

    /// <summary>
    /// Strips SignalR's wrapping from a hub error to leave the server's own text. Example:
    /// "...HubException: Code expired" gives "Code expired", and "An unexpected error occurred
    /// invoking 'X' on the server. Denied" gives "Denied". Without a marker, or with nothing after
    /// it, the trimmed message is returned; null or blank input gives an empty string.
    /// </summary>
    internal static string GetUserFacingHubErrorMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "";
        }

        const string mergedMarker = "HubException: ";
        var markerIndex = message.IndexOf(mergedMarker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex >= 0)
        {
            return message[(markerIndex + mergedMarker.Length)..].Trim();
        }

        const string serverPrefix = "An unexpected error occurred invoking ";
        const string invocationMarker = " on the server. ";
        if (message.StartsWith(serverPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var invocationMarkerIndex = message.IndexOf(invocationMarker, StringComparison.OrdinalIgnoreCase);
            // This value has no meaning when the marker is absent, so the index check comes first
            // in the condition below.
            var errorStart = invocationMarkerIndex + invocationMarker.Length;
            if (invocationMarkerIndex >= 0 && errorStart < message.Length)
            {
                return message[errorStart..].Trim();
            }
        }

        return message.Trim();
    }

    /// <summary>
    /// A blank extracted message falls back to the operation-specific text, and the original
    /// exception is kept as the inner exception.
    /// </summary>
    private static Exception CreateSharingOperationException(string fallbackMessage, Exception exception)
    {
        var message = GetUserFacingHubErrorMessage(exception.Message);
        if (string.IsNullOrWhiteSpace(message))
        {
            message = fallbackMessage;
        }

        return new InvalidOperationException(message, exception);
    }
}
