using Taltelin.Core.Models;

namespace Taltelin.Core.Navigation;

/// <summary>
/// One row of the photo grid: Count photos from index First, or, for a header row, the header
/// above photo First (Count 0).
/// </summary>
public readonly record struct PhotoRowSpan(int First, int Count, double Top, double Height)
{
    public bool IsHeader => Count == 0;
}

/// <summary>
/// Splits photos into rows by view mode. Mosaic: rows keep each photo's aspect ratio and are
/// scaled to fill the width exactly. River: rows of the target height with natural widths, wrapped
/// before a photo would overflow. Grid and OriginalGrid: square cells of about the target size,
/// stretched so the columns fill the width. The last row of an album is never stretched.
/// </summary>
public static class PhotoGridRows
{
    /// <summary>
    /// albums gives each photo's album; when set, a header row starts every album.
    /// </summary>
    public static PhotoRowSpan[] Arrange(IReadOnlyList<double> aspectRatios, IReadOnlyList<Album>? albums,
        PhotoViewMode mode, double width, double targetSize, double spacing, double headerHeight)
    {
        width = Math.Max(width, targetSize);
        var rows = new List<PhotoRowSpan>();
        var top = 0.0;
        void Add(int first, int count, double height)
        {
            rows.Add(new PhotoRowSpan(first, count, top, height));
            top += height + spacing;
        }

        for (var start = 0; start < aspectRatios.Count;)
        {
            // An album runs from start to end; without headers all photos form one run.
            var end = start + 1;
            while (end < aspectRatios.Count && (albums is null || albums[end] == albums[start]))
                end++;
            if (albums is not null)
                Add(start, 0, headerHeight);

            if (mode is PhotoViewMode.Grid or PhotoViewMode.OriginalGrid)
            {
                var columns = Math.Max(1, (int)((width + spacing) / (targetSize + spacing)));
                var cell = (width - (columns - 1) * spacing) / columns;
                for (var first = start; first < end; first += columns)
                    Add(first, Math.Min(columns, end - first), cell);
            }
            else
            {
                var first = start;
                var sum = 0.0;
                for (var index = start; index < end; index++)
                {
                    var aspect = aspectRatios[index];
                    var count = index - first;
                    // River wraps before a photo that would overflow the width.
                    if (mode == PhotoViewMode.River && count > 0 &&
                        (sum + aspect) * targetSize + count * spacing > width)
                    {
                        Add(first, count, Fit(sum, count - 1, width, targetSize, spacing));
                        first = index;
                        sum = 0;
                        count = 0;
                    }
                    sum += aspect;
                    // Mosaic closes a row with the photo that reaches the width and scales it to fit.
                    if (mode != PhotoViewMode.River && sum * targetSize + count * spacing >= width)
                    {
                        Add(first, count + 1, (width - count * spacing) / sum);
                        first = index + 1;
                        sum = 0;
                    }
                }
                if (first < end)
                    Add(first, end - first, Fit(sum, end - first - 1, width, targetSize, spacing));
            }
            start = end;
        }
        return [.. rows];
    }

    /// <summary>The target height, lowered only when the row would be wider than the width.</summary>
    private static double Fit(double aspectSum, int gaps, double width, double targetSize, double spacing) =>
        Math.Min(targetSize, (width - gaps * spacing) / aspectSum);
}
