/*
 * Renders the timer control's center-screen states and its ring overlays onto a WPF
 * DrawingContext. The empty, loading and session-ended screens each stack a heading, a subtitle
 * and sometimes buttons into one block that is vertically centered on the control. The empty
 * screen also records each button's action, bounds and text in _centerActionButtons. The ring
 * helpers draw section labels and division ticks on the outer ring, and slide ticks, speaker
 * segments, speaker markers and the current-slide marker on the inner ring, with slide i of n
 * placed at (i-1)/n*360 degrees. Speaker data comes from vm.SlideSpeakerMap (global slide number
 * to a speaker Id, Name or Initials) through GetCurrentSectionSpeakerChanges, which both the
 * segment ring and the marker drawers call; each drawer clears and refills its cache on every
 * render.
 */
using System.Windows;
using System.Windows.Media;
using SysColor   = System.Windows.Media.Color;
using MColors    = System.Windows.Media.Colors;
using MBrushes   = System.Windows.Media.Brushes;
using Timerinator.Models;
using Timerinator.ViewModels;
using Timerinator.Services;

namespace Timerinator.Controls;

public partial class TimerDisplay : FrameworkElement
{
    private void DrawEmpty(DrawingContext dc, double width, double height)
    {
        // Cleared first, so the list holds only the buttons drawn in this pass and no bounds from
        // an earlier layout remain.
        _centerActionButtons.Clear();

        var cx = width / 2;
        var cy = height / 2;
        // All sizes derive from the heading size and are clamped; e.g. at 800x600 the heading is
        // 600*0.075=45, clamped to 44, which gives a subtitle of 19.8, a text gap of 12, a button
        // gap of 24.2, a button height of 41.8, and a button width of 800*0.26=208, clamped to
        // 172.
        var headingSize = Math.Clamp(Math.Min(width, height) * 0.075, 28, 44);
        var subtitleSize = Math.Clamp(headingSize * 0.45, 14, 20);
        var gapBetweenTextAndButtons = Math.Clamp(headingSize * 0.28, 8, 12);
        var buttonGap = Math.Clamp(headingSize * 0.55, 20, 28);
        var buttonHeight = Math.Clamp(headingSize * 0.95, 36, 44);
        var buttonWidth = Math.Clamp(width * 0.26, 124, 172);

        var heading = HasLoadedTimer ? "No sections defined" : "No timer loaded";
        var subtitle = HasLoadedTimer
            ? "Edit sections to build the timer."
            : "Create a new timer or open an existing one.";

        var headingFt = MakeFormattedText(heading, headingSize, MColors.White, bold: true);
        var subtitleFt = MakeFormattedText(subtitle, subtitleSize, SysColor.FromArgb(210, 255, 255, 255));

        // The block height is the sum of every stacked part, so subtracting half of it from cy
        // centers heading, subtitle and buttons together; buttonTop repeats the same stacking sum.
        var blockHeight = headingFt.Height + gapBetweenTextAndButtons + subtitleFt.Height + buttonGap + buttonHeight;
        var blockTop = cy - blockHeight / 2;
        var buttonTop = blockTop + headingFt.Height + gapBetweenTextAndButtons + subtitleFt.Height + buttonGap;

        // A loaded timer with no sections gets one centered Edit button; with no timer loaded, two
        // side-by-side buttons are laid out with a gap of headingSize*0.35 clamped to 12..16.
        var buttons = HasLoadedTimer
            ? new[]
            {
                new CenterEmptyButton(CenterAction.EditTimer, "Edit sections", new Rect(cx - buttonWidth / 2, buttonTop, buttonWidth, buttonHeight))
            }
            : CreateNoTimerButtons(cx, buttonTop, buttonWidth, buttonHeight, Math.Clamp(headingSize * 0.35, 12, 16));

        dc.DrawText(headingFt, new Point(cx - headingFt.Width / 2, blockTop));
        dc.DrawText(subtitleFt, new Point(cx - subtitleFt.Width / 2, blockTop + headingFt.Height + gapBetweenTextAndButtons));

        // The brushes and pens are built on each call and frozen so WPF treats them as immutable
        // and skips change tracking.
        var fill = new SolidColorBrush(SysColor.FromArgb(245, 30, 96, 165));
        var border = new Pen(new SolidColorBrush(SysColor.FromArgb(255, 114, 180, 255)), 1.2);
        var focusPen = new Pen(new SolidColorBrush(MColors.White), 2) { DashStyle = new DashStyle(new[] { 1.0, 2.0 }, 0) };
        fill.Freeze();
        border.Freeze();
        focusPen.Freeze();

        for (var i = 0; i < buttons.Length; i++)
        {
            var button = buttons[i];
            var buttonText = MakeFormattedText(button.Text, Math.Clamp(subtitleSize * 0.95, 13, 18), MColors.White, bold: true);
            dc.DrawRoundedRectangle(fill, border, button.Bounds, 6, 6);
            // The dashed focus outline goes only around the first button, and only while keyboard
            // focus is inside the control; no per-button focus is tracked here.
            if (IsKeyboardFocusWithin && i == 0)
            {
                var focusRect = button.Bounds;
                focusRect.Inflate(4, 4);
                dc.DrawRoundedRectangle(null, focusPen, focusRect, 8, 8);
            }
            // Text is centered inside the button by offsetting half the leftover width and height.
            dc.DrawText(buttonText, new Point(button.Bounds.X + (button.Bounds.Width - buttonText.Width) / 2, button.Bounds.Y + (button.Bounds.Height - buttonText.Height) / 2));

            // Buttons are recorded in the order they are drawn, pairing each action with the exact
            // rectangle painted.
            _centerActionButtons.Add(new CenterActionButton(button.Action, button.Bounds, button.Text));
        }
    }

    private static CenterEmptyButton[] CreateNoTimerButtons(double centerX, double top, double buttonWidth, double buttonHeight, double gap)
    {
        // Both buttons and the gap are centered as one unit; e.g. width 172 and gap 16 give a
        // total of 360, so the first button starts at centerX-180 and the second at centerX+8.
        var totalWidth = buttonWidth * 2 + gap;
        var left = centerX - totalWidth / 2;
        return
        [
            new CenterEmptyButton(CenterAction.NewTimer, "New timer", new Rect(left, top, buttonWidth, buttonHeight)),
            new CenterEmptyButton(CenterAction.OpenTimer, "Open timer", new Rect(left + buttonWidth + gap, top, buttonWidth, buttonHeight))
        ];
    }

    private void DrawPendingTimerLoad(DrawingContext dc, double width, double height)
    {
        // No buttons are drawn here, but the list is still cleared so buttons from a previous
        // empty screen do not stay registered.
        _centerActionButtons.Clear();

        var cx = width / 2;
        var cy = height / 2;
        var headingSize = Math.Clamp(Math.Min(width, height) * 0.07, 26, 40);
        var subtitleSize = Math.Clamp(headingSize * 0.45, 14, 19);
        var gap = Math.Clamp(headingSize * 0.28, 8, 12);
        // A null or whitespace title or detail falls back to the built-in text.
        var heading = string.IsNullOrWhiteSpace(PendingTimerLoadTitle) ? "Opening timer..." : PendingTimerLoadTitle;
        var subtitle = string.IsNullOrWhiteSpace(PendingTimerLoadDetail) ? "Loading presentation details" : PendingTimerLoadDetail;

        var headingFt = MakeFormattedText(heading, headingSize, MColors.White, bold: true);
        var subtitleFt = MakeFormattedText(subtitle, subtitleSize, SysColor.FromArgb(210, 255, 255, 255));
        var blockHeight = headingFt.Height + gap + subtitleFt.Height;
        var blockTop = cy - blockHeight / 2;

        dc.DrawText(headingFt, new Point(cx - headingFt.Width / 2, blockTop));
        dc.DrawText(subtitleFt, new Point(cx - subtitleFt.Width / 2, blockTop + headingFt.Height + gap));
    }
    
    /// <summary>
    /// Being static, this leaves _centerActionButtons untouched, so it registers no buttons of its
    /// own.
    /// </summary>
    private static void DrawSharedSessionEnded(DrawingContext dc, double width, double height)
    {
        var cx = width / 2;
        var cy = height / 2;
        var headingSize = Math.Clamp(Math.Min(width, height) * 0.08, 30, 52);
        var subtitleSize = Math.Clamp(headingSize * 0.42, 14, 22);
        var gap = Math.Clamp(headingSize * 0.32, 10, 18);
        var heading = MakeFormattedText("Session has ended", headingSize, MColors.White, bold: true);
        var subtitle = MakeFormattedText("The shared timer is no longer active.", subtitleSize, SysColor.FromArgb(215, 255, 255, 255));
        var blockHeight = heading.Height + gap + subtitle.Height;
        var blockTop = cy - blockHeight / 2;

        dc.DrawText(heading, new Point(cx - heading.Width / 2, blockTop));
        dc.DrawText(subtitle, new Point(cx - subtitle.Width / 2, blockTop + heading.Height + gap));
    }

    /// <summary>
    /// Draws the centre of a live timer as one block: a title (the section, the break, or the
    /// delayed-start countdown), the time left in large type, and, when the section's allocation
    /// was adjusted away from its plan, the planned length beneath. Lines that need explaining
    /// leave their bounds and tooltip in _innerCircleHitRects.
    /// </summary>
    private void DrawCentreText(DrawingContext dc, double cx, double cy, double radius, MainViewModel vm, PresentationSection? section)
    {
        _innerCircleHitRects.Clear();

        string title;
        string? titleTip = null;
        TimeSpan timeLeft;
        string timeTip;
        string? detail = null;
        string? detailTip = null;
        if (vm.IsDelayedStartActive)
        {
            title = "Starting in";
            timeLeft = vm.DelayedStartRemaining ?? TimeSpan.Zero;
            timeTip = "Delayed start\nThe timer starts when this countdown ends.";
        }
        else if (vm.IsOnBreak && vm.CurrentBreak is { } currentBreak)
        {
            title = vm.IsBreakDelayedResumeActive ? "Resuming in" : currentBreak.Name;
            titleTip = $"Break\n{currentBreak.Name}";
            timeLeft = vm.BreakRemaining;
            timeTip = vm.IsBreakDelayedResumeActive ? "Time until the presentation resumes" : "Break time left";
        }
        else if (section is not null)
        {
            title = section.Name;
            titleTip = $"Current section\n{section.Name}";
            // Remaining turns negative past the allocation, and is then shown as time over.
            timeLeft = section.Remaining;
            timeTip = vm.IsCurrentSectionOvertime ? "Time over this section's allocation" : "Time left in this section";
            // A section whose allocation differs from its plan by at least
            // AdjustedTimeThresholdSeconds shows the planned length under the time.
            if (Math.Abs((section.AllocatedDuration - section.OriginalDuration).TotalSeconds) >= AdjustedTimeThresholdSeconds)
            {
                detail = $"Planned {FormatTime(section.OriginalDuration)}";
                detailTip = $"Adjusted time\nThis section now has {FormatTime(section.AllocatedDuration)} of its planned {FormatTime(section.OriginalDuration)}.";
            }
        }
        else
        {
            return;
        }

        // The colours are the ones the pie behind the text was drawn with.
        var foreground = GetReadableCentreForegroundColor(GetCentreBackgroundColor(vm, section));
        var subtle = SysColor.FromArgb(215, foreground.R, foreground.G, foreground.B);
        // Lines may take 1.5 radii of width, which keeps them inside the circle.
        var maxWidth = radius * 1.5;
        var titleSize = Math.Max(11, radius * 0.15);
        var timeSize = Math.Max(18, radius * 0.42);
        var timeString = timeLeft < TimeSpan.Zero ? "-" + FormatTime(timeLeft.Negate()) : FormatTime(timeLeft);
        var timeFt = MakeFormattedText(timeString, timeSize, foreground, bold: true);
        // A long time such as 1:02:05 is drawn smaller rather than past the circle's edge.
        if (timeFt.Width > maxWidth)
            timeFt = MakeFormattedText(timeString, timeSize * maxWidth / timeFt.Width, foreground, bold: true);
        var fittedTitle = FitTextToWidth(title, titleSize, maxWidth, subtle, true);
        var titleFt = string.IsNullOrWhiteSpace(fittedTitle) ? null : MakeFormattedText(fittedTitle, titleSize, subtle, bold: true);
        var detailFt = detail is null ? null : MakeFormattedText(detail, Math.Max(10, radius * 0.12), subtle);

        // The lines are stacked and the stack is centred on the circle.
        var gap = radius * 0.03;
        var blockHeight = (titleFt is null ? 0 : titleFt.Height + gap) + timeFt.Height + (detailFt is null ? 0 : gap + detailFt.Height);
        var y = cy - blockHeight / 2;
        foreach (var (text, tip) in new[] { (titleFt, titleTip), (timeFt, timeTip), (detailFt, detailTip) })
        {
            if (text is null)
                continue;

            var bounds = new Rect(cx - text.Width / 2, y, text.Width, text.Height);
            dc.DrawText(text, bounds.TopLeft);
            if (tip is not null)
                _innerCircleHitRects.Add((bounds, tip));
            y += text.Height + gap;
        }
    }

    /// <summary>
    /// Covers the centre with the hovered bar section's colour and lists the section's name, its
    /// allocated length, its slides and how much of it has run, in the text colour that reads
    /// best on that colour.
    /// </summary>
    private static void DrawSectionHoverOverlay(DrawingContext dc, double cx, double cy, double radius, PresentationSection section)
    {
        var sectionColor = ParseColor(section.ColorHex);
        dc.DrawEllipse(SolidBrush(SysColor.FromArgb(240, sectionColor.R, sectionColor.G, sectionColor.B)), null, new Point(cx, cy), radius, radius);

        var foreground = GetReadableTextColor(sectionColor);
        var subtle = GetSubtleReadableTextColor(sectionColor);
        // Lines may take HoverOverlayTextWidthFactor radii of width, which keeps them inside the
        // circle.
        var maxWidth = radius * HoverOverlayTextWidthFactor;
        var nameSize = Math.Max(12, radius * 0.16);
        var detailSize = Math.Max(10, radius * 0.1);
        var slides = section.IsTimeBlock ? "Time block" : section.Slides == 1 ? "1 slide" : $"{section.Slides} slides";
        var progress = section.Elapsed > TimeSpan.Zero ? $"{FormatTime(section.Elapsed)} elapsed" : "Not started";
        var lines = new[]
        {
            MakeFormattedText(FitTextToWidth(section.Name, nameSize, maxWidth, foreground, true), nameSize, foreground, bold: true),
            MakeFormattedText(FormatTime(section.AllocatedDuration), Math.Max(16, radius * 0.3), foreground, bold: true),
            MakeFormattedText(slides, detailSize, subtle),
            MakeFormattedText(progress, detailSize, subtle)
        };

        var gap = radius * 0.03;
        var y = cy - (lines.Sum(line => line.Height) + gap * (lines.Length - 1)) / 2;
        foreach (var line in lines)
        {
            dc.DrawText(line, new Point(cx - line.Width / 2, y));
            y += line.Height + gap;
        }
    }

    // ===== Shared section-label drawing helper =====
    private static void DrawSectionLabelInside(
        DrawingContext dc,
        string name,
        double cx, double cy,
        double outerInner,
        double outerOuter,
        double midAngle,
        double sweep,
        SysColor sectionColor)
    {
        // The font is capped at 28% of the ring thickness; a ring thinner than 25 units puts that
        // cap below 7 and no label is drawn, e.g. thickness 20 gives 5.6 and returns, while
        // thickness 40 gives a cap of 11.2 and a used size of 8.8.
        var outerRingThickness = outerOuter - outerInner;
        var maxFontSize = outerRingThickness * 0.28;
        const double minFontSize = 7;
        if (maxFontSize < minFontSize)
            return;

        var outerMidRadius = (outerInner + outerOuter) / 2;
        var minFontSizeUsed = Math.Clamp(outerRingThickness * 0.22, minFontSize, maxFontSize);
        var sweepRadians = sweep * Math.PI / 180;
        // The chord across the section's arc at mid-ring radius bounds the label width, with 80%
        // of it allowed; e.g. radius 200 and a 60 degree sweep give a chord of 200 and a limit of
        // 160.
        var arcChordLength = 2 * outerMidRadius * Math.Sin(sweepRadians / 2);
        var maxTextWidth = arcChordLength * 0.8;

        var labelColor = GetReadableTextColor(sectionColor);
        var label = name;
        var labelFt = MakeFormattedText(label, minFontSizeUsed, labelColor, bold: false);

        if (labelFt.Width > maxTextWidth && maxTextWidth > 0)
        {
            // Character count is estimated by scaling the length by the width ratio, minus one for
            // the ellipsis, with at least 3; e.g. 20 characters measuring 200 against a limit of
            // 160 keep 15. The length check keeps the slice in range for names of 3 or fewer
            // characters.
            int fittableChars = Math.Max(3, (int)(label.Length * (maxTextWidth / labelFt.Width)) - 1);
            if (fittableChars < label.Length)
            {
                label = label[..fittableChars] + "…";
                labelFt = MakeFormattedText(label, minFontSizeUsed, labelColor, bold: false);
            }
        }

        // The estimate is not exact, so a truncated label can still be too wide; a label that is
        // too wide or taller than the ring is skipped rather than allowed to overflow. A zero or
        // negative width limit also lands here.
        if (labelFt.Width > maxTextWidth || labelFt.Height > outerRingThickness)
            return;

        var labelPoint = Polar(cx, cy, outerMidRadius, midAngle);
        dc.DrawText(labelFt, new Point(labelPoint.X - labelFt.Width / 2, labelPoint.Y - labelFt.Height / 2));
    }

    // ===== Section division ticks on the outer ring =====
    private static void DrawSectionTicks(
        DrawingContext dc,
        double cx, double cy,
        double outerInner, double outerOuter,
        double angleStart, double sweep,
        int slideCount)
    {
        // One slide has no internal boundary, so no ticks are drawn.
        if (slideCount <= 1)
            return;

        // Ticks hang inward from the outer edge, covering 20% of the ring thickness with a minimum
        // of 2.
        var tickDepth = Math.Max(2, (outerOuter - outerInner) * 0.2);
        var tickInner = outerOuter - tickDepth;
        var tickOuter = outerOuter;
        var tickPen = new Pen(new SolidColorBrush(SysColor.FromArgb(180, 255, 255, 255)), 1.8);
        tickPen.Freeze();

        // Only interior boundaries get ticks, slideCount-1 in all; e.g. a 90 degree sweep with 3
        // slides puts ticks at angleStart+30 and +60.
        var step = sweep / slideCount;
        for (var i = 1; i < slideCount; i++)
        {
            var angle = angleStart + step * i;
            var p1 = Polar(cx, cy, tickInner, angle);
            var p2 = Polar(cx, cy, tickOuter, angle);
            dc.DrawLine(tickPen, p1, p2);
        }
    }

    /// <summary>
    /// Draws one tick per slide around the full circle, including one at angle 0. A null section
    /// yields a slide count of 0 and draws nothing, as do time blocks.
    /// </summary>
    private static void DrawInnerSlideTicks(
        DrawingContext dc,
        double cx, double cy,
        double radius,
        MainViewModel vm)
    {
        var section = vm.CurrentSection;
        if (section?.IsTimeBlock == true)
            return;

        var slideCount = section?.Slides ?? 0;
        if (slideCount <= 0)
            return;

        // Ticks straddle the radius, reaching out at least 1 and in at least 9; e.g. radius 200
        // gives 203.6 out to 185 in.
        var tickOuter = radius + Math.Max(1, radius * 0.018);
        var tickInner = radius - Math.Max(9, radius * 0.075);
        var tickPen = new Pen(SolidBrush(SysColor.FromArgb(175, 255, 255, 255)), Math.Max(1, radius * 0.009));
        tickPen.Freeze();

        for (var i = 0; i < slideCount; i++)
        {
            // Slides divide the full circle evenly; 4 slides give ticks at 0, 90, 180 and 270
            // degrees.
            var angle = (double)i / slideCount * 360.0;
            dc.DrawLine(tickPen, Polar(cx, cy, tickInner, angle), Polar(cx, cy, tickOuter, angle));
        }
    }

    /// <summary>
    /// Marks the breaks that fall inside the current section just inside the slide ticks. The
    /// ring stands for the section's time here, as the spent pie does, so a break sits where the
    /// pie's edge will be when it is due. Each marker joins _breakMarkerHitRegions, so, like its
    /// twin on the overview bar, it shows the break's tooltip and starts the break when clicked.
    /// </summary>
    private void DrawInnerBreakMarkers(
        DrawingContext dc,
        double cx, double cy,
        double radius,
        MainViewModel vm)
    {
        var section = vm.CurrentSection;
        var breaks = vm.BreakCallouts;
        if (section is null || breaks.Count == 0)
            return;

        var sectionSeconds = section.AllocatedDuration.TotalSeconds;
        if (sectionSeconds <= 0)
            return;

        // Break offsets count section seconds from the session start, so the current section
        // begins after the allocations of all earlier sections.
        var sectionStart = 0.0;
        for (var i = 0; i < vm.CurrentSectionIndex && i < vm.Sections.Count; i++)
            sectionStart += Math.Max(0, vm.Sections[i].AllocatedDuration.TotalSeconds);

        // e.g. radius 200 gives icons of radius 9 centred 176 from the middle, clear of the ticks
        // that reach in to 185.
        var iconRadius = Math.Max(8, radius * 0.045);
        var iconDistance = radius - Math.Max(9, radius * 0.075) - iconRadius;
        var outlinePen = new Pen(SolidBrush(SysColor.FromArgb(230, 28, 28, 28)), 1);
        outlinePen.Freeze();

        foreach (var breakCallout in breaks)
        {
            // A break on a section boundary belongs to both sections and shows at the top of
            // either ring.
            var offsetInSection = breakCallout.TimelineOffsetSeconds - sectionStart;
            if (offsetInSection < 0 || offsetInSection > sectionSeconds)
                continue;

            var center = Polar(cx, cy, iconDistance, offsetInSection / sectionSeconds * 360);
            // The colours are the overview bar's: current, then completed, then upcoming.
            var fill = breakCallout.IsCurrent
                ? SysColor.FromRgb(255, 235, 59)
                : breakCallout.IsComplete
                    ? SysColor.FromArgb(210, 96, 96, 96)
                    : SysColor.FromArgb(245, 255, 193, 7);
            dc.DrawEllipse(SolidBrush(fill), outlinePen, center, iconRadius, iconRadius);
            DrawBreakIcon(dc, new Rect(center.X - iconRadius * 0.66, center.Y - iconRadius * 0.66, iconRadius * 1.32, iconRadius * 1.32), MBrushes.Black);
            _breakMarkerHitRegions.Add((center, Math.Max(14, iconRadius * 1.4), BreakToolTip(vm, breakCallout), breakCallout.BreakIndex));
        }
    }

    private void DrawInnerSpeakerAssignmentRing(
        DrawingContext dc,
        double cx, double cy,
        double radius,
        MainViewModel vm)
    {
        // The cache is rebuilt every render; any early return leaves it empty, so no stale
        // segments remain.
        _speakerRingSegmentCache.Clear();

        var curIdx = vm.CurrentSectionIndex;
        if (curIdx < 0 || curIdx >= vm.Sections.Count || vm.SlideSpeakerMap.Count == 0 || vm.Speakers.Count == 0)
            return;

        var section = vm.Sections[curIdx];
        if (section.IsTimeBlock)
            return;

        var slideCount = section.Slides;
        if (slideCount <= 0)
            return;

        // ringInner is the smaller radius of the band and ringOuter the larger. When hovered, the
        // band widens evenly on both sides to a thickness of ringHoverThickness; e.g. radius 200 gives
        // a thickness of 5, a band of 203.25..208.25 and a hovered band of 193.75..217.75.
        var ringThickness = Math.Max(3, radius * 0.025);
        var ringInner = radius + ringThickness * 0.65;
        var ringOuter = ringInner + ringThickness;
        var ringHoverThickness = Math.Max(24, Math.Max(ringThickness * 2.2, ringThickness + 6));
        var ringHoverInner = ringInner - (ringHoverThickness - ringThickness) * 0.5;
        var ringHoverOuter = ringOuter + (ringHoverThickness - ringThickness) * 0.5;

        // Changes outside the section's 1..slideCount range are dropped and the rest are sorted.
        // Each segment runs from its change up to the next change, and the last one runs to the
        // section end; e.g. 10 slides with changes at 1 and 6 give 0..180 and 180..360 degrees.
        var changes = GetCurrentSectionSpeakerChanges(vm)
            .Where(change => change.SlideIndexInSection >= 1 && change.SlideIndexInSection <= slideCount)
            .OrderBy(change => change.SlideIndexInSection)
            .ToList();
        if (changes.Count == 0)
            return;

        var segmentIndex = 0;
        for (var i = 0; i < changes.Count; i++)
        {
            var change = changes[i];
            var nextSlideIndex = i + 1 < changes.Count ? changes[i + 1].SlideIndexInSection : slideCount + 1;
            // Two changes on the same slide (possible on the live path) would give an empty
            // segment. It is skipped without advancing segmentIndex, so indices stay aligned with
            // the cache.
            if (nextSlideIndex <= change.SlideIndexInSection)
                continue;

            var angleStart = (change.SlideIndexInSection - 1d) / slideCount * 360d;
            var sweep = (nextSlideIndex - change.SlideIndexInSection) / (double)slideCount * 360d;
            var speakerColor = ParseColor(change.Speaker.ColorHex);
            var isHovered = _hoveredSpeakerRingSegmentIdx == segmentIndex;
            var segmentInner = isHovered ? ringHoverInner : ringInner;
            var segmentOuter = isHovered ? ringHoverOuter : ringOuter;

            // The cache always stores the full hover extent, so the hit area stays the same
            // whether or not the segment is hovered.
            _speakerRingSegmentCache.Add(new SpeakerRingSegmentInfo(
                cx,
                cy,
                Math.Min(ringHoverInner, ringInner),
                Math.Max(ringHoverOuter, ringOuter),
                angleStart,
                sweep,
                change.Speaker));

            dc.DrawGeometry(
                SolidBrush(SysColor.FromArgb(230, speakerColor.R, speakerColor.G, speakerColor.B)),
                null,
                DonutSector(cx, cy, segmentInner, segmentOuter, angleStart, sweep));
            // segmentIndex counts only drawn segments and matches the position in
            // _speakerRingSegmentCache that _hoveredSpeakerRingSegmentIdx is compared against.
            segmentIndex++;
        }
    }

    private static Speaker? ResolveSpeakerForGlobalSlide(MainViewModel vm, int globalSlide)
    {
        // Walks back from the slide to find the nearest assignment at or before it; a miss leaves
        // speakerRef null. With none found, the lowest-keyed entry is used; e.g. with {3:A, 8:B},
        // slide 6 gives A, slide 2 gives A through the fallback, and slide 9 gives B.
        string? speakerRef = null;
        for (var probeSlide = globalSlide; probeSlide >= 1; probeSlide--)
        {
            if (vm.SlideSpeakerMap.TryGetValue(probeSlide, out speakerRef))
                break;
        }

        speakerRef ??= vm.SlideSpeakerMap
            .OrderBy(kvp => kvp.Key)
            .Select(kvp => (string?)kvp.Value)
            .FirstOrDefault();

        if (string.IsNullOrWhiteSpace(speakerRef))
            return null;

        // The first speaker whose Id, Name or Initials matches case-insensitively wins, so list
        // order decides ties.
        return vm.Speakers.FirstOrDefault(speaker =>
            string.Equals(speaker.Id, speakerRef, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(speaker.Name, speakerRef, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(speaker.Initials, speakerRef, StringComparison.OrdinalIgnoreCase));
    }

    private static Speaker? ResolveSpeakerForMapRef(MainViewModel vm, string? speakerRef)
    {
        // Uses the same matching as the global-slide lookup, on a reference already in hand; a
        // blank reference resolves to null.
        if (string.IsNullOrWhiteSpace(speakerRef))
            return null;

        return vm.Speakers.FirstOrDefault(speaker =>
            string.Equals(speaker.Id, speakerRef, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(speaker.Name, speakerRef, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(speaker.Initials, speakerRef, StringComparison.OrdinalIgnoreCase));
    }

    private static bool SameSpeaker(Speaker? left, Speaker? right)
    {
        // Two nulls count as the same and a single null as different; otherwise only Id is
        // compared, ignoring case.
        if (left == null || right == null)
            return left == right;

        return string.Equals(left.Id, right.Id, StringComparison.OrdinalIgnoreCase);
    }

    private static int GetCurrentSpeakerMapSectionStartSlide(MainViewModel vm)
    {
        // During a live slideshow the start comes from the current position, e.g. global slide 17
        // at in-section slide 5 gives 13, floored at 1. Otherwise the start is 1 plus the slides
        // of all earlier sections.
        if (vm.IsPptSlideShowActive && vm.CurrentSlideIndexInPresentation > 0 && vm.CurrentSlideIndexInSection > 0)
            return Math.Max(1, vm.CurrentSlideIndexInPresentation - vm.CurrentSlideIndexInSection + 1);

        var startSlide = 1;
        for (var i = 0; i < vm.CurrentSectionIndex && i < vm.Sections.Count; i++)
            startSlide += Math.Max(0, vm.Sections[i].Slides);
        return startSlide;
    }

    private static int GetSavedSectionStartSlide(MainViewModel vm)
    {
        // Always uses the saved section sizes and ignores the live slideshow position.
        var startSlide = 1;
        for (var i = 0; i < vm.CurrentSectionIndex && i < vm.Sections.Count; i++)
            startSlide += Math.Max(0, vm.Sections[i].Slides);
        return startSlide;
    }

    private static IReadOnlyList<SpeakerChangeInfo> GetCurrentSectionSpeakerChanges(MainViewModel vm)
    {
        var curIdx = vm.CurrentSectionIndex;
        if (curIdx < 0 || curIdx >= vm.Sections.Count || vm.SlideSpeakerMap.Count == 0 || vm.Speakers.Count == 0)
            return [];

        var section = vm.Sections[curIdx];
        var slideCount = section.Slides;
        if (slideCount <= 0)
            return [];

        // A live slideshow uses the current slide position instead of saved section sizes.
        if (vm.IsPptSlideShowActive && vm.CurrentSlideIndexInPresentation > 0 && vm.CurrentSlideIndexInSection > 0)
        {
            return GetLiveCurrentSectionSpeakerChanges(vm, curIdx, slideCount);
        }

        // The end is exclusive: start 11 with 5 slides covers global slides 11..15, and key 13
        // becomes in-section slide 3. Only entries inside the section count, so a speaker carried
        // over from an earlier section adds no change at slide 1 here.
        var sectionStartGlobalSlide = GetCurrentSpeakerMapSectionStartSlide(vm);
        var sectionEndGlobalSlide = sectionStartGlobalSlide + slideCount;
        var changes = new List<SpeakerChangeInfo>();

        foreach (var kvp in vm.SlideSpeakerMap.OrderBy(k => k.Key))
        {
            var globalSlide = kvp.Key;
            if (globalSlide < sectionStartGlobalSlide || globalSlide >= sectionEndGlobalSlide)
                continue;
            var speaker = vm.Speakers.FirstOrDefault(s =>
                string.Equals(s.Id, kvp.Value, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.Name, kvp.Value, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(s.Initials, kvp.Value, StringComparison.OrdinalIgnoreCase));

            // References that match no speaker are dropped.
            if (speaker != null)
                changes.Add(new SpeakerChangeInfo(globalSlide, speaker, curIdx, globalSlide - sectionStartGlobalSlide + 1));
        }

        return changes;
    }
    private static IReadOnlyList<SpeakerChangeInfo> GetLiveCurrentSectionSpeakerChanges(MainViewModel vm, int curIdx, int slideCount)
    {
        var currentGlobalSlide = vm.CurrentSlideIndexInPresentation;
        var currentSlideInSection = vm.CurrentSlideIndexInSection;
        // e.g. global slide 17 at in-section slide 5 of 8 gives a start of 13 and an end of 20;
        // unlike the saved path, this end is inclusive.
        var sectionStartGlobalSlide = Math.Max(1, currentGlobalSlide - currentSlideInSection + 1);
        var sectionEndGlobalSlide = currentGlobalSlide + Math.Max(0, slideCount - currentSlideInSection);
        var changes = new List<SpeakerChangeInfo>();

        // These local functions share the changes list and section start; every candidate passes
        // through AddSpeakerChange.
        void AddChange(int globalSlide, string? speakerRef)
        {
            AddSpeakerChange(globalSlide, ResolveSpeakerForMapRef(vm, speakerRef));
        }

        void AddSpeakerChange(int globalSlide, Speaker? speaker)
        {
            var slideIndexInSection = globalSlide - sectionStartGlobalSlide + 1;
            // Unresolved speakers and slides outside 1..slideCount are discarded.
            if (speaker is null || slideIndexInSection < 1 || slideIndexInSection > slideCount)
                return;
            // The same speaker on the same slide is added once; a different speaker on that slide
            // is still added.
            if (changes.Any(change => change.SlideIndexInSection == slideIndexInSection && SameSpeaker(change.Speaker, speaker)))
                return;
            changes.Add(new SpeakerChangeInfo(globalSlide, speaker, curIdx, slideIndexInSection));
        }

        var sortedMap = vm.SlideSpeakerMap
            .OrderBy(k => k.Key)
            .ToList();
        // The active assignment is the last non-blank entry at or before the current slide. With
        // none, the default pair has a null value and is skipped. One that lies before the section
        // start maps below slide 1 and is discarded.
        var activeAssignment = sortedMap
            .LastOrDefault(kvp => kvp.Key <= currentGlobalSlide && !string.IsNullOrWhiteSpace(kvp.Value));
        if (!string.IsNullOrWhiteSpace(activeAssignment.Value))
            AddChange(activeAssignment.Key, activeAssignment.Value);

        // Only entries after the current slide up to the section end are added. Earlier in-section
        // entries other than the active assignment are not.
        foreach (var kvp in sortedMap)
        {
            var globalSlide = kvp.Key;
            if (globalSlide <= currentGlobalSlide || globalSlide > sectionEndGlobalSlide)
                continue;
            AddChange(globalSlide, kvp.Value);
        }

        // vm.NextSpeaker is added at its slide only if that slide lies within the rest of the
        // section and no change already sits there.
        var nextSpeaker = vm.NextSpeaker;
        if (nextSpeaker != null &&
            vm.NextSpeakerSlideIndex > currentGlobalSlide &&
            vm.NextSpeakerSlideIndex <= sectionEndGlobalSlide &&
            !changes.Any(change => change.SlideIndexInSection == vm.NextSpeakerSlideIndex - sectionStartGlobalSlide + 1))
        {
            AddSpeakerChange(vm.NextSpeakerSlideIndex, nextSpeaker);
        }

        return changes;
    }

    private void DrawInnerSpeakerMarkers(
        DrawingContext dc,
        double cx, double cy,
        double radius,
        MainViewModel vm)
    {
        // Rebuilt on every render, so the cache holds only the markers drawn this pass.
        _speakerMarkerCache.Clear();

        var curIdx = vm.CurrentSectionIndex;
        if (curIdx < 0 || curIdx >= vm.Sections.Count)
            return;

        var slideCount = vm.Sections[curIdx].Slides;
        if (slideCount <= 0)
            return;

        var markerSize = Math.Max(12, radius * 0.05);
        var assignmentInner = radius - Math.Max(14, radius * 0.11);
        var tabOuterRadius = radius + markerSize * 0.35;

        // The pop animation's progress fraction sets a scale applied to markers that are not
        // hovered.
        var popScale = ComputePopScale(_speakerPopElapsedMs / SpeakerPopDurationMs);

        var markerIndex = 0;
        foreach (var change in GetCurrentSectionSpeakerChanges(vm))
        {
            // The clamp keeps markers on the circle; e.g. slide 6 of 10 is at 180 degrees.
            var markerAngle = Math.Clamp((change.SlideIndexInSection - 1) / (double)slideCount, 0, 1) * 360.0;
            var isHovered = _hoveredSpeakerMarkerIdx == markerIndex;
            var currentMarkerSize = isHovered ? markerSize * 1.9 : markerSize * popScale;
            var center = Polar(cx, cy, tabOuterRadius, markerAngle);
            // The hit radius scales with the marker's current size, with a minimum of 24; cache
            // positions match markerIndex, which _hoveredSpeakerMarkerIdx is compared against.
            _speakerMarkerCache.Add(new SpeakerMarkerInfo(
                center,
                Math.Max(24, currentMarkerSize * 1.5),
                markerAngle,
                change.Speaker));
            // Drawing receives the base size, pop scale and hover flag rather than
            // currentMarkerSize.
            DrawSpeakerMarker(dc, cx, cy, assignmentInner, tabOuterRadius, markerAngle, markerSize, popScale, change.Speaker, isHovered);
            markerIndex++;
        }
    }

    /// <summary>
    /// The speaker markers' pop after a section change, an ease-out-back: 0 at the start, an
    /// overshoot to about 1.1 past the middle, and exactly 1 from t = 1 on, the idle state.
    /// </summary>
    private static double ComputePopScale(double t)
    {
        if (t >= 1)
            return 1.0;

        const double overshoot = 1.70158;
        var u = Math.Max(0, t) - 1;
        return 1 + (overshoot + 1) * u * u * u + overshoot * u * u;
    }

    /// <summary>
    /// Draws one speaker tab: a line in the speaker's colour from innerR out to the tab at
    /// tabOuterR, then the speaker's avatar there with markerSize as its radius. A hovered tab is
    /// 1.9 times that size, as the hit cache assumes; otherwise the pop scale sets it.
    /// </summary>
    private static void DrawSpeakerMarker(
        DrawingContext dc,
        double cx, double cy,
        double innerR,
        double tabOuterR,
        double angleDeg,
        double markerSize,
        double popScale,
        Speaker speaker,
        bool isHovered)
    {
        var size = isHovered ? markerSize * 1.9 : markerSize * popScale;
        if (size < 0.5)
            return;

        var speakerColor = ParseColor(speaker.ColorHex);
        var center = Polar(cx, cy, tabOuterR, angleDeg);
        var linePen = new Pen(SolidBrush(SysColor.FromArgb(230, speakerColor.R, speakerColor.G, speakerColor.B)), Math.Max(2, markerSize * 0.2));
        linePen.Freeze();
        dc.DrawLine(linePen, Polar(cx, cy, innerR, angleDeg), center);
        DrawSpeakerAvatar(dc, center, size, speaker, Math.Max(1.5, size * 0.12), 255);
    }

    private void DrawInnerCurrentSlideMarker(
        DrawingContext dc,
        double cx, double cy,
        double radius,
        MainViewModel vm)
    {
        // Without a live slideshow position, the marker is drawn only if an earlier displayed
        // marker state exists.
        var hasLivePptSection = vm.IsPptSlideShowActive && vm.CurrentSection?.Slides > 0 && vm.CurrentSlideIndexInSection > 0;
        var hasDisplayedMarker = _currentSlideMarkerDisplayedIndex > 0 && _currentSlideMarkerSlideCount > 0;
        if (!hasLivePptSection && !hasDisplayedMarker)
            return;

        // The slide count is floored at 1 so the angle division never divides by zero.
        var slideCount = hasLivePptSection
            ? Math.Max(1, vm.CurrentSection!.Slides)
            : Math.Max(1, _currentSlideMarkerSlideCount);
        // The marker state is snapped to the live position when the section or its slide count
        // changes, or when nothing has been displayed yet.
        if (hasLivePptSection && (
            _currentSlideMarkerSectionIndex != vm.CurrentSectionIndex ||
            _currentSlideMarkerSlideCount != slideCount ||
            _currentSlideMarkerDisplayedIndex <= 0))
        {
            SnapCurrentSlideMarker(vm);
        }

        var markerSlideIndex = SlideNavigationVisualState.GetRenderedSlideVisualIndex(
            _currentSlideMarkerTimer.IsEnabled,
            _currentSlideMarkerDisplayedIndex,
            _hasOptimisticSlideMarker,
            _optimisticSlideMarkerIndex,
            hasLivePptSection,
            vm.CurrentSlideVisualIndex,
            _currentSlideMarkerDisplayedIndex);
        if (markerSlideIndex <= 0)
            return;

        // e.g. slide 3 of 8 sits at 90 degrees; the clamp keeps out-of-range indices on the
        // circle.
        var markerAngle = Math.Clamp((markerSlideIndex - 1.0) / slideCount, 0, 1) * 360.0;
        var speakerChangeAtCurrentSlide = GetCurrentSectionSpeakerChanges(vm)
            .Any(change => Math.Abs(change.SlideIndexInSection - markerSlideIndex) < 0.01);
        var markerSize = Math.Max(7, radius * 0.055);
        var tabOuterRadius = radius + markerSize * 0.45;
        // On a speaker-change slide the marker grows and moves inward to sit over the speaker tab;
        // at radius 200 it goes from size 11 at radius 204.95 to size 15.6 at 203.15.
        if (speakerChangeAtCurrentSlide)
        {
            var speakerTabSize = Math.Max(5, radius * 0.045);
            markerSize = Math.Max(markerSize, Math.Max(11, radius * 0.078));
            tabOuterRadius = radius + speakerTabSize * 0.35;
        }
        var center = Polar(cx, cy, tabOuterRadius, markerAngle);
        var markerInner = Polar(cx, cy, radius - Math.Max(18, radius * 0.14), markerAngle);

        // The navigation arc is drawn first so that the line and dot paint over it.
        DrawSlideNavigationFeedback(dc, cx, cy, tabOuterRadius, slideCount, radius);

        var markerBrush = vm.IsCurrentSectionOvertime ? MBrushes.Red : MBrushes.White;
        var markerPen = new Pen(markerBrush, Math.Max(2, radius * 0.016));
        markerPen.Freeze();
        dc.DrawLine(markerPen, markerInner, center);

        // Over 900 ms the pulse ring fades from alpha 115 to 0 while growing by up to max(8, 3.5%
        // of radius) on an ease-out curve.
        if (_slideNavigationFeedbackTimer.IsEnabled)
        {
            var ringProgress = Math.Clamp(_slideNavigationFeedbackElapsedMs / 900.0, 0, 1);
            var ringAlpha = (byte)Math.Round(115 * (1 - ringProgress));
            var ringGrowth = Math.Max(8, radius * 0.035) * EaseOutCubic(ringProgress);
            var ringRadius = markerSize + ringGrowth;
            var ringPen = new Pen(SolidBrush(SysColor.FromArgb(ringAlpha, 255, 255, 255)), Math.Max(2, radius * 0.010));
            ringPen.Freeze();
            dc.DrawEllipse(null, ringPen, center, ringRadius, ringRadius);
        }

        // The filled dot is drawn last so it covers the line's outer end.
        dc.DrawEllipse(markerBrush, null, center, markerSize, markerSize);
    }

    private void DrawSlideNavigationFeedback(
        DrawingContext dc,
        double cx, double cy,
        double markerCenterR,
        int slideCount,
        double radius)
    {
        // The arc is drawn only while the feedback timer runs and both slide indices are positive.
        if (!_slideNavigationFeedbackTimer.IsEnabled ||
            slideCount <= 0 ||
            _slideNavigationFeedbackFromIndex <= 0 ||
            _slideNavigationFeedbackToIndex <= 0)
        {
            return;
        }

        var progress = Math.Clamp(_slideNavigationFeedbackElapsedMs / 900.0, 0, 1);
        var fade = 1 - progress;
        // The sweep's sign gives the arc's direction; with 8 slides, going from 2 to 5 is 45 to
        // 180 degrees (+135), and going back is -135.
        var fromAngle = (_slideNavigationFeedbackFromIndex - 1.0) / slideCount * 360.0;
        var toAngle = (_slideNavigationFeedbackToIndex - 1.0) / slideCount * 360.0;
        var sweep = toAngle - fromAngle;
        if (Math.Abs(sweep) < 0.01)
            return;

        var clockwise = sweep > 0;
        // The sweep is capped below 360 because an arc whose start and end points coincide draws
        // nothing. isLargeArc picks the long way round for sweeps over 180 degrees.
        var arcSweep = Math.Min(359.9, Math.Abs(sweep));
        var figure = new StreamGeometry();
        using (var context = figure.Open())
        {
            context.BeginFigure(Polar(cx, cy, markerCenterR, fromAngle), isFilled: false, isClosed: false);
            context.ArcTo(
                Polar(cx, cy, markerCenterR, fromAngle + (clockwise ? arcSweep : -arcSweep)),
                new Size(markerCenterR, markerCenterR),
                rotationAngle: 0,
                isLargeArc: arcSweep > 180,
                clockwise ? SweepDirection.Clockwise : SweepDirection.Counterclockwise,
                isStroked: true,
                isSmoothJoin: false);
        }
        figure.Freeze();

        // A thick, round-capped stroke fades from alpha 190 to 0 over the same 900 ms as the pulse
        // ring.
        var fastArcPen = new Pen(SolidBrush(SysColor.FromArgb((byte)Math.Round(190 * fade), 255, 255, 255)), Math.Max(6, radius * 0.045))
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };
        fastArcPen.Freeze();
        dc.DrawGeometry(null, fastArcPen, figure);
    }
}
