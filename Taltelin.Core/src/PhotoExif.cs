using System;

namespace Taltelin.Core.Models;

/// <summary>Semantically distinct EXIF fields read without modifying the original file.</summary>
public sealed record PhotoExif(DateTime? CapturedAt, double? Latitude = null, double? Longitude = null, int? PixelWidth = null, int? PixelHeight = null)
{
    /// <summary>True when EXIF contains a complete WGS84 coordinate pair.</summary>
    public bool HasLocation => IsValidLocation(Latitude, Longitude);
    /// <summary>Validates a complete WGS84 latitude/longitude pair without accepting partial coordinates.</summary>
    public static bool IsValidLocation(double? latitude, double? longitude)
        => latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180;
}
