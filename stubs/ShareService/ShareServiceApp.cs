/*
 * Stand-in for the share and licence server the program talks to (SharingService,
 * ActivationService, ConnectClientService, FeedbackService). The real service can't be had; this
 * one serves only the routes and hub methods the program calls, on http://localhost:5173 unless
 * --urls names another address:
 *   POST /api/activation/validate, POST /api/activation/redeem: always refused, with a message;
 *     sharing is licensed, and no key, setting or date lets an activation pass here.
 *   GET /activation: the page the program opens to get an activation code; it issues none.
 *   GET /api/sessions/{code}/access: no session is found, since none can be created.
 *   POST /api/feedback: keeps each item (feedback.json and its screenshot) in a folder of its own
 *     under the feedback folder, named at start (--FeedbackFolder, else a folder in the temp folder).
 *   hub /presentationHub: see PresentationHub.cs.
 */
using System.Text.Json;

namespace ShareService;

public static class ShareServiceApp
{
    public const string DefaultUrl = "http://localhost:5173";

    public const string NotActivatedMessage =
        "Sharing is not activated. This share service stand-in accepts no activation, so no session can be hosted here.";

    public const string RedeemRefusedMessage =
        "This activation code can't be redeemed: the share service stand-in issues no activations.";

    public static string NoSessionMessage(string code) => $"No session has the code {code}.";

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
        {
            builder.WebHost.UseUrls(DefaultUrl);
        }

        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
        builder.Services.AddSignalR();
        var feedbackFolder = Path.GetFullPath(builder.Configuration["FeedbackFolder"]
            ?? Path.Combine(Path.GetTempPath(), "timerinator-share-feedback"));

        var app = builder.Build();
        app.Logger.LogInformation("Feedback is kept in {FeedbackFolder}", feedbackFolder);

        app.MapPost("/api/activation/validate", () =>
            Results.Json(new { IsActivated = false, Message = NotActivatedMessage }, statusCode: StatusCodes.Status403Forbidden));
        app.MapPost("/api/activation/redeem", () =>
            Results.Json(new { IsActivated = false, Message = RedeemRefusedMessage }, statusCode: StatusCodes.Status403Forbidden));
        app.MapGet("/activation", () =>
            Results.Text("This share service stand-in issues no activation codes."));
        app.MapGet("/api/sessions/{code}/access", (string code) =>
            Results.Json(new { Message = NoSessionMessage(code) }, statusCode: StatusCodes.Status404NotFound));
        app.MapPost("/api/feedback", (HttpRequest request) => StoreFeedbackAsync(request, feedbackFolder));
        app.MapHub<PresentationHub>("/presentationHub");
        return app;
    }

    private static async Task<IResult> StoreFeedbackAsync(HttpRequest request, string feedbackFolder)
    {
        if (!request.HasFormContentType)
        {
            return Results.BadRequest(new { Message = "Send feedback as form data." });
        }

        var form = await request.ReadFormAsync();
        var message = form["Message"].ToString();
        if (string.IsNullOrWhiteSpace(message))
        {
            return Results.BadRequest(new { Message = "Feedback needs a message." });
        }

        var itemFolder = Path.Combine(feedbackFolder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(itemFolder);
        var screenshot = form.Files.GetFile("Screenshot");
        string? screenshotFile = null;
        if (screenshot is not null)
        {
            screenshotFile = "screenshot" + Path.GetExtension(screenshot.FileName).ToLowerInvariant();
            await using var stream = File.Create(Path.Combine(itemFolder, screenshotFile));
            await screenshot.CopyToAsync(stream);
        }

        var item = new
        {
            FeedbackType = form["FeedbackType"].ToString(),
            Message = message,
            Email = form["Email"].ToString(),
            Screenshot = screenshotFile,
            ScreenshotName = screenshot?.FileName,
            ReceivedAt = DateTimeOffset.UtcNow
        };
        await File.WriteAllTextAsync(
            Path.Combine(itemFolder, "feedback.json"),
            JsonSerializer.Serialize(item, new JsonSerializerOptions { WriteIndented = true }));
        return Results.Ok(new { Message = "Feedback received." });
    }
}
