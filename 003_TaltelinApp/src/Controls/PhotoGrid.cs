using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Taltelin.App.Services;
using Taltelin.Core.Models;
using Taltelin.Core.Navigation;

namespace Taltelin.App.Controls;

internal readonly record struct PhotoGridItem(double AspectRatio, Album Album);

/// <summary>
/// Covers Count items from index First; Header is null on rows without one.
/// </summary>
internal readonly record struct PhotoGridRow(int First, int Count, double Top, double Height, string? Header = null)
{
    public double Bottom => Top + Height;
}
