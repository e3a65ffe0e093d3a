/*
 * Defines a normalized crop rectangle and the edit record that bundles crop, fine rotation,
 * quarter turns, flips and adjustments. Both constructors throw on bad input, so every instance
 * holds legal values; Original uses the full crop with no rotation.
 */
namespace Taltelin.Core.Models;

public sealed record CropRegion
{
    public static CropRegion Full { get; } = new(0, 0, 1, 1);
    public double X { get; }
    public double Y { get; }
    public double Width { get; }
    public double Height { get; }

    public CropRegion(double x, double y, double width, double height)
    {
        // Summing the four values lets one IsFinite check catch NaN or infinity in any of them;
        // the 1.00000001 limit allows for rounding, so x 0.5 with width 0.50000001 still passes.
        if (!double.IsFinite(x + y + width + height) || x < 0 || y < 0 || width <= 0 || height <= 0
            || x + width > 1.00000001 || y + height > 1.00000001)
            throw new ArgumentOutOfRangeException(nameof(width),
                "Crop must be inside the normalized image.");

        X = x;
        Y = y;
        Width = width;
        Height = height;
    }
}

public sealed record PhotoEditSettings
{
    public static PhotoEditSettings Original { get; } = new(CropRegion.Full, 0);
    public CropRegion Crop { get; }
    public double RotationDegrees { get; }
    public PhotoAdjustments Adjustments { get; }
    public int QuarterTurns { get; }
    public bool FlipHorizontal { get; }
    public bool FlipVertical { get; }

    public PhotoEditSettings(
        CropRegion crop,
        double rotationDegrees,
        PhotoAdjustments? adjustments = null,
        int quarterTurns = 0,
        bool flipHorizontal = false,
        bool flipVertical = false)
    {
        ArgumentNullException.ThrowIfNull(crop);
        // Fine rotation must lie within -45 to 45 degrees inclusive, while QuarterTurns separately
        // accepts only 0 through 3.
        if (!double.IsFinite(rotationDegrees) || Math.Abs(rotationDegrees) > 45)
            throw new ArgumentOutOfRangeException(nameof(rotationDegrees));
        if (quarterTurns is < 0 or > 3)
            throw new ArgumentOutOfRangeException(nameof(quarterTurns));

        Crop = crop;
        RotationDegrees = rotationDegrees;
        // A null adjustments argument falls back to the shared None instance.
        Adjustments = adjustments ?? PhotoAdjustments.None;
        QuarterTurns = quarterTurns;
        FlipHorizontal = flipHorizontal;
        FlipVertical = flipVertical;
    }
}
