using System;
using System.Text.Json.Serialization;

namespace Timerinator.Models;

/// <summary>
/// Represents a section of a presentation agenda.
/// Each section has a planned duration, a remaining time counter, and a colored band
/// that shows how far through the section the presenter is.
/// </summary>
public class PresentationSection
{
    /// <summary>Display name shown above the band.</summary>
    public string Name { get; set; } = "Section";

    /// <summary>Planned duration in seconds.</summary>
    public int DurationSeconds { get; set; } = 300;

    /// <summary>Color hint for the band.</summary>
    public string ColorHex { get; set; } = "#4CAF50";

    /// <summary>
    /// Zero or negative makes the section a time block even when it is not a demo.
    /// </summary>
    public int Slides { get; set; } = 1;

    /// <summary>
    /// The enum is written to JSON by member name, not number, so renaming a member stops saved
    /// files that use the old name from loading.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PresentationSectionType SectionType { get; set; }

    /// <summary>Original planned length.</summary>
    [JsonIgnore]
    public TimeSpan OriginalDuration => TimeSpan.FromSeconds(DurationSeconds);

    /// <summary>Runtime length. Not persisted.</summary>
    [JsonIgnore]
    public TimeSpan AllocatedDuration { get; set; } = TimeSpan.Zero;

    /// <summary>Time consumed by this section.</summary>
    [JsonIgnore]
    public TimeSpan Elapsed { get; set; } = TimeSpan.Zero;

    /// <summary>Remaining time allocated to this section.</summary>
    [JsonIgnore]
    public TimeSpan Remaining => AllocatedDuration - Elapsed;

    /// <summary>True once elapsed reaches allocated time.</summary>
    [JsonIgnore]
    public bool IsComplete => Elapsed >= AllocatedDuration;

    /// <summary>True if this is a time block (a demo section or one without slides).</summary>
    [JsonIgnore]
    public bool IsTimeBlock  => SectionType == PresentationSectionType.Demo || Slides <= 0;

    /// <summary>Minimum duration floor; zero when none is set.</summary>
    [JsonIgnore]
    public TimeSpan MinimumDuration => TimeSpan.FromSeconds(Math.Max(0, MinimumDurationSeconds ?? 0));

    /// <summary>Permission flags.</summary>
    public bool CanGrow    { get; set; } = true;
    /// <summary>
    /// These flags are only stored and copied here; this class does not check them.
    /// </summary>
    public bool CanShrink  { get; set; } = true;

    /// <summary>Minimum seconds. Null = no floor.</summary>
    public int? MinimumDurationSeconds { get; set; }

    /// <summary>ID of the first slide of the PowerPoint section.</summary>
    public int PowerPointSectionFirstSlideId { get; set; }

    /// <summary>
    /// Sets AllocatedDuration to OriginalDuration and clears Elapsed.
    /// </summary>
    public void ResetRuntime()
    {
        // Until this runs, AllocatedDuration is zero, so IsComplete is already true and Remaining
        // is zero or negative.
        AllocatedDuration  = OriginalDuration;
        // With Elapsed cleared, Remaining equals the planned length, e.g. 300 seconds gives 5:00.
        Elapsed          = TimeSpan.Zero;
    }

    /// <summary>Copies the persisted settings; runtime timing is not copied.</summary>
    public PresentationSection Clone() => new()
    {
        Name                      = Name,
        DurationSeconds           = DurationSeconds,
        ColorHex                  = ColorHex,
        Slides                    = Slides,
        SectionType               = SectionType,
        MinimumDurationSeconds    = MinimumDurationSeconds,
        PowerPointSectionFirstSlideId = PowerPointSectionFirstSlideId,
        CanGrow                   = CanGrow,
        CanShrink                 = CanShrink
    };
}
