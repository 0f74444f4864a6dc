/*
 * A planned break in a talk. Its settings (name, length, fixed time of day, the slide it belongs
 * to) are saved; its run-time state (elapsed time, completion) is not, and ResetRuntime clears it.
 */
using System;
using System.Text.Json.Serialization;

namespace Timerinator.Models;

public class PresentationBreak
{
    public string Name { get; set; } = "Break";
    public int DurationMinutes { get; set; }
    /// <summary>Time of day the break is planned for; null when it has none.</summary>
    public TimeOnly? SpecificTime { get; set; }
    public int BreakSlideIndex { get; set; }
    public int BreakSlideId { get; set; }

    [JsonIgnore]
    public TimeSpan Duration => TimeSpan.FromMinutes(DurationMinutes);

    [JsonIgnore]
    public TimeSpan Elapsed { get; set; } = TimeSpan.Zero;

    [JsonIgnore]
    public bool IsComplete { get; set; }

    /// <summary>Never negative: an overrun break reads zero.</summary>
    [JsonIgnore]
    public TimeSpan Remaining => Elapsed >= Duration ? TimeSpan.Zero : Duration - Elapsed;

    public void ResetRuntime()
    {
        Elapsed = TimeSpan.Zero;
        IsComplete = false;
    }

    /// <summary>Copies the persisted settings; runtime state is not copied.</summary>
    public PresentationBreak Clone() => new()
    {
        Name = Name,
        DurationMinutes = DurationMinutes,
        SpecificTime = SpecificTime,
        BreakSlideIndex = BreakSlideIndex,
        BreakSlideId = BreakSlideId
    };
}
