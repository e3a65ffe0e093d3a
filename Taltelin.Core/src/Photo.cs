/*
 * Immutable description of one photo: file identity, album, timestamps and thumbnail URI, with
 * optional size, capture and GPS metadata set through init properties that stay null or false when
 * not given.
 */
namespace Taltelin.Core.Models;

public sealed record Photo(
    string FilePath,
    string FileName,
    Album Album,
    DateTime TakenAt,
    string ThumbnailUri)
{
    public string ThumbnailUri { get; init; } = ThumbnailUri;
    /// <summary>
    /// Defaults to the thumbnail URI, so both URIs match unless a source is set.
    /// </summary>
    public string SourceUri { get; init; } = ThumbnailUri;
    public bool IsFavorite { get; init; }
    public PhotoEditSettings Edits { get; init; } = PhotoEditSettings.Original;

    public int? PixelWidth { get; init; }
    public int? PixelHeight { get; init; }
    public long? FileSize { get; init; }
    public DateTime? LastWriteTimeUtc { get; init; }
    public DateTime? CapturedAt { get; init; }
    public bool CaptureDateRead { get; init; }
    public double? Latitude { get; init; }
    public double? Longitude { get; init; }
    public bool GpsRead { get; init; }

    public bool HasLocation => PhotoExif.IsValidLocation(Latitude, Longitude);
}
