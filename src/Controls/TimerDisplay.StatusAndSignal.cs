/*
 * Draws the timer control's status pill, the live audience-signal panel, the center action buttons
 * and floating hint labels straight into a WPF DrawingContext. Sizes come from the control's
 * width, height and timer radius, mostly scaled against TimerRadiusDesignSize so each part grows
 * with the dial. The view model supplies the status kind and text, the speaker list and the
 * permission flags that decide whether a part is drawn at all. Two methods also record hit areas
 * while drawing: the signal overlay writes _signalOverlayRect and the center buttons rebuild
 * _centerActionButtons, so both fields describe only the latest draw pass.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Sync = Timerinator.Services.Sync;

namespace Timerinator.Controls;

public partial class TimerDisplay : FrameworkElement
{
    /// <summary>
    /// Returns the horizontal room to reserve for the speaker callout, or 0 when none is needed: no
    /// pace inset, no view model, speaker tools not allowed, an empty speaker list or no current
    /// speaker.
    /// </summary>
    static double GetSpeakerCalloutLayoutInset(double width, double paceInset, ViewModels.MainViewModel vm)
    {
        if (paceInset <= 0
            || vm == null
            || !CanShowSpeakerTools(vm)
            || vm.Speakers.Count == 0
            || vm.CurrentSpeaker == null)
        {
            return 0;
        }

        // Room is reserved only when at least 620 units remain beside the pace inset; width 800
        // with paceInset 200 leaves 600, so the result is 0.
        if (width - paceInset < 620)
        {
            return 0;
        }

        // 19% of the width, held between 220 and 288: width 1200 gives 228, while width 2000 gives
        // 380 and is clamped to 288.
        return Math.Clamp(width * 0.19, 220, 288);
    }

    static double GetCompactTimerMinimumRadius(double width, double height)
    {
        // Takes 48% of the smaller side but never under 20, then caps it at
        // MinimumCompactTimerRadius; a 300 by 200 control gives 96 before the cap.
        return Math.Min(MinimumCompactTimerRadius, Math.Max(20, Math.Min(width, height) * 0.48));
    }

    static double GetSpeakerPanelScale(double radius)
    {
        // Scales with the radius relative to the design radius, never dropping below
        // MinimumSpeakerPanelScale.
        return Math.Max(MinimumSpeakerPanelScale, radius / TimerRadiusDesignSize);
    }

    static bool CanShowSpeakerTools(ViewModels.MainViewModel vm)
    {
        // Speaker tools appear in any editable session, and in read-only sessions only for trusted
        // speakers.
        return !vm.IsReadOnly || vm.IsTrustedSpeaker;
    }

    static void DrawStatusIndicator(DrawingContext dc, double width, double height, ViewModels.MainViewModel vm,
        bool isWindowMouseOver)
    {
        // In transparent mode a running timer hides the pill until the pointer is over the window.
        if (vm.TransparentWindow && vm.IsRunning && !isWindowMouseOver) return;
        // Clients that are not trusted speakers never get the pill.
        if (vm.IsConnectedAsClient && !vm.IsTrustedSpeaker) return;

        // Scale follows the smaller side relative to 720 with a floor of 0.75: 1280 by 720 gives
        // 1.0, while 640 by 480 gives 0.67 and is raised to 0.75.
        var scale = Math.Max(0.75, Math.Min(width, height) / 720);
        var sidePadding = OverviewBarSidePadding * scale;
        // iconSize doubles as the font size, 2.4% of the width held between 11 and 14; width 500
        // gives 12.
        var iconSize = Math.Clamp(width * 0.024, 11, 14);
        var iconPadding = Math.Clamp(iconSize * 0.32, 3.5, 5);
        var horizontalPadding = 8.0;
        var verticalPadding = 4.0;
        var textGap = 6.0;
        // The pill's maximum width is the control width minus both side paddings, but never less
        // than 120.
        var maxPillWidth = Math.Max(120, width - sidePadding * 2);
        var (background, iconStroke, foreground, shadowColor) = GetStatusIndicatorColors(vm.StatusIndicatorKind);
        // Text room is the pill maximum minus the dot diameter, the gap and both horizontal
        // paddings, at least 40.
        var availableTextWidth = Math.Max(40, maxPillWidth - iconPadding * 2 - textGap - horizontalPadding * 2);
        // FitTextToWidth gets the same size, colour and bold setting used by MakeFormattedText
        // below, so the fitted text is measured with the font it is drawn in.
        var statusText = FitTextToWidth(vm.StatusIndicatorText, iconSize, availableTextWidth, foreground, bold: true);
        var text = MakeFormattedText(statusText, iconSize, foreground, bold: true);
        // The pill hugs the text but is capped at maxPillWidth.
        var pillWidth = Math.Min(maxPillWidth, horizontalPadding * 2 + iconPadding * 2 + textGap + text.Width);
        // Height is the taller of the dot and the text plus vertical padding, never below 24.
        var pillHeight = Math.Max(24, verticalPadding * 2 + Math.Max(iconPadding * 2, text.Height));
        // The pill is right-aligned at the top, but its left edge never moves left of sidePadding.
        var pillRect = new Rect(Math.Max(sidePadding, width - sidePadding - pillWidth), sidePadding, pillWidth,
            pillHeight);
        var pen = new Pen(SolidBrush(iconStroke), 1);
        pen.Freeze();

        // Corner radii of half the height give fully round ends.
        dc.DrawRoundedRectangle(SolidBrush(background), pen, pillRect, pillHeight / 2, pillHeight / 2);

        // The status dot is a circle of radius iconPadding, inset by the horizontal padding and
        // centred vertically.
        var iconCenter = new Point(pillRect.X + horizontalPadding + iconPadding,
            pillRect.Y + pillHeight / 2);
        dc.DrawEllipse(SolidBrush(iconStroke), null, iconCenter, iconPadding, iconPadding);

        // Text starts after the padding, the dot diameter and the gap.
        var textX = pillRect.X + horizontalPadding + iconPadding * 2 + textGap;
        dc.DrawText(text, new Point(textX, pillRect.Y + (pillHeight - text.Height) / 2));
    }

    /// <summary>
    /// Draws a near-opaque white disc, then a symbol picked by StatusIndicatorKind inside a square
    /// 72% of the disc's size.
    /// </summary>
    static void DrawStatusIndicatorIcon(DrawingContext dc, Point center, double size, Color iconColor,
        ViewModels.MainViewModel vm)
    {
        var brush = SolidBrush(iconColor);
        var plate = Color.FromArgb(245, 255, 255, 255);
        dc.DrawEllipse(SolidBrush(plate), null, center, size / 2, size / 2);

        var iconBounds = new Rect(center.X - size * 0.36, center.Y - size * 0.36, size * 0.72,
            size * 0.72);
        switch (vm.StatusIndicatorKind)
        {
            case "Control":
                DrawScaledGeometry(dc, StatusControllerIconGeometry, iconBounds, brush);
                return;
            case "CoPresenter":
                DrawScaledGeometry(dc, StatusGroupIconGeometry, iconBounds, brush);
                return;
            case "Presenting":
                DrawScaledGeometry(dc, StatusPlayIconGeometry, iconBounds, brush);
                return;
            case "Paused" or "Break":
                DrawPauseBars(dc, iconBounds, brush);
                return;
            case "Scheduled":
                DrawHourglassIcon(dc, iconBounds, brush);
                return;
            case "Sharing":
                // Only the exact text "Sharing live" gets the eye with a play badge; any other
                // sharing text gets the plain eye.
                if (string.Equals(vm.StatusIndicatorText, "Sharing live", StringComparison.Ordinal))
                {
                    DrawSharingLiveIcon(dc, center, size, brush);
                    return;
                }

                DrawScaledGeometry(dc, StatusEyeIconGeometry, iconBounds, brush);
                return;
            case "Idle":
                DrawScaledGeometry(dc, StatusStopIconGeometry, iconBounds, brush);
                return;
            case "Viewing":
                DrawScaledGeometry(dc, StatusHideIconGeometry, iconBounds, brush);
                return;
            default:
                // Unknown kinds fall back to drawing StatusIndicatorGlyph as centred text, at a
                // font size of at least 9.
                var glyph = MakeFormattedText(vm.StatusIndicatorGlyph, Math.Max(9, size * 0.44), iconColor, true);
                dc.DrawText(glyph, new Point(center.X - glyph.Width / 2, center.Y - glyph.Height / 2));
                return;
        }
    }

    static void DrawPauseBars(DrawingContext dc, Rect bounds, Brush brush)
    {
        // Each bar is 24% of the width with an 18% gap, so the pair spans 66% and is centred;
        // width 20 gives bars of 4.8, a gap of 3.6 and a left offset of 3.4.
        var barWidth = bounds.Width * 0.24;
        var gap = bounds.Width * 0.18;
        var totalWidth = barWidth * 2 + gap;
        var left = bounds.X + (bounds.Width - totalWidth) / 2;
        dc.DrawRoundedRectangle(brush, null, new Rect(left, bounds.Y, barWidth, bounds.Height), 1.2, 1.2);
        dc.DrawRoundedRectangle(brush, null, new Rect(left + barWidth + gap, bounds.Y, barWidth, bounds.Height),
            1.2, 1.2);
    }

    static void DrawHourglassIcon(DrawingContext dc, Rect bounds, Brush brush)
    {
        // The stroke is never thinner than 1.4.
        var strokeWidth = Math.Max(1.4, bounds.Width * 0.11);
        var pen = new Pen(brush, strokeWidth)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        pen.Freeze();
        var left = bounds.X + bounds.Width * 0.22;
        var right = bounds.X + bounds.Width * 0.78;
        var top = bounds.Y + bounds.Height * 0.12;
        var bottom = bounds.Y + bounds.Height * 0.88;
        var middle = bounds.Y + bounds.Height * 0.50;
        var center = bounds.X + bounds.Width * 0.50;
        // Two horizontal caps, then diagonals from each top corner to the centre point and from it
        // to each bottom corner, forming the hourglass.
        dc.DrawLine(pen, new Point(left, top), new Point(right, top));
        dc.DrawLine(pen, new Point(left, bottom), new Point(right, bottom));
        dc.DrawLine(pen, new Point(left, top), new Point(center, middle));
        dc.DrawLine(pen, new Point(right, top), new Point(center, middle));
        dc.DrawLine(pen, new Point(center, middle), new Point(left, bottom));
        dc.DrawLine(pen, new Point(center, middle), new Point(right, bottom));
    }

    static void DrawSharingLiveIcon(DrawingContext dc, Point center, double size, Brush iconBrush)
    {
        // The eye uses 78% of the size, slightly larger than the usual 72% icon box, to make room
        // for the badge.
        var eyeBounds = new Rect(center.X - size * 0.39, center.Y - size * 0.39, size * 0.78,
            size * 0.78);
        DrawScaledGeometry(dc, StatusEyeIconGeometry, eyeBounds, iconBrush);

        // The badge is a filled circle at the lower right, 44% of the size, with a white play
        // triangle inside it.
        var badgeSize = size * 0.44;
        var badgeCenter = new Point(center.X + size * 0.21, center.Y + size * 0.22);
        dc.DrawEllipse(iconBrush, null, badgeCenter, badgeSize / 2, badgeSize / 2);
        var playBounds = new Rect(badgeCenter.X - badgeSize * 0.18, badgeCenter.Y - badgeSize * 0.22,
            badgeSize * 0.42, badgeSize * 0.44);
        DrawScaledGeometry(dc, StatusPlayIconGeometry, playBounds, SolidBrush(Colors.White));
    }

    /// <summary>
    /// Fits a geometry into bounds with one uniform scale, so its aspect ratio is kept, and centres
    /// it.
    /// </summary>
    static void DrawScaledGeometry(DrawingContext dc, Geometry geometry, Rect bounds, Brush brush)
    {
        var geometryBounds = geometry.Bounds;
        // An empty geometry is skipped, which also avoids dividing by zero below.
        if (geometryBounds.Width <= 0 || geometryBounds.Height <= 0) return;

        var scale = Math.Min(bounds.Width / geometryBounds.Width, bounds.Height / geometryBounds.Height);
        // Subtracting the geometry's own offset times the scale centres its bounding box rather
        // than its origin; geometry bounds (10,0,20,10) into (0,0,40,40) give scale 2, x = -20 and
        // y = 10, so the shape lands at 0..40 by 10..30.
        var x = bounds.X + (bounds.Width - geometryBounds.Width * scale) / 2 - geometryBounds.X * scale;
        var y = bounds.Y + (bounds.Height - geometryBounds.Height * scale) / 2 - geometryBounds.Y * scale;
        // The translate is pushed first so it is in target units; the two Pops below must match
        // these two pushes.
        dc.PushTransform(new TranslateTransform(x, y));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(brush, null, geometry);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Returns (background, icon stroke, foreground, shadow) in the order DrawStatusIndicator
    /// unpacks them; Control and CoPresenter share colours, and Idle matches the default.
    /// </summary>
    static (Color, Color, Color, Color) GetStatusIndicatorColors(string kind)
    {
        return kind switch
        {
            "Presenting" => (Color.FromArgb(210, 8, 30, 22), Color.FromRgb(35, 211, 107), Color.FromRgb(95, 230, 141),
                Color.FromRgb(0, 82, 45)),
            "Sharing" => (Color.FromArgb(230, 0, 90, 158), Color.FromRgb(140, 203, 255), Colors.White,
                Color.FromRgb(0, 62, 115)),
            "Control" => (Color.FromArgb(230, 74, 63, 143), Color.FromRgb(201, 194, 255), Colors.White,
                Color.FromRgb(47, 40, 107)),
            "CoPresenter" => (Color.FromArgb(230, 74, 63, 143), Color.FromRgb(201, 194, 255), Colors.White,
                Color.FromRgb(47, 40, 107)),
            "Paused" or "Scheduled" or "Break" => (Color.FromArgb(230, 92, 75, 0), Color.FromRgb(255, 217, 102),
                Colors.White, Color.FromRgb(79, 52, 0)),
            "Viewing" => (Color.FromArgb(230, 60, 60, 60), Color.FromRgb(214, 214, 214), Colors.White,
                Color.FromRgb(31, 31, 31)),
            "Idle" => (Color.FromArgb(210, 28, 28, 32), Color.FromArgb(70, 255, 255, 255), Colors.White,
                Color.FromRgb(51, 51, 51)),
            _ => (Color.FromArgb(210, 28, 28, 32), Color.FromArgb(70, 255, 255, 255), Colors.White,
                Color.FromRgb(51, 51, 51))
        };
    }

    /// <summary>
    /// Draws the live-signal panel at the right of the dial, left of any pace-analysis inset, and
    /// stores its bounds in _signalOverlayRect.
    /// </summary>
    void DrawClientSignalOverlay(DrawingContext dc, double width, double height, double radius,
        ViewModels.MainViewModel vm, Sync.ClientSignalMessage signal)
    {
        // All panel sizes scale with the timer radius relative to the design radius.
        var scale = radius / TimerRadiusDesignSize;
        var outer = 18 * scale;
        var paceInset = Math.Max(0, PaceAnalysisInset);
        // The right edge stays left of the pace inset, but never left of the outer margin.
        var right = Math.Max(outer, width - paceInset - outer);
        var availableWidth = Math.Max(0, right - outer);
        // When less than 72 scaled units fit, the stored rect is cleared so no stale panel area
        // remains, and nothing is drawn.
        if (availableWidth < 72 * scale)
        {
            _signalOverlayRect = Rect.Empty;
            return;
        }

        // minWidth is capped by maxWidth so Math.Clamp never receives a minimum above its maximum,
        // which it rejects with an exception; at scale 1 with 600 available the panel is 168 wide.
        var maxWidth = Math.Min(230 * scale, availableWidth);
        var minWidth = Math.Min(150 * scale, maxWidth);
        var panelWidth = Math.Clamp(availableWidth * 0.28, minWidth, maxWidth);
        var panelLeft = Math.Max(outer, right - panelWidth);
        // The top sits at 14% of the height, but not above 52 times the scale.
        var panelTop = Math.Max(52 * scale, height * 0.14);
        // Unknown signal types produce an empty label.
        var signalLabel = signal.SignalType switch
        {
            Sync.ClientSignalType.RaiseHand => "Raised hand",
            Sync.ClientSignalType.RequestPause => "Pause",
            Sync.ClientSignalType.RequestBreak => "Break",
            Sync.ClientSignalType.RequestSpeedUp => "Speed up",
            Sync.ClientSignalType.RequestSlowDown => "Slow down",
            Sync.ClientSignalType.StageHook => "You're about to be cut off.",
            _ => ""
        };
        var speaker = ResolveSignalSpeaker(vm, signal);
        // When no speaker matches, the raw SpeakerName from the message is shown instead.
        var speakerName = speaker == null ? signal.SpeakerName ?? "" : DisplaySpeakerName(vm, speaker);
        var signalLabelColor = Color.FromArgb(220, 230, 230, 235);
        var speakerNameColor = GetClientSignalSpeakerNameColor(speaker);
        var speakerContentColor = Colors.White;
        var titleText = MakeFormattedText("LIVE SIGNAL", Math.Max(12, 12 * scale), signalLabelColor, true);
        var signalText = MakeFormattedText(signalLabel, Math.Max(14, 17 * scale), speakerContentColor, true);
        // The label wraps inside the panel minus 8 scaled units of margin on each side and is
        // centred in that width, which is why it is drawn at panelLeft plus 8 scaled units.
        signalText.MaxTextWidth = panelWidth - 16 * scale;
        signalText.TextAlignment = TextAlignment.Center;
        var speakerText = string.IsNullOrWhiteSpace(speakerName) ? null : MakeFormattedText(speakerName, Math.Max(13, 16 * scale), speakerNameColor, true);
        // The circle is 46% of the panel width, never below 60 scaled units.
        var circleSize = Math.Max(60 * scale, panelWidth * 0.46);
        var avatarSize = speaker == null ? 0 : Math.Max(12, circleSize * 0.18);
        // Height adds the title, its gap, the circle, a 9-unit gap, the label, the optional
        // speaker line with its 4-unit gap, and 20 units of bottom padding, all scaled.
        var panelHeight = titleText.Height + 10 * scale + circleSize + 9 * scale +
            signalText.Height + (speakerText == null ? 0 : 4 * scale + speakerText.Height) + 20 * scale;
        var rect = new Rect(panelLeft, panelTop, panelWidth, panelHeight);
        _signalOverlayRect = rect;

        var textY = panelTop + 10 * scale;
        dc.DrawText(titleText, new Point(panelLeft + (panelWidth - titleText.Width) / 2, textY));
        textY += titleText.Height + 10 * scale;
        var circleCenter = new Point(panelLeft + panelWidth / 2, textY + circleSize / 2);
        dc.DrawEllipse(SolidBrush(GetClientSignalBadgeColor(signal.SignalType)),
            new Pen(SolidBrush(Color.FromArgb(220, 235, 223, 255)), Math.Max(1.2, 1.5 * scale)), circleCenter,
            circleSize / 2, circleSize / 2);
        var dotRect = new Rect(
            circleCenter.X - circleSize * 0.28,
            circleCenter.Y - circleSize * 0.28,
            circleSize * 0.56,
            circleSize * 0.56);
        DrawClientSignalIcon(dc, signal.SignalType, dotRect,
            SolidBrush(GetClientSignalIconColor(signal.SignalType)));
        // The avatar overlaps the circle's lower right and is drawn only for a speaker found in
        // the list.
        if (speaker != null)
            DrawSpeakerAvatar(dc, new Point(circleCenter.X + circleSize * 0.34, circleCenter.Y + circleSize * 0.28),
                avatarSize, speaker, Math.Max(1.5, 2 * scale), 255);
        textY += circleSize + 9 * scale;
        dc.DrawText(signalText, new Point(panelLeft + 8 * scale, textY));
        textY += signalText.Height + 4 * scale;
        // speakerText is non-null exactly when this test passes, so the null-forgiving access
        // below holds.
        if (!string.IsNullOrWhiteSpace(speakerName))
        {
            speakerText!.MaxTextWidth = panelWidth - 16 * scale;
            // The name is limited to one line within the panel's inner width.
            speakerText.MaxLineCount = 1;
            dc.DrawText(speakerText, new Point(panelLeft + (panelWidth - speakerText.Width) / 2, textY));
        }
    }

    /// <summary>
    /// Badge fill per signal type; unknown types use the raised-hand blue.
    /// </summary>
    internal static Color GetClientSignalBadgeColor(Sync.ClientSignalType signalType)
    {
        return signalType switch
        {
            Sync.ClientSignalType.RaiseHand => Color.FromArgb(220, 29, 78, 216),
            Sync.ClientSignalType.RequestPause => Color.FromArgb(220, 185, 28, 28),
            Sync.ClientSignalType.RequestBreak => Color.FromArgb(235, 255, 193, 7),
            Sync.ClientSignalType.StageHook => Color.FromArgb(238, 236, 0, 140),
            Sync.ClientSignalType.RequestSpeedUp => Color.FromArgb(220, 194, 65, 12),
            Sync.ClientSignalType.RequestSlowDown => Color.FromArgb(220, 4, 120, 87),
            _ => Color.FromArgb(220, 29, 78, 216)
        };
    }

    /// <summary>
    /// Only the break badge is light, so only its icon is dark; every other icon is white.
    /// </summary>
    internal static Color GetClientSignalIconColor(Sync.ClientSignalType signalType)
    {
        return signalType == Sync.ClientSignalType.RequestBreak
            ? Color.FromRgb(31, 41, 55)
            : Colors.White;
    }

    internal static Color GetClientSignalSpeakerNameColor(Models.Speaker? speaker)
    {
        // A default colour is used when there is no speaker or it has no colour hex.
        if (speaker == null || string.IsNullOrWhiteSpace(speaker.ColorHex))
            return Color.FromRgb(211, 89, 255);

        return ParseColor(speaker.ColorHex);
    }

    /// <summary>
    /// Matches the message's SpeakerName against each speaker's Id, Initials or Name, ignoring
    /// case; the first match in list order wins.
    /// </summary>
    static Models.Speaker? ResolveSignalSpeaker(ViewModels.MainViewModel vm, Sync.ClientSignalMessage signal)
    {
        var speakerRef = signal.SpeakerName;
        if (string.IsNullOrWhiteSpace(speakerRef))
            return null;

        return vm.Speakers.FirstOrDefault(speaker =>
            string.Equals(speaker.Id, speakerRef, StringComparison.OrdinalIgnoreCase)
            || string.Equals(speaker.Initials, speakerRef, StringComparison.OrdinalIgnoreCase)
            || string.Equals(speaker.Name, speakerRef, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every signal but StageHook is always shown. StageHook is shown only to a trusted speaker
    /// connected as a client: to the targeted speaker when both ids are known, otherwise to anyone
    /// who can navigate slides as a speaker.
    /// </summary>
    static bool ShouldShowClientSignalOverlay(ViewModels.MainViewModel vm, Sync.ClientSignalMessage signal)
    {
        if (signal.SignalType != Sync.ClientSignalType.StageHook)
            return true;

        if (!vm.IsConnectedAsClient || !vm.IsTrustedSpeaker)
            return false;

        if (!string.IsNullOrWhiteSpace(signal.TargetSpeakerId) && !string.IsNullOrWhiteSpace(vm.MySpeakerId))
            return string.Equals(signal.TargetSpeakerId!, vm.MySpeakerId, StringComparison.OrdinalIgnoreCase);

        return vm.CanNavigateSlidesAsSpeaker;
    }

    static void DrawClientSignalIcon(DrawingContext dc, Sync.ClientSignalType signalType, Rect rect, Brush brush)
    {
        // The stage-hook shape is stroked in a 24-unit space and anchored at the rect's top-left;
        // the other icons are filled shapes in a 2048-unit space and centred.
        if (signalType == Sync.ClientSignalType.StageHook)
        {
            var stageScale = Math.Min(rect.Width, rect.Height) / 24.0;
            dc.PushTransform(new TranslateTransform(rect.X, rect.Y));
            dc.PushTransform(new ScaleTransform(stageScale, stageScale));
            // Dividing by the scale keeps the stroke 3.2 units wide after the scale transform is
            // applied.
            var strokePen = new Pen(brush, 3.2 / stageScale)
            {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
            };
            dc.DrawGeometry(null, strokePen, StageHookIconGeometry);
            dc.Pop();
            dc.Pop();
            return;
        }

        var geometry = signalType switch
        {
            Sync.ClientSignalType.RaiseHand => SignalHandIconGeometry,
            Sync.ClientSignalType.RequestPause => SignalPauseIconGeometry,
            Sync.ClientSignalType.RequestSpeedUp => SignalFastForwardIconGeometry,
            Sync.ClientSignalType.RequestSlowDown => SignalRewindIconGeometry,
            Sync.ClientSignalType.RequestBreak => BreakIconGeometry,
            _ => SignalHandIconGeometry
        };
        // generatedSize equals the shorter side, so the offsets below centre the square icon along
        // the longer side.
        var scale = Math.Min(rect.Width, rect.Height) / 2048.0;
        var generatedSize = 2048 * scale;
        dc.PushTransform(new TranslateTransform(rect.X + (rect.Width - generatedSize) / 2,
            rect.Y + (rect.Height - generatedSize) / 2));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(brush, null, geometry);
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Lays the center actions out as a row of square buttons below the dial centre and rebuilds
    /// the hit list used for them.
    /// </summary>
    void DrawCenterActionButtons(DrawingContext dc, double cx, double cy, double radius, ViewModels.MainViewModel vm,
        Color foregroundColor)
    {
        // Clearing first keeps buttons from an earlier state out of the hit list.
        _centerActionButtons.Clear();
        var actions = GetCenterActions(vm);
        // Buttons are 22% of the radius, at least 32, with gaps of at least 6.
        var size = Math.Max(32, radius * 0.22);
        var gap = Math.Max(6, radius * 0.05);
        // The row is centred on cx: three buttons of 44 with gaps of 11 span 154, so left is cx -
        // 77. With no actions the loop never runs and the list stays empty.
        var totalWidth = actions.Count * size + (actions.Count - 1) * gap;
        var left = cx - totalWidth / 2;
        // The row sits 68% of the radius below the centre.
        var y = cy + radius * 0.68;
        var brush = SolidBrush(foregroundColor);
        for (var i = 0; i < actions.Count; i++)
        {
            var (action, glyph, tip) = actions[i];
            var rect = new Rect(left + i * (size + gap), y - size / 2, size, size);
            // Pause is drawn as two bars 18% of the size wide and 65% tall, split by a 14% gap,
            // rather than as a text glyph.
            if (action == CenterAction.Pause)
            {
                var barWidth = size * 0.18;
                var barHeight = size * 0.65;
                var gapWidth = size * 0.14;
                var totalBarWidth = barWidth * 2 + gapWidth;
                var barX = rect.X + (rect.Width - totalBarWidth) / 2;
                var barY = rect.Y + (rect.Height - barHeight) / 2;
                var leftBar = new RectangleGeometry(new Rect(barX, barY, barWidth, barHeight));
                var rightBar = new RectangleGeometry(new Rect(barX + barWidth + gapWidth, barY, barWidth, barHeight));
                leftBar.Freeze();
                rightBar.Freeze();
                dc.DrawGeometry(brush, null, leftBar);
                dc.DrawGeometry(brush, null, rightBar);
            }
            else if (action == CenterAction.Break)
            {
                DrawBreakIcon(dc, rect, brush);
            }
            else
            {
                var text = MakeFormattedText(glyph, Math.Max(16, size * 0.62), foregroundColor, true);
                dc.DrawText(text, new Point(rect.X + (rect.Width - text.Width) / 2,
                    rect.Y + (rect.Height - text.Height) / 2));
            }

            // Every button's rect and tip are recorded, whichever branch drew it.
            _centerActionButtons.Add(new CenterActionButton(action, rect, tip));
        }
    }

    static void DrawBreakIcon(DrawingContext dc, Rect bounds, Brush brush)
    {
        // The break icon fills 74% of the shorter side, scaled from its 2048-unit space and
        // centred.
        var size = Math.Min(bounds.Width, bounds.Height) * 0.74;
        var scale = size / 2048.0;
        var left = bounds.X + (bounds.Width - size) / 2;
        var top = bounds.Y + (bounds.Height - size) / 2;
        dc.PushTransform(new TranslateTransform(left, top));
        dc.PushTransform(new ScaleTransform(scale, scale));
        dc.DrawGeometry(brush, null, BreakIconGeometry);
        dc.Pop();
        dc.Pop();
    }

    static void DrawFloatingLabel(DrawingContext dc, string text, Point origin, double controlW,
        double controlH)
    {
        var ft = MakeFormattedText(text, 12, Colors.White, false);
        var w = ft.Width + 20;
        var h = ft.Height + 10;
        // The label sits 14 right of and 20 below the origin, pulled back so it stays 4 inside the
        // right and bottom edges.
        var x = Math.Min(origin.X + 14, controlW - w - 4);
        var y = Math.Min(origin.Y + 20, controlH - h - 4);
        // The 4-unit minimum is applied last, so it wins when the label is larger than the
        // control.
        if (x < 4) x = 4;
        if (y < 4) y = 4;

        var rect = new Rect(x, y, w, h);
        var bg = SolidBrush(Color.FromArgb(210, 30, 30, 30));
        dc.DrawRoundedRectangle(bg, null, rect, 5, 5);
        // Text is inset by 10 horizontally and 5 from the top of the
        // background.
        dc.DrawText(ft, new Point(x + 10, y + 5));
    }
}
