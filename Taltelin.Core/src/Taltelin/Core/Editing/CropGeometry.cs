/*
 * Computes normalized (0 to 1) crop geometry for photo edits. Quarter turns and mirrors remap the
 * crop rectangle into the transformed image's coordinates and update the turn count and flip
 * flags. RotationCoverScale gives the zoom a rotated image needs to cover its frame. FitAspect and
 * Drag shrink or move a crop under an optional aspect ratio. Every method returns new values and
 * keeps no state.
 */
using System;
using Taltelin.Core.Models;

namespace Taltelin.Core.Editing;

/// <summary>Pure normalized crop drag and aspect calculations.</summary>
public static class CropGeometry
{
    public static PhotoEditSettings RotateQuarterTurn(PhotoEditSettings edits, bool clockwise)
    {
        var crop = edits.Crop;
        // A clockwise turn maps a point (x, y) to (1 - y, x), so the new X comes from the crop's
        // bottom edge and width and height swap. Example: crop (0.1, 0.2, 0.3, 0.4) turned
        // clockwise becomes (0.4, 0.1, 0.4, 0.3).
        var rotated = clockwise
            ? new CropRegion(Math.Max(0, 1 - crop.Y - crop.Height), crop.X, crop.Height, crop.Width)
            : new CropRegion(crop.Y, Math.Max(0, 1 - crop.X - crop.Width), crop.Height, crop.Width);
        // Adding 3 modulo 4 counts a counterclockwise turn as three clockwise ones, which keeps a
        // non-negative QuarterTurns in 0 to 3.
        return new(rotated, edits.RotationDegrees, edits.Adjustments, (edits.QuarterTurns + (clockwise ? 1 : 3)) % 4, edits.FlipVertical, edits.FlipHorizontal);
    }
    public static PhotoEditSettings Mirror(PhotoEditSettings edits, bool horizontal)
    {
        var crop = edits.Crop;
        // Only the flipped axis is reflected; Math.Max keeps the offset from going negative when
        // the crop overshoots the far edge.
        var mirrored = horizontal
            ? new CropRegion(Math.Max(0, 1 - crop.X - crop.Width), crop.Y, crop.Width, crop.Height)
            : new CropRegion(crop.X, Math.Max(0, 1 - crop.Y - crop.Height), crop.Width, crop.Height);
        return new(mirrored, edits.RotationDegrees, edits.Adjustments, edits.QuarterTurns,
            horizontal ? !edits.FlipHorizontal : edits.FlipHorizontal,
            horizontal ? edits.FlipVertical : !edits.FlipVertical);
    }
    /// <summary>
    /// Returns the factor by which an image rotated by the given degrees must be scaled to still
    /// cover its unrotated width-by-height frame. Example: a square at 45 degrees needs cos + sin,
    /// about 1.414. A non-positive size throws.
    /// </summary>
    public static double RotationCoverScale(double width, double height, double degrees)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        var angle = degrees * Math.PI / 180;
        var cos = Math.Abs(Math.Cos(angle));
        var sin = Math.Abs(Math.Sin(angle));
        return Math.Max(cos + height / width * sin, cos + width / height * sin);
    }
    /// <summary>Shrinks a normalized crop to the largest rectangle with the requested image aspect.</summary>
    public static CropRegion FitAspect(CropRegion crop, double normalizedRatio)
    {
        if (normalizedRatio <= 0) return crop;
        // The width is capped both by the current width and by the width the height allows at the
        // ratio, then the result is centered in the old crop. Example: a 0.8 by 0.4 crop at ratio
        // 1 becomes 0.4 by 0.4, shifted 0.2 right.
        var width = Math.Min(crop.Width, crop.Height * normalizedRatio);
        var height = width / normalizedRatio;
        return new(crop.X + (crop.Width - width) / 2, crop.Y + (crop.Height - height) / 2, width, height);
    }
    /// <summary>Translates or resizes a normalized crop while keeping it within the image bounds.</summary>
    public static CropRegion Drag(CropRegion crop, CropHandle handle, double dx, double dy, double ratio = 0)
    {
        if (handle == CropHandle.Move)
            return new(Math.Clamp(crop.X + dx, 0, 1 - crop.Width), Math.Clamp(crop.Y + dy, 0, 1 - crop.Height), crop.Width, crop.Height);
        var movesLeft = handle is CropHandle.Left or CropHandle.TopLeft or CropHandle.BottomLeft;
        var movesRight = handle is CropHandle.Right or CropHandle.TopRight or CropHandle.BottomRight or CropHandle.None;
        var movesTop = handle is CropHandle.Top or CropHandle.TopLeft or CropHandle.TopRight;
        var movesBottom = handle is CropHandle.Bottom or CropHandle.BottomLeft or CropHandle.BottomRight or CropHandle.None;
        // The 0.02 minimum drops to the crop's own size, so a crop that is already smaller is not
        // forced to grow.
        var minWidth = Math.Min(.02, crop.Width);
        var minHeight = Math.Min(.02, crop.Height);
        var left = movesLeft ? Math.Clamp(crop.X + dx, 0, crop.X + crop.Width - minWidth) : crop.X;
        var right = movesRight ? Math.Clamp(crop.X + crop.Width + dx, crop.X + minWidth, 1) : crop.X + crop.Width;
        var top = movesTop ? Math.Clamp(crop.Y + dy, 0, crop.Y + crop.Height - minHeight) : crop.Y;
        var bottom = movesBottom ? Math.Clamp(crop.Y + crop.Height + dy, crop.Y + minHeight, 1) : crop.Y + crop.Height;
        if (ratio <= 0) return new(left, top, right - left, bottom - top);
        // The anchor is the edge opposite the dragged handle, or the center on any axis the handle
        // does not move.
        var anchorX = movesLeft ? crop.X + crop.Width : movesRight ? crop.X : crop.X + crop.Width / 2;
        var anchorY = movesTop ? crop.Y + crop.Height : movesBottom ? crop.Y : crop.Y + crop.Height / 2;
        var width = right - left;
        var height = bottom - top;
        // Top and bottom handles, and corners dragged mostly vertically, derive the width from the
        // height; all other handles derive the height from the width.
        if (!(movesLeft || movesRight) || ((movesTop || movesBottom) && Math.Abs(dy) > Math.Abs(dx)))
            width = height * ratio;
        else
            height = width / ratio;
        // The room runs from the anchor to the image edge, or is twice the nearer edge distance
        // when the crop is centered. The fit factor then scales both sides by the same amount,
        // which keeps the ratio.
        var maxWidth = movesLeft ? anchorX : movesRight ? 1 - anchorX : 2 * Math.Min(anchorX, 1 - anchorX);
        var maxHeight = movesTop ? anchorY : movesBottom ? 1 - anchorY : 2 * Math.Min(anchorY, 1 - anchorY);
        var fit = Math.Min(1, Math.Min(maxWidth / width, maxHeight / height));
        width = Math.Min(1, width * fit);
        height = Math.Min(1, height * fit);
        return new(Math.Clamp(movesLeft ? anchorX - width : movesRight ? anchorX : anchorX - width / 2, 0, 1 - width), Math.Clamp(movesTop ? anchorY - height : movesBottom ? anchorY : anchorY - height / 2, 0, 1 - height), width, height);
    }
}
/// <summary>None is the keyboard's handle (Alt+arrow): it resizes the crop from its bottom-right corner.</summary>
public enum CropHandle { Move, Left, Right, Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight, None }
