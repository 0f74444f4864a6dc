/*
 * Builds a button-deck status snapshot from the main view model in a single pass. FromViewModel
 * reads timer, section, slide and live-signal state directly, hands speakers to MapSpeaker (which
 * uses the display-name, status-text and initials helpers), and sends every duration through
 * ToWholeSeconds. The class keeps no state, so each call reflects the view model at that moment.
 */
using Timerinator.ViewModels;

namespace Timerinator.LocalApi;

public static class StreamDeckStatusMapper
{
    public static TimerinatorStatusDto FromViewModel(MainViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);

        // With no current section, all three section values become zero rather than null.
        var currentSectionElapsed = viewModel.CurrentSection?.Elapsed ?? TimeSpan.Zero;
        var currentSectionRemaining = viewModel.CurrentSection?.Remaining ?? TimeSpan.Zero;
        var currentSectionDuration = viewModel.CurrentSection?.AllocatedDuration ?? TimeSpan.Zero;

        // A positive start duration takes priority: remaining is then start minus elapsed, so 3600
        // s start and 4000 s elapsed gives −400 s, letting overtime appear as negative remaining.
        // Otherwise the view model's own total duration and remaining are used.
        var wholeSessionDuration = viewModel.TotalStartDuration > TimeSpan.Zero
            ? viewModel.TotalStartDuration
            : viewModel.TotalDuration;
        var wholeSessionRemaining = viewModel.TotalStartDuration > TimeSpan.Zero
            ? viewModel.TotalStartDuration - viewModel.TotalElapsed
            : viewModel.TotalRemaining;
        // Reported elapsed wins when positive; otherwise it is derived as duration minus remaining
        // (1800 − 1500 = 300 s), and with no duration it stays zero.
        var wholeSessionElapsed = viewModel.TotalElapsed > TimeSpan.Zero
            ? viewModel.TotalElapsed
            : wholeSessionDuration > TimeSpan.Zero
                ? wholeSessionDuration - wholeSessionRemaining
                : TimeSpan.Zero;

        // Sections keep the view model's order. The next speaker is sent only when at least one
        // slide remains before the handover. Slide numbers and counts are floored at zero, so an
        // index of −1 is sent as 0.
        return new TimerinatorStatusDto
        {
            IsTimerRunning = viewModel.IsRunning,
            IsPaused = viewModel.IsPaused,
            IsOvertime = viewModel.IsCurrentSectionOvertime || viewModel.IsTotalOvertime,
            IsCurrentSectionOvertime = viewModel.IsCurrentSectionOvertime,
            IsWholeSessionOvertime = viewModel.IsTotalOvertime,
            CurrentSectionName = viewModel.CurrentSection?.Name,
            CurrentSectionColorHex = viewModel.CurrentSection?.ColorHex,
            ActiveLiveSignal = viewModel.ActiveClientSignal is { } activeSignal
                ? StreamDeckLiveSignalMapper.ToLiveSignalKind(activeSignal.SignalType)
                : null,
            LiveSignalsAvailable = viewModel.IsSignalToolbarAvailable,
            CurrentSectionElapsedSeconds = ToWholeSeconds(currentSectionElapsed),
            CurrentSectionRemainingSeconds = ToWholeSeconds(currentSectionRemaining),
            CurrentSectionDurationSeconds = ToWholeSeconds(currentSectionDuration),
            WholeSessionElapsedSeconds = ToWholeSeconds(wholeSessionElapsed),
            WholeSessionRemainingSeconds = ToWholeSeconds(wholeSessionRemaining),
            WholeSessionDurationSeconds = ToWholeSeconds(wholeSessionDuration),
            Sections = viewModel.Sections.Select(section => new StreamDeckSectionDto
            {
                Name = section.Name,
                ColorHex = section.ColorHex,
                ElapsedSeconds = ToWholeSeconds(section.Elapsed),
                RemainingSeconds = ToWholeSeconds(section.Remaining),
                DurationSeconds = ToWholeSeconds(section.AllocatedDuration)
            }).ToList(),
            CurrentSpeaker = MapSpeaker(viewModel, viewModel.CurrentSpeaker, viewModel.CurrentSpeakerSlideRun),
            NextSpeaker = viewModel.NextSpeaker is null || viewModel.SlidesUntilNextSpeaker <= 0
                ? null
                : MapSpeaker(viewModel, viewModel.NextSpeaker, viewModel.NextSpeakerSlideRun),
            CurrentSlideNumber = Math.Max(0, viewModel.CurrentSlideIndexInPresentation),
            TotalSlides = Math.Max(0, viewModel.TotalSlideCount),
            CurrentSlideNumberInSection = Math.Max(0, viewModel.CurrentSlideIndexInSection),
            TotalSlidesInSection = Math.Max(0, viewModel.CurrentSlideCountInSection),
            CurrentPresenterName = viewModel.CurrentSpeaker?.Name
        };
    }

    /// <summary>
    /// A null speaker yields null. A missing slide run gives 0 of 0. Completed slides are clamped
    /// into [0, SlideCount], so 7 completed of 5 is sent as 5.
    /// </summary>
    private static StreamDeckSpeakerDto? MapSpeaker(
        MainViewModel viewModel,
        Models.Speaker? speaker,
        SpeakerSlideRunInfo? slideRun)
    {
        if (speaker is null)
        {
            return null;
        }

        return new StreamDeckSpeakerDto
        {
            DisplayName = GetSpeakerDisplayName(viewModel, speaker),
            Initials = string.IsNullOrWhiteSpace(speaker.Initials) ? GetInitials(speaker.Name) : speaker.Initials,
            ColorHex = speaker.ColorHex,
            AvatarDataUrl = speaker.AvatarDataUrl,
            StatusText = GetSpeakerStatusText(viewModel, speaker),
            SlideCount = Math.Max(0, slideRun?.SlideCount ?? 0),
            CompletedSlideCount = Math.Clamp(slideRun?.CompletedSlideCount ?? 0, 0, Math.Max(0, slideRun?.SlideCount ?? 0))
        };
    }

    private static string GetSpeakerDisplayName(MainViewModel viewModel, Models.Speaker speaker)
    {
        // Falls back to the initials when the name is blank. " (You)" is added only when the
        // result is non-blank, so it never stands alone.
        var displayName = string.IsNullOrWhiteSpace(speaker.Name) ? speaker.Initials : speaker.Name;
        return viewModel.IsMe(speaker) && !string.IsNullOrWhiteSpace(displayName)
            ? $"{displayName} (You)"
            : displayName;
    }

    private static string GetSpeakerStatusText(MainViewModel viewModel, Models.Speaker speaker)
    {
        // The checks run in order. Control of the slides comes first. The local speaker otherwise
        // gets empty text, as does everyone while not sharing. Only other speakers during sharing
        // get a connection state.
        if (viewModel.CanNavigateSlidesAsSpeaker && viewModel.IsMe(speaker))
        {
            return "In control";
        }

        if (viewModel.IsMe(speaker) || !viewModel.IsSharing)
        {
            return string.Empty;
        }

        return viewModel.IsSpeakerConnected(speaker) ? "Connected" : "Not connected";
    }

    private static string GetInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
        {
            return "";
        }

        // Takes the uppercased first letter of at most two words, so "mary ann smith" gives "MA".
        return string.Concat(parts.Take(2).Select(part => char.ToUpperInvariant(part[0])));
    }

    private static int ToWholeSeconds(TimeSpan value)
    {
        var seconds = value.TotalSeconds;
        // A NaN value maps to 0. Values beyond the int range saturate at its bounds instead of
        // overflowing the cast.
        if (double.IsNaN(seconds))
        {
            return 0;
        }

        if (seconds >= int.MaxValue)
        {
            return int.MaxValue;
        }

        if (seconds <= int.MinValue)
        {
            return int.MinValue;
        }

        // Rounds half away from zero, so 2.5 s becomes 3 and −2.5 s becomes −3.
        return (int)Math.Round(seconds, MidpointRounding.AwayFromZero);
    }
}
