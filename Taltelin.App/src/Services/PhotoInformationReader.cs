using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Taltelin.App.ViewModels;
using Taltelin.Core.Models;

namespace Taltelin.App.Services;

/// <summary>Reads a photo's file details and EXIF through WPF's BitmapMetadata, without changing the file.</summary>
internal sealed class PhotoInformationReader : IPhotoInformationReader
{
    /// <summary>
    /// The using declaration keeps a pack stream open until the awaited read finishes.
    /// </summary>
    public async Task<PhotoInformation?> ReadAsync(Photo photo, CancellationToken token)
    {
        // A pack resource is opened on the calling thread, as ImageDecoder does; the rest runs on a worker.
        using var resource = IsPack(photo.SourceUri) ? Open(photo.SourceUri) : null;
        return await Task.Run(() => token.IsCancellationRequested ? null : Read(photo, resource)).ConfigureAwait(false);
    }

    /// <summary>Capture time, a valid GPS pair and the stored pixel size, for the EXIF upgrade.</summary>
    public static PhotoExif? ReadExif(string sourceUri, CancellationToken token)
    {
        // Runs entirely on the calling thread.
        using var stream = Open(sourceUri);
        if (token.IsCancellationRequested) return null;
        var frame = Decode(stream);
        var metadata = Metadata(frame);
        var (latitude, longitude) = Location(metadata);
        // Cancellation is checked only before and after decoding. The decode itself is not
        // interrupted.
        return token.IsCancellationRequested ? null
            : new PhotoExif(TakenAt(metadata), latitude, longitude, frame.PixelWidth, frame.PixelHeight);
    }

    private static PhotoInformation Read(Photo photo, Stream? resource)
    {
        // A local file is opened on the worker and closed when Read returns.
        using var file = resource is null ? Open(photo.SourceUri) : null;
        var stream = resource ?? file!;
        // With DelayCreation and no caching, only the first frame's header and metadata are
        // needed, not its pixels.
        var frame = Decode(stream);
        var metadata = Metadata(frame);
        var (latitude, longitude) = Location(metadata);
        var extension = Path.GetExtension(photo.FileName).TrimStart('.').ToUpperInvariant();
        // A local file reports its local write time. A pack resource falls back to the photo's
        // stored UTC time, shown as local time. FileSize is the stream's length.
        return new PhotoInformation(photo.FileName, photo.Album.Name, photo.FilePath)
        {
            IsLocalFile = resource is null,
            FileType = extension.Length > 0 ? extension : "Niet beschikbaar",
            FileSize = stream.Length,
            LastModified = resource is null ? File.GetLastWriteTime(photo.SourceUri) : photo.LastWriteTimeUtc?.ToLocalTime(),
            PixelWidth = frame.PixelWidth,
            PixelHeight = frame.PixelHeight,
            Orientation = ImageDecoder.ReadOrientation(frame),
            TakenAt = TakenAt(metadata),
            CameraMake = Query(metadata, "System.Photo.CameraManufacturer") as string,
            CameraModel = Query(metadata, "System.Photo.CameraModel") as string,
            LensModel = Query(metadata, "System.Photo.LensModel") as string,
            FocalLength = Number(metadata, "System.Photo.FocalLength"),
            FocalLength35mm = (int?)Number(metadata, "System.Photo.FocalLengthInFilm35mm"),
            Aperture = Number(metadata, "System.Photo.FNumber"),
            ExposureSeconds = Number(metadata, "System.Photo.ExposureTime"),
            Iso = (int?)Number(metadata, "System.Photo.ISOSpeed"),
            Flash = (int?)Number(metadata, "System.Photo.Flash"),
            Latitude = latitude,
            Longitude = longitude
        };
    }

    private static bool IsPack(string uri) => uri.StartsWith("pack:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The sharing flags let other programs keep writing to or deleting the file during the read. A
    /// missing pack resource throws FileNotFoundException.
    /// </summary>
    private static Stream Open(string uri) => IsPack(uri)
        ? Application.GetResourceStream(new Uri(uri))?.Stream ?? throw new FileNotFoundException(uri)
        : new FileStream(uri, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    private static BitmapFrame Decode(Stream stream) =>
        BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];

    private static BitmapMetadata? Metadata(BitmapFrame frame)
    {
        try
        {
            return frame.Metadata as BitmapMetadata;
        }
        catch (Exception e) when (ImageDecoder.IsExpectedFailure(e))
        {
            return null;
        }
    }

    /// <summary>A missing or unreadable value is null, like an image without that tag.</summary>
    private static object? Query(BitmapMetadata? metadata, string query)
    {
        try
        {
            return metadata?.GetQuery(query);
        }
        catch (Exception e) when (ImageDecoder.IsExpectedFailure(e))
        {
            return null;
        }
    }

    /// <summary>
    /// Strings are excluded so that text is never parsed as a number. Integer values convert to
    /// double.
    /// </summary>
    private static double? Number(BitmapMetadata? metadata, string query) =>
        Query(metadata, query) is IConvertible value and not string ? value.ToDouble(CultureInfo.InvariantCulture) : null;

    /// <summary>EXIF DateTimeOriginal ("yyyy:MM:dd HH:mm:ss", the camera's local time), in JPEG or TIFF.</summary>
    private static DateTime? TakenAt(BitmapMetadata? metadata) =>
        Query(metadata, metadata?.Format == "jpg" ? "/app1/ifd/exif/{ushort=36867}" : "/ifd/exif/{ushort=36867}") is string text
        && DateTime.TryParseExact(text.Trim('\0', ' '), "yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var taken)
            ? taken : null;

    /// <summary>Degrees, minutes and seconds with their N/S or E/W reference; only a valid pair counts.</summary>
    private static (double?, double?) Location(BitmapMetadata? metadata)
    {
        // For example, 52°, 30′ and 36″ give 52 + 0.5 + 0.01 = 52.51. A reference starting with S
        // or W negates the result.
        double? Coordinate(string axis, string negative) =>
            Query(metadata, $"System.GPS.{axis}") is double[] { Length: 3 } parts
                ? (parts[0] + parts[1] / 60 + parts[2] / 3600)
                    * (Query(metadata, $"System.GPS.{axis}Ref") is string reference && reference.StartsWith(negative, StringComparison.OrdinalIgnoreCase) ? -1 : 1)
                : null;
        double? latitude = Coordinate("Latitude", "S"), longitude = Coordinate("Longitude", "W");
        // If either coordinate is missing or invalid, both are dropped.
        return PhotoExif.IsValidLocation(latitude, longitude) ? (latitude, longitude) : (null, null);
    }
}
