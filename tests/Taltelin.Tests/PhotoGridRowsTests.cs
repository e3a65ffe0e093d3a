/*
 * Checks how PhotoGridRows splits photos into rows for each view mode and adds a header row where
 * the album changes. The arguments 200, 60, 4 and 20 act as the width, target height, gap and
 * header height, as the expected tops in the second test show.
 */
using Taltelin.Core.Models;
using Taltelin.Core.Navigation;

namespace Taltelin.Tests;

public class PhotoGridRowsTests
{
    /// <summary>
    /// Mosaic rows fill the width: the first three aspects add up to 3.25, so that row is (200 - 8)
    /// / 3.25 ≈ 59.1 high.
    /// </summary>
    private static readonly double[] Aspects = [1.5, 1, 0.75, 1.5, 1];

    [Theory]
    [InlineData(PhotoViewMode.Mosaic, "0+3 3+2")]
    [InlineData(PhotoViewMode.River, "0+2 2+2 4+1")]
    [InlineData(PhotoViewMode.Grid, "0+3 3+2")]
    [InlineData(PhotoViewMode.OriginalGrid, "0+3 3+2")]
    public void RowsFillTheWidthAsTheModeSays(PhotoViewMode mode, string expected)
    {
        // River rows keep height 60 and break before overflowing: 1.5 and 1 give 2.5 × 60 + 4 =
        // 154, and adding 0.75 would reach 203.
        var rows = PhotoGridRows.Arrange(Aspects, null, mode, 200, 60, 4, 20);

        Assert.Equal(expected, string.Join(" ", rows.Select(row => $"{row.First}+{row.Count}")));
        foreach (var row in rows)
        {
            var square = mode is PhotoViewMode.Grid or PhotoViewMode.OriginalGrid;
            // Square modes give each tile the row height as its width, other modes scale each tile
            // by its aspect, and there is a gap of 4 between tiles.
            var width = (square ? row.Count * row.Height : Aspects.Skip(row.First).Take(row.Count).Sum() * row.Height)
                + (row.Count - 1) * 4;
            var last = row == rows[^1];
            // Mosaic and grid rows reach the width exactly; river rows and last rows stay within it.
            if (mode == PhotoViewMode.River || last)
                Assert.True(width <= 200 + 1e-9);
            else
                Assert.Equal(200, width, 9);
            if (mode == PhotoViewMode.River || (mode == PhotoViewMode.Mosaic && last))
                Assert.Equal(60, row.Height);
        }
        // The second row starts one row height plus one gap below the first.
        Assert.Equal(rows[0].Height + 4, rows[1].Top, 9);
    }

    [Fact]
    public void AHeaderRowStartsEachAlbum()
    {
        var summer = new Album("Zomer", @"C:\Foto's\Zomer", new DateTime(2024, 7, 1));
        var winter = new Album("Winter", @"C:\Foto's\Winter", new DateTime(2024, 1, 1));

        var rows = PhotoGridRows.Arrange([1, 1, 1, 1], [summer, summer, summer, winter],
            PhotoViewMode.Grid, 200, 60, 4, 20);

        Assert.Equal("H0 0+3 H3 3+1", string.Join(" ", rows.Select(row => row.IsHeader ? $"H{row.First}" : $"{row.First}+{row.Count}")));
        // Header 20 plus gap 4 gives 24; three square tiles with two gaps are (200 - 8) / 3 = 64
        // high, so the next header is at 24 + 64 + 4 = 92.
        Assert.Equal([0, 24, 92, 116], rows.Select(row => row.Top));
    }
}
