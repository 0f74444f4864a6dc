/*
 * Holds the nested helper types of the section editor window: a pending speaker swap, a speaker
 * search result, a search mode, and three adorners that draw over the editor while rows are
 * dragged. One adorner draws an insertion bar with inward arrows at a given height. The other two
 * draw a floating card for the section or break row being moved. Callers move the adorners through
 * SetInsertionY or SetPosition; each stores the value and calls InvalidateVisual, so OnRender
 * redraws from the latest value. No adorner takes mouse input, so drag events still reach the rows
 * beneath.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Timerinator.Models;
using Timerinator.Services;
using Timerinator.ViewModels;

namespace Timerinator.Views;

public partial class SectionEditorWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Record equality compares both HashSet members by reference, not by content, so two
    /// replacements holding equal aliases and indices are still unequal.
    /// </summary>
    private sealed record PendingSpeakerReplacement(
        HashSet<string> SourceAliases,
        SpeakerRow Replacement,
        HashSet<int> SlideIndices);

    /// <summary>
    /// Wraps a speaker for the search list; CanChoose and DetailText come from the caller, and the
    /// display properties all read from Speaker, not TimerSpeaker.
    /// </summary>
    private sealed class SpeakerSearchResult
    {
        public SpeakerSearchResult(SpeakerRow speaker, SpeakerRow timerSpeaker, bool canChoose, string detailText)
        {
            Speaker = speaker;
            TimerSpeaker = timerSpeaker;
            CanChoose = canChoose;
            DetailText = detailText;
        }

        public SpeakerRow Speaker { get; }

        public SpeakerRow TimerSpeaker { get; }

        public bool CanChoose { get; }

        /// <summary>
        /// A blank or whitespace name falls back to the initials, so an unnamed speaker still shows
        /// text.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(Speaker.Name) ? Speaker.Initials : Speaker.Name;

        public string Initials => Speaker.Initials;

        /// <summary>
        /// A blank colour gets a fixed blue default, so bindings never receive an empty hex string.
        /// </summary>
        public string ColorHex => string.IsNullOrWhiteSpace(Speaker.ColorHex) ? "#1E88E5" : Speaker.ColorHex;

        public string? AvatarDataUrl => Speaker.AvatarDataUrl;

        public string DetailText { get; }
    }

    private sealed class RowDropHintAdorner : Adorner
    {
        /// <summary>
        /// Height in the adorned element's coordinates where the bar is drawn; OnRender clamps it
        /// to the element's height.
        /// </summary>
        private double _insertionY;

        public RowDropHintAdorner(UIElement adornedElement)
            : base(adornedElement)
        {
            // Without this, the adorner layer would take the mouse and drag-over events meant for
            // the rows under the hint.
            IsHitTestVisible = false;
        }

        public void SetInsertionY(double y)
        {
            _insertionY = y;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var width = AdornedElement.RenderSize.Width;
            // Before the first layout the width is zero, and drawing a zero-width bar and arrows
            // would be pointless.
            if (width <= 0)
            {
                return;
            }

            var highlightBrush = GetTimerinatorBrush("Timerinator.HighlightBrush", SystemColors.HighlightBrush);
            // Keeps the bar inside the element: with height 300, an insertion at 320 is drawn at
            // 300 and one at -5 at 0.
            var y = Math.Clamp(_insertionY, 0, AdornedElement.RenderSize.Height);
            // The bar is 4 units tall and centred on y, so it spans from y - 2 to y + 2.
            drawingContext.DrawRoundedRectangle(highlightBrush, null, new Rect(0, y - 2, width, 4), 2, 2);

            // Each arrow is a closed, filled triangle 14 units tall and 10 deep, pointing inward
            // from its edge towards the bar.
            var leftArrow = new StreamGeometry();
            using (var context = leftArrow.Open())
            {
                context.BeginFigure(new Point(0, y - 7), true, true);
                context.LineTo(new Point(10, y), true, false);
                context.LineTo(new Point(0, y + 7), true, false);
            }

            // Freezing makes the geometry immutable, so WPF need not track it for changes during
            // the render.
            leftArrow.Freeze();

            var rightArrow = new StreamGeometry();
            using (var context = rightArrow.Open())
            {
                context.BeginFigure(new Point(width, y - 7), true, true);
                context.LineTo(new Point(width - 10, y), true, false);
                context.LineTo(new Point(width, y + 7), true, false);
            }

            rightArrow.Freeze();

            drawingContext.DrawGeometry(highlightBrush, null, leftArrow);
            drawingContext.DrawGeometry(highlightBrush, null, rightArrow);
        }
    }

    /// <summary>
    /// Draws a semi-transparent card for the dragged section, following the pointer at an offset of
    /// 16 right and 12 down.
    /// </summary>
    private sealed class SectionDragPreviewAdorner : Adorner
    {
        private readonly SectionRow _row;
        private Point _position;

        public SectionDragPreviewAdorner(UIElement adornedElement, SectionRow row)
            : base(adornedElement)
        {
            _row = row;
            IsHitTestVisible = false;
        }

        public void SetPosition(Point position)
        {
            _position = position;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            // Card width is the element width less 32, kept between 180 and 520: an element 400
            // wide gives 368, and one 1000 wide gives 520.
            var availableWidth = Math.Max(180, AdornedElement.RenderSize.Width - 32);
            var width = Math.Min(520, availableWidth);
            const double height = 40;
            // Math.Clamp throws when min exceeds max, so the upper bound is raised to at least 8.
            // Example: width 400, card 368, pointer X 300 gives clamp(316, 8, 24) = 24, which pins
            // the card to the right edge.
            var left = Math.Clamp(_position.X + 16, 8, Math.Max(8, AdornedElement.RenderSize.Width - width - 8));
            var top = Math.Clamp(_position.Y + 12, 8, Math.Max(8, AdornedElement.RenderSize.Height - height - 8));
            var bounds = new Rect(left, top, width, height);

            var backgroundBrush = GetTimerinatorBrush("Timerinator.ControlBrush", SystemColors.ControlBrush);
            var highlightBrush = GetTimerinatorBrush("Timerinator.HighlightBrush", SystemColors.HighlightBrush);
            var textBrush = GetTimerinatorBrush("Timerinator.TextBrush", SystemColors.ControlTextBrush);
            var mutedTextBrush = GetTimerinatorBrush("Timerinator.MutedTextBrush", SystemColors.GrayTextBrush);

            // Every drawing call up to the matching Pop is drawn at 94% opacity.
            drawingContext.PushOpacity(0.94);
            drawingContext.DrawRoundedRectangle(backgroundBrush, new Pen(highlightBrush, 1), bounds, 3, 3);

            var swatch = new Rect(left + 12, top + 11, 18, 18);
            drawingContext.DrawRoundedRectangle(GetSectionColorBrush(_row.ColorHex), null, swatch, 3, 3);

            // Text is measured at the monitor's DPI scale, so it renders sharply on scaled
            // displays.
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface("Segoe UI");

            // Text starts after the 18-wide swatch at left + 40 and may use width - 190 before
            // trimming with an ellipsis. On a 520 card that is 330, which ends before the duration
            // at width - 132.
            var nameText = new FormattedText(
                $"{_row.RowNumber}. {_row.Name}",
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                13,
                textBrush,
                pixelsPerDip)
            {
                MaxTextWidth = Math.Max(80, width - 190),
                Trimming = TextTrimming.CharacterEllipsis
            };
            drawingContext.DrawText(nameText, new Point(left + 40, top + 10));

            var durationText = new FormattedText(
                _row.DurationText,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                13,
                textBrush,
                pixelsPerDip);
            // Duration and slide count sit at fixed offsets from the right edge, 132 and 74, so
            // they stay aligned whatever the name's length.
            drawingContext.DrawText(durationText, new Point(left + width - 132, top + 10));

            var slidesText = new FormattedText(
                $"{_row.Slides} slides",
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                12,
                mutedTextBrush,
                pixelsPerDip);
            drawingContext.DrawText(slidesText, new Point(left + width - 74, top + 11));

            drawingContext.Pop();
        }
    }

    /// <summary>
    /// Same card layout as the section preview but without a colour swatch, and with a placement
    /// label instead of a slide count.
    /// </summary>
    private sealed class BreakDragPreviewAdorner : Adorner
    {
        private readonly BreakRow _row;
        private Point _position;

        public BreakDragPreviewAdorner(UIElement adornedElement, BreakRow row)
            : base(adornedElement)
        {
            _row = row;
            IsHitTestVisible = false;
        }

        public void SetPosition(Point position)
        {
            _position = position;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            var availableWidth = Math.Max(180, AdornedElement.RenderSize.Width - 32);
            var width = Math.Min(520, availableWidth);
            const double height = 40;
            var left = Math.Clamp(_position.X + 16, 8, Math.Max(8, AdornedElement.RenderSize.Width - width - 8));
            var top = Math.Clamp(_position.Y + 12, 8, Math.Max(8, AdornedElement.RenderSize.Height - height - 8));
            var bounds = new Rect(left, top, width, height);

            var backgroundBrush = GetTimerinatorBrush("Timerinator.ControlBrush", SystemColors.ControlBrush);
            var highlightBrush = GetTimerinatorBrush("Timerinator.HighlightBrush", SystemColors.HighlightBrush);
            var textBrush = GetTimerinatorBrush("Timerinator.TextBrush", SystemColors.ControlTextBrush);
            var mutedTextBrush = GetTimerinatorBrush("Timerinator.MutedTextBrush", SystemColors.GrayTextBrush);

            drawingContext.PushOpacity(0.94);
            drawingContext.DrawRoundedRectangle(backgroundBrush, new Pen(highlightBrush, 1), bounds, 3, 3);

            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = new Typeface("Segoe UI");

            var nameText = new FormattedText(
                $"{_row.RowNumber}. {_row.Name}",
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                13,
                textBrush,
                pixelsPerDip)
            {
                MaxTextWidth = Math.Max(80, width - 230),
                Trimming = TextTrimming.CharacterEllipsis
            };
            drawingContext.DrawText(nameText, new Point(left + 14, top + 10));

            // The minutes are turned into seconds for FormatSeconds; for example 15 minutes
            // becomes 900.
            var durationText = new FormattedText(
                DurationInput.FormatSeconds(_row.DurationMinutes * 60),
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                13,
                textBrush,
                pixelsPerDip);
            drawingContext.DrawText(durationText, new Point(left + width - 180, top + 10));

            // A specific time takes priority, then a positive slide index; index 3 gives "Slide
            // 3", while 0 or less falls through to "Sequential".
            string placementLabel;
            if (!string.IsNullOrWhiteSpace(_row.SpecificTimeText))
            {
                placementLabel = _row.SpecificTimeText;
            }
            else if (_row.BreakSlideIndex > 0)
            {
                placementLabel = $"Slide {_row.BreakSlideIndex}";
            }
            else
            {
                placementLabel = "Sequential";
            }

            var placementText = new FormattedText(
                placementLabel,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                12,
                mutedTextBrush,
                pixelsPerDip)
            {
                MaxTextWidth = 100,
                Trimming = TextTrimming.CharacterEllipsis
            };
            drawingContext.DrawText(placementText, new Point(left + width - 96, top + 11));

            drawingContext.Pop();
        }
    }

    /// <summary>
    /// Explicit values 0 and 1 keep each mode's numeric value stable if members are reordered.
    /// </summary>
    private enum SpeakerSearchMode
    {
        Add = 0,
        Replace = 1
    }
}
