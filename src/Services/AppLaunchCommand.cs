/*
 * What a launch asks the app to do, read from the command-line argument or from the text a later
 * launch forwards over the pipe: "--start", "--delayed-start", a .timer/.pptx/.pptm/.ppt path, or
 * a timerinator: link that opens a deck's timer. The link carries the deck's full path after the
 * scheme, percent-encoded or plain, e.g. timerinator:C:%5CTalks%5CMy%20Talk.pptx.
 */
namespace Timerinator.Services;

public enum AppLaunchCommandKind
{
    None,
    Start,
    DelayedStart,
    OpenPath,
    OpenPowerPointTimer
}

/// <summary>
/// A request from the PowerPoint add-in to open the timer of the deck at PresentationPath.
/// </summary>
public sealed record PowerPointTimerLaunchRequest(string PresentationPath);

public sealed record AppLaunchCommand(
    AppLaunchCommandKind Kind,
    string? Path = null,
    PowerPointTimerLaunchRequest? PowerPointRequest = null)
{
    private const string LinkScheme = "timerinator:";

    public static AppLaunchCommand None { get; } = new(AppLaunchCommandKind.None);

    /// <summary>
    /// Never returns null: blank text, an unknown switch or a file of another type gives None.
    /// </summary>
    public static AppLaunchCommand Parse(string? command)
    {
        var text = command?.Trim().Trim('"').Trim() ?? "";
        if (text.Length == 0)
            return None;

        if (string.Equals(text, "--start", StringComparison.OrdinalIgnoreCase))
            return new(AppLaunchCommandKind.Start);
        if (string.Equals(text, "--delayed-start", StringComparison.OrdinalIgnoreCase))
            return new(AppLaunchCommandKind.DelayedStart);

        if (text.StartsWith(LinkScheme, StringComparison.OrdinalIgnoreCase))
        {
            var deckPath = Uri.UnescapeDataString(text[LinkScheme.Length..]).Trim().Trim('"');
            return deckPath.Length == 0
                ? None
                : new(AppLaunchCommandKind.OpenPowerPointTimer, deckPath, new PowerPointTimerLaunchRequest(deckPath));
        }

        var extension = System.IO.Path.GetExtension(text);
        return extension.ToLowerInvariant() is ".timer" or ".pptx" or ".pptm" or ".ppt"
            ? new(AppLaunchCommandKind.OpenPath, text)
            : None;
    }
}
