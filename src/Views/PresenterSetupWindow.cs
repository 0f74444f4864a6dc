using Timerinator.Models;

namespace Timerinator.Views;

internal static class DurationInput
{
    public static bool TryParseSeconds(string? text, out int totalSeconds, bool emptyAsZero = false)
    {
        totalSeconds = 0;
        text = text?.Trim() ?? string.Empty;
        // A blank string succeeds with 0 only when emptyAsZero is set. Otherwise it fails and
        // totalSeconds stays 0.
        if (string.IsNullOrWhiteSpace(text)) return emptyAsZero;

        // Accepted public forms: 2h 30m, 90m, 5400s, 2:30, 120:00, 00:02:30, and
        // a plain number which remains minutes for backwards-compatible fields.
        text = text
            .Replace("hours", "h", StringComparison.OrdinalIgnoreCase)
            .Replace("hour", "h", StringComparison.OrdinalIgnoreCase)
            .Replace("minutes", "m", StringComparison.OrdinalIgnoreCase)
            .Replace("minute", "m", StringComparison.OrdinalIgnoreCase)
            .Replace("mins", "m", StringComparison.OrdinalIgnoreCase)
            .Replace("min", "m", StringComparison.OrdinalIgnoreCase)
            .Replace("seconds", "s", StringComparison.OrdinalIgnoreCase)
            .Replace("second", "s", StringComparison.OrdinalIgnoreCase)
            .Replace("secs", "s", StringComparison.OrdinalIgnoreCase)
            .Replace("sec", "s", StringComparison.OrdinalIgnoreCase);

        if (text.Contains(':'))
        {
            // Clock forms are hours:minutes[:seconds], so "2:30" is 2 h 30 min = 9000 s, not two
            // and a half minutes. Hours have no upper bound.
            var parts = text.Split(':', StringSplitOptions.TrimEntries);
            if (parts.Length is < 2 or > 3 ||
                !int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var clockHours) ||
                !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var clockMinutes) ||
                clockHours < 0 || clockMinutes is < 0 or > 59)
            {
                return false;
            }

            if (parts.Length == 2)
            {
                // 1:05 gives 3600 + 300 = 3900 s.
                totalSeconds = clockHours * 3600 + clockMinutes * 60;
                return true;
            }

            if (!int.TryParse(parts[2], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var clockSeconds) ||
                clockSeconds is < 0 or > 59)
            {
                return false;
            }
            totalSeconds = clockHours * 3600 + clockMinutes * 60 + clockSeconds;
            return true;
        }

        if (text.Contains('h', StringComparison.OrdinalIgnoreCase) ||
            text.Contains('m', StringComparison.OrdinalIgnoreCase) ||
            text.Contains('s', StringComparison.OrdinalIgnoreCase))
        {
            var total = 0;
            // Unit tokens must be separated by spaces. "2h 30m" gives 9000, but "2h30m" fails
            // because "2h30" is not a number.
            foreach (var raw in text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var token = raw.ToLowerInvariant();
                // A bare number mixed with unit tokens, such as "2 30m", is rejected.
                if (token.Length < 2 || token[^1] is not ('h' or 'm' or 's'))
                {
                    return false;
                }
                if (!double.TryParse(token[..^1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount < 0)
                {
                    return false;
                }
                // Fractions are allowed and rounded away from zero: "1.5h" is 5400 s, and "0.5s"
                // is 1 s.
                total += token[^1] switch
                {
                    'h' => (int)Math.Round(amount * 3600, MidpointRounding.AwayFromZero),
                    'm' => (int)Math.Round(amount * 60, MidpointRounding.AwayFromZero),
                    _ => (int)Math.Round(amount, MidpointRounding.AwayFromZero),
                };
            }
            totalSeconds = total;
            return true;
        }

        // A plain number with no unit counts as minutes, so "90" is 5400 s.
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var minutes) || minutes < 0)
        {
            return false;
        }
        totalSeconds = minutes * 60;
        return true;
    }

    /// <summary>
    /// This rounds up to whole minutes: 61 s gives 2, 60 s gives 1, and 0 or less gives 0.
    /// </summary>
    public static int SecondsToWholeMinutes(int seconds) =>
        seconds <= 0 ? 0 : (int)Math.Ceiling(seconds / 60d);

    /// <summary>Canonical wall-clock representation: HH:MM:SS when seconds are
    /// relevant, HH:MM when the duration is exactly a whole number of minutes.</summary>
    public static string FormatSeconds(int totalSeconds)
    {
        // Negative input is shown as "00:00". Hours are not wrapped, so 100 h prints three digits.
        totalSeconds = Math.Max(0, totalSeconds);
        var hours = totalSeconds / 3600;
        var minutes = (totalSeconds % 3600) / 60;
        var seconds = totalSeconds % 60;
        // 9000 s gives "02:30" and 9030 s gives "02:30:30". Both forms parse back to the same
        // value.
        return seconds == 0
            ? $"{hours:D2}:{minutes:D2}"
            : $"{hours:D2}:{minutes:D2}:{seconds:D2}";
    }
}

public class SectionRow : System.ComponentModel.INotifyPropertyChanged
{
    private string _name = "Section", _durationText = "00:05", _colorHex = "#4CAF50";
    private int _slides = 1;
    private PresentationSectionType _sectionType = PresentationSectionType.Presentation;
    private int? _minimumDurationSeconds;
    private bool _canGrow = true, _canShrink = true;

    public int RowNumber { get; set; }
    public int PowerPointSectionFirstSlideId { get; set; }
    public PresentationSectionType SectionType
    {
        get => _sectionType;
        // IsTimeBlock is derived from both SectionType and Slides, so both setters raise its
        // change.
        set { _sectionType = value; OnPropertyChanged(nameof(SectionType)); OnPropertyChanged(nameof(IsTimeBlock)); }
    }
    public int? MinimumDurationSeconds
    {
        get => _minimumDurationSeconds;
        set { _minimumDurationSeconds = value; OnPropertyChanged(nameof(MinimumDurationSeconds)); }
    }
    /// <summary>Demo sections and sections without slides do not occupy a slide.</summary>
    public bool IsTimeBlock => SectionType == PresentationSectionType.Demo || Slides <= 0;
    public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }
    public string DurationText
    {
        get => _durationText;
        set { _durationText = value; OnPropertyChanged(nameof(DurationText)); }
    }
    public string ColorHex { get => _colorHex; set { _colorHex = value; OnPropertyChanged(nameof(ColorHex)); } }
    /// <summary>
    /// Slides never goes below 0. A value of 0 makes the row a time block.
    /// </summary>
    public int Slides { get => _slides; set { _slides = Math.Max(0, value); OnPropertyChanged(nameof(Slides)); OnPropertyChanged(nameof(IsTimeBlock)); } }
    public bool CanGrow { get => _canGrow; set { _canGrow = value; OnPropertyChanged(nameof(CanGrow)); } }
    public bool CanShrink { get => _canShrink; set { _canShrink = value; OnPropertyChanged(nameof(CanShrink)); } }

    public int DurationSeconds =>
        DurationInput.TryParseSeconds(DurationText, out var seconds) ? seconds : 300;

    public static SectionRow FromSection(PresentationSection s, int rowNumber) => new()
    {
        RowNumber = rowNumber,
        Name = s.Name,
        DurationText = DurationInput.FormatSeconds(s.DurationSeconds),
        ColorHex = s.ColorHex,
        Slides = s.Slides,
        SectionType = s.SectionType,
        MinimumDurationSeconds = s.MinimumDurationSeconds,
        PowerPointSectionFirstSlideId = s.PowerPointSectionFirstSlideId,
        CanGrow = s.CanGrow,
        CanShrink = s.CanShrink,
    };

    public PresentationSection ToSection()
    {
        var c = string.IsNullOrWhiteSpace(ColorHex) ? "#4CAF50" : ColorHex.Trim();
        return new PresentationSection
        {
            Name = Name,
            DurationSeconds = DurationSeconds,
            ColorHex = c.StartsWith('#') ? c : "#" + c,
            Slides = Slides,
            SectionType = SectionType,
            MinimumDurationSeconds = MinimumDurationSeconds,
            PowerPointSectionFirstSlideId = PowerPointSectionFirstSlideId,
            CanGrow = CanGrow,
            CanShrink = CanShrink,
        };
    }

    public static string FormatDurationMinutes(int totalMinutes) =>
        DurationInput.FormatSeconds(Math.Max(0, totalMinutes) * 60);

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}

public class SpeakerRow : System.ComponentModel.INotifyPropertyChanged
{
    private string _name = "", _initials = "", _colorHex = "#1E88E5";
    private string? _avatarDataUrl;
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged(nameof(Name));
            // Initials follow the name only while they are blank or still equal what
            // GenerateInitials gave for the previous name. Initials typed by hand survive later
            // name edits.
            if (string.IsNullOrWhiteSpace(_initials) || _initials ==
                Speaker.GenerateInitials(_previousName))
            {
                Initials = Speaker.GenerateInitials(value);
            }
            _previousName = value;
        }
    }
    public string Initials { get => _initials; set { _initials = value.ToUpperInvariant(); OnPropertyChanged(nameof(Initials)); } }
    public string ColorHex { get => _colorHex; set { _colorHex = value; OnPropertyChanged(nameof(ColorHex)); } }
    public string? AvatarDataUrl { get => _avatarDataUrl; set { _avatarDataUrl = value; OnPropertyChanged(nameof(AvatarDataUrl)); OnPropertyChanged(nameof(HasAvatar)); } }
    public bool HasAvatar => !string.IsNullOrWhiteSpace(AvatarDataUrl);
    public Speaker ToSpeaker() => new()
    {
        Id = Id,
        Name = Name,
        Initials = Initials,
        ColorHex = string.IsNullOrWhiteSpace(ColorHex) ? "#1E88E5" :
            ColorHex.Trim().StartsWith('#') ? ColorHex.Trim() : "#" + ColorHex.Trim(),
        AvatarDataUrl = AvatarDataUrl,
    };
    public static SpeakerRow FromSpeaker(Speaker sp) => new()
    {
        Id = sp.Id,
        Name = sp.Name,
        Initials = sp.Initials,
        ColorHex = sp.ColorHex,
        AvatarDataUrl = sp.AvatarDataUrl,
        _previousName = sp.Name,
    };
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    private string _previousName = "";
}

public class BreakRow : System.ComponentModel.INotifyPropertyChanged
{
    private string _name = "Break", _durationText = "00:15", _specificTimeText = "";
    private int _breakSlideIndex;
    private int _breakSlideId;
    public int RowNumber { get; set; }
    public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }
    public string DurationText
    {
        get => _durationText;
        // DurationMinutes is computed from DurationText, so it is announced here.
        set { _durationText = value; OnPropertyChanged(nameof(DurationText)); OnPropertyChanged(nameof(DurationMinutes)); }
    }
    public int DurationMinutes =>
        !DurationInput.TryParseSeconds(DurationText, out var totalSeconds)
            ? 15 : DurationInput.SecondsToWholeMinutes(totalSeconds);
    public string SpecificTimeText { get => _specificTimeText; set { _specificTimeText = value; OnPropertyChanged(nameof(SpecificTimeText)); } }
    public int BreakSlideIndex { get => _breakSlideIndex; set { _breakSlideIndex = Math.Max(0, value); OnPropertyChanged(nameof(BreakSlideIndex)); } }
    public int BreakSlideId { get => _breakSlideId; set { _breakSlideId = Math.Max(0, value); OnPropertyChanged(nameof(BreakSlideId)); } }

    public static BreakRow FromBreak(PresentationBreak b, int rowNumber) => new()
    {
        RowNumber = rowNumber,
        Name = b.Name,
        DurationText = DurationInput.FormatSeconds(Math.Max(0, b.DurationMinutes) * 60),
        SpecificTimeText = b.SpecificTime?.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "",
        BreakSlideIndex = b.BreakSlideIndex,
        BreakSlideId = b.BreakSlideId
    };

    public PresentationBreak ToBreak() => new()
    {
        Name = string.IsNullOrWhiteSpace(Name) ? "Break" : Name.Trim(),
        DurationMinutes = Math.Max(0, DurationMinutes),
        SpecificTime = ParseSpecificTime(SpecificTimeText),
        BreakSlideIndex = BreakSlideIndex,
        BreakSlideId = BreakSlideId
    };

    private static TimeOnly? ParseSpecificTime(string? text)
    {
        text = text?.Trim() ?? string.Empty;
        // Blank text means the break has no fixed time. Text that matches none of the formats also
        // yields null.
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Both 24-hour input and 12-hour input with an AM/PM designator are accepted, such as
        // "14:30", "2:30 PM", "2:30PM" and "2 PM".
        string[] formats =
        [
            "H:mm",
            "HH:mm",
            "h:mm tt",
            "hh:mm tt",
            "h:mmtt",
            "hh:mmtt",
            "h tt",
            "hh tt",
            "htt",
            "hhtt"
        ];

        return TimeOnly.TryParseExact(
            text,
            formats,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces,
            out var parsed)
            ? parsed
            : null;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
}
