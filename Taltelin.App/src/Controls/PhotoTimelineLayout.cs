/*
 * Builds a two-way mapping between photo grid scroll offsets and rail positions from 0 to 1. Each
 * album's share of the rail grows with the logarithm of its photo count, and each year's total is
 * scaled to a similar length. Build derives a photo count and clamped offset for each header row,
 * then weights them year by year. It turns the running sums into positions and records reachable
 * offset and position pairs as breakpoints. PositionFromOffset and OffsetFromPosition interpolate
 * in opposite directions over those breakpoints. Cluster groups markers whose dots would be closer
 * than a given pixel spacing.
 */
using Taltelin.Core.Models;

namespace Taltelin.App.Controls;

/// <summary>A labelled marker on the photo timeline.</summary>
internal sealed record PhotoTimelineMarker(string Label, int Year, Album Album, int Count, double Offset, double Position);
/// <summary>Nearby markers shown as aggregate dots.</summary>
internal sealed record PhotoTimelineCluster(IReadOnlyList<PhotoTimelineMarker> Markers, double Position);

/// <summary>Maps photo grid offsets to weighted scroll-rail positions.</summary>
internal sealed class PhotoTimelineLayout
{
    /// <summary>Every album header on the grid.</summary>
    internal IReadOnlyList<PhotoTimelineMarker> Albums { get; }
    /// <summary>The first album of each year.</summary>
    internal IReadOnlyList<PhotoTimelineMarker> Years { get; }
    /// <summary>
    /// These are parallel breakpoint arrays ending with the pair (maximum, 1). Interpolate
    /// binary-searches whichever one is the source, so both must be in ascending order.
    /// </summary>
    private readonly double[] offsets;
    private readonly double[] positions;

    private PhotoTimelineLayout(PhotoTimelineMarker[] albums, PhotoTimelineMarker[] years, double[] offsets,
        double[] positions)
    {
        Albums = albums;
        Years = years;
        this.offsets = offsets;
        this.positions = positions;
    }

    /// <summary>Builds a non-linear photo-density rail for a grid layout.</summary>
    internal static PhotoTimelineLayout Build(PhotoGridLayout layout, double viewportHeight)
    {
        var headers = layout.Rows.Where(row => row.Header is not null).ToArray();
        // This is the largest scroll offset, and it is 0 when the grid fits in the viewport.
        double maximum = Math.Max(0, layout.Height - viewportHeight);
        // Count runs from this header's first item to the next header's first item, or to the end
        // for the last header. Offsets past the scroll limit are clamped to it.
        var spans = headers.Select((row, i) => (Album: layout.Items[row.First].Album,
            Count: (i + 1 < headers.Length ? headers[i + 1].First : layout.Items.Length) - row.First,
            Offset: Math.Min(row.Top, maximum))).ToArray();
        var lengths = new double[spans.Length];
        for (int i = 0; i < spans.Length; i++)
        {
            int end = i + 1;
            // This groups consecutive albums of the same year, so it relies on albums of one year
            // being adjacent.
            while (end < spans.Length && spans[end].Album.Date.Year == spans[i].Album.Date.Year)
            {
                end++;
            }
            double relative = 0;
            int photos = 0;
            for (int j = i; j < end; j++)
            {
                if (spans[j].Offset < maximum)
                {
                    // The weight is 1 + 0.4·min(4, log10(count+1)), so 9 photos give 1.4, 99 give
                    // 1.8 and the cap is 2.6. Albums at the scroll limit keep length 0.
                    lengths[j] = 1 + Math.Min(4, Math.Log10(spans[j].Count + 1)) * 0.4;
                    relative += lengths[j];
                    photos += spans[j].Count;
                }
            }
            // Album weights are rescaled to sum to this year length. A year with 999 photos gets
            // 1.45 however many albums it has.
            double yearLength = 1 + Math.Min(4, Math.Log10(photos + 1)) * 0.15;
            for (int j = i; j < end; j++)
            {
                lengths[j] = relative > 0 ? lengths[j] / relative * yearLength : 0;
            }
            // This jumps to the year's last album, so the loop increment moves on to the next
            // year.
            i = end - 1;
        }
        double total = lengths.Sum();
        double accumulated = 0;
        var albums = new PhotoTimelineMarker[spans.Length];
        var offsets = new List<double>();
        var positions = new List<double>();
        for (int i = 0; i < spans.Length; i++)
        {
            var (album, count, offset) = spans[i];
            // The position is the share of length before this album. Lengths 1.2 and 1.0 put the
            // second album at 1.2 / 2.2 ≈ 0.545.
            double position = total > 0 ? Math.Clamp(accumulated / total, 0, 1) : 0;
            albums[i] = new PhotoTimelineMarker(album.Name, album.Date.Year, album, count, offset, position);
            if (offset < maximum)
            {
                offsets.Add(offset);
                positions.Add(position);
            }
            accumulated += lengths[i];
        }
        // The final breakpoint ties the scroll limit to the rail end. With no scrolling it becomes
        // (0, 0).
        offsets.Add(maximum);
        positions.Add(maximum > 0 ? 1 : 0);
        var years = new List<PhotoTimelineMarker>();
        for (int i = 0; i < albums.Length; i++)
        {
            // The first album of each run of the same year becomes that year's marker, relabelled
            // with the year number.
            if (i == 0 || albums[i].Year != albums[i - 1].Year)
            {
                years.Add(albums[i] with { Label = albums[i].Year.ToString(System.Globalization.CultureInfo.InvariantCulture) });
            }
        }
        return new PhotoTimelineLayout(albums, years.ToArray(), [.. offsets], [.. positions]);
    }

    internal double PositionFromOffset(double offset) => Interpolate(offsets, positions, offset);
    internal double OffsetFromPosition(double position) => Interpolate(positions, offsets, position);

    private static double Interpolate(double[] source, double[] target, double value)
    {
        // Values before the first breakpoint, or with only one breakpoint, clamp to the first
        // target.
        if (source.Length <= 1 || value <= source[0])
        {
            return target[0];
        }
        if (value >= source[^1])
        {
            return target[^1];
        }
        // An exact match returns its target directly. Otherwise the complement gives the insertion
        // index and the value is interpolated linearly. For source [0, 1000], target [0, 0.4] and
        // value 250, the result is 0.1.
        int i = Array.BinarySearch(source, value);
        if (i >= 0)
        {
            return target[i];
        }
        i = ~i;
        double ratio = (value - source[i - 1]) / (source[i] - source[i - 1]);
        return target[i - 1] + ratio * (target[i] - target[i - 1]);
    }

    /// <summary>Groups zoomed-out markers whose dots would overlap.</summary>
    internal static IReadOnlyList<PhotoTimelineCluster> Cluster(IReadOnlyList<PhotoTimelineMarker> markers,
        double travel, double spacing)
    {
        var clusters = new List<PhotoTimelineCluster>();
        for (int first = 0; first < markers.Count;)
        {
            int end = first + 1;
            // Distance is measured from the group's first marker, not its neighbour. With travel
            // 500 and spacing 12, positions 0, 0.02 and 0.03 lie at 0, 10 and 15 px, so the third
            // starts a new group.
            while (end < markers.Count && (markers[end].Position - markers[first].Position) * travel < spacing)
            {
                end++;
            }
            var group = markers.Skip(first).Take(end - first).ToArray();
            // The cluster dot sits midway between its first and last marker.
            clusters.Add(new PhotoTimelineCluster(group, (group[0].Position + group[^1].Position) / 2));
            first = end;
        }
        return clusters;
    }
}
