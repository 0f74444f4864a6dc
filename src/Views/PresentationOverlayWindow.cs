/*
 * Shows a window that matches the presentation bounds, is topmost and never activated, and draws
 * timing markers through one child canvas. Callers position it with MoveToPresentationBounds and
 * push every marker value at once through UpdateOverlay, which then asks for one redraw. Once the
 * native window exists, MakeClickThrough adds Win32 extended styles. PresentationOverlayCanvas
 * lays out a bottom row of tiles: the current speaker at the left, and the timer plus the next
 * speaker stacked leftward from the right edge.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Timerinator.Controls;

namespace Timerinator.Views;

/// <summary>
/// Borderless, always-on-top, click-through overlay that floats over a presentation
/// and draws speaker-colour tiles and/or the section timer. The extended styles
/// WS_EX_TRANSPARENT, WS_EX_TOOLWINDOW and WS_EX_NOACTIVATE let input pass through,
/// hide the window from alt-tab and the taskbar, and keep it from taking focus.
/// </summary>
public sealed class PresentationOverlayWindow : Window
{
    /// <summary>
    /// GWL_EXSTYLE is the Win32 index of the extended-style word that GetWindowLong and
    /// SetWindowLong read and write, and the WS_EX values are bit flags ORed into it.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_TOOLWINDOW = 0x80;
    private const int WS_EX_NOACTIVATE = 0x08000000;

    private readonly PresentationOverlayCanvas _canvas = new();

    public PresentationOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Focusable = false;
        // IsHitTestVisible only affects WPF hit testing; clicks pass through to other windows at
        // the OS level because of WS_EX_TRANSPARENT.
        IsHitTestVisible = false;
        Content = _canvas;

        // The window handle exists only once SourceInitialized fires, so the styles can't be set
        // in the constructor.
        SourceInitialized += (_, _) => MakeClickThrough();
    }

    /// <summary>Push the current marker state and ask WPF to redraw.</summary>
    public void UpdateOverlay(bool showSpeaker, Color? currentSpeakerColor, Color? nextSpeakerColor, bool showTimer, double sectionProgress, bool isOvertime, double slideElapsedSeconds, double slideMaximumSeconds, double overlayScale)
    {
        // These are plain properties that don't trigger a redraw, so InvalidateVisual at the end
        // asks for a single OnRender after every value is set.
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

    /// <summary>Size/position the window to the given presentation rect.</summary>
    public void MoveToPresentationBounds(Rect bounds)
    {
        Left = bounds.Left;
        Top = bounds.Top;
        Width = bounds.Width;
        Height = bounds.Height;
    }

    private void MakeClickThrough()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // A read-modify-write keeps the extended styles WPF has already set, such as the layered
        // style that AllowsTransparency needs.
        var ex = GetWindowLong(handle, GWL_EXSTYLE);
        SetWindowLong(handle, GWL_EXSTYLE,
            ex | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE);
    }

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
}

/// <summary>Draws the speaker tiles (current on the left, next on the right) and/or the
/// section timer: a progress pie, or a vertical bar when a slide maximum is set.</summary>
internal sealed class PresentationOverlayCanvas : FrameworkElement
{
    public bool ShowSpeaker { get; set; }
    public double OverlayScale { get; set; } = 1.0;
    public Color? CurrentSpeakerColor { get; set; }
    public Color? NextSpeakerColor { get; set; }
    public bool ShowTimer { get; set; }
    public double SectionProgress { get; set; }
    public bool IsOvertime { get; set; }
    public double SlideElapsedSeconds { get; set; }
    public double SlideMaximumSeconds { get; set; }

    /// <summary>
    /// This is the tile edge at scale 1; OnRender multiplies it, and the gap, by the clamped
    /// OverlayScale.
    /// </summary>
    private const double TileSize = 10.125; // 13.5 * 0.75
    private const double TileGap = 0.75;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        // For example, OverlayScale 2 gives a 20.25-unit tile and a 1.5-unit gap, and values below
        // 1 or above 4 are clamped to those limits.
        var scale = Math.Clamp(OverlayScale, 1.0, 4.0);
        var tileSize = TileSize * scale;
        var gap = TileGap * scale;
        var width = ActualWidth;
        var height = ActualHeight;
        // Nothing is drawn while the canvas is too small to hold one tile.
        if (width < tileSize || height < tileSize)
        {
            return;
        }

        var y = height - tileSize;
        if (ShowSpeaker && CurrentSpeakerColor is { } currentSpeakerColor)
        {
            DrawSpeakerSquare(dc, new Rect(0, y, tileSize, tileSize), currentSpeakerColor, scale);
        }

        // The right side is laid out right to left: the timer sits at the edge, then a gap, then
        // the next-speaker tile.
        var rightEdge = width;
        if (ShowTimer)
        {
            if (SlideMaximumSeconds > 0)
            {
                // At scale 1 the bar is max(7.59, 18) = 18 wide and min(height, max(50.6, 120))
                // tall, at most 120, so it rises above the tile row; at scale 2 it is 36 by up to
                // 240.
                var minimumTimerWidth = Math.Max(tileSize * 0.75, 18 * scale);
                rightEdge -= minimumTimerWidth;
                var barHeight = Math.Min(height, Math.Max(tileSize * 5, 120 * scale));
                // Math.Max(0, …) keeps the rectangles from starting left of or above the canvas,
                // so on a narrow canvas they can overlap the current-speaker tile.
                DrawSlideTimerBar(dc, new Rect(Math.Max(0, rightEdge), Math.Max(0, height - barHeight), minimumTimerWidth, barHeight), scale);
                rightEdge -= gap;
            }
            else
            {
                rightEdge -= tileSize;
                DrawTimerPie(dc, new Rect(Math.Max(0, rightEdge), y, tileSize, tileSize), scale);
                rightEdge -= gap;
            }
        }

        // With a timer shown, the next tile's right edge sits at width minus the timer width minus
        // one gap.
        if (ShowSpeaker && NextSpeakerColor is { } nextSpeakerColor)
        {
            rightEdge -= tileSize;
            DrawSpeakerSquare(dc, new Rect(Math.Max(0, rightEdge), y, tileSize, tileSize), nextSpeakerColor, scale);
        }

    }

    private void DrawTimerPie(DrawingContext dc, Rect rect, double scale)
    {
        var center = new Point(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);
        var radius = rect.Width / 2;

        var track = new SolidColorBrush(Color.FromArgb(145, 20, 20, 24));
        var remaining = new SolidColorBrush(IsOvertime
            ? Color.FromArgb(235, 229, 57, 53)
            : Color.FromArgb(210, 255, 255, 255));
        var border = new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), scale);
        // A frozen brush or pen can't change, and WPF doesn't need to track it for changes while
        // drawing.
        track.Freeze(); remaining.Freeze(); border.Freeze();

        dc.DrawEllipse(track, border, center, radius, radius);
        // For example, progress 0.25 gives a 90° wedge from 12 o'clock to 3 o'clock.
        var sweep = Math.Clamp(SectionProgress, 0, 1) * 360.0;
        // A full sweep is drawn as a whole ellipse because an arc whose two ends meet draws
        // nothing, and sweeps of 0.1° or less leave only the track.
        if (sweep >= 359.5)
        {
            dc.DrawEllipse(remaining, null, center, radius, radius);
        }
        else if (sweep > 0.1)
        {
            dc.DrawGeometry(remaining, null, PieSector(center, radius, 0, sweep));
        }
    }

    private void DrawSlideTimerBar(DrawingContext dc, Rect rect, double scale)
    {
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }
        // The floor of one second avoids dividing by zero when the maximum is tiny.
        var maximumSeconds = Math.Max(1d, SlideMaximumSeconds);
        // For example, a 60-second maximum with 45 seconds elapsed leaves 15 seconds and a
        // progress of 0.25; a negative elapsed time counts as 0.
        var remainingSeconds = Math.Max(0d, maximumSeconds - Math.Max(0d, SlideElapsedSeconds));
        var progress = Math.Clamp(remainingSeconds / maximumSeconds, 0d, 1d);
        // Overtime starts only once elapsed time passes the maximum, so 60 of 60 seconds is not
        // yet overtime.
        var isOvertime = SlideElapsedSeconds > maximumSeconds;
        // The blink state is read at render time, so it changes only when UpdateOverlay causes
        // another redraw.
        var safeBlinkOn = TimerDisplay.GetSafeBlinkOn(DateTimeOffset.UtcNow);
        var isOrangeWarning = !isOvertime
            && TimerDisplay.IsPreOvertimeWarning(TimeSpan.FromSeconds(remainingSeconds), TimeSpan.FromSeconds(maximumSeconds));
        // Red wins when overtime and the blink is on; amber comes next, and when overtime with the
        // blink off the warning is false, so the colour falls back to white.
        var fill = isOvertime && safeBlinkOn
            ? Color.FromArgb(245, 229, 57, 53)
            : isOrangeWarning
                ? Color.FromArgb(245, 255, 193, 7)
                : Color.FromArgb(230, 255, 255, 255);
        var track = new SolidColorBrush(Color.FromArgb(180, 20, 20, 24));
        var solidFill = new SolidColorBrush(fill);
        var border = new Pen(new SolidColorBrush(Color.FromArgb(175, 255, 255, 255)), Math.Max(1, scale));
        track.Freeze(); solidFill.Freeze(); border.Freeze();

        dc.DrawRoundedRectangle(track, border, rect, 3 * scale, 3 * scale);
        // The fill is anchored to the bottom, so the bar drains downward as time runs out.
        var fillHeight = Math.Max(0, rect.Height * progress);
        if (fillHeight > 0)
        {
            dc.DrawRoundedRectangle(solidFill, null, new Rect(rect.Left, rect.Bottom - fillHeight, rect.Width, fillHeight), 3 * scale, 3 * scale);
        }
    }

    /// <summary>Solid speaker tile with a light border.</summary>
    private static void DrawSpeakerSquare(DrawingContext dc, Rect rect, Color color, double scale)
    {
        // The speaker colour's own alpha is replaced by a fixed 215.
        var fill = new SolidColorBrush(Color.FromArgb(215, color.R, color.G, color.B));
        fill.Freeze();
        var border = new Pen(new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), scale);
        border.Freeze();
        dc.DrawRectangle(fill, border, rect);
    }

    /// <summary>Pie wedge from <paramref name="startDeg"/> sweeping clockwise.</summary>
    private static Geometry PieSector(Point center, double radius, double startDeg, double sweepDeg)
    {
        // Subtracting 90° puts 0° at 12 o'clock, and because screen y grows downward, larger
        // angles run clockwise; for centre (10,10), radius 10 and a 90° sweep, start is (10,0) and
        // end is (20,10).
        var startRad = (startDeg - 90) * Math.PI / 180;
        var endRad = (startDeg + sweepDeg - 90) * Math.PI / 180;
        var start = new Point(center.X + radius * Math.Cos(startRad), center.Y + radius * Math.Sin(startRad));
        var end = new Point(center.X + radius * Math.Cos(endRad), center.Y + radius * Math.Sin(endRad));

        var figure = new PathFigure { StartPoint = center, IsClosed = true, IsFilled = true };
        figure.Segments.Add(new LineSegment(start, isStroked: true));
        // isLargeArc must be set above 180° or the ArcSegment would take the shorter arc between
        // the same two points.
        figure.Segments.Add(new ArcSegment(
            end, new Size(radius, radius), 0,
            isLargeArc: sweepDeg > 180, SweepDirection.Clockwise, isStroked: true));
        figure.Segments.Add(new LineSegment(center, isStroked: true));

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        geometry.Freeze();
        return geometry;
    }

}
