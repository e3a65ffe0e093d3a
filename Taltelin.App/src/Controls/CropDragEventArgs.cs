using Taltelin.Core.Editing;

namespace Taltelin.App.Controls;

/// <summary>A drag of a crop handle; the deltas are fractions of the displayed image.</summary>
public sealed class CropDragEventArgs(CropHandle handle, double deltaX, double deltaY) : EventArgs
{
    public CropHandle Handle { get; } = handle;
    public double DeltaX { get; } = deltaX;
    public double DeltaY { get; } = deltaY;
}
