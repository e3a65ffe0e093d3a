namespace Taltelin.Core.Models;

/// <summary>
/// Represents an album in the library. Albums are directories that contain photos and are
/// organized by date with an optional event name.
/// </summary>
/// <param name="Name">
/// The album name, typically formatted as "yyyy-MM-dd Event Name" or just "yyyy-MM-dd".
/// </param>
/// <param name="DirectoryPath">
/// The full absolute path to the album directory on disk.
/// </param>
/// <param name="Date">
/// The date extracted from the album directory name.
/// </param>
/// <remarks>
/// <para>
/// Albums are the primary organizational unit in the library. Each album corresponds to a
/// directory that contains one or more photo files. The album's date is used for chronological
/// sorting and filtering.
/// </para>
/// <para>
/// The album is immutable; new instances created by the scanner represent the current state
/// of albums found on disk.
/// </para>
/// </remarks>
public sealed record Album(string Name, string DirectoryPath, DateTime Date)
{
    /// <summary>
    /// When set, this overrides the bucket computed from Date. When null, PeriodStart rounds the
    /// year down to a multiple of five, so 2023 and 2024 both fall in the 2020 period.
    /// </summary>
    public int? LibraryPeriodStart { get; init; }

    /// <summary>
    /// Gets the first year of the library period bucket for this album.
    /// </summary>
    public int PeriodStart => this.LibraryPeriodStart ?? (this.Date.Year / 5) * 5;
}
