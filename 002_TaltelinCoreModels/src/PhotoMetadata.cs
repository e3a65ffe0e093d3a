namespace Taltelin.Core.Models;

/// <summary>User-authored metadata for one photo, independent of EXIF facts.</summary>
public sealed record PhotoMetadata(bool? IsFavorite = null, PhotoEditSettings? Edits = null);
