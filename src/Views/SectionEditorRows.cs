/*
 * Holds the editable rows behind the planner's grids: talk sections, speakers and breaks. Each row
 * raises change notifications so bound views refresh. Each row also converts to and from its model
 * object: FromSection, FromSpeaker or FromBreak fill a row, and ToSection, ToSpeaker or ToBreak
 * read the edits back with blanks and bad input replaced by defaults. Sections and breaks keep
 * their length as free text, parsed by DurationInput only when a number is needed. Two small
 * choice classes supply the label, accent colour and icon for each section kind and flexibility
 * rule, and SectionRow uses the same static icon lookup.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Timerinator.Models;
using Timerinator.Services;

namespace Timerinator.Views;

public class SectionRow : INotifyPropertyChanged
{
    private PresentationSectionType _sectionType;
    private int? _minimumDurationSeconds;
    private int _rowNumber;
    public int RowNumber { get => _rowNumber; set { _rowNumber = value; OnPropertyChanged(); } }
    public int PowerPointSectionFirstSlideId { get; set; }
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
    public string DurationText { get => _durationText; set { _durationText = value; OnPropertyChanged(); } }
    public string ColorHex { get => _colorHex; set { _colorHex = value; OnPropertyChanged(); } }
    /// <summary>
    /// Negative slide counts are stored as 0. IsTimeBlock is raised too because it depends on
    /// Slides.
    /// </summary>
    public int Slides { get => _slides; set { _slides = Math.Max(0, value); OnPropertyChanged(); OnPropertyChanged(nameof(IsTimeBlock)); } }
    /// <summary>
    /// The label, accent and icon are computed from SectionType, so each one is raised here for
    /// bound views to re-read.
    /// </summary>
    public PresentationSectionType SectionType { get => _sectionType; set { _sectionType = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsTimeBlock)); OnPropertyChanged(nameof(SectionTypeLabel)); OnPropertyChanged(nameof(SectionTypeAccentHex)); OnPropertyChanged(nameof(SectionTypeIconGeometry)); } }
    public string SectionTypeLabel => SectionType switch
    {
        PresentationSectionType.Demo => "Demo",
        PresentationSectionType.QA => "Q&A",
        _ => "Slides"
    };
    public string SectionTypeAccentHex => SectionType switch
    {
        PresentationSectionType.Demo => "#43A047",
        PresentationSectionType.QA => "#8E24AA",
        _ => "#1E88E5"
    };
    public Geometry SectionTypeIconGeometry => SectionTypeChoice.GetIconGeometry(SectionType);
    public SectionFlexibility Flexibility
    {
        // Combines the two flags, for example CanGrow false and CanShrink true gives ShrinkOnly,
        // and both false gives Fixed.
        get => CanGrow && CanShrink
            ? SectionFlexibility.Flexible
            : !CanGrow && CanShrink
                ? SectionFlexibility.ShrinkOnly
                : CanGrow && !CanShrink
                    ? SectionFlexibility.GrowOnly
                    : SectionFlexibility.Fixed;
        set
        {
            bool canGrow = value is SectionFlexibility.Flexible or SectionFlexibility.GrowOnly;
            bool canShrink = value is SectionFlexibility.Flexible or SectionFlexibility.ShrinkOnly;
            // Returns without raising anything when neither flag would change. This keeps
            // redundant change events from reaching the view.
            if (_canGrow == canGrow && _canShrink == canShrink)
                return;

            // Writes the backing fields directly instead of going through the CanGrow and
            // CanShrink setters. Each derived property is then raised once, not once per flag.
            _canGrow = canGrow;
            _canShrink = canShrink;
            OnPropertyChanged(nameof(CanGrow));
            OnPropertyChanged(nameof(CanShrink));
            OnPropertyChanged(nameof(Flexibility));
            OnPropertyChanged(nameof(FlexibilityLabel));
            OnPropertyChanged(nameof(FlexibilityAccentHex));
            OnPropertyChanged(nameof(FlexibilityIconGeometry));
        }
    }
    public string FlexibilityLabel => Flexibility switch
    {
        SectionFlexibility.Fixed => "Fixed",
        SectionFlexibility.GrowOnly => "Grow only",
        SectionFlexibility.ShrinkOnly => "Shrink only",
        _ => "Flexible"
    };
    public string FlexibilityAccentHex => Flexibility switch
    {
        SectionFlexibility.Fixed => "#D89535",
        SectionFlexibility.GrowOnly => "#4E9F3D",
        SectionFlexibility.ShrinkOnly => "#C65D5D",
        _ => "#3B82F6"
    };
    public Geometry FlexibilityIconGeometry => SectionFlexibilityChoice.GetIconGeometry(Flexibility);
    public int? MinimumDurationSeconds
    {
        get => _minimumDurationSeconds;
        set { _minimumDurationSeconds = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// A section is timed as a block when it is a demo or Q&amp;A, or when it has no slides. Slides
    /// is clamped at 0, so "&lt;= 0" only ever matches 0.
    /// </summary>
    public bool IsTimeBlock => SectionType is PresentationSectionType.Demo or PresentationSectionType.QA || Slides <= 0;
    public bool CanGrow
    {
        get => _canGrow;
        // Flexibility and its label, accent and icon are all derived from this flag, so they are
        // raised along with it.
        set { _canGrow = value; OnPropertyChanged(); OnPropertyChanged(nameof(Flexibility)); OnPropertyChanged(nameof(FlexibilityLabel)); OnPropertyChanged(nameof(FlexibilityAccentHex)); OnPropertyChanged(nameof(FlexibilityIconGeometry)); }
    }
    public bool CanShrink
    {
        get => _canShrink;
        set { _canShrink = value; OnPropertyChanged(); OnPropertyChanged(nameof(Flexibility)); OnPropertyChanged(nameof(FlexibilityLabel)); OnPropertyChanged(nameof(FlexibilityAccentHex)); OnPropertyChanged(nameof(FlexibilityIconGeometry)); }
    }

    /// <summary>
    /// Falls back to 300 seconds whenever the text fails to parse or is rejected because allowZero
    /// is false. ToSection therefore always gets a number.
    /// </summary>
    public int DurationSeconds => DurationInput.TryParseSeconds(DurationText, out var s, allowZero: false) ? s : 300;

    /// <summary>
    /// Seconds are turned back into text through DurationInput.FormatSeconds, so the row's text and
    /// its DurationSeconds go through the same helper.
    /// </summary>
    public static SectionRow FromSection(PresentationSection s, int rowNumber) => new()
    {
        RowNumber = rowNumber,
        Name = s.Name, DurationText = DurationInput.FormatSeconds(s.DurationSeconds),
        ColorHex = s.ColorHex, Slides = s.Slides,
        SectionType = s.SectionType,
        MinimumDurationSeconds = s.MinimumDurationSeconds,
        PowerPointSectionFirstSlideId = s.PowerPointSectionFirstSlideId,
        CanGrow = s.CanGrow,
        CanShrink = s.CanShrink
    };

    public PresentationSection ToSection()
    {
        // A blank colour becomes the default green, and any other value is trimmed. For example "
        // ff8800 " becomes "ff8800" here and then "#ff8800" below.
        var hex = string.IsNullOrWhiteSpace(ColorHex) ? "#4CAF50" : ColorHex.Trim();
        return new()
        {
            Name = Name,
            DurationSeconds = DurationSeconds,
            ColorHex = hex.StartsWith('#') ? hex : "#" + hex,
            Slides = Slides,
            SectionType = SectionType,
            MinimumDurationSeconds = MinimumDurationSeconds,
            PowerPointSectionFirstSlideId = PowerPointSectionFirstSlideId,
            CanGrow = CanGrow,
            CanShrink = CanShrink
        };
    }

    /// <summary>
    /// Negative minutes are clamped to 0 before being turned into seconds, for example 90 gives
    /// 5400 seconds for FormatSeconds.
    /// </summary>
    public static string FormatDurationMinutes(int totalMinutes) => DurationInput.FormatSeconds(Math.Max(0, totalMinutes) * 60);
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters that pass no argument
    /// announce themselves.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    /// <summary>
    /// New rows start as "Section", "00:05", green, one slide, and free to grow and shrink.
    /// </summary>
    private string _name = "Section";
    private string _durationText = "00:05";
    private string _colorHex = "#4CAF50";
    private int _slides = 1;
    private bool _canGrow = true;
    private bool _canShrink = true;
}

/// <summary>
/// A picker option for a section kind. Its icon is parsed once in the constructor, while the static
/// GetIconGeometry parses a fresh Geometry on every call, as SectionRow does on each read.
/// </summary>
public sealed class SectionTypeChoice
{
    private const string SlidesIconData = "M1152 128q124 0 238 32t214 90 181 140 140 181 91 214 32 239q0 124-32 238t-90 214-140 181-181 140-214 91-239 32q-110 0-215-26t-199-75-176-121-145-162H85q-35 0-60-25t-25-60V597q0-35 25-60t60-25h332q63-90 144-161t176-121 200-76 215-26zm64 131v701h701q-12-140-70-262t-152-216-217-152-262-71zM767 905q0-58-19-99t-54-68-80-38-100-12H243v671h157v-234h106q49 0 95-14t84-42 59-69 23-95zm385 887q100 0 193-24t175-70 152-109 121-142 84-170 40-190h-828V259q-148 12-279 77T580 512h359q35 0 60 25t25 60v854q0 35-25 60t-60 25H580q55 61 120 108t139 81 152 50 161 17zM496 819q49 0 78 19t29 72q0 23-10 37t-27 24-36 12-38 4h-92V819h96z";
    private const string DemoIconData = "M20 2v12l10-6z M28 14v8H4V6h10V4H4a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h8v4H8v2h16v-2h-4v-4h8a2 2 0 0 0 2-2v-8zM18 28h-4v-4h4z";
    private const string QaIconData = "M1792 384h128v1280h-256v384l-384-384H768l128-128h437l203 203v-203h256zM768 1408l-384 384v-384H0V0h1664v1408zm-640-128h384v203l203-203h821V128H128zm640-128v-128h128v128zm64-768q-27 0-50 10t-40 27t-28 41t-10 50H576q0-53 20-99t55-82t81-55t100-20q53 0 99 20t82 55t55 81t20 100q0 46-14 81t-37 65t-52 57t-59 58q-20 20-25 42t-6 47v16q0 8 1 18H768v-48q0-46 14-81t35-63t47-50t46-45t36-45t14-52q0-27-10-50t-27-40t-41-28t-50-10";
    public SectionTypeChoice(PresentationSectionType value, string label, string accentHex)
    {
        Value = value;
        Label = label;
        AccentHex = accentHex;
        IconGeometry = GetIconGeometry(value);
    }
    public PresentationSectionType Value { get; }
    public string Label { get; }
    public string AccentHex { get; }
    public Geometry IconGeometry { get; }
    /// <summary>
    /// Any value other than Demo or QA, including unknown enum values, gets the slides icon.
    /// </summary>
    public static Geometry GetIconGeometry(PresentationSectionType value) => Geometry.Parse(value switch
    {
        PresentationSectionType.Demo => DemoIconData,
        PresentationSectionType.QA => QaIconData,
        _ => SlidesIconData
    });
}

/// <summary>
/// Same shape as SectionTypeChoice, but for flexibility rules. Values other than Fixed, GrowOnly
/// and ShrinkOnly get the Flexible icon.
/// </summary>
public sealed class SectionFlexibilityChoice
{
    private const string FixedIconData = "M7,10 L17,10 L17,20 L7,20 Z M9,10 L9,7 C9,4.8 10.8,3 12,3 C14.2,3 15,4.8 15,7 L15,10 L13,10 L13,7 C13,6 12.8,5 12,5 C11.2,5 11,6 11,7 L11,10 Z";
    private const string FlexibleIconData = "M12,3 L17,8 L14,8 L14,16 L17,16 L12,21 L7,16 L10,16 L10,8 L7,8 Z";
    private const string GrowOnlyIconData = "M12,3 L17,8 L14,8 L14,21 L10,21 L10,8 L7,8 Z";
    private const string ShrinkOnlyIconData = "M12,21 L7,16 L10,16 L10,3 L14,3 L14,16 L17,16 Z";

    public SectionFlexibilityChoice(SectionFlexibility value, string label, string accentHex)
    {
        Value = value;
        Label = label;
        AccentHex = accentHex;
        IconGeometry = GetIconGeometry(value);
    }

    public SectionFlexibility Value { get; }
    public string Label { get; }
    public string AccentHex { get; }
    public Geometry IconGeometry { get; }

    public static Geometry GetIconGeometry(SectionFlexibility value) => Geometry.Parse(value switch
    {
        SectionFlexibility.Fixed => FixedIconData,
        SectionFlexibility.GrowOnly => GrowOnlyIconData,
        SectionFlexibility.ShrinkOnly => ShrinkOnlyIconData,
        _ => FlexibleIconData
    });
}

/// <summary>
/// A value-equal pair of a first-slide id and a zero-based target index.
/// </summary>
internal readonly record struct PowerPointSectionMove(int FirstSlideId, int TargetIndex0Based);

public class SpeakerRow : INotifyPropertyChanged
{
    /// <summary>
    /// Every new row gets its own GUID string, and FromSpeaker overwrites it with the stored id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    private string? _avatarDataUrl;
    private bool _isEditing;
    public string Name
    {
        get => _name;
        set
        {
            _name = value;
            OnPropertyChanged();
            // Auto-regenerate initials as the user types.
            var autoInit = Speaker.GenerateInitials(_previousName);
            // Initials are only replaced while they are empty or still match that generated value.
            // Initials the user typed by hand differ from it and are kept.
            if (string.IsNullOrWhiteSpace(_initials) || _initials == autoInit)
                Initials = Speaker.GenerateInitials(value);
            // Remembered so the next edit compares against this name rather than an older one.
            _previousName = value;
        }
    }
    /// <summary>
    /// Stored in upper case, so typed lowercase initials show capitalised.
    /// </summary>
    public string Initials { get => _initials; set { _initials = value.ToUpperInvariant(); OnPropertyChanged(); } }
    public string ColorHex { get => _colorHex; set { _colorHex = value; OnPropertyChanged(); } }
    public string? AvatarDataUrl
    {
        get => _avatarDataUrl;
        set { _avatarDataUrl = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAvatar)); }
    }
    public bool HasAvatar => !string.IsNullOrWhiteSpace(AvatarDataUrl);
    public bool IsEditing { get => _isEditing; set { _isEditing = value; OnPropertyChanged(); } }
    public string EditError { get => _editError; set { _editError = value; OnPropertyChanged(); } }

    /// <summary>
    /// Same colour handling as sections, but the blank default is blue. A value without '#' gets
    /// one added after trimming.
    /// </summary>
    public Speaker ToSpeaker() => new()
    {
        Id = Id, Name = Name, Initials = Initials,
        ColorHex = string.IsNullOrWhiteSpace(ColorHex) ? "#1E88E5" : (ColorHex.Trim().StartsWith('#') ? ColorHex.Trim() : "#" + ColorHex.Trim()),
        AvatarDataUrl = AvatarDataUrl
    };

    public static SpeakerRow FromSpeaker(Speaker sp) => new()
    {
        Id = sp.Id, Name = sp.Name, Initials = sp.Initials, ColorHex = sp.ColorHex,
        AvatarDataUrl = sp.AvatarDataUrl, _previousName = sp.Name
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    private string _name = "";
    private string _initials = "";
    private string _colorHex = "#1E88E5";
    private string _editError = "";
    private string _previousName = "";
}

public class BreakRow : INotifyPropertyChanged
{
    private int _breakSlideIndex;
    private int _breakSlideId;
    private int _rowNumber;
    public int RowNumber
    {
        get => _rowNumber;
        set { _rowNumber = value; OnPropertyChanged(); }
    }
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
    /// <summary>
    /// DurationMinutes is computed from this text, so it is raised as well.
    /// </summary>
    public string DurationText { get => _durationText; set { _durationText = value; OnPropertyChanged(); OnPropertyChanged(nameof(DurationMinutes)); } }
    /// <summary>
    /// Unparseable or rejected text falls back to 15 minutes. Otherwise the parsed seconds are
    /// reduced to whole minutes by DurationInput.
    /// </summary>
    public int DurationMinutes => DurationInput.TryParseSeconds(DurationText, out var s, allowZero: false) ? DurationInput.SecondsToWholeMinutes(s) : 15;
    public string SpecificTimeText { get => _specificTimeText; set { _specificTimeText = value; OnPropertyChanged(); } }
    /// <summary>
    /// Both the slide index and id are clamped at zero.
    /// </summary>
    public int BreakSlideIndex { get => _breakSlideIndex; set { _breakSlideIndex = Math.Max(0, value); OnPropertyChanged(); } }
    public int BreakSlideId { get => _breakSlideId; set { _breakSlideId = Math.Max(0, value); OnPropertyChanged(); } }

    /// <summary>
    /// Minutes are turned into seconds so the text uses the same format as section rows. A set
    /// clock time shows as 24-hour HH:mm, and no time shows as empty text.
    /// </summary>
    public static BreakRow FromBreak(PresentationBreak b, int rowNumber) => new()
    {
        RowNumber = rowNumber,
        Name = b.Name,
        DurationText = DurationInput.FormatSeconds(Math.Max(0, b.DurationMinutes) * 60),
        SpecificTimeText = b.SpecificTime?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? "",
        BreakSlideIndex = b.BreakSlideIndex,
        BreakSlideId = b.BreakSlideId
    };

    /// <summary>
    /// A blank name becomes "Break", and any other name is trimmed. A clock time that cannot be
    /// parsed becomes null and is dropped without an error.
    /// </summary>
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
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Accepts 24-hour times such as "14:30", and 12-hour times with AM/PM with or without a
        // space, such as "2:30 PM" or "2:30PM". Hour-only forms such as "2 PM" read as 14:00.
        string[] formats =
        {
            "H:mm", "HH:mm",
            "h:mm tt", "hh:mm tt", "h:mmtt", "hh:mmtt",
            "h tt", "hh tt", "htt", "hhtt"
        };
        // AllowWhiteSpaces tolerates extra spaces, and text matching none of the formats yields
        // null.
        return TimeOnly.TryParseExact(text, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var parsed)
            ? parsed : null;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Same notification helper as the other rows: the caller's member name is used when none is
    /// given.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    /// <summary>
    /// New breaks start as "Break", fifteen minutes long, with no fixed clock time.
    /// </summary>
    private string _name = "Break";
    private string _durationText = "00:15";
    private string _specificTimeText = "";
}
