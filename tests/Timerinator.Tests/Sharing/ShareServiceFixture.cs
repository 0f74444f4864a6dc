/*
 * Starts the share service stand-in (stubs/ShareService) in-process on a free loopback port for
 * the sharing tests, with a feedback folder of its own; the tests point
 * TIMERINATOR_SHARE_SERVICE_URL at it. The tests share one collection, so they run one at a time
 * and the environment variable is theirs alone.
 */
using Microsoft.AspNetCore.Builder;
using ShareService;
using Timerinator.Services.Sync;

namespace Timerinator.Tests.Sharing;

public sealed class ShareServiceFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";
    public string FeedbackFolder { get; } = Directory.CreateTempSubdirectory("timerinator-feedback-").FullName;

    public async Task InitializeAsync()
    {
        _app = ShareServiceApp.Build(
        [
            "--urls", "http://127.0.0.1:0",
            "--FeedbackFolder", FeedbackFolder,
            "--Logging:LogLevel:Default", "Warning"
        ]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.Single();
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable(SharingService.ServiceBaseUrlEnvironmentVariable, null);
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
        Directory.Delete(FeedbackFolder, recursive: true);
    }
}

[CollectionDefinition(Name)]
public sealed class ShareServiceCollection : ICollectionFixture<ShareServiceFixture>
{
    public const string Name = "Share service stand-in";
}
