namespace Timerinator.Services.PowerPoint;

/// <summary>
/// One deck open in PowerPoint: its window title (the file name) and its saved path, which is
/// null while the deck has never been saved.
/// </summary>
public sealed record PptPresentationInfo(string Title, string? FullPath);
