using Taltelin.Core.Models;
using Taltelin.Imaging;

namespace Taltelin.Tests;

public class PhotoAdjustmentPixelsTests
{
    private static byte[] Apply(PhotoAdjustments adjustments, params byte[] pixels)
    {
        PhotoAdjustmentPixels.Apply(pixels, pixels.Length / 4, 1, adjustments);
        return pixels;
    }

    // A row of two BGRA pixels, a dark orange and a light grey; the signs give the expected change of
    // B, G and R of each pixel ('=' unchanged).
    [Theory]
    [InlineData(60, 0, 0, 0, 0, "+++/+++")]
    [InlineData(-60, 0, 0, 0, 0, "---/---")]
    [InlineData(0, 60, 0, 0, 0, "--+/+++")]
    [InlineData(0, -60, 0, 0, 0, "++-/---")]
    [InlineData(0, 0, 60, 0, 0, "--+/===")]
    [InlineData(0, 0, -100, 0, 0, "++-/===")]
    [InlineData(0, 0, 0, 60, 0, "-=+/-=+")]
    [InlineData(0, 0, 0, -60, 0, "+=-/+=-")]
    [InlineData(0, 0, 0, 0, 60, "---/+++")]
    public void EachAdjustmentMovesPixelsAsItsNameSays(double brightness, double contrast, double saturation,
        double warmth, double sharpen, string signs)
    {
        byte[] before = [40, 90, 160, 255, 200, 200, 200, 128];
        var after = Apply(new PhotoAdjustments(brightness, contrast, saturation, warmth, sharpen), [.. before]);

        var changes = string.Concat(Enumerable.Range(0, 8).Where(i => i % 4 != 3)
            .Select(i => after[i] > before[i] ? '+' : after[i] < before[i] ? '-' : '='));
        Assert.Equal(signs.Replace("/", ""), changes);
        Assert.Equal((before[3], before[7]), (after[3], after[7]));
        if (saturation == -100)
            Assert.True(after[0] == after[1] && after[1] == after[2]);
    }

    [Fact]
    public void NoAdjustmentLeavesPixelsUnchanged()
    {
        var pixels = new byte[4 * 3 * 5];
        new Random(7).NextBytes(pixels);
        var copy = (byte[])pixels.Clone();

        PhotoAdjustmentPixels.Apply(pixels, 3, 5, PhotoAdjustments.None);

        Assert.Equal(copy, pixels);
    }

    // Values past the byte range stop at 0 and 255 instead of wrapping around.
    [Theory]
    [InlineData(100, 0, 0, 255, 255)]
    [InlineData(-100, 0, 0, 0, 0)]
    [InlineData(0, 0, 100, 0, 0)]
    public void ResultsStayWithinTheByteRange(double brightness, double contrast, double sharpen, byte value, byte expected)
    {
        // With sharpen the pixel sits beside a white one, so its own difference pushes it below 0.
        var pixels = Apply(new PhotoAdjustments(brightness, contrast, sharpen: sharpen),
            value, value, value, 255, 255, 255, 255, 255);

        Assert.Equal([expected, expected, expected, 255], pixels[..4]);
    }
}
