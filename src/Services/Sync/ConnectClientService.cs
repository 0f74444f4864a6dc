/*
 * The joining side of a shared session. A participant or speaker enters a code, or a link of the
 * form {base}/connect?code={code} (or {base}/{code}); a link names its own share service, a bare
 * code goes to the one SharingService resolves. GetSessionAccessAsync asks the service what a
 * code gives access to; ConnectAsync joins the session over the hub and raises the host's status,
 * presentation, signals and dismissals as events, and Disconnected when the session ends or the
 * connection is lost for good (also when joining fails, after which ConnectAsync throws).
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Web;
using Microsoft.AspNetCore.SignalR.Client;

namespace Timerinator.Services.Sync;

/// <summary>
/// What a code gives access to: a speaker's own code makes a trusted speaker, with that speaker's
/// link; a participant code does not.
/// </summary>
public sealed record ShareSessionAccess(string SessionCode, bool IsTrustedSpeaker, SharedSpeakerLink? Speaker);

public sealed class ConnectClientService : IAsyncDisposable
{
    private HubConnection? _connection;
    private string? _sessionCode;

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;
    public bool IsTrustedSpeaker { get; private set; }
    public string? TrustedSpeakerName { get; private set; }

    public event EventHandler<PresentationStatusMessage>? StatusReceived;
    public event EventHandler<string>? PresentationReceived;
    public event EventHandler? Disconnected;
    public event EventHandler? SignalDismissed;
    public event EventHandler<ClientSignalMessage>? ClientSignalReceived;

    /// <summary>
    /// A refusal (such as an unknown code) throws with the share service's message.
    /// </summary>
    public static async Task<ShareSessionAccess?> GetSessionAccessAsync(string linkOrCode)
    {
        var (serviceBaseUrl, code) = ParseLinkOrCode(linkOrCode);
        using var client = new HttpClient();
        var response = await client.GetAsync($"{serviceBaseUrl}/api/sessions/{Uri.EscapeDataString(code)}/access").ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            ActivationResponse? refusal = null;
            try { refusal = await response.Content.ReadFromJsonAsync<ActivationResponse>().ConfigureAwait(false); }
            catch { }
            throw new InvalidOperationException(refusal?.Message ?? $"The session {code} could not be found.");
        }

        return await response.Content.ReadFromJsonAsync<ShareSessionAccess>().ConfigureAwait(false);
    }

    public async Task ConnectAsync(string linkOrCode)
    {
        if (_connection is not null)
        {
            throw new InvalidOperationException("Already connected to a session.");
        }

        var (serviceBaseUrl, code) = ParseLinkOrCode(linkOrCode);
        var connection = new HubConnectionBuilder()
            .WithUrl(SharingService.BuildHubUrl(serviceBaseUrl))
            .WithAutomaticReconnect()
            .Build();
        connection.On<PresentationStatusMessage>("ReceiveStatus", msg => StatusReceived?.Invoke(this, msg));
        connection.On<string>("ReceivePresentation", json => PresentationReceived?.Invoke(this, json));
        connection.On<ClientSignalMessage>("ReceiveClientSignal", msg => ClientSignalReceived?.Invoke(this, msg));
        connection.On("ReceiveSignalDismissed", () => SignalDismissed?.Invoke(this, EventArgs.Empty));
        connection.On("SessionEnded", () => _ = Task.Run(() => DropAsync(connection)));
        // Raised once automatic reconnect has given up, or when the service closes the connection.
        connection.Closed += _ => DropAsync(connection);
        _connection = connection;

        try
        {
            await connection.StartAsync().ConfigureAwait(false);
            var access = await connection.InvokeAsync<ShareSessionAccess>("JoinSession", code).ConfigureAwait(false);
            _sessionCode = access.SessionCode;
            IsTrustedSpeaker = access.IsTrustedSpeaker;
            TrustedSpeakerName = access.IsTrustedSpeaker ? access.Speaker?.DisplayName : null;
            ShareDiagnostics.Write($"Joined session {_sessionCode}. IsTrustedSpeaker={IsTrustedSpeaker}");
        }
        catch (Exception exception)
        {
            ShareDiagnostics.WriteException($"Joining {code} failed", exception);
            await DropAsync(connection).ConfigureAwait(false);
            var message = SharingService.GetUserFacingHubErrorMessage(exception.Message);
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? "The session could not be joined." : message, exception);
        }
    }

    public Task SendSlideNavigationAsync(int direction)
    {
        if (!IsConnected)
        {
            return Task.CompletedTask;
        }

        return _connection!.InvokeAsync("SendSlideNavigation", new SlideNavigationMessage
        {
            Direction = direction,
            SpeakerName = TrustedSpeakerName ?? ""
        });
    }

    public Task SendSignalAsync(ClientSignalMessage signal) =>
        IsConnected ? _connection!.InvokeAsync("SendClientSignal", signal) : Task.CompletedTask;

    public Task DismissSignalAsync() =>
        IsConnected && !string.IsNullOrWhiteSpace(_sessionCode)
            ? _connection!.InvokeAsync("DismissSignal", _sessionCode)
            : Task.CompletedTask;

    /// <summary>
    /// Leaving by choice: raises no Disconnected, and errors while stopping are ignored.
    /// </summary>
    public async Task DisconnectAsync()
    {
        var connection = Interlocked.Exchange(ref _connection, null);
        await CloseAsync(connection).ConfigureAwait(false);
    }

    public void DisconnectFireAndForget() => _ = DisconnectAsync();

    public async ValueTask DisposeAsync() => await DisconnectAsync().ConfigureAwait(false);

    /// <summary>
    /// Ends the session from this side when the service ends it or the connection is lost; only the
    /// current connection raises Disconnected, once.
    /// </summary>
    private async Task DropAsync(HubConnection connection)
    {
        if (!ReferenceEquals(Interlocked.CompareExchange(ref _connection, null, connection), connection))
        {
            return;
        }

        await CloseAsync(connection).ConfigureAwait(false);
        Disconnected?.Invoke(this, EventArgs.Empty);
    }

    private async Task CloseAsync(HubConnection? connection)
    {
        _sessionCode = null;
        IsTrustedSpeaker = false;
        TrustedSpeakerName = null;
        if (connection is null)
        {
            return;
        }

        try { await connection.DisposeAsync().ConfigureAwait(false); }
        catch { }
    }

    /// <summary>
    /// A link gives its service base (the link without its last path segment) and the code from
    /// its code query value, else its last path segment; anything else is a bare code.
    /// </summary>
    private static (string ServiceBaseUrl, string Code) ParseLinkOrCode(string linkOrCode)
    {
        var text = linkOrCode.Trim();
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            var path = uri.AbsolutePath.TrimEnd('/');
            var lastSlash = path.LastIndexOf('/');
            var code = HttpUtility.ParseQueryString(uri.Query)["code"] ?? Uri.UnescapeDataString(path[(lastSlash + 1)..]);
            return ($"{uri.GetLeftPart(UriPartial.Authority)}{path[..Math.Max(lastSlash, 0)]}", code.Trim());
        }

        return (SharingService.ResolveServiceBaseUrl().TrimEnd('/'), text);
    }
}
