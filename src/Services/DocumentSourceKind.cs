namespace Timerinator.Services;

/// <summary>
/// Records whether the current timing came from a native timer file, a slide deck, or nothing
/// loaded.
/// </summary>
public enum DocumentSourceKind
{
    None,
    TimerFile,
    PowerPointFile
}

/// <summary>
/// The document the current timer was loaded from or saved to: a .timer file or a deck that
/// holds the timer.
/// </summary>
public sealed record DocumentSource(DocumentSourceKind Kind, string Path)
{
    public static DocumentSource TimerFile(string path) => new(DocumentSourceKind.TimerFile, path);
    public static DocumentSource PowerPointFile(string path) => new(DocumentSourceKind.PowerPointFile, path);
}
