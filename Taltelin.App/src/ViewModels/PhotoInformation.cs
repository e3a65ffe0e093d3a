using Taltelin.Core.Models;
using System;
using System.Globalization;
using System.Linq;

namespace Taltelin.App.ViewModels;

/// <summary>
/// Informatie van een afbeelding: bestand, EXIF/metadata én locatie.
///
/// <para>Alles is een <b>gewone, eenmalige kopie</b> — geen reactief object. Het
/// informatiepaneel toont het dan als blijvend overzicht (naam, type, adres …).
/// Bouwen gebeurt in <see cref="ForPhoto"/> vanuit een <see cref="Photo"/>.</para>
/// </summary>
public sealed record PhotoInformation
{
    /// <summary>
    /// De culture waarin getallen, datums en coördinaten weergegeven worden. Vast
    /// (nl-NL) i.p.v. de systeeminstelling, zodat de weergave consistent blijft op
    /// elke computer.
    /// </summary>
    private static readonly CultureInfo culture = CultureInfo.GetCultureInfo("nl-NL");

    /// <summary>De vaste aanduiding voor een waarde die de afbeelding niet meegaf.</summary>
    private const string unavailable = "Niet beschikbaar";

    public PhotoInformation(string FileName, string AlbumName, string FilePath)
    {
        this.FileName = FileName;
        this.AlbumName = AlbumName;
        this.FilePath = FilePath;
        FileType = unavailable;
        // 1 is the EXIF orientation for an unrotated image.
        Orientation = 1;
    }

    public void Deconstruct(out string FileName, out string AlbumName, out string FilePath)
    {
        FileName = this.FileName;
        AlbumName = this.AlbumName;
        FilePath = this.FilePath;
    }

    // === Bestand ===

    public string FileName { get; init; }

    public string AlbumName { get; init; }

    public string FilePath { get; init; }

    /// <summary>
    /// <b>True</b> voor een bestand op schijf; <b>false</b> wanneer het een gebundeld
    /// miniatuurpakket (pack-URI) betreft — die hebben geen eigen pad en map.
    /// </summary>
    public bool IsLocalFile { get; init; }

    public string FileType { get; init; }

    public long? FileSize { get; init; }

    public DateTime? LastModified { get; init; }

    public int? PixelWidth { get; init; }

    public int? PixelHeight { get; init; }

    internal ushort Orientation { get; init; }

    // === EXIF ===

    public DateTime? TakenAt { get; init; }

    public string? CameraMake { get; init; }

    public string? CameraModel { get; init; }

    public string? LensModel { get; init; }

    public double? FocalLength { get; init; }

    public int? FocalLength35mm { get; init; }

    public double? Aperture { get; init; }

    public double? ExposureSeconds { get; init; }

    public int? Iso { get; init; }

    public int? Flash { get; init; }

    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    // === Getoonde tekst ===

    public string SizeLabel => FileSize is { } bytes ? LibraryEntryViewModel.FormatBytes(bytes) : unavailable;

    public string DimensionsLabel =>
        PixelWidth is > 0 && PixelHeight is > 0
            ? $"{PixelWidth} × {PixelHeight} px"
            : unavailable;

    public string LastModifiedLabel =>
        LastModified?.ToString("d MMMM yyyy HH:mm", culture) ?? unavailable;

    public string TakenAtLabel =>
        TakenAt?.ToString("d MMMM yyyy HH:mm:ss", culture) ?? unavailable;

    public string CameraLabel
    {
        get
        {
            var make = CameraMake;
            var model = CameraModel;
            // A model that already starts with the make is shown alone, so "Canon" with "Canon EOS
            // R5" does not print the brand twice.
            if (!string.IsNullOrEmpty(make) && (model?.StartsWith(make, StringComparison.OrdinalIgnoreCase) ?? false))
                return model;

            // Blank or whitespace-only parts are dropped, and if both are blank the label falls
            // back to unavailable.
            var value = string.Join(
                " ",
                new[] { make, model }.Where(part => !string.IsNullOrWhiteSpace(part)));
            return value.Length > 0 ? value : unavailable;
        }
    }

    public string LensLabel => LensModel ?? unavailable;

    public string FocalLengthLabel
    {
        get
        {
            if (FocalLength is > 0)
                return $"{FocalLength.Value.ToString("0.#", culture)} mm" +
                    (FocalLength35mm is > 0 ? $" ({FocalLength35mm} mm bij 35 mm)" : "");
            // Without a positive focal length the 35 mm equivalent is shown on its own. Zero or
            // negative values count as missing.
            if (FocalLength35mm is > 0)
                return $"{FocalLength35mm} mm bij 35 mm";
            return unavailable;
        }
    }

    public string ApertureLabel =>
        Aperture is > 0 ? $"f/{Aperture.Value.ToString("0.#", CultureInfo.InvariantCulture)}" : unavailable;

    public string ExposureLabel
    {
        get
        {
            if (ExposureSeconds is not > 0)
                return unavailable;

            var fraction = 1.0 / ExposureSeconds.Value;
            var rounded = Math.Round(fraction);
            // Only times under a second whose reciprocal lies within 1% of a whole number become a
            // fraction. 0.004 gives "1/250 s", while 0.3 (reciprocal 3.33) gives "0,3 s".
            if (ExposureSeconds.Value < 1 && Math.Abs(fraction - rounded) < rounded * 0.01)
                return $"1/{rounded.ToString("0", culture)} s";
            return $"{ExposureSeconds.Value.ToString("0.###", culture)} s";
        }
    }

    public string IsoLabel => Iso is > 0 ? Iso.Value.ToString(culture) : unavailable;

    /// <summary>De opname-flits: aan / uit / niet gebruikt, of onbekend.</summary>
    public string FlashLabel
    {
        get
        {
            if (Flash is not { } flash)
                return unavailable;
            // Bit 0x20 (no flash function) is checked before the fired bit 0x1, so it wins even
            // when bit 0 is set. 0x20 reads "Niet gebruikt", 0x19 gives "Aan" and 0x10 gives
            // "Uit".
            if ((flash & 0x20) != 0)
                return "Niet gebruikt";
            return (flash & 0x1) != 0 ? "Aan" : "Uit";
        }
    }

    public string LatitudeLabel => FormatCoordinate(Latitude, latitude: true);

    public string LongitudeLabel => FormatCoordinate(Longitude, latitude: false);

    /// <summary>Een breedte- of lengtegraad in decimale graden met windrichting. Onbekend → <see cref="unavailable"/>.</summary>
    internal static string FormatCoordinate(double? coordinate, bool latitude)
    {
        if (coordinate is not { } value)
            return unavailable;

        // Zero counts as north or east, and only negative values switch to south or west.
        var hemisphere = latitude ? "N" : "O";
        var oppositeHemisphere = latitude ? "Z" : "W"; // Zuid / West
        return $"{Math.Abs(value).ToString("0.000000", culture)}° " +
               $"{(value < 0 ? oppositeHemisphere : hemisphere)}";
    }

    /// <summary>
    /// A location needs both coordinates. The formatting repeats FormatCoordinate, so change both
    /// together.
    /// </summary>
    public string LocationLabel =>
        Latitude is null || Longitude is null
            ? "Geen locatiegegevens beschikbaar"
            : $"{Math.Abs(Latitude.Value).ToString("0.000000", culture)}° " +
              $"{(Latitude < 0 ? "Z" : "N")}\n" +
              $"{Math.Abs(Longitude.Value).ToString("0.000000", culture)}° " +
              $"{(Longitude < 0 ? "W" : "O")}";

    /// <summary>Bouwt de informatie van een foto (bronbestand, bestand-info en EXIF).</summary>
    internal static PhotoInformation ForPhoto(Photo photo)
    {
        return new PhotoInformation(photo.FileName, photo.Album.Name, photo.FilePath)
        {
            IsLocalFile = !photo.SourceUri.StartsWith("pack:", StringComparison.OrdinalIgnoreCase),
            FileSize = photo.FileSize,
            PixelWidth = photo.PixelWidth,
            PixelHeight = photo.PixelHeight,
            TakenAt = photo.CapturedAt,
            Latitude = photo.HasLocation ? photo.Latitude : null,
            Longitude = photo.HasLocation ? photo.Longitude : null,
            LastModified = photo.LastWriteTimeUtc?.ToLocalTime()
        };
    }
}
