namespace Timerinator.Services.Sync;

/// <summary>
/// Holds hub connection information to enable syncing
/// </summary>
internal sealed record ConnectionTarget(string Code, string HubUrl);
