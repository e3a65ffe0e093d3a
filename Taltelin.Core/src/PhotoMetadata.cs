namespace Taltelin.Core.Models;

/// <summary>User-authored metadata for one photo, independent of EXIF facts.</summary>
public sealed record PhotoMetadata(bool? IsFavorite = null, PhotoEditSettings? Edits = null)
{
    /// <summary>True when neither a favourite mark nor edits are given.</summary>
    public bool IsEmpty => IsFavorite is null && Edits is null;
}
