/*
 * Positional records pairing a feedback submission's four text fields with a sent flag and
 * message, and FeedbackService, which posts a submission to the share service's feedback route
 * ({share service}/api/feedback) as multipart form data: the four fields, and the screenshot as a
 * file part when there is one. It never throws: a failure comes back as a result with the message
 * the feedback dialog shows.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;
using Timerinator.Services.Sync;

namespace Timerinator.Services;

public sealed record FeedbackRequest(string FeedbackType, string Message, string Email, string ScreenshotPath);

public sealed record FeedbackSendResult(bool IsSent, string Message);

public sealed class FeedbackService
{
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The share service's feedback route, from the same setting as the share service itself.
    /// </summary>
    private readonly string _feedbackUrl = $"{SharingService.ResolveServiceBaseUrl().TrimEnd('/')}/api/feedback";

    public bool CanSendFeedback =>
        Uri.TryCreate(_feedbackUrl, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    public async Task<FeedbackSendResult> SendAsync(FeedbackRequest request)
    {
        if (!CanSendFeedback)
        {
            return new FeedbackSendResult(false, "Feedback is not configured in this build.");
        }

        try
        {
            using var content = new MultipartFormDataContent
            {
                { new StringContent(request.FeedbackType ?? ""), "FeedbackType" },
                { new StringContent(request.Message ?? ""), "Message" },
                { new StringContent(request.Email ?? ""), "Email" }
            };
            if (!string.IsNullOrWhiteSpace(request.ScreenshotPath))
            {
                var screenshot = new ByteArrayContent(await File.ReadAllBytesAsync(request.ScreenshotPath).ConfigureAwait(false));
                screenshot.Headers.ContentType = new MediaTypeHeaderValue(GetImageContentType(request.ScreenshotPath));
                content.Add(screenshot, "Screenshot", Path.GetFileName(request.ScreenshotPath));
            }

            using var client = new HttpClient { Timeout = SendTimeout };
            using var response = await client.PostAsync(_feedbackUrl, content).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? new FeedbackSendResult(true, "Thanks! Your feedback was sent.")
                : new FeedbackSendResult(false, $"We couldn't send your feedback (the server answered {(int)response.StatusCode}). Please try again later.");
        }
        catch (Exception)
        {
            return new FeedbackSendResult(false, "We couldn't send your feedback. Check your connection and try again.");
        }
    }

    private static string GetImageContentType(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg"
        };
}
