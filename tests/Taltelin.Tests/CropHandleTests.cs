/*
 * Checks that CropHandle.None resizes from the bottom-right corner: x and y stay at .25, while
 * .5+.125 gives width .625 and .5−.125 gives height .375.
 */
using Taltelin.Core.Editing;
using Taltelin.Core.Models;

namespace Taltelin.Tests;

public class CropHandleTests
{
    [Fact]
    public void KeyboardHandleResizesCropFromItsBottomRightCorner()
    {
        var crop = new CropRegion(.25, .25, .5, .5);

        Assert.Equal(new CropRegion(.25, .25, .625, .375), CropGeometry.Drag(crop, CropHandle.None, .125, -.125));
        Assert.Equal(CropGeometry.Drag(crop, CropHandle.BottomRight, .3, .3, 1.5), CropGeometry.Drag(crop, CropHandle.None, .3, .3, 1.5));
    }
}
