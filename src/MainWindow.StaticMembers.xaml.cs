/*
 * Collects shared pieces of the main window class: timing constants, two colour palettes, a
 * bindable flag for hiding presentation chrome, lazily built chime and taskbar overlay images, and
 * small records describing PowerPoint choices and display screens. The sound and images are built
 * only on first use and then reused for the rest of the process.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Net.Sockets;
using System.Net.Http;
using System.Windows.Input;
using System.Media;
using Timerinator.Controls;
using Timerinator.Services;
using Timerinator.Services.PowerPoint;
using Task = System.Threading.Tasks.Task;

namespace Timerinator;

public partial class MainWindow : Window
{
    /// <summary>
    /// A routed command, so menu items, buttons and key bindings can all raise the same action;
    /// MainWindow is its owner type.
    /// </summary>
    public static readonly RoutedUICommand NewPowerPointTimerCommand = new(
        "New PowerPoint timer",
        nameof(NewPowerPointTimerCommand),
        typeof(MainWindow));
    private static readonly TimeSpan PowerPointInactiveStatusGrace = TimeSpan.FromMilliseconds(1200);
    private static readonly TimeSpan PresentationChromeHideDelay = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan AppInitiatedPowerPointChangeNotificationSuppression = TimeSpan.FromSeconds(30);
	/// <summary>
	/// Twelve hex RGB colours for sections.
	/// </summary>
	private static readonly string[] DefaultSectionColors =
	[
		"#E53935",
		"#1E88E5",
		"#43A047",
		"#FB8C00",
		"#8E24AA",
		"#00ACC1",
		"#FFB300",
		"#6D4C41",
		"#E91E63",
		"#00BCD4",
		"#9CCC65",
		"#FF7043"
	];
	/// <summary>
	/// Eight hex colours, kept separate from the section palette and in a different order.
	/// </summary>
	private static readonly string[] EmbeddedSpeakerFallbackColors =
	[
		"#1E88E5",
		"#E53935",
		"#43A047",
		"#8E24AA",
		"#FB8C00",
		"#00ACC1",
		"#D81B60",
		"#6D4C41"
	];
    /// <summary>
    /// Registered as a dependency property so XAML can bind or trigger on it; it defaults to false,
    /// so chrome is shown until something sets it.
    /// </summary>
    public static readonly DependencyProperty IsPresentationChromeHiddenProperty =
        DependencyProperty.Register(
            nameof(IsPresentationChromeHidden),
            typeof(bool),
            typeof(MainWindow),
            new PropertyMetadata(false));
    private static readonly TimeSpan CurrentSpeakerTimeChimeRepeatInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Lazy runs its factory once, on the first Value access, and is thread-safe by default, so
    /// nothing is loaded if the chime never plays.
    /// </summary>
    private static readonly Lazy<SoundPlayer> CurrentSpeakerTimeChimePlayer = new(CreateCurrentSpeakerTimeChimePlayer);
    /// <summary>
    /// Nullable, so the factory may yield no image, and callers must cope with having no overlay.
    /// </summary>
    private static readonly Lazy<ImageSource?> PausedTaskbarOverlay = new(CreatePausedTaskbarOverlay);
    private static readonly Lazy<ImageSource?> OvertimeTaskbarOverlay = new(CreateOvertimeTaskbarOverlay);

    /// <summary>
    /// Describes one presentation offered for connection, with its status text.
    /// </summary>
    internal sealed record PowerPointTimerPresentationOption(
        string Title,
        string? FullPath,
        bool HasTimerData,
        bool CanConnect,
        string StatusText)
    {
        /// <summary>
        /// For example, Title "Deck", StatusText "Ready" and a blank or whitespace path give "Deck
        /// - Ready"; with path "C:\a.pptx" the result is "Deck - Ready (C:\a.pptx)".
        /// </summary>
        public string DisplayText => string.IsNullOrWhiteSpace(FullPath)
            ? $"{Title} - {StatusText}"
            : $"{Title} - {StatusText} ({FullPath})";
    }

    /// <summary>
    /// Keeps a display's full bounds and its working area side by side, so placement code can
    /// choose either one.
    /// </summary>
    private sealed record OverlayScreenInfo(
        string DeviceName,
        Rect Bounds,
        Rect WorkingArea,
        bool IsPrimary);

    private sealed partial record PowerPointSyncSnapshot(
        IReadOnlyList<PptSectionInfo> Sections,
        PptNotesData Notes);
}
