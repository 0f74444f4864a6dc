/*
 * Models one timed part of a talk. Its persisted settings are serialized to JSON, while its
 * runtime values (allocated and elapsed time) are excluded from serialization. ResetRuntime loads
 * the allocation from the configured duration, and Clone copies only the settings.
 */
using System;
using System.Text.Json.Serialization;

namespace Timerinator.Models;

public class PresentationSection
{
    public string Name { get; set; } = "Section";
    public int DurationSeconds { get; set; } = 300;
    public string ColorHex { get; set; } = "#4CAF50";
    public int Slides { get; set; } = 1;

    /// <summary>
    /// Serialized as the enum member's name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PresentationSectionType SectionType { get; set; } = PresentationSectionType.Section;

    public int? MinimumDurationSeconds { get; set; }

    public int PowerPointSectionFirstSlideId { get; set; }

    public bool CanGrow { get; set; } = true;
    public bool CanShrink { get; set; } = true;

    [JsonIgnore]
    public TimeSpan OriginalDuration => TimeSpan.FromSeconds(DurationSeconds);

    [JsonIgnore]
    public TimeSpan AllocatedDuration { get; set; }

    [JsonIgnore]
    public TimeSpan Elapsed { get; set; }

    /// <summary>
    /// Goes negative once time is overrun: 300 s allocated with 320 s elapsed gives -20 s.
    /// </summary>
    [JsonIgnore]
    public TimeSpan Remaining => AllocatedDuration - Elapsed;

    [JsonIgnore]
    public bool IsComplete => Elapsed >= AllocatedDuration;

    /// <summary>
    /// True for TimeBlock and PowerPointSection types, or for any type whose Slides is zero or
    /// negative.
    /// </summary>
    [JsonIgnore]
    public bool IsTimeBlock => SectionType is PresentationSectionType.TimeBlock or PresentationSectionType.PowerPointSection || Slides <= 0;

    /// <summary>
    /// A null or negative minimum becomes zero; for example, -30 gives 0.
    /// </summary>
    [JsonIgnore]
    public TimeSpan MinimumDuration => TimeSpan.FromSeconds(Math.Max(0, MinimumDurationSeconds ?? 0));

    /// <summary>
    /// Until this runs, AllocatedDuration is zero, so IsComplete is already true.
    /// </summary>
    public void ResetRuntime()
    {
        AllocatedDuration = OriginalDuration;
        Elapsed = TimeSpan.Zero;
    }

    /// <summary>
    /// Runtime values are not copied, so the copy starts with zero allocation until ResetRuntime is
    /// called.
    /// </summary>
    public PresentationSection Clone() => new()
    {
        Name = Name,
        DurationSeconds = DurationSeconds,
        ColorHex = ColorHex,
        Slides = Slides,
        SectionType = SectionType,
        MinimumDurationSeconds = MinimumDurationSeconds,
        PowerPointSectionFirstSlideId = PowerPointSectionFirstSlideId,
        CanGrow = CanGrow,
        CanShrink = CanShrink
    };
}
