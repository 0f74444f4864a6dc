/*
 * Draws the overlay panels around the ring timer. These are a top-left speaker panel showing
 * either the hovered section's speakers or the current and next presenters, note labels with
 * dashed leaders for slides of the current section, break markers outside the ring, and the
 * time-left bar for the current slide. Everything is read from MainViewModel on each render. The
 * only state these methods write is the speaker panel snapshot cache and the callout rectangle and
 * tooltip lists, which stay index-aligned with the sorted callout entries. DrawNextSpeakerCallout
 * hands off to DrawSectionSpeakersCallout while a section is hovered. Otherwise it animates
 * between two SpeakerPanelSnapshot values built by CreateSpeakerPanelSnapshot.
 */
using System.Windows;
using System.Windows.Media;
using Timerinator.Models;
using Timerinator.ViewModels;

namespace Timerinator.Controls;

public partial class TimerDisplay : FrameworkElement
{
    /// <summary>
    /// Draws a compact top-left panel listing one section's speakers, each with an avatar and name,
    /// plus a coloured status line under the name while sharing is on. It draws nothing when the
    /// section has no speakers.
    /// </summary>
    private void DrawSectionSpeakersCallout(DrawingContext dc, MainViewModel vm, int sectionIndex, double R)
    {
        var speakers = vm.GetSpeakersForSection(sectionIndex);
        if (speakers.Count == 0) return;

        // Every size is a multiple of the scale from GetSpeakerPanelScale(R), so the panel grows
        // with the ring. For example, at scale 1.5 the padding is 15 and the avatars are 45
        // across.
        var scale = GetSpeakerPanelScale(R);
        var pad = 10 * scale;
        var avatarSize = 30 * scale;
        var smallFs = 9 * scale;
        var nameFs = 13 * scale;
        var panelX = 10 * scale;
        var panelY = 10 * scale;
        var cornerR = GetSpeakerPanelCornerRadius(scale);
        var rowGap = 8 * scale;
        var avatarGap = 8 * scale;
        var nameLineGap = 2 * scale;
        var isSharing = vm.IsSharing;

        var headerColor = Color.FromArgb(150, 200, 200, 200);
        var nameColor = Colors.White;
        var connectedColor = Color.FromRgb(102, 187, 106);
        var disconnectedColor = Color.FromArgb(220, 210, 210, 210);

        var header = MakeFormattedText("SECTION SPEAKERS", smallFs, headerColor, false);

        var maxTextW = header.Width;
        // Rows are built once so their measured text widths can size the panel before anything is
        // drawn, and the same FormattedText objects are then reused for drawing.
        var rows = speakers.Select(speaker =>
        {
            var joined = vm.IsSpeakerConnected(speaker);
            // The local user who can navigate slides as a speaker shows "In control" even when not
            // reported as connected. Both that state and "Connected" count as active and get the
            // green colour.
            var amControlling = vm.CanNavigateSlidesAsSpeaker && vm.IsMe(speaker);
            var shareActive = joined || amControlling;
            var shareText = amControlling ? "In control" : joined ? "Connected" : "Not connected";
            var shareColor = shareActive ? connectedColor : disconnectedColor;
            var tag = vm.IsMe(speaker) ? speaker.Name + " (You)" : speaker.Name;
            return (Speaker: speaker,
                    Tag: MakeFormattedText(tag, nameFs, nameColor, true),
                    Share: MakeFormattedText(shareText, 10 * scale, shareColor, false),
                    ShareActive: shareActive);
        }).ToList();

        foreach (var r in rows)
        {
            // While sharing, the text column must fit either the name or the status text plus
            // 12*scale for the dot and its gap. At scale 1 the dot diameter 7 plus the 5 gap is
            // exactly 12.
            var w = isSharing ? Math.Max(r.Tag.Width, r.Share.Width + 12 * scale) : r.Tag.Width;
            maxTextW = Math.Max(maxTextW, avatarSize + avatarGap + w);
        }

        // A sharing row holds the name line, the gap, a 10*scale status line and 6*scale slack. At
        // scale 1 that is 13+2+10+6 = 31, which beats the 30 avatar, so rows are 31 high.
        var rowHeight = isSharing ? Math.Max(avatarSize, nameFs + nameLineGap + 10 * scale + 6 * scale) : avatarSize;
        var panelW = maxTextW + pad * 2;
        // The height is top pad, header, a 7*scale gap, all rows, gaps only between rows, and
        // bottom pad. For example, three non-sharing rows at scale 1 add 90 for rows and 16 for
        // gaps; with a single speaker Math.Max keeps the gap count at zero.
        var panelH = pad + header.Height + 7 * scale + speakers.Count * rowHeight + Math.Max(0, speakers.Count - 1) * rowGap + pad;
        var panelBackground = SolidBrush(Color.FromArgb(210, 28, 28, 32));
        var panelBorderPen = new Pen(SolidBrush(Color.FromArgb(70, 255, 255, 255)), 1);
        // Pens and geometries are frozen before drawing, which makes them immutable and lets WPF
        // render them without change tracking.
        panelBorderPen.Freeze();
        var panelGeometry = new RectangleGeometry(new Rect(panelX, panelY, panelW, panelH), cornerR, cornerR);
        panelGeometry.Freeze();
        dc.DrawGeometry(panelBackground, panelBorderPen, panelGeometry);
        var panelTop = panelY + pad;
        var rowY = panelTop;

        dc.DrawText(header, new Point(panelX + pad, rowY));
        rowY += header.Height + 7 * scale;
        foreach (var row in rows)
        {
            var speaker = row.Speaker;
            var tag = row.Tag;
            var share = row.Share;
            var active = row.ShareActive;

            var iconCx = panelX + pad + avatarSize / 2;
            var iconCy = rowY + rowHeight / 2;
            // The avatar is centred vertically in its row, and its stroke width never drops below
            // 1.5.
            DrawSpeakerAvatar(dc, new Point(iconCx, iconCy), avatarSize / 2, speaker, Math.Max(1.5, 2 * scale), 255);

            var textX = panelX + pad + avatarSize + avatarGap;
            if (isSharing)
            {
                var lineH = tag.Height + nameLineGap + share.Height;
                // The name and status lines are centred as one block inside rowHeight.
                var lineTop = rowY + (rowHeight - lineH) / 2;

                dc.DrawText(tag, new Point(textX, lineTop));

                var shareY = lineTop + tag.Height + nameLineGap;
                var lineR = Math.Max(3, 3.5 * scale);
                var lineCy = shareY + share.Height / 2;
                var lineBrush = SolidBrush(active ? connectedColor : disconnectedColor);
                // The status dot sits left of the status text, with its centre on the text's
                // vertical middle and its left edge at textX.
                dc.DrawEllipse(lineBrush, null, new Point(textX + lineR, lineCy), lineR, lineR);
                dc.DrawText(share, new Point(textX + lineR * 2 + 5 * scale, shareY));
            }
            else
            {
                dc.DrawText(tag, new Point(textX, iconCy - tag.Height / 2));
            }

            // Each row advances by its height plus rowGap. The gap after the last row is never
            // used because the panel height counted only Count-1 gaps.
            rowY += rowHeight + rowGap;
        }
    }

    /// <summary>
    /// Draws a NASA-style timer-limit bar below the centre of the dial.
    /// The bar shows the remaining time for the current slide at a proportional
    /// length, transitions to solid red and blinks when the current slide has
    /// used more time than its allowed maximum.
    /// </summary>
    private static void DrawSlideMaximumBar(DrawingContext dc, Rect rect, MainViewModel vm,
        Color primaryTextColor, Color secondaryTextColor, bool blinkOn)
    {
        // The maximum is floored at 1 second so the ratio never divides by zero, and elapsed is
        // floored at 0. For example, with a maximum of 60 and 45 elapsed, remaining is 15 and the
        // ratio 0.25. With 75 elapsed, remaining is 0 and the label shows minus FormatTime(15s).
        var maximum = Math.Max(1, vm.CurrentSlideMaximum.TotalSeconds);
        var elapsed = Math.Max(0, vm.CurrentSlideElapsed.TotalSeconds);
        var remaining = Math.Max(0, maximum - elapsed);
        var ratio = Math.Clamp(remaining / maximum, 0, 1);
        var overMaximum = elapsed > maximum;
        // The warning colour is only considered before overtime, and IsPreOvertimeWarning decides
        // it from remaining and maximum.
        var preOvertimeWarning = !overMaximum && IsPreOvertimeWarning(TimeSpan.FromSeconds(remaining), TimeSpan.FromSeconds(maximum));

        var labelText = overMaximum
            ? "Time left -" + FormatTime(TimeSpan.FromSeconds(elapsed - maximum))
            : "Time left " + FormatTime(TimeSpan.FromSeconds(remaining));

        // Once over the maximum, the colour is red only on blinkOn frames and the primary text
        // colour on the others. The fill width is zero by then, so the blinking shows in the label
        // panel.
        var barColor = overMaximum && blinkOn ? Colors.Red : preOvertimeWarning ? PreOvertimeWarningColor : primaryTextColor;
        var outline = preOvertimeWarning ? PreOvertimeWarningColor : primaryTextColor;

        // The track border takes the outline's RGB at alpha 150, so it also turns to the warning
        // colour.
        var trackBorder = Color.FromArgb(150, outline.R, outline.G, outline.B);
        var trackBack = Color.FromArgb(80, 0, 0, 0);
        dc.DrawRoundedRectangle(SolidBrush(trackBack), new Pen(SolidBrush(trackBorder), 1), rect, 3, 3);

        var barWidth = rect.Width * ratio;
        var innerRect = new Rect(rect.X, rect.Y, barWidth, rect.Height);
        // When nothing remains, the fill rectangle has zero width and is skipped.
        if (innerRect.Width > 0)
        {
            var barFill = SolidBrush(Color.FromArgb(180, barColor.R, barColor.G, barColor.B));
            dc.DrawRoundedRectangle(barFill, null, innerRect, 3, 3);
        }

        // The label panel uses the same red, warning or near-black choice as the bar. ContrastText
        // derives the text brush from that panel colour.
        var labelPanelColor = overMaximum && blinkOn
            ? Colors.Red
            : preOvertimeWarning
                ? PreOvertimeWarningColor
                : Color.FromArgb(230, 20, 20, 24);
        var labelTextColor = ContrastText(labelPanelColor);
        // The label font is 48% of the bar height with a minimum of 10, and its padding scales the
        // same way with its own minimums.
        var labelFont = MakeFormattedText(labelText, Math.Max(10, rect.Height * 0.48), labelTextColor, true);
        var labelPadX = Math.Max(6, rect.Height * 0.22);
        var labelPadY = Math.Max(2, rect.Height * 0.08);
        // The label panel is centred in the bar. A label wider than the bar overflows equally on
        // both sides.
        var labelPanel = new Rect(
            rect.X + (rect.Width - labelFont.Width - labelPadX * 2) / 2,
            rect.Y + (rect.Height - labelFont.Height - labelPadY * 2) / 2,
            labelFont.Width + labelPadX * 2,
            labelFont.Height + labelPadY * 2);
        dc.DrawRoundedRectangle(SolidBrush(labelPanelColor), null, labelPanel, 3, 3);
        dc.DrawText(labelFont, new Point(labelPanel.X + labelPadX, labelPanel.Y + labelPadY));
    }

    /// <summary>
    /// Draws the top-left presenter panel. While the pointer is over a valid section index it shows
    /// that section's speakers instead. Otherwise it shows current and next presenter cards from
    /// the cached snapshot, animating between the previous and current snapshots while a switch is
    /// in progress.
    /// </summary>
    private void DrawNextSpeakerCallout(DrawingContext dc, MainViewModel vm, double R)
    {
        if (_hoveredSectionIndex is int hsi && hsi >= 0 && hsi < vm.Sections.Count)
        {
            DrawSectionSpeakersCallout(dc, vm, hsi, R);
            return;
        }

        if (vm.Speakers.Count == 0)
            return;

        // The cached snapshot wins. Only when none exists is one built from the view model and
        // stored, so later renders reuse it rather than rebuilding it each frame.
        var target = _lastSpeakerPanelSnapshot ?? CreateSpeakerPanelSnapshot(vm);
        _lastSpeakerPanelSnapshot ??= target;
        if (target.Current is null)
            return;

        var scale = GetSpeakerPanelScale(R);
        var panelPad = 12 * scale;
        var avatarSize = 44 * scale;
        var headerFs = 12 * scale;
        var nameFs = 19 * scale;
        var subFs = 13 * scale;
        var panelX = 18 * scale;
        // The panel top is the larger of 28*scale and 12% of R, keeping it clear of the edge as
        // the ring grows.
        var panelY = Math.Max(28 * scale, R * 0.12);
        var cornerR = GetSpeakerPanelCornerRadius(scale);
        var rowGap = 24 * scale;
        var detailedCardH = 130 * scale;
        var compactCardH = 92 * scale;
        var headerColor = Color.FromArgb(230, 235, 235, 240);
        var cardBackground = Color.FromArgb(90, 8, 12, 20);
        var cardBorder = Color.FromArgb(90, 255, 255, 255);
        var nameColor = Colors.White;
        var connectedColor = Color.FromRgb(102, 187, 106);
        var disconnectedColor = Color.FromArgb(220, 210, 210, 210);

        // The card renderer reads every size, colour and the drawing target from one metrics
        // value; the width, motion and row fields are filled in once they are worked out below.
        var metrics = new SpeakerRenderMetrics
        {
            dc = dc,
            vm = vm,
            scale = scale,
            panelPad = panelPad,
            avatarSize = avatarSize,
            headerFs = headerFs,
            nameFs = nameFs,
            subFs = subFs,
            panelX = panelX,
            cornerR = cornerR,
            detailedCardH = detailedCardH,
            compactCardH = compactCardH,
            headerColor = headerColor,
            cardBackground = cardBackground,
            cardBorder = cardBorder,
            nameColor = nameColor,
            connectedColor = connectedColor,
            disconnectedColor = disconnectedColor
        };

        // Returns the widest line either card will show, as the card renderer measures it. An
        // empty snapshot measures 0.
        double MeasureSnapshotContentWidth(SpeakerPanelSnapshot snapshot)
        {
            return MeasureSpeakerPanelRequiredWidth(snapshot, ref metrics);
        }

        double MeasureCardHeight(Speaker speaker, SpeakerSlideRunInfo? slideRun)
        {
            return GetDetailedSpeakerCardHeight(speaker, slideRun, ref metrics);
        }

        var targetContentWidth = MeasureSnapshotContentWidth(target);
        // While a switch animates, the width also covers the outgoing snapshot so the panel does
        // not narrow under cards that are still fading out.
        if (_previousSpeakerPanelSnapshot is not null && _speakerPanelSwitchElapsedMs < SpeakerPanelAnimDurationMs)
            targetContentWidth = Math.Max(targetContentWidth, MeasureSnapshotContentWidth(_previousSpeakerPanelSnapshot));
        // The width is at least 260*scale but is capped at the larger of 180*scale and 34% of the
        // control width. For example, at scale 1 with content 400 and pads 24, the panel asks for
        // 424. On a 1000-wide control the cap of 340 wins.
        var panelW = Math.Min(Math.Max(260 * scale, targetContentWidth + panelPad * 2), Math.Max(180 * scale, ActualWidth * 0.34));
        // Elapsed switch time is turned into 0..1 progress and eased with EaseOutCubic, which
        // drives both card motion and opacity.
        var progress = Math.Clamp(_speakerPanelSwitchElapsedMs / SpeakerPanelAnimDurationMs, 0, 1);
        var eased = EaseOutCubic(progress);

        var currentY = panelY;
        // The next card sits one card height plus rowGap below the current card. rowTravel is that
        // distance, which a card moves when the next presenter becomes current. For example, at
        // scale 1 with a detailed card it is 130+24 = 154.
        var currentCardH = MeasureCardHeight(target.Current, target.CurrentRun);
        var nextY = panelY + currentCardH + rowGap;
        var rowTravel = nextY - currentY;
        metrics.panelW = panelW;
        metrics.eased = eased;
        metrics.currentY = currentY;
        metrics.nextY = nextY;
        metrics.rowTravel = rowTravel;

        // During a switch only the transition is drawn, and the static layout below is skipped.
        if (_previousSpeakerPanelSnapshot is not null && progress < 1)
        {
            DrawTransition(_previousSpeakerPanelSnapshot, target);
            return;
        }

        DrawCurrentCard(target.Current, target.CurrentRun, currentY, 1);

        // The next card appears only when the snapshot has a next presenter who is at least one
        // slide away.
        if (target.Next is not null && target.SlidesUntilNext > 0)
        {
            DrawNextCard(target.Next, target.NextRun, nextY, 1);
        }

        void DrawCurrentCard(Speaker speaker, SpeakerSlideRunInfo? slideRun, double top, double opacity)
        {
            RenderAnimatedSpeakerCard(speaker, slideRun, top, opacity, ref metrics);
        }

        void DrawNextCard(Speaker speaker, SpeakerSlideRunInfo? slideRun, double top, double opacity)
        {
            RenderAnimatedNextSpeakerCard(speaker, slideRun, top, opacity, ref metrics);
        }

        // The old current card slides up by rowTravel and fades out, while the incoming cards
        // rise into their rows and fade in; RenderSpeakerCardTransition works out each card's
        // path from the two snapshots.
        void DrawTransition(SpeakerPanelSnapshot previous, SpeakerPanelSnapshot current)
        {
            RenderSpeakerCardTransition(previous, current, ref metrics);
        }
    }

    /// <summary>
    /// The next presenter is kept only when there is a current presenter, the next one has a
    /// different Id, and at least one slide separates them. Otherwise the next speaker, count and
    /// run note are null or 0.
    /// </summary>
    private static SpeakerPanelSnapshot CreateSpeakerPanelSnapshot(MainViewModel vm)
    {
        var current = vm.CurrentSpeaker;
        var next = vm.NextSpeaker;
        var includeNext = current is not null && next is not null && next.Id != current.Id && vm.SlidesUntilNextSpeaker > 0;
        return new SpeakerPanelSnapshot(
            current,
            includeNext ? next : null,
            includeNext ? vm.SlidesUntilNextSpeaker : 0,
            vm.CurrentSpeakerSlideRun,
            includeNext ? vm.NextSpeakerSlideRun : null);
    }

    /// <summary>
    /// Compares the current and next speaker Ids of two snapshots, ignoring case. A null snapshot
    /// or speaker yields a null Id, so two snapshots with no speakers compare equal.
    /// </summary>
    private static bool SpeakerPanelSpeakerIdsEqual(SpeakerPanelSnapshot left, SpeakerPanelSnapshot right)
    {
        return string.Equals(left?.Current?.Id, right?.Current?.Id, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(left?.Next?.Id, right?.Next?.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Falls back to Initials when the name is blank, and appends " (You)" only when the resulting
    /// text is not blank.
    /// </summary>
    private static string DisplaySpeakerName(MainViewModel vm, Speaker speaker)
    {
        var name = string.IsNullOrWhiteSpace(speaker.Name) ? speaker.Initials : speaker.Name;
        return vm.IsMe(speaker) && !string.IsNullOrWhiteSpace(name) ? name + " (You)" : name;
    }

    private void DrawSlideCallouts(DrawingContext dc, double cx, double cy, double outerOuter, MainViewModel vm, double R)
    {
        // Callouts only show during an active PowerPoint slide-show.
        if (!vm.IsPptSlideShowActive)
            return;

        var callouts = vm.SlideCallouts;
        if (callouts.Count == 0 || vm.Sections.Count == 0)
            return;

        // A zero or negative total duration means there is no timeline to place callouts on.
        var totalSeconds = vm.TotalDuration.TotalSeconds;
        if (totalSeconds <= 0)
            return;

        var currentSectionIndex = vm.CurrentSectionIndex;
        // Callout sizes scale with R relative to TimerRadiusDesignSize, so at the design radius
        // the font is 14.
        var scale = R / TimerRadiusDesignSize;
        var margin = 36 * scale;
        var bendGap = 28 * scale;
        var textPad = 7 * scale;
        var corner = 5 * scale;
        var lineMargin = 4 * scale;
        var maxTextWidth = 160 * scale;
        var fontSize = 14 * scale;
        var lineThickness = Math.Max(1, 1.5 * scale);
        // The canvas size is taken as twice the centre coordinates and is used to clamp labels
        // inside it.
        var canvasW = cx * 2;
        var canvasH = cy * 2;

        var entries = new List<(double Angle, double Ax, double Ay,
                                string Text, int GlobalSlide, int SlideInSec,
                                bool IsCurrentSection)>();

        foreach (var c in callouts)
        {
            var si = c.SectionIndex;
            if (si < 0 || si >= vm.Sections.Count) continue;
            var isCurrentSection = si == currentSectionIndex;
            // Only the current section shows callouts.
            if (!isCurrentSection) continue;
            var secSlides = vm.Sections[si].Slides;
            if (secSlides <= 0) continue;

            // The slide's position within its section is spread over the full 360 degrees, with
            // slide 1 at angle 0. For example, slide 3 of 4 gives (3-1)/4 = 0.5, which is 180
            // degrees. A single-slide section always maps to 0.
            var frac = secSlides > 1
                ? (c.SlideIndexInSection - 1) / (double)secSlides
                : 0;
            frac = Math.Clamp(frac, 0, 1);
            var angle = frac * 360.0;
            var pt = Polar(cx, cy, outerOuter, angle);
            entries.Add((angle, pt.X, pt.Y, c.Text, c.GlobalSlideIndex, c.SlideIndexInSection, isCurrentSection));
        }

        // The lists are cleared even when nothing is drawn, so labels from an earlier frame leave
        // no rectangles or tooltips behind.
        if (entries.Count == 0)
        {
            _calloutRects.Clear();
            _calloutToolTips.Clear();
            return;
        }

        // Entries are sorted by angle, and the rectangle list, tooltip list and
        // _hoveredCalloutIndex all refer to this sorted order.
        entries.Sort((x, y) => x.Angle.CompareTo(y.Angle));

        _calloutRects.Clear();
        _calloutToolTips.Clear();
        var rects = new Rect[entries.Count];

        for (var i = 0; i < entries.Count; i++)
        {
            var (angle, ax, ay, text, globalSlide, slideInSec, isCurrentSection) = entries[i];
            var dx = ax - cx;
            var dy = ay - cy;
            var dist = Math.Sqrt(dx * dx + dy * dy);
            // A point at the centre has no outward direction. An empty rectangle and tooltip are
            // stored so list indices stay aligned with entries.
            if (dist < 0.001)
            {
                _calloutRects.Add(Rect.Empty);
                _calloutToolTips.Add(string.Empty);
                rects[i] = Rect.Empty;
                continue;
            }

            var ux = dx / dist;
            var uy = dy / dist;
            var ft = MakeFormattedText(text, fontSize, Colors.White, false);
            ft.MaxTextWidth = maxTextWidth;
            var w = Math.Min(ft.Width, maxTextWidth) + textPad * 2;
            var h = ft.Height + lineMargin * 2;

            var bx = ax + ux * margin;
            // The label centre is pushed outward by margin, then clamped vertically inside the
            // canvas. Math.Max keeps the upper bound at or above the lower one, since Math.Clamp
            // throws when min exceeds max on a very short canvas.
            var by = Math.Clamp(ay + uy * margin, lineMargin + h / 2, Math.Max(lineMargin + h / 2, canvasH - lineMargin - h / 2));

            // Labels sit outside the ring: to the right on the right half, to the left on the left half.
            var labelLeft = ux >= 0
                ? Math.Clamp(bx + bendGap, lineMargin, Math.Max(lineMargin, canvasW - w - lineMargin))
                : Math.Clamp(bx - bendGap - w, lineMargin, Math.Max(lineMargin, canvasW - w - lineMargin));

            // Converts the clamped vertical centre into the label's top edge.
            var labelTop = by - h / 2;

            _calloutRects.Add(new Rect(labelLeft, labelTop, w, h));
            _calloutToolTips.Add($"Callout\nSlide {globalSlide} ({slideInSec} in section)\n{text}");
            rects[i] = _calloutRects[i];
        }

        // The hovered callout is drawn in a second pass so it sits on top.
        var hoverIndex = _hoveredCalloutIndex >= 0 && _hoveredCalloutIndex < entries.Count ? _hoveredCalloutIndex : -1;
        // A second pass runs only when a valid hover index exists. Pass 0 draws every label except
        // the hovered one, and pass 1 draws just that one.
        var passCount = hoverIndex >= 0 ? 2 : 1;

        for (var pass = 0; pass < passCount; pass++)
        {
            for (var i = 0; i < entries.Count; i++)
            {
                var isHover = i == hoverIndex;
                if (pass == 0 && isHover) continue;
                if (pass == 1 && !isHover) continue;
                // Skips the placeholder entries recorded for points at the centre.
                if (rects[i].IsEmpty) continue;

                var (angle, ax, ay, text, _, _, _) = entries[i];

                // Hover: ~25% larger than normal, still semi-opaque over the arrow.
                var lineAlpha = isHover ? (byte)255 : (byte)210;
                var txtAlpha = isHover ? (byte)255 : (byte)230;
                var alpha = isHover ? (byte)245 : (byte)200;
                var borderAlpha = isHover ? (byte)255 : (byte)140;
                var scaleBoost = isHover ? 1.25 : 1.0;
                var fs = fontSize * scaleBoost;
                var padX = textPad * scaleBoost;
                var padY = lineMargin * scaleBoost;

                var textColor = Color.FromArgb(txtAlpha, 220, 220, 220);
                var ft = MakeFormattedText(text, fs, textColor, false);
                ft.MaxTextWidth = maxTextWidth;
                var w = Math.Min(ft.Width, maxTextWidth) + padX * 2;
                var h = ft.Height + padY * 2;

                var rawDx = ax - cx;
                var rawDy = ay - cy;
                var rawDist = Math.Sqrt(rawDx * rawDx + rawDy * rawDy);
                if (rawDist < 0.001) continue;
                var rawUx = rawDx / rawDist;

                // Re-derive label position at hover scale, clamped in-canvas, reading outside the ring.
                var baseX = ax + rawUx * margin;
                var labelLeft = rawUx >= 0
                    ? Math.Clamp(baseX + bendGap, lineMargin, Math.Max(lineMargin, canvasW - w - lineMargin))
                    : Math.Clamp(baseX - bendGap - w, lineMargin, Math.Max(lineMargin, canvasW - w - lineMargin));
                // The hovered label keeps the first pass's vertical centre but uses its enlarged
                // height. For example, a centre of 100 with a new height of 30 gives a top of 85,
                // clamped inside the canvas.
                var labelTop = Math.Clamp(rects[i].Y + rects[i].Height / 2 - h / 2, lineMargin, Math.Max(lineMargin, canvasH - h - lineMargin));
                var ay1 = labelTop + h / 2;
                // The leader ends at the label's near edge: the left edge for labels on the right
                // half and the right edge for those on the left.
                var bx2 = rawUx >= 0 ? labelLeft : labelLeft + w;

                var dashPen = new Pen(SolidBrush(Color.FromArgb(lineAlpha, 255, 255, 255)), lineThickness);
                dashPen.DashStyle = new DashStyle(new double[] { 4, 3 }, 0);
                dashPen.Freeze();
                // The leader has two dashed segments. One runs diagonally from the ring point out
                // to baseX at the label's centre height, and the other runs horizontally to the
                // label edge.
                dc.DrawLine(dashPen, new Point(ax, ay), new Point(baseX, ay1));
                dc.DrawLine(dashPen, new Point(baseX, ay1), new Point(bx2, ay1));

                var bg = SolidBrush(Color.FromArgb(alpha, 28, 28, 36));
                var border = new Pen(SolidBrush(Color.FromArgb(borderAlpha, 255, 255, 255)), 1);
                border.Freeze();
                var rg = new RectangleGeometry(new Rect(labelLeft, labelTop, w, h), corner, corner);
                rg.Freeze();
                dc.DrawGeometry(bg, border, rg);
                dc.DrawText(ft, new Point(labelLeft + padX, labelTop + padY));
            }
        }
    }

    /// <summary>
    /// Marks each planned break with a leader line from the ring edge to a round icon outside it,
    /// labelled with the name and minutes. It draws nothing when there are no breaks or no positive
    /// total duration.
    /// </summary>
    private static void DrawBreakCallouts(DrawingContext dc, double cx, double cy, double outerOuter, MainViewModel vm)
    {
        var breaks = vm.BreakCallouts;
        if (breaks.Count == 0 || vm.TotalDuration.TotalSeconds <= 0)
        {
            return;
        }

        // The icon radius is 5.8% of the outer radius with a minimum of 11. Icons sit at least 26
        // beyond the ring, or 2.2 radii if that is larger.
        var iconRadius = Math.Max(11, outerOuter * 0.058);
        var iconDistance = outerOuter + Math.Max(26, iconRadius * 2.2);
        var leaderPen = new Pen(SolidBrush(Color.FromArgb(190, 255, 193, 7)), 1.5);
        leaderPen.Freeze();
        var completedBrush = SolidBrush(Color.FromArgb(210, 96, 96, 96));
        var upcomingBrush = SolidBrush(Color.FromArgb(235, 255, 193, 7));
        var currentBrush = SolidBrush(Color.FromArgb(255, 255, 235, 59));
        var outlinePen = new Pen(SolidBrush(Color.FromArgb(230, 28, 28, 28)), 1);
        outlinePen.Freeze();

        foreach (var breakCallout in breaks)
        {
            // A break's offset divided by the total duration gives its angle. For example, 1800 s
            // into 3600 s is 180 degrees, and offsets outside the timeline clamp to 0 or 360.
            var angle = Math.Clamp(breakCallout.TimelineOffsetSeconds / vm.TotalDuration.TotalSeconds, 0, 1) * 360;
            var edge = Polar(cx, cy, outerOuter, angle);
            var icon = Polar(cx, cy, iconDistance, angle);
            dc.DrawLine(leaderPen, edge, icon);

            // Current takes precedence over complete, and any other break is drawn as upcoming.
            var fill = breakCallout.IsCurrent ? currentBrush : breakCallout.IsComplete ? completedBrush : upcomingBrush;
            dc.DrawEllipse(fill, outlinePen, icon, iconRadius, iconRadius);
            DrawBreakIcon(dc, new Rect(icon.X - iconRadius * 0.66, icon.Y - iconRadius * 0.66, iconRadius * 1.32, iconRadius * 1.32), Brushes.Black);

            // The minutes suffix is added only for positive durations.
            var label = breakCallout.DurationMinutes > 0
                ? $"{breakCallout.Name} ({breakCallout.DurationMinutes}m)"
                : breakCallout.Name;
            var labelText = MakeFormattedText(label, Math.Max(9, iconRadius * 0.8), Color.FromArgb(230, 255, 255, 255), false);
            labelText.MaxTextWidth = Math.Max(80, outerOuter * 0.45);
            var labelTop = icon.Y + iconRadius + 2;
            // The label wraps at its maximum width and is centred 2 units below the icon, using
            // the width of its widest line.
            dc.DrawText(labelText, new Point(icon.X - labelText.Width / 2, labelTop));
        }
    }
}
