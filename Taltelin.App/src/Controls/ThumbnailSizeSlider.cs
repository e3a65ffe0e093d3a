/*
 * Draws five small dots, in the Foreground brush, evenly spaced along the slider's track near its
 * bottom edge, one for each quarter of the range. Tick positions come from the template's track
 * and thumb sizes. The slider redraws whenever the template, its own size, the track or thumb
 * size, or a property that affects the dots changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Taltelin.App.Controls;

public sealed class ThumbnailSizeSlider : Slider
{
    private Track? track;

    public override void OnApplyTemplate()
    {
        // Unhooks the previous template's parts so that re-templating does not leave handlers on
        // parts that are no longer shown.
        if (track != null)
        {
            track.SizeChanged -= TrackSizeChanged;
            if (track.Thumb != null)
                track.Thumb.SizeChanged -= TrackSizeChanged;
        }

        base.OnApplyTemplate();
        track = GetTemplateChild("PART_Track") as Track;
        if (track != null)
        {
            track.SizeChanged += TrackSizeChanged;
            if (track.Thumb != null)
                track.Thumb.SizeChanged += TrackSizeChanged;
        }

        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        foreach (Point point in GetTickPoints())
            drawingContext.DrawEllipse(Foreground, null, point, 1.3, 1.3);
    }

    internal Point[] GetTickPoints()
    {
        Thumb? thumb = track?.Thumb;
        // Before layout has given the parts a width, no dots are drawn.
        if (thumb == null || thumb.ActualWidth <= 0 || track!.ActualWidth <= 0)
            return [];

        // The thumb's centre moves over track width minus thumb width. For example, a 100-wide
        // track with a 20-wide thumb gives a range of 80, so the dots sit at 10, 30, 50, 70 and 90
        // in track coordinates.
        double range = Math.Max(0, track.ActualWidth - thumb.ActualWidth);
        // Converts track coordinates into the slider's own coordinates, where OnRender draws.
        GeneralTransform transform = track.TransformToAncestor(this);
        Point[] points = new Point[5];
        for (int i = 0; i < points.Length; i++)
        {
            double position = i / 4d;
            if (track.IsDirectionReversed)
                position = 1 - position;

            double x = transform.Transform(new Point(thumb.ActualWidth / 2 + range * position, 0)).X;
            // Each dot sits 2 units above the slider's bottom edge.
            points[i] = new Point(x, ActualHeight - 2);
        }
        return points;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // These properties can change the dot colour or the dot positions.
        if (e.Property == ForegroundProperty ||
            e.Property == IsDirectionReversedProperty ||
            e.Property == FlowDirectionProperty)
            InvalidateVisual();
    }

    private void TrackSizeChanged(object sender, SizeChangedEventArgs e) => InvalidateVisual();
}
