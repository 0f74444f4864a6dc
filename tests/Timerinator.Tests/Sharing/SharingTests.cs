/*
 * Sharing against the share service stand-in: hosting and remote start refused by the activation
 * check, the app's activation path, joining a session by code or link, where the share service
 * URL comes from, and feedback sent to the service.
 */
using System.Text.Json;
using ShareService;
using Timerinator.Services;
using Timerinator.Services.Sync;

namespace Timerinator.Tests.Sharing;

[Collection(ShareServiceCollection.Name)]
public sealed class SharingTests : IDisposable
{
    // Nothing listens here: a call that reaches it fails instead of finding the stand-in.
    private const string ClosedLocalUrl = "http://127.0.0.1:9";

    private readonly ShareServiceFixture _service;
    /// <summary>
    /// Each test instance gets its own folder, which serves as a fresh activation store.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("timerinator-sharing-").FullName;

    public SharingTests(ShareServiceFixture service)
    {
        _service = service;
        Environment.SetEnvironmentVariable(SharingService.ServiceBaseUrlEnvironmentVariable, service.BaseUrl);
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task StartSharingIsRefusedWithTheServersActivationMessage()
    {
        var activation = new ActivationService(_folder);
        await using var sharing = new SharingService();
        sharing.PresentationState.PresentationJson = "{\"Title\":\"Talk\",\"Speakers\":[]}";

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => sharing.StartAsync(activation.GetActivationRequest()));

        Assert.Equal(ShareServiceApp.NotActivatedMessage, error.Message);
        Assert.False(sharing.IsRunning);
        Assert.Null(sharing.ShareCode);
    }

    [Fact]
    public async Task RedeemingACodeGetsTheRefusalAndKeepsTheInstallationWithoutAToken()
    {
        var activation = new ActivationService(_folder);
        // The installation id is read first, then the token is cleared so the redeem is tried
        // without one.
        var installationId = activation.GetActivationRequest().InstallationId;
        activation.ClearActivationToken();

        var result = await activation.RedeemAsync("ABCD-1234");

        Assert.False(result.IsActivated);
        Assert.Equal(ShareServiceApp.RedeemRefusedMessage, result.Message);
        // A second service on the same folder reads what was stored: the same installation id, and
        // still no token after the refused redeem.
        var stored = new ActivationService(_folder).GetActivationRequest();
        Assert.Equal(installationId, stored.InstallationId);
        Assert.Null(stored.ActivationToken);
        // With no stored token, validation also reports not activated.
        Assert.False((await activation.ValidateStoredActivationAsync()).IsActivated);
    }

    [Fact]
    public async Task RemoteStartPrepareAndDisableAreRefusedWithTheUserFacingText()
    {
        var request = new ActivationService(_folder).GetActivationRequest();
        var sharing = new SharingService();

        var prepare = await Assert.ThrowsAsync<InvalidOperationException>(() => sharing.PrepareRemoteStartAsync("{}", request, "speaker-1"));
        var disable = await Assert.ThrowsAsync<InvalidOperationException>(() => sharing.DisableRemoteStartAsync("ABC123", request));

        Assert.Equal(ShareServiceApp.NotActivatedMessage, prepare.Message);
        Assert.Equal(ShareServiceApp.NotActivatedMessage, disable.Message);
    }

    /// <summary>
    /// Worked cases: the "An unexpected error occurred invoking ... on the server." prefix and a
    /// "HubException: " marker are dropped, leaving the server's own text. When nothing follows the
    /// prefix, the prefix sentence is kept without its trailing space. Other text is only trimmed,
    /// and null gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("An unexpected error occurred invoking 'StartSession' on the server. HubException: Code expired", "Code expired")]
    [InlineData("An unexpected error occurred invoking 'StartSession' on the server. Denied", "Denied")]
    [InlineData("An unexpected error occurred invoking 'StartSession' on the server. ", "An unexpected error occurred invoking 'StartSession' on the server.")]
    [InlineData("  Connection refused  ", "Connection refused")]
    [InlineData(null, "")]
    public void HubErrorsAreStrippedToTheServersOwnText(string? message, string expected) =>
        Assert.Equal(expected, SharingService.GetUserFacingHubErrorMessage(message));

    [Fact]
    public async Task JoiningByCodeFindsNoSession()
    {
        var lookup = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectClientService.GetSessionAccessAsync("ABC123"));
        await using var client = new ConnectClientService();
        var disconnected = false;
        client.Disconnected += (_, _) => disconnected = true;

        // The padded code is trimmed: the message names ABC123 without spaces.
        var join = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync(" ABC123 "));

        Assert.Equal(ShareServiceApp.NoSessionMessage("ABC123"), lookup.Message);
        Assert.Equal(ShareServiceApp.NoSessionMessage("ABC123"), join.Message);
        Assert.False(client.IsConnected);
        // Disconnected fires even though the connection never succeeded, and the client reports
        // that it is not connected.
        Assert.True(disconnected);
    }

    [Fact]
    public async Task JoiningByLinkAsksTheLinksServiceForItsCode()
    {
        Environment.SetEnvironmentVariable(SharingService.ServiceBaseUrlEnvironmentVariable, ClosedLocalUrl);
        var link = $"{_service.BaseUrl}/connect?code=XYZ789";

        var lookup = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectClientService.GetSessionAccessAsync(link));
        // The ?code= query form and the code as the last path segment both yield XYZ789.
        var pathLookup = await Assert.ThrowsAsync<InvalidOperationException>(() => ConnectClientService.GetSessionAccessAsync($"{_service.BaseUrl}/XYZ789"));
        await using var client = new ConnectClientService();
        var join = await Assert.ThrowsAsync<InvalidOperationException>(() => client.ConnectAsync(link));

        Assert.Equal(ShareServiceApp.NoSessionMessage("XYZ789"), lookup.Message);
        Assert.Equal(ShareServiceApp.NoSessionMessage("XYZ789"), pathLookup.Message);
        Assert.Equal(ShareServiceApp.NoSessionMessage("XYZ789"), join.Message);
    }

    [Fact]
    public void ServiceUrlComesFromTheEnvironmentVariableThenTheDefaults()
    {
        Environment.SetEnvironmentVariable(SharingService.ServiceBaseUrlEnvironmentVariable, "http://127.0.0.1:6000/");
        // The variable's value is the only candidate and is kept verbatim with its trailing slash,
        // while ServiceBaseUrl drops the slash.
        Assert.Equal(["http://127.0.0.1:6000/"], SharingService.ResolveServiceBaseUrlCandidates());
        Assert.Equal("http://127.0.0.1:6000", new SharingService().ServiceBaseUrl);

        // A whitespace-only value counts as unset: the built-in default comes first, then the
        // production URL.
        Environment.SetEnvironmentVariable(SharingService.ServiceBaseUrlEnvironmentVariable, " ");
        Assert.Equal(
            [SharingService.DefaultServiceBaseUrl, SharingService.ProductionServiceBaseUrl],
            SharingService.ResolveServiceBaseUrlCandidates());
    }

    [Fact]
    public async Task FeedbackArrivesWithItsScreenshot()
    {
        var screenshotPath = Path.Combine(_folder, "screen.png");
        byte[] screenshot = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4];
        File.WriteAllBytes(screenshotPath, screenshot);

        var result = await new FeedbackService().SendAsync(
            new FeedbackRequest("thumbs-down", "The timer froze on slide 4.", "speaker@example.org", screenshotPath));

        Assert.True(result.IsSent);
        var item = Assert.Single(Directory.GetDirectories(_service.FeedbackFolder));
        using var feedback = JsonDocument.Parse(File.ReadAllText(Path.Combine(item, "feedback.json")));
        Assert.Equal("thumbs-down", feedback.RootElement.GetProperty("FeedbackType").GetString());
        Assert.Equal("The timer froze on slide 4.", feedback.RootElement.GetProperty("Message").GetString());
        Assert.Equal("speaker@example.org", feedback.RootElement.GetProperty("Email").GetString());
        Assert.Equal(screenshot, File.ReadAllBytes(Path.Combine(item, "screenshot.png")));
    }

    [Fact]
    public async Task FeedbackThatCantBeSentComesBackAsAMessage()
    {
        Environment.SetEnvironmentVariable(SharingService.ServiceBaseUrlEnvironmentVariable, ClosedLocalUrl);

        // Sending to a closed port gives a not-sent result carrying a message instead of throwing.
        var result = await new FeedbackService().SendAsync(new FeedbackRequest("thumbs-up", "Nice timer.", "", ""));

        Assert.False(result.IsSent);
        Assert.False(string.IsNullOrWhiteSpace(result.Message));
    }
}
