/*
 * Immutable records sent back as the status snapshot and inside each command result. Every
 * property is required, so no snapshot can be built with a field left unset.
 */
namespace Timerinator.LocalApi;

public sealed record TimerinatorStatusDto
{
	public required bool IsTimerRunning { get; init; }
	public required bool IsPaused { get; init; }
	public required bool IsOvertime { get; init; }

	public required bool IsCurrentSectionOvertime { get; init; }

	public required bool IsWholeSessionOvertime { get; init; }

	public required string CurrentSectionName { get; init; }

	public required string CurrentSectionColorHex { get; init; }

	/// <summary>
	/// This is null when no live signal is active. Because it is required, the creator must still
	/// set it, even if only to null.
	/// </summary>
	public required LiveSignalKind? ActiveLiveSignal { get; init; }

	public required bool LiveSignalsAvailable { get; init; }

	/// <summary>
	/// Current-section and whole-session times are carried as whole seconds in int fields.
	/// </summary>
	public required int CurrentSectionElapsedSeconds { get; init; }
	public required int CurrentSectionRemainingSeconds { get; init; }
	public required int CurrentSectionDurationSeconds { get; init; }

	public required int WholeSessionElapsedSeconds { get; init; }
	public required int WholeSessionRemainingSeconds { get; init; }
	public required int WholeSessionDurationSeconds { get; init; }

	/// <summary>
	/// Each section in the list carries its own name, color and times, alongside the
	/// current-section fields above.
	/// </summary>
	public required IReadOnlyList<StreamDeckSectionDto> Sections { get; init; }

	public required StreamDeckSpeakerDto CurrentSpeaker { get; init; }
	public required StreamDeckSpeakerDto NextSpeaker { get; init; }

	/// <summary>
	/// Slide position is given both across the whole deck and within the current section.
	/// </summary>
	public required int CurrentSlideNumber { get; init; }
	public required int TotalSlides { get; init; }
	public required int CurrentSlideNumberInSection { get; init; }
	public required int TotalSlidesInSection { get; init; }

	public required string CurrentPresenterName { get; init; }
}

public sealed record StreamDeckSectionDto
{
	public required string Name { get; init; }
	public required string ColorHex { get; init; }
	public required int ElapsedSeconds { get; init; }
	public required int RemainingSeconds { get; init; }
	public required int DurationSeconds { get; init; }
}
