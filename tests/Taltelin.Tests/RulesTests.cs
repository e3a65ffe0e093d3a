/*
 * Covers editing rules that need no files: the JSON form of photo edits and the input it refuses,
 * the range checks in the edit constructors, crop geometry for turns, mirrors, aspect fits and
 * drags, wildcard scan exclusions that ignore case, and reading a date from the start of an album
 * name.
 */
using Taltelin.Core;
using Taltelin.Core.Editing;
using Taltelin.Core.Models;
using Taltelin.Storage;

namespace Taltelin.Tests;

public class RulesTests
{
    /// <summary>
    /// Compares crops to nine decimals, since the geometry computes them with doubles.
    /// </summary>
    private static void Near(CropRegion expected, CropRegion actual)
    {
        Assert.Equal(expected.X, actual.X, 9);
        Assert.Equal(expected.Y, actual.Y, 9);
        Assert.Equal(expected.Width, actual.Width, 9);
        Assert.Equal(expected.Height, actual.Height, 9);
    }

    [Fact]
    public void PhotoEditsJson_RoundTrips()
    {
        var edits = new PhotoEditSettings(new CropRegion(0.1, 0.2, 0.3, 0.4), 12.5,
            new PhotoAdjustments(-10, 20, 30, -40, 50), 3, true, false);

        Assert.Equal(edits, PhotoEditsJson.Deserialize(PhotoEditsJson.Serialize(edits)));
        // Original settings serialize to null, and blank text reads back as Original.
        Assert.Null(PhotoEditsJson.Serialize(PhotoEditSettings.Original));
        Assert.Equal(PhotoEditSettings.Original, PhotoEditsJson.Deserialize(" "));
    }

    /// <summary>
    /// Refused input includes non-object JSON, broken syntax, values of the wrong type or out of
    /// range, a crop whose x plus width passes 1 (0.8 + 0.5), and a negative sharpen.
    /// </summary>
    [Theory]
    [InlineData("[1]")]
    [InlineData("{ broken")]
    [InlineData("""{"quarterTurns":4}""")]
    [InlineData("""{"quarterTurns":1.5}""")]
    [InlineData("""{"straighten":"3"}""")]
    [InlineData("""{"straighten":46}""")]
    [InlineData("""{"flipHorizontal":1}""")]
    [InlineData("""{"crop":5}""")]
    [InlineData("""{"crop":{"x":0.8,"width":0.5,"height":1}}""")]
    [InlineData("""{"adjustments":{"sharpen":-1}}""")]
    public void PhotoEditsJson_RefusesInvalidEdits(string json) =>
        Assert.Throws<InvalidDataException>(() => PhotoEditsJson.Deserialize(json));

    [Fact]
    public void CropGeometry_TurnsMirrorsFitsAndDrags()
    {
        var edits = new PhotoEditSettings(new CropRegion(0.1, 0.2, 0.3, 0.4), 0, flipHorizontal: true);
        // A clockwise turn maps (x, y, w, h) = (0.1, 0.2, 0.3, 0.4) to (1 - y - h, x, h, w) =
        // (0.4, 0.1, 0.4, 0.3) and changes the horizontal flip into a vertical one.
        var turned = CropGeometry.RotateQuarterTurn(edits, clockwise: true);
        Near(new CropRegion(0.4, 0.1, 0.4, 0.3), turned.Crop);
        Assert.Equal((1, false, true), (turned.QuarterTurns, turned.FlipHorizontal, turned.FlipVertical));
        // Turning counterclockwise from zero wraps around to three quarter turns.
        Assert.Equal(3, CropGeometry.RotateQuarterTurn(edits, clockwise: false).QuarterTurns);

        var mirrored = CropGeometry.Mirror(edits, horizontal: true);
        // Mirroring sets x to 1 - x - w = 1 - 0.1 - 0.3 = 0.6 and switches the horizontal flip
        // off.
        Near(new CropRegion(0.6, 0.2, 0.3, 0.4), mirrored.Crop);
        Assert.False(mirrored.FlipHorizontal);

        // Aspect 2 in the full frame keeps the full width, height 0.5 and a centred y of 0.25.
        Near(new CropRegion(0, 0.25, 1, 0.5), CropGeometry.FitAspect(CropRegion.Full, 2));
        // Dragging the right handle by 0.1 widens the crop to 0.5; with the last argument 1 the
        // height follows to 0.5, split evenly above and below so y moves from 0.1 to 0.05.
        Near(new CropRegion(0.1, 0.05, 0.5, 0.5), CropGeometry.Drag(new CropRegion(0.1, 0.1, 0.4, 0.4), CropHandle.Right, 0.1, 0, 1));
        // Moving by (0.9, -0.5) stops at the frame edges, giving x = 1 - 0.4 = 0.6 and y = 0.
        Near(new CropRegion(0.6, 0, 0.4, 0.4), CropGeometry.Drag(new CropRegion(0.1, 0.1, 0.4, 0.4), CropHandle.Move, 0.9, -0.5));
    }

    /// <summary>
    /// Each value lies just past a limit: negative x, x plus width over 1, zero width, NaN,
    /// brightness over 100, negative sharpen, NaN warmth, angle 45.5 and four quarter turns.
    /// </summary>
    public static TheoryData<Action> OutOfRange => new()
    {
        () => new CropRegion(-0.1, 0, 0.5, 0.5),
        () => new CropRegion(0.6, 0, 0.5, 1),
        () => new CropRegion(0, 0, 0, 1),
        () => new CropRegion(double.NaN, 0, 1, 1),
        () => new PhotoAdjustments(brightness: 101),
        () => new PhotoAdjustments(sharpen: -1),
        () => new PhotoAdjustments(warmth: double.NaN),
        () => new PhotoEditSettings(CropRegion.Full, 45.5),
        () => new PhotoEditSettings(CropRegion.Full, 0, quarterTurns: 4),
    };

    [Theory]
    [MemberData(nameof(OutOfRange))]
    public void EditLimits_AreRefused(Action create) => Assert.Throws<ArgumentOutOfRangeException>(create);

    /// <summary>
    /// A star matches any run of characters, even an empty one, and the pattern must match the
    /// whole name; ab*ba fails on aba because the two ends cannot share the middle letter.
    /// </summary>
    [Theory]
    [InlineData(".*", ".git", true)]
    [InlineData(".*", "git", false)]
    [InlineData(".picasaoriginals", ".PicasaOriginals", true)]
    [InlineData("raw*", "RAW2020", true)]
    [InlineData("*_old", "trip_OLD", true)]
    [InlineData("a*b*c", "axbyc", true)]
    [InlineData("a*b*c", "acb", false)]
    [InlineData("ab*ba", "aba", false)]
    [InlineData("Thumbs", "Thumbs2", false)]
    public void ScanExclusions_MatchNamesIgnoringCase(string pattern, string name, bool excluded)
    {
        var exclusions = new LibraryScanExclusions([pattern], [pattern]);
        Assert.Equal((excluded, excluded), (exclusions.ExcludesFolder(name), exclusions.ExcludesFile(name)));
    }

    /// <summary>
    /// A leading year with an optional month and day, separated by -, _ or a space, gives a date,
    /// and a missing or invalid part becomes the first (2023-02-30 gives 2023-02-01). Eight digits
    /// with no separators, year zero or a year that does not lead give null.
    /// </summary>
    [Theory]
    [InlineData("2023-05-14 Trip", "2023-05-14")]
    [InlineData("2023-05", "2023-05-01")]
    [InlineData("2026 07 - Albufeira", "2026-07-01")]
    [InlineData("2019 Summer", "2019-01-01")]
    [InlineData("2019_12_31", "2019-12-31")]
    [InlineData("2019 25 jaar", "2019-01-01")]
    [InlineData("2023-02-30 Skiën", "2023-02-01")]
    [InlineData("20230514", null)]
    [InlineData("0000 Nul", null)]
    [InlineData("Zomer 2019", null)]
    public void AlbumDate_ReadsTheLeadingDate(string name, string? expected) =>
        Assert.Equal(expected is null ? null : DateTime.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), AlbumDate.Parse(name));
}
