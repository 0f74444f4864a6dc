/*
 * Draws the session overview bar and its markers, and records hover regions for tooltips.
 * DrawOverviewBar is the entry point: it builds one block per section through
 * GetTimelineSectionBlocks, then paints in layers: background, blocks, labels, elapsed fade,
 * warning pulse, current-section outline, time arrow, time text and finally the markers. The same
 * block list and the placement map from LayoutOverviewIndicators go to every marker method, so
 * block positions and marker keys agree. Warning visuals come from the wall clock, so the pulse
 * phase is the same for the overlay and the arrow colour within a frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Timerinator.Models;
using Timerinator.ViewModels;

namespace Timerinator.Controls;

public partial class TimerDisplay : System.Windows.FrameworkElement
{
    private void DrawOverviewBar(DrawingContext dc, Rect barRect, MainViewModel vm)
    {
        // A bar with no sections or no area draws nothing at all, not even the background or the
        // time text.
        if (vm.Sections.Count == 0 || barRect.Width <= 0 || barRect.Height <= 0) return;

        // Freezing the pen makes it read-only, which lets WPF share it without change tracking.
        // The same pattern is used for every pen and geometry built here.
        var border = new Pen(SolidBrush(Color.FromArgb(120, 255, 255, 255)), 1) { };
        border.Freeze();
        dc.DrawRoundedRectangle(
            SolidBrush(Color.FromArgb(90, 20, 20, 24)),
            border,
            barRect,
            7,
            7);

        // The blocks are computed once and passed to every later step, so labels, fade, highlight
        // and markers all line up with the same rectangles.
        var sectionBlocks = GetTimelineSectionBlocks(vm, barRect);
        foreach (TimelineSectionBlock sectionBlock in sectionBlocks)
        {
            dc.DrawRoundedRectangle(
                SolidBrush(sectionBlock.BaseColor),
                null,
                sectionBlock.Block,
                6,
                6);
        }

        // Labels are drawn before the fade and the warning overlay, so both of those darken or
        // tint the labels along with the blocks.
        DrawOverviewSectionLabels(dc, sectionBlocks, barRect.Height);
        double totalIndicatorX = GetOverviewTimeIndicatorX(vm, barRect, sectionBlocks);
        // The fade covers the bar from its left edge up to the current-time arrow, marking the
        // part of the session already used.
        DrawElapsedOverviewFade(dc, barRect, totalIndicatorX);
        // The warning overlay goes over the fade, so a pulsing tint stays visible on the elapsed
        // part too.
        DrawSessionTimeWarningOverlay(dc, barRect, vm);

        // Current section highlight
        if (vm.CurrentSectionIndex >= 0 && vm.CurrentSectionIndex < sectionBlocks.Count)
        {
            var highlight = new Pen(Brushes.White, 2) { };
            highlight.Freeze();
            dc.DrawRectangle(null, highlight, sectionBlocks[vm.CurrentSectionIndex].Block);
        }

        // The arrow colour uses the same warning rules as the overlay, so both pulse together, and
        // it stays white when no warning applies.
        Color totalIndicatorColor = GetSessionTimeWarningIndicatorColor(
            GetSessionTimeWarningVisual(
                vm.TotalRemainingDisplay,
                vm.IsTotalOvertime,
                vm.State == TimerState.Running),
            DateTimeOffset.Now);
        DrawOverviewTimeIndicator(dc, totalIndicatorX, barRect, totalIndicatorColor);
        // Elapsed time is floored and the total is rounded. For example, 59.9 s elapsed of a
        // 1799.6 s total is shown as 59 s against 1800 s, so the elapsed count never runs ahead.
        int totalElapsedWholeSeconds = (int)Math.Floor(vm.TotalElapsed.TotalSeconds);
        // The font follows the bar height within 15 to 24. A 40 px bar gives 16.8.
        double timeFontSize = Math.Clamp(barRect.Height * 0.42, 15, 24);
        Color timeTextColor = vm.IsTotalOvertime ? Colors.Red : Colors.White;
        int totalDurationWholeSeconds = Math.Max(0, (int)Math.Round(vm.TotalStartDuration.TotalSeconds));
        FormattedText timeText = MakeFormattedText(
            $"{FormatTime(TimeSpan.FromSeconds(totalElapsedWholeSeconds))} / {FormatTime(TimeSpan.FromSeconds(totalDurationWholeSeconds))}",
            timeFontSize,
            timeTextColor,
            true);
        // The text sits 4 px above the bar and is clamped at 0, so a bar near the top edge never
        // pushes it off the control.
        double timeTextTop = Math.Max(0, barRect.Top - timeText.Height - 4);
        dc.DrawText(
            timeText,
            new Point(barRect.X + 6, timeTextTop));

        // The include flags here repeat the conditions on the draw calls below. If a kind is laid
        // out but not drawn, or drawn but not laid out, it would take space from the others or
        // fall back to an unspaced position.
        IReadOnlyDictionary<string, OverviewIndicatorPlacement> overviewMarkers = LayoutOverviewIndicators(
            vm,
            barRect,
            sectionBlocks,
            timeTextTop,
            SessionTimelineLayout,
            includeSpeakers: ShowTimelineSpeakerIndicators && CanShowSpeakerTools(vm),
            includeCallouts: ShowTimelineCalloutIndicators && CanShowSpeakerTools(vm),
            includeBreaks: ShowTimelineBreakIndicators);
        // Speakers, callouts and breaks are drawn in that order, so break markers end up on top
        // where they overlap.
        if (ShowTimelineSpeakerIndicators && CanShowSpeakerTools(vm))
            DrawOverviewSpeakers(dc, barRect, vm, sectionBlocks, overviewMarkers);
        if (ShowTimelineCalloutIndicators && CanShowSpeakerTools(vm))
            DrawOverviewCallouts(dc, barRect, vm, sectionBlocks, overviewMarkers);
        if (ShowTimelineBreakIndicators)
            DrawOverviewBreaks(dc, barRect, vm, sectionBlocks, overviewMarkers);
    }

    /// <summary>
    /// Returns one block per section, in section order. Callers index the result with section
    /// indices, so its count must match vm.Sections.Count whenever the bar has area.
    /// </summary>
    private IReadOnlyList<TimelineSectionBlock> GetTimelineSectionBlocks(MainViewModel vm, Rect barRect)
    {
        if (vm.Sections.Count == 0 || barRect.Width <= 0 || barRect.Height <= 0)
            return Array.Empty<TimelineSectionBlock>();

        double barWidth = barRect.Width;
        int sectionCount = vm.Sections.Count;
        // Each section counts as at least 1 second in the total, as it does for its width below,
        // so the widths add up to the bar, and the division is always defined.
        double totalSectionSeconds = Math.Max(
            1,
            vm.Sections.Sum(static section => Math.Max(1, section.AllocatedDuration.TotalSeconds)));
        var blocks = new List<TimelineSectionBlock>(sectionCount);
        double x = barRect.X;
        double sectionStart = 0;
        for (int i = 0; i < sectionCount; i++)
        {
            PresentationSection section = vm.Sections[i];
            // Each section counts as at least 1 second, both for its width and for the running
            // sectionStart. A zero-length section still gets a sliver, and the offsets stay in
            // step with the widths.
            double durationSeconds = Math.Max(1, section.AllocatedDuration.TotalSeconds);
            // In relative mode width is proportional to duration. For example, sections of 60, 120
            // and 20 s on a 400 px bar give 120, 240 and 40 px. Otherwise every section gets an
            // equal share.
            double width = SessionTimelineLayout == SessionTimelineLayoutMode.RelativeSectionSizes
                ? barWidth * durationSeconds / totalSectionSeconds
                : barWidth / vm.Sections.Count;
            // The last block takes whatever width is left up to the bar's right edge. Rounding in
            // the sums can then leave no gap or overflow at the end.
            if (i == vm.Sections.Count - 1)
                width = Math.Max(0, barRect.Right - x);
            // The gap is at most 2 px and shrinks on narrow blocks, to 6 % of the width. A 20 px
            // block gets 1.2 px, split evenly on each side.
            double gap = Math.Min(2, width * 0.06);
            var block = new Rect(
                x + gap / 2,
                barRect.Y + gap / 2,
                Math.Max(0, width - gap),
                Math.Max(0, barRect.Height - gap));
            blocks.Add(new TimelineSectionBlock(block, section, ParseColor(section.ColorHex), sectionStart, durationSeconds));
            x += width;
            sectionStart += durationSeconds;
        }

        return blocks;
    }

    /// <summary>
    /// Returns the x position of the current-time arrow, which is also where the elapsed fade
    /// stops.
    /// </summary>
    private double GetOverviewTimeIndicatorX(
        MainViewModel vm,
        Rect barRect,
        IReadOnlyList<TimelineSectionBlock> sectionBlocks)
    {
        if (sectionBlocks.Count == 0)
            return barRect.X;

        if (SessionTimelineLayout == SessionTimelineLayoutMode.RelativeSectionSizes)
        {
            // In relative mode the position is the elapsed share of the whole session, clamped to
            // the bar. For example, 300 s of 1200 s on a 400 px bar starting at x 10 gives 110.
            double totalSeconds = Math.Max(1, vm.TotalDuration.TotalSeconds);
            double fraction = Math.Clamp(vm.TotalElapsed.TotalSeconds / totalSeconds, 0, 1);
            return barRect.X + barRect.Width * fraction;
        }

        // In equal-width mode, block widths say nothing about time, so the arrow moves within the
        // current section's block by that section's elapsed share. DurationSeconds is at least 1,
        // so the division is always defined.
        int indicatorSectionIndex = Math.Clamp(vm.CurrentSectionIndex, 0, sectionBlocks.Count - 1);
        TimelineSectionBlock section = sectionBlocks[indicatorSectionIndex];
        double sectionFraction = Math.Clamp(
            (vm.CurrentSection?.Elapsed.TotalSeconds ?? 0) / section.DurationSeconds,
            0,
            1);
        return section.Block.Left + section.Block.Width * sectionFraction;
    }

    private void DrawSessionTimeWarningOverlay(DrawingContext dc, Rect barRect, MainViewModel vm)
    {
        // When there is no warning, nothing is drawn. This covers a timer that is not running,
        // total overtime, or more than five minutes left.
        SessionTimeWarningVisual? warning = GetSessionTimeWarningVisual(
            vm.TotalRemainingDisplay,
            vm.IsTotalOvertime,
            vm.State == TimerState.Running);
        if (warning is not SessionTimeWarningVisual visual)
            return;

        // When client-area animation is turned off in system settings, a steady midpoint opacity
        // is used in place of the pulse.
        double opacity = SystemParameters.ClientAreaAnimation
            ? GetSessionTimeWarningOpacity(visual, DateTimeOffset.Now)
            : (visual.MinimumOpacity + visual.MaximumOpacity) / 2;
        // The opacity is scaled to an alpha byte. For example, 0.5 becomes 128, and the warning
        // colour's own alpha is replaced.
        Color overlayColor = Color.FromArgb(
            (byte)Math.Round(Math.Clamp(opacity, 0, 1) * byte.MaxValue),
            visual.Color.R,
            visual.Color.G,
            visual.Color.B);
        dc.DrawRoundedRectangle(SolidBrush(overlayColor), null, barRect, 7, 7);
    }

    private static void DrawElapsedOverviewFade(DrawingContext dc, Rect barRect, double totalIndicatorX)
    {
        // The fade width is clamped to the bar, so an arrow at or left of the start draws nothing,
        // and one past the end fills the whole bar.
        double clippedFadeWidth = Math.Clamp(totalIndicatorX - barRect.X, 0, barRect.Width);
        if (clippedFadeWidth <= 0) return;

        // Clipping to the bar's rounded outline (radius 7, as for the background) keeps the square
        // fade rectangle from showing past the rounded corners. The clip is popped right after.
        var clip = new RectangleGeometry(barRect, 7, 7);
        clip.Freeze();
        dc.PushClip(clip);
        dc.DrawRectangle(
            SolidBrush(Color.FromArgb(112, 0, 0, 0)),
            null,
            new Rect(barRect.X, barRect.Y, clippedFadeWidth, barRect.Height));
        dc.Pop();
    }

    private void DrawOverviewTimeIndicator(DrawingContext dc, double x, Rect barRect, Color color)
    {
        Brush brush = SolidBrush(color);
        // The arrow's width and height scale with the bar height within fixed limits.
        double indicatorWidth = Math.Clamp(barRect.Height * 0.22, 10, 18);
        double indicatorHeight = Math.Clamp(barRect.Height * 0.18, 8, 14);
        double indicatorTop = barRect.Top - indicatorHeight - 4;

        var arrow = new StreamGeometry();
        using (StreamGeometryContext ctx = arrow.Open())
        {
            // A downward triangle whose tip sits 4 px above the bar at x, with its base further
            // up.
            ctx.BeginFigure(new Point(x, barRect.Top - 4), isFilled: true, isClosed: true);
            ctx.LineTo(new Point(x - indicatorWidth / 2, indicatorTop), true, false);
            ctx.LineTo(new Point(x + indicatorWidth / 2, indicatorTop), true, false);
        }
        arrow.Freeze();

        dc.DrawGeometry(
            brush,
            new Pen(SolidBrush(Color.FromArgb(170, 255, 255, 255)), 1),
            arrow);

        // Adds a hover region centred on the bar at the arrow's x, at least 24 px across. This
        // method only appends to the list and never clears it.
        _overviewMarkerHitRegions.Add((
            new Point(x, barRect.Top + barRect.Height / 2),
            Math.Max(24, barRect.Height * 0.55),
            "Current session time\n" +
            "Shows where the current time is in the entire session."));
    }

    internal static SessionTimeWarningVisual? GetSessionTimeWarningVisual(
        TimeSpan remaining,
        bool isTotalOvertime,
        bool isRunning)
    {
        // No warning applies unless the timer is running, not in total overtime, and has time
        // left.
        if (!isRunning || isTotalOvertime || remaining <= TimeSpan.Zero)
            return null;
        // The tiers are checked from the tightest first, so exactly 60 s left counts as OneMinute
        // and 61 s as TwoMinutes. Closer tiers pulse faster, over a shorter period, and have a
        // higher opacity range.
        if (remaining <= TimeSpan.FromMinutes(1))
            return new SessionTimeWarningVisual(SessionTimeWarningLevel.OneMinute, Colors.Red, TimeSpan.FromMilliseconds(650), 0.42, 0.74);
        if (remaining <= TimeSpan.FromMinutes(2))
            return new SessionTimeWarningVisual(SessionTimeWarningLevel.TwoMinutes, Color.FromRgb(250, 112, 37), TimeSpan.FromMilliseconds(950), 0.36, 0.64);
        if (remaining <= TimeSpan.FromMinutes(5))
            return new SessionTimeWarningVisual(SessionTimeWarningLevel.FiveMinutes, Color.FromRgb(255, 193, 7), TimeSpan.FromMilliseconds(1400), 0.30, 0.52);

        return null;
    }

    internal static double GetSessionTimeWarningOpacity(SessionTimeWarningVisual warning, DateTimeOffset now)
    {
        double pulseMilliseconds = Math.Max(1, warning.PulsePeriod.TotalMilliseconds);
        // The phase is the wall clock's position within one period, from 0 to 1. Every caller in
        // the same millisecond gets the same value.
        double phase = now.ToUnixTimeMilliseconds() % pulseMilliseconds / pulseMilliseconds;
        // A raised cosine: 0 at phase 0, 1 at phase 0.5, then back to 0. For example, with a 1000
        // ms period and a clock ending in 250 ms, phase 0.25 gives a pulse of 0.5, which is midway
        // between the minimum and maximum opacity.
        double pulse = (1 - Math.Cos(phase * Math.PI * 2)) / 2;
        return warning.MinimumOpacity + (warning.MaximumOpacity - warning.MinimumOpacity) * pulse;
    }

    internal static Color GetSessionTimeWarningIndicatorColor(SessionTimeWarningVisual? warning, DateTimeOffset now)
    {
        if (warning is not SessionTimeWarningVisual visual)
            return Colors.White;
        // Without animation the warning colour is returned as it is, with no pulse.
        if (!SystemParameters.ClientAreaAnimation)
            return visual.Color;

        double opacity = GetSessionTimeWarningOpacity(visual, now);
        // The pulse is recovered from the opacity and mapped to an alpha from 190 to 255, so the
        // arrow stays mostly opaque while pulsing. The 0.001 floor keeps the division defined if
        // both opacities are equal.
        double range = Math.Max(0.001, visual.MaximumOpacity - visual.MinimumOpacity);
        double pulse = Math.Clamp((opacity - visual.MinimumOpacity) / range, 0, 1);
        byte alpha = (byte)Math.Round(190 + 65 * pulse);
        return Color.FromArgb(alpha, visual.Color.R, visual.Color.G, visual.Color.B);
    }

    private static void DrawOverviewSectionLabels(
        DrawingContext dc,
        IReadOnlyList<TimelineSectionBlock> sectionBlocks,
        double barHeight)
    {
        foreach (TimelineSectionBlock sectionBlock in sectionBlocks)
        {
            // Blocks under 14 px wide and sections with blank names get no label.
            if (sectionBlock.Block.Width < 14 || string.IsNullOrWhiteSpace(sectionBlock.Section.Name))
                continue;

            Color labelColor = GetSubtleReadableTextColor(sectionBlock.BaseColor, 230);
            if (!TryCreateOverviewSectionLabel(
                    sectionBlock.Section.Name,
                    FormatTime(sectionBlock.Section.AllocatedDuration),
                    sectionBlock.Block,
                    barHeight,
                    labelColor,
                    out FormattedText? nameText,
                    out FormattedText? durationText))
            {
                continue;
            }

            // This guards the out values for the compiler. A true return always sets both.
            if (nameText is null || durationText is null)
                continue;

            // This gap uses the same formula as the fitting loop, so the placed stack is the
            // height that was checked.
            double gap = Math.Max(2, barHeight * 0.06);
            double totalHeight = nameText.Height + gap + durationText.Height;
            // The name and duration are stacked, each centred horizontally, with the pair centred
            // vertically in the block.
            var textOrigin = new Point(
                sectionBlock.Block.X + (sectionBlock.Block.Width - nameText.Width) / 2,
                sectionBlock.Block.Y + (sectionBlock.Block.Height - totalHeight) / 2);
            // The clip keeps text inside its block even if a line is a little wider than the
            // block.
            dc.PushClip(new RectangleGeometry(sectionBlock.Block));
            dc.DrawText(nameText, textOrigin);
            dc.DrawText(
                durationText,
                new Point(sectionBlock.Block.X + (sectionBlock.Block.Width - durationText.Width) / 2, textOrigin.Y + nameText.Height + gap));
            dc.Pop();
        }
    }

    /// <summary>
    /// Tries to fit the section name over its duration inside the block. It leaves 4 px of
    /// horizontal and 2 px of vertical margin, shrinking the font first and truncating the name
    /// only as a last resort.
    /// </summary>
    private static bool TryCreateOverviewSectionLabel(
        string sectionName,
        string duration,
        Rect block,
        double barHeight,
        Color labelColor,
        out FormattedText? nameText,
        out FormattedText? durationText)
    {
        nameText = null;
        durationText = null;

        string displayName = sectionName.Trim();
        double maxTextWidth = Math.Max(0, block.Width - 4);
        double maxTextHeight = Math.Max(0, block.Height - 2);
        if (string.IsNullOrEmpty(displayName) || maxTextWidth <= 0 || maxTextHeight <= 0)
            return false;

        // The start size follows the bar height within 13 to 20 but never exceeds the space
        // available. A 50 px bar starts at 13. The smallest size tried is 8, or the start size if
        // that is lower.
        double initialFontSize = Math.Min(Math.Clamp(barHeight * 0.24, 13, 20), maxTextHeight);
        double minimumFontSize = Math.Min(8, initialFontSize);
        // The font shrinks in 0.5 pt steps. The duration is always 92 % of the name size, and the
        // first size at which both lines fit is used.
        for (double fontSize = initialFontSize; fontSize >= minimumFontSize; fontSize -= 0.5)
        {
            FormattedText candidateNameText = MakeFormattedText(displayName, fontSize, labelColor, true);
            FormattedText candidateDurationText = MakeFormattedText(duration, fontSize * 0.92, labelColor, true);
            double gap = Math.Max(2, barHeight * 0.06);
            double totalHeight = candidateNameText.Height + gap + candidateDurationText.Height;
            if (candidateNameText.Width <= maxTextWidth
                && candidateDurationText.Width <= maxTextWidth
                && totalHeight <= maxTextHeight)
            {
                nameText = candidateNameText;
                durationText = candidateDurationText;
                return true;
            }
        }

        double truncatedFontSize = minimumFontSize;
        // When no size fits, the name is shortened to the width at the minimum font size. An empty
        // result means no label.
        string truncated = FitTextToWidth(displayName, truncatedFontSize, maxTextWidth, labelColor, true);
        if (string.IsNullOrWhiteSpace(truncated))
            return false;

        FormattedText truncatedNameText = MakeFormattedText(truncated, truncatedFontSize, labelColor, true);
        FormattedText truncatedDurationText = MakeFormattedText(duration, truncatedFontSize * 0.92, labelColor, true);
        // The out values are set even when the truncated pair still fails the size check. The
        // result then says whether they fit. This final height check uses a fixed 2 px gap.
        nameText = truncatedNameText;
        durationText = truncatedDurationText;
        double truncatedTotalHeight = truncatedNameText.Height + truncatedDurationText.Height + 2;
        return truncatedNameText.Width <= maxTextWidth && truncatedDurationText.Width <= maxTextWidth && truncatedTotalHeight <= maxTextHeight;
    }

    private void DrawOverviewCallouts(
        DrawingContext dc,
        Rect barRect,
        MainViewModel vm,
        IReadOnlyList<TimelineSectionBlock> sectionBlocks,
        IReadOnlyDictionary<string, OverviewIndicatorPlacement> overviewMarkers)
    {
        // Callouts are placed within their section's block, so with no sections there is nowhere
        // to put them.
        if (vm.SlideCallouts.Count == 0 || vm.Sections.Count == 0)
            return;

        var connector = new Pen(SolidBrush(Color.FromArgb(230, 255, 255, 255)), 1.4)
        {
            DashStyle = new DashStyle([3, 3], 0),
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            DashCap = PenLineCap.Round
        };
        connector.Freeze();

        foreach (SlideCalloutInfo callout in vm.SlideCallouts)
        {
            // Callouts that point outside the section list are skipped. The same test appears in
            // the layout pass, so both see the same set.
            if (callout.SectionIndex < 0 || callout.SectionIndex >= vm.Sections.Count)
                continue;

            TimelineSectionBlock section = sectionBlocks[callout.SectionIndex];
            int sectionSlideCount = Math.Max(1, vm.Sections[callout.SectionIndex].Slides);
            // The position is the slide's start as a share of the section's slides. For example,
            // slide 3 of 4 gives (3-1)/4 = 0.5, the block's middle, and slide 1 gives the left
            // edge. Slides is at least 1 here, which keeps the division defined.
            double sectionSlideFraction = Math.Clamp((callout.SlideIndexInSection - 1d) / sectionSlideCount, 0, 1);
            double x = section.Block.Left + section.Block.Width * sectionSlideFraction;
            double radius = Math.Max(7, barRect.Height * 0.18);
            // The laid-out position is used when the layout pass produced one for this key.
            // Otherwise the marker sits straight above its point, at least 12 px over the bar.
            OverviewIndicatorPlacement markerCenter = overviewMarkers.TryGetValue(
                $"callout:{callout.GlobalSlideIndex}",
                out OverviewIndicatorPlacement placement)
                ? placement
                : new OverviewIndicatorPlacement(new Point(x, barRect.Top - Math.Max(12, radius + 5)), barRect.Top);

            DrawOverviewIndicatorConnector(dc, x, barRect.Top, markerCenter, radius, connector);
            dc.DrawEllipse(Brushes.White, null, markerCenter.Center, radius, radius);

            // The hover region follows the marker's drawn centre, not its point on the timeline.
            _overviewMarkerHitRegions.Add((
                markerCenter.Center,
                Math.Max(24, radius * 1.7),
                $"{callout.Text}\n" +
                $"Slide {callout.GlobalSlideIndex} ({callout.SlideIndexInSection} in section)"));
        }
    }

    private void DrawOverviewSpeakers(
        DrawingContext dc,
        Rect barRect,
        MainViewModel vm,
        IReadOnlyList<TimelineSectionBlock> sectionBlocks,
        IReadOnlyDictionary<string, OverviewIndicatorPlacement> overviewMarkers)
    {
        if (vm.SpeakerChanges.Count == 0 || vm.Sections.Count == 0)
            return;

        // Avatars are drawn fully opaque.
        const int speakerAvatarAlpha = 255;
        double radius = Math.Max(8, barRect.Height * 0.2);

        foreach (SpeakerChangeInfo speakerChange in vm.SpeakerChanges)
        {
            if (speakerChange.SectionIndex < 0 || speakerChange.SectionIndex >= vm.Sections.Count)
                continue;

            TimelineSectionBlock section = sectionBlocks[speakerChange.SectionIndex];
            // The x position uses the same formula as callouts and as the layout pass. The three
            // must stay identical for markers to sit over the points they were spaced for.
            int sectionSlideCount = Math.Max(1, vm.Sections[speakerChange.SectionIndex].Slides);
            double sectionSlideFraction = Math.Clamp((speakerChange.SlideIndexInSection - 1d) / sectionSlideCount, 0, 1);
            double x = section.Block.Left + section.Block.Width * sectionSlideFraction;
            OverviewIndicatorPlacement center = overviewMarkers.TryGetValue(
                $"speaker:{speakerChange.GlobalSlideIndex}",
                out OverviewIndicatorPlacement placement)
                ? placement
                : new OverviewIndicatorPlacement(new Point(x, barRect.Top - Math.Max(12, radius + 5)), barRect.Top);
            Color speakerColor = ParseColor(speakerChange.Speaker.ColorHex);
            // A new pen is built for each change because the connector takes that speaker's
            // colour.
            var connector = new Pen(
                SolidBrush(Color.FromArgb(230, speakerColor.R, speakerColor.G, speakerColor.B)),
                1.4)
            {
                DashStyle = new DashStyle([3, 3], 0),
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                DashCap = PenLineCap.Round
            };
            connector.Freeze();
            DrawOverviewIndicatorConnector(dc, x, barRect.Top, center, radius, connector);
            DrawSpeakerAvatar(dc, center.Center, radius, speakerChange.Speaker, 1.3, speakerAvatarAlpha);

            _overviewMarkerHitRegions.Add((
                center.Center,
                Math.Max(24, radius * 1.8),
                $"{speakerChange.Speaker.Name}\n" +
                $"Slide {speakerChange.GlobalSlideIndex} ({speakerChange.SlideIndexInSection} in section)"));
        }
    }

    private void DrawOverviewBreaks(
        DrawingContext dc,
        Rect barRect,
        MainViewModel vm,
        IReadOnlyList<TimelineSectionBlock> sectionBlocks,
        IReadOnlyDictionary<string, OverviewIndicatorPlacement> overviewMarkers)
    {
        IReadOnlyList<BreakCalloutInfo> breaks = vm.BreakCallouts;
        if (breaks.Count == 0 || vm.Sections.Count == 0)
            return;

        // The break diameter uses the same formula as the layout pass, so spacing and drawing
        // agree on the size.
        double diameter = Math.Max(24, barRect.Height * 0.72);
        var pen = new Pen(SolidBrush(Color.FromArgb(220, 20, 20, 20)), 1);
        pen.Freeze();

        foreach (BreakCalloutInfo breakItem in breaks)
        {
            // Breaks are placed by timeline offset in seconds, not by slide, and use the same
            // layout mode as the layout pass.
            double x = OverviewXFromTimelineOffset(vm, barRect, sectionBlocks, SessionTimelineLayout, breakItem.TimelineOffsetSeconds);
            OverviewIndicatorPlacement center = overviewMarkers.TryGetValue(
                $"break:{breakItem.BreakIndex}",
                out OverviewIndicatorPlacement placement)
                ? placement
                : new OverviewIndicatorPlacement(new Point(x, barRect.Top - diameter * 0.58), barRect.Top);
            // A current break takes precedence over a completed one. Breaks that are neither get
            // the upcoming colour.
            Color color = breakItem.IsCurrent
                ? Color.FromRgb(255, 235, 59)
                : breakItem.IsComplete
                    ? Color.FromArgb(210, 96, 96, 96)
                    : Color.FromArgb(245, 255, 193, 7);
            Brush fill = SolidBrush(color);
            var connector = new Pen(SolidBrush(color), 1.4)
            {
                DashStyle = new DashStyle([3, 3], 0),
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                DashCap = PenLineCap.Round
            };
            connector.Freeze();
            // The connector ends 4 px past the circle's radius, so it stops short of the outlined
            // ring.
            DrawOverviewIndicatorConnector(dc, x, barRect.Top, center, diameter / 2 + 4, connector);
            dc.DrawEllipse(fill, pen, center.Center, diameter / 2, diameter / 2);
            DrawBreakIcon(
                dc,
                new Rect(center.Center.X - diameter * 0.32, center.Center.Y - diameter * 0.32, diameter * 0.64, diameter * 0.64),
                Brushes.Black);
            // Break regions go to their own list with the break index, apart from the other marker
            // tooltips.
            _breakMarkerHitRegions.Add((center.Center, Math.Max(24, diameter * 0.82), BreakToolTip(vm, breakItem), breakItem.BreakIndex));
        }
    }

    /// <summary>
    /// Maps a point on the session timeline, in section seconds from the start, to an x on the
    /// bar. In relative mode the bar is the session to scale, as for the time arrow; with equal
    /// blocks the point is placed inside the block whose time span holds it. Offsets outside the
    /// timeline clamp to the bar's ends.
    /// </summary>
    private static double OverviewXFromTimelineOffset(
        MainViewModel vm,
        Rect barRect,
        IReadOnlyList<TimelineSectionBlock> sectionBlocks,
        SessionTimelineLayoutMode layout,
        double offsetSeconds)
    {
        if (sectionBlocks.Count == 0)
            return barRect.X;

        if (layout == SessionTimelineLayoutMode.RelativeSectionSizes)
        {
            double totalSeconds = Math.Max(1, vm.TotalDuration.TotalSeconds);
            return barRect.X + barRect.Width * Math.Clamp(offsetSeconds / totalSeconds, 0, 1);
        }

        // The first block whose span reaches the offset holds it, so a break between two sections
        // sits at the end of the earlier one. For example, 90 s into blocks of 60 s and 120 s is a
        // quarter of the way along the second block.
        TimelineSectionBlock block = sectionBlocks.FirstOrDefault(candidate => offsetSeconds <= candidate.StartSeconds + candidate.DurationSeconds)
            ?? sectionBlocks[^1];
        double fraction = Math.Clamp((offsetSeconds - block.StartSeconds) / block.DurationSeconds, 0, 1);
        return block.Block.Left + block.Block.Width * fraction;
    }

    /// <summary>
    /// The tooltip of a break marker: its name and length, when it is planned for if it has a set
    /// time, and whether it is under way, done or still to come. OnMouseMove adds the click hint.
    /// </summary>
    private static string BreakToolTip(MainViewModel vm, BreakCalloutInfo breakItem)
    {
        string text = breakItem.DurationMinutes > 0
            ? $"{breakItem.Name} ({breakItem.DurationMinutes} min)"
            : breakItem.Name;
        if (breakItem.BreakIndex >= 0 && breakItem.BreakIndex < vm.Breaks.Count && vm.Breaks[breakItem.BreakIndex].SpecificTime is TimeOnly plannedAt)
            text += $"\nPlanned for {plannedAt:HH:mm}";
        return text + (breakItem.IsCurrent ? "\nIn progress" : breakItem.IsComplete ? "\nCompleted" : "\nUpcoming");
    }

    /// <summary>
    /// Joins a marker to its point on the bar top. A marker shifted sideways by more than half a
    /// pixel gets a slanted segment up to the elbow height, then a vertical segment up to the
    /// marker's lower edge. An unshifted one gets a single vertical line.
    /// </summary>
    private static void DrawOverviewIndicatorConnector(
        DrawingContext dc,
        double timelineX,
        double barTop,
        OverviewIndicatorPlacement placement,
        double markerRadius,
        Pen pen)
    {
        bool useStem = Math.Abs(placement.Center.X - timelineX) > 0.5;
        var markerBottom = new Point(timelineX, barTop);
        var markerTop = new Point(placement.Center.X, placement.Center.Y + markerRadius);
        if (useStem)
        {
            var stemTop = new Point(placement.Center.X, placement.StemElbowY);
            dc.DrawLine(pen, markerBottom, stemTop);
            dc.DrawLine(pen, stemTop, markerTop);
        }
        else
        {
            dc.DrawLine(pen, markerBottom, markerTop);
        }
    }

    /// <summary>
    /// Spaces all enabled markers along one row above the time text so they don't overlap. Each is
    /// keyed "kind:index" for the draw methods to look up, and duplicate keys keep the last one in
    /// sorted order.
    /// </summary>
    private static IReadOnlyDictionary<string, OverviewIndicatorPlacement> LayoutOverviewIndicators(
        MainViewModel vm,
        Rect barRect,
        IReadOnlyList<TimelineSectionBlock> sectionBlocks,
        double timeTextTop,
        SessionTimelineLayoutMode layout,
        bool includeSpeakers,
        bool includeCallouts,
        bool includeBreaks)
    {
        // Each candidate keeps its point on the timeline, its radius and a PreferredX that the
        // passes below adjust. PreferredX starts at the timeline point.
        var candidates = new List<(string Id, double TimelineX, double Radius, double PreferredX)>();
        if (includeCallouts)
        {
            foreach (SlideCalloutInfo callout in vm.SlideCallouts)
            {
                if (callout.SectionIndex < 0 || callout.SectionIndex >= vm.Sections.Count)
                    continue;
                TimelineSectionBlock section = sectionBlocks[callout.SectionIndex];
                int sectionSlideCount = Math.Max(1, vm.Sections[callout.SectionIndex].Slides);
                double sectionSlideFraction = Math.Clamp((callout.SlideIndexInSection - 1d) / sectionSlideCount, 0, 1);
                double x = section.Block.Left + section.Block.Width * sectionSlideFraction;
                double radius = Math.Max(7, barRect.Height * 0.18);
                candidates.Add(($"callout:{callout.GlobalSlideIndex}", x, radius, x));
            }
        }

        if (includeSpeakers)
        {
            foreach (SpeakerChangeInfo speakerChange in vm.SpeakerChanges)
            {
                if (speakerChange.SectionIndex < 0 || speakerChange.SectionIndex >= vm.Sections.Count)
                    continue;
                TimelineSectionBlock section = sectionBlocks[speakerChange.SectionIndex];
                int sectionSlideCount = Math.Max(1, vm.Sections[speakerChange.SectionIndex].Slides);
                double sectionSlideFraction = Math.Clamp((speakerChange.SlideIndexInSection - 1d) / sectionSlideCount, 0, 1);
                double x = section.Block.Left + section.Block.Width * sectionSlideFraction;
                double radius = Math.Max(8, barRect.Height * 0.2);
                candidates.Add(($"speaker:{speakerChange.GlobalSlideIndex}", x, radius, x));
            }
        }

        if (includeBreaks && vm.BreakCallouts.Count > 0)
        {
            double diameter = Math.Max(24, barRect.Height * 0.72);
            double radius = diameter / 2;
            foreach (BreakCalloutInfo breakItem in vm.BreakCallouts)
            {
                double x = OverviewXFromTimelineOffset(vm, barRect, sectionBlocks, layout, breakItem.TimelineOffsetSeconds);
                candidates.Add(($"break:{breakItem.BreakIndex}", x, radius, x));
            }
        }

        // Sorting by timeline position, with radius as the tie-breaker, gives both spacing passes
        // a fixed left-to-right order.
        candidates.Sort(static (left, right) =>
        {
            int timeline = left.TimelineX.CompareTo(right.TimelineX);
            return timeline == 0 ? left.Radius.CompareTo(right.Radius) : timeline;
        });

        double xPadding = Math.Max(8, barRect.Height * 0.14);
        double minX = barRect.Left + 4;
        double maxX = barRect.Right - 4;
        // Forward pass: each marker is clamped into the bar, then pushed right until it clears its
        // left neighbour by both radii plus padding. For example, with a 40 px bar the padding is
        // 8, and two speakers of radius 8 both at x 100 end at 100 and 124.
        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            candidate.PreferredX = Math.Clamp(candidate.TimelineX, minX + candidate.Radius, maxX - candidate.Radius);
            if (i > 0)
            {
                var previous = candidates[i - 1];
                candidate.PreferredX = Math.Max(
                    candidate.PreferredX,
                    previous.PreferredX + previous.Radius + candidate.Radius + xPadding);
            }
            candidates[i] = candidate;
        }

        // Backward pass: markers pushed past the right edge are pulled back, and each left
        // neighbour is pulled left so the spacing still holds. The earlier example is unchanged
        // unless 124 exceeds maxX - 8.
        for (int i = candidates.Count - 1; i >= 0; i--)
        {
            var candidate = candidates[i];
            candidate.PreferredX = Math.Min(candidate.PreferredX, maxX - candidate.Radius);
            if (i < candidates.Count - 1)
            {
                var next = candidates[i + 1];
                candidate.PreferredX = Math.Min(
                    candidate.PreferredX,
                    next.PreferredX - next.Radius - candidate.Radius - xPadding);
            }
            candidates[i] = candidate;
        }

        var result = new Dictionary<string, OverviewIndicatorPlacement>(StringComparer.Ordinal);
        const double baseRowAboveText = 8;
        const double largeCircleRowAboveText = 10;
        const double clearanceBelowBar = 4;
        double indicatorTiltHeight = 16;

        foreach ((string id, double timelineX, double radius, double centerX) in candidates)
        {
            // Every marker shares a row above the time text. Circles with a radius of 12 or more
            // get 2 px more clearance, and the centre stays at least radius + 4 from the top.
            double textClearance = radius >= 12 ? largeCircleRowAboveText : baseRowAboveText;
            // For example, with the time text top at 20 and a radius of 8, the centre is max(12,
            // 20 - 8 - 8) = 12.
            double currentCenterY = Math.Max(radius + 4, timeTextTop - radius - textClearance);
            // For a shifted marker the elbow sits 16 px below its lower edge, but no lower than 4
            // px above the bar. For an unshifted one it equals the lower edge, matching the
            // single-line connector.
            double stemElbowY = Math.Abs(centerX - timelineX) > 0.5
                ? Math.Min(currentCenterY + radius + indicatorTiltHeight, barRect.Top - clearanceBelowBar)
                : currentCenterY + radius;
            result[id] = new OverviewIndicatorPlacement(
                new Point(centerX, currentCenterY),
                stemElbowY);
        }

        return result;
    }
}
