using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Taltelin.Core.Editing;
using Taltelin.Core.Models;
using Taltelin.Imaging;

namespace Taltelin.App.Services;

/// <summary>
/// Renders a photo with its edits: quarter turns, the straighten (zoomed by the cover scale so no
/// corner shows) and flips as one transform about the centre, then the crop as a clip in that frame.
/// Results are frozen and keep the source's device-independent size, so they can cross threads.
/// </summary>
internal static class PhotoPreviewRenderer
{
    /// <summary>The fast render for edits without adjustments, used inline on the UI thread.</summary>
    public static ImageSource Render(BitmapSource source, PhotoEditSettings edits) => Transform(source, edits, false);

    /// <summary>
    /// The full render, adjustments included. Uncropped leaves the crop out (the editor draws it as an
    /// overlay). Null when cancelled.
    /// </summary>
    public static ImageSource? TryRender(BitmapSource source, PhotoEditSettings edits, bool uncropped, CancellationToken token)
    {
        try
        {
            var adjusted = edits.Adjustments == PhotoAdjustments.None ? source : Adjust(source, edits.Adjustments, token);
            return token.IsCancellationRequested ? null : Transform(adjusted, edits, uncropped);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
    }

    private static BitmapSource Adjust(BitmapSource source, PhotoAdjustments adjustments, CancellationToken token)
    {
        var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int width = converted.PixelWidth, height = converted.PixelHeight;
        var pixels = new byte[width * height * 4];
        converted.CopyPixels(pixels, width * 4, 0);
        PhotoAdjustmentPixels.Apply(pixels, width, height, adjustments, token);
        var adjusted = BitmapSource.Create(width, height, source.DpiX, source.DpiY, PixelFormats.Bgra32, null, pixels, width * 4);
        adjusted.Freeze();
        return adjusted;
    }

    private static ImageSource Transform(BitmapSource source, PhotoEditSettings edits, bool uncropped)
    {
        var crop = uncropped ? CropRegion.Full : edits.Crop;
        if (edits is { QuarterTurns: 0, RotationDegrees: 0, FlipHorizontal: false, FlipVertical: false } && crop == CropRegion.Full)
            return source;
        // An odd number of quarter turns swaps the frame's sides.
        bool turned = edits.QuarterTurns % 2 != 0;
        double width = turned ? source.Height : source.Width, height = turned ? source.Width : source.Height;
        double scale = CropGeometry.RotationCoverScale(width, height, edits.RotationDegrees);
        var matrix = Matrix.Identity;
        matrix.Translate(-source.Width / 2, -source.Height / 2);
        matrix.Rotate(edits.QuarterTurns * 90 + edits.RotationDegrees);
        matrix.Scale(edits.FlipHorizontal ? -scale : scale, edits.FlipVertical ? -scale : scale);
        matrix.Translate(width / 2, height / 2);
        var image = new DrawingGroup { Transform = new MatrixTransform(matrix) };
        image.Children.Add(new ImageDrawing(source, new Rect(0, 0, source.Width, source.Height)));
        // The clip also bounds the drawing, so the result's size is the crop's.
        var clipped = new DrawingGroup
        {
            ClipGeometry = new RectangleGeometry(new Rect(crop.X * width, crop.Y * height, crop.Width * width, crop.Height * height))
        };
        clipped.Children.Add(image);
        RenderOptions.SetBitmapScalingMode(clipped, BitmapScalingMode.HighQuality);
        var result = new DrawingImage(clipped);
        result.Freeze();
        return result;
    }
}

/// <summary>Reads the export source.</summary>
internal static class ExportSourceReader
{
    /// <summary>The photo at full resolution; null when cancelled.</summary>
    public static async Task<BitmapSource?> ReadSourceAsync(Photo photo, CancellationToken token)
    {
        try
        {
            return await ImageDecoder.LoadAsync(photo, int.MaxValue, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
    }
}
