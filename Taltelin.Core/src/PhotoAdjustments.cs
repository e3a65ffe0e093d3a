/*
 * Holds five image adjustment levels, each checked by the constructor, so every instance,
 * including the all-zero None, holds only in-range finite values.
 */
namespace Taltelin.Core.Models;

public sealed record PhotoAdjustments
{
    public static PhotoAdjustments None { get; } = new();

    public double Brightness { get; }
    public double Contrast { get; }
    public double Saturation { get; }
    public double Warmth { get; }
    public double Sharpen { get; }

    public PhotoAdjustments(
        double brightness = 0,
        double contrast = 0,
        double saturation = 0,
        double warmth = 0,
        double sharpen = 0)
    {
        Brightness = Validate(brightness, -100, nameof(brightness));
        Contrast = Validate(contrast, -100, nameof(contrast));
        Saturation = Validate(saturation, -100, nameof(saturation));
        Warmth = Validate(warmth, -100, nameof(warmth));
        // Sharpen's minimum is 0, so it spans 0 to 100 while the others span -100 to 100; for
        // example, sharpen -5 throws.
        Sharpen = Validate(sharpen, 0, nameof(sharpen));
    }

    private static double Validate(double value, double minimum, string name)
    {
        // NaN and infinities fail IsFinite before the bounds are compared, and both bounds are
        // inclusive, so exactly -100 or 100 passes.
        if (!double.IsFinite(value) || value < minimum || value > 100)
            throw new ArgumentOutOfRangeException(name);

        return value;
    }
}
