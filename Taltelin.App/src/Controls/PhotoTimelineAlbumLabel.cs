/*
 * Draws a floating rounded label with an album name to the left of the timeline, as an adorner
 * over a target element. Show takes the anchor's X from the timeline's origin and its Y from the
 * scrollbar thumb's centre, fades in on the first call, and redraws only when something it stores
 * has changed. Hide fades out and collapses only if Show was not called again meanwhile. Clear
 * resets at once. OnRender keeps its FormattedText until the text, width or DPI changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Brush = System.Windows.Media.Brush;

namespace Taltelin.App.Controls;

internal sealed class PhotoTimelineAlbumLabel : Adorner
{
    private readonly FrameworkElement timeline;
    private readonly ScrollBar scrollBar;
    private FormattedText formatted;
    private double previousWidth;
    private double previousDpi;
    private bool showing;
    private Point anchorPosition;
    private Size targetSize;
    internal string AlbumName => text;
    private string text = "";

    internal PhotoTimelineAlbumLabel(UIElement target, FrameworkElement timeline, ScrollBar scrollBar) : base(target)
    {
        this.timeline = timeline;
        this.scrollBar = scrollBar;
        // Pointer input passes through to the elements underneath. The label starts invisible
        // until Show is called.
        IsHitTestVisible = false;
        Opacity = 0;
        Visibility = Visibility.Collapsed;
    }

    internal void Show(string name)
    {
        Point anchor = timeline.TranslatePoint(new Point(), AdornedElement);
        // When the template has a Track with a Thumb, the label follows the thumb's vertical
        // centre. Otherwise Y stays at the timeline's top.
        if ((scrollBar.Template.FindName("PART_Track", scrollBar) as Track)?.Thumb is Thumb thumb)
        {
            anchor.Y = thumb.TranslatePoint(new Point(0, thumb.ActualHeight / 2), AdornedElement).Y;
        }
        // This must be worked out before the fields below are overwritten, because it compares
        // against the previous values.
        bool invalidate = text != name || !showing || anchor != anchorPosition || targetSize != AdornedElement.RenderSize;
        if (text != name)
        {
            text = name;
            formatted = null;
        }
        anchorPosition = anchor;
        targetSize = AdornedElement.RenderSize;
        if (!showing)
        {
            showing = true;
            Visibility = Visibility.Visible;
            // The 80 ms fade-in only starts on the change from hidden to shown, so repeated Show
            // calls while scrolling don't restart it.
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(80)));
        }
        if (invalidate)
        {
            InvalidateVisual();
        }
    }

    internal void Hide()
    {
        if (!showing)
        {
            return;
        }
        showing = false;
        DoubleAnimation animation = new(0, TimeSpan.FromMilliseconds(120));
        // If Show ran during the 120 ms fade, showing is true again and the label keeps its
        // visibility and new text.
        animation.Completed += (_, _) =>
        {
            if (!showing)
            {
                Visibility = Visibility.Collapsed;
                text = "";
                formatted = null;
            }
        };
        BeginAnimation(OpacityProperty, animation);
    }

    internal void Clear()
    {
        if (!showing && Visibility == Visibility.Collapsed && text.Length == 0)
        {
            return;
        }
        showing = false;
        Visibility = Visibility.Collapsed;
        // Passing null removes the running animation so that the local Opacity of 0 takes effect
        // instead of the animated value.
        BeginAnimation(OpacityProperty, null);
        Opacity = 0;
        text = "";
        formatted = null;
    }

    protected override void OnRender(DrawingContext drawing)
    {
        if (string.IsNullOrEmpty(text) || !timeline.IsVisible)
        {
            return;
        }
        FrameworkElement target = (FrameworkElement)AdornedElement;
        // The box's right edge sits 8 px left of the anchor, and its width is capped at 300 with a
        // 4 px left margin. For an anchor X of 200, right is 192 and width is 188. Any anchor X
        // below 52 gives less than 40 and draws nothing.
        double right = anchorPosition.X - 8;
        double labelWidth = Math.Min(300, right - 4);
        if (labelWidth < 40)
        {
            return;
        }
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        if (formatted is null || previousWidth != labelWidth || previousDpi != dpi)
        {
            FontFamily font = ((Control)target).FontFamily;
            // The text uses a fixed Dutch culture and size 13. Its width leaves 10 px padding on
            // each side, and it is trimmed to one line with an ellipsis.
            formatted = new FormattedText(text, System.Globalization.CultureInfo.GetCultureInfo("nl-NL"),
                FlowDirection.LeftToRight, new Typeface(font, FontStyles.Normal, FontWeights.Normal,
                    FontStretches.Normal), 13, (Brush)target.FindResource("TextBrush"), dpi)
            {
                MaxTextWidth = labelWidth - 20,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            previousWidth = labelWidth;
            previousDpi = dpi;
        }
        // The box shrinks to the text plus its padding, so text 90 px wide gives a 110 px box.
        labelWidth = Math.Min(labelWidth, formatted.WidthIncludingTrailingWhitespace + 20);
        // The 32 px box is centred on the anchor and kept 4 px inside the top and bottom. Math.Max
        // keeps the clamp range valid for targets under 40 px tall.
        double top = Math.Clamp(anchorPosition.Y - 16, 4, Math.Max(4, target.ActualHeight - 36));
        // The brush is cloned so the opacity change does not touch the shared resource.
        Brush background = ((Brush)target.FindResource("SurfaceBrush")).CloneCurrentValue();
        background.Opacity = 0.94;
        drawing.PushClip(new RectangleGeometry(new Rect(target.RenderSize)));
        drawing.DrawRoundedRectangle(background, null, new Rect(right - labelWidth, top, labelWidth, 32), 6, 6);
        drawing.DrawText(formatted, new Point(right - labelWidth + 10, top + (32 - formatted.Height) / 2));
        drawing.Pop();
    }
}
