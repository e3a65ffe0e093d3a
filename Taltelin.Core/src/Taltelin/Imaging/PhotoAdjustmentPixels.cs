using System;
using System.Threading;
using Taltelin.Core.Models;

namespace Taltelin.Imaging;

/// <summary>The arithmetic of PhotoAdjustments on 32-bit BGRA pixels (stride = width · 4); alpha is kept.</summary>
public static class PhotoAdjustmentPixels
{
    public static void Apply(byte[] pixels, int width, int height, PhotoAdjustments adjustments, CancellationToken token = default)
    {
        // Brightness shifts every channel by up to ±128 levels; contrast scales the distance from mid-grey
        // by 0.5 to 2; warmth moves red and blue up to 40 levels apart; saturation scales the distance
        // from the pixel's luma by 0 (grey) to 2. Zero for all of them gives each pixel back unchanged.
        double offset = adjustments.Brightness * 1.28, contrast = Math.Pow(2, adjustments.Contrast / 100);
        double warmth = adjustments.Warmth * 0.4, saturation = 1 + adjustments.Saturation / 100;
        for (int y = 0; y < height; y++)
        {
            token.ThrowIfCancellationRequested();
            for (int i = y * width * 4, end = i + width * 4; i < end; i += 4)
            {
                double b = (pixels[i] + offset - 128) * contrast + 128 - warmth;
                double g = (pixels[i + 1] + offset - 128) * contrast + 128;
                double r = (pixels[i + 2] + offset - 128) * contrast + 128 + warmth;
                double luma = 0.299 * r + 0.587 * g + 0.114 * b;
                pixels[i] = Clamp(luma + (b - luma) * saturation);
                pixels[i + 1] = Clamp(luma + (g - luma) * saturation);
                pixels[i + 2] = Clamp(luma + (r - luma) * saturation);
            }
        }
        if (adjustments.Sharpen > 0)
            Sharpen(pixels, width, height, adjustments.Sharpen / 50, token);
    }

    // Unsharp mask against the mean of the four neighbours (edges repeat their own pixel): sharpen 100
    // adds twice a pixel's difference from that mean.
    private static void Sharpen(byte[] pixels, int width, int height, double amount, CancellationToken token)
    {
        var source = (byte[])pixels.Clone();
        int stride = width * 4;
        for (int y = 0; y < height; y++)
        {
            token.ThrowIfCancellationRequested();
            int up = y > 0 ? -stride : 0, down = y < height - 1 ? stride : 0;
            for (int x = 0; x < width; x++)
            {
                int left = x > 0 ? -4 : 0, right = x < width - 1 ? 4 : 0;
                for (int i = y * stride + x * 4, c = 0; c < 3; c++, i++)
                {
                    double mean = (source[i + up] + source[i + down] + source[i + left] + source[i + right]) / 4.0;
                    pixels[i] = Clamp(source[i] + (source[i] - mean) * amount);
                }
            }
        }
    }

    private static byte Clamp(double value) => (byte)Math.Clamp(Math.Round(value), 0, 255);
}
