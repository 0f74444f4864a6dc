/*
 * Draws the presenter's timer and turns pointer movement into hover highlights and tooltips.
 * OnRender lays out a centre circle above an overview bar and fills it as a pie for the
 * delayed-start countdown, a running break or the current section. It then draws the speaker ring,
 * markers and callouts, the overview bar, the status indicator and any floating label. Those draw
 * calls leave hit regions in shared lists, which OnMouseMove tests in a fixed priority order
 * before it sets the cursor, the floating label and the hover indices. Each hover change calls
 * InvalidateVisual, so the next render shows it, and renders that run slowly are logged at a
 * limited rate.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Timerinator.Services.Sync;
using Timerinator.ViewModels;

namespace Timerinator.Controls;

public partial class TimerDisplay : FrameworkElement
{
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        // Only a redraw is needed, because focus changes nothing in the layout or in the hit
        // regions.
        base.OnGotKeyboardFocus(e);
        InvalidateVisual();
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The view model is read once into a local, so every check in this handler sees the same
        // instance.
        var vm = ViewModel;
        if (vm == null)
        {
            Cursor = null;
            SetFloatingLabel(null, default);
            ClearHoveredSection();
            return;
        }

        var pt = e.GetPosition(this);
        // The cursor is reset on every move, and only a branch that finds a clickable target sets
        // the hand cursor again.
        Cursor = null;

        // Check centre action buttons first (slide steps, timer commands, empty-screen buttons)
        foreach (var btn in _centerActionButtons)
        {
            // The order of checks sets priority: centre buttons, inner circle areas, ring speaker
            // markers, ring segments, callouts, break markers, overview markers, then overview bar
            // sections. The first hit returns, so a lower check never overrides a higher one.
            if (btn.Bounds.Contains(pt))
            {
                Cursor = Cursors.Hand;
                SetFloatingLabel(btn.ToolTip, pt);
                ClearHoveredSection();
                return;
            }
        }

        // While a section is hovered, the centre shows that section, so skip the inner circle hit areas.
        if (!_hoveredSectionIndex.HasValue)
        {
            // Check inner circle hit areas.
            foreach (var (rect, tooltip) in _innerCircleHitRects)
            {
                // These areas describe centre text, and that text is replaced by the section hover
                // overlay, so they are only tested while no section is hovered.
                if (rect.Contains(pt))
                {
                    SetFloatingLabel(tooltip, pt);
                    return;
                }
            }
        }

        // SLIDE SPEAKER - inner ring speaker markers take priority over rectangular callouts at the
        // same angle, because the ring dot is drawn above the callout.
        for (var mi = 0; mi < _speakerMarkerCache.Count; mi++)
        {
            var m = _speakerMarkerCache[mi];
            var dx = pt.X - m.Center.X;
            var dy = pt.Y - m.Center.Y;
            // Circular markers are hit when the pointer lies within HitRadius of their cached
            // centre, a plain Euclidean distance.
            if (Math.Sqrt(dx * dx + dy * dy) <= m.HitRadius)
            {
                Cursor = Cursors.Hand;
                SetFloatingLabel(m.Speaker.Name, pt);
                // InvalidateVisual runs only when the hovered marker changes, so small moves
                // inside one marker do not cause a full render each time.
                if (_hoveredSpeakerMarkerIdx != mi)
                {
                    _hoveredSpeakerMarkerIdx = mi;
                    _hoveredSectionIndex = null;
                    InvalidateVisual();
                }

                return;
            }
        }

        // Reaching this point means no marker is under the pointer, so an old marker highlight is
        // dropped before lower targets are tested.
        if (_hoveredSpeakerMarkerIdx >= 0)
        {
            _hoveredSpeakerMarkerIdx = -1;
            InvalidateVisual();
        }

        for (var si = 0; si < _speakerRingSegmentCache.Count; si++)
        {
            var segment = _speakerRingSegmentCache[si];
            if (IsPointInSpeakerRingSegment(pt, segment))
            {
                Cursor = Cursors.Hand;
                SetFloatingLabel(segment.Speaker.Name, pt);
                if (_hoveredSpeakerRingSegmentIdx != si)
                {
                    _hoveredSpeakerRingSegmentIdx = si;
                    _hoveredSectionIndex = null;
                    InvalidateVisual();
                }

                return;
            }
        }

        if (_hoveredSpeakerRingSegmentIdx >= 0)
        {
            _hoveredSpeakerRingSegmentIdx = -1;
            InvalidateVisual();
        }

        // Check speaker callout rectangles (after inner speaker markers so rings take priority).
        for (var ci = 0; ci < _calloutRects.Count; ci++)
        {
            if (_calloutRects[ci].Contains(pt))
            {
                Cursor = Cursors.Hand;
                // If the tooltip list is shorter than the rectangle list, the generic text
                // "Callout" is shown in place of a missing entry.
                var calloutTooltip = ci < _calloutToolTips.Count ? _calloutToolTips[ci] : "Callout";
                SetFloatingLabel(calloutTooltip, pt);
                // A redraw is needed either when a different callout becomes hovered or when a
                // section highlight must be taken away.
                var changed = _hoveredCalloutIndex != ci || _hoveredSectionIndex.HasValue;
                _hoveredCalloutIndex = ci;
                _hoveredSectionIndex = null;
                if (changed)
                {
                    InvalidateVisual();
                }

                return;
            }
        }

        if (_hoveredCalloutIndex >= 0)
        {
            _hoveredCalloutIndex = -1;
            InvalidateVisual();
        }

        foreach (var (center, hitRadius, tooltip, breakIndex) in _breakMarkerHitRegions)
        {
            var dx = pt.X - center.X;
            var dy = pt.Y - center.Y;
            if (Math.Sqrt(dx * dx + dy * dy) <= hitRadius)
            {
                Cursor = Cursors.Hand;
                // The click hint is added only when the view model says this break can start now,
                // so the label stays true to what a click would do.
                SetFloatingLabel(vm.CanStartBreakAt(breakIndex) ? $"{tooltip}\nClick to start this break." : tooltip, pt);
                ClearHoveredSection();
                return;
            }
        }

        foreach (var (center, hitRadius, tooltip) in _overviewMarkerHitRegions)
        {
            var dx = pt.X - center.X;
            var dy = pt.Y - center.Y;
            if (Math.Sqrt(dx * dx + dy * dy) <= hitRadius)
            {
                SetFloatingLabel(tooltip, pt);
                ClearHoveredSection();
                return;
            }
        }

        // Check overview bar segments.
        var barRect = GetOverviewBarRect(ActualWidth, ActualHeight);
        // The bar rectangle is worked out again from the current size, the same way OnRender does,
        // so hit testing matches the bar as drawn.
        var idx = GetOverviewSectionIndexAtPoint(vm, pt, barRect);

        if (idx.HasValue)
        {
            Cursor = Cursors.Hand;
            // Bar sections show their details in the centre overlay and not as a floating label,
            // so the label is cleared here.
            SetFloatingLabel(null, default);
            if (_hoveredSectionIndex != idx.Value)
            {
                _hoveredSectionIndex = idx.Value;
                InvalidateVisual();
            }
        }
        else
        {
            SetFloatingLabel(null, default);
            ClearHoveredSection();
        }
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // Leaving the control resets the cursor, the label and every hover index, so no highlight
        // stays behind with the pointer outside.
        base.OnMouseLeave(e);
        Cursor = null;
        SetFloatingLabel(null, default);
        ClearHoveredSection();
    }

    private void ClearHoveredSection()
    {
        // The earlier state is sampled before resetting, so a redraw happens only when a highlight
        // actually vanishes.
        var hadHover = _hoveredSectionIndex.HasValue || _hoveredSpeakerMarkerIdx >= 0 || _hoveredSpeakerRingSegmentIdx >= 0 || _hoveredCalloutIndex >= 0;
        _hoveredSectionIndex = null;
        _hoveredSpeakerMarkerIdx = -1;
        _hoveredSpeakerRingSegmentIdx = -1;
        _hoveredCalloutIndex = -1;
        if (hadHover)
        {
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Tests whether a point falls inside an annular arc. First the distance from the ring centre
    /// is checked against the radii widened by a slop, then the angle is checked against the arc
    /// span.
    /// </summary>
    private static bool IsPointInSpeakerRingSegment(Point pt, SpeakerRingSegmentInfo segment)
    {
        var dx = pt.X - segment.Cx;
        var dy = pt.Y - segment.Cy;
        var distance = Math.Sqrt(dx * dx + dy * dy);
        // The slop is 55% of the ring thickness but never under 4 pixels. For example, radii 100
        // and 110 give a slop of 5.5, so distances from 94.5 to 115.5 pass.
        var hitSlop = Math.Max(4, (segment.OuterRadius - segment.InnerRadius) * 0.55);
        if (distance < segment.InnerRadius - hitSlop || distance > segment.OuterRadius + hitSlop)
        {
            return false;
        }

        // Adding AngleOffsetTo12OClock inverts the offset that Polar subtracts, so the angle uses
        // the same convention as the drawn arcs.
        var angle = NormalizeDegrees(Math.Atan2(dy, dx) * 180.0 / Math.PI + AngleOffsetTo12OClock);
        var start = NormalizeDegrees(segment.StartDegrees);
        var end = NormalizeDegrees(segment.StartDegrees + segment.SweepDegrees);
        // A sweep that is nearly a full circle normalises to an end equal to its start, so it is
        // accepted outright before the range test.
        if (segment.SweepDegrees >= 359.9)
        {
            return true;
        }

        // If the arc crosses 0 the normalised end is below the start. For example, start 350 and
        // sweep 20 give end 10, and then angles of at least 350 or at most 10 count as inside.
        return start <= end
            ? angle >= start && angle <= end
            : angle >= start || angle <= end;
    }


    /// <summary>
    /// Maps a point on the outer ring to a section index by walking the sections clockwise. Each
    /// sweep is proportional to the section's allocated time, and each section is followed by
    /// GAP_DEG of gap.
    /// </summary>
    private static int? GetSectionIndexAtPoint(MainViewModel vm, Point pt, double cx, double cy, double outerInner, double outerOuter)
    {
        if (vm.Sections.Count == 0)
        {
            return null;
        }

        var dx = pt.X - cx;
        var dy = pt.Y - cy;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        if (dist < outerInner || dist > outerOuter)
        {
            return null;
        }

        // Atan2 gives -180 to 180, and after the offset a single wrap in either direction brings
        // the angle into 0 to 360.
        var ptAngle = Math.Atan2(dy, dx) * 180.0 / Math.PI + AngleOffsetTo12OClock;
        if (ptAngle < 0)
        {
            ptAngle += 360;
        }

        if (ptAngle >= 360)
        {
            ptAngle -= 360;
        }

        // A zero or negative total would divide by zero in the sweep formula, so there is no hit
        // in that case.
        var totalSec = vm.TotalDuration.TotalSeconds;
        if (totalSec <= 0)
        {
            return null;
        }

        var totalGaps = GAP_DEG * vm.Sections.Count;
        double accumulated = 0;
        for (var i = 0; i < vm.Sections.Count; i++)
        {
            var section = vm.Sections[i];
            // The gaps are taken out of the circle first. With two sections of 60 s and 120 s,
            // they get one third and two thirds of 360 minus 2 times GAP_DEG.
            var sweep = section.AllocatedDuration.TotalSeconds / totalSec * (360 - totalGaps);
            // Even a zero-length section keeps a 0.1 degree sliver, so the accumulated angles
            // still advance.
            if (sweep < 0.1)
            {
                sweep = 0.1;
            }

            if (ptAngle >= accumulated && ptAngle < accumulated + sweep)
            {
                return i;
            }

            accumulated += sweep + GAP_DEG;
        }

        return null;
    }

    /// <summary>
    /// The bar sits along the bottom edge with a height clamped between the min and max constants.
    /// Its side padding is 4% of the width, never under 6 and never over OverviewBarSidePadding, so
    /// it shrinks on narrow windows.
    /// </summary>
    private static Rect GetOverviewBarRect(double width, double height)
    {
        var barHeight = Math.Clamp(height * OverviewBarHeightFactor, OverviewBarMinHeight, OverviewBarMaxHeight);
        var sidePadding = Math.Min(OverviewBarSidePadding, Math.Max(6, width * 0.04));
        return new Rect(sidePadding, Math.Max(0, height - barHeight), Math.Max(0, width - sidePadding * 2), barHeight);
    }

    /// <summary>
    /// The time row is 1.15 times the bar height but at least 24 pixels. A 30 pixel bar gives 34.5.
    /// </summary>
    private static double GetOverviewTimeHeight(double barHeight) => Math.Max(24, barHeight * 1.15);

    private int? GetOverviewSectionIndexAtPoint(MainViewModel vm, Point pt, Rect barRect)
    {
        // Points outside the bar rectangle never select a section, even when a block lies near
        // them.
        if (vm.Sections.Count == 0 || !barRect.Contains(pt))
        {
            return null;
        }

        foreach (var section in GetTimelineSectionBlocks(vm, barRect))
        {
            if (section.Block.Contains(pt))
            {
                // An exact hit maps the block back to its position in vm.Sections.
                return vm.Sections.IndexOf(section.Section);
            }
        }

        // If no block contains the point, as when it falls in a gap between blocks, the block with
        // the nearest left or right edge by X distance is chosen.
        var closestDistance = double.MaxValue;
        var closestIndex = -1;
        var sectionBlocks = GetTimelineSectionBlocks(vm, barRect);
        for (var index = 0; index < sectionBlocks.Count; index++)
        {
            var distance = Math.Min(Math.Abs(pt.X - sectionBlocks[index].Block.Left), Math.Abs(pt.X - sectionBlocks[index].Block.Right));
            if (distance < closestDistance)
            {
                closestDistance = distance;
                closestIndex = index;
            }
        }

        if (closestIndex < 0)
        {
            return null;
        }

        return closestIndex;
    }

    private static double NormalizeDegrees(double degrees)
    {
        // The C# remainder keeps the sign of the input, so negative results are moved up by 360.
        // For example, -30 gives 330 and 725 gives 5.
        degrees %= 360;
        if (degrees < 0)
        {
            degrees += 360;
        }

        return degrees;
    }

    private static Point Polar(double cx, double cy, double r, double angleDeg)
    {
        // Subtracting AngleOffsetTo12OClock before converting to radians moves the zero of the
        // control's angles away from the positive X axis. With screen Y pointing down, growing
        // angles run clockwise.
        var a = (angleDeg - AngleOffsetTo12OClock) * Math.PI / 180.0;
        return new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
    }

    // Returns a donut-sector geometry, inner and outer arc radii with start/sweep angles.
    private static Geometry DonutSector(double cx, double cy, double innerR, double outerR, double startDeg, double sweepDeg)
    {
        // A zero or negative sweep yields an empty geometry, so callers can pass computed sweeps
        // without guarding them.
        if (sweepDeg <= 0)
        {
            return Geometry.Empty;
        }

        if (sweepDeg >= 360)
        {
            // An arc whose start and end points coincide draws nothing, so a full circle is
            // reduced by a tiny amount and its endpoints stay distinct.
            sweepDeg = 360 - 0.0001;
        }

        var isLargeArc = sweepDeg > 180;
        var endDeg = startDeg + sweepDeg;
        var outerStart = Polar(cx, cy, outerR, startDeg);
        var outerEnd = Polar(cx, cy, outerR, endDeg);
        var innerEnd = Polar(cx, cy, innerR, endDeg);
        var innerStart = Polar(cx, cy, innerR, startDeg);

        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            // The outline runs clockwise along the outer arc, inward along the end edge,
            // counter-clockwise back along the inner arc, and then closes along the start edge.
            ctx.BeginFigure(outerStart, isFilled: true, isClosed: true);
            ctx.ArcTo(outerEnd, new Size(outerR, outerR), 0, isLargeArc, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            ctx.LineTo(innerEnd, isStroked: true, isSmoothJoin: false);
            ctx.ArcTo(innerStart, new Size(innerR, innerR), 0, isLargeArc, SweepDirection.Counterclockwise, isStroked: true, isSmoothJoin: false);
        }
        // Freezing makes the geometry read-only, which lets WPF render it without tracking
        // changes.
        sg.Freeze();
        return sg;
    }

    // Returns a filled pie-wedge geometry (no inner radus).
    private static Geometry PieSector(double cx, double cy, double r, double startDeg, double sweepDeg)
    {
        if (sweepDeg <= 0)
        {
            return Geometry.Empty;
        }

        if (sweepDeg >= 360)
        {
            sweepDeg = 360 - 0.0001;
        }

        var isLargeArc = sweepDeg > 180;
        var endDeg = startDeg + sweepDeg;
        var arcStart = Polar(cx, cy, r, startDeg);
        var arcEnd = Polar(cx, cy, r, endDeg);
        var sg = new StreamGeometry();
        using (var ctx = sg.Open())
        {
            // The wedge starts at the centre, so filling the closed figure covers the whole slice
            // out to the arc.
            ctx.BeginFigure(new Point(cx, cy), isFilled: true, isClosed: true);
            ctx.LineTo(arcStart, isStroked: false, isSmoothJoin: false);
            ctx.ArcTo(arcEnd, new Size(r, r), 0, isLargeArc, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        sg.Freeze();
        return sg;
    }

    private static Color ParseColor(string hex)
    {
        try
        {
            // Any exception from parsing, such as unreadable text, is caught and gives gray, so a
            // bad section colour cannot stop rendering.
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return Colors.Gray;
        }
    }

    private static Color GetCentreBackgroundColor(MainViewModel vm, Models.PresentationSection? cur)
    {
        // The checks run in priority order: delayed start, then break, then overtime, then the
        // pre-overtime warning, then the section's own colour, and a faint translucent white when
        // no section exists.
        if (vm.IsDelayedStartActive)
        {
            return Color.FromArgb(220, 0x2E, 0x7D, 0x32);
        }

        if (vm.IsOnBreak)
        {
            return PreOvertimeWarningColor;
        }

        if (vm.IsCurrentSectionOvertime)
        {
            return Colors.Red;
        }

        if (IsSectionPreOvertimeWarning(cur))
        {
            return PreOvertimeWarningColor;
        }

        return cur is not null ? ParseColor(cur.ColorHex) : Color.FromArgb(30, 255, 255, 255);
    }

    private static Color GetReadableTextColor(Color background)
    {
        var white = Colors.White;
        var darkGray = Color.FromRgb(0x18, 0x18, 0x1B);
        // The text is either white or a near-black gray, whichever contrasts more with the
        // background. A tie goes to white.
        var whiteContrast = GetContrastRatio(background, white);
        var darkContrast = GetContrastRatio(background, darkGray);

        return whiteContrast >= darkContrast ? white : darkGray;
    }

    private static double GetContrastRatio(Color first, Color second)
    {
        var firstLuminance = GetRelativeLuminance(first);
        var secondLuminance = GetRelativeLuminance(second);
        var lighter = Math.Max(firstLuminance, secondLuminance);
        var darker = Math.Min(firstLuminance, secondLuminance);
        // The ratio runs from 1 for equal luminance up to 21. White against black gives 1.05 /
        // 0.05 = 21.
        return (lighter + 0.05) / (darker + 0.05);
    }

    private static double GetRelativeLuminance(Color color)
    {
        var r = ToLinear(color.R / 255.0);
        var g = ToLinear(color.G / 255.0);
        var b = ToLinear(color.B / 255.0);
        // Channels are linearised from sRGB and weighted by how bright each looks, so green counts
        // most and blue least.
        return 0.2126 * r + 0.7152 * g + 0.0722 * b;
    }

    private static double ToLinear(double channel) =>
        channel <= 0.03928 ? channel / 12.92 : Math.Pow((channel + 0.055) / 1.055, 2.4);

    /// <summary>
    /// Each colour channel is scaled by the factor and alpha is kept. With 0.4, (200, 100, 50)
    /// becomes (80, 40, 20).
    /// </summary>
    private static Color Darken(Color c, double factor = 0.4) =>
        Color.FromArgb(c.A,
            (byte)(c.R * factor),
            (byte)(c.G * factor),
            (byte)(c.B * factor));

    private static Color GetSpentPieColor(Color sectionColor)
    {
        // Try lighter or darker shades of the section colour and keep the one that contrasts best with both
        // the readable text colour and the section colour itself.
        var readableSectionText = GetReadableTextColor(sectionColor);
        // A dark readable text colour means the section colour is light.
        var readableOnBlackShade = readableSectionText.R < 128 && readableSectionText.G < 128 && readableSectionText.B < 128;
        var candidates = readableOnBlackShade
            ? new[]
            {
                Mix(sectionColor, Colors.White, 0.18),
                Mix(sectionColor, Colors.White, 0.28),
                Mix(sectionColor, Colors.White, 0.38),
                Mix(sectionColor, Colors.White, 0.48),
                Mix(sectionColor, Colors.White, 0.58)
            }
            : new[]
            {
                Mix(sectionColor, Colors.White, 0.10),
                Mix(sectionColor, Colors.White, 0.16),
                Mix(sectionColor, Colors.White, 0.22),
                Mix(sectionColor, Colors.Black, 0.12),
                Mix(sectionColor, Colors.Black, 0.20),
                Mix(sectionColor, Colors.Black, 0.28)
            };

        var best = sectionColor;
        var bestScore = double.MinValue;
        foreach (var candidate in candidates)
        {
            var textContrast = GetContrastRatio(candidate, readableSectionText);
            var sectionContrast = GetContrastRatio(candidate, sectionColor);
            // A candidate must reach 4.5:1 against the text colour and 3:1 against the section
            // colour. Among those that pass, the highest sum of both ratios wins.
            if (textContrast < 4.5 || sectionContrast < 3)
            {
                continue;
            }

            var score = textContrast + sectionContrast;
            if (score > bestScore)
            {
                best = candidate;
                bestScore = score;
            }
        }

        if (bestScore > double.MinValue)
        {
            return best;
        }

        // When no candidate meets both thresholds, a fixed blend toward white is used, so the
        // spent part still differs from the section colour.
        return readableOnBlackShade
            ? Mix(sectionColor, Colors.White, 0.45)
            : Mix(sectionColor, Colors.White, 0.18);
    }

    internal static bool IsPreOvertimeWarning(TimeSpan remaining, TimeSpan limit)
    {
        // A time already used up or a zero limit is never a warning. Overtime is handled
        // separately by the callers.
        if (remaining <= TimeSpan.Zero || limit <= TimeSpan.Zero)
        {
            return false;
        }

        // The window is 10% of the limit, at least 10 seconds and at most 30.
        // A 600 s section gives 60, capped to 30, so the warning starts when 30 s or less remain.
        var warningSeconds = Math.Min(30, Math.Max(10, limit.TotalSeconds * 0.10));
        return remaining.TotalSeconds <= warningSeconds;
    }

    private static bool IsSectionPreOvertimeWarning(Models.PresentationSection? section)
    {
        // Remaining time is allocated minus elapsed, so it turns negative once the section runs
        // over, and then no warning applies.
        return section is not null && IsPreOvertimeWarning(section.AllocatedDuration - section.Elapsed, section.AllocatedDuration);
    }

    internal static bool GetSafeBlinkOn(DateTimeOffset now) =>
        (now.ToUnixTimeMilliseconds() / SafeBlinkIntervalMs) % 2 == 0;

    internal static Color GetReadableCentreForegroundColor(Color sectionColor)
    {
        var spentPieColor = GetSpentPieColor(sectionColor);
        var white = Colors.White;
        var dark = Color.FromRgb(0x18, 0x18, 0x1B);

        // Centre text sits over both the spent and the remaining parts of the pie. Each choice is
        // scored by its worse contrast of the two, and the stronger of those wins.
        var whiteContrast = Math.Min(GetContrastRatio(sectionColor, white), GetContrastRatio(spentPieColor, white));
        var darkContrast = Math.Min(GetContrastRatio(sectionColor, dark), GetContrastRatio(spentPieColor, dark));
        return whiteContrast >= darkContrast ? white : dark;
    }

    private static Color Mix(Color first, Color second, double amountOfSecond)
    {
        // The amount is clamped to 0–1, and alpha always comes from the first colour. Blending
        // pure red with white at 0.18 gives (255, 46, 46).
        amountOfSecond = Math.Clamp(amountOfSecond, 0, 1);
        var firstAmount = 1 - amountOfSecond;
        return Color.FromArgb(
            first.A,
            (byte)Math.Round(first.R * firstAmount + second.R * amountOfSecond),
            (byte)Math.Round(first.G * firstAmount + second.G * amountOfSecond),
            (byte)Math.Round(first.B * firstAmount + second.B * amountOfSecond));
    }

    private void SetFloatingLabel(string? content, Point pt)
    {
        // With no text the position does not matter, so a moving pointer with no label causes no
        // redraw. A visible label is redrawn at each new point.
        var changed = _floatingLabelText != content ||
                      (!string.IsNullOrEmpty(content) && _floatingLabelPoint != pt);

        _floatingLabelText = content;
        _floatingLabelPoint = pt;

        if (changed)
        {
            InvalidateVisual();
        }
    }

    private static Color GetSubtleReadableTextColor(Color background, byte alpha = 210)
    {
        var c = GetReadableTextColor(background);
        // Keeps the white or dark choice for the background but makes it partly transparent, alpha
        // 210 by default.
        return Color.FromArgb(alpha, c.R, c.G, c.B);
    }

    private static Brush SolidBrush(Color c) => new SolidColorBrush(c);

    private static readonly Typeface RegularTypeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface BoldTypeface = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    /// <summary>
    /// The DPI scale of the last render, so the static text helpers measure text the way the
    /// screen shows it.
    /// </summary>
    private static double _pixelsPerDip = 1.0;

    /// <summary>
    /// Every text of the control goes through here: Segoe UI, regular or bold, left to right, in
    /// the UI culture, filled with the given colour.
    /// </summary>
    private static FormattedText MakeFormattedText(string text, double fontSize, Color color, bool bold = false)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            bold ? BoldTypeface : RegularTypeface,
            fontSize,
            SolidBrush(color),
            _pixelsPerDip);
    }

    /// <summary>
    /// Returns the text unchanged when it fits maxWidth, otherwise the longest start of it that
    /// fits with "…" added, measured with the font it will be drawn in. An empty string means not
    /// even the ellipsis fits.
    /// </summary>
    private static string FitTextToWidth(string text, double fontSize, double maxWidth, Color color, bool bold)
    {
        if (string.IsNullOrEmpty(text) || MakeFormattedText(text, fontSize, color, bold).Width <= maxWidth)
            return text;

        // Binary search over the number of characters kept; 0 tries the ellipsis alone.
        var best = string.Empty;
        var low = 0;
        var high = text.Length - 1;
        while (low <= high)
        {
            var kept = (low + high) / 2;
            var candidate = text[..kept].TrimEnd() + "…";
            if (MakeFormattedText(candidate, fontSize, color, bold).Width <= maxWidth)
            {
                best = candidate;
                low = kept + 1;
            }
            else
            {
                high = kept - 1;
            }
        }

        return best;
    }

    /// <summary>
    /// m:ss below an hour and h:mm:ss from an hour up; 95 s gives 1:35 and 3725 s gives 1:02:05.
    /// Part seconds round up, so a countdown reads 0:00 only once it has run out.
    /// </summary>
    private static string FormatTime(TimeSpan t)
    {
        var totalSeconds = (long)Math.Max(0, Math.Ceiling(t.TotalSeconds - 0.001));
        var hours = totalSeconds / 3600;
        var minutes = totalSeconds / 60 % 60;
        var seconds = totalSeconds % 60;
        return hours > 0 ? $"{hours}:{minutes:00}:{seconds:00}" : $"{minutes}:{seconds:00}";
    }

    /// <summary>
    /// The text colour, white or near-black, that reads best on the given fill.
    /// </summary>
    private static Color ContrastText(Color background) => GetReadableTextColor(background);

    private static double GetSpeakerPanelCornerRadius(double scale)
    {
        return 8 * scale;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // While rendering is suspended nothing is drawn, and the hit regions from the last render
        // are kept unchanged.
        if (IsLiveRenderingSuspended)
        {
            return;
        }

        // The timestamp is taken before any layout work, so the slow-render log measures the whole
        // pass.
        var renderStartTimestamp = Stopwatch.GetTimestamp();
        _pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var width = ActualWidth;
        var height = ActualHeight;
        if (width < 4 || height < 4)
        {
            return;
        }

        var vm = ViewModel;
        var barRect = GetOverviewBarRect(width, height);
        var timeHeight = GetOverviewTimeHeight(barRect.Height);
        var sideMargin = OverviewBarSidePadding;
        // The time row sits 16 pixels above the bar but never above the top margin.
        var timeY = Math.Max(sideMargin, barRect.Y - timeHeight - 16);

        var analysisInset = Math.Max(0, PaceAnalysisInset);
        var speakerCalloutInset = GetSpeakerCalloutLayoutInset(width, analysisInset, vm);
        // The circle is laid out in the width left after the pace analysis and speaker callout
        // insets, with at least 160 pixels kept.
        var availableWidth = Math.Max(160, width - analysisInset - speakerCalloutInset);
        var gap = Math.Clamp(Math.Min(availableWidth, height) * 0.025, 12, 24);
        var availableHeight = Math.Max(sideMargin, timeY - gap);
        var availableCenterX = speakerCalloutInset + availableWidth / 2;
        var centerY = gap + availableHeight / 2;
        // The radius is 92% of half the smaller available dimension, but never below the compact
        // minimum, so tiny windows still get a usable circle.
        var baseRadius = Math.Max(Math.Min(availableWidth * 0.5, availableHeight * 0.5) * 0.92, GetCompactTimerMinimumRadius(availableWidth, height));
        // The centre is pushed down if needed so the top of the circle stays near the gap, even
        // when the minimum radius is larger than the space.
        centerY = Math.Max(centerY, gap + baseRadius * 0.9);

        var outerInner = Math.Max(20, baseRadius);
        var cx = availableCenterX;
        var cy = centerY;

        // Clear stale hit regions.
        _breakMarkerHitRegions.Clear();
        _overviewMarkerHitRegions.Clear();
        _calloutRects.Clear();
        _calloutToolTips.Clear();
        // These are refilled only by the parts of the timer that draw them, so the screens that
        // return early below, and a signal no longer shown, leave no clickable areas behind.
        _centerActionButtons.Clear();
        _innerCircleHitRects.Clear();
        _speakerMarkerCache.Clear();
        _speakerRingSegmentCache.Clear();
        _signalOverlayRect = Rect.Empty;

        if (vm?.IsSharedSessionEnded == true)
        {
            DrawSharedSessionEnded(dc, width, height);
            return;
        }

        // With no view model or no sections, either a pending-load view or an empty message is
        // drawn. The choice depends on SuppressEmptySectionsMessage.
        if (vm is null || vm.Sections.Count == 0)
        {
            if (SuppressEmptySectionsMessage)
            {
                DrawPendingTimerLoad(dc, width, height);
                return;
            }

            DrawEmpty(dc, width, height);
            return;
        }

        // A snapshot list is taken, so hover indices are checked against a stable count for the
        // rest of this render.
        var sections = vm.Sections.ToList();
        var curSection = vm.CurrentSection;

        // ── Inner half-radius spent pie ───────────────────────────────────────────
        // During delayed start, the centre becomes a countdown-only inner circle.
        if (vm.IsDelayedStartActive)
        {
            var countdownBg = Color.FromArgb(220, 0x2E, 0x7D, 0x32);
            var countdownSpent = GetSpentPieColor(countdownBg);
            var countdownRemain = Color.FromArgb(30, 255, 255, 255);
            var totalCountdown = Math.Max(1, vm.DelayedStartTotal.TotalSeconds);
            // Elapsed time is the total minus what remains, with a missing remaining time counted
            // as zero. A 300 s countdown with 60 s left gives 240 s elapsed, which is 288 degrees
            // spent and 72 remaining.
            var elapsedCountdown = Math.Max(0, totalCountdown - Math.Max(0, vm.DelayedStartRemaining?.TotalSeconds ?? 0));
            var spent = elapsedCountdown / totalCountdown * 360;
            var remain = 360 - spent;

            // The translucent full disc goes down first, and the spent and remaining wedges are
            // drawn over it clockwise from angle 0.
            dc.DrawEllipse(SolidBrush(countdownRemain), null, new Point(cx, cy), outerInner, outerInner);
            if (spent > 0.01)
            {
                dc.DrawGeometry(SolidBrush(countdownSpent), null, PieSector(cx, cy, outerInner, 0, spent));
            }
            if (remain > 0.01)
            {
                dc.DrawGeometry(SolidBrush(countdownBg), null, PieSector(cx, cy, outerInner, spent, remain));
            }
        }
        else if (vm.IsOnBreak && vm.CurrentBreak is { } currentBreak)
        {
            var breakBg = Color.FromRgb(0xFF, 0xC1, 0x07);
            var breakSpent = GetSpentPieColor(breakBg);
            var breakRemain = Color.FromArgb(30, 255, 255, 255);
            // During a delayed resume the pie measures the resume countdown and not the break
            // length. Either total is floored at one second to avoid dividing by zero.
            var totalBreak = vm.IsBreakDelayedResumeActive
                ? Math.Max(1, vm.BreakDelayedResumeTotal.TotalSeconds)
                : Math.Max(1, currentBreak.Duration.TotalSeconds);
            // This value is the remaining break time clamped to the total. A 600 s break with 150
            // s left gives 270 degrees spent.
            var elapsed = Math.Clamp(vm.BreakRemaining.TotalSeconds, 0, totalBreak);
            var spent = (totalBreak - elapsed) / totalBreak * 360;
            var remain = 360 - spent;

            dc.DrawEllipse(SolidBrush(breakRemain), null, new Point(cx, cy), outerInner, outerInner);
            if (spent > 0.01)
            {
                dc.DrawGeometry(SolidBrush(breakSpent), null, PieSector(cx, cy, outerInner, 0, spent));
            }
            if (remain > 0.01)
            {
                dc.DrawGeometry(SolidBrush(breakBg), null, PieSector(cx, cy, outerInner, spent, remain));
            }
        }
        else if (curSection is not null)
        {
            var sectionColor = vm.IsCurrentSectionOvertime
                ? Colors.Red
                : IsSectionPreOvertimeWarning(curSection)
                    ? PreOvertimeWarningColor
                    : ParseColor(curSection.ColorHex);
            var sectionSpent = GetSpentPieColor(sectionColor);
            var sectionRemain = Color.FromArgb(30, 255, 255, 255);
            var allocSec = curSection.AllocatedDuration.TotalSeconds;
            var spentSec = curSection.Elapsed.TotalSeconds;
            if (allocSec <= 0)
            {
                allocSec = 1;
            }

            // Past the allocation the spent angle goes above 360, so the remaining wedge is
            // skipped and PieSector caps the spent wedge just short of a full circle.
            var spent = spentSec / allocSec * 360;
            var remain = 360 - spent;

            dc.DrawEllipse(SolidBrush(sectionRemain), null, new Point(cx, cy), outerInner, outerInner);
            if (spent > 0.01)
            {
                dc.DrawGeometry(SolidBrush(sectionSpent), null, PieSector(cx, cy, outerInner, 0, spent));
            }

            if (remain > 0.01)
            {
                dc.DrawGeometry(SolidBrush(sectionColor), null, PieSector(cx, cy, outerInner, spent, remain));
            }
        }
        else
        {
            dc.DrawEllipse(SolidBrush(Color.FromArgb(30, 255, 255, 255)), null, new Point(cx, cy), outerInner, outerInner);
        }

        var centreBg = GetCentreBackgroundColor(vm, curSection);
        var centreFg = GetReadableCentreForegroundColor(centreBg);
        var speakerToolsVisible = CanShowSpeakerTools(vm);
        // The bounds check guards against a hover index left over from an earlier section list
        // that was longer.
        if (_hoveredSectionIndex.HasValue && _hoveredSectionIndex.Value < sections.Count)
        {
            DrawSectionHoverOverlay(dc, cx, cy, outerInner, sections[_hoveredSectionIndex.Value]);
            // The hover overlay replaces the centre text, so the centre hit areas are cleared and
            // cannot raise tooltips for hidden content.
            _centerActionButtons.Clear();
            _innerCircleHitRects.Clear();
        }
        else
        {
            DrawCentreText(dc, cx, cy, outerInner * 0.85, vm, curSection);
            if (vm.CanNavigateSlidesAsSpeaker && vm.CurrentSlideMaximum > TimeSpan.Zero)
            {
                var barWidth = outerInner * 1.58;
                var barHeight = Math.Clamp(outerInner * 0.13, 24, 42);
                var slideBarRect = new Rect(cx - barWidth / 2, cy + outerInner * SlideMaximumBarVerticalOffset, barWidth, barHeight);
                var barTrackColor = Color.FromArgb(210, centreFg.R, centreFg.G, centreFg.B);
                // Taking the blink phase from the current time means that each redraw shows the
                // indicator in the phase that matches the moment.
                var blinkMaximumIndicator = GetSafeBlinkOn(DateTimeOffset.UtcNow);
                DrawSlideMaximumBar(dc, slideBarRect, vm, centreFg, barTrackColor, blinkMaximumIndicator);
            }

            _centerActionButtons.Clear();
        }

        // SLIDE SPEAKER - inner ring: colour-coded assignment arc, slide progress tick, break/callout markers
        // (skip on hover so the hover overlay doesn't fight with ring decorations)
        if (!_hoveredSectionIndex.HasValue && curSection?.IsTimeBlock != true)
        {
            if (speakerToolsVisible)
            {
                DrawInnerSpeakerAssignmentRing(dc, cx, cy, outerInner, vm);
            }
            else
            {
                // Each cache is cleared whenever its drawing is skipped, so OnMouseMove cannot
                // match markers or segments that are not on screen.
                _speakerRingSegmentCache.Clear();
            }

            DrawInnerSlideTicks(dc, cx, cy, outerInner, vm);
            DrawInnerBreakMarkers(dc, cx, cy, outerInner, vm);
            if (speakerToolsVisible)
            {
                DrawInnerCurrentSlideMarker(dc, cx, cy, outerInner, vm);
                DrawInnerSpeakerMarkers(dc, cx, cy, outerInner, vm);
                DrawSlideCallouts(dc, cx, cy, outerInner, vm, baseRadius);
            }
            else
            {
                _speakerMarkerCache.Clear();
                _calloutRects.Clear();
            }
        }
        else
        {
            _speakerMarkerCache.Clear();
            _speakerRingSegmentCache.Clear();
            _calloutRects.Clear();
            _calloutToolTips.Clear();
        }

        // SLIDE SPEAKER - dedicated next-speaker callout (shown when speaker tools are visible)
        if (speakerToolsVisible)
        {
            DrawNextSpeakerCallout(dc, vm, baseRadius);
        }

        // SLIDE SPEAKER - client signal overlay.
        if (speakerToolsVisible && vm.ActiveClientSignal is { } clientSignal && ShouldShowClientSignalOverlay(vm, clientSignal))
        {
            DrawClientSignalOverlay(dc, width, height, baseRadius, vm, clientSignal);
        }

        // ── Overview bar below the centre ────────────────────────────────────────
        DrawOverviewBar(dc, barRect, vm);

        // ── Status indicator ─────────────────────────────────────────────────────
        DrawStatusIndicator(dc, width, height, vm, IsWindowMouseOver);

        // ── Floating tooltip label ─────────────────────────────────────
        if (!string.IsNullOrEmpty(_floatingLabelText))
        {
            DrawFloatingLabel(dc, _floatingLabelText, _floatingLabelPoint, width, height);
        }

        // Renders that return early skip this call, so only full renders are timed.
        LogSlowRender(renderStartTimestamp, vm, width, height);
    }

    private void LogSlowRender(long renderStartTimestamp, MainViewModel vm, double width, double height)
    {
        var elapsed = Stopwatch.GetElapsedTime(renderStartTimestamp);
        // Renders under 35 ms are not logged.
        if (elapsed.TotalMilliseconds < 35)
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        // A zero timestamp means nothing has been logged yet. After that, slow renders within 2
        // seconds of the last log are dropped, so a run of slow frames cannot flood the
        // diagnostics.
        if (_lastRenderPerformanceLogTimestamp != 0 && Stopwatch.GetElapsedTime(_lastRenderPerformanceLogTimestamp, now).TotalSeconds < 2)
        {
            return;
        }

        _lastRenderPerformanceLogTimestamp = now;
        ShareDiagnostics.Write($"PERF TimerDisplay slow render. ElapsedMs={elapsed.TotalMilliseconds:0}; Size={width:0}x{height:0}; Sections={vm.Sections.Count}; CurrentSection={vm.CurrentSectionIndex}; CurrentSlides={vm.CurrentSection?.Slides ?? 0}; TotalSlides={vm.TotalSlideCount}; Speakers={vm.Speakers.Count}; SlideSpeakers={vm.SlideSpeakerMap.Count}; Callouts={vm.SlideCallouts.Count}; PptActive={vm.IsPptSlideShowActive}; Running={vm.IsRunning}; Suspended={IsLiveRenderingSuspended}");
    }

}
