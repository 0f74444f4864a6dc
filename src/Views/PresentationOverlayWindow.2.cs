using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Timerinator.Views;

/// <summary>
/// Transparent click-through overlay shown across the selected PowerPoint
/// presentation.
/// </summary>
public sealed class PresentationOverlayWindow : Window
{
    private readonly PresentationOverlayCanvas _canvas = new();

    public PresentationOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        // WPF only accepts AllowsTransparency together with WindowStyle.None.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Focusable = false;
        IsHitTestVisible = false;
        Content = _canvas;
        // The extended styles need the native window handle, which only exists once
        // SourceInitialized has fired.
        SourceInitialized += (_, _) => MakeClickThrough();
    }

    /// <summary>
    /// The canvas values are plain properties with no change notification, so the canvas is only
    /// redrawn because this method invalidates it after setting them all.
    /// </summary>
    public void UpdateOverlay(bool showSpeaker, Color? currentSpeakerColor, Color? nextSpeakerColor, bool showTimer,
        double sectionProgress, bool isOvertime, double slideElapsedSeconds, double slideMaximumSeconds, double overlayScale)
    {
        _canvas.ShowSpeaker = showSpeaker;
        _canvas.CurrentSpeakerColor = currentSpeakerColor;
        _canvas.NextSpeakerColor = nextSpeakerColor;
        _canvas.ShowTimer = showTimer;
        _canvas.SectionProgress = sectionProgress;
        _canvas.IsOvertime = isOvertime;
        _canvas.SlideElapsedSeconds = slideElapsedSeconds;
        _canvas.SlideMaximumSeconds = slideMaximumSeconds;
        _canvas.OverlayScale = overlayScale;
        _canvas.InvalidateVisual();
    }

    public void MoveToPresentationBounds(Rect bounds)
    {
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
    }

    private void MakeClickThrough()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        var style = GetWindowLong(hwnd, GWL_EXSTYLE);
        // WS_EX_TRANSPARENT lets mouse input fall through to the slideshow underneath, because
        // IsHitTestVisible only affects WPF hit testing. WS_EX_TOOLWINDOW keeps the overlay out of
        // the Alt+Tab list, and WS_EX_NOACTIVATE stops it from taking focus from the presentation.
        _ = SetWindowLong(hwnd, GWL_EXSTYLE, style | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
    }

    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x00000020;
    private const int WS_EX_TOOLWINDOW = 0x00000080;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}

internal sealed class PresentationOverlayCanvas : System.Windows.FrameworkElement
{
    // Base geometry is tuned for the smallest comfortable presentation overlay.
    // The user can scale it up; 1.0 remains the original maximum-density layout.
    private const double TileSize = 10.125;
    private const double TileGap = 0.75;

    /// <summary>Multiplier applied by the operator (1 = original, 3 = three times).</summary>
    public double OverlayScale { get; set; } = 1.0;
    public bool ShowSpeaker { get; set; }
    public Color? CurrentSpeakerColor { get; set; }
    public Color? NextSpeakerColor { get; set; }
    public bool ShowTimer { get; set; }
    public double SectionProgress { get; set; }
    public bool IsOvertime { get; set; }
    public double SlideElapsedSeconds { get; set; }
    public double SlideMaximumSeconds { get; set; }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        // The scale is clamped to 1–4, so the tile is 10.125 to 40.5 and the gap is 0.75 to 3.
        var userScale = Math.Clamp(OverlayScale, 1d, 4d);
        var tile = (TileSize * userScale);
        var gap = (TileGap * userScale);
        var width = ActualWidth;
        var height = ActualHeight;
        // An area smaller than one tile draws nothing at all.
        if (width < tile || height < tile)
        {
            return;
        }

        var y = height - tile;

        // The speaker squares keep their original anchors: current speaker at
        // the lower-left and next speaker at the lower-right.
        if (ShowSpeaker && CurrentSpeakerColor is { } currentColor)
        {
            DrawSpeakerSquare(dc, new Rect(0, y, tile, tile), currentColor, userScale);
        }

        // The right-hand items are laid out from right to left, with timerRight as a moving
        // cursor: the timer first, then the next speaker square to its left.
        var timerRight = width;

        if (ShowTimer)
        {
            if (SlideMaximumSeconds > 0d)
            {
                // At scale 1 on a 1920-wide overlay this is min(1056, max(70.875, 220)) = 220.
                var barWidth = Math.Min(width * 0.55, Math.Max(tile * 7d, 220d * userScale));
                timerRight -= barWidth;
                var barHeight = Math.Min(height, tile * 2.2);
                // The Math.Max calls stop a rect from starting left of the window when the overlay
                // is narrow.
                DrawSlideTimerBar(dc, new Rect(Math.Max(0d, timerRight), Math.Max(0d, height - barHeight), barWidth, barHeight), userScale);
                timerRight -= gap;
            }
            else
            {
                timerRight -= tile;
                DrawTimerPie(dc, new Rect(Math.Max(0d, timerRight), y, tile, tile), userScale);
                timerRight -= gap;
            }
        }

        if (ShowSpeaker && NextSpeakerColor is { } nextColor)
        {
            timerRight -= tile;
            DrawSpeakerSquare(dc, new Rect(Math.Max(0d, timerRight), y, tile, tile), nextColor, userScale);
        }
    }

    private void DrawTimerPie(DrawingContext dc, Rect rect, double scale)
    {
        var center = new Point(rect.X + rect.Width / 2d, rect.Y + rect.Height / 2d);
        var radius = rect.Width / 2d;
        var background = new SolidColorBrush(Color.FromArgb(145, 20, 20, 24));
        var foreground = new SolidColorBrush(IsOvertime
            ? Color.FromArgb(235, 229, 57, 53)
            : Color.FromArgb(210, 255, 255, 255));
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), scale);
        background.Freeze();
        foreground.Freeze();
        pen.Freeze();
        dc.DrawEllipse(background, pen, center, radius, radius);

        // For example, a progress of 0.25 gives a 90° sector.
        var sweep = Math.Clamp(SectionProgress, 0d, 1d) * 360d;
        // An arc whose start and end points coincide renders nothing, so a near-full sweep is
        // drawn as a whole ellipse.
        if (sweep >= 359.5)
        {
            dc.DrawEllipse(foreground, null, center, radius, radius);
            return;
        }

        // Sweeps of 0.1° or less are skipped, leaving only the background disc.
        if (sweep > 0.1)
        {
            dc.DrawGeometry(foreground, null, PieSector(center, radius, 0, sweep));
        }
    }

    private void DrawSlideTimerBar(DrawingContext dc, Rect rect, double scale)
    {
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        // At least 1 second, so the division below can never be by zero.
        var total = Math.Max(1d, SlideMaximumSeconds);
        // This is the fraction left. With a maximum of 60 and 15 elapsed, the bar is 0.75 full. It
        // is 0 once time runs out.
        var remaining = Math.Clamp((total - Math.Max(0d, SlideElapsedSeconds)) / total, 0d, 1d);
        var isOvertime = SlideElapsedSeconds > total;
        // The overtime bar is red during the first half of each wall-clock second and white
        // otherwise. The colour only changes when a render happens.
        var blinkIsOn = DateTime.Now.Millisecond < 500;
        var barColor = isOvertime && blinkIsOn
            ? Color.FromArgb(245, 229, 57, 53)
            : Color.FromArgb(230, 255, 255, 255);

        var background = new SolidColorBrush(Color.FromArgb(180, 20, 20, 24));
        var foreground = new SolidColorBrush(barColor);
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(175, 255, 255, 255)), Math.Max(1d, scale));
        background.Freeze();
        foreground.Freeze();
        pen.Freeze();

        var outer = new Rect(rect.Left, rect.Top, rect.Width, rect.Height);
        dc.DrawRoundedRectangle(background, pen, outer, 3d * scale, 3d * scale);

        var fillWidth = Math.Max(0d, outer.Width * remaining);
        if (fillWidth > 0d)
        {
            dc.DrawRoundedRectangle(foreground, null,
                new Rect(outer.Left, outer.Top, fillWidth, outer.Height), 3d * scale, 3d * scale);
        }
    }

    private static void DrawSpeakerSquare(DrawingContext dc, Rect rect, Color color, double scale)
    {
        var brush = new SolidColorBrush(Color.FromArgb(215, color.R, color.G, color.B));
        brush.Freeze();
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), scale);
        pen.Freeze();
        dc.DrawRectangle(brush, pen, rect);
    }

    private static Geometry PieSector(Point center, double radius, double startDeg, double sweepDeg)
    {
        // Subtracting 90 puts 0° at the top. With y pointing down, a clockwise sweep then runs
        // through the right-hand side first.
        double ToRad(double deg) => (deg - 90d) * Math.PI / 180d; // -90 so 0° = top
        var startRad = ToRad(startDeg);
        var endRad = ToRad(startDeg + sweepDeg);

        var p0 = new Point(center.X + radius * Math.Cos(startRad),
                           center.Y + radius * Math.Sin(startRad));
        var p1 = new Point(center.X + radius * Math.Cos(endRad),
                           center.Y + radius * Math.Sin(endRad));

        var figure = new PathFigure { StartPoint = center, IsClosed = true, IsFilled = true };
        figure.Segments.Add(new LineSegment(p0, isStroked: true));
        figure.Segments.Add(new ArcSegment(p1, new Size(radius, radius), 0,
            isLargeArc: sweepDeg > 180, sweepDirection: SweepDirection.Clockwise, isStroked: true));
        figure.Segments.Add(new LineSegment(center, isStroked: true));

        var geom = new PathGeometry();
        geom.Figures.Add(figure);
        geom.Freeze();
        return geom;
    }
}
