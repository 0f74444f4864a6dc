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
