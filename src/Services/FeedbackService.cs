/*
 * Positional records pairing a feedback submission's four text fields with a sent flag and
 * message.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Serialization;

namespace Timerinator.Services;

public sealed record FeedbackRequest(string FeedbackType, string Message, string Email, string ScreenshotPath);

public sealed record FeedbackSendResult(bool IsSent, string Message);
